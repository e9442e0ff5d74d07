/*
 * Checks three components on their own: a setting's selection gizmos, the notice a marker
 * component shows in the inspector, and the humanoid that the test rig builder makes. Each test
 * calls Host.Run, sometimes with a prepare callback that adds objects to the scene. It then reads
 * either the printed passes through PassOf or the scene objects that remain after the run.
 */
using System.Linq;
using SolsaRex;
using UniHumanoid;
using UnityEngine;
using VRM;
using Xunit;
using static VRMSkirtTool.Tests.Host;

namespace VRMSkirtTool.Tests
{
    /// <summary>The components' jobs, in the editor host's scene.</summary>
    public class ComponentTests
    {
        [Fact]
        public void SelectedSettingDrawsBonesInsideItsColliderRed()
        {
            // The actions select the holder, enter play mode and select it again. Only the output
            // before the play header and the last select pass are checked.
            var output = Run(avatar =>
            {
                var holder = new GameObject("Collider");
                var spring = holder.AddComponent<VRMSpringBone>();
                spring.m_hitRadius = 0.02f;
                holder.AddComponent<VRMSpringBoneColliderGroup>().Colliders = new[] { new VRMSpringBoneColliderGroup.SphereCollider { Radius = 0.1f } };
                var near = new GameObject("Near").transform;
                // Near sits 0.05 above the origin, inside the 0.1 radius collider sphere.
                near.position = new Vector3(0, 0.05f, 0);
                var far = new GameObject("Far").transform;
                far.SetParent(near, false);
                // Far is one unit above Near, so it sits at y 1.05, well outside the sphere.
                far.localPosition = new Vector3(0, 1, 0);
                var setting = holder.AddComponent<VRMSkirtToolSetting>();
                setting.vrmSpringBone = spring;
                setting.rootBones.Add(near);
            }, "select:Collider", "play", "select:Collider");
            // Before play, the first selection draws nothing; this slice stops at the play header.
            Assert.Contains("gizmos: none", output.Substring(0, output.IndexOf("== play")));
            // The trailing newline pins the whole count line, so an extra sphere colour or a
            // different count fails the test.
            Assert.Contains("gizmos: red spheres 2, green spheres 1, yellow spheres 1\n", PassOf(output, "select:Collider"));
        }

        [Fact]
        public void DoNotStoreDataInspectorShowsItsNotice()
        {
            var output = Run(avatar => new GameObject("Marker").AddComponent<DoNotStoreData>(), "select:Marker");
            Assert.Contains("DoNotStoreData\n  Info: Do not store this type of data into an assetbundle.", PassOf(output, "select:Marker"));
        }

        [Fact]
        public void HumanBuilderTestBuildsATPoseHumanoid()
        {
            Run();
            var avatar = GameObject.Find("Avatar");
            var animator = avatar.GetComponent<Animator>();
            Assert.True(animator.isHuman);
            // Unity's Vector3 == compares approximately, so this pins the hips at a height of 0.8
            // without failing on float noise.
            Assert.True(animator.GetBoneTransform(HumanBodyBones.Hips).position == new Vector3(0, 0.8f, 0));
            // Left bones sit at x -0.1 and right bones at +0.1; "Left" + "Foot" parses to
            // HumanBodyBones.LeftFoot.
            foreach (var (side, x) in new[] { ("Left", -0.1f), ("Right", 0.1f) })
            {
                Assert.True(animator.GetBoneTransform(System.Enum.Parse<HumanBodyBones>(side + "UpperLeg")).position == new Vector3(x, 0.8f, 0));
                Assert.True(animator.GetBoneTransform(System.Enum.Parse<HumanBodyBones>(side + "LowerLeg")).position == new Vector3(x, 0.5f, 0));
                Assert.True(animator.GetBoneTransform(System.Enum.Parse<HumanBodyBones>(side + "Foot")).position == new Vector3(x, 0.1f, 0));
            }
            Assert.Equal("VRM/MToon", avatar.GetComponent<SkinnedMeshRenderer>().sharedMaterial.shader.name);
            var pose = avatar.GetComponent<HumanPoseTransfer>();
            Assert.Same(animator.avatar, pose.Avatar);
            Assert.NotEmpty(pose.Bones);

            // Enabled again, it builds no second rig.
            var builder = avatar.GetComponent<HumanBuilderTest>();
            // Disabling and re-enabling runs the builder's enable path again; a second rig would
            // show as a second Hips child or a second renderer.
            builder.enabled = false;
            builder.enabled = true;
            Assert.Single(avatar.transform.Cast<Transform>(), t => t.name == "Hips");
            Assert.Single(avatar.GetComponents<SkinnedMeshRenderer>());
        }
    }
}
