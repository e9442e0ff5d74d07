// Stand-in for Unity's IMGUI types and JsonUtility (not Unity). A control prints one line through the
// editor loop, and takes a click or a value that the host aims at its label. JsonUtility hands on to
// Newtonsoft.Json, with Unity's rules: public and [SerializeField] fields, objects as {"instanceID":N}.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public class GUIContent
    {
        public GUIContent(string text) { this.text = text; }
        public string text { get; set; }
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        /// <summary>
        /// Copies only the font style and the normal text colour, unlike Unity's copy constructor,
        /// which copies the whole style.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            fontStyle = other.fontStyle;
            normal.textColor = other.normal.textColor;
        }
        public FontStyle fontStyle { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();
    }

    public class GUISkin
    {
        public GUIStyle button { get; } = new GUIStyle();
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();
        public static bool changed { get; set; }
    }

    public sealed class GUILayoutOption { }

    public static class GUILayout
    {
        /// <summary>
        /// The height and the expand flag are dropped because each option is an empty object, and
        /// the Box and Button overloads here ignore their options anyway; Unity's options carry
        /// their values into layout.
        /// </summary>
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();
        /// <summary>
        /// Prints the text, or four dashes when it is empty, instead of drawing a box as Unity
        /// does.
        /// </summary>
        public static void Box(string text, params GUILayoutOption[] options) => UnityEditor.EditorLoop.Print(text == "" ? "----" : text);
        public static bool Button(string text, params GUILayoutOption[] options) => Button(text, (GUIStyle)null, options);
        /// <summary>
        /// The style is ignored here, where Unity draws the button with it.
        /// </summary>
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            UnityEditor.EditorLoop.Print("[" + text + "]");
            return UnityEditor.EditorLoop.Take("click", text) != null;
        }
    }

    public static class JsonUtility
    {
        public static string ToJson(object obj) => Write(obj, obj.GetType(), false).ToString(Formatting.None);

        public static void FromJsonOverwrite(string json, object objectToOverwrite) => Overwrite(JObject.Parse(json), objectToOverwrite);

        /// <summary>The fields Unity serializes: public or [SerializeField], base class fields first.</summary>
        internal static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            if (type == null || type == typeof(Object) || type == typeof(object))
                return Enumerable.Empty<FieldInfo>();
            return SerializedFields(type.BaseType).Concat(type
                .GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .Where(f => !f.IsDefined(typeof(NonSerializedAttribute)) && (f.IsPublic || f.IsDefined(typeof(SerializeField)))));
        }

        static JToken Write(object value, Type type, bool asReference)
        {
            if (asReference && typeof(Object).IsAssignableFrom(type))
                return new JObject { ["instanceID"] = value is Object o && o ? o.GetInstanceID() : 0 };
            if (type == typeof(string) || type.IsPrimitive || type.IsEnum)
                return value == null ? new JValue("") : type.IsEnum ? new JValue(Convert.ToInt32(value)) : new JValue(value);
            if (typeof(IList).IsAssignableFrom(type))
                return new JArray(((IList)value ?? new object[0]).Cast<object>().Select(e => Write(e, ElementType(type), true)));
            var result = new JObject();
            foreach (var field in SerializedFields(type))
                result[field.Name] = Write(value == null ? null : field.GetValue(value), field.FieldType, true);
            return result;
        }

        static void Overwrite(JObject json, object target)
        {
            foreach (var field in SerializedFields(target.GetType()))
                if (json.TryGetValue(field.Name, out var token))
                    field.SetValue(target, Read(token, field.FieldType, field.GetValue(target)));
        }

        static object Read(JToken token, Type type, object current)
        {
            if (typeof(Object).IsAssignableFrom(type))
            {
                var found = Object.FromInstanceID((int?)token["instanceID"] ?? 0);
                return type.IsInstanceOfType(found) ? found : null;
            }
            if (type == typeof(string) || type.IsPrimitive || type.IsEnum)
                return token.ToObject(type);
            if (typeof(IList).IsAssignableFrom(type))
            {
                var items = token.Select(t => Read(t, ElementType(type), null)).ToArray();
                var list = type.IsArray ? Array.CreateInstance(ElementType(type), items.Length) : (IList)Activator.CreateInstance(type);
                for (int i = 0; i < items.Length; i++)
                {
                    if (type.IsArray)
                        list[i] = items[i];
                    else
                        list.Add(items[i]);
                }
                return list;
            }
            var boxed = current ?? Activator.CreateInstance(type);
            Overwrite((JObject)token, boxed);
            return boxed;
        }

        static Type ElementType(Type listType) => listType.IsArray ? listType.GetElementType() : listType.GetGenericArguments()[0];
    }
}
