using System.Linq;
using Angelina;
using RoR2;
using UnityEngine;

/// <summary>
/// The host's part, which the game and the mod loader do: a MageBody for the body catalog, and
/// the plug-in added to a GameObject and sent Start.
/// </summary>
public static class Host
{
    public static AngelinaPlugin StartPlugin()
    {
        AngelinaPlugin plugin = new GameObject("BepInEx_Manager").AddComponent<AngelinaPlugin>();
        plugin.gameObject.SendMessage("Start");
        return plugin;
    }

    /// <summary>
    /// A body whose model holds rendererCount renderers, the last a SkinnedMeshRenderer over an
    /// armature of 310 bones, and a ModelSkinController with a default skin.
    /// </summary>
    public static GameObject BuildBody(string bodyName, int rendererCount)
    {
        GameObject bodyPrefab = new GameObject(bodyName);
        GameObject model = AddChild(bodyPrefab.transform, "mdlMage");
        bodyPrefab.AddComponent<ModelLocator>().modelTransform = model.transform;

        Renderer[] renderers = Enumerable.Range(0, rendererCount - 1).Select(i => AddChild(model.transform, $"MageMesh.{i}").AddComponent<Renderer>()).ToArray();
        renderers = renderers.Append(AddChild(model.transform, "MageMesh").AddComponent<SkinnedMeshRenderer>()).ToArray();
        Material material = new Material { name = "matMage" };
        Mesh mesh = new Mesh { name = "meshMage" };
        SkinnedMeshRenderer skinnedRenderer = (SkinnedMeshRenderer)renderers[^1];
        skinnedRenderer.sharedMesh = mesh;

        Transform baseBone = AddChild(AddChild(model.transform, "ROOT").transform, "base").transform;
        Transform stomach = AddChild(baseBone, "stomach").transform;
        Transform chest = AddChild(stomach, "chest").transform;
        string[] boneNames = { "head", "upper_arm.l", "upper_arm.r" };
        skinnedRenderer.bones = new[] { baseBone, stomach, chest }
            .Concat(boneNames.Select(boneName => AddChild(chest, boneName).transform))
            .Concat(Enumerable.Range(0, 304).Select(i => AddChild(chest, $"bone.{i}").transform)).ToArray();

        SkinDef defaultSkin = new SkinDef
        {
            name = "skinMageDefault",
            nameToken = "MAGE_SKIN_DEFAULT_NAME",
            rootObject = model,
            rendererInfos = renderers.Select(renderer => new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = material }).ToArray(),
            meshReplacements = new[] { new SkinDef.MeshReplacement { renderer = skinnedRenderer, mesh = mesh } },
        };
        defaultSkin.Apply(model);
        model.AddComponent<ModelSkinController>().skins = new[] { defaultSkin };
        return bodyPrefab;
    }

    private static GameObject AddChild(Transform parent, string name)
    {
        GameObject child = new GameObject(name);
        child.transform.parent = parent;
        return child;
    }
}
