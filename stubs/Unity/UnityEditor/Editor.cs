// Stand-in for the Unity editor API (not Unity): windows, inspectors, IMGUI layout controls, serialized
// properties, the scene view, play mode, prefs, assets, undo, selection and prefabs, as far as the project
// calls them. Controls print a line and take the host's clicks and values through EditorLoop; Handles count
// what they draw by colour.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UnityEditor
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class MenuItem : Attribute
    {
        public string menuItem;
        /// <summary>
        /// isValidateFunction and priority are ignored here. In Unity they mark a method that
        /// enables or disables the item and set the item's place in the menu.
        /// </summary>
        public MenuItem(string itemName, bool isValidateFunction = false, int priority = 1000) { menuItem = itemName; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CustomEditor : Attribute
    {
        internal readonly Type inspectedType;
        public CustomEditor(Type inspectedType) { this.inspectedType = inspectedType; }
    }

    public class Editor : ScriptableObject
    {
        public Object target { get; internal set; }
        public virtual void OnInspectorGUI() { }
    }

    public class EditorWindow : ScriptableObject
    {
        internal static readonly List<EditorWindow> open = new List<EditorWindow>();
        public GUIContent titleContent { get; set; } = new GUIContent("");

        /// <summary>
        /// Unlike Unity, nothing is shown or focused here. The window only joins the open list that
        /// every pass draws, and a second call returns that same window.
        /// </summary>
        public static T GetWindow<T>() where T : EditorWindow
        {
            var window = open.OfType<T>().FirstOrDefault();
            if (window == null)
            {
                window = CreateInstance<T>();
                open.Add(window);
            }
            return window;
        }

        public void Close()
        {
            open.Remove(this);
            SendMessage(this, "OnDestroy");
            DestroyImmediate(this);
        }
    }

    public enum MessageType { None, Info, Warning, Error }

    public static class EditorGUI
    {
        static readonly Stack<bool> changeChecks = new Stack<bool>();

        public static void BeginChangeCheck()
        {
            changeChecks.Push(GUI.changed);
            GUI.changed = false;
        }

        public static bool EndChangeCheck()
        {
            bool changed = GUI.changed;
            GUI.changed |= changeChecks.Pop();
            return changed;
        }

        internal static void Reset() => changeChecks.Clear();
    }

    public static class EditorGUILayout
    {
        public static void LabelField(string label) => EditorLoop.Print(label);
        public static void HelpBox(string message, MessageType type) => EditorLoop.Print(type + ": " + message);
        /// <summary>
        /// The position comes back unchanged, so nothing ever scrolls. Unity returns the position
        /// after the user scrolls.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition) => scrollPosition;
        public static void EndScrollView() { }
        public static void EndFoldoutHeaderGroup() { }

        public static bool BeginFoldoutHeaderGroup(bool foldout, string content)
        {
            EditorLoop.Print((foldout ? "(open) " : "(closed) ") + content);
            return EditorLoop.Take("click", content) != null ? !foldout : foldout;
        }

        public static bool Toggle(string label, bool value) => EditorLoop.Field(label, value) is string text ? bool.Parse(text) : value;

        /// <summary>
        /// This always returns false, and includeChildren is ignored. Unity returns true when the
        /// property has children, is expanded and includeChildren is false.
        /// </summary>
        public static bool PropertyField(SerializedProperty property, GUIContent label, bool includeChildren = false)
        {
            if (EditorLoop.Field(label.text, property.value) is string text)
                property.value = property.Parse(text);
            return false;
        }

        public static void Slider(SerializedProperty property, float leftValue, float rightValue, GUIContent label)
        {
            if (EditorLoop.Field(label.text, property.floatValue) is string text)
                property.floatValue = Mathf.Clamp(float.Parse(text, CultureInfo.InvariantCulture), leftValue, rightValue);
        }

        public static void IntSlider(SerializedProperty property, int leftValue, int rightValue, GUIContent label)
        {
            if (EditorLoop.Field(label.text, property.intValue) is string text)
                property.intValue = Math.Clamp(int.Parse(text, CultureInfo.InvariantCulture), leftValue, rightValue);
        }

        /// <summary>The host picks an option by its text or its value.</summary>
        public static void IntPopup(SerializedProperty property, GUIContent[] displayedOptions, int[] optionValues, GUIContent label)
        {
            int index = Array.IndexOf(optionValues, property.intValue);
            if (EditorLoop.Field(label.text, index < 0 ? property.intValue : displayedOptions[index].text) is string text)
            {
                index = Array.FindIndex(displayedOptions, o => o.text == text);
                property.intValue = index < 0 ? int.Parse(text, CultureInfo.InvariantCulture) : optionValues[index];
            }
        }
    }

    /// <summary>The serialized fields of an object; changes are held until ApplyModifiedProperties.</summary>
    public class SerializedObject
    {
        internal readonly Object target;
        internal readonly Dictionary<FieldInfo, object> modified = new Dictionary<FieldInfo, object>();

        public SerializedObject(Object obj) { target = obj; }

        public SerializedProperty FindProperty(string propertyPath)
        {
            var field = JsonUtility.SerializedFields(target.GetType()).FirstOrDefault(f => f.Name == propertyPath);
            return field == null ? null : new SerializedProperty(this, field);
        }

        public void Update() => modified.Clear();

        public bool ApplyModifiedProperties()
        {
            foreach (var change in modified)
                change.Key.SetValue(target, change.Value);
            bool any = modified.Count > 0;
            modified.Clear();
            return any;
        }
    }

    public class SerializedProperty
    {
        readonly SerializedObject owner;
        readonly FieldInfo member;

        internal SerializedProperty(SerializedObject owner, FieldInfo member)
        {
            this.owner = owner;
            this.member = member;
        }

        internal object value
        {
            get => owner.modified.TryGetValue(member, out var changed) ? changed : member.GetValue(owner.target);
            set => owner.modified[member] = value;
        }

        public bool boolValue { get => (bool)value; set => this.value = value; }
        public int intValue { get => (int)value; set => this.value = value; }
        public float floatValue { get => (float)value; set => this.value = value; }

        /// <summary>A value typed by the host: a number, true/false, a scene object's name, or names separated by commas.</summary>
        internal object Parse(string text)
        {
            var type = member.FieldType;
            if (type.IsArray && typeof(Object).IsAssignableFrom(type.GetElementType()))
            {
                var names = text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                var array = Array.CreateInstance(type.GetElementType(), names.Length);
                for (int i = 0; i < names.Length; i++)
                    array.SetValue(EditorLoop.FindSceneObject(names[i], type.GetElementType()), i);
                return array;
            }
            if (typeof(Object).IsAssignableFrom(type))
                return EditorLoop.FindSceneObject(text, type);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public class SceneView
    {
        public static event Action<SceneView> duringSceneGui;
        public static SceneView lastActiveSceneView { get; private set; } = new SceneView();
        /// <summary>Set only while the scene view's GUI handlers run.</summary>
        public static SceneView currentDrawingSceneView { get; private set; }
        public Vector3 pivot { get; set; }
        public void LookAt(Vector3 point) => pivot = point;
        public static void RepaintAll() { }

        internal static void Draw()
        {
            currentDrawingSceneView = lastActiveSceneView;
            try
            {
                duringSceneGui?.Invoke(currentDrawingSceneView);
            }
            finally
            {
                currentDrawingSceneView = null;
            }
        }

        internal static void Reset()
        {
            duringSceneGui = null;
            lastActiveSceneView = new SceneView();
        }
    }

    public static class Handles
    {
        public static Color color { get; set; } = Color.white;
        public static void BeginGUI() { }
        public static void EndGUI() { }
        /// <summary>
        /// Nothing is drawn here. Each call only counts a line under the current colour, and the
        /// scene view line prints that count.
        /// </summary>
        public static void DrawLine(Vector3 p1, Vector3 p2) => EditorLoop.Count(color + " lines");
        public static void Label(Vector3 position, string text) => EditorLoop.Count("labels");
    }

    public enum PlayModeStateChange { EnteredEditMode, ExitingEditMode, EnteredPlayMode, ExitingPlayMode }

    public static class EditorApplication
    {
        /// <summary>
        /// The setter is internal, so project code cannot enter or leave play mode by setting it as
        /// it can in Unity. Only EditorLoop's play and stop change it.
        /// </summary>
        public static bool isPlaying { get; internal set; }
        public static event Action<PlayModeStateChange> playModeStateChanged;

        /// <summary>Runs the [MenuItem] method with that path.</summary>
        public static bool ExecuteMenuItem(string menuItemPath)
        {
            var method = EditorLoop.ProjectTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .FirstOrDefault(m => m.GetCustomAttribute<MenuItem>()?.menuItem == menuItemPath);
            EditorLoop.Guard(() => method?.Invoke(null, null));
            return method != null;
        }

        /// <summary>Each handler is called on its own; one that throws is logged and the rest still run.</summary>
        internal static void Raise(PlayModeStateChange state)
        {
            foreach (var handler in playModeStateChanged?.GetInvocationList() ?? new Delegate[0])
                EditorLoop.Guard(() => ((Action<PlayModeStateChange>)handler)(state));
        }

        internal static void Reset()
        {
            isPlaying = false;
            playModeStateChanged = null;
        }
    }

    public static class EditorUtility
    {
        public static Object InstanceIDToObject(int instanceID) => Object.FromInstanceID(instanceID);
        /// <summary>
        /// The title, folder, default name and extension are ignored. The answer is the next path
        /// the host queued, or an empty string, which Unity also returns on cancel.
        /// </summary>
        public static string SaveFilePanel(string title, string directory, string defaultName, string extension) => EditorLoop.FilePanel("save");
        public static string OpenFilePanel(string title, string directory, string extension) => EditorLoop.FilePanel("open");
    }

    /// <summary>Typed values kept for the process.</summary>
    public static class EditorPrefs
    {
        /// <summary>
        /// Values live only in this dictionary, which NewScene empties. Unity keeps prefs on disk
        /// across sessions.
        /// </summary>
        internal static readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public static bool GetBool(string key, bool defaultValue) => values.TryGetValue(key, out var v) && v is bool b ? b : defaultValue;
        public static int GetInt(string key, int defaultValue) => values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue) => values.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
        public static void SetBool(string key, bool value) => values[key] = value;
        public static void SetInt(string key, int value) => values[key] = value;
        public static void SetFloat(string key, float value) => values[key] = value;
    }

    /// <summary>Assets are the files under the host's asset folder; an asset's GUID is its path.</summary>
    public static class AssetDatabase
    {
        static readonly string assetFolder = Path.Combine(AppContext.BaseDirectory, "Assets");
        internal static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        /// <summary>The files whose names hold every word of the filter, ignoring case.</summary>
        public static string[] FindAssets(string filter)
        {
            if (!Directory.Exists(assetFolder))
                return new string[0];
            var words = filter.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return Directory.GetFiles(assetFolder, "*", SearchOption.AllDirectories)
                .Where(path => words.All(w => Path.GetFileName(path).Contains(w, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(path => path, StringComparer.Ordinal).ToArray();
        }

        public static string GUIDToAssetPath(string guid) => guid;

        /// <summary>
        /// Unity loads the asset's content. Here an empty instance of T is made by its constructor,
        /// named after the file and reused until it is destroyed.
        /// </summary>
        public static T LoadAssetAtPath<T>(string assetPath) where T : Object
        {
            if (!File.Exists(assetPath))
                return null;
            if (!loaded.TryGetValue(assetPath, out var asset) || !asset)
            {
                asset = (Object)Activator.CreateInstance(typeof(T), true);
                asset.name = Path.GetFileNameWithoutExtension(assetPath);
                loaded[assetPath] = asset;
            }
            return asset as T;
        }
    }

    /// <summary>Keeps no history: destroys what it is asked to destroy.</summary>
    public static class Undo
    {
        public static void RecordObject(Object objectToUndo, string name) { }
        public static void RecordObjects(Object[] objectsToUndo, string name) { }
        public static void RegisterCreatedObjectUndo(Object objectToUndo, string name) { }
        public static void DestroyObjectImmediate(Object objectToUndo) => Object.DestroyImmediate(objectToUndo);
    }

    public static class Selection
    {
        public static GameObject activeGameObject { get; set; }
    }

    public enum PrefabAssetType { NotAPrefab, Regular, Model, Variant, MissingAsset }
    public enum PrefabUnpackMode { OutermostRoot, Completely }
    public enum InteractionMode { AutomatedAction, UserAction }

    public static class PrefabUtility
    {
        internal static readonly HashSet<GameObject> instances = new HashSet<GameObject>();

        /// <summary>Stand-in only: marks a scene object as placed from a prefab asset.</summary>
        public static void FlagAsPrefabInstance(GameObject instanceRoot) => instances.Add(instanceRoot);

        /// <summary>A flagged object reports Regular until it is unpacked.</summary>
        public static PrefabAssetType GetPrefabAssetType(Object componentOrGameObject) =>
            componentOrGameObject is GameObject go && instances.Contains(go) ? PrefabAssetType.Regular : PrefabAssetType.NotAPrefab;

        public static void UnpackPrefabInstance(GameObject instanceRoot, PrefabUnpackMode unpackMode, InteractionMode action) => instances.Remove(instanceRoot);
    }
}

namespace UnityEditor.Animations
{
    public class AnimatorController : RuntimeAnimatorController { }
}

namespace UnityEditor.SceneManagement
{
    public class PrefabStage { }

    /// <summary>The host never opens a prefab for editing.</summary>
    public static class PrefabStageUtility
    {
        public static PrefabStage GetCurrentPrefabStage() => null;
    }
}
