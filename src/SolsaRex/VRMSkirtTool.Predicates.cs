/*
 * Predicates for the skirt tool's searches: tests on animators and bone names, a match of a
 * dictionary entry's value against a set target, a membership test on a candidate list, and a
 * check of a component's type name.
 */
using System.Collections.Generic;
using UnityEngine;
using VRM;

namespace SolsaRex
{
    public partial class VRMSkirtTool : ScriptableObject
    {
        private class PredicateCache
        {
            public static readonly PredicateCache Instance = new PredicateCache();

            public bool IsHumanAnimator(Animator animator)
            {
                return animator.isHuman;
            }

            public bool IsLeafNotExcluded(Transform bone)
            {
                // A bone passes only if it is a leaf; the prefix test is case-sensitive, unlike
                // the keyword tests below, which find "Skirt" or "Sec" anywhere in the name,
                // ignoring case.
                return bone.childCount == 0 && !bone.name.StartsWith(Prefix);
            }

            public bool NameContainsSkirtKeyword(Transform bone)
            {
                return bone.name.IndexOf("Skirt", System.StringComparison.OrdinalIgnoreCase) != -1;
            }

            public bool NameContainsSecondaryKeyword(Transform bone)
            {
                return bone.name.IndexOf("Sec", System.StringComparison.OrdinalIgnoreCase) != -1;
            }
        }

        private class CountFilter
        {
            public int targetValue;

            public bool MatchesValue(KeyValuePair<int, int> entry)
            {
                return entry.Value == targetValue;
            }
        }

        private class BoneCollection
        {
            public List<Transform> Candidates;

            public bool IsCandidate(Transform bone)
            {
                return Candidates.Contains(bone);
            }
        }

        private static bool HasTypeName(MonoBehaviour component)
        {
            // Only the short type name is compared, so a subclass of the collider group does not
            // match.
            return component.GetType().Name == nameof(VRMSpringBoneColliderGroup);
        }
    }
}
