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
            if (animatorController == null)
            {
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
                // Assumes animator is set whenever a controller is found.
                animator.runtimeAnimatorController = animatorController;
                animator.Play(stateName);
            }
        }

        internal void CollectSkirtBones()
        {
            var collection = new BoneCollection();

            // Reset first so an early return leaves no stale roots.
            rootBones = new Transform[0];

            if (hips == null)
            {
                return;
            }

            collection.Candidates = new List<Transform>();

            var c = new List<Transform>(collectedBones);
            c.Remove(hips);

            // Every leaf under the hips is walked upward while its parent has a single child and
            // is not a humanoid bone, giving the top of a straight chain.
            foreach (var a in hips.GetComponentsInChildren<Transform>().Where(PredicateCache.Instance.IsLeafNotExcluded))
            {
                Transform b = a;
                int k = 1;

                while (b.parent.childCount == 1 && !EditorHelpers.IsHumanBoneName(b.parent.name))
                {
                    b = b.parent;
                    k++;
                }

                // k counts the chain's transforms; a lone leaf (k of 1) is not a chain and is
                // skipped.
                if (k >= 2)
                {
                    // A chain whose ancestors include a bone already collected (other than the
                    // hips) is treated as used and dropped.
                    bool isRoot = b.Ancestors().Intersect(c).Count() == 0 && !EditorHelpers.IsHumanBoneName(b.name);

                    if (isRoot)
                    {
                        Transform p = b.parent;

                        // Parents with an equivalent name are folded in so the root sits at the
                        // top of a same-named run.
                        while (p != null && EditorHelpers.AreEquivalentNames(b.name, p.name) && !EditorHelpers.IsHumanBoneName(b.parent.name))
                        {
                            b = p;
                            p = b.parent;
                        }

                        if (b.name.IndexOf(Module.q<string>(66927602), System.StringComparison.OrdinalIgnoreCase) == -1)
                        {
                            collection.Candidates.Add(b);
                        }
                    }
                }
            }

            bool f = hips.name == Module.u<string>(172575112);

            if (f)
            {
                collection.Candidates.AddRange(LeftHip?.GetChildren().Where(PredicateCache.Instance.NameContainsSkirtKeyword).ToArray() ?? new Transform[0]);
                collection.Candidates.AddRange(RightHip?.GetChildren().Where(PredicateCache.Instance.NameContainsSecondaryKeyword).ToArray() ?? new Transform[0]);
            }

            // Iterates backward so RemoveAt does not shift candidates still to be checked; a
            // candidate nested under another candidate is dropped.
            for (int i = collection.Candidates.Count - 1; i >= 0; i--)
            {
                bool ae = collection.Candidates[i].Ancestors().Skip(1).Any(collection.IsCandidate);
                if (ae)
                {
                    collection.Candidates.RemoveAt(i);
                }
            }

            Transform[] bones = collection.Candidates.ToArray();

            // A non-null result means no usable root; rootBones then stays empty from the reset
            // above.
            if (FilterRootBones(ref bones) != null)
            {
                return;
            }

            rootBones = bones;

            if (f)
            {
                excludeRoot = false;
            }
            else
            {
                excludeRoot = HasManyRootBoneGroups();
            }
        }

        internal string FilterRootBones(ref Transform[] tx)
        {
            if (avatar == null)
            {
                return "";
            }

            bool y = tx.Length == 1 && tx[0] != null && tx[0].childCount >= 6;

            if (y)
            {
                tx = tx[0].GetChildren().ToArray();
            }

            // Keeps only distinct, non-null bones that have children, are not already collected
            // and sit under the avatar.
            tx = tx.Distinct().Where(delegate (Transform g)
            {
                if (g == null)
                {
                    return false;
                }

                var scene = g.gameObject.scene;

                if (scene.name == null)
                {
                    return false;
                }

                if (collectedBones.Contains(g))
                {
                    return false;
                }

                if (g.childCount <= 0)
                {
                    return false;
                }

                return g.Ancestors().Contains(avatar.transform);
            }).ToArray();

            // An empty set yields a message string; null signals success to the caller.
            if (tx.Length == 0)
            {
                return Module.r<string>(1935434425);
            }

            return null;
        }
    }
}
