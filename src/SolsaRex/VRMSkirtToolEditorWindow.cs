/*
 * Builds a Unity editor window that edits a VRMSkirtTool settings object and triggers its skirt
 * collider and spring bone operations. OnGUI lazily creates the tool and its two ColliderSetting
 * objects, loads saved prefs, and drives most fields through a SerializedObject; prefs are saved
 * when an edit is detected and again when the window is destroyed. A scene-view callback draws the
 * tool's collider gizmos and runs a queued one-shot action, which is how a newly chosen model gets
 * focused. A play-mode callback records each VRMSkirtToolSetting's gizmo flag on leaving play mode
 * and writes it back after edit mode resumes. Three bool fields carry preview state across GUI
 * passes and choose which buttons are drawn bold.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEditor;
using UnityEngine;
using VRM;

namespace SolsaRex
{
    public class VRMSkirtToolEditorWindow : EditorWindow
    {
        /// <summary>
        /// Filled in OnGUI and run by the next scene-view GUI pass, then cleared, so it fires once;
        /// because it is added to with +=, several actions queued before that pass all run
        /// together.
        /// </summary>
        private System.Action onGUIOnce;

        /// <summary>
        /// Opens the window from the editor menu at priority 2; GetWindow focuses an open instance
        /// instead of making a second one, and every call starts a new version request.
        /// </summary>
        [MenuItem(@"SolsaRex/VRMSkirtTool スカートの貫通対策設定 (VRM 0.x)", false, 2)]
        private static void Init() {
            var window = EditorWindow.GetWindow<VRMSkirtToolEditorWindow>();
            window.titleContent = new GUIContent("VRMスカートの自動設定ツール");
            checkVersion();
        }

        /// <summary>
        /// Stays null until a response contains a dotted version; OnGUI shows the update notice
        /// only after it is set.
        /// </summary>
        static string latestVersion = null;

        /// <summary>
        /// Sends an asynchronous GET and handles the reply in a callback on a worker thread,
        /// passing the request as AsyncState so the callback can fetch the response. The first text
        /// of the form number.number.number wins: a body of "ver 1.4.2 (was 1.4.1)" yields "1.4.2".
        /// With no match, latestVersion keeps its previous value.
        /// </summary>
        static void checkVersion() {
            var request = System.Net.WebRequest.Create("http://vrm-tools.example/VRMSkirtTool/") as System.Net.HttpWebRequest;
            request.BeginGetResponse((result) => {
                var req = (System.Net.HttpWebRequest)result.AsyncState;
                var stream = req.GetResponse().GetResponseStream();
                var buf = new byte[4096];
                // Only this single read, at most 4096 bytes and possibly fewer, is decoded, so the
                // version has to appear in the first bytes returned.
                var len = stream.Read(buf, 0, buf.Length);
                string body = System.Text.Encoding.UTF8.GetString(buf, 0, len);
                var match = System.Text.RegularExpressions.Regex.Match(body, @"\d+\.\d+\.\d+");
                if (match.Success) {
                    latestVersion = match.Value;
                }
            }, request);
        }

        /// <summary>
        /// 区切り線をレイアウトに追加
        /// </summary>
        static void Hr()
        {
            // An empty box 2 pixels high that stretches to the full width is drawn as a horizontal
            // rule.
            GUILayout.Box("", new GUILayoutOption[] {
                GUILayout.Height(2),
                GUILayout.ExpandWidth(true)
            });
        }

        /// <summary>
        /// Draws one foldout for a ColliderSetting, storing its open state in setting.Group. A
        /// fresh SerializedObject is built on every call and applied at the end, so edits go
        /// straight to the setting. With boneSpecific true, the BoneSpecific toggle is drawn and
        /// its value replaces the parameter, which decides whether the two tilt sliders appear.
        /// With false, the toggle is hidden and the tilt sliders are always drawn.
        /// </summary>
        private static void ColliderSettingField(VRMSkirtTool.ColliderSetting setting, string name, bool boneSpecific) {
            setting.Group = EditorGUILayout.BeginFoldoutHeaderGroup(setting.Group, name);
            if (setting.Group) {
                var so = new SerializedObject(setting);
                if (boneSpecific) {
                    var f = so.FindProperty("BoneSpecific");
                    EditorGUILayout.PropertyField(f, new GUIContent("横方向ボーンの向いている向き"));
                    // Read after PropertyField, so a click on the toggle in this pass already
                    // changes which sliders are drawn below.
                    boneSpecific = f.boolValue;
                }
                var groupOptions = new GUIContent[] { new GUIContent("対象となるボーンを自動走査する"), new GUIContent("ボーンを手動で選択する") };
                var popupValues = new int[] { 0, 1 };
                // Stores 0 for the first option and 1 for the second in PositionType.
                EditorGUILayout.IntPopup(so.FindProperty("PositionType"), groupOptions, popupValues, new GUIContent("ボーンの選択方法"));
                Hr();
                EditorGUILayout.Slider(so.FindProperty("Radius"), 0, 2, new GUIContent("コライダー径（大腿）"));
                EditorGUILayout.PropertyField(so.FindProperty("OffsetTopY"), new GUIContent("コライダー位置補正　大腿部の上部"));
                EditorGUILayout.PropertyField(so.FindProperty("OffsetBottomY"), new GUIContent("コライダー位置補正　ひざ下の下部"));
                Hr();
                if (boneSpecific) {
                    EditorGUILayout.Slider(so.FindProperty("RadiusTop"), 0, 1, new GUIContent("横方向ボーンのX成分（左右方向）"));
                    EditorGUILayout.Slider(so.FindProperty("OffsetTopX"), -1, 1, new GUIContent("横方向ボーンのY成分（上下方向）"));
                } else {
                    EditorGUILayout.Slider(so.FindProperty("RadiusTop"), 0, 1, new GUIContent("横方向ボーンのX成分（左右方向）"));
                    EditorGUILayout.Slider(so.FindProperty("OffsetTopX"), -1, 1, new GUIContent("横方向ボーンのY成分（上下方向）"));
                }
                // IntSlider clamps to 1..10, so at least one vertical collider is kept, while the
                // horizontal count below may go down to 0.
                EditorGUILayout.IntSlider(so.FindProperty("VerticalCount"), 1, 10, new GUIContent("縦方向の粒の数（1～10推奨、足付け根側）"));
                EditorGUILayout.Slider(so.FindProperty("HorizontalForward"), -1, 1, new GUIContent("横方向の粒の前後方向位置（-1が後ろ（体側）寄り、1が前寄り）"));
                EditorGUILayout.Slider(so.FindProperty("OffsetTopZ"), -1, 1, new GUIContent("横方向の粒の上下方向位置"));
                EditorGUILayout.Slider(so.FindProperty("RadiusBottom"), 0, 2, new GUIContent("横方向の粒の間隔"));
                EditorGUILayout.Slider(so.FindProperty("HorizontalWidth"), 0, 4, new GUIContent("横方向の粒の広がり"));
                EditorGUILayout.IntSlider(so.FindProperty("HorizontalCount"), 0, 10, new GUIContent("横方向の粒の数"));
                if (!boneSpecific) {
                    EditorGUILayout.Slider(so.FindProperty("OffsetBottomZ"), -1, 1, new GUIContent("コライダーの前後方向の傾き"));
                    EditorGUILayout.Slider(so.FindProperty("OffsetBottomX"), -1, 1, new GUIContent("コライダーの左右方向の傾き"));
                }
                // Without this the slider edits would stay in the temporary SerializedObject and
                // be lost when the next call builds a new one.
                so.ApplyModifiedProperties();
            }
            // Called whether or not the group is open, to pair with BeginFoldoutHeaderGroup.
            EditorGUILayout.EndFoldoutHeaderGroup();
        }

        /// <summary>
        /// Removing each handler before adding it means repeated enables leave exactly one
        /// subscription, so gizmos are not drawn twice and play-mode changes are not handled twice.
        /// </summary>
        private void OnEnable() {
            SceneView.duringSceneGui -= SceneView_onSceneGUI;
            SceneView.duringSceneGui += SceneView_onSceneGUI;

            UnityEditor.EditorApplication.playModeStateChanged -= EditorApplication_playModeStateChanged;
            UnityEditor.EditorApplication.playModeStateChanged += EditorApplication_playModeStateChanged;
        }

        /// <summary>
        /// Unhooks both callbacks and saves prefs; dropping the reference makes the next OnGUI, if
        /// any, build and load a new tool.
        /// </summary>
        private void OnDestroy() {
            SceneView.duringSceneGui -= SceneView_onSceneGUI;

            UnityEditor.EditorApplication.playModeStateChanged -= EditorApplication_playModeStateChanged;
            if (vrmSkirtTool != null) {
                vrmSkirtTool.SavePrefs();
            }
            vrmSkirtTool = null;
        }

        /// <summary>
        /// BeginGUI/EndGUI let 2D GUI run inside the scene view. The queued action runs here, while
        /// SceneView.currentDrawingSceneView is set, which FocusAvatar depends on.
        /// </summary>
        private void SceneView_onSceneGUI(SceneView obj) {

            Handles.BeginGUI();
            if (onGUIOnce != null) {
                onGUIOnce();
                onGUIOnce = null;
            }
            if (vrmSkirtTool != null) {
                vrmSkirtTool.DrawColliderGizmos();
            }

            Handles.EndGUI();
        }


        /// <summary>
        /// On ExitingPlayMode the map is rebuilt from every VRMSkirtToolSetting keyed by instance
        /// ID, and the loop below then writes those same values back. On EnteredEditMode nothing is
        /// captured and the stored flags are restored onto the edit-mode objects. Every other state
        /// returns at once.
        /// </summary>
        private void EditorApplication_playModeStateChanged(UnityEditor.PlayModeStateChange obj) {
            if (obj == PlayModeStateChange.ExitingPlayMode) {
                gizmoMap.Clear();
                foreach (var vrmSkirtToolSetting in FindObjectsOfType<VRMSkirtToolSetting>()) {
                    gizmoMap[vrmSkirtToolSetting.GetInstanceID()] = vrmSkirtToolSetting.gizmo;
                }
            } else if (obj != PlayModeStateChange.EnteredEditMode) {
                return;
            }
            foreach (var i in gizmoMap) {
                // IDs that no longer resolve to a VRMSkirtToolSetting give null and are skipped.
                var setting = EditorUtility.InstanceIDToObject(i.Key) as VRMSkirtToolSetting;
                if (setting != null) {
                    setting.gizmo = i.Value;
                }
            }
        }


        void OnGUI() {

            // The first pass builds the tool and both leg settings before LoadPrefs and before
            // ColliderSettingField is handed them, then wraps the tool for the property fields.
            if (vrmSkirtTool == null) {
                vrmSkirtTool = ScriptableObject.CreateInstance<VRMSkirtTool>();
                vrmSkirtTool.upperLeg = ScriptableObject.CreateInstance<VRMSkirtTool.ColliderSetting>();
                vrmSkirtTool.lowerLeg = ScriptableObject.CreateInstance<VRMSkirtTool.ColliderSetting>();
                vrmSkirtTool.LoadPrefs();
                so = new SerializedObject(vrmSkirtTool);
            }
            // The scroll position lives on the tool; EndScrollView sits in the finally block so
            // the early returns below still close the view.
            vrmSkirtTool.scroll = EditorGUILayout.BeginScrollView(vrmSkirtTool.scroll);
            // Rebuilds the SerializedObject when the tool exists but the wrapper does not.
            if (so == null) {
                so = new SerializedObject(vrmSkirtTool);
            }

            // Paired with EndChangeCheck in the finally block, so an early return still ends the
            // check and still reaches the save logic.
            EditorGUI.BeginChangeCheck();
            try {
                var inactiveHeader = new GUIStyle(GUI.skin.button);
                var activeHeader = new GUIStyle(GUI.skin.button);
                activeHeader.fontStyle = FontStyle.Bold;
                // A green channel above 0.5 means light text (dark skin), which gets cyan;
                // otherwise blue. Text colour (0.8, 0.8, 0.8) gives cyan, (0.1, 0.1, 0.1) gives
                // blue.
                if (activeHeader.normal.textColor.g > 0.5f) {
                    activeHeader.normal.textColor = new Color(0.5f, 1f, 1f);
                } else {
                    activeHeader.normal.textColor = new Color(0f, 0f, 1f);
                }
                // Copies the tool's current values into the wrapper before any field is drawn, so
                // changes made directly on the tool, such as by a button on the previous pass,
                // appear in the fields.
                so.Update();

                EditorGUILayout.LabelField("VRMSkirtTool ver." + VRMSkirtTool.Version + "  VRM " + VRMSkirtTool.VRMVersion);
                // The notice appears only once the request has filled latestVersion and
                // CompareVersions returns a positive value for it against the running version.
                if (latestVersion != null && EditorHelpers.CompareVersions(latestVersion, VRMSkirtTool.Version) > 0) {
                    EditorGUILayout.HelpBox("新しいバージョン " + latestVersion + " が公開されています。", MessageType.Info);
                    if (GUILayout.Button("新しいバージョンをダウンロードする")) {
                        Application.OpenURL("http://vrm-tools.example/VRMSkirtTool/download");
                    }
                }
                if (GUILayout.Button("配布ページを開く")) {
                    Application.OpenURL("http://vrm-tools.example/VRMSkirtTool/");
                }
                // In prefab editing mode nothing below the links is drawn.
                if (UnityEditor.SceneManagement.PrefabStageUtility.GetCurrentPrefabStage() != null) {
                    EditorGUILayout.HelpBox("プレハブ編集モードでは使用できません。シーンに戻ってください。", MessageType.Warning);
                    return;
                }
                Hr();
                // The previous value is kept so the scene settings are touched only when the
                // toggle actually changes; each VRMSkirtToolSetting then gets the same flag.
                var gizmo = vrmSkirtTool.gizmo;
                vrmSkirtTool.gizmo = EditorGUILayout.Toggle("ギズモを表示", vrmSkirtTool.gizmo);
                if (vrmSkirtTool.gizmo != gizmo) {
                    foreach (var setting in FindObjectsOfType<VRMSkirtToolSetting>()) {
                        setting.gizmo = vrmSkirtTool.gizmo;
                    }
                }
                Hr();
                // Captured before the field so a new model can be detected after the apply; a
                // change selects it and queues FocusAvatar for the next scene-view pass.
                var avatar = vrmSkirtTool.avatar;
                EditorGUILayout.PropertyField(so.FindProperty("avatar"), new GUIContent("モデルオブジェクト"));
                EditorGUILayout.Slider(so.FindProperty("stiffnessForce"), 0f, 4f, new GUIContent("表示状態のウエイト"));
                EditorGUILayout.Slider(so.FindProperty("gravityPower"), 0f, 2f, new GUIContent("一括変更強さ"));
                EditorGUILayout.Slider(so.FindProperty("dragForce"), 0f, 1f, new GUIContent("減衰strength"));
                EditorGUILayout.Slider(so.FindProperty("hitRadius"), 0f, 0.5f, new GUIContent("当たり判定の半径"));
                EditorGUILayout.PropertyField(so.FindProperty("center"), new GUIContent("重力の向き"));
                // Must come before the avatar comparison, or vrmSkirtTool.avatar would still hold
                // the old value.
                so.ApplyModifiedProperties();
                if (vrmSkirtTool.avatar != avatar) {
                    Selection.activeGameObject = vrmSkirtTool.avatar;
                    onGUIOnce += FocusAvatar;
                }
                EditorGUILayout.LabelField(string.Format("取得されたRootBonesの数 {0}", vrmSkirtTool.rootBones.Length));
                EditorGUILayout.LabelField(@"
膝周りのコライダー　数の少ないほうがボーンに対して影響（小さくなりがち）
付け根の太さはボーンの定義から自動計算され固定です。");
                if (GUILayout.Button("Tポーズで実行", activeHeader)) {
                    vrmSkirtTool.LoadControllerAndPlay("Tポーズ");
                }
                if (GUILayout.Button("リストの設定で実行")) {
                    vrmSkirtTool.LoadControllerAndPlay("リストの設定（読み出し元読み込み用）");
                }
                // The click is stored here but acted on only after validation passes, so a click
                // while the model is invalid does nothing.
                var playAnimation = GUILayout.Button("アニメーションで確認する");
                // A null message means the model passed; otherwise the rest of the window stays
                // hidden until the user asks for an automatic search and the first humanoid
                // Animator found also passes validation.
                var message = vrmSkirtTool.ValidateAvatar();
                if (message != null) {
                    EditorGUILayout.HelpBox(message, MessageType.Warning);
                    if (!GUILayout.Button("シーン内のモデルを自動で探す", activeHeader)) {
                        return;
                    }
                    // With no humanoid Animator in the scene, ?. leaves avatar null and the
                    // revalidation below decides whether drawing continues.
                    vrmSkirtTool.avatar = FindObjectsOfType<Animator>().FirstOrDefault(a => a.isHuman)?.gameObject;
                    if (vrmSkirtTool.ValidateAvatar() != null) {
                        return;
                    }
                }
                if (playAnimation) {
                    vrmSkirtTool.LoadControllerAndPlay("複数ファイル化用整形済み");
                }
                EditorGUILayout.HelpBox("次の2項目の後に記す操作は、いずれも、初期Aポーズの状態で操作するとよい結果を得やすいです。", MessageType.Info);
                // Any prefab type other than NotAPrefab shows the warning; unpacking completely
                // with InteractionMode.UserAction records the step for undo.
                if (PrefabUtility.GetPrefabAssetType(vrmSkirtTool.avatar) != PrefabAssetType.NotAPrefab) {
                    EditorGUILayout.HelpBox("モデルがプレハブのままです。展開してから設定してください。", MessageType.Warning);
                    if (GUILayout.Button("プレハブを展開する", activeHeader)) {
                        PrefabUtility.UnpackPrefabInstance(vrmSkirtTool.avatar, PrefabUnpackMode.Completely, InteractionMode.UserAction);
                    }
                }
                // While playing, every control below is hidden.
                if (EditorApplication.isPlaying) {
                    EditorGUILayout.HelpBox("再生中は設定を変更できません。", MessageType.Warning);
                    return;
                }
                // The comparisons are exact, so any offset from the origin or any rotation shows
                // the warning; the transform is recorded before it is moved so undo restores it.
                if (vrmSkirtTool.avatar.transform.position != Vector3.zero || vrmSkirtTool.avatar.transform.rotation != Quaternion.identity) {
                    EditorGUILayout.HelpBox("原点の位置や向きがずれている時、\nボタンを押して原点に戻すことができます。", MessageType.Warning);
                    if (GUILayout.Button("エディタから　移動して原点に戻す", activeHeader)) {
                        Undo.RecordObject(vrmSkirtTool.avatar.transform, "SkirtTool 原点に戻す");
                        vrmSkirtTool.avatar.transform.position = Vector3.zero;
                        vrmSkirtTool.avatar.transform.rotation = Quaternion.identity;
                    }
                }
                if (GUILayout.Button("Tポーズにする")) {
                    // Every transform in the hierarchy, root included, is recorded so undo covers
                    // all bone rotations EnforceTPose changes.
                    var objs = vrmSkirtTool.avatar.GetComponentsInChildren<Transform>();
                    Undo.RecordObjects(objs, "SkirtTool SetObjects");
                    VRMBoneNormalizer.EnforceTPose(vrmSkirtTool.avatar);
                }
                EditorGUILayout.HelpBox("ミニスカートの形状をイメージしたコライダーを自動で設定します。", MessageType.Info);
                // Drawn bold while drawPreview is false and plain once it is set.
                if (GUILayout.Button("パーツを自動認識して、仮設定する", drawPreview ? inactiveHeader : activeHeader)) {
                    Undo.RecordObject(vrmSkirtTool, "SkirtTool 自動認識");
                    vrmSkirtTool.ApplyDefaults();
                    drawPreview = true;
                }
                Hr();
                if (GUILayout.Button("足の付け根の設定を読み込む")) {
                    Undo.RecordObject(vrmSkirtTool, "SkirtTool ボーン収集");
                    vrmSkirtTool.CollectSkirtBones();
                }
                // A snapshot taken before the list field; SequenceEqual then catches added,
                // removed or reassigned entries, and any difference clears drawPreview.
                var rootBones = vrmSkirtTool.rootBones.ToArray();
                EditorGUILayout.PropertyField(so.FindProperty("rootBones"), new GUIContent("ボーン設定"), true);
                so.ApplyModifiedProperties();
                if (!rootBones.SequenceEqual(vrmSkirtTool.rootBones)) {
                    drawPreview = false;
                }
                if (vrmSkirtTool.rootBones.Length != 0) {
                    // Runs only on a non-empty list; a positive return, meaning entries were
                    // removed, clears drawPreview.
                    if (vrmSkirtTool.PruneRootBones(ref vrmSkirtTool.rootBones, true) > 0) {
                        drawPreview = false;
                    }
                }
                // The list is passed by ref; a non-empty returned message is shown as info.
                var rootBonesMessage = vrmSkirtTool.FilterRootBones(ref vrmSkirtTool.rootBones);
                if (rootBonesMessage != null && rootBonesMessage != "") {
                    EditorGUILayout.HelpBox(rootBonesMessage, MessageType.Info);
                }
                if (GUILayout.Button("ボーンを収集し直す")) {
                    Undo.RecordObject(vrmSkirtTool, "SkirtTool ボーン収集");
                    vrmSkirtTool.CollectSkirtBones();
                    drawPreview = false;
                }
                if (GUILayout.Button("スカートの揺れ物設定を削除する")) {
                    vrmSkirtTool.RemoveSkirtSettings();
                    // An empty array rather than null keeps the Length reads and snapshot earlier
                    // in OnGUI valid on the next pass.
                    vrmSkirtTool.rootBones = new Transform[0];
                    drawPreview = false;
                }
                EditorGUILayout.PropertyField(so.FindProperty("excludeRoot"), new GUIContent("コライダーグループ"));
                Hr();
                // Only the upper leg gets the BoneSpecific toggle; the lower leg always shows its
                // tilt sliders.
                ColliderSettingField(vrmSkirtTool.upperLeg, "大腿コライダー 初期設定B", true);
                ColliderSettingField(vrmSkirtTool.lowerLeg, "ひざ下コライダー 初期設定", false);
                vrmSkirtTool.vrmSpringBoneToolGroup = EditorGUILayout.BeginFoldoutHeaderGroup(vrmSkirtTool.vrmSpringBoneToolGroup, "【-】SpringBoneパラメーター設定");
                if (vrmSkirtTool.vrmSpringBoneToolGroup) {
                    EditorGUILayout.PropertyField(so.FindProperty("vrmSpringBoneToolLowerArms"), new GUIContent("編集モード表示"));
                    EditorGUILayout.PropertyField(so.FindProperty("vrmSpringBoneToolHands"), new GUIContent("Reset完了状態表示"));
                    EditorGUILayout.HelpBox("大腿コライダーの初期設定を選べます。", MessageType.Info);
                    // These presets write upperLeg directly rather than through a
                    // SerializedObject; ColliderSettingField builds a new wrapper on each call, so
                    // the new values show on the next pass.
                    if (GUILayout.Button("初期設定B")) {
                        Undo.RecordObject(vrmSkirtTool, "SkirtTool 初期設定B");
                        vrmSkirtTool.upperLeg.VerticalCount = 2;
                        vrmSkirtTool.upperLeg.HorizontalCount = 3;
                        vrmSkirtTool.upperLeg.HorizontalForward = 1.5f;
                        vrmSkirtTool.upperLeg.HorizontalWidth = 2.0f;
                        vrmSkirtTool.upperLeg.OffsetBottomY = 0.3f;
                        vrmSkirtTool.upperLeg.OffsetTopY = -0.3f;
                        vrmSkirtTool.upperLeg.Radius = 0.25f;
                    }
                    if (GUILayout.Button("初期設定")) {
                        Undo.RecordObject(vrmSkirtTool, "SkirtTool 初期設定");
                        vrmSkirtTool.upperLeg.HorizontalCount = 3;
                        vrmSkirtTool.upperLeg.HorizontalWidth = 3.0f;
                        vrmSkirtTool.upperLeg.HorizontalForward = 1f;
                        vrmSkirtTool.upperLeg.Radius = 0.2f;
                        drawPreview = true;
                    }
                    // ApplyDefaults runs first, so wherever ImportSettings writes the same values,
                    // the imported ones are what remain.
                    if (GUILayout.Button("設定を読み込む")) {
                        Undo.RecordObject(vrmSkirtTool, "SkirtTool 設定読み込み");
                        vrmSkirtTool.ApplyDefaults();
                        vrmSkirtTool.ImportSettings();
                    }
                    Hr();
                    if (GUILayout.Button("コライダー要素の追加", drawPreview ? inactiveHeader : activeHeader)) {
                        Undo.RecordObject(vrmSkirtTool, "SkirtTool コライダー追加");
                        vrmSkirtTool.ApplyDefaults();
                        drawPreview = true;
                    }
                    if (GUILayout.Button("スカートのボーンを登録する", drawPreview ? inactiveHeader : activeHeader)) {
                        Undo.RecordObject(vrmSkirtTool, "SkirtTool ボーン登録");
                        vrmSkirtTool.CollectSkirtBones();
                        drawPreview = true;
                    }
                }
                EditorGUILayout.EndFoldoutHeaderGroup();
                Hr();
                vrmSkirtTool.vrmSpringBoneGroup = EditorGUILayout.BeginFoldoutHeaderGroup(vrmSkirtTool.vrmSpringBoneGroup, "【-】SpringBone設定");
                if (vrmSkirtTool.vrmSpringBoneGroup) {
                    // Bold only when drawPreview and previewReady are both true. A click resets
                    // the animator, forces the T pose, builds the spring bones, logs their counts
                    // with a timestamp, exports the settings and flags the pass as a build.
                    if (GUILayout.Button("SpringBoneに追加したコライダーの設定を行う", !(drawPreview && previewReady) ? inactiveHeader : activeHeader)) {
                        vrmSkirtTool.ResetAnimator();
                        VRMBoneNormalizer.EnforceTPose(vrmSkirtTool.avatar);
                        // The estimate is shown only when no collider group is left unused.
                        if (vrmSkirtTool.RemoveUnusedColliderGroups(true) <= 0) {
                            vrmSkirtTool.EstimateSkirtCounts(out var estimatedBones, out var estimatedColliders);
                            EditorGUILayout.LabelField(string.Format("追加されたコライダー {0}個", estimatedBones));
                            EditorGUILayout.LabelField(string.Format("エラー {0}個", estimatedColliders));
                        }
                        var (springBoneCount, colliderCount) = vrmSkirtTool.BuildSpringBones();
                        UnityEngine.Debug.Log(string.Format("{0} {1} {2} {3}", "SkirtTool BuildSpringBones", System.DateTime.Now, springBoneCount, colliderCount));
                        vrmSkirtTool.ExportSettings();
                        UnityEngine.Debug.Log(string.Format("{0} {1}", "SkirtTool ExportSettings", System.DateTime.Now));
                        // The finally block reads this flag only when it detects a change; if none
                        // is detected in this pass the flag stays set, and the next pass that does
                        // detect a change marks the preview ready instead of saving prefs.
                        springBonesBuilt = true;
                        drawPreview = true;
                    }
                    Hr();
                    if (GUILayout.Button("コライダー要素の削除")) {
                        // Passes false where the build button passes true.
                        vrmSkirtTool.RemoveUnusedColliderGroups(false);
                        drawPreview = false;
                    }
                }
                EditorGUILayout.EndFoldoutHeaderGroup();
            } finally {
                // Applies once more so edits made before an early return are kept.
                if (so != null) {
                    so.ApplyModifiedProperties();
                }
                var changed = EditorGUI.EndChangeCheck();
                // On ordinary edits the prefs are saved, the scene is repainted and previewReady
                // is cleared. A build pass marks the preview ready instead, once.
                if (changed) {
                    if (springBonesBuilt) {
                        previewReady = true;
                        springBonesBuilt = false;
                    } else {
                        vrmSkirtTool.SavePrefs();
                        SceneView.RepaintAll();
                        previewReady = false;
                        springBonesBuilt = false;
                    }
                }
                // Reached on every path, including the early returns, so BeginScrollView is always
                // matched.
                EditorGUILayout.EndScrollView();
            }
        }

        /// <summary>
        /// The window owns this instance: OnGUI creates it, and OnDestroy saves its prefs and drops
        /// it.
        /// </summary>
        private VRMSkirtTool vrmSkirtTool = null;

        private SerializedObject so = null;

        /// <summary>
        /// Instance ID to gizmo flag, cleared and refilled each time play mode is exited.
        /// </summary>
        private Dictionary<int, bool> gizmoMap = new Dictionary<int, bool>();

        /// <summary>
        /// Set by the auto-setup, preset, add and register buttons; cleared when root bones are
        /// edited, pruned, recollected or removed, or when collider groups are deleted.
        /// </summary>
        private bool drawPreview = false;
        /// <summary>
        /// Becomes true only through a build pass in the finally block; any ordinary detected edit
        /// clears it.
        /// </summary>
        private bool previewReady = false;
        /// <summary>
        /// A one-shot marker set by the build button and cleared by the next pass that detects a
        /// change.
        /// </summary>
        private bool springBonesBuilt = false;

        private void FocusAvatar() {
            // Aims at a point 0.5 units above the model's root, e.g. a root at the origin gives
            // (0, 0.5, 0). A cleared model field leaves nothing to look at.
            if (vrmSkirtTool.avatar == null) {
                return;
            }
            // Works only because FocusAvatar runs from the scene-view callback, where the current
            // drawing scene view is set.
            SceneView.currentDrawingSceneView.LookAt(vrmSkirtTool.avatar.transform.position + Vector3.up * 0.5f);
        }
    }
}
