/*
 * Editor cleanup of spring-bone setup on the avatar: it strips spring-bone roots that sit on or
 * around given bones, deletes collider groups that no spring bone lists, and removes objects
 * carrying VRMSkirtToolSetting. Deletions go through Undo so the editor can revert them. The first
 * two methods share a countOnly flag that runs the same search and returns the count without
 * deleting anything. RemoveUnusedColliderGroups reads the spring bones present when it runs, so
 * spring bones destroyed earlier by PruneRootBones no longer keep a group in use.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using UniGLTF;
using UnityEditor;
using UnityEngine;
using VRM;

namespace SolsaRex
{
    public partial class VRMSkirtTool : ScriptableObject
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal int PruneRootBones(ref Transform[] bones, bool countOnly) {
            int result = 0;
            // A spring bone with a root both at a bone's ancestor and under it is counted once for
            // each.
            // ToArray snapshots the components first, because spring bones left with no roots are
            // destroyed inside the loop.
            foreach (var ts in avatar.GetComponentsInChildren<VRMSpringBone>().ToArray())
            {
                foreach (var bone in bones)
                {
                    foreach (var child in bone.gameObject.GetComponentsInChildren<Transform>())
                    {
                        if (ts.RootBones.Contains(child))
                        {
                            result++;
                            // In countOnly mode nothing is removed. If one bone lies under another
                            // in the array, the same root then matches once per bone. When
                            // removing, it is already gone by the second check.
                            if (!countOnly)
                            {
                                Undo.RecordObject(ts, "Change Joint");
                                ts.RootBones.Remove(child);
                            }
                        }
                    }
                    foreach (var r in bone.Ancestors())
                    {
                        if (ts.RootBones.Contains(r))
                        {
                            result++;
                            if (!countOnly)
                            {
                                Undo.RecordObject(ts, "Change Joint");
                                ts.RootBones.Remove(r);
                            }
                        }
                    }
                }
                // Null entries are dropped so the empty check below sees only live roots. This
                // also runs when countOnly is true.
                if (ts.RootBones.Any(x => x == null))
                {
                    ts.RootBones = ts.RootBones.Where(x => x != null).ToList();
                }
                // In countOnly mode a spring bone left with no roots is kept.
                if (!countOnly && ts.RootBones.Count == 0)
                {
                    Undo.DestroyObjectImmediate(ts);
                }
            }
            return result;
        }

        /// <summary>
        /// Each group is checked against every spring bone, so the cost grows with groups times
        /// spring bones. The array snapshot is needed because groups are destroyed inside the loop.
        /// </summary>
        internal int RemoveUnusedColliderGroups(bool countOnly) {
            int result = 0;
            foreach (var tc in avatar.GetComponentsInChildren<VRMSpringBoneColliderGroup>().ToArray())
            {
                bool used = false;
                foreach (var ts in avatar.GetComponentsInChildren<VRMSpringBone>())
                {
                    if (ts.ColliderGroups.Contains(tc))
                    {
                        used = true;
                        break;
                    }
                }
                if (!used)
                {
                    result++;
                    if (!countOnly)
                    {
                        Undo.DestroyObjectImmediate(tc);
                    }
                }
            }
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void RemoveSkirtSettings() {
            // Transform.Find with a plain name searches only direct children of the avatar root.
            var old = avatar.transform.Find("SkirtRoot")?.gameObject;
            if (old != null)
            {
                var setting = old.GetComponent<VRMSkirtToolSetting>();
                // An object named SkirtRoot without the setting component is left alone.
                if (setting != null && setting.gameObject != null)
                {
                    try
                    {
                        Undo.DestroyObjectImmediate(old);
                    }
                    catch
                    {
                        // If destroying the whole object throws, the spring bones on it are
                        // removed one at a time. The helper components on the same object go with
                        // them.
                        foreach (var springBone in old.GetComponents<VRMSpringBone>().ToArray())
                        {
                            var dnsd = springBone.GetComponent<DoNotStoreData>();
                            if (dnsd != null)
                            {
                                Undo.DestroyObjectImmediate(dnsd);
                            }
                            var vskts = springBone.GetComponent<VRMSkirtToolSetting>();
                            if (vskts != null)
                            {
                                Undo.DestroyObjectImmediate(vskts);
                            }
                            Undo.DestroyObjectImmediate(springBone);
                        }
                    }
                }
            }
            // This second pass reaches setting components anywhere under the avatar, not only on
            // SkirtRoot.
            foreach (var setting in avatar.GetComponentsInChildren<VRMSkirtToolSetting>().ToArray())
            {
                try
                {
                    Undo.DestroyObjectImmediate(setting.gameObject);
                }
                catch
                {
                    // Unity's overloaded null check skips the fallback when the object was already
                    // destroyed before the exception.
                    if (setting != null && setting.gameObject != null)
                    {
                        var go = setting.gameObject;
                        foreach (var group in go.GetComponents<VRMSpringBoneColliderGroup>().ToArray())
                        {
                            var dnsd = group.GetComponent<DoNotStoreData>();
                            if (dnsd != null)
                            {
                                Undo.DestroyObjectImmediate(dnsd);
                            }
                            var vskts = group.GetComponent<VRMSkirtToolSetting>();
                            if (vskts != null)
                            {
                                Undo.DestroyObjectImmediate(vskts);
                            }
                            Undo.DestroyObjectImmediate(group);
                        }
                    }
                }
            }
        }
    }
}
