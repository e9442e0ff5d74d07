/*
 * Rebuilds the skirt's VRM spring bones on the avatar from scratch and reports how many spring
 * bones and colliders it made. Earlier skirt settings, pruned root bones and unused collider
 * groups are cleared first, then a single "SkirtSpringBones" child of the avatar is replaced and
 * tagged with two marker components. Depending on upperLeg.BoneSpecific, the spring roots either
 * share one spring bone and one set of leg collider groups, or each root gets its own spring bone
 * with upper-leg groups built for that root. Leg groups come from CreateColliderGroup, arm and
 * hand groups from FindColliderGroup, and AddSkirtSettings runs only on bones that end up with at
 * least one collider group.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEditor;
using UnityEngine;
using VRM;

namespace SolsaRex
{
    public partial class VRMSkirtTool : ScriptableObject
    {
        /// <summary>
        /// Returns (springBoneCount, colliderCount). The lower-leg colliders are counted once, when
        /// those groups are made, while in bone-specific mode the upper-leg colliders are counted
        /// again for every root that gets its own pair, so two such roots with four colliders per
        /// upper-leg group add 16.
        /// </summary>
        internal (int, int) BuildSpringBones() {
            var springBoneCount = 0;
            var colliderCount = 0;

            RemoveSkirtSettings();
            if (rootBones.Length != 0)
                PruneRootBones(ref rootBones, false);
            RemoveUnusedColliderGroups(false);
            var containerName = "SkirtSpringBones";

            // The container is looked up by name among the avatar's direct children, so a rebuild
            // replaces the previous one instead of adding a second.
            var container = avatar.transform.Find(containerName)?.gameObject;
            // Destroying and creating go through Undo so the rebuild can be undone; if either step
            // throws, the existing container is kept and emptied of its spring bones and both
            // marker components.
            try {
                if (container != null)
                    Undo.DestroyObjectImmediate(container);
                container = new GameObject(containerName);
                Undo.RegisterCreatedObjectUndo(container, "Create Skirt Spring Bones");
            }
            catch {
                var oldSpringBones = container.GetComponents<VRMSpringBone>().ToArray();
                for (var i = 0; i < oldSpringBones.Length; i++)
                    Undo.DestroyObjectImmediate(oldSpringBones[i]);

                Component marker = container.GetComponent<DoNotStoreData>();
                if (marker != null)
                    Undo.DestroyObjectImmediate(marker);

                marker = container.GetComponent<VRMSkirtToolSetting>();
                if (marker != null)
                    Undo.DestroyObjectImmediate(marker);
            }

            // Both markers are added on either path, after the catch path has removed any old
            // copies.
            container.AddComponent<DoNotStoreData>();
            container.AddComponent<VRMSkirtToolSetting>();
            // With worldPositionStays false, the new container sits at zero local position and
            // identity local rotation under the avatar.
            container.transform.SetParent(avatar.transform, false);

            // In shared mode this one component receives every spring root; in bone-specific mode
            // it stays null here and is reassigned for each root inside the loop.
            VRMSpringBone springBone = null;
            if (!upperLeg.BoneSpecific) {
                springBone = container.AddComponent<VRMSpringBone>();
                springBoneCount++;
                springBone.m_comment = "Skirt " + containerName + " v" + Version;
                springBone.m_stiffnessForce = stiffnessForce;
                springBone.m_gravityPower = gravityPower;
                springBone.m_dragForce = dragForce;
                springBone.m_hitRadius = hitRadius;
                springBone.m_center = center;
            }

            // groupIndex is pre-incremented per group, so lower legs take 1 and 2 and upper-leg
            // pairs follow: three bone-specific roots inside the upper-leg span get 3–4, 5–6 and
            // 7–8, while shared mode uses 3–4, or 1–2 without lower legs.
            var groupIndex = 0;
            var colliderGroups = new List<VRMSpringBoneColliderGroup>();

            // Each upper-leg group is anchored on its hip and reaches to its knee.
            var hasUpperLegs = LeftKnee != null && RightKnee != null && RightHip != null && LeftHip != null
                               && upperLeg.VerticalCount > 0;
            VRMSpringBoneColliderGroup leftUpperLegGroup = null;
            VRMSpringBoneColliderGroup rightUpperLegGroup = null;

            var hasLowerLegs = LeftKnee != null && RightKnee != null && LeftFoot != null && RightFoot != null
                               && lowerLeg.VerticalCount > 0;
            VRMSpringBoneColliderGroup leftLowerLegGroup = null;
            VRMSpringBoneColliderGroup rightLowerLegGroup = null;

            // The lower-leg groups run knee to foot and are built once, then reused by every
            // spring bone that needs them.
            if (hasLowerLegs) {
                leftLowerLegGroup = CreateColliderGroup(++groupIndex, LeftKnee, lowerLeg, LeftKnee.position,
                    LeftFoot.position, Vector3.left, null, null);
                rightLowerLegGroup = CreateColliderGroup(++groupIndex, RightKnee, lowerLeg, RightKnee.position,
                    RightFoot.position, Vector3.right, null, null);
                colliderCount += leftLowerLegGroup.Colliders.Length + rightLowerLegGroup.Colliders.Length;
            }

            // With excludeRoot set, each root is replaced by its direct children, so a root with
            // three children yields three spring roots and, in bone-specific mode, three spring
            // bones; null entries are skipped.
            var springRoots = new List<Transform>();
            foreach (var root in rootBones) {
                if (root == null)
                    continue;

                if (!excludeRoot) {
                    springRoots.Add(root);
                    continue;
                }

                foreach (Transform child in root)
                    springRoots.Add(child);
            }

            foreach (var root in springRoots) {
                // Shared mode only collects roots here; its collider groups are assigned after the
                // loop.
                if (!upperLeg.BoneSpecific) {
                    springBone.RootBones.Add(root);
                    continue;
                }

                springBone = container.AddComponent<VRMSpringBone>();
                springBoneCount++;
                springBone.m_comment = "Skirt " + containerName + " (bone) v" + Version;
                springBone.m_center = center;
                springBone.m_stiffnessForce = stiffnessForce;
                springBone.m_gravityPower = gravityPower;
                springBone.m_dragForce = dragForce;
                springBone.m_hitRadius = hitRadius;
                springBone.RootBones.Add(root);

                // The list is reused across roots, so it is cleared before this bone's groups are
                // gathered and copied out by ToArray.
                colliderGroups.Clear();

                if (hasLowerLegs && IsInsideLegSpan(root, false)) {
                    colliderGroups.Add(leftLowerLegGroup);
                    colliderGroups.Add(rightLowerLegGroup);
                }

                // Unlike the shared lower-leg pair, upper-leg groups are created anew for each
                // qualifying root and receive that root, giving each bone its own hip-to-knee
                // groups.
                if (hasUpperLegs && IsInsideLegSpan(root, true)) {
                    leftUpperLegGroup = CreateColliderGroup(++groupIndex, LeftHip, upperLeg, LeftHip.position,
                        LeftKnee.position, Vector3.left, Vector3.left, root);
                    colliderGroups.Add(leftUpperLegGroup);
                    colliderCount += leftUpperLegGroup.Colliders.Length;

                    rightUpperLegGroup = CreateColliderGroup(++groupIndex, RightHip, upperLeg, RightHip.position,
                        RightKnee.position, Vector3.right, Vector3.right, root);
                    colliderGroups.Add(rightUpperLegGroup);
                    colliderCount += rightUpperLegGroup.Colliders.Length;
                }

                // Arm and hand groups are only looked up, never created, and are left out when
                // FindColliderGroup returns null.
                VRMSpringBoneColliderGroup group;
                if (vrmSpringBoneToolLowerArms) {
                    if ((group = FindColliderGroup(leftLowerArm)) != null)
                        colliderGroups.Add(group);
                    if ((group = FindColliderGroup(rightLowerArm)) != null)
                        colliderGroups.Add(group);
                }

                if (vrmSpringBoneToolHands) {
                    if ((group = FindColliderGroup(leftHand)) != null)
                        colliderGroups.Add(group);
                    if ((group = FindColliderGroup(rightHand)) != null)
                        colliderGroups.Add(group);
                }

                // A bone that gathered no groups keeps its ColliderGroups as they are and gets no
                // skirt settings.
                if (colliderGroups.Count > 0) {
                    springBone.ColliderGroups = colliderGroups.ToArray();
                    AddSkirtSettings(springBone);
                }
            }

            if (!upperLeg.BoneSpecific) {
                colliderGroups.Clear();
                // Groups already on the shared bone are kept ahead of the leg, arm and hand groups
                // added below.
                colliderGroups.AddRange(springBone.ColliderGroups);

                if (hasLowerLegs) {
                    colliderGroups.Add(leftLowerLegGroup);
                    colliderGroups.Add(rightLowerLegGroup);
                }

                // Shared mode makes a single upper-leg pair, with no root passed in, and it serves
                // every root.
                if (hasUpperLegs) {
                    leftUpperLegGroup = CreateColliderGroup(++groupIndex, LeftHip, upperLeg, LeftHip.position,
                        LeftKnee.position, Vector3.left, null, null);
                    rightUpperLegGroup = CreateColliderGroup(++groupIndex, RightHip, upperLeg, RightHip.position,
                        RightKnee.position, Vector3.right, null, null);
                    colliderGroups.Add(leftUpperLegGroup);
                    colliderGroups.Add(rightUpperLegGroup);
                    colliderCount += leftUpperLegGroup.Colliders.Length + rightUpperLegGroup.Colliders.Length;
                }

                VRMSpringBoneColliderGroup group;
                if (vrmSpringBoneToolLowerArms) {
                    if ((group = FindColliderGroup(leftLowerArm)) != null)
                        colliderGroups.Add(group);
                    if ((group = FindColliderGroup(rightLowerArm)) != null)
                        colliderGroups.Add(group);
                }

                if (vrmSpringBoneToolHands) {
                    if ((group = FindColliderGroup(leftHand)) != null)
                        colliderGroups.Add(group);
                    if ((group = FindColliderGroup(rightHand)) != null)
                        colliderGroups.Add(group);
                }

                if (colliderGroups.Count > 0) {
                    springBone.ColliderGroups = colliderGroups.ToArray();
                    AddSkirtSettings(springBone);
                }
            }

            return (springBoneCount, colliderCount);
        }
    }
}
