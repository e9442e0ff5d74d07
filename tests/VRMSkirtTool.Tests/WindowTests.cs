/*
 * Drives the tool's window action by action through the host (clicks, field sets, file picks,
 * play, stop, close and open). Each test then checks the printed pass for an action, or the scene
 * objects and editor state that are left behind. A build puts the skirt spring bones on a
 * SkirtSpringBones object and VRMSkirtTool__ collider groups under the leg bones, and the tests
 * read these back by name. Runs share static editor state such as Selection and EditorPrefs, which
 * is why Host turns test parallelization off.
 */
using System.IO;
using System.Linq;
using SolsaRex;
using UnityEditor;
using UnityEngine;
using VRM;
using Xunit;
using static VRMSkirtTool.Tests.Host;
using Object = UnityEngine.Object;

namespace VRMSkirtTool.Tests
{
    /// <summary>The window's jobs, driven through the editor host.</summary>
    public class WindowTests
    {
        /// <summary>
        /// Throws when no build has made SkirtSpringBones, because Find then returns null.
        /// </summary>
        static VRMSpringBone[] SkirtSpringBones() => GameObject.Find("SkirtSpringBones").GetComponents<VRMSpringBone>();

        [Fact]
        public void MenuItemOpensTheWindowAndTheDistributionPage()
        {
            var output = Run("click:配布ページを開く");
            // The first pass is the window opening from its menu item; it shows the title, the
            // version line and the distribution-page button.
            var first = PassOf(output, "open " + EditorHost.Program.MenuItemPath);
            Assert.Contains("window: VRMスカートの自動設定ツール\n  VRMSkirtTool ver.0.0.0  VRM 0.0.0\n", first);
            Assert.Contains("[配布ページを開く]", first);
            // Clicking the button prints the page address that the editor was asked to open.
            Assert.Contains("Open URL: http://vrm-tools.example/VRMSkirtTool/\n", PassOf(output, "click:配布ページを開く"));
        }

        [Fact]
        public void NewerVersionOnThePageOffersTheDownload()
        {
            // --latest supplies the version the page reports. 0.10.0 is newer than 0.0.0, so the
            // notice and the download button appear, while an equal version prints no notice at
            // all.
            var output = Run("--latest", "0.10.0", "click:新しいバージョンをダウンロードする");
            Assert.Contains("Info: 新しいバージョン 0.10.0 が公開されています。", output);
            Assert.Contains("Open URL: http://vrm-tools.example/VRMSkirtTool/download", output);
            Assert.DoesNotContain("新しいバージョン", Run("--latest", "0.0.0"));
        }

        [Fact]
        public void GizmoTogglePushesTheFlagToEverySetting()
        {
            // Turning gizmos off after a build reaches each VRMSkirtToolSetting the build made.
            // NotEmpty keeps All from passing on an empty array.
            Run(Prepared, SpringBoneGroup, Make, "set:ギズモを表示=false");
            var settings = Object.FindObjectsOfType<VRMSkirtToolSetting>();
            Assert.NotEmpty(settings);
            Assert.All(settings, s => Assert.False(s.gizmo));
        }

        [Fact]
        public void ModelFieldSelectsTheAvatarAndLooksAtIt()
        {
            // --at places the avatar at (1, 0, 2); the view's pivot lands 0.5 above it, at (1,
            // 0.5, 2).
            var output = Run("--at", "1,0,2", "set:モデルオブジェクト=Avatar");
            Assert.Equal("Avatar", Selection.activeGameObject.name);
            Assert.Contains("scene view: pivot (1.00, 0.50, 2.00)", PassOf(output, "set:モデルオブジェクト=Avatar"));
            // A cleared field leaves the view where it was.
            Assert.DoesNotContain("Exception", Run(AutoFind, "set:モデルオブジェクト=None", "set:ギズモを表示=false"));
        }

        [Fact]
        public void WarnsUntilAutoFindPicksTheHumanoid()
        {
            var output = Run(AutoFind);
            var first = PassOf(output, "open " + EditorHost.Program.MenuItemPath);
            // Before a model is chosen, the opening pass warns; after auto-find, the T-pose button
            // appears, which shows the humanoid was picked.
            Assert.Contains("Warning: -594277280\n  [シーン内のモデルを自動で探す]\n  scene view", first);
            Assert.Contains("[Tポーズにする]", PassOf(output, AutoFind));
        }

        [Fact]
        public void AnimationButtonsPlayTheToolsController()
        {
            Run(AutoFind, "click:アニメーションで確認する");
            var animator = GameObject.Find("Avatar").GetComponent<Animator>();
            // The controller and its played state are compared as printed names.
            Assert.Equal("637303406", animator.runtimeAnimatorController.name);
            Assert.Equal("複数ファイル化用整形済み", animator.playedState);
        }

        [Fact]
        public void PrefabInstanceIsWarnedAndUnpacked()
        {
            // --prefab loads the avatar as a prefab instance; auto-find warns about it, and the
            // unpack button leaves a plain object.
            var output = Run("--prefab", AutoFind, "click:プレハブを展開する");
            Assert.Contains("Warning: モデルがプレハブのままです。展開してから設定してください。", PassOf(output, AutoFind));
            Assert.Equal(PrefabAssetType.NotAPrefab, PrefabUtility.GetPrefabAssetType(GameObject.Find("Avatar")));
        }

        [Fact]
        public void AvatarOffTheOriginIsMovedBack()
        {
            // Starting at (1, 0, 0) triggers the off-origin warning, and the move-back button sets
            // the position to zero.
            var output = Run("--at", "1,0,0", AutoFind, "click:エディタから　移動して原点に戻す");
            Assert.Contains("Warning: 原点の位置や向きがずれている時、", PassOf(output, AutoFind));
            Assert.True(GameObject.Find("Avatar").transform.position == Vector3.zero);
        }

        [Fact]
        public void TPoseButtonPutsTheBonesBackToRest()
        {
            // The file moves LeftUpperLeg to local (-0.3, 0.1, 0); T-pose returns it to (-0.1, 0,
            // 0), the rig's rest offset from the hips at the same height.
            Run("--bones", TempFile("Hips/LeftUpperLeg -0.3 0.1 0\n"), AutoFind, "click:Tポーズにする");
            Assert.Equal(new Vector3(-0.1f, 0, 0), GameObject.Find("LeftUpperLeg").transform.localPosition);
        }

        [Fact]
        public void AutoRecognitionAppliesTheDefaults()
        {
            var pass = PassOf(Run(AutoFind, Defaults), Defaults);
            // The defaults open the upper-leg preset B section and set the sideways X component to
            // 0.6.
            Assert.Contains("(open) 大腿コライダー 初期設定B", pass);
            Assert.Contains("横方向ボーンのX成分（左右方向）: 0.6", pass);
        }

        [Fact]
        public void CollectingFindsTheSkirtChainTops()
        {
            // The recollect button runs collection again and prints the number of roots it found.
            var output = Run("--bones", Sample, AutoFind, Collect, "click:ボーンを収集し直す");
            Assert.Contains("ボーン設定: [Skirt0, Skirt1, Skirt2, Skirt3, Skirt4, Skirt5, Skirt6, Skirt7]", PassOf(output, Collect));
            Assert.Contains("取得されたRootBonesの数 8", PassOf(output, "click:ボーンを収集し直す"));

            // Without --bones, the rig has no skirt chains, so collecting prints an empty list
            // followed by an info line.
            var none = PassOf(Run(AutoFind, Collect), Collect);
            Assert.Contains("ボーン設定: []\n  Info: 1935434425", none);
        }

        [Fact]
        public void HandEditedListDropsUnusableBones()
        {
            // Of the four names, only Skirt0 stays, and the count line falls to 1.
            var output = Run(Prepared, "set:ボーン設定=Skirt0,Skirt0_2,LeftFoot,Nothing", "set:ギズモを表示=true");
            var next = PassOf(output, "set:ギズモを表示=true");
            Assert.Contains("取得されたRootBonesの数 1", next);
            Assert.Contains("ボーン設定: [Skirt0]", next);
        }

        [Fact]
        public void RemovingTheSetupEmptiesTheList()
        {
            // Removing the setup deletes SkirtSpringBones and every setting component. The next
            // pass then prints an empty root list.
            var output = Run(Prepared, SpringBoneGroup, Make, "click:スカートの揺れ物設定を削除する", "set:ギズモを表示=true");
            Assert.Null(GameObject.Find("SkirtSpringBones"));
            Assert.Empty(Object.FindObjectsOfType<VRMSkirtToolSetting>());
            Assert.Contains("ボーン設定: []", PassOf(output, "set:ギズモを表示=true"));

            // Deleting the collider elements drops the groups that no spring bone uses.
            Run(avatar => new GameObject("Unused").AddComponent<VRMSpringBoneColliderGroup>().transform.SetParent(avatar.transform, false), Prepared, SpringBoneGroup, "click:コライダー要素の削除");
            // Only the component is removed; the Unused object itself stays, so Find still returns
            // it.
            Assert.Null(GameObject.Find("Unused").GetComponent<VRMSpringBoneColliderGroup>());
        }

        [Fact]
        public void LegSlidersAndPresetsLandInTheUpperLegSetting()
        {
            // The diameter set to 3 is printed as 2, so the slider holds it at 2. Preset B then
            // sets 2 vertical grains, 3 sideways grains, and a radius of 0.25 on each upper-leg
            // collider.
            var output = Run(Prepared, "set:コライダー径（大腿）=3", ParameterGroup, "click:初期設定B", SpringBoneGroup, Make);
            Assert.Contains("コライダー径（大腿）: 2\n", PassOf(output, ParameterGroup));
            var preset = PassOf(output, SpringBoneGroup);
            Assert.Contains("縦方向の粒の数（1～10推奨、足付け根側）: 2", preset);
            Assert.Contains("横方向の粒の数: 3", preset);
            // VRMSkirtTool__03 under LeftUpperLeg is the left upper-leg group.
            var upper = GameObject.Find("LeftUpperLeg").transform.Find("VRMSkirtTool__03").GetComponent<VRMSpringBoneColliderGroup>();
            Assert.All(upper.Colliders, c => Assert.Equal(0.25f, c.Radius));

            // The second position type sets each leg's sphere on the line from that leg toward the strand.
            Run(Prepared, "set:ボーン設定=Skirt1", "set:ボーンの選択方法=ボーンを手動で選択する", SpringBoneGroup, Make);
            // This is the mean position of Skirt1 and its two descendants, which is why the sum is
            // divided by 3.
            var strand = GameObject.Find("Skirt1").GetComponentsInChildren<Transform>().Select(t => t.position).Aggregate((a, b) => a + b) / 3f;
            foreach (var (leg, group) in new[] { ("LeftUpperLeg", "VRMSkirtTool__03"), ("RightUpperLeg", "VRMSkirtTool__04") })
            {
                var hip = GameObject.Find(leg).transform;
                var offset = hip.Find(group).GetComponent<VRMSpringBoneColliderGroup>().Colliders.Single().Offset;
                var toStrand = strand - hip.position;
                // In the XZ plane, the cross product is near zero when offset and toStrand are
                // parallel: (0.1, 0.2) against (0.2, 0.4) gives 0.1·0.4 − 0.2·0.2 = 0.
                Assert.True(Mathf.Abs(offset.x * toStrand.z - offset.z * toStrand.x) < 1e-4f, leg + " " + offset);
            }
        }

        [Fact]
        public void SpringParametersReachTheSpringBones()
        {
            // The three field sets come out on each skirt spring bone as stiffness 2, drag 0.7 and
            // a center named Hips.
            Run(Prepared, "set:表示状態のウエイト=2", "set:減衰strength=0.7", "set:重力の向き=Hips", SpringBoneGroup, Make);
            Assert.All(SkirtSpringBones(), s =>
            {
                Assert.Equal(2f, s.m_stiffnessForce);
                Assert.Equal(0.7f, s.m_dragForce);
                Assert.Equal("Hips", s.m_center.name);
            });
        }

        [Fact]
        public void ArmAndHandTogglesTakeTheirOwnColliderGroups()
        {
            // There are two runs: the first takes lower arms only, the second takes hands only.
            foreach (var (lowerArms, hands) in new[] { ("true", "false"), ("false", "true") })
            {
                Run(AddArmColliderGroups, Prepared, ParameterGroup, "set:編集モード表示=" + lowerArms, "set:Reset完了状態表示=" + hands, SpringBoneGroup, Make);
                // Only J_Sec_Skirt_ groups count. They are de-duplicated across spring bones and
                // sorted, so the bones' order doesn't matter.
                var taken = SkirtSpringBones().SelectMany(s => s.ColliderGroups).Select(g => g.name).Where(n => n.StartsWith("J_Sec_Skirt_")).Distinct().OrderBy(n => n);
                Assert.Equal(lowerArms == "true" ? new[] { "J_Sec_Skirt_LeftLowerArm", "J_Sec_Skirt_RightLowerArm" } : new[] { "J_Sec_Skirt_LeftHand", "J_Sec_Skirt_RightHand" }, taken);
            }
        }

        /// <summary>Collider groups under both lower arms and both hands, kept by a hair spring bone.</summary>
        static void AddArmColliderGroups(GameObject avatar)
        {
            var animator = avatar.GetComponent<Animator>();
            // The hair bone on Head, rooted at itself, lists all four groups, so no group is left
            // unlisted by a spring bone.
            var hair = animator.GetBoneTransform(HumanBodyBones.Head).gameObject.AddComponent<VRMSpringBone>();
            hair.RootBones.Add(hair.transform);
            hair.ColliderGroups = new[] { HumanBodyBones.LeftLowerArm, HumanBodyBones.RightLowerArm, HumanBodyBones.LeftHand, HumanBodyBones.RightHand }
                .Select(bone =>
                {
                    // The name comes from the enum, e.g. J_Sec_Skirt_LeftLowerArm.
                    var holder = new GameObject("J_Sec_Skirt_" + bone);
                    holder.transform.SetParent(animator.GetBoneTransform(bone), false);
                    return holder.AddComponent<VRMSpringBoneColliderGroup>();
                }).ToArray();
        }

        [Fact]
        public void BuildMakesSpringBonesCollidersAndTheSettingsFile()
        {
            var file = TempFile();
            // The file action picks the export path before Make writes the settings file to it.
            var output = Run(Prepared, SpringBoneGroup, "file:" + file, Make);
            // There is one spring bone per root, in root order Skirt0 through Skirt7.
            Assert.Equal(new[] { "Skirt0", "Skirt1", "Skirt2", "Skirt3", "Skirt4", "Skirt5", "Skirt6", "Skirt7" }, SkirtSpringBones().Select(s => s.RootBones.Single().name));
            Assert.NotNull(GameObject.Find("LeftLowerLeg").transform.Find("VRMSkirtTool__01").GetComponent<VRMSpringBoneColliderGroup>());
            Assert.NotNull(GameObject.Find("RightUpperLeg").transform.Find("VRMSkirtTool__04").GetComponent<VRMSkirtToolSetting>());
            Assert.Contains("Log: SkirtTool BuildSpringBones", output);
            Assert.Contains("\"stiffnessForce\":1.0", File.ReadAllText(file));

            // A root past the right knee counts the right leg's collider but not the left leg's.
            Assert.Contains("エラー 7個", PassOf(Run(Prepared, "set:ボーン設定=Skirt2", SpringBoneGroup, Make), Make));

            // An object already named as a group keeps one collider group.
            Run(avatar =>
            {
                // A preset object named as a group under LeftLowerLeg already carries a group used
                // by hair, and the build must not add a second one to it.
                var reused = new GameObject("VRMSkirtTool__01");
                reused.transform.SetParent(GameObject.Find("LeftLowerLeg").transform, false);
                var hair = GameObject.Find("Head").AddComponent<VRMSpringBone>();
                hair.RootBones.Add(hair.transform);
                hair.ColliderGroups = new[] { reused.AddComponent<VRMSpringBoneColliderGroup>() };
            }, Prepared, SpringBoneGroup, Make);
            Assert.Single(GameObject.Find("VRMSkirtTool__01").GetComponents<VRMSpringBoneColliderGroup>());
        }

        [Fact]
        public void ImportReadsTheExportedSettingsBack()
        {
            var file = TempFile();
            // The run exports drag 0.7, changes drag to 0.2, then imports the same file; the later
            // pass shows 0.7 again.
            var output = Run(Prepared, "set:減衰strength=0.7", SpringBoneGroup, "file:" + file, Make,
                "set:減衰strength=0.2", ParameterGroup, "file:" + file, "click:設定を読み込む", "set:ギズモを表示=true");
            Assert.Contains("減衰strength: 0.7", PassOf(output, "set:ギズモを表示=true"));
        }

        [Fact]
        public void SettingsComeBackWhenTheWindowOpensAgain()
        {
            const string upper = "click:大腿コライダー 初期設定B", lower = "click:ひざ下コライダー 初期設定";
            // The preset sections are toggled around the edits so that the sections are open in
            // the reopened pass. Closing and opening again then reloads the saved values.
            var output = Run(AutoFind, "set:ギズモを表示=false", "set:減衰strength=0.7",
                upper, "set:コライダー径（大腿）=0.3", "set:横方向の粒の数=5", upper,
                lower, "set:コライダー位置補正　大腿部の上部=0.2", upper, "close", "open");
            var reopened = PassOf(output, "open");
            Assert.Contains("ギズモを表示: false", reopened);
            Assert.Contains("減衰strength: 0.7", reopened);
            // The reopened pass prints the upper-leg fields before the lower-leg section, so
            // splitting at that header keeps each field check to its own section.
            int lowerStart = reopened.IndexOf("(open) ひざ下コライダー 初期設定");
            var upperFields = reopened.Substring(0, lowerStart);
            Assert.Contains("(open) 大腿コライダー 初期設定B", upperFields);
            Assert.Contains("コライダー径（大腿）: 0.3", upperFields);
            Assert.Contains("横方向の粒の数: 5", upperFields);
            Assert.Contains("コライダー位置補正　大腿部の上部: 0.2", reopened.Substring(lowerStart));

            // An edit after a build is saved at once, not only when the window closes.
            float saved = 0;
            // The play action fires this handler, which reads the saved drag pref; it reads 0 if
            // nothing was written.
            Run(avatar => EditorApplication.playModeStateChanged += state => saved = EditorPrefs.GetFloat("VRMSkirt_dragForce", 0),
                Prepared, SpringBoneGroup, Make, "set:減衰strength=0.7", "play");
            Assert.Equal(0.7f, saved);
        }

        [Fact]
        public void SceneViewDrawsLegCapsulesAndRootChains()
        {
            var output = Run("--bones", Sample, AutoFind, Collect);
            Assert.EndsWith("scene view: pivot (0.00, 0.00, 0.00)", PassOf(output, AutoFind));
            var drawn = PassOf(output, Collect);
            Assert.Contains("magenta lines", drawn);
            Assert.Contains("cyan lines", drawn);
            Assert.Contains("green lines", drawn);
        }

        [Fact]
        public void PlayModeRefusesEditsAndPutsGizmoFlagsBack()
        {
            VRMSkirtToolSetting setting = null;
            // When leaving play, this clears the marker's flag after the window's handler has run.
            void Clear(PlayModeStateChange state)
            {
                if (state == PlayModeStateChange.ExitingPlayMode)
                    setting.gizmo = false;
            }
            var output = Run(avatar =>
            {
                setting = new GameObject("Marker").AddComponent<VRMSkirtToolSetting>();
                // Registered once playing, so that it runs after the window's handler.
                EditorApplication.playModeStateChanged += state =>
                {
                    if (state == PlayModeStateChange.EnteredPlayMode)
                        EditorApplication.playModeStateChanged += Clear;
                };
            }, AutoFind, "play", "stop");
            // The play pass warns that edits are refused; the stop pass has no such warning.
            Assert.Contains("Warning: 再生中は設定を変更できません。", PassOf(output, "play"));
            Assert.DoesNotContain("再生中", PassOf(output, "stop"));
            // Clear set the flag false on exit, so true here shows the window set it back after
            // play ended.
            Assert.True(setting.gizmo);
        }
    }
}
