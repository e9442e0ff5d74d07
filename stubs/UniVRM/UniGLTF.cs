// Replacement for the glTF library's transform extensions (not that library), written from the project's calls.
using System.Collections.Generic;
using UnityEngine;

namespace UniGLTF
{
    public static class UnityExtensions
    {
        /// <summary>The transform itself, then each parent up to the root.</summary>
        public static IEnumerable<Transform> Ancestors(this Transform transform)
        {
            for (var t = transform; t != null; t = t.parent)
                yield return t;
        }

        public static IEnumerable<Transform> GetChildren(this Transform parent)
        {
            foreach (Transform child in parent)
                yield return child;
        }
    }
}
