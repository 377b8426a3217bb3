/*
 * Tests a plug-in that adds the AglinaDynamic skin to MageBody, checking the game objects,
 * catalog, strings and log it affects. HostFixture runs the host's start-up once for the whole
 * class. It sends console output to a StringWriter, registers an eight-renderer MageBody, starts
 * the plug-in and then makes the body catalog available. All tests share that one body, so the
 * dynamic-bone tests apply skin 0 again at the end to strip what the plug-in's skin added. The
 * theory test gives the catalog a body of its own and calls BodyCatalogInit by reflection.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Angelina;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using Xunit;

/// <summary>
/// The plug-in's state is static for the life of the process, so the host's part runs once:
/// MageBody in the catalog, the plug-in started, the catalog made available.
/// </summary>
public class HostFixture
{
    /// <summary>
    /// Because the fixture is shared, this holds the log of every test in the class, not only the
    /// current one; the warning tests search all of it.
    /// </summary>
    public readonly StringWriter log = new();
    /// <summary>
    /// The 8 is the renderer count that the skin's eight renderer infos are checked against; the
    /// seven-renderer theory case passes 7 to break that match.
    /// </summary>
    public readonly GameObject mageBody = Host.BuildBody("MageBody", 8);
    public readonly SkinDef[] catalogSkins;

    public HostFixture()
    {
        // Redirected first, so messages the plug-in writes while starting are captured too.
        Console.SetOut(log);
        BodyCatalog.SetBodyPrefabs(new[] { mageBody });
        Host.StartPlugin();
        BodyCatalog.availability.MakeAvailable();
        // Read only after availability fires, so this is the array the catalog holds for the first
        // body once the plug-in has run; a test checks it is the very array the controller uses.
        catalogSkins = BodyCatalog.skins[0];
    }

    public GameObject Model => mageBody.GetComponent<ModelLocator>().modelTransform.gameObject;
    public SkinDef[] Skins => Model.GetComponent<ModelSkinController>().skins;
}

public class PluginTests : IClassFixture<HostFixture>
{
    private readonly HostFixture host;

    public PluginTests(HostFixture host) => this.host = host;

    /// <summary>
    /// The model's first skinned renderer, inactive children included; the dynamic-bone tests
    /// compare its bones array before and after each Apply.
    /// </summary>
    private SkinnedMeshRenderer SkinnedRenderer => host.Model.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0];

    [Fact]
    public void Start_SwapsTheShaderOfBothBundleMaterialsForHGStandard()
    {
        Shader hgStandard = Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion();
        // Distinct reduces the eight renderer infos to their two materials in first-seen order:
        // AngelinaMat from info 0, then TransparentMat from the rest.
        Material[] materials = host.Skins[^1].rendererInfos.Select(info => info.defaultMaterial).Distinct().ToArray();

        Assert.Equal(new[] { "AngelinaMat", "TransparentMat" }, materials.Select(material => material.name));
        Assert.All(materials, material => Assert.Same(hgStandard, material.shader));
    }

    [Fact]
    public void BodyCatalogInit_AddsTheSkinLastToMageBodyAndTheCatalog()
    {
        SkinDef skin = host.Skins[^1];
        Renderer[] renderers = host.Model.GetComponentsInChildren<Renderer>(true);

        // MageBody's own skin plus the plug-in's, which must come last.
        Assert.Equal(2, host.Skins.Length);
        Assert.Same(host.Skins, host.catalogSkins);
        Assert.Equal(("AglinaDynamic", "DALBEVAN_SKIN_AGLINADYNAMIC_NAME", "AglinaDynamicIcon"), (skin.name, skin.nameToken, skin.icon.name));
        Assert.Same(host.Model, skin.rootObject);
        Assert.Equal(8, skin.rendererInfos.Length);
        // Info 0 pairs the eighth renderer with the opaque material and shadows on; infos 1 to 7
        // take renderers 0 to 6 in turn, so info 3 holds renderers[2], with no shadows and
        // overlays ignored.
        Assert.Equal((renderers[7], "AngelinaMat", ShadowCastingMode.On, false),
            (skin.rendererInfos[0].renderer, skin.rendererInfos[0].defaultMaterial.name, skin.rendererInfos[0].defaultShadowCastingMode, skin.rendererInfos[0].ignoreOverlays));
        for (int i = 1; i < 8; i++)
            Assert.Equal((renderers[i - 1], "TransparentMat", ShadowCastingMode.Off, true),
                (skin.rendererInfos[i].renderer, skin.rendererInfos[i].defaultMaterial.name, skin.rendererInfos[i].defaultShadowCastingMode, skin.rendererInfos[i].ignoreOverlays));
        // The single mesh swap targets the same renderer as info 0.
        Assert.Equal((renderers[7], "aglina_mage"), (skin.meshReplacements.Single().renderer, skin.meshReplacements.Single().mesh.name));
        Assert.Empty(skin.baseSkins);
        Assert.Empty(skin.gameObjectActivations);
        Assert.Empty(skin.minionSkinReplacements);
        Assert.Empty(skin.projectileGhostReplacements);
    }

    [Fact]
    public void LanguageLoadStrings_NamesTheSkinInEachLanguage()
    {
        // Each pair is a language code and the name the token must resolve to once that language
        // has loaded its strings.
        foreach ((string code, string name) in new[] { ("en", "Angelina"), ("ZH-CN", "安洁莉娜"), ("ja", "アンジェリーナ"), ("ko", "안젤리나"), ("fr", "Angelina") })
        {
            Language language = new Language(code);
            language.LoadStrings();
            Assert.Equal(name, language.GetLocalizedStringByToken("DALBEVAN_SKIN_AGLINADYNAMIC_NAME"));
        }
    }

    [Fact]
    public void SkinDefApply_PutsTheDynamicBonesOnAndAnotherSkinTakesThemOff()
    {
        Transform[] bonesBefore = SkinnedRenderer.bones;

        host.Skins[^1].Apply(host.Model);
        DynamicBone[] dynamicBones = host.Model.GetComponentsInChildren<DynamicBone>(true);
        Assert.Equal(11, dynamicBones.Length);
        // Each dynamic bone's transform is appended to the renderer's bones, so the array grows by
        // exactly 11.
        Assert.Equal(bonesBefore.Length + 11, SkinnedRenderer.bones.Length);
        // For every dynamic bone, the bones entry at its own transform's index must be its m_Root,
        // so each bone is its own root.
        Assert.All(dynamicBones, dynamicBone => Assert.Same(dynamicBone.m_Root, SkinnedRenderer.bones[Array.IndexOf(SkinnedRenderer.bones, dynamicBone.transform)]));
        DynamicBone tail = dynamicBones.Single(dynamicBone => dynamicBone.name == "tail_base_M_a_01_jnt");
        Assert.Equal(("base", 300, 0.05f, -0.002f), (tail.transform.parent.name, Array.IndexOf(SkinnedRenderer.bones, tail.transform), tail.m_Elasticity, tail.m_Gravity.y));
        DynamicBone hair = dynamicBones.Single(dynamicBone => dynamicBone.name == "hair_base");
        DynamicBoneCollider collider = Assert.Single(hair.m_Colliders);
        Assert.Equal(("hair_base", DynamicBoneCollider.Direction.Y, DynamicBoneCollider.Bound.Outside, 0.1f), (collider.name, collider.m_Direction, collider.m_Bound, collider.m_Radius));

        // Applying the original skin must remove every dynamic bone and collider and restore the
        // bones array element for element.
        host.Skins[0].Apply(host.Model);
        Assert.Empty(host.Model.GetComponentsInChildren<DynamicBone>(true));
        Assert.Empty(host.Model.GetComponentsInChildren<DynamicBoneCollider>(true));
        Assert.Equal(bonesBefore, SkinnedRenderer.bones);
    }

    [Fact]
    public void SkinDefApply_TwiceAddsNothingTheSecondTime()
    {
        host.Skins[^1].Apply(host.Model);
        Transform[] bones = SkinnedRenderer.bones;
        // A second Apply must neither duplicate components nor extend the bones again.
        host.Skins[^1].Apply(host.Model);

        Assert.Equal(11, host.Model.GetComponentsInChildren<DynamicBone>(true).Length);
        Assert.Single(host.Model.GetComponentsInChildren<DynamicBoneCollider>(true));
        Assert.Equal(bones, SkinnedRenderer.bones);
        // Restores skin 0 so the shared model goes back to having no dynamic bones.
        host.Skins[0].Apply(host.Model);
    }

    [Fact]
    public void SkinDefApply_OnAModelWithoutTheParentBones_LogsInsteadOfThrowing()
    {
        // A bare GameObject has none of the parent bones, so Apply must log a warning and the
        // exception instead of throwing.
        host.Skins[^1].Apply(new GameObject("mdlBoneless"));

        Assert.Contains("[Warning:Angelina] Failed to apply the dynamic bones of \"AglinaDynamic\" to \"mdlBoneless\"", host.log.ToString());
        Assert.Contains("[Error  :Angelina] System.InvalidOperationException", host.log.ToString());
    }

    [Theory]
    [InlineData("no MageBody", "because \"MageBody\" doesn't exist")]
    [InlineData("no ModelLocator", "because it doesn't have \"ModelLocator\" component")]
    [InlineData("no ModelSkinController", "because it doesn't have \"ModelSkinController\" component")]
    [InlineData("7 renderers", "Field causing issue: Renderer Infos")]
    public void BodyCatalogInit_WarnsAndAddsNoSkin_OnAHarmlessMistake(string mistake, string warning)
    {
        // Each case builds a new body with one defect: seven renderers against eight infos, the
        // wrong body name, or a component destroyed below.
        GameObject body = mistake == "7 renderers" ? Host.BuildBody("MageBody", 7) : Host.BuildBody(mistake == "no MageBody" ? "CommandoBody" : "MageBody", 8);
        ModelSkinController controller = body.GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>();
        if (mistake == "no ModelLocator")
            UnityEngine.Object.Destroy(body.GetComponent<ModelLocator>());
        if (mistake == "no ModelSkinController")
            UnityEngine.Object.Destroy(controller);
        BodyCatalog.SetBodyPrefabs(new[] { body });
        // Kept to show that the catalog's array is left as it was.
        SkinDef[] catalogSkins = BodyCatalog.skins[0];

        // Invoked by reflection because BodyCatalogInit is private and static; it reads the
        // catalog as it was just set.
        typeof(AngelinaPlugin).GetMethod("BodyCatalogInit", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

        Assert.Contains(warning, host.log.ToString());
        // Only the body's own skin remains, so the mistake added nothing.
        Assert.Single(controller.skins);
        Assert.Same(catalogSkins, BodyCatalog.skins[0]);
    }

    [Fact]
    public void BodyCatalogInit_KeepsSkinDefAwakeFromRunningOnlyWhileItBuildsTheSkin()
    {
        Assert.Equal("AglinaDynamic", host.Skins[^1].name);
        // A SkinDef created outside the build throws here, while the plug-in's skin exists, so
        // Awake is held back only while the skin is built.
        Assert.Throws<NullReferenceException>(() => ScriptableObject.CreateInstance<SkinDef>());
    }
}
