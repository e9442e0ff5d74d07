/*
 * Sets up the preview animator and chooses the top transforms of skirt-like bone chains under the
 * hips. LoadControllerAndPlay finds an animator controller through an asset search, caches it and
 * plays a state, and ResetAnimator detaches it. CollectSkirtBones climbs from each qualifying leaf
 * to the top of its chain, drops nested and unwanted tops, and passes the rest to FilterRootBones.
 * A non-null result from FilterRootBones means failure and leaves rootBones empty; on success
 * CollectSkirtBones also sets excludeRoot.
 */
using UniHumanoid;
using UnityEngine;
using UnityEditor;
using UnityEditor.Animations;
using System.Linq;
using VRM;
using System.Collections.Generic;
using UniGLTF;


namespace SolsaRex
{
    public partial class VRMSkirtTool : ScriptableObject
    {
        internal void ResetAnimator()
        {
            if (animator != null)
            {
                animator.runtimeAnimatorController = null;
            }
        }

        internal void LoadControllerAndPlay(string stateName)
        {
            // The asset search runs only while no controller is cached, so after the first
            // successful load later calls reuse it.
            if (animatorController == null)
            {
                // Only the first matching asset is used, in whatever order FindAssets returns
                // them.
                string guid = AssetDatabase.FindAssets(Module.r<string>(637303406))
                    .FirstOrDefault();

                if (guid != null)
                {
                    string path = AssetDatabase.GUIDToAssetPath(guid);

                    if (path != null)
                    {
                        animatorController = AssetDatabase.LoadAssetAtPath<UnityEditor.Animations.AnimatorController>(path);
                    }
                }
            }

            if (animatorController != null)
            {
                animator.runtimeAnimatorController = animatorController;
                animator.Play(stateName);
            }
        }

        internal void CollectSkirtBones()
        {
            var collection = new BoneCollection();

            // Cleared first, so every early return leaves rootBones empty.
            rootBones = new Transform[0];

            if (hips == null)
            {
                return;
            }

            collection.Candidates = new List<Transform>();

            // Hips is removed so chains under the hips still qualify, while chains under any other
            // collected human bone are rejected below.
            var humanBones = new List<Transform>(collectedBones);
            humanBones.Remove(hips);

            foreach (var leaf in hips.GetComponentsInChildren<Transform>().Where(PredicateCache.Instance.IsLeafNotExcluded))
            {
                Transform top = leaf;
                int length = 1;

                // Climbs while the parent has exactly one child and is not a human bone. For Hips
                // > Skirt > S1 > S2, where Skirt and S1 each have one child, starting at S2 gives
                // top Skirt and length 3.
                while (top.parent.childCount == 1 && !EditorHelpers.IsHumanBoneName(top.parent.name))
                {
                    top = top.parent;
                    length++;
                }

                // length counts the chain's transforms; a lone leaf (length of 1) is not a chain
                // and is skipped.
                if (length >= 2)
                {
                    // A chain top counts only if no remaining human bone is among its ancestors
                    // and its own name is not a human bone name.
                    bool isRoot = top.Ancestors().Intersect(humanBones).Count() == 0 && !EditorHelpers.IsHumanBoneName(top.name);

                    if (isRoot)
                    {
                        Transform parent = top.parent;

                        // Keeps climbing through parents whose names are equivalent to the current
                        // top, so the whole chain starts at its highest matching parent.
                        while (parent != null && EditorHelpers.AreEquivalentNames(top.name, parent.name) && !EditorHelpers.IsHumanBoneName(top.parent.name))
                        {
                            top = parent;
                            parent = top.parent;
                        }

                        // Tops whose names contain this substring are dropped; the match ignores
                        // case.
                        if (top.name.IndexOf(Module.q<string>(66927602), System.StringComparison.OrdinalIgnoreCase) == -1)
                        {
                            collection.Candidates.Add(top);
                        }
                    }
                }
            }

            // With this hips name, keyword-matched children of the two hip bones are added, and
            // excludeRoot is later forced false.
            bool hipsNameMatches = hips.name == Module.u<string>(172575112);

            if (hipsNameMatches)
            {
                collection.Candidates.AddRange(LeftHip?.GetChildren().Where(PredicateCache.Instance.NameContainsSkirtKeyword).ToArray() ?? new Transform[0]);
                collection.Candidates.AddRange(RightHip?.GetChildren().Where(PredicateCache.Instance.NameContainsSecondaryKeyword).ToArray() ?? new Transform[0]);
            }

            // Walks backwards so RemoveAt never shifts entries not yet visited; candidates nested
            // under another candidate are removed.
            for (int i = collection.Candidates.Count - 1; i >= 0; i--)
            {
                if (collection.Candidates[i].Ancestors().Skip(1).Any(collection.IsCandidate))
                {
                    collection.Candidates.RemoveAt(i);
                }
            }

            Transform[] bones = collection.Candidates.ToArray();

            if (FilterRootBones(ref bones) != null)
            {
                return;
            }

            rootBones = bones;

            if (hipsNameMatches)
            {
                excludeRoot = false;
            }
            else
            {
                excludeRoot = HasManyRootBoneGroups();
            }
        }

        internal string FilterRootBones(ref Transform[] bones)
        {
            if (avatar == null)
            {
                return "";
            }

            // A lone candidate with six or more children is replaced by those children. For
            // example, one parent with eight strands becomes eight roots.
            if (bones.Length == 1 && bones[0] != null && bones[0].childCount >= 6)
            {
                bones = bones[0].GetChildren().ToArray();
            }

            bones = bones.Distinct().Where(delegate (Transform bone)
            {
                if (bone == null)
                {
                    return false;
                }

                // Drops transforms that are not in a scene, such as those of prefab assets.
                if (bone.gameObject.scene.name == null)
                {
                    return false;
                }

                if (collectedBones.Contains(bone))
                {
                    return false;
                }

                if (bone.childCount <= 0)
                {
                    return false;
                }

                return bone.Ancestors().Contains(avatar.transform);
            }).ToArray();

            // Null means success; a message string is returned when no bone survives the filter.
            if (bones.Length == 0)
            {
                return Module.r<string>(1935434425);
            }

            return null;
        }
    }
}
