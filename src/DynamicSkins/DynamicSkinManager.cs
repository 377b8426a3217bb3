/*
 * Tracks, for each model object, which registered skin's modifications are on it. SkinDefApply
 * runs the original Apply, takes off the previous skin's additions, then puts on the new skin's
 * additions in ascending bone index. Each modification instantiates a prefab under a named model
 * bone, may splice the prefab's transforms into the bone lists of the skinned renderers, gets a
 * DynamicBone, and adds colliders to model bones. AppliedSkin records exactly what was added, so
 * it can be undone. A skin changes nothing unless it was given to both AddSkinDef and
 * AddModification.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using RoR2;
using UnityEngine;

namespace RuneFoxMods.DynamicSkins
{
    /// <summary>
    /// Puts the modifications of a skin that it received on a model when the skin is applied to
    /// it, and takes them off again when another skin is applied.
    /// </summary>
    public class DynamicSkinManager
    {
        public ManualLogSource InstanceLogger;

        /// <summary>
        /// The inner sorted map returns a token's modifications in ascending bone index, and the
        /// splicing depends on that order.
        /// </summary>
        private readonly Dictionary<string, SortedDictionary<int, Modification>> modificationsByToken = new();
        private readonly HashSet<SkinDef> skinDefs = new();
        private readonly Dictionary<GameObject, AppliedSkin> appliedSkins = new();

        private class AppliedSkin
        {
            public SkinDef skinDef;
            /// <summary>
            /// Captured before any prefab is instantiated, so renderers inside instances are never
            /// spliced. Removal also works on the same renderers that insertion did.
            /// </summary>
            public SkinnedMeshRenderer[] baseRenderers;
            /// <summary>
            /// boneCount is how many transforms were spliced in, so removal can cut exactly that
            /// many.
            /// </summary>
            public readonly List<(Modification modification, GameObject instance, int boneCount, List<DynamicBoneCollider> colliders)> modifications = new();
        }

        public void AddModification(string skinNameToken, int boneIndex, Modification modification)
        {
            if (!modificationsByToken.TryGetValue(skinNameToken, out SortedDictionary<int, Modification> modifications))
                modificationsByToken[skinNameToken] = modifications = new SortedDictionary<int, Modification>();
            // Throws ArgumentException if one token gets a second modification at the same bone
            // index.
            modifications.Add(boneIndex, modification);
        }

        public void AddSkinDef(SkinDef skinDef) => skinDefs.Add(skinDef);

        public void SkinDefApply(Action<SkinDef, GameObject> orig, SkinDef self, GameObject modelObject)
        {
            // The skin's own materials and meshes go on first, whether or not this manager handles
            // the skin.
            orig(self, modelObject);
            try
            {
                if (appliedSkins.TryGetValue(modelObject, out AppliedSkin appliedSkin))
                {
                    // Reapplying the current skin keeps its additions rather than rebuilding them.
                    if (appliedSkin.skinDef == self)
                        return;
                    RemoveModifications(modelObject, appliedSkin);
                }
                // By this point the earlier additions are already gone, even when this skin brings
                // none.
                if (skinDefs.Contains(self) && modificationsByToken.TryGetValue(self.nameToken, out SortedDictionary<int, Modification> modifications))
                    ApplyModifications(modelObject, self, modifications.Values);
            }
            catch (Exception e)
            {
                // The exception is logged and not rethrown, so the original Apply's result stands.
                InstanceLogger.LogWarning($"Failed to apply the dynamic bones of \"{self.name}\" to \"{modelObject.name}\"");
                InstanceLogger.LogError(e);
            }
        }

        private void ApplyModifications(GameObject modelObject, SkinDef skinDef, IEnumerable<Modification> modifications)
        {
            AppliedSkin appliedSkin = new AppliedSkin { skinDef = skinDef, baseRenderers = modelObject.GetComponentsInChildren<SkinnedMeshRenderer>(true) };
            // Recorded before the loop, so modifications that finished before a failure are still
            // listed for removal.
            appliedSkins[modelObject] = appliedSkin;
            foreach (Modification modification in modifications)
            {
                GameObject instance = UnityEngine.Object.Instantiate(modification.prefab, FindBone(modelObject, modification.parentBoneName));
                // Instantiate appends "(Clone)". Restoring the name lets the data's root name
                // match the instance itself.
                instance.name = modification.prefab.name;
                // Holds the instance's own transform first, then its descendants.
                Transform[] bones = instance.GetComponentsInChildren<Transform>(true);
                if (modification.affectsBaseModel)
                {
                    // Example: 310 bones, boneIndex 6 and a 4-transform prefab. Entries 0 to 5
                    // stay, the 4 new ones follow, and old 6 to 309 become 10 to 313. An index
                    // past the end appends.
                    foreach (SkinnedMeshRenderer renderer in appliedSkin.baseRenderers)
                        renderer.bones = renderer.bones.Take(modification.boneIndex).Concat(bones).Concat(renderer.bones.Skip(modification.boneIndex)).ToArray();
                }

                DynamicBoneData data = modification.dynamicBoneData;
                DynamicBone dynamicBone = instance.AddComponent<DynamicBone>();
                dynamicBone.m_Root = FindBone(instance, data.root);
                dynamicBone.m_Damping = data.damping;
                dynamicBone.m_DampingDistrib = data.dampingDistrib;
                dynamicBone.m_Elasticity = data.elasticity;
                dynamicBone.m_ElasticityDistrib = data.elasticityDistrib;
                dynamicBone.m_Stiffness = data.stiffness;
                dynamicBone.m_StiffnessDistrib = data.stiffnessDistrib;
                dynamicBone.m_Inert = data.inert;
                dynamicBone.m_InertDistrib = data.inertDistrib;
                dynamicBone.m_Radius = data.radius;
                dynamicBone.m_RadiusDistrib = data.radiusDistrib;
                dynamicBone.m_EndLength = data.endLength;
                dynamicBone.m_EndOffset = data.endOffset;
                dynamicBone.m_Gravity = data.gravity;
                dynamicBone.m_Force = data.force;
                dynamicBone.m_Exclusions = dynamicBone.m_Root.gameObject.GetComponentsInChildren<Transform>(true).Where(bone => data.exclusions.Contains(bone.name)).ToList();
                dynamicBone.m_FreezeAxis = data.freezeAxis;

                List<DynamicBoneCollider> colliders = new();
                foreach (DynamicBoneColliderData colliderData in data.colliders)
                {
                    DynamicBoneCollider collider = FindBone(modelObject, colliderData.boneName).gameObject.AddComponent<DynamicBoneCollider>();
                    collider.m_Direction = colliderData.direction;
                    collider.m_Center = colliderData.center;
                    collider.m_Bound = colliderData.bound;
                    collider.m_Radius = colliderData.radius;
                    collider.m_Height = colliderData.height;
                    colliders.Add(collider);
                }
                dynamicBone.m_Colliders = colliders;
                appliedSkin.modifications.Add((modification, instance, bones.Length, colliders));
            }
        }

        private void RemoveModifications(GameObject modelObject, AppliedSkin appliedSkin)
        {
            // Walks backwards, because later blocks sit at higher indices. With A (4 bones) at 6
            // and B (2 bones) at 10, B is cut at 10 and 11, then A at 6 to 9. Going forwards, B
            // would first shift down to 6 and be missed.
            for (int i = appliedSkin.modifications.Count - 1; i >= 0; i--)
            {
                (Modification modification, GameObject instance, int boneCount, List<DynamicBoneCollider> colliders) = appliedSkin.modifications[i];
                if (modification.affectsBaseModel)
                {
                    foreach (SkinnedMeshRenderer renderer in appliedSkin.baseRenderers)
                        renderer.bones = renderer.bones.Take(modification.boneIndex).Concat(renderer.bones.Skip(modification.boneIndex + boneCount)).ToArray();
                }
                foreach (DynamicBoneCollider collider in colliders)
                    UnityEngine.Object.Destroy(collider);
                UnityEngine.Object.Destroy(instance);
            }
            appliedSkins.Remove(modelObject);
        }

        /// <summary>
        /// First throws InvalidOperationException when no transform has the name. The root's own
        /// transform is searched too.
        /// </summary>
        private static Transform FindBone(GameObject root, string boneName) =>
            root.GetComponentsInChildren<Transform>(true).First(bone => bone.name == boneName);
    }
}
