/*
 * Builds spring bone sphere collider groups for a skirt in the Unity editor. CreateColliderGroup
 * first deletes older hand-collider children of the bone and unlinks their groups from every
 * spring bone under avatar. It then reuses or creates a child named from Prefix and index, and
 * fills that child's collider group from BuildSphereColliders. BuildSphereColliders lays a grid of
 * spheres along the top-to-bottom axis, sized from half its length. When a raw transform is given,
 * it pushes the spheres toward the centroid of that hierarchy and may cull outer columns.
 * IsInsideLegSpan compares a hierarchy centroid's x with a knee's x.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Linq;
using UnityEditor;
using UnityEngine;
using UniGLTF;
using VRM;

namespace SolsaRex
{
    public partial class VRMSkirtTool : ScriptableObject
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        VRMSpringBoneColliderGroup CreateColliderGroup(
            int index,
            Transform boneTransform,
            ColliderSetting setting,
            Vector3 topPos,
            Vector3 bottomPos,
            Vector3? overrideHeadToShoulder = null,
            Vector3? overrideShoulderToHead = null,
            Transform rawTransform = null)
        {
            // With no direction passed, the sideways axis defaults to world right, and the second
            // axis copies the first unless it is given.
            if (!overrideHeadToShoulder.HasValue)
            {
                overrideHeadToShoulder = Vector3.right;
            }
            if (!overrideShoulderToHead.HasValue)
            {
                overrideShoulderToHead = overrideHeadToShoulder;
            }

            // ToArray copies the children into an array first, so destroying children inside the
            // loop does not change the sequence being walked.
            foreach (var child in boneTransform.GetChildren().ToArray())
            {
                if (child.childCount == 0
                    && child.name.StartsWith("VRMSkirtTool_Hand")
                    && child.GetComponents<MonoBehaviour>().Any(HasTypeName))
                {
                    foreach (var oldGroup in child.GetComponents<VRMSpringBoneColliderGroup>())
                    {
                        // Each old group is removed from every spring bone under avatar before its
                        // object is destroyed, so no spring bone keeps a reference to a destroyed
                        // group; RecordObject makes the array change undoable.
                        var springs = avatar.GetComponentsInChildren<VRMSpringBone>();
                        for (int j = 0; j < springs.Length; j++)
                        {
                            var springbone = springs[j];
                            if (springbone.ColliderGroups.Contains(oldGroup))
                            {
                                Undo.RecordObject(springbone, "Delete Skirt Collider");
                                // The list copy is reassigned as a new array; Remove drops only
                                // the first matching entry.
                                var currentColliderGroups = new List<VRMSpringBoneColliderGroup>(springbone.ColliderGroups);
                                currentColliderGroups.Remove(oldGroup);
                                springbone.ColliderGroups = currentColliderGroups.ToArray();
                            }
                        }
                    }
                    Undo.DestroyObjectImmediate(child.gameObject);
                }
            }

            // Index 3 gives Prefix followed by "_03", and index 120 gives "_120"; finding a child
            // by that name lets reruns reuse the same object rather than stacking new ones.
            var name = string.Format("{0}_{1:00}", Prefix, index);
            var found = boneTransform.Find(name);
            var newGo = found != null ? found.gameObject : null;

            if (newGo == null)
            {
                newGo = new GameObject(name);
                Undo.RegisterCreatedObjectUndo(newGo, "New Skirt Tool Collider");
                // Passing false keeps the zero local position, so the new object sits at the
                // bone's origin.
                newGo.transform.SetParent(boneTransform, false);
            }

            if(newGo.GetComponent<DoNotStoreData>() == null){
                newGo.AddComponent<DoNotStoreData>();
            }

            // A reused object keeps its collider group; only a group added here is registered
            // for undo.
            var group = newGo.GetComponent<VRMSpringBoneColliderGroup>();
            if (group == null)
            {
                group = newGo.AddComponent<VRMSpringBoneColliderGroup>();
                Undo.RegisterCreatedObjectUndo(group, "New Skirt Tool Collider");
            }
            // The collider array is replaced as a whole on every call, reused group or not.
            group.Colliders = BuildSphereColliders(boneTransform, setting, topPos, bottomPos, overrideHeadToShoulder.Value, overrideShoulderToHead.Value, rawTransform);

            return group;
        }

        VRMSpringBoneColliderGroup.SphereCollider[] BuildSphereColliders(
            Transform boneTransform,
            ColliderSetting setting,
            Vector3 topPos,
            Vector3 bottomPos,
            Vector3 headToShoulder,
            Vector3 shoulderToHead,
            Transform rawTransform = null)
        {
            var colliders = new List<VRMSpringBoneColliderGroup.SphereCollider>();

            // Offsets and radii are fractions of half the top-bottom distance: top (0,1,0) and
            // bottom (0,0,0) give length 0.5, so OffsetTopY 0.2 lifts posTop by 0.1.
            var length = Vector3.Distance(topPos, bottomPos) / 2f;

            // Turns world up onto the bottom-to-top direction, so forward and headToShoulder
            // offsets follow the segment's tilt.
            var rotation = Quaternion.FromToRotation(Vector3.up, topPos - bottomPos);

            var posTop = topPos
            + (rotation * (Vector3.up * setting.OffsetTopY * length))
            + (rotation * (Vector3.forward * setting.OffsetTopZ * length))
            + (rotation * (headToShoulder * setting.OffsetTopX * length));

            var posBottom = bottomPos
            + (rotation * (Vector3.up * setting.OffsetBottomY * length))
            + (rotation * (Vector3.forward * setting.OffsetBottomZ * length))
            + (rotation * (headToShoulder * setting.OffsetBottomX * length));

            Vector3 legCenter = default(Vector3);
            if (rawTransform != null)
            {
                // Averages the world positions of rawTransform and its active descendants to get
                // the leg centroid; without rawTransform it stays zero and is never read.
                var positions = rawTransform.gameObject.GetComponentsInChildren<Transform>().Select(t => t.position).ToArray();
                legCenter = positions.Aggregate(Vector3.zero, (a, b) => a + b) / positions.Length;
            }

            Handles.color = Color.blue;

            for (int i = 0; i < setting.VerticalCount; i++)
            {
                // Rows run from 0 to 1: VerticalCount 3 gives 0, 0.5 and 1. A single row would
                // compute 0/0, so it is placed at the midpoint instead; a count of 0 makes no
                // rows.
                var vr = i / (setting.VerticalCount - 1f);
                if (setting.VerticalCount == 1)
                {
                    vr = 0.5f;
                }
                var vertical_position = Vector3.LerpUnclamped(posTop, posBottom, vr);
                // The row radius runs from RadiusTop to RadiusBottom, times length; the no-leg
                // branch divides it by the bone's GetMaxScale value.
                var rowRadius = Mathf.LerpUnclamped(setting.RadiusTop, setting.RadiusBottom, vr) * length;
                var multiplier = EditorHelpers.GetMaxScale(boneTransform);
                var hasLowerLeg = rawTransform != null;
                for (int j = 0; j < setting.HorizontalCount; j++)
                {
                    var worldPosition = vertical_position;
                    var horizontalOffset = 0f;
                    var forwardOffset = 0f;
                    var hr = 0f;
                    if (setting.HorizontalCount > 1)
                    {
                        // Centres the column index: HorizontalCount 5 gives hr -0.5, -0.25, 0,
                        // 0.25 and 0.5. The sideways offset keeps the sign, while the forward
                        // offset is absolute, so both outer columns push the same way.
                        hr = (j - (setting.HorizontalCount - 1) * 0.5f) / (setting.HorizontalCount - 1);
                        horizontalOffset = setting.HorizontalWidth * length * hr;
                        forwardOffset = Mathf.Abs(setting.HorizontalForward * length * hr);
                    }

                    if (!hasLowerLeg)
                    {
                        colliders.Add(new VRMSpringBoneColliderGroup.SphereCollider
                        {
                            Offset = boneTransform.InverseTransformPoint(worldPosition + rotation * (shoulderToHead * horizontalOffset)),
                            Radius = rowRadius / multiplier
                        });
                        continue;
                    }

                    if (upperLeg.PositionType == ColliderSetting.BondePositionType.Depressed)
                    {
                        var legMidpoint = (topPos + bottomPos) / 2f;
                        // In Depressed mode the axis becomes a vertical line through the
                        // midpoint of this leg's hip and knee. Because posTop and
                        // posBottom are reassigned here, the change carries over into later
                        // iterations.
                        posTop = legMidpoint;
                        posBottom = legMidpoint + Vector3.down;
                    }

                    // Projects the leg centroid onto the axis line. dir then points from the axis
                    // toward the leg, and is zero if the centroid lies on the axis.
                    var closest = posTop + Vector3.Project(legCenter - posTop, posBottom - posTop);
                    var toLeg = legCenter - closest;
                    var dir = toLeg.normalized;

                    if (setting.BoneSpecificCullingMore && setting.HorizontalCount >= 3)
                    {
                        // Rotating dir 90° about the axis gives a sideways vector whose x sign
                        // picks the side. Only columns with |hr| above 0.26 can be culled; with 5
                        // columns these are the two outermost, and just one of them is dropped,
                        // chosen by inRight and by which side of the bone the leg centroid lies.
                        var inRight = (Quaternion.AngleAxis(90f, posTop - posBottom) * dir).x < 0f;

                        bool isOutRangeOfSpring;
                        if (inRight)
                        {
                            isOutRangeOfSpring = (legCenter.x > boneTransform.position.x && hr > 0.26f)
                                || (legCenter.x < boneTransform.position.x && hr < -0.26f);
                        }
                        else
                        {
                            isOutRangeOfSpring = (legCenter.x > boneTransform.position.x && hr < -0.26f)
                                || (legCenter.x < boneTransform.position.x && hr > 0.26f);
                        }

                        if (isOutRangeOfSpring)
                            continue;
                    }

                    // The sphere starts at the row centre and moves toward the leg by the row
                    // radius less its own scaled radius, so its edge meets the row radius. It then
                    // moves sideways and further toward the leg.
                    var worldBase = worldPosition + dir * (rowRadius - setting.Radius * multiplier);
                    worldBase += Quaternion.AngleAxis(90f, posTop - posBottom) * dir * horizontalOffset;
                    worldBase += dir * forwardOffset;

                    colliders.Add(new VRMSpringBoneColliderGroup.SphereCollider
                    {
                        Offset = boneTransform.InverseTransformPoint(worldBase),
                        Radius = setting.Radius
                    });
                }
            }

            // Culled columns make the result shorter than VerticalCount times HorizontalCount.
            return colliders.ToArray();
        }

        /// <summary>
        /// Returns true when the hierarchy's centroid lies past the chosen knee in x: beyond
        /// RightKnee for the right side, below LeftKnee for the left.
        /// </summary>
        private bool IsInsideLegSpan(Transform boneTransform, bool rightSide)
        {
            Vector3[] boneTransforms = boneTransform.gameObject.GetComponentsInChildren<Transform>().Select(t => t.position).ToArray();
            var avg = boneTransforms.Aggregate(Vector3.zero, (a, b) => a + b) / boneTransforms.Length;
            return (rightSide && avg.x > RightKnee.position.x)
                || (!rightSide && avg.x < LeftKnee.position.x);
        }
    }
}
