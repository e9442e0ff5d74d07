/*
 * Builds a stick-figure humanoid at runtime when the Animator has no avatar. A nested builder
 * creates one GameObject per bone under the component's transform, and the bone map it fills
 * becomes a humanoid Avatar. A skinned renderer is then made for that avatar, and an optional
 * HumanPoseTransfer is pointed at it. Each bone is placed at the child position its parent
 * recorded, so bones must be added parent-first.
 */
using UnityEngine;
using System.Collections.Generic;



namespace UniHumanoid
{
    /// <summary>
    /// T-pose利用した動的アバター生成テストのためのコンポーネント。
    /// </summary>
    [RequireComponent(typeof(Animator))]
    public class HumanBuilderTest : MonoBehaviour
    {
        /// <summary>
        /// If this is empty, TPose creates a material and stores it here, so later builds reuse the
        /// same one.
        /// </summary>
        [SerializeField]
        Material m_material = null;

        void OnEnable()
        {
            // The rig is built once: enabling the component again keeps the avatar it made.
            if (GetComponent<Animator>().avatar == null)
            {
                TPose(transform);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void TPose(Transform root)
        {
            // The root is kept at the origin while the rig and avatar are made; the finally block
            // moves it back even if a step throws.
            var position = root.position;
            root.position = Vector3.zero;

            try
            {
                var builder = new BoneRigBuilder(root);
                // Example: Hips sit 0.8 above the root, Spine at Hips' child offset 0.2 (y 1.0),
                // and Chest 0.1 higher (y 1.1); each call's length becomes the next bone's offset.
                builder.AddHips(0.8f, 0.2f);
                builder.AddSpine(0.1f);
                builder.AddChest(0.2f);
                builder.AddUpperChest(0.1f);
                builder.AddNeck(0.2f);
                // Shoulders hang off Chest at its child offset (y 1.3); the left upper arm is at x
                // -0.1, the lower arm at x -0.4 and the hand at x -0.7, and the right side is
                // mirrored.
                builder.AddArms(0.1f, 0.3f, 0.3f, 0.1f);
                // Lower legs land at y 0.5, feet at y 0.1 and toes at y 0 with z 0.1, one foot
                // length forward.
                builder.AddLegs(0.1f, 0.3f, 0.4f, 0.1f, 0.1f);

                // create avatar
                var animator = GetComponent<Animator>();
                var avatarDescription = AvatarDescription.Create(builder.BoneTransforms);
                animator.avatar = avatarDescription.CreateAvatar(root);

                // create material
                if (m_material == null)
                {
                    // A material set in the inspector is used as it is; otherwise one is made
                    // and kept in the field.
                    m_material = new Material(Shader.Find("VRM/MToon"));
                }

                // attach new mesh
                var smr = SkeletonMeshUtility.CreateRenderer(animator);
                // sharedMaterial points the renderer at the same material object instead of a
                // per-renderer instance.
                smr.sharedMaterial = m_material;

                // copy pose
                var pose = GetComponent<HumanPoseTransfer>();
                if (pose != null)
                {
                    pose.Avatar = animator.avatar;
                    pose.Setup();
                }
            }
            finally
            {
                root.position = position;
            }
        }

        /// <summary>
        /// Keeps two maps keyed by bone: the created Transform, and the offset at which that bone's
        /// next child will be placed.
        /// </summary>
        class BoneRigBuilder
        {
            Transform parent;
            /// <summary>
            /// This returns the builder's own dictionary rather than a copy, so later Add calls
            /// show up in it.
            /// </summary>
            public IDictionary<HumanBodyBones, Transform> BoneTransforms => m_boneTransforms;
            Dictionary<HumanBodyBones, Transform> m_boneTransforms = new Dictionary<HumanBodyBones, Transform>();

            /// <summary>
            /// Offsets are in the owning bone's local space; the ones for hands and toes are
            /// recorded but no bone is placed at them.
            /// </summary>
            Dictionary<HumanBodyBones, Vector3> childPositions = new Dictionary<HumanBodyBones, Vector3>();

            public BoneRigBuilder(Transform parent)
            {
                this.parent = parent;
            }

            /// <summary>
            /// worldPositionStays false makes localPosition relative to the given parent. Adding a
            /// bone a second time overwrites both map entries, and the earlier GameObject stays in
            /// the hierarchy but is dropped from the map.
            /// </summary>
            void Create(HumanBodyBones bone, Transform parent, Vector3 localPosition, Vector3 childPosition)
            {
                var transform = new GameObject(bone.ToString()).transform;
                transform.SetParent(parent, false);
                transform.localPosition = localPosition;
                m_boneTransforms[bone] = transform;
                childPositions[bone] = childPosition;
            }

            /// <summary>
            /// Throws KeyNotFoundException if the parent bone has not been added yet.
            /// </summary>
            void CreateChild(HumanBodyBones bone, HumanBodyBones parent, Vector3 childPosition)
            {
                Create(bone, m_boneTransforms[parent],
                    childPositions[parent], childPosition);
            }

            public void AddHips(float height, float length)
            {
                Create(HumanBodyBones.Hips, parent,
                    new Vector3(0, height, 0),
                    new Vector3(0, length, 0));
            }

            public void AddSpine(float length)
            {
                CreateChild(HumanBodyBones.Spine, HumanBodyBones.Hips,
                    new Vector3(0, length, 0));
            }

            public void AddChest(float length)
            {
                CreateChild(HumanBodyBones.Chest, HumanBodyBones.Spine,
                    new Vector3(0, length, 0));
            }

            public void AddUpperChest(float length)
            {
                CreateChild(HumanBodyBones.Neck, HumanBodyBones.Chest,
                    new Vector3(0, length, 0));
            }

            public void AddNeck(float length)
            {
                CreateChild(HumanBodyBones.Head, HumanBodyBones.Neck,
                    new Vector3(0, length, 0));
            }

            public void AddArms(float shoulderLength, float upperArmLength, float lowerArmLength, float handLength)
            {
                CreateChild(HumanBodyBones.LeftShoulder, HumanBodyBones.Chest,
                    new Vector3(-shoulderLength, 0, 0));
                CreateChild(HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftShoulder,
                    new Vector3(-upperArmLength, 0, 0));
                CreateChild(HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftUpperArm,
                    new Vector3(-lowerArmLength, 0, 0));
                CreateChild(HumanBodyBones.LeftHand, HumanBodyBones.LeftLowerArm,
                    new Vector3(-handLength, 0, 0));

                CreateChild(HumanBodyBones.RightShoulder, HumanBodyBones.Chest,
                    new Vector3(shoulderLength, 0, 0));
                CreateChild(HumanBodyBones.RightUpperArm, HumanBodyBones.RightShoulder,
                    new Vector3(upperArmLength, 0, 0));
                CreateChild(HumanBodyBones.RightLowerArm, HumanBodyBones.RightUpperArm,
                    new Vector3(lowerArmLength, 0, 0));
                CreateChild(HumanBodyBones.RightHand, HumanBodyBones.RightLowerArm,
                    new Vector3(handLength, 0, 0));
            }

            public void AddLegs(float width, float upperLegLength, float lowerLegLength, float footLength, float toesLength)
            {
                // Legs bypass Hips' child offset: they are placed sideways from the hips at hip
                // height (y 0.8), and their own offsets point down.
                Create(HumanBodyBones.LeftUpperLeg, m_boneTransforms[HumanBodyBones.Hips],
                    new Vector3(-width, 0, 0),
                    new Vector3(0, -upperLegLength, 0));
                CreateChild(HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftUpperLeg,
                    new Vector3(0, -lowerLegLength, 0));
                CreateChild(HumanBodyBones.LeftFoot, HumanBodyBones.LeftLowerLeg,
                    new Vector3(0, -footLength, footLength));
                CreateChild(HumanBodyBones.LeftToes, HumanBodyBones.LeftFoot,
                    new Vector3(0, 0, toesLength));

                Create(HumanBodyBones.RightUpperLeg, m_boneTransforms[HumanBodyBones.Hips],
                    new Vector3(width, 0, 0),
                    new Vector3(0, -upperLegLength, 0));
                CreateChild(HumanBodyBones.RightLowerLeg, HumanBodyBones.RightUpperLeg,
                    new Vector3(0, -lowerLegLength, 0));
                CreateChild(HumanBodyBones.RightFoot, HumanBodyBones.RightLowerLeg,
                    new Vector3(0, -footLength, footLength));
                CreateChild(HumanBodyBones.RightToes, HumanBodyBones.RightFoot,
                    new Vector3(0, 0, toesLength));
            }
        }
    }
}
