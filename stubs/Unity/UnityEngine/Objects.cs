// Stand-in for Unity's object model (not Unity): objects with instance ids that equal null once destroyed,
// GameObjects in one scene, components, the transform hierarchy with its world math, and the Animator with
// its humanoid Avatar. Only what the project, the VRM replacement and the editor host call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        static int lastId;
        internal static readonly Dictionary<int, Object> live = new Dictionary<int, Object>();
        readonly int id = ++lastId;
        bool destroyed;

        public Object() { live[id] = this; }

        public virtual string name { get; set; } = "";
        public int GetInstanceID() => id;
        internal static Object FromInstanceID(int id) => live.TryGetValue(id, out var o) ? o : null;

        static bool IsNull(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && IsNull(this);
        public override int GetHashCode() => id;

        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.roots.ToArray().SelectMany(r => r.GetComponentsInChildren<T>()).ToArray();

        public static void DestroyImmediate(Object obj)
        {
            if (!IsNull(obj))
                obj.Destroy();
        }

        internal virtual void Destroy()
        {
            destroyed = true;
            live.Remove(id);
        }

        /// <summary>Calls a Unity message (Awake, OnEnable, OnGUI, ...) when the object's class has it.</summary>
        internal static void SendMessage(object target, string message)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null)
                    continue;
                try
                {
                    method.Invoke(target, null);
                }
                catch (TargetInvocationException e)
                {
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
                return;
            }
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var instance = (T)Activator.CreateInstance(typeof(T), true);
            SendMessage(instance, "Awake");
            SendMessage(instance, "OnEnable");
            return instance;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> roots = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            roots.Add(this);
        }

        public Transform transform { get; }
        /// <summary>
        /// A live GameObject always reports a scene named SampleScene and a destroyed one a scene
        /// with a null name, whatever scene Unity would give it.
        /// </summary>
        public Scene scene => new Scene(this ? "SampleScene" : null);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (var required in type.GetCustomAttributes<RequireComponent>(true))
                if (!components.Any(required.m_Type0.IsInstanceOfType))
                    AddComponent(required.m_Type0);
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            SendMessage(component, "Awake");
            SendMessage(component, "OnEnable");
            return component;
        }

        public T GetComponent<T>() => GetComponents<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        /// <summary>This object's components first, then each child's, depth first.</summary>
        public T[] GetComponentsInChildren<T>() =>
            GetComponents<T>().Concat(transform.children.ToArray().SelectMany(c => c.gameObject.GetComponentsInChildren<T>())).ToArray();

        public static GameObject Find(string name) =>
            FindObjectsOfType<Transform>().FirstOrDefault(t => t.name == name)?.gameObject;

        internal override void Destroy()
        {
            foreach (var child in transform.children.ToArray())
                child.gameObject.Destroy();
            transform.SetParent(null, false);
            roots.Remove(this);
            base.Destroy();
            foreach (var component in components.ToArray())
                component.Destroy();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();

        internal override void Destroy()
        {
            // A Transform on a live GameObject stays in place with no message, where Unity refuses
            // with a logged error; it is removed only when GameObject.Destroy has already marked
            // the whole object destroyed.
            if (this is Transform && gameObject)
                return;
            gameObject.components.Remove(this);
            base.Destroy();
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool started;
        bool isEnabled = true;

        /// <summary>Turning it off calls OnDisable, turning it on again calls OnEnable.</summary>
        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (value == isEnabled)
                    return;
                isEnabled = value;
                SendMessage(this, value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class Transform : Component, IEnumerable
    {
        Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value, true);
        }

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        /// <summary>A direct child by name, or a '/'-separated path of names.</summary>
        public Transform Find(string path) =>
            path.Split('/').Aggregate(this, (t, name) => t?.children.FirstOrDefault(c => c.name == name));

        public Matrix4x4 localToWorldMatrix =>
            (parentTransform is null ? Matrix4x4.identity : parentTransform.localToWorldMatrix) * Matrix4x4.TRS(localPosition, localRotation, localScale);

        public Vector3 position
        {
            get => parentTransform is null ? localPosition : parentTransform.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = parentTransform is null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTransform is null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform is null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 lossyScale => parentTransform is null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);

        public Vector3 InverseTransformPoint(Vector3 position) => localToWorldMatrix.inverse.MultiplyPoint3x4(position);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 worldPosition = position, scale = lossyScale;
            Quaternion worldRotation = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = parent;
            parent?.children.Add(this);
            GameObject.roots.Remove(gameObject);
            if (parent is null)
                GameObject.roots.Add(gameObject);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                localScale = parent is null ? scale : Vector3.Scale(scale, new Vector3(1 / parent.lossyScale.x, 1 / parent.lossyScale.y, 1 / parent.lossyScale.z));
            }
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        /// <summary>
        /// Only the one-type form exists here; Unity's RequireComponent also takes two or three
        /// types.
        /// </summary>
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
        UpperChest, LastBone
    }

    public struct HumanBone
    {
        public string boneName;
        public string humanName;
    }

    public struct SkeletonBone
    {
        public string name;
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 scale;
    }

    /// <summary>Human bones by their HumanBodyBones names, and the rest pose of the rig's transforms.</summary>
    public struct HumanDescription
    {
        public HumanBone[] human;
        public SkeletonBone[] skeleton;
    }

    public class Avatar : Object
    {
        internal readonly Dictionary<HumanBodyBones, Transform> bones = new Dictionary<HumanBodyBones, Transform>();
        public bool isHuman => bones.Count > 0;
        public HumanDescription humanDescription { get; internal set; }
    }

    public static class AvatarBuilder
    {
        /// <summary>Binds each human bone to the transform of that name under the root.</summary>
        public static Avatar BuildHumanAvatar(GameObject root, HumanDescription description)
        {
            var avatar = new Avatar { humanDescription = description };
            var transforms = root.GetComponentsInChildren<Transform>();
            foreach (var bone in description.human)
                avatar.bones[Enum.Parse<HumanBodyBones>(bone.humanName)] = transforms.First(t => t.name == bone.boneName);
            return avatar;
        }
    }

    public class RuntimeAnimatorController : Object { }

    public class Animator : Component
    {
        public Avatar avatar { get; set; }
        public bool isHuman => avatar != null && avatar.isHuman;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        /// <summary>The state last passed to Play, for the host to print.</summary>
        public string playedState { get; private set; }
        /// <summary>
        /// Only records the name for the host; Unity's Animator starts the named state, while here
        /// no transform moves.
        /// </summary>
        public void Play(string stateName) => playedState = stateName;
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) =>
            avatar != null && avatar.bones.TryGetValue(humanBoneId, out var bone) && bone ? bone : null;
    }

    public class Shader : Object
    {
        /// <summary>
        /// Gives a new Shader for any name, even one that names no shader, and a different object
        /// on each call; Unity returns null for an unknown name.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; name = shader.name; }
        public Shader shader { get; }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
    }

    public static class Debug
    {
        /// <summary>
        /// Goes to the host's printed output with a prefix instead of Unity's console.
        /// </summary>
        public static void Log(object message) => UnityEditor.EditorLoop.Print("Log: " + message);
        public static void LogError(object message) => UnityEditor.EditorLoop.Print("Error: " + message);
        public static void Assert(bool condition)
        {
            if (!condition)
                LogError("Assertion failed");
        }
    }

    public static class Application
    {
        /// <summary>
        /// Prints the URL instead of opening it as Unity does.
        /// </summary>
        public static void OpenURL(string url) => UnityEditor.EditorLoop.Print("Open URL: " + url);
    }

    /// <summary>Draws nothing: counts the wire spheres by colour for the host.</summary>
    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static void DrawWireSphere(Vector3 center, float radius) => UnityEditor.EditorLoop.Count(color + " spheres");
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public Scene(string name) { this.name = name; }
        public string name { get; }
    }
}
