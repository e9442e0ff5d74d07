/*
 * Stores one collider configuration as serialized fields and copies it to and from Unity's
 * EditorPrefs. EditorPrefsSet writes each field under a key made of the caller's name plus a
 * per-field suffix, and EditorPrefsGet reads the same keys back. A configuration saved under one
 * name can therefore be restored later by passing that name again, while different names keep
 * separate configurations apart in the shared preference store. Fields are read and written
 * directly, with no validation or clamping.
 */
using UnityEngine;
using UnityEditor;
using VRM;
using UnityEngine.SceneManagement;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace SolsaRex
{
    public partial class VRMSkirtTool : ScriptableObject
    {
        // Collider情報の構造体
        public class ColliderSetting : ScriptableObject
        {

            /// <summary>
            /// Four flags stored as bools; when no value has been saved under the name, all four
            /// read back as false.
            /// </summary>
            [SerializeField]
            public bool Group = false;
            [SerializeField]
            public bool BoneSpecific = false;
            [SerializeField]
            public bool BoneSpecificCulling = true;
            [SerializeField]
            public bool BoneSpecificCullingMore = false;

            /// <summary>
            /// Stored as an int. BondePositionType names the value 1, and both the initializer and
            /// the read fallback are 0.
            /// </summary>
            [SerializeField]
            public int PositionType = 0;

            [SerializeField]
            public float Radius = 0;
            [SerializeField]
            public float HorizontalForward = 0.1f;

            /// <summary>
            /// Both counts read back as 1 when unsaved; nothing here keeps them positive.
            /// </summary>
            [SerializeField]
            public int VerticalCount = 1;
            [SerializeField]
            public int HorizontalCount = 1;
            [SerializeField]
            public float HorizontalWidth = 0.1f;

            /// <summary>
            /// Top offset per axis plus a radius. They are saved and restored independently of the
            /// matching Bottom group below.
            /// </summary>
            [SerializeField]
            public float OffsetTopX = 0;
            [SerializeField]
            public float OffsetTopY = 0;
            [SerializeField]
            public float OffsetTopZ = 0;
            [SerializeField]
            public float RadiusTop = 0.1f;

            [SerializeField]
            public float OffsetBottomX = 0;
            [SerializeField]
            public float OffsetBottomY = 0;
            [SerializeField]
            public float OffsetBottomZ = 0;
            [SerializeField]
            public float RadiusBottom = 0.1f;

            /// <summary>
            /// Values of PositionType.
            /// </summary>
            public static class BondePositionType
            {
                /// <summary>
                /// The only named value; any other int is still stored and returned unchanged.
                /// </summary>
                public const int Depressed = 1;
            }

            /// <summary>
            /// Writes every field under name + suffix. Each field's suffix must stay identical to
            /// the one used in EditorPrefsGet, or the saved value is no longer found and the read
            /// falls back to its default.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void EditorPrefsSet(string name)
            {
                // The key is the name followed by the field's suffix; for example, the name "Left"
                // gives "Left" followed by the Group suffix.
                EditorPrefs.SetBool(name + Module.q<string>(-961366690), (Group));
                EditorPrefs.SetBool(name + Module.u<string>(-1575248179), (BoneSpecific));
                EditorPrefs.SetBool(name + Module.t<string>(-1936648859), (BoneSpecificCulling));
                EditorPrefs.SetBool(name + Module.t<string>(-1055894253), (BoneSpecificCullingMore));

                EditorPrefs.SetInt(name + Module.r<string>(457792050), (PositionType));

                EditorPrefs.SetFloat(name + Module.r<string>(-2002929295), (Radius));
                EditorPrefs.SetFloat(name + Module.r<string>(815605194), (HorizontalForward));

                EditorPrefs.SetInt(name + Module.q<string>(-2039450063), (VerticalCount));
                EditorPrefs.SetInt(name + Module.r<string>(-303014469), (HorizontalCount));
                EditorPrefs.SetFloat(name + Module.t<string>(1591523932), (HorizontalWidth));

                EditorPrefs.SetFloat(name + Module.r<string>(-931908999), OffsetTopX);
                EditorPrefs.SetFloat(name + Module.r<string>(1394481221), OffsetTopY);
                EditorPrefs.SetFloat(name + Module.q<string>(745498680), OffsetTopZ);
                EditorPrefs.SetFloat(name + Module.t<string>(-719168317), RadiusTop);

                EditorPrefs.SetFloat(name + Module.s<string>(-896247841), OffsetBottomX);
                EditorPrefs.SetFloat(name + Module.r<string>(1617963240), OffsetBottomY);
                EditorPrefs.SetFloat(name + Module.u<string>(-1501682874), OffsetBottomZ);
                EditorPrefs.SetFloat(name + Module.s<string>(-797477934), RadiusBottom);
            }

            /// <summary>
            /// Overwrites every field from EditorPrefs. A name that was never saved yields the
            /// fallbacks passed here rather than the field initializers.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void EditorPrefsGet(string name)
            {
                Group = EditorPrefs.GetBool(name + Module.q<string>(-961366690), false);
                BoneSpecific = EditorPrefs.GetBool(name + Module.u<string>(-1575248179), false);
                // Falls back to false, so an unsaved name turns this flag off even though its
                // initializer is true.
                BoneSpecificCulling = EditorPrefs.GetBool(name + Module.t<string>(-1936648859), false);
                BoneSpecificCullingMore = EditorPrefs.GetBool(name + Module.t<string>(-1055894253), false);

                PositionType = EditorPrefs.GetInt(name + Module.r<string>(457792050), 0);

                // Falls back to 1, so an unsaved name gives Radius 1 rather than the initializer
                // value 0.
                Radius = EditorPrefs.GetFloat(name + Module.r<string>(-2002929295), 1f);
                HorizontalForward = EditorPrefs.GetFloat(name + Module.r<string>(815605194), 0.1f);

                VerticalCount = EditorPrefs.GetInt(name + Module.q<string>(-2039450063), 1);
                HorizontalCount = EditorPrefs.GetInt(name + Module.r<string>(-303014469), 1);

                HorizontalWidth = EditorPrefs.GetFloat(name + Module.t<string>(1591523932), 0.1f);

                OffsetTopX = EditorPrefs.GetFloat(name + Module.r<string>(-931908999), 0f);
                OffsetTopY = EditorPrefs.GetFloat(name + Module.r<string>(1394481221), 0f);
                OffsetTopZ = EditorPrefs.GetFloat(name + Module.q<string>(745498680), 0f);
                RadiusTop = EditorPrefs.GetFloat(name + Module.t<string>(-719168317), 0.1f);

                OffsetBottomX = EditorPrefs.GetFloat(name + Module.s<string>(-896247841), 0f);
                OffsetBottomY = EditorPrefs.GetFloat(name + Module.r<string>(1617963240), 0f);
                OffsetBottomZ = EditorPrefs.GetFloat(name + Module.u<string>(-1501682874), 0f);
                // The offset reads fall back to 0 and the radius reads to 0.1, which matches their
                // initializers.
                RadiusBottom = EditorPrefs.GetFloat(name + Module.s<string>(-797477934), 0.1f);
            }
        }
    }
}
