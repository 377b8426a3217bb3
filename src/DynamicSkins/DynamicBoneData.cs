/*
 * Holds the values the skin manager copies onto each DynamicBone and DynamicBoneCollider it
 * creates. Bones are given by name and are only looked up when a skin is applied, so a name that
 * matches nothing fails then, not here.
 */
using System.Collections.Generic;
using UnityEngine;
using static DynamicBone;
using static DynamicBoneCollider;

namespace RuneFoxMods.DynamicSkins
{
    /// <summary>
    /// The values that a DynamicBone takes. root and exclusions name bones of the modification's
    /// instance; each collider's data names the bone of the model that carries it.
    /// </summary>
    public class DynamicBoneData
    {
        /// <summary>
        /// Looked up by name within the instantiated prefab, including the instance's own
        /// transform, and made the DynamicBone's root.
        /// </summary>
        public readonly string root;
        public readonly float damping, elasticity, stiffness, inert, radius, endLength;
        public readonly AnimationCurve dampingDistrib, elasticityDistrib, stiffnessDistrib, inertDistrib, radiusDistrib;
        public readonly Vector3 endOffset, gravity, force;
        /// <summary>
        /// Each entry adds its own collider, even when two entries name the same bone.
        /// </summary>
        public readonly List<DynamicBoneColliderData> colliders;
        /// <summary>
        /// Matched by name against every transform under the root, including the root itself. Names
        /// with no match are simply left out.
        /// </summary>
        public readonly List<string> exclusions;
        public readonly FreezeAxis freezeAxis;

        /// <summary>
        /// The parameters pair each scalar with its distribution curve, which is a different order
        /// from the field declarations, so callers must pass them in this order.
        /// </summary>
        public DynamicBoneData(string root, float damping, AnimationCurve dampingDistrib, float elasticity, AnimationCurve elasticityDistrib,
            float stiffness, AnimationCurve stiffnessDistrib, float inert, AnimationCurve inertDistrib, float radius, AnimationCurve radiusDistrib,
            float endLength, Vector3 endOffset, Vector3 gravity, Vector3 force, List<DynamicBoneColliderData> colliders, List<string> exclusions, FreezeAxis freezeAxis)
        {
            this.root = root;
            this.damping = damping;
            this.dampingDistrib = dampingDistrib;
            this.elasticity = elasticity;
            this.elasticityDistrib = elasticityDistrib;
            this.stiffness = stiffness;
            this.stiffnessDistrib = stiffnessDistrib;
            this.inert = inert;
            this.inertDistrib = inertDistrib;
            this.radius = radius;
            this.radiusDistrib = radiusDistrib;
            this.endLength = endLength;
            this.endOffset = endOffset;
            this.gravity = gravity;
            this.force = force;
            // The lists are stored, not copied, so later changes to them reach every later
            // application of this data.
            this.colliders = colliders;
            this.exclusions = exclusions;
            this.freezeAxis = freezeAxis;
        }
    }

    /// <summary>
    /// The values that a DynamicBoneCollider takes, and the name of the bone that carries it.
    /// </summary>
    public class DynamicBoneColliderData
    {
        /// <summary>
        /// Searched for in the whole model, and the first match in hierarchy order carries the
        /// collider.
        /// </summary>
        public readonly string boneName;
        public readonly Direction direction;
        public readonly Vector3 center;
        public readonly Bound bound;
        public readonly float radius, height;

        public DynamicBoneColliderData(string boneName, Direction direction, Vector3 center, Bound bound, float radius, float height)
        {
            this.boneName = boneName;
            this.direction = direction;
            this.center = center;
            this.bound = bound;
            this.radius = radius;
            this.height = height;
        }
    }
}
