/*
 * Stores the settings of a Unity editor tool for a VRM avatar: leg collider shapes for the upper
 * and lower legs, spring bone parameters and root bone choices. It resets them to defaults, saves
 * and restores them through EditorPrefs under keys prefixed VRMSkirt_, and checks that the chosen
 * avatar has a humanoid Animator with hips and leg bones. ValidateAvatar caches bone transforms in
 * fields as it goes, so code reading them should run only after it returns null. Apart from the
 * VRMSkirt_color check, LoadPrefs and SavePrefs use the same keys, so a new setting needs a
 * matching key in both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UniGLTF;
using UnityEditor;
using UnityEditor.Animations;
using UnityEngine;
using VRM;

namespace SolsaRex
{
    public partial class VRMSkirtTool : ScriptableObject
    {

        public static readonly string Version;
        public static readonly string VRMVersion;
        public static readonly string Prefix;
        /// <summary>
        /// Bone fields below are filled by ValidateAvatar from the humanoid Animator it finds, and
        /// are reassigned on each call.
        /// </summary>
        AnimatorController animatorController;
        Animator animator;
        Transform LeftHip;
        Transform RightHip;
        Transform LeftKnee;
        Transform RightKnee;
        Transform LeftFoot;
        Transform RightFoot;
        Transform hips;
        Transform rightHand;
        Transform leftLowerArm;
        Transform rightLowerArm;
        Transform leftHand;
        /// <summary>
        /// Every humanoid bone that the Animator maps to a transform, rebuilt as a new list by each
        /// successful pass of ValidateAvatar.
        /// </summary>
        List<Transform> collectedBones;

        /// <summary>
        /// Returns its argument unchanged.
        /// </summary>
        static string PassThrough(string text)
        {
            return text;
        }

        /// <summary>
        /// Groups rootBones by hierarchy depth and reports whether the depth shared by the most
        /// roots is 4 or deeper. rootBones must be non-null and non-empty: foreach fails on null,
        /// and Max throws on an empty sequence. Example: roots at depths 5, 5 and 3 give counts
        /// {5:2, 3:1}, the largest count is 2, the chosen entry is depth 5, and 5 &gt;= 4 returns
        /// true.
        /// </summary>
        private bool HasManyRootBoneGroups()
        {
            Dictionary<int, int> rootsPerDepth = new Dictionary<int, int>();

            foreach (Transform rootBone in rootBones)
            {
                int depth = EditorHelpers.GetHierarchyDepth(rootBone, null);

                // First root at a depth starts its count at 1; later roots at the same depth add
                // to it.
                if (!rootsPerDepth.ContainsKey(depth))
                    rootsPerDepth[depth] = 1;
                else
                    rootsPerDepth[depth]++;
            }

            // The filter is given the largest count as its target, and FirstOrDefault takes the
            // first dictionary entry it accepts, so depth ties go to whichever entry comes first
            // in the dictionary's enumeration.
            CountFilter filter = new CountFilter();
            filter.targetValue = rootsPerDepth.Values.Max();
            var mostCommonDepth = rootsPerDepth.FirstOrDefault(filter.MatchesValue);

            return mostCommonDepth.Key >= 4;
        }

        /// <summary>
        /// Resets every tool setting to a fixed default, and LoadPrefs calls it before reading
        /// stored values. It writes to upperLeg and lowerLeg directly, so both must already exist.
        /// </summary>
        internal void ApplyDefaults()
        {
            upperLeg.BoneSpecific = true;
            upperLeg.BoneSpecificCulling = true;
            upperLeg.BoneSpecificCullingMore = true;

            vrmSpringBoneToolGroup = false;
            vrmSpringBoneToolLowerArms = true;
            vrmSpringBoneToolHands = true;

            vrmSpringBoneGroup = false;

            center = null;
            // These four spring values match the fallbacks LoadPrefs passes to EditorPrefs, so a
            // reset and a first load agree.
            stiffnessForce = 1f;
            gravityPower = 0f;
            dragForce = 0.4f;
            hitRadius = 0.02f;

            gizmo = true;

            upperLeg.PositionType = 0;

            upperLeg.Radius = 1f;
            upperLeg.RadiusTop = 0.6f;
            upperLeg.RadiusBottom = 0.6f;

            upperLeg.Group = true;
            lowerLeg.Group = false;

            upperLeg.HorizontalCount = 1;
            upperLeg.HorizontalWidth = 1f;
            lowerLeg.HorizontalCount = 1;
            lowerLeg.HorizontalWidth = 1f;

            upperLeg.VerticalCount = 1;
            lowerLeg.VerticalCount = 3;

            upperLeg.HorizontalForward = 1f;

            upperLeg.OffsetTopX = 0f;
            upperLeg.OffsetTopY = 0f;
            upperLeg.OffsetTopZ = 0f;

            upperLeg.OffsetBottomX = 0f;
            upperLeg.OffsetBottomY = 0f;
            upperLeg.OffsetBottomZ = 0f;

            lowerLeg.OffsetTopX = 0f;
            // The lower leg collider starts 0.6 units down from its top reference and ends 0.25
            // units up from its bottom one, with a radius of 0.3 at each end, half the upper leg's
            // 0.6.
            lowerLeg.OffsetTopY = -0.6f;
            lowerLeg.OffsetTopZ = 0f;
            lowerLeg.RadiusTop = 0.3f;
            lowerLeg.OffsetBottomX = 0f;
            lowerLeg.OffsetBottomY = 0.25f;

            lowerLeg.OffsetBottomZ = 0f;
            lowerLeg.RadiusBottom = 0.3f;

        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void LoadPrefs()
        {
            // When the stored VRMSkirt_color flag is true, another preference key is set to true
            // and all settings are reset before the reads below.
            if (EditorPrefs.GetBool("VRMSkirt_color", false))
            {
                EditorPrefs.SetBool(Module.s<string>(-1063932035), true);
                ApplyDefaults();
            }

            this.gizmo = EditorPrefs.GetBool("VRMSkirt_gizmo", true);

            // The avatar is stored as an instance ID, with -1 when none was set; the as cast
            // yields null when the ID does not resolve to a GameObject.
            this.avatar = EditorUtility.InstanceIDToObject(EditorPrefs.GetInt("VRMSkirt_avatar", -1)) as GameObject;

            this.rootBones = EditorHelpers.LoadObjectReferences<Transform>("VRMSkirt_rootBones");
            this.excludeRoot = EditorPrefs.GetBool("VRMSkirt_excludeRoot", false);

            // The null-conditional calls skip the leg settings when the objects are absent instead
            // of throwing.
            this.upperLeg?.EditorPrefsGet("VRMSkirt_upperLeg");
            this.lowerLeg?.EditorPrefsGet("VRMSkirt_lowerLeg");

            this.vrmSpringBoneToolGroup = EditorPrefs.GetBool("VRMSkirt_vrmSpringBoneToolGroup", false);
            this.vrmSpringBoneToolLowerArms = EditorPrefs.GetBool("VRMSkirt_vrmSpringBoneToolLowerArms", true);
            this.vrmSpringBoneToolHands = EditorPrefs.GetBool("VRMSkirt_vrmSpringBoneToolHands", true);

            this.vrmSpringBoneGroup = EditorPrefs.GetBool("VRMSkirt_vrmSpringBoneGroup", false);

            this.center = EditorUtility.InstanceIDToObject(EditorPrefs.GetInt("VRMSkirt_center", -1)) as Transform;

            this.stiffnessForce = EditorPrefs.GetFloat("VRMSkirt_stiffnessForce", 1f);
            this.gravityPower = EditorPrefs.GetFloat("VRMSkirt_gravityPower", 0f);
            this.dragForce = EditorPrefs.GetFloat("VRMSkirt_dragForce", .4f);
            this.hitRadius = EditorPrefs.GetFloat("VRMSkirt_hitRadius", .02f);

            this.scroll.x = EditorPrefs.GetFloat("VRMSkirt_scroll.x", 0);
            this.scroll.y = EditorPrefs.GetFloat("VRMSkirt_scroll.y", 0);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void SavePrefs()
        {
            EditorPrefs.SetBool("VRMSkirt_gizmo", gizmo);

            EditorHelpers.SaveObjectReferences<Transform>("VRMSkirt_rootBones", rootBones);
            EditorPrefs.SetBool("VRMSkirt_excludeRoot", excludeRoot);

            EditorPrefs.SetInt("VRMSkirt_avatar", avatar == null ? -1 : avatar.GetInstanceID());

            upperLeg?.EditorPrefsSet("VRMSkirt_upperLeg");
            lowerLeg?.EditorPrefsSet("VRMSkirt_lowerLeg");

            EditorPrefs.SetBool("VRMSkirt_vrmSpringBoneToolGroup", vrmSpringBoneToolGroup);

            EditorPrefs.SetBool("VRMSkirt_vrmSpringBoneToolLowerArms", vrmSpringBoneToolLowerArms);
            EditorPrefs.SetBool("VRMSkirt_vrmSpringBoneToolHands", vrmSpringBoneToolHands);

            EditorPrefs.SetBool("VRMSkirt_vrmSpringBoneGroup", vrmSpringBoneGroup);

            EditorPrefs.SetInt("VRMSkirt_center", center == null ? -1 : center.GetInstanceID());

            EditorPrefs.SetFloat("VRMSkirt_stiffnessForce", stiffnessForce);
            EditorPrefs.SetFloat("VRMSkirt_gravityPower", gravityPower);
            EditorPrefs.SetFloat("VRMSkirt_dragForce", dragForce);
            EditorPrefs.SetFloat("VRMSkirt_hitRadius", hitRadius);

            EditorPrefs.SetFloat("VRMSkirt_scroll.x", scroll.x);
            EditorPrefs.SetFloat("VRMSkirt_scroll.y", scroll.y);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal string ValidateAvatar()
        {
            if (this.avatar == null)
                return Module.q<string>(-594277280);

            // Rejects an avatar whose scene has no name, the case for an object not placed in an
            // open scene.
            if (this.avatar.scene.name == null)
                return Module.q<string>(1287449697);

            // GetComponentsInChildren also searches the avatar itself, and the first Animator
            // accepted by IsHumanAnimator is used.
            this.animator = this.avatar.GetComponentsInChildren<Animator>().FirstOrDefault(PredicateCache.Instance.IsHumanAnimator);
            if (this.animator == null)
                return Module.s<string>(-389224912);

            this.LeftHip = this.animator.GetBoneTransform(HumanBodyBones.LeftUpperLeg);
            if (this.LeftHip == null)
                return Module.r<string>(939050207);

            this.LeftKnee = this.animator.GetBoneTransform(HumanBodyBones.LeftLowerLeg);
            if (this.LeftKnee == null)
                return Module.t<string>(1876706198);

            this.LeftFoot = this.animator.GetBoneTransform(HumanBodyBones.LeftFoot);
            if (this.LeftFoot == null)
                return Module.u<string>(-567180444);

            this.RightHip = this.animator.GetBoneTransform(HumanBodyBones.RightUpperLeg);
            if (this.RightHip == null)
                return Module.s<string>(2007599644);

            this.RightKnee = this.animator.GetBoneTransform(HumanBodyBones.RightLowerLeg);
            if (this.RightKnee == null)
                return Module.q<string>(-239935052);

            this.RightFoot = this.animator.GetBoneTransform(HumanBodyBones.RightFoot);
            if (this.RightKnee == null)
                return Module.s<string>(-871224502);

            this.RightFoot = this.animator.GetBoneTransform(HumanBodyBones.RightFoot);
            if (this.RightKnee == null)
                return Module.u<string>(-752029677);

            this.hips = this.animator.GetBoneTransform(HumanBodyBones.Hips);
            if (this.hips == null)
                return Module.t<string>(902608959);

            // Hand and lower arm bones are not checked and may stay null.
            this.rightHand = this.animator.GetBoneTransform(HumanBodyBones.RightHand);
            this.leftLowerArm = this.animator.GetBoneTransform(HumanBodyBones.LeftLowerArm);
            this.rightLowerArm = this.animator.GetBoneTransform(HumanBodyBones.RightLowerArm);
            this.leftHand = this.animator.GetBoneTransform(HumanBodyBones.LeftHand);
            this.collectedBones = new List<Transform>();

            // Walks every HumanBodyBones value from Hips up to, but not including, LastBone,
            // keeping only those the Animator maps to a transform.
            for (HumanBodyBones ix = HumanBodyBones.Hips; ix < HumanBodyBones.LastBone; ix++)
            {
                Transform item = this.animator.GetBoneTransform(ix);
                if (item != null)
                    collectedBones.Add(item);
            }

            return null;
        }
    }
}
