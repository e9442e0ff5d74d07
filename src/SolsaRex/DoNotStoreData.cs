/*
 * Gives a GameObject an empty marker component whose Unity inspector shows only an info message
 * about asset bundles.
 */
using System.Runtime.CompilerServices;
using UnityEditor;
using UnityEngine;

namespace SolsaRex
{
    public class DoNotStoreData : MonoBehaviour
    {
    }

    [CustomEditor(typeof(DoNotStoreData))]
    public class DoNotStoreDataEditor : Editor
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnInspectorGUI()
        {
            // Because the base inspector is never called, this message is all the inspector draws.
            EditorGUILayout.HelpBox("Do not store this type of data into an assetbundle. Instead, build a prefab and load the App from scene config.", MessageType.Info);
        }
    }
}
