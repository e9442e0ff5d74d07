/*
 * Finds a skirt collider group under a transform, and gives each collider group of a spring bone a
 * settings component holding the gizmo, the spring bone and its root bones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using VRM;

namespace SolsaRex
{
    public partial class VRMSkirtTool : ScriptableObject
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private VRMSpringBoneColliderGroup FindColliderGroup(Transform parent)
    {
        if (parent == null)
        {
            return null;
        }
        // Only direct children are checked, and the first match wins even if it lacks the
        // component, which then yields null.
        foreach (Transform child in parent)
        {
            if (child.name.StartsWith("J_Sec_Skirt_"))
            {
                return child.GetComponent<VRMSpringBoneColliderGroup>();
            }
        }
        return null;
    }
    
    private void AddSkirtSettings(VRMSpringBone springBone)
    {
        var groups = springBone.ColliderGroups;
        for (int index = 0; index < groups.Length; index++)
        {
            var group = groups[index];
            var setting = group.gameObject.AddComponent<VRMSkirtToolSetting>();
            if (setting != null)
            {
                setting.gizmo = gizmo;
                setting.vrmSpringBone = springBone;
                // Except drops roots already listed and repeats, so each root appears once.
                setting.rootBones.AddRange(springBone.RootBones.Except(setting.rootBones));
            }
        }
    }
}
}
