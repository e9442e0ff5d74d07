// Stand-in for the Unity editor's loop (not Unity): one window pass at a time, then a scene view pass,
// with the host's click or value aimed at a control's label, selection with the inspector and gizmos, and
// play mode. The editor host and the tests drive the window through it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UnityEditor
{
    public static class EditorLoop
    {
        public static TextWriter Out { get; set; } = Console.Out;

        static string pendingKind, pendingLabel, pendingValue;
        static bool pendingTaken;
        static string lastMenuItem;
        static readonly Queue<string> filePanelAnswers = new Queue<string>();
        static readonly Dictionary<string, int> counts = new Dictionary<string, int>();

        /// <summary>Empties the scene, the prefs, the open windows and the editor's state.</summary>
        public static void NewScene()
        {
            EditorWindow.open.Clear();
            foreach (var root in GameObject.roots.ToArray())
                Object.DestroyImmediate(root);
            Object.live.Clear();
            EditorPrefs.values.Clear();
            AssetDatabase.loaded.Clear();
            PrefabUtility.instances.Clear();
            SceneView.Reset();
            EditorApplication.Reset();
            Selection.activeGameObject = null;
            filePanelAnswers.Clear();
            lastMenuItem = null;
        }

        /// <summary>Prints the header, runs the action, then one window pass and one scene view pass.</summary>
        public static void Do(string action)
        {
            Out.WriteLine("== " + action);
            int colon = action.IndexOf(':');
            string verb = colon < 0 ? action : action.Substring(0, colon);
            string argument = colon < 0 ? "" : action.Substring(colon + 1);
            switch (verb)
            {
                case "click":
                    (pendingKind, pendingLabel, pendingValue) = ("click", argument, null);
                    break;
                case "set":
                    int equals = argument.IndexOf('=');
                    (pendingKind, pendingLabel, pendingValue) = ("set", argument.Substring(0, equals), argument.Substring(equals + 1));
                    break;
                case "file":
                    filePanelAnswers.Enqueue(argument);
                    break;
                case "select":
                    Select(argument);
                    break;
                case "play":
                    Play();
                    break;
                case "stop":
                    Stop();
                    break;
                case "close":
                    foreach (var window in EditorWindow.open.ToArray())
                        Guard(window.Close);
                    break;
                case "open":
                    Open(lastMenuItem);
                    break;
                default:
                    Print("unknown action");
                    return;
            }
            RunPass();
        }

        /// <summary>Runs a [MenuItem] method; "open" runs it again.</summary>
        public static void Open(string menuItemPath)
        {
            lastMenuItem = menuItemPath;
            if (!EditorApplication.ExecuteMenuItem(menuItemPath))
                Print("no menu item " + menuItemPath);
        }

        public static void Pass(string title)
        {
            Out.WriteLine("== " + title);
            RunPass();
        }

        /// <summary>
        /// Each open window gets one OnGUI call per pass. Unity's IMGUI calls OnGUI several times a
        /// frame, once per event such as Layout and Repaint.
        /// </summary>
        static void RunPass()
        {
            GUI.changed = false;
            EditorGUI.Reset();
            foreach (var window in EditorWindow.open.ToArray())
            {
                Print("window: " + window.titleContent.text);
                Guard(() => Object.SendMessage(window, "OnGUI"));
            }
            if (pendingKind != null && !pendingTaken)
                Print("(no control labelled '" + pendingLabel + "' was drawn)");
            pendingKind = null;
            pendingTaken = false;
            counts.Clear();
            Guard(SceneView.Draw);
            Print("scene view: pivot " + SceneView.lastActiveSceneView.pivot + Counts());
        }

        /// <summary>
        /// Only Start is sent, once to each behaviour that has not started. Unity's play mode also
        /// calls Awake and OnEnable and runs Update every frame, and none of these happen here.
        /// </summary>
        static void Play()
        {
            EditorApplication.Raise(PlayModeStateChange.ExitingEditMode);
            EditorApplication.isPlaying = true;
            foreach (var behaviour in Object.FindObjectsOfType<MonoBehaviour>().Where(b => !b.started))
            {
                behaviour.started = true;
                Guard(() => Object.SendMessage(behaviour, "Start"));
            }
            EditorApplication.Raise(PlayModeStateChange.EnteredPlayMode);
        }

        /// <summary>
        /// Leaving play mode here keeps every change made while playing. Unity puts the scene back
        /// as it was before play began.
        /// </summary>
        static void Stop()
        {
            EditorApplication.Raise(PlayModeStateChange.ExitingPlayMode);
            EditorApplication.isPlaying = false;
            EditorApplication.Raise(PlayModeStateChange.EnteredEditMode);
        }

        /// <summary>Selects the object, prints its inspector, then counts what its OnDrawGizmosSelected draws.</summary>
        static void Select(string name)
        {
            var selected = GameObject.Find(name);
            Selection.activeGameObject = selected;
            if (selected == null)
            {
                Print("no object named " + name);
                return;
            }
            Print("inspector: " + name);
            foreach (var component in selected.GetComponents<Component>())
            {
                Print(component.GetType().Name);
                var editorType = ProjectTypes().FirstOrDefault(t => t.GetCustomAttribute<CustomEditor>()?.inspectedType == component.GetType());
                if (editorType == null)
                    continue;
                var editor = (Editor)Activator.CreateInstance(editorType, true);
                editor.target = component;
                Guard(editor.OnInspectorGUI);
            }
            counts.Clear();
            foreach (var behaviour in selected.GetComponents<MonoBehaviour>())
            {
                Gizmos.color = Color.white;
                Gizmos.matrix = Matrix4x4.identity;
                Guard(() => Object.SendMessage(behaviour, "OnDrawGizmosSelected"));
            }
            Print("gizmos:" + (counts.Count == 0 ? " none" : Counts().Substring(1)));
        }

        public static void Print(string line) => Out.WriteLine("  " + line);

        /// <summary>Runs editor code; an exception is logged and the editor goes on, as Unity's does.</summary>
        internal static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                if (e is TargetInvocationException && e.InnerException != null)
                    e = e.InnerException;
                var frame = e.StackTrace?.Split('\n').FirstOrDefault()?.Trim();
                Print("Exception: " + e.GetType().Name + ": " + e.Message + (frame == null ? "" : " " + frame));
            }
        }

        internal static void Count(string what) => counts[what] = counts.GetValueOrDefault(what) + 1;

        static string Counts() => string.Concat(counts.Select(c => ", " + c.Key + " " + c.Value));

        /// <summary>The host's click or value when it is aimed at this label and not yet taken.</summary>
        internal static string Take(string kind, string label)
        {
            if (pendingTaken || pendingKind != kind || pendingLabel != label)
                return null;
            pendingTaken = true;
            GUI.changed = true;
            return pendingValue ?? "";
        }

        /// <summary>Prints a field's line and returns the value the host set for it, if any.</summary>
        internal static string Field(string label, object value)
        {
            Print(label + ": " + Show(value));
            return Take("set", label);
        }

        static string Show(object value) => value switch
        {
            null => "None",
            Object o => o ? o.name : "None",
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            IList list => "[" + string.Join(", ", list.Cast<object>().Select(Show)) + "]",
            _ => value.ToString(),
        };

        internal static string FilePanel(string kind)
        {
            var answer = filePanelAnswers.Count > 0 ? filePanelAnswers.Dequeue() : "";
            Print(kind + " file panel: " + (answer == "" ? "cancelled" : answer));
            return answer;
        }

        internal static Object FindSceneObject(string name, Type type)
        {
            var found = GameObject.Find(name);
            if (found == null || type == typeof(GameObject))
                return found;
            return found.GetComponents<Component>().FirstOrDefault(type.IsInstanceOfType);
        }

        internal static IEnumerable<Type> ProjectTypes()
        {
            var standIn = typeof(Object).Assembly.GetName().Name;
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetReferencedAssemblies().Any(n => n.Name == standIn))
                .SelectMany(a => a.GetTypes());
        }
    }
}
