using UnityEngine;

namespace RuneFoxMods.DynamicSkins
{
    /// <summary>
    /// A bone prefab that a skin puts under a bone of the body's model, with the values of its
    /// DynamicBone. The manager files it under the skin's name token given to AddModification.
    /// </summary>
    public class Modification
    {
        public readonly GameObject prefab;
        public readonly string parentBoneName;
        public readonly int boneIndex;
        public readonly bool affectsBaseModel;
        public DynamicBoneData dynamicBoneData;

        public Modification(string prefabName, string parentBoneName, string bodyName, string skinNameToken, int boneIndex, bool affectsBaseModel, AssetBundle assetBundle)
        {
            prefab = assetBundle.LoadAsset<GameObject>(prefabName);
            this.parentBoneName = parentBoneName;
            this.boneIndex = boneIndex;
            this.affectsBaseModel = affectsBaseModel;
        }
    }
}
