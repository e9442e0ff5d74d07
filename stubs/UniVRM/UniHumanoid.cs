// Replacement for the humanoid library's avatar building (not that library), written from the project's calls:
// a human avatar from a bone map, a skinned renderer over its bones, and a pose transfer bound to the avatar.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UniHumanoid
{
    public class AvatarDescription
    {
        IDictionary<HumanBodyBones, Transform> bones;

        public static AvatarDescription Create(IDictionary<HumanBodyBones, Transform> boneMap)
        {
            return new AvatarDescription { bones = new Dictionary<HumanBodyBones, Transform>(boneMap) };
        }

        /// <summary>A human avatar of the bone map, whose rest pose is the rig's current local pose.</summary>
        public Avatar CreateAvatar(Transform root)
        {
            var description = new HumanDescription
            {
                human = bones.Select(b => new HumanBone { humanName = b.Key.ToString(), boneName = b.Value.name }).ToArray(),
                skeleton = root.GetComponentsInChildren<Transform>()
                    .Select(t => new SkeletonBone { name = t.name, position = t.localPosition, rotation = t.localRotation, scale = t.localScale })
                    .ToArray(),
            };
            var avatar = AvatarBuilder.BuildHumanAvatar(root.gameObject, description);
            avatar.name = root.name;
            return avatar;
        }
    }

    public static class SkeletonMeshUtility
    {
        /// <summary>Adds a SkinnedMeshRenderer over the animator's human bones.</summary>
        public static SkinnedMeshRenderer CreateRenderer(Animator animator)
        {
            var renderer = animator.gameObject.AddComponent<SkinnedMeshRenderer>();
            renderer.bones = Enum.GetValues<HumanBodyBones>().Select(animator.GetBoneTransform).Where(t => t != null).ToArray();
            renderer.rootBone = animator.GetBoneTransform(HumanBodyBones.Hips);
            return renderer;
        }
    }

    public class HumanPoseTransfer : MonoBehaviour
    {
        public Avatar Avatar;

        /// <summary>The avatar's human bones under this object, bound by Setup.</summary>
        public Transform[] Bones { get; private set; } = new Transform[0];

        public void Setup()
        {
            var transforms = GetComponentsInChildren<Transform>();
            Bones = Avatar == null ? new Transform[0] : Avatar.humanDescription.human
                .Select(h => transforms.FirstOrDefault(t => t.name == h.boneName))
                .Where(t => t != null).ToArray();
        }
    }
}
