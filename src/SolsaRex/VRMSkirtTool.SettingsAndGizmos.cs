/*
 * Persists the skirt tool's settings to and from a JSON file, and draws scene-view gizmos for its
 * leg colliders and skirt bones. Export stamps the current version, serializes the whole object
 * with JsonUtility, passes the two leg collider settings and the text through helper rewrites,
 * then writes the file. Import records an undo step, loads the leg settings through the helpers,
 * then overwrites the remaining fields from the same text. DrawColliderGizmos checks the
 * preconditions, draws one capsule per thigh and shin from the hip, knee and foot transforms via
 * DrawCapsuleGizmo, then marks each root bone's chain.
 */
using System.IO;
using System.Linq;
using UnityEditor;
using UnityEditor.SceneManagement;
using UnityEngine;
using VRM;

namespace SolsaRex
{
	public partial class VRMSkirtTool : ScriptableObject
	{
		#region Properties
		[SerializeField] public string       @class             = "VRMSkirtTool";
		[SerializeField] public string       version            = Version;
		[SerializeField] public bool         gizmo              = true;
		[SerializeField] public GameObject   avatar             = null;
		[SerializeField] public Transform[]  rootBones          = new Transform[] { };
		[SerializeField] public bool         excludeRoot        = false;
		[SerializeField] public ColliderSetting upperLeg        = null;
		[SerializeField] public ColliderSetting lowerLeg        = null;

		[SerializeField] public bool vrmSpringBoneToolGroup    = false;
		[SerializeField] public bool vrmSpringBoneToolLowerArms    = true;
		[SerializeField] public bool vrmSpringBoneToolHands    = true;

		[SerializeField] public bool    vrmSpringBoneGroup      = false;
		[SerializeField] public Transform center                = null;
		[SerializeField] public float   stiffnessForce          = 1.0f;
		[SerializeField] public float   gravityPower            = 0f;
		[SerializeField] public float   dragForce               = 0.4f;
		[SerializeField] public float   hitRadius               = 0.02f;
		[SerializeField] public Vector2 scroll                  = Vector2.zero;
		#endregion

		/// <summary>
		/// A static constructor runs before the first instance is created, so the instance
		/// initializer of version already reads the Version set here.
		/// </summary>
		static VRMSkirtTool()
		{
			Version = "0.0.0";
			VRMVersion = "0.0.0";
			Prefix = "VRMSkirtTool_";
		}

		internal void ExportSettings()
		{
			// The panel returns an empty path when cancelled, which skips the export.
			string path = EditorUtility.SaveFilePanel("", Directory.GetCurrentDirectory(), "", "");
			if (path != "")
			{
				// Refresh the stored version so the written file reports the running tool's
				// version rather than the one it was loaded with.
				version = Version;
				string json = JsonUtility.ToJson(this);
				EditorHelpers.ReplaceSerializedData(ref json, "", upperLeg);
				EditorHelpers.ReplaceSerializedData(ref json, "", lowerLeg);
				EditorHelpers.StripTaggedBlocks(ref json, "");
				EditorHelpers.StripTaggedBlocks(ref json, "");
				EditorHelpers.StripTaggedBlocks(ref json, "");
				EditorHelpers.StripTaggedBlocks(ref json, "");
				EditorHelpers.StripTaggedBlocks(ref json, "");
				EditorHelpers.StripTaggedBlocks(ref json, "");
				EditorHelpers.StripTaggedBlocks(ref json, "");
				EditorHelpers.StripTaggedBlocks(ref json, "");
				EditorHelpers.StripTaggedBlocks(ref json, "");
				EditorHelpers.CleanupText(ref json);
				File.WriteAllText(path, json);
			}
		}

		internal void ImportSettings()
		{
			string path = EditorUtility.OpenFilePanel("", Directory.GetCurrentDirectory(), "");
			if (path != "")
			{
				string json = File.ReadAllText(path);
				if (json.Contains(""))
				{
					// Recorded before any field changes so that one undo reverts the whole import.
					Undo.RecordObject(this, "");
					EditorHelpers.LoadFromJsonMatch(ref json, "", ref upperLeg);
					EditorHelpers.LoadFromJsonMatch(ref json, "", ref lowerLeg);
					EditorHelpers.CleanupText(ref json);
					// FromJsonOverwrite leaves fields that are absent from the JSON at their
					// current values.
					JsonUtility.FromJsonOverwrite(json, this);
				}
				else
				{
					Debug.LogError("");
				}
			}
		}

		private void DrawCapsuleGizmo(Vector3 top, Vector3 bottom, ColliderSetting setting, Vector3? sideAxis = null, Vector3? widthAxis = null)
		{
			if (!sideAxis.HasValue)
			{
				sideAxis = Vector3.right;
			}
			if (!widthAxis.HasValue)
			{
				// With no width axis given, points spread along the same side axis that the X
				// offsets use.
				widthAxis = sideAxis;
			}

			// Offsets and radii are in units of half the bone length; for example, a hip 0.4 from
			// its knee gives scale 0.2, so RadiusTop 0.5 draws a circle of radius 0.1.
			float scale = Vector3.Distance(top, bottom) / 2f;
			// Turns local up onto the bone direction, bottom to top, so offsets follow the limb's
			// orientation.
			Quaternion rotation = Quaternion.FromToRotation(Vector3.up, top - bottom);

			Vector3 topCenter = top
				+ rotation * (Vector3.up * setting.OffsetTopY * scale)
				+ rotation * (Vector3.forward * setting.OffsetTopZ * scale)
				+ rotation * (sideAxis.Value * setting.OffsetTopX * scale);
			Vector3 bottomCenter = bottom
				+ rotation * (Vector3.up * setting.OffsetBottomY * scale)
				+ rotation * (Vector3.forward * setting.OffsetBottomZ * scale)
				+ rotation * (sideAxis.Value * setting.OffsetBottomX * scale);

			Handles.color = Color.magenta;
			for (int i = 0; i < setting.VerticalCount; i++)
			{
				// Rows are spaced evenly from top to bottom; one row sits at the middle, and three
				// rows land at t = 0, 0.5 and 1.
				float t = setting.VerticalCount == 1 ? 0.5f : i / (setting.VerticalCount - 1f);
				Vector3 rowCenter = Vector3.LerpUnclamped(topCenter, bottomCenter, t);

				for (int j = 0; j < setting.HorizontalCount; j++)
				{
					Vector3 point = rowCenter;
					// Spread runs from -0.5 to 0.5, so three points give -0.5, 0 and 0.5; it is
					// only applied when HorizontalCount exceeds one.
					float spread = (j - (setting.HorizontalCount - 1) * 0.5f) / (setting.HorizontalCount - 1);

					if (setting.HorizontalCount > 1 && setting.BoneSpecific)
					{
						float width = setting.HorizontalWidth * spread;
						point += rotation * (widthAxis.Value * width * scale);
					}
					if (setting.HorizontalCount > 1 && setting.BoneSpecific)
					{
						// Abs pushes both outer points forward and leaves the centre point in
						// place, bending the row into an arc: HorizontalForward 0.2 with three
						// points gives depths 0.1, 0 and 0.1 times scale.
						float depth = Mathf.Abs(setting.HorizontalForward * spread);
						point += rotation * (Vector3.forward * depth * scale);
					}

					Handles.DrawLine(rowCenter, point);
					EditorHelpers.DrawCircleHandles(point, 0.005f);
				}
			}

			Handles.color = Color.cyan;
			Handles.DrawLine(topCenter, bottomCenter);
			EditorHelpers.DrawCircleHandles(topCenter, setting.RadiusTop * scale);
			EditorHelpers.DrawCircleHandles(bottomCenter, setting.RadiusBottom * scale);
		}

		internal void DrawColliderGizmos()
		{
			// Nothing is drawn while playing, while editing a prefab, or before an avatar and root
			// bones are set.
			if (!gizmo
				|| EditorApplication.isPlaying
				|| PrefabStageUtility.GetCurrentPrefabStage() != null
				|| avatar == null
				|| rootBones.Length == 0)
			{
				return;
			}

			Handles.Label(Vector3.zero, "");

			if (LeftHip != null && RightHip != null && LeftKnee != null && RightKnee != null)
			{
				// Each thigh runs from its hip to its knee; the side axis mirrors the X offsets
				// between legs.
				DrawCapsuleGizmo(LeftHip.position, LeftKnee.position, upperLeg, Vector3.left);
				DrawCapsuleGizmo(RightHip.position, RightKnee.position, upperLeg, Vector3.right);
			}

			if (LeftKnee != null && LeftFoot != null && RightKnee != null && RightFoot != null)
			{
				DrawCapsuleGizmo(LeftKnee.position, LeftFoot.position, lowerLeg, Vector3.left);
				DrawCapsuleGizmo(RightKnee.position, RightFoot.position, lowerLeg, Vector3.right);
			}

			Handles.color = Color.green;
			foreach (Transform root in rootBones)
			{
				if (root == null)
				{
					continue;
				}

				// With excludeRoot, childless children are skipped; the root itself is marked only
				// when at least one such leaf exists, and deeper children have their whole chains
				// drawn.
				if (excludeRoot)
				{
					bool hasLeaf = false;
					foreach (Transform child in root)
					{
						if (child.childCount == 0)
						{
							hasLeaf = true;
						}
						else
						{
							EditorHelpers.DrawCircleHandles(child.position, 0.005f);
							EditorHelpers.DrawChildBones(child, 0.005f);
						}
					}
					if (hasLeaf)
					{
						EditorHelpers.DrawCircleHandles(root.position, 0.005f);
					}
				}
				else
				{
					EditorHelpers.DrawCircleHandles(root.position, 0.005f);
					EditorHelpers.DrawChildBones(root, 0.005f);
				}
			}
		}
	}
}
