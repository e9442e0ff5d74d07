/*
 * Estimates how many bones and colliders the skirt setup would produce from the current rootBones
 * and leg collider settings, without creating anything. In per-bone mode it first picks the spring
 * roots. For each root it averages the positions of its hierarchy and tests every horizontal slice
 * of the left and right upper-leg collider sets against that centre, adding VerticalCount
 * colliders for each slice it keeps. Otherwise it counts one shared bone and two upper-leg
 * columns. Lower-leg colliders are added whenever rootBones is non-empty.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VRM;
using UniGLTF;

namespace SolsaRex
{
    public partial class VRMSkirtTool : ScriptableObject
    {
        /// <summary>
        /// Both outputs start at zero, so an empty rootBones yields 0 and 0. A non-empty array
        /// whose entries are all null still gets the lower-leg colliders.
        /// </summary>
        internal void EstimateSkirtCounts(out int newBonesCount, out int colliderCount)
        {
            newBonesCount = 0;
            colliderCount = 0;

            if (rootBones.Length == 0)
            {
                return;
            }

            if (upperLeg.BoneSpecific)
            {
                List<Transform> springRoots = new List<Transform>();

                for (int a = 0; a < rootBones.Length; a++)
                {
                    Transform p = rootBones[a];
                    if (p == null)
                    {
                        continue;
                    }

                    // Without excludeRoot, each non-null root is itself a spring root.
                    if (!excludeRoot)
                    {
                        springRoots.Add(p);
                        continue;
                    }

                    // With excludeRoot set, a root that has at least one childless child stays a
                    // spring root. Otherwise its children replace it, so a root with no children
                    // at all adds nothing.
                    bool hasLeafChild = false;
                    foreach (Transform j in p)
                    {
                        if (j.childCount == 0)
                        {
                            hasLeafChild = true;
                            break;
                        }
                    }
                    if (hasLeafChild)
                    {
                        springRoots.Add(p);
                        continue;
                    }

                    foreach (Transform j in p)
                    {
                        springRoots.Add(j);
                    }
                }

                #region Upper Leg
                foreach (Transform r in springRoots)
                {
                    // One new bone per spring root, so newBonesCount ends equal to
                    // springRoots.Count in this mode.
                    newBonesCount++;

                    // GetComponentsInChildren includes r itself, so positions is never empty and
                    // the division cannot be by zero. The centre is the mean world position of the
                    // whole subtree.
                    Vector3[] positions = r.gameObject.GetComponentsInChildren<Transform>().Select(n => n.position).ToArray();
                    Vector3 center = positions.Aggregate(Vector3.zero, (sum, n) => sum + n) / positions.Length;

                    // When culling is on, a root past the right knee gets no left-leg slices, and
                    // a root past the left knee gets no right-leg slices.
                    bool checkLeft = !upperLeg.BoneSpecificCulling || !IsInsideLegSpan(r, true);
                    if (checkLeft)
                    {
                        for (int j = 0; j < upperLeg.HorizontalCount; j++)
                        {
                            // This does not depend on j. Requiring at least three slices keeps the
                            // facing denominator at 2 or more, which avoids the 0/0 that a single
                            // slice would give.
                            bool cullMore = LeftHip != null && upperLeg.BoneSpecific && upperLeg.BoneSpecificCullingMore && upperLeg.HorizontalCount >= 3;
                            if (!cullMore)
                            {
                                colliderCount += upperLeg.VerticalCount;
                                continue;
                            }

                            // Maps slice j onto -0.5 to 0.5. With HorizontalCount 5, j = 0..4
                            // gives -0.5, -0.25, 0, 0.25, 0.5. With 3, it gives -0.5, 0, 0.5.
                            float facing = (j - (upperLeg.HorizontalCount - 1) * 0.5f) / (upperLeg.HorizontalCount - 1);
                            Vector3 StandardTop = LeftHip.transform.position;
                            Vector3 StandardBottom = LeftKnee.transform.position;
                            // Offsets are measured in the leg's own frame and scaled by half the
                            // hip-knee length. For example, a hip 0.5 above the knee gives
                            // halfDistance 0.25, so OffsetTopY 0.2 moves the top point 0.05 along
                            // the leg.
                            float halfDistance = Vector3.Distance(StandardTop, StandardBottom) / 2f;
                            Quaternion rotation = Quaternion.FromToRotation(Vector3.up, StandardTop - StandardBottom);
                            // The left leg applies X offsets along Vector3.left and the right leg
                            // along Vector3.right, so the same setting mirrors between the legs.
                            Vector3 axisTop = StandardTop + rotation * (Vector3.up * upperLeg.OffsetTopY * halfDistance) + rotation * (Vector3.forward * upperLeg.OffsetTopZ * halfDistance) + rotation * (Vector3.left * upperLeg.OffsetTopX * halfDistance);
                            Vector3 axisBottom = StandardBottom + rotation * (Vector3.up * upperLeg.OffsetBottomY * halfDistance) + rotation * (Vector3.forward * upperLeg.OffsetBottomZ * halfDistance) + rotation * (Vector3.left * upperLeg.OffsetBottomX * halfDistance);

                            if (upperLeg.PositionType == ColliderSetting.BondePositionType.Depressed)
                            {
                                // In Depressed mode the axis becomes a vertical line through the
                                // midpoint of this leg's hip and knee, so the configured offsets are
                                // ignored.
                                Vector3 legMidpoint = (LeftHip.position + LeftHip.position + LeftKnee.position + LeftKnee.position) / 4f;
                                axisTop = legMidpoint;
                                axisBottom = legMidpoint + Vector3.down;
                            }

                            // Projects the centre onto the infinite line through the axis. dist is
                            // then the perpendicular vector from the axis to the centre.
                            Vector3 closest = axisTop + Vector3.Project(center - axisTop, axisBottom - axisTop);
                            Vector3 dist = center - closest;
                            Vector3 vector = dist.normalized;

                            bool culled;
                            // The radial direction is turned 90 degrees about the axis, and the
                            // sign of its x picks which pair of tests applies. If the centre lies
                            // exactly on the axis, normalized gives zero and the else branch is
                            // taken.
                            if ((Quaternion.AngleAxis(90f, axisTop - axisBottom) * vector).x < 0f)
                            {
                                // Only slices with facing beyond plus or minus 0.26 can be culled.
                                // With five slices, the ±0.25 ones and the middle one always
                                // count, and only the two outer ones are tested, one on each side
                                // depending on where the centre sits relative to the root.
                                culled = (center.x > r.position.x && facing > 0.26f) || (center.x < r.position.x && facing < -0.26f);
                            }
                            else
                            {
                                culled = (center.x > r.position.x && facing < -0.26f) || (center.x < r.position.x && facing > 0.26f);
                            }

                            if (!culled)
                            {
                                colliderCount += upperLeg.VerticalCount;
                            }
                        }
                    }

                    // The right leg repeats the left-leg test, with its own hip and knee.
                    bool checkRight = !upperLeg.BoneSpecificCulling || !IsInsideLegSpan(r, false);
                    if (checkRight)
                    {
                        for (int j = 0; j < upperLeg.HorizontalCount; j++)
                        {
                            bool cullMore = RightHip != null && upperLeg.BoneSpecific && upperLeg.BoneSpecificCullingMore && upperLeg.HorizontalCount >= 3;
                            if (!cullMore)
                            {
                                colliderCount += upperLeg.VerticalCount;
                                continue;
                            }

                            float facing = (j - (upperLeg.HorizontalCount - 1) * 0.5f) / (upperLeg.HorizontalCount - 1);
                            Vector3 StandardTop = RightHip.transform.position;
                            Vector3 StandardBottom = RightKnee.transform.position;
                            float halfDistance = Vector3.Distance(StandardTop, StandardBottom) / 2f;
                            Quaternion rotation = Quaternion.FromToRotation(Vector3.up, StandardTop - StandardBottom);
                            Vector3 axisTop = StandardTop + rotation * (Vector3.up * upperLeg.OffsetTopY * halfDistance) + rotation * (Vector3.forward * upperLeg.OffsetTopZ * halfDistance) + rotation * (Vector3.right * upperLeg.OffsetTopX * halfDistance);
                            Vector3 axisBottom = StandardBottom + rotation * (Vector3.up * upperLeg.OffsetBottomY * halfDistance) + rotation * (Vector3.forward * upperLeg.OffsetBottomZ * halfDistance) + rotation * (Vector3.right * upperLeg.OffsetBottomX * halfDistance);

                            if (upperLeg.PositionType == ColliderSetting.BondePositionType.Depressed)
                            {
                                // Same vertical axis through the hip-knee midpoint as on the left,
                                // ignoring the offsets.
                                Vector3 legMidpoint = (RightHip.position + RightHip.position + RightKnee.position + RightKnee.position) / 4f;
                                axisTop = legMidpoint;
                                axisBottom = legMidpoint + Vector3.down;
                            }

                            Vector3 closest = axisTop + Vector3.Project(center - axisTop, axisBottom - axisTop);
                            Vector3 dist = center - closest;
                            Vector3 vector = dist.normalized;

                            bool culled;
                            // The culling tests are swapped relative to the left leg, so the same
                            // centre culls the opposite outer slice on this side.
                            if ((Quaternion.AngleAxis(90f, axisTop - axisBottom) * vector).x < 0f)
                            {
                                culled = (center.x > r.position.x && facing < -0.26f) || (center.x < r.position.x && facing > 0.26f);
                            }
                            else
                            {
                                culled = (center.x > r.position.x && facing > 0.26f) || (center.x < r.position.x && facing < -0.26f);
                            }

                            if (!culled)
                            {
                                colliderCount += upperLeg.VerticalCount;
                            }
                        }
                    }
                }
                #endregion
            }
            else
            {
                // Outside per-bone mode, all roots count as a single new bone with one column of
                // VerticalCount colliders per leg.
                newBonesCount++;
                colliderCount += upperLeg.VerticalCount * 2;
            }

            #region Lower Leg
            // The lower-leg colliders are one column per leg, added in both modes.
            colliderCount += lowerLeg.VerticalCount * 2;
            #endregion
        }
    }
}
