/*
 * Shows in the Scene view which skirt bones sit inside the spring-bone colliders on the same
 * GameObject. Start caches the collider group and flattens the Transforms under each root bone
 * into one list. OnDrawGizmosSelected then tests each bone against each collider sphere, widened
 * by the spring bone's hit radius: hits are drawn red, others green, and a collider with any hit
 * gets a yellow outline.
 */
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using VRM;

namespace SolsaRex
{
    public class VRMSkirtToolSetting : MonoBehaviour
    {
        public List<Transform> rootBones = new List<Transform>();
        public VRMSpringBone vrmSpringBone = null;
        public bool gizmo = true;

        private VRMSpringBoneColliderGroup vrmSpringCollider;
        private List<Transform> bonelist = new List<Transform>();

        private void Start()
        {
            this.vrmSpringCollider = this.gameObject.GetComponent<VRMSpringBoneColliderGroup>();

            // GetComponentsInChildren includes the root itself and skips inactive children, so a
            // root nested under another root adds its bones twice, and a null entry in rootBones
            // throws here.
            this.bonelist = rootBones
                .Select(x => x.gameObject.GetComponentsInChildren<Transform>())
                .SelectMany(b => b)
                .ToList();
        }

        private void OnDrawGizmosSelected()
        {
            if (!this.gizmo)
                return;

            // spring bone
            if (this.vrmSpringBone == null || this.vrmSpringCollider == null)
                return;

            var scale = EditorHelpers.GetMaxScale(this.transform);

            foreach (var sCollider in this.vrmSpringCollider.Colliders)
            {
                Gizmos.matrix = Matrix4x4.identity;
                var isError = false;
                var center = this.transform.position + this.transform.rotation * (sCollider.Offset * scale);

                foreach (var bone in this.bonelist)
                {
                    var limit = (sCollider.Radius + vrmSpringBone.m_hitRadius) * scale;
                    var distance = Vector3.Distance(center, bone.position);

                    // Example: Radius 0.1, m_hitRadius 0.02 and scale 1 give a limit of 0.12 and a
                    // threshold of 0.12012, so a bone exactly 0.12 away is still marked as a hit.
                    if (distance <= limit * 1.001f)
                    {
                        isError = true;
                        Gizmos.color = Color.red;
                        Gizmos.DrawWireSphere(bone.position, vrmSpringBone.m_hitRadius);
                    }
                    else
                    {
                        Gizmos.color = Color.green;
                    }
                    Gizmos.DrawWireSphere(bone.position, 0.005f);
                }

                var trs = this.transform.localToWorldMatrix;
                // Dividing out the lossy scale on each axis and applying the uniform scale lets
                // Offset and Radius be drawn in local units that match the center used in the
                // test; with lossyScale (2,2,2) and scale 2, each factor is 1.
                Gizmos.matrix = trs * Matrix4x4.Scale(new Vector3(
                        1 / this.transform.lossyScale.x * scale,
                        1 / this.transform.lossyScale.y * scale,
                        1 / this.transform.lossyScale.z * scale));

                // local
                if (isError)
                {
                    Gizmos.color = Color.yellow;
                    Gizmos.DrawWireSphere(sCollider.Offset, sCollider.Radius + 0.001f);
                }
            }
        }
    }
}
