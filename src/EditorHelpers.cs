/*
 * Unity editor helpers for checking names, drawing wire gizmos and rewriting text. IsHumanBoneName
 * builds the static boneNameVariants list on its first call and reuses it afterwards.
 * DrawCircleHandles uses the CirclePoints table, which BuildCirclePoints fills once when the class
 * is initialised. SaveObjectReferences and LoadObjectReferences must use the same key because they
 * share one EditorPrefs key layout. The text methods take the text by ref and hand the rewritten
 * string back through that argument.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEditor;
using VRM;

/// <summary>
/// All members are static, and the only shared state is the two static arrays.
/// </summary>
internal class EditorHelpers {
    /// <summary>
    /// Returns true when the cleaned name occurs, ignoring case, inside any known humanoid bone
    /// name variant. The check is a substring test, so a fragment such as "arm" matches
    /// "LeftUpperArm". A name that becomes empty after cleaning matches too, because IndexOf of an
    /// empty string returns 0.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static bool IsHumanBoneName(string boneName) {
		// Removes every match of the pattern before comparing, so the cleaned text is what must
		// occur inside a variant.
		boneName = new System.Text.RegularExpressions.Regex(Module.u<string>(1697651235)).Replace(boneName, "");
		// The variant list is built once and then shared by all later calls.
		if(boneNameVariants==null) {
			// The list starts with every HumanBodyBones enum name. For names ending in the given
			// suffix, it also adds a copy with one character dropped from the end.
			string[] baseNames = System.Linq.Enumerable.ToArray(
				System.Linq.Enumerable.Concat(
					System.Enum.GetNames(typeof(UnityEngine.HumanBodyBones)),
					System.Linq.Enumerable.Select(
						System.Linq.Enumerable.Where(
							System.Enum.GetNames(typeof(UnityEngine.HumanBodyBones)),new Func<string, bool>(
								u => {
									return u.EndsWith(Module.r<string>(-2055366934));
								}
							)
						),
						new Func<string, string>(
							u => {
								return u.Substring(0,u.Length-1);
							}
						)
					)
				)
			);
			// Adds spelling variants of each base name: two plain substitutions of one substring,
			// and two forms that remove a substring and append a suffix. Only names that contain
			// the filtered text get the last two forms. Distinct drops the duplicates that arise
			// when a substitution leaves a name unchanged.
			boneNameVariants = System.Linq.Enumerable.ToArray(
				System.Linq.Enumerable.Distinct(
					System.Linq.Enumerable.Concat(
						System.Linq.Enumerable.Concat(
							System.Linq.Enumerable.Concat(
								System.Linq.Enumerable.Concat(
									baseNames,
									System.Linq.Enumerable.Select(
										baseNames,
										new Func<string, string>(
											u => {
												return u.Replace(Module.s<string>(-1323368472), Module.u<string>(-322586741));
											}
										)
									)
								),
								System.Linq.Enumerable.Select(
									baseNames,
									new Func<string, string>(
										u => {
											return u.Replace(Module.t<string>(-1133209758), Module.u<string>(761097552));
										}
									)
								)
							),
							System.Linq.Enumerable.Select(
								System.Linq.Enumerable.Where(
									baseNames,new Func<string, bool>(
										u => {
											return u.Contains(Module.s<string>(-1323368472));
										}
									)
								),
								new Func<string, string>(
									u => {
										return u.Replace(Module.q<string>(2091093301), "")+Module.s<string>(1056773858);
									}
								)
							)
						),
						System.Linq.Enumerable.Select(
							System.Linq.Enumerable.Where(
								baseNames,new Func<string, bool>(
									u => {
										return u.Contains(Module.r<string>(-713265252));
									}
								)
							),
							new Func<string, string>(
								u => {
									return u.Replace(Module.t<string>(-1133209758), "")+Module.u<string>(761097552);
								}
							)
						)
					)
				)
			);
		}
		return System.Linq.Enumerable.Any(boneNameVariants,new Func<string, bool>(
			u => {
				// The cleaned input is searched for inside the variant; the variant is not
				// searched for inside the input.
				return (u.IndexOf(boneName,System.StringComparison.OrdinalIgnoreCase)!=-1);
			}
		));
	}
	/// <summary>
	/// The two names are equivalent only if both match the first pattern or neither does. After
	/// that test, both names have every match of the second pattern removed and must then be
	/// exactly equal, comparing case as well.
	/// </summary>
	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	internal static bool AreEquivalentNames(string first,string second) {
		string pattern = Module.t<string>(-1915467364);
		bool firstMatches = System.Text.RegularExpressions.Regex.IsMatch(first, pattern);
		bool secondMatches = System.Text.RegularExpressions.Regex.IsMatch(second, pattern);
		if(firstMatches != secondMatches) {
			return false;
		}
		pattern = Module.s<string>(-1706598155);
		first = System.Text.RegularExpressions.Regex.Replace(first, pattern, "");
		second = System.Text.RegularExpressions.Regex.Replace(second, pattern, "");
		return first == second;
	}
	/// <summary>
	/// With 16 segments the table holds 48 unit points, 16 for each of three rings.
	/// </summary>
	private static readonly UnityEngine.Vector4[] CirclePoints = BuildCirclePoints(16);
	/// <summary>
	/// Returns the largest signed component of the world scale. For example, a lossyScale of (1, 2,
	/// 0.5) gives 2, and (-3, 1, 1) gives 1.
	/// </summary>
	internal static float GetMaxScale(UnityEngine.Transform transform) {
		return 
			UnityEngine.Mathf.Max(
				UnityEngine.Mathf.Max(
					transform.lossyScale.x,
					transform.lossyScale.y
				),
				transform.lossyScale.z
			);
	}
	/// <summary>
	/// Fills three unit rings laid out one after another: the XY plane at indices [0, segments),
	/// the YZ plane at [segments, 2·segments) and the XZ plane at [2·segments, 3·segments). It
	/// needs at least three segments. Every point has w = 1.
	/// </summary>
	private static UnityEngine.Vector4[] BuildCirclePoints(int segments) {
		UnityEngine.Debug.Assert(
			segments > 2
		);
		UnityEngine.Vector4[] points = new UnityEngine.Vector4[
			segments * 3
		];
		int i = 0;
		for(;
			i < segments;
			i++
		) {
			// With 16 segments, i = 4 gives fraction 0.25 and an angle of π/2, so cos is about 0
			// and sin is 1. That produces the points (0,1,0), (0,0,1) and (1,0,0) in the three
			// rings.
			float fraction = (float)i/segments;
			float cos = UnityEngine.Mathf.Cos(
				fraction * 2.0f * UnityEngine.Mathf.PI
			);
			float sin = UnityEngine.Mathf.Sin(
				fraction * 2.0f * UnityEngine.Mathf.PI
			);
			points[
				i
			] = new UnityEngine.Vector4(
				cos,
				sin,
				0.0f,
				1.0f
			);
			points[
				segments + i
			] = new UnityEngine.Vector4(
				0.0f,
				cos,
				sin,
				1.0f
			);
			points[
				2 * segments + i
			] = new UnityEngine.Vector4(
				sin,
				0.0f,
				cos,
				1.0f
			);
		}
		return points;
	}
	/// <summary>
	/// Draws three wire circles of the given radius around center, one in each axis plane. Each
	/// point is scaled, offset, and joined to the next point in its ring. DrawLine takes Vector3,
	/// so the w component is dropped.
	/// </summary>
	internal static void DrawCircleHandles(UnityEngine.Vector4 center,float radius) {
		UnityEngine.Vector4[] points = CirclePoints;
		// The segment count comes from the table length, so this code keeps working if
		// BuildCirclePoints is given a different count.
		int segments = points.Length/3;
		for(int i = 0;i<segments;i++) {
			UnityEngine.Vector4 xyStart = (
				center+radius*points[
					i
				]
			);
			// The modulo wraps the last point back to the first and closes the ring. With 16
			// segments, i = 15 joins to index 0.
			UnityEditor.Handles.DrawLine(
				xyStart,
				(
					center+radius*points[
						(i+1)%segments
					]
				)
			);
			UnityEngine.Vector4 yzStart = (
				center+radius*points[
					segments+i
				]
			);
			UnityEditor.Handles.DrawLine(
				yzStart,
				(
					center+radius*points[
						segments+(i+1)%segments
					]
				)
			);
			UnityEngine.Vector4 xzStart = (
				center+radius*points[
					2*segments+i
				]
			);
			UnityEditor.Handles.DrawLine(
				xzStart,
				(
					center+radius*points[
						2*segments+(i+1)%segments
					]
				)
			);
		}
	}
	/// <summary>
	/// Draws a circle at every descendant of parent, depth first, but not at parent itself.
	/// </summary>
	internal static void DrawChildBones(UnityEngine.Transform parent,float radius) {
		foreach(UnityEngine.Transform child in parent) {
			EditorHelpers.DrawCircleHandles(
				child.position,
				radius
			);
			if(child.childCount>0) {
				EditorHelpers.DrawChildBones(
					child,
					radius
				);
			}
		}
	}
	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	internal static bool ContainsAssetNamed() {
		string[] guids = AssetDatabase.FindAssets(
			Module.t<string>(-703141189)
		);
		int i = 0;
		for(;
			i<guids.Length;
			i++
		) {
			string guid = guids[i];
			string path = AssetDatabase.GUIDToAssetPath(guid);
			bool found;
			if(File.Exists(path)) {
				found = System.IO.Path.GetFileName(path).ToLower()==Module.t<string>(509184986);
			} else {
				found = false;
			}
			if(found) {
				return true;
			}
		}
		return false;
	}
	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	internal static void SaveObjectReferences<T0>(string key,T0[] objects) where T0:UnityEngine.Object {
		EditorPrefs.SetInt(
			key+Module.s<string>(727099685),
			objects.Length
		);
		for(int i = 0;i<objects.Length;i++) {
			EditorPrefs.SetInt(
				string.Format(
					Module.u<string>(-1479836339),
					key,
					i
				),
				objects[
					i
				].GetInstanceID()
			);
		}
	}
	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	internal static T0[] LoadObjectReferences<T0>(string key) where T0:UnityEngine.Object {
		int count = EditorPrefs.GetInt(
			key+Module.s<string>(727099685),
			0
		);
		T0[] objects = new T0[count];
		for(int i = 0;i<count;i++) {
			objects[
				i
			] = EditorUtility.InstanceIDToObject(
				EditorPrefs.GetInt(
					string.Format(
						Module.u<string>(-1479836339),
						key,
						i
					),
					-1
				)
			) as T0;
		}
		return objects;
	}
	/// <summary>
	/// Counts levels including root, so a leaf gives 1 and root→A→B gives 3. The excluded set is
	/// checked only for root's direct children, because the recursive calls pass null.
	/// </summary>
	internal static int GetHierarchyDepth(UnityEngine.Transform root,System.Collections.Generic.ICollection<UnityEngine.Transform> excluded=null) {
		int maxDepth = 0;
		foreach(UnityEngine.Transform child in root) {
			if((excluded==null)||!excluded.Contains(child)) {
				int depth = EditorHelpers.GetHierarchyDepth(
					child,
					null
				);
				if(depth>maxDepth) {
					maxDepth = depth;
				}
			}
		}
		return maxDepth+1;
	}
	/// <summary>
	/// Compares dotted numbers part by part as integers and treats missing parts as 0. For example,
	/// "1.2" against "1.2.0" gives 0, and "1.10" against "1.9" gives 1. A part that is not numeric,
	/// including an empty string, makes int.Parse throw.
	/// </summary>
	internal static int CompareVersions(string first,string second) {
		string[] firstParts = first.Split(
			new char[]{
				'.'
			}
		);
		string[] secondParts = second.Split(
			new char[]{
				'.'
			}
		);
		int firstCount = firstParts.Length;
		int secondCount = secondParts.Length;
		int count = System.Math.Max(
			firstCount,
			secondCount
		);
		for(int i = 0;i<count;i++) {
			int firstValue;
			if(i<firstCount) {
				firstValue = int.Parse(
					firstParts[
						i
					]
				);
			} else {
				firstValue = 0;
			}
			int secondValue;
			if(i<secondCount) {
				secondValue = int.Parse(
					secondParts[
						i
					]
				);
			} else {
				secondValue = 0;
			}
			if(firstValue<secondValue) {
				return -1;
			}
			if(firstValue>secondValue) {
				return 1;
			}
		}
		return 0;
	}
	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	internal static void ReplaceSerializedData<T0>(ref string text,string key,T0 data) where T0:UnityEngine.ScriptableObject {
		string pattern = key+Module.t<string>(840756555);
		string replacement = (
			key+Module.t<string>(623145087)+UnityEngine.JsonUtility.ToJson(
				data
			)
		);
		text = (
			System.Text.RegularExpressions.Regex.IsMatch(
				text,
				pattern
			)?System.Text.RegularExpressions.Regex.Replace(
				text,
				pattern,
				replacement
			):text
		);
	}
	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	internal static void StripTaggedBlocks(ref string text,string tag) {
		string firstPattern = (
			Module.q<string>(818472618)+tag+Module.s<string>(566433155)
		);
		string secondPattern = (
			Module.s<string>(-1813709175)+tag+Module.r<string>(1795055460)
		);
		string thirdPattern = (
			Module.u<string>(-1167651778)+tag+Module.r<string>(-665665885)
		);
		string empty = "";
		text = (
			System.Text.RegularExpressions.Regex.IsMatch(
				text,
				firstPattern
			)?System.Text.RegularExpressions.Regex.Replace(
				text,
				firstPattern,
				empty
			):text
		);
		text = (
			System.Text.RegularExpressions.Regex.IsMatch(
				text,
				secondPattern
			)?System.Text.RegularExpressions.Regex.Replace(
				text,
				secondPattern,
				empty
			):text
		);
		text = (
			System.Text.RegularExpressions.Regex.IsMatch(
				text,
				thirdPattern
			)?System.Text.RegularExpressions.Regex.Replace(
				text,
				thirdPattern,
				empty
			):text
		);
	}
	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	internal static void CleanupText(ref string text) {
		string firstPattern = Module.s<string>(-1294836301);
		string firstReplacement = Module.s<string>(1604178903);
		string secondPattern = Module.r<string>(2018537479);
		string secondReplacement = Module.s<string>(537900984);
		string thirdPattern = Module.q<string>(1222603927);
		string thirdReplacement = Module.r<string>(-1921035809);
		text = (
			System.Text.RegularExpressions.Regex.IsMatch(
				text,
				firstPattern
			)?System.Text.RegularExpressions.Regex.Replace(
				text,
				firstPattern,
				firstReplacement
			):text
		);
		text = (
			System.Text.RegularExpressions.Regex.IsMatch(
				text,
				secondPattern
			)?System.Text.RegularExpressions.Regex.Replace(
				text,
				secondPattern,
				secondReplacement
			):text
		);
		text = (
			System.Text.RegularExpressions.Regex.IsMatch(
				text,
				thirdPattern
			)?System.Text.RegularExpressions.Regex.Replace(
				text,
				thirdPattern,
				thirdReplacement
			):text
		);
	}
	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	internal static void LoadFromJsonMatch<T0>(ref string text,string key,ref T0 data) where T0:UnityEngine.ScriptableObject {
		string pattern = (
			Module.u<string>(-1167651778)+key+Module.r<string>(1389642949)
		);
		System.Text.RegularExpressions.Match match = (
			System.Text.RegularExpressions.Regex.Match(
				text,
				pattern
			)
		);
		if(match.Success) {
			string json = match.Groups[
				1
			].Value;
			data = UnityEngine.ScriptableObject.CreateInstance<T0>();
			UnityEngine.JsonUtility.FromJsonOverwrite(
				json,
				data
			);
		}
		// All matches are removed from the text even when nothing was loaded, so a second call on
		// the same text finds nothing.
		text = (
			System.Text.RegularExpressions.Regex.Replace(
				text,
				pattern,
				""
			)
		);
	}
	/// <summary>
	/// Stays null until the first call to IsHumanBoneName fills it.
	/// </summary>
	private static string[] boneNameVariants = null;
}
