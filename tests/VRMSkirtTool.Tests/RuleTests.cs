/*
 * Checks which bones count as skirt roots and what a build keeps or removes. Most tests hand the
 * host a bone file, either the sample or a temporary copy with extra lines appended. They then run
 * the window's actions and compare the printed root list or the spring bones left on
 * SkirtSpringBones.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using VRM;
using Xunit;
using static VRMSkirtTool.Tests.Host;

namespace VRMSkirtTool.Tests
{
    /// <summary>The rules the window's jobs rest on: which bones count as skirt roots, and what a build keeps.</summary>
    public class RuleTests
    {
        /// <summary>
        /// The root list printed for the sample's skirt: eight chain tops, Skirt0 through Skirt7.
        /// </summary>
        static readonly string Skirts = "[Skirt0, Skirt1, Skirt2, Skirt3, Skirt4, Skirt5, Skirt6, Skirt7]";

        [Fact]
        public void ModelWithoutAHumanoidAnimatorIsRefused()
        {
            // Hips carries no humanoid Animator, so choosing it as the model prints a warning
            // followed by the auto-find button and the scene view.
            var pass = PassOf(Run("set:モデルオブジェクト=Hips"), "set:モデルオブジェクト=Hips");
            Assert.Contains("Warning: -389224912\n  [シーン内のモデルを自動で探す]\n  scene view", pass);
        }

        [Fact]
        public void OnlyChainsHangingFromTheHipsAreCollected()
        {
            // Tag hangs straight from Hips with no child, and the Belt chain hangs from
            // LeftUpperLeg instead of Hips; the collected list still holds only the eight skirt
            // tops.
            var bones = TempFile(File.ReadAllText(Sample) + "Hips/Tag 0 0 0.1\nHips/LeftUpperLeg/Belt 0 0 0.1\nHips/LeftUpperLeg/Belt/Belt_1 0 -0.1 0\n");
            Assert.Contains("ボーン設定: " + Skirts, PassOf(Run("--bones", bones, AutoFind, Collect), Collect));
        }

        [Fact]
        public void SingleRootWithManyChildrenStandsForThem()
        {
            // Naming Hips alone makes it stand for its eight skirt children. The later gizmo set
            // adds a pass that prints the resulting list.
            var output = Run("--bones", Sample, AutoFind, "set:ボーン設定=Hips", "set:ギズモを表示=true");
            Assert.Contains("ボーン設定: " + Skirts, PassOf(output, "set:ギズモを表示=true"));
        }

        [Fact]
        public void DeepChainsSpringFromTheirChildren()
        {
            // Each line extends chain i to four levels below Hips, e.g.
            // Hips/Skirt0/Skirt0_1/Skirt0_2/Skirt0_3.
            var deep = string.Concat(Enumerable.Range(0, 8).Select(i => $"Hips/Skirt{i}/Skirt{i}_1/Skirt{i}_2/Skirt{i}_3 0 -0.1 0\n"));
            var output = Run("--bones", TempFile(File.ReadAllText(Sample) + deep), AutoFind, Collect, Defaults, SpringBoneGroup, Make);
            // The defaults turn the collider-group flag on for this rig.
            Assert.Contains("コライダーグループ: true", PassOf(output, Defaults));
            var roots = GameObject.Find("SkirtSpringBones").GetComponents<VRMSpringBone>().Select(s => s.RootBones.Single().name);
            // With the deeper chains, each spring bone's single root is the chain's second bone,
            // Skirt{i}_1, not its top.
            Assert.Equal(Enumerable.Range(0, 8).Select(i => "Skirt" + i + "_1"), roots);
        }

        [Fact]
        public void SharedModePutsEveryRootOnOneSpringBone()
        {
            // Per the test name, setting this flag false selects the shared mode, in which one
            // spring bone holds every root.
            Run(Prepared, "set:横方向ボーンの向いている向き=false", SpringBoneGroup, Make);
            var spring = Assert.Single(GameObject.Find("SkirtSpringBones").GetComponents<VRMSpringBone>());
            Assert.Equal(8, spring.RootBones.Count);
            // The shared bone's groups come lower legs first, then upper legs, left before right,
            // named here by the bone each group hangs under.
            Assert.Equal(new[] { "LeftLowerLeg", "RightLowerLeg", "LeftUpperLeg", "RightUpperLeg" }, spring.ColliderGroups.Select(g => g.transform.parent.name));
        }

        [Fact]
        public void BuildTakesSkirtRootsFromOtherSpringBonesAndDropsUnusedGroups()
        {
            GameObject head = null;
            Run(avatar =>
            {
                head = GameObject.Find("Head");
                // This spring bone's only root, Skirt0, is a skirt root, so the build takes it and
                // the component goes away.
                avatar.AddComponent<VRMSpringBone>().RootBones.Add(GameObject.Find("Skirt0").transform);
                var hair = avatar.AddComponent<VRMSpringBone>();
                // The hair bone mixes a skirt bone with Head; the build strips Skirt1_1 and keeps
                // the hair bone with Head alone.
                hair.RootBones.AddRange(new[] { GameObject.Find("Skirt1_1").transform, head.transform });
                hair.ColliderGroups = new[] { head.AddComponent<VRMSpringBoneColliderGroup>() };
                // No spring bone lists this group. The build removes the component but leaves the
                // GameObject, so Find still succeeds.
                new GameObject("Unused").AddComponent<VRMSpringBoneColliderGroup>().transform.SetParent(head.transform, false);
            }, Prepared, SpringBoneGroup, Make);
            // Only the hair bone is left on the avatar, since the first one lost its only root.
            var kept = Assert.Single(GameObject.Find("Avatar").GetComponents<VRMSpringBone>());
            Assert.Equal("Head", kept.RootBones.Single().name);
            Assert.NotNull(head.GetComponent<VRMSpringBoneColliderGroup>());
            Assert.Null(GameObject.Find("Unused").GetComponent<VRMSpringBoneColliderGroup>());
        }
    }
}
