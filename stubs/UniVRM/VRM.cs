// Replacement for the VRM library's spring bone types and bone normalizer (not the VRM library): the members
// the project calls, written from its calls. The spring bones hold their settings; nothing simulates them here.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VRM
{
    public class VRMSpringBone : MonoBehaviour
    {
        public string m_comment;
        public float m_stiffnessForce;
        public float m_gravityPower;
        public float m_dragForce;
        public float m_hitRadius;
        public Transform m_center;
        public List<Transform> RootBones = new List<Transform>();
        public VRMSpringBoneColliderGroup[] ColliderGroups = new VRMSpringBoneColliderGroup[0];
    }

    public class VRMSpringBoneColliderGroup : MonoBehaviour
    {
        /// <summary>A sphere in the group's local space.</summary>
        [Serializable]
        public class SphereCollider
        {
            public Vector3 Offset;
            public float Radius;
        }

        public SphereCollider[] Colliders = new SphereCollider[0];
    }

    public static class VRMBoneNormalizer
    {
        /// <summary>Puts each human bone of the object's Animator back to the rest pose its avatar was built with.</summary>
        public static void EnforceTPose(GameObject go)
        {
            var animator = go.GetComponent<Animator>();
            var description = animator.avatar.humanDescription;
            foreach (var human in description.human)
            {
                var bone = animator.GetBoneTransform(Enum.Parse<HumanBodyBones>(human.humanName));
                foreach (var rest in description.skeleton)
                {
                    if (bone != null && rest.name == bone.name)
                    {
                        bone.localPosition = rest.position;
                        bone.localRotation = rest.rotation;
                        bone.localScale = rest.scale;
                        break;
                    }
                }
            }
        }
    }
}
