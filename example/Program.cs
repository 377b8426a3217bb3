/*
 * Builds a MageBody with eight renderers and 310 bones and fills the body catalog with it. It then
 * starts the plug-in and makes the catalog available. Callbacks given to CallWhenAvailable before
 * MakeAvailable run at that call, so the plug-in must start first. The rest prints the mage's last
 * skin, its name token in five languages, and the skinned renderer and dynamic bones as skins are
 * applied in turn.
 */
using System;
using System.Linq;
using RoR2;
using UnityEngine;

// Does what the game and the mod loader do, and prints what the plug-in made of it.
GameObject mageBody = Host.BuildBody("MageBody", 8);
// SetBodyPrefabs reads each body's skin array at this point. CommandoBody has no ModelLocator, so
// its entry is empty, and MageBody is at index 1.
BodyCatalog.SetBodyPrefabs(new[] { new GameObject("CommandoBody"), mageBody });

Console.WriteLine("== Start: the mod loader adds the plug-in and the engine sends it Start");
Host.StartPlugin();

Console.WriteLine("== The body catalog becomes available");
BodyCatalog.availability.MakeAvailable();
GameObject model = mageBody.GetComponent<ModelLocator>().modelTransform.gameObject;
SkinDef[] skins = model.GetComponent<ModelSkinController>().skins;
Console.WriteLine($"MageBody's skins: {string.Join(", ", skins.Select(skin => skin.name))}");
int mageBodyIndex = (int)BodyCatalog.FindBodyIndex(mageBody);
// BodyCatalog.skins keeps the arrays read at SetBodyPrefabs, so this line sets the catalog's view
// beside the controller's current array.
Console.WriteLine($"BodyCatalog.skins[{mageBodyIndex}]: {string.Join(", ", BodyCatalog.skins[mageBodyIndex].Select(skin => skin.name))}");
SkinDef skinDef = skins[^1];
Console.WriteLine($"{skinDef.name}: nameToken {skinDef.nameToken}, icon {skinDef.icon?.name}, rootObject {skinDef.rootObject.name}");
foreach (CharacterModel.RendererInfo info in skinDef.rendererInfos)
    Console.WriteLine($"  renderer {info.renderer.name}: {info.defaultMaterial.name} (shader {info.defaultMaterial.shader?.name}), shadows {info.defaultShadowCastingMode}, ignoreOverlays {info.ignoreOverlays}");
foreach (SkinDef.MeshReplacement replacement in skinDef.meshReplacements)
    Console.WriteLine($"  mesh replacement: {replacement.mesh.name} on {replacement.renderer.name}");

Console.WriteLine("== Languages load their strings");
foreach (string code in new[] { "en", "zh-CN", "ja", "ko", "fr" })
{
    Language language = new Language(code);
    language.LoadStrings();
    // A token that has no string set comes back as the token itself.
    Console.WriteLine($"  {code}: {language.GetLocalizedStringByToken(skinDef.nameToken)}");
}

// In hierarchy order this is BuildBody's MageMesh renderer: the seven plain renderers come before
// it, and ROOT, with everything under its bones, comes after.
SkinnedMeshRenderer skinnedRenderer = model.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0];
void PrintModel(string heading)
{
    Console.WriteLine($"== {heading}");
    Console.WriteLine($"  {skinnedRenderer.name}: {skinnedRenderer.sharedMaterial.name}, mesh {skinnedRenderer.sharedMesh.name}, {skinnedRenderer.bones.Length} bones");
    // IndexOf gives -1 for a DynamicBone whose transform is not in the bone list.
    foreach (DynamicBone bone in model.GetComponentsInChildren<DynamicBone>(true))
        Console.WriteLine($"  {bone.name} under {bone.transform.parent.name} at bone {Array.IndexOf(skinnedRenderer.bones, bone.transform)}: root {bone.m_Root.name}, damping {bone.m_Damping}, elasticity {bone.m_Elasticity}, stiffness {bone.m_Stiffness}, inert {bone.m_Inert}, radius {bone.m_Radius}, gravity {bone.m_Gravity}, colliders [{string.Join(", ", bone.m_Colliders.Select(collider => $"{collider.name}: {collider.m_Direction} {collider.m_Center} {collider.m_Bound} radius {collider.m_Radius}"))}]");
    Console.WriteLine($"  DynamicBoneColliders in the model: {model.GetComponentsInChildren<DynamicBoneCollider>(true).Length}");
}
PrintModel("Before any skin is applied");
// Keeps this array; a new array later assigned to bones leaves it unchanged.
Transform[] bonesBefore = skinnedRenderer.bones;
skinDef.Apply(model);
PrintModel($"{skinDef.name} applied");
// A second Apply of the same skin shows whether the repeat adds anything.
skinDef.Apply(model);
PrintModel($"{skinDef.name} applied again");
skins[0].Apply(model);
PrintModel($"{skins[0].name} applied");
// This is true only if the same transforms are back, in the same order.
Console.WriteLine($"  bone list as before: {skinnedRenderer.bones.SequenceEqual(bonesBefore)}");
