/*
 * Adds an extra skin to the game's MageBody character as a BepInEx plugin, with physics-driven
 * bones on parts of its model. On Start it hooks SkinDef.Apply through the DynamicSkinManager,
 * loads its asset bundle from an embedded resource, gives two bundle materials the game's
 * HGStandard shader, hooks Language.LoadStrings to supply the skin's display name, and registers
 * eleven bone modifications with the manager. Once BodyCatalog is available it builds a SkinDef
 * from bundle assets, appends it to the body's ModelSkinController and to BodyCatalog.skins, then
 * raises an event whose handler passes the SkinDef to the manager. The static assetBundle is
 * shared by these steps, so it has to be loaded before the modifications and the skin are built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using RoR2;
using RoR2.CharacterAI;
using BepInEx;
using System.Reflection;
using System.IO;
using MonoMod.RuntimeDetour;
using MonoMod.RuntimeDetour.HookGen;
using RoR2.Content;
using System.Reflection.Emit;
using RuneFoxMods.DynamicSkins;
using DynamicBoneColliderData = RuneFoxMods.DynamicSkins.DynamicBoneColliderData;
using static DynamicBone;
using static DynamicBoneCollider;
using static RoR2.CharacterModel.RendererInfo;
using static RoR2.SkinDef;
using UnityEngine.AddressableAssets;
using EntityStates;

namespace Angelina
{
    /// <summary>
    /// BepInEx reads this attribute for the plugin's GUID, display name and version; the GUID is
    /// the identity other plugins refer to.
    /// </summary>
    [BepInPlugin("com.dalbevan.Angelina", "Angelina", "1.1.0")]
    public class AngelinaPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set at the top of Start and null until then.
        /// </summary>
        internal static AngelinaPlugin Instance { get; private set; }

        /// <summary>
        /// Yields null before Start has run, so logging through it any earlier would throw rather
        /// than log.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource InstanceLogger => Instance?.Logger;
        #region Events

        /// <summary>
        /// Event delegate for VoidDelegate so they can be assigned in their respective method
        /// </summary>
        public delegate void VoidDelegate();
        /// <summary>
        /// Payload for the skin-added event: the newly built SkinDef and the body prefab it was
        /// attached to, both set once in the constructor and read-only afterwards.
        /// </summary>
        public class SkinAddedArgs : EventArgs
        {
            public SkinDef skinDef { get; }
            public GameObject bodyPrefab { get; }
            public SkinAddedArgs(SkinDef newSkinDef, GameObject newGameObject)
            {
                this.skinDef = newSkinDef;
                this.bodyPrefab = newGameObject;
            }
        }

        /// <summary>
        /// Each wrapper method further down adds one extension method to its delegate and then
        /// invokes it, so each wrapper is meant to run once; a second call would subscribe the same
        /// method again and run it twice.
        /// </summary>
        private static VoidDelegate BeforeStartDelegate;
        private static VoidDelegate AfterStartDelegate;
        private static VoidDelegate BeforeBodyCatalogDelegate;
        private static VoidDelegate AfterBodyCatalogDelegate;
        #endregion

        /// <summary>
        /// Expand this class for more Body Dynamic Skins
        /// <para>Remember to change the file name to follow the type of skin you create</para>
        /// </summary>
        public class DynamicSkinExtension
        {
            #region Dynamic Skin Stuff
            // Body - AglinaDynamic
            private Modification AglinaDynamicbreast_base_L_a_01_jntModification;
            /// <summary>
            /// Each field holds one bone modification for the AglinaDynamic skin. All are null
            /// until InitializeModifications runs, and InitializeDynamicBones and
            /// AddModificationsToList both dereference or pass them, so creation has to come first.
            /// </summary>
            private Modification AglinaDynamicbreast_base_R_a_01_jntModification;
            private Modification AglinaDynamicclothes_piaodai_M_a_01_jntModification;
            private Modification AglinaDynamicear_base_L_a_01_jntModification;
            private Modification AglinaDynamicear_base_R_a_01_jntModification;
            private Modification AglinaDynamichair_baseModification;
            private Modification AglinaDynamicpd_base_R_a_01_jntModification;
            private Modification AglinaDynamictail_base_M_a_01_jntModification;
            private Modification AglinaDynamictp_base_L_c_01_jntModification;
            private Modification AglinaDynamicxiuzi_base_L_e_01_jntModification;
            private Modification AglinaDynamicxiuzi_base_R_e_01_jntModification;

            /// <summary>
            /// Runs first in Start. It points the manager's logger at this plugin's logger, then
            /// detours SkinDef.Apply so the manager's SkinDefApply receives the original Apply as
            /// its first argument and wraps every skin application.
            /// </summary>
            internal void BeforeStart()
            {
                _DynamicSkinManager.InstanceLogger = AngelinaPlugin.Instance.Logger;

                // Skin Events
                new Hook(typeof(SkinDef).GetMethod("Apply"), (Action<Action<SkinDef, GameObject>, SkinDef, GameObject>)_DynamicSkinManager.SkinDefApply).Apply();

            }

            /// <summary>
            /// If InitializeModifications did not run first, InitializeDynamicBones would write
            /// into null fields and AddModificationsToList would register nulls. It runs after the
            /// asset bundle has been loaded, because every Modification is handed
            /// AngelinaPlugin.assetBundle.
            /// </summary>
            internal void AfterStart()
            {
                // Method to create all modifications
                InitializeModifications();

                // Method to create all dynamic bones
                InitializeDynamicBones();

                // Method to create dynamic modifications.
                AddModificationsToList();
            }
            internal void BeforeBodyCatalogInit()
            {
                // Runs inside BodyCatalogInit before the skin is built. The event raise in
                // MageBodyAglinaDynamicSkinAdded has no null check, so this subscription has to
                // exist before AddMageBodyAglinaDynamicSkin reaches it.
                AngelinaPlugin.MageBodyAglinaDynamicSkinAddedEvent += onSkinAdded;
            }

            /// <summary>
            /// Right after RoR2.BodyCatalog.Init()
            /// 
            /// Also, which means that hooks before this Method won't work.
            /// If you are hooking methods using HookGen, hook them back at onBodyCatalogInit because RoR2.BodyCatalog.skins isn't etablished
            /// </summary>
            internal void AfterBodyCatalogInit()
            {
            }

            /// <summary>
            /// Initialize Modifications
            /// </summary>
            private void InitializeModifications()
            {
                // Modifications
                AglinaDynamicbreast_base_L_a_01_jntModification = new Modification("breast_base_L_a_01_jnt.prefab", "stomach", "MageBody", "DALBEVAN_SKIN_AGLINADYNAMIC_NAME", 128, true, AngelinaPlugin.assetBundle);
                // Each Modification takes a prefab file from the bundle, a second name ("stomach",
                // "head", "base" or an upper_arm name), the body "MageBody", the skin's name token
                // and an integer. That integer must equal the one passed with the same object in
                // AddModificationsToList, for example 129 for the right breast joint.
                AglinaDynamicbreast_base_R_a_01_jntModification = new Modification("breast_base_R_a_01_jnt.prefab", "stomach", "MageBody", "DALBEVAN_SKIN_AGLINADYNAMIC_NAME", 129, true, AngelinaPlugin.assetBundle);
                AglinaDynamicclothes_piaodai_M_a_01_jntModification = new Modification("clothes_piaodai_M_a_01_jnt.prefab", "stomach", "MageBody", "DALBEVAN_SKIN_AGLINADYNAMIC_NAME", 130, true, AngelinaPlugin.assetBundle);
                AglinaDynamicear_base_L_a_01_jntModification = new Modification("ear_base_L_a_01_jnt.prefab", "head", "MageBody", "DALBEVAN_SKIN_AGLINADYNAMIC_NAME", 47, true, AngelinaPlugin.assetBundle);
                AglinaDynamicear_base_R_a_01_jntModification = new Modification("ear_base_R_a_01_jnt.prefab", "head", "MageBody", "DALBEVAN_SKIN_AGLINADYNAMIC_NAME", 51, true, AngelinaPlugin.assetBundle);
                AglinaDynamichair_baseModification = new Modification("hair_base.prefab", "head", "MageBody", "DALBEVAN_SKIN_AGLINADYNAMIC_NAME", 55, true, AngelinaPlugin.assetBundle);
                AglinaDynamicpd_base_R_a_01_jntModification = new Modification("pd_base_R_a_01_jnt.prefab", "stomach", "MageBody", "DALBEVAN_SKIN_AGLINADYNAMIC_NAME", 228, true, AngelinaPlugin.assetBundle);
                AglinaDynamictail_base_M_a_01_jntModification = new Modification("tail_base_M_a_01_jnt.prefab", "base", "MageBody", "DALBEVAN_SKIN_AGLINADYNAMIC_NAME", 300, true, AngelinaPlugin.assetBundle);
                AglinaDynamictp_base_L_c_01_jntModification = new Modification("tp_base_L_c_01_jnt.prefab", "stomach", "MageBody", "DALBEVAN_SKIN_AGLINADYNAMIC_NAME", 253, true, AngelinaPlugin.assetBundle);
                AglinaDynamicxiuzi_base_L_e_01_jntModification = new Modification("xiuzi_base_L_e_01_jnt.prefab", "upper_arm.l", "MageBody", "DALBEVAN_SKIN_AGLINADYNAMIC_NAME", 28, true, AngelinaPlugin.assetBundle);
                AglinaDynamicxiuzi_base_R_e_01_jntModification = new Modification("xiuzi_base_R_e_01_jnt.prefab", "upper_arm.r", "MageBody", "DALBEVAN_SKIN_AGLINADYNAMIC_NAME", 111, true, AngelinaPlugin.assetBundle);
            }

            /// <summary>
            /// Initialize Dynamic Bones
            /// </summary>
            private void InitializeDynamicBones()
            {
                // Dynamic Bones
                AglinaDynamicbreast_base_L_a_01_jntModification.dynamicBoneData = new DynamicBoneData("breast_base_L_a_01_jnt", 0.2f, null, 0.1f, null, 0.1f, null, 0.85f, null, 0f, null, 0f, new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new List<DynamicBoneColliderData>(), new List<string>(), FreezeAxis.None);
                // Each DynamicBoneData names the same transform as its prefab without the .prefab
                // suffix. Only hair_base gets a collider, only the tail sets a nonzero value in
                // its second Vector3, and every entry uses FreezeAxis.None with an empty string
                // list.
                AglinaDynamicbreast_base_R_a_01_jntModification.dynamicBoneData = new DynamicBoneData("breast_base_R_a_01_jnt", 0.2f, null, 0.1f, null, 0.1f, null, 0.85f, null, 0f, null, 0f, new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new List<DynamicBoneColliderData>(), new List<string>(), FreezeAxis.None);
                AglinaDynamicclothes_piaodai_M_a_01_jntModification.dynamicBoneData = new DynamicBoneData("clothes_piaodai_M_a_01_jnt", 0.2f, null, 0.005f, null, 0.9f, null, 0.5f, null, 0f, null, 0f, new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new List<DynamicBoneColliderData>(), new List<string>(), FreezeAxis.None);
                AglinaDynamicear_base_L_a_01_jntModification.dynamicBoneData = new DynamicBoneData("ear_base_L_a_01_jnt", 0.2f, null, 0.03f, null, 0.7f, null, 0.9f, null, 0f, null, 0f, new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new List<DynamicBoneColliderData>(), new List<string>(), FreezeAxis.None);
                AglinaDynamicear_base_R_a_01_jntModification.dynamicBoneData = new DynamicBoneData("ear_base_R_a_01_jnt", 0.2f, null, 0.03f, null, 0.7f, null, 0.9f, null, 0f, null, 0f, new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new List<DynamicBoneColliderData>(), new List<string>(), FreezeAxis.None);
                // The single collider here is attached to hair_base itself, with Direction.Y and
                // Bound.Outside.
                AglinaDynamichair_baseModification.dynamicBoneData = new DynamicBoneData("hair_base", 0.9f, null, 0.1f, null, 0.8f, null, 0.7f, null, 0.012f, null, 0f, new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new List<DynamicBoneColliderData> { new DynamicBoneColliderData("hair_base", Direction.Y, new Vector3(-0.08f, 0.01f, 0.021f), Bound.Outside, 0.1f, 0f) }, new List<string>(), FreezeAxis.None);
                AglinaDynamicpd_base_R_a_01_jntModification.dynamicBoneData = new DynamicBoneData("pd_base_R_a_01_jnt", 0.2f, null, 0.005f, null, 0.9f, null, 0.5f, null, 0f, null, 0f, new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new List<DynamicBoneColliderData>(), new List<string>(), FreezeAxis.None);
                AglinaDynamictail_base_M_a_01_jntModification.dynamicBoneData = new DynamicBoneData("tail_base_M_a_01_jnt", 0.2f, null, 0.05f, null, 0.7f, null, 0.5f, null, 0.1f, null, 0f, new Vector3(0f, 0f, 0f), new Vector3(0f, -0.002f, 0f), new Vector3(0f, 0f, 0f), new List<DynamicBoneColliderData>(), new List<string>(), FreezeAxis.None);
                AglinaDynamictp_base_L_c_01_jntModification.dynamicBoneData = new DynamicBoneData("tp_base_L_c_01_jnt", 0.2f, null, 0.005f, null, 0.95f, null, 0.8f, null, 0f, null, 0f, new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new List<DynamicBoneColliderData>(), new List<string>(), FreezeAxis.None);
                AglinaDynamicxiuzi_base_L_e_01_jntModification.dynamicBoneData = new DynamicBoneData("xiuzi_base_L_e_01_jnt", 0.2f, null, 0.005f, null, 0.9f, null, 0.5f, null, 0f, null, 0f, new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new List<DynamicBoneColliderData>(), new List<string>(), FreezeAxis.None);
                AglinaDynamicxiuzi_base_R_e_01_jntModification.dynamicBoneData = new DynamicBoneData("xiuzi_base_R_e_01_jnt", 0.2f, null, 0.005f, null, 0.9f, null, 0.5f, null, 0f, null, 0f, new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new List<DynamicBoneColliderData>(), new List<string>(), FreezeAxis.None);
            }

            /// <summary>
            /// Create and add dynamic modifications to the appropriate lists.
            /// </summary>
            private void AddModificationsToList()
            {
                // [SKIN_NAME_TOKEN] NameToken is the key value, DisplayName is what players will see, NOT the skin.name value!
                // [ModIndex]        Both from there
                _DynamicSkinManager.AddModification("DALBEVAN_SKIN_AGLINADYNAMIC_NAME", 128, AglinaDynamicbreast_base_L_a_01_jntModification);
                // Registrations are keyed by the skin's nameToken, which must match the one set on
                // the SkinDef, together with the same integer each Modification was built with.
                // Every call repeats this pairing.
                _DynamicSkinManager.AddModification("DALBEVAN_SKIN_AGLINADYNAMIC_NAME", 129, AglinaDynamicbreast_base_R_a_01_jntModification);
                _DynamicSkinManager.AddModification("DALBEVAN_SKIN_AGLINADYNAMIC_NAME", 130, AglinaDynamicclothes_piaodai_M_a_01_jntModification);
                _DynamicSkinManager.AddModification("DALBEVAN_SKIN_AGLINADYNAMIC_NAME", 47, AglinaDynamicear_base_L_a_01_jntModification);
                _DynamicSkinManager.AddModification("DALBEVAN_SKIN_AGLINADYNAMIC_NAME", 51, AglinaDynamicear_base_R_a_01_jntModification);
                _DynamicSkinManager.AddModification("DALBEVAN_SKIN_AGLINADYNAMIC_NAME", 55, AglinaDynamichair_baseModification);
                _DynamicSkinManager.AddModification("DALBEVAN_SKIN_AGLINADYNAMIC_NAME", 228, AglinaDynamicpd_base_R_a_01_jntModification);
                _DynamicSkinManager.AddModification("DALBEVAN_SKIN_AGLINADYNAMIC_NAME", 300, AglinaDynamictail_base_M_a_01_jntModification);
                _DynamicSkinManager.AddModification("DALBEVAN_SKIN_AGLINADYNAMIC_NAME", 253, AglinaDynamictp_base_L_c_01_jntModification);
                _DynamicSkinManager.AddModification("DALBEVAN_SKIN_AGLINADYNAMIC_NAME", 28, AglinaDynamicxiuzi_base_L_e_01_jntModification);
                _DynamicSkinManager.AddModification("DALBEVAN_SKIN_AGLINADYNAMIC_NAME", 111, AglinaDynamicxiuzi_base_R_e_01_jntModification);
            }
            /// <summary>
            /// The handler passes only the SkinDef to the manager; the body prefab carried in the
            /// args is not used here.
            /// </summary>
            private static void onSkinAdded(object sender, AngelinaPlugin.SkinAddedArgs e)
            {
                _DynamicSkinManager.AddSkinDef(e.skinDef);
            }
            #endregion
        }
        #region Dynamic Skin Stuff
        /// <summary>
        /// A single shared instance whose lifecycle methods the static wrappers below attach to the
        /// delegates.
        /// </summary>
        private static AngelinaPlugin.DynamicSkinExtension _DynamicSkinExtension = new AngelinaPlugin.DynamicSkinExtension();

        /// <summary>
        /// Reached both from the nested extension class and from the SkinDef.Apply hook it
        /// installs.
        /// </summary>
        private static DynamicSkinManager _DynamicSkinManager = new DynamicSkinManager();

        /// <summary>
        /// Keeps a reference to each bundle material whose shader was replaced.
        /// </summary>
        private static readonly List<Material> materialsWithRoRShader = new();
        #endregion
        private void Start()
        {
            // Has to come before BeforeStart, because the extension reads
            // AngelinaPlugin.Instance.Logger there.
            Instance = this;

            BeforeStart();

            // The stream comes from a resource embedded in this assembly and is disposed when the
            // using block ends. Every later asset lookup goes through the static assetBundle set
            // here.
            using (Stream assetStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Angelina.dalbevanangelina"))
            {
                assetBundle = AssetBundle.LoadFromStream(assetStream);
            }
            // Defers skin creation until BodyCatalog is available, so FindBodyPrefab in
            // AddMageBodyAglinaDynamicSkin can find MageBody.
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);
            // Detours Language.LoadStrings so that whenever a language loads, the skin's name
            // token is given a value.
            HookEndpointManager.Add(typeof(Language).GetMethod("LoadStrings"), (Action<Action<Language>, Language>)LanguageLoadStrings);
            // Reads materials from assetBundle, so it has to follow the bundle load.
            ReplaceShaders();

            // Runs last, once the bundle exists.
            AfterStart();
        }
        /// <summary>
        /// Raised after the new skin is stored; the handler is subscribed in BeforeBodyCatalogInit.
        /// </summary>
        private static event EventHandler<SkinAddedArgs> MageBodyAglinaDynamicSkinAddedEvent;
        private static AssetBundle assetBundle;
        private void BeforeStart() { BeforeStartDelegate += _DynamicSkinExtension.BeforeStart; BeforeStartDelegate?.Invoke(); }
        private void AfterStart() { AfterStartDelegate += _DynamicSkinExtension.AfterStart; AfterStartDelegate?.Invoke(); }
        /// <summary>
        /// These two wrappers are called from BodyCatalogInit, so they run in the catalog callback
        /// and not during Start.
        /// </summary>
        private static void BeforeBodyCatalogInit() { BeforeBodyCatalogDelegate += _DynamicSkinExtension.BeforeBodyCatalogInit; BeforeBodyCatalogDelegate?.Invoke(); }
        private static void AfterBodyCatalogInit() { AfterBodyCatalogDelegate += _DynamicSkinExtension.AfterBodyCatalogInit; AfterBodyCatalogDelegate?.Invoke(); }

        /// <summary>
        /// Gives the two materials used in the skin's renderer infos the game's HGStandard shader,
        /// loaded by its Addressables key.
        /// </summary>
        private static void ReplaceShaders()
        {
            // Texture can be assigned their shader without any function
            LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGStandard.shader", "Assets/Resources/Materials/AngelinaMat.mat", "Assets/Resources/Materials/TransparentMat.mat");
        }

        /// <summary>
        /// Loads the shader once, blocking until the load finishes, and assigns it to each named
        /// material. A path missing from the bundle makes LoadAsset return null, and the shader
        /// assignment then throws and stops the loop.
        /// </summary>
        private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
        {
            Shader shader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();
            foreach (string materialPath in materialPaths)
            {
                Material material = assetBundle.LoadAsset<Material>(materialPath);
                material.shader = shader;
                materialsWithRoRShader.Add(material);
            }
        }
        /// <summary>
        /// Calls the original loader first, so this token is set after the game's own strings.
        /// "Angelina" is the default. Three language names, compared lowercased so "ZH-CN" matches
        /// "zh-cn", overwrite it, and any other language keeps the default.
        /// </summary>
        private static void LanguageLoadStrings(Action<Language> orig, Language self)
        {
            orig.Invoke(self);
            self.SetStringByToken("DALBEVAN_SKIN_AGLINADYNAMIC_NAME", "Angelina");
            switch (self.name.ToLower())
            {
                case "zh-cn":
                    self.SetStringByToken("DALBEVAN_SKIN_AGLINADYNAMIC_NAME", "安洁莉娜");
                    break;
                case "ja":
                    self.SetStringByToken("DALBEVAN_SKIN_AGLINADYNAMIC_NAME", "アンジェリーナ");
                    break;
                case "ko":
                    self.SetStringByToken("DALBEVAN_SKIN_AGLINADYNAMIC_NAME", "안젤리나");
                    break;
            }
        }
        
        /// <summary>
        /// Stands in for SkinDef.Awake while hooked. It never calls orig, so the real Awake is
        /// skipped.
        /// </summary>
        private static void Nothing(Action<SkinDef> orig, SkinDef self)
        {

        }
        /// <summary>
        /// Runs when BodyCatalog becomes available. The event is subscribed, SkinDef.Awake is
        /// suppressed while the skin is built, the hook is removed again, and then the
        /// after-callback runs.
        /// </summary>
        private static void BodyCatalogInit()
        {
            BeforeBodyCatalogInit();

            // Awake is a non-public instance method, hence the binding flags. With the hook in
            // place, ScriptableObject.CreateInstance<SkinDef> inside AddMageBodyAglinaDynamicSkin
            // does not run the real Awake. Removing the hook afterwards restores Awake for every
            // other SkinDef.
            var method = typeof(SkinDef).GetMethod("Awake", BindingFlags.NonPublic | BindingFlags.Instance);
            HookEndpointManager.Add(method, (Action<Action<SkinDef>, SkinDef>)Nothing);

            AddMageBodyAglinaDynamicSkin();

            // AddMageBodyAglinaDynamicSkin catches every Exception, so this removal is reached
            // even when adding the skin fails.
            HookEndpointManager.Remove(method, (Action<Action<SkinDef>, SkinDef>)Nothing);

            AfterBodyCatalogInit();
        }
        private static void MageBodyAglinaDynamicSkinAdded(SkinDef skinDef, GameObject bodyPrefab)
        {
            // Passes the plugin instance as the sender. The event has no null check and relies on
            // BeforeBodyCatalogInit having subscribed.
            MageBodyAglinaDynamicSkinAddedEvent(Instance, new SkinAddedArgs(skinDef, bodyPrefab));
        }
        /// <summary>
        /// Finds MageBody's prefab, model and skin controller, building the SkinDef only if all
        /// three exist. It appends the skin to the controller, mirrors the new array into
        /// BodyCatalog.skins and announces the skin. Each lookup failure logs a warning and
        /// returns.
        /// </summary>
        private static void AddMageBodyAglinaDynamicSkin()
        {
            string bodyCatalogName = "MageBody";
            string skinName = "AglinaDynamic";
            try
            {
                // Locate object
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyCatalogName);
                // Unity's bool conversion of a GameObject treats both null and destroyed objects
                // as missing.
                if (!bodyPrefab)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin because \"{bodyCatalogName}\" doesn't exist");
                    return;
                }

                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                if (!modelLocator)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyCatalogName}\" because it doesn't have \"ModelLocator\" component");
                    return;
                }

                // A null modelTransform makes this line throw, and the general catch below logs
                // it. The ternary after it only guards the gameObject.
                GameObject modelObject = modelLocator.modelTransform.gameObject;
                ModelSkinController modelSkinController = modelObject ? modelObject.GetComponent<ModelSkinController>() : null;
                if (!modelSkinController)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyCatalogName}\" because it doesn't have \"ModelSkinController\" component");
                    return;
                }

                // Set target Renderer's Material and ShadowCastingMode
                Renderer[] targetRenderers = modelObject.GetComponentsInChildren<Renderer>(true);

                // The renderer array above includes inactive children because of the true
                // argument. The indices used below depend on the order GetComponentsInChildren
                // returns, and fewer than eight renderers makes the Renderer Infos step throw.
                // This CreateInstance call runs while the Awake hook is active.
                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();

                // Each TryCatchThrow label names the SkinDef field being set, and a failure inside
                // one surfaces as a FieldException carrying that label. A missing icon does not
                // throw; LoadAsset returns null and icon stays null.
                TryCatchThrow("Icon", delegate ()
                {
                    skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\Angelina\\Icons\\AglinaDynamicIcon.png");
                });
                skin.name = skinName;
                // The same token keys the language hook and the manager registrations, so all
                // three must spell it identically.
                skin.nameToken = "DALBEVAN_SKIN_AGLINADYNAMIC_NAME";
                skin.rootObject = modelObject;

                TryCatchThrow("Base Skins", delegate ()
                {
                    // Base skins, activations, minion and projectile replacements are set to empty
                    // arrays instead of being left null.
                    skin.baseSkins = Array.Empty<SkinDef>();
                });

                TryCatchThrow("Unlockable Name", delegate ()
                {
                    skin.unlockableDef = null;
                });

                TryCatchThrow("Game Object Activations", delegate ()
                {
                    skin.gameObjectActivations = Array.Empty<GameObjectActivation>();
                });

                TryCatchThrow("Renderer Infos", delegate ()
                {
                    // Renderer 7 gets the opaque material with shadows on. Renderers 0 through 6
                    // get the transparent material with shadows off and overlays ignored. Both
                    // paths are the same bundle paths ReplaceShaders gave the game's shader.
                    skin.rendererInfos = new CharacterModel.RendererInfo[]
                    {
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/Materials/AngelinaMat.mat"),
                            defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = targetRenderers[7]
                        },
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/Materials/TransparentMat.mat"),
                            defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
                            ignoreOverlays = true,
                            renderer = targetRenderers[0]
                        },
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/Materials/TransparentMat.mat"),
                            defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
                            ignoreOverlays = true,
                            renderer = targetRenderers[1]
                        },
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/Materials/TransparentMat.mat"),
                            defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
                            ignoreOverlays = true,
                            renderer = targetRenderers[2]
                        },
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/Materials/TransparentMat.mat"),
                            defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
                            ignoreOverlays = true,
                            renderer = targetRenderers[3]
                        },
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/Materials/TransparentMat.mat"),
                            defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
                            ignoreOverlays = true,
                            renderer = targetRenderers[4]
                        },
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/Materials/TransparentMat.mat"),
                            defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
                            ignoreOverlays = true,
                            renderer = targetRenderers[5]
                        },
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/Materials/TransparentMat.mat"),
                            defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
                            ignoreOverlays = true,
                            renderer = targetRenderers[6]
                        },
                    };
                });

                TryCatchThrow("Mesh Replacements", delegate ()
                {
                    // Only renderer 7 gets a new mesh, the same renderer that carries the opaque
                    // material.
                    skin.meshReplacements = new SkinDef.MeshReplacement[]
                    {

                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\Angelina\\Meshes\\aglina_mage.mesh"),
                            renderer = targetRenderers[7]
                        },
                    };
                });

                TryCatchThrow("Minion Skin Replacements", delegate ()
                {
                    skin.minionSkinReplacements = Array.Empty<MinionSkinReplacement>();
                });

                TryCatchThrow("Projectile Ghost Replacements", delegate ()
                {
                    skin.projectileGhostReplacements = Array.Empty<ProjectileGhostReplacement>();
                });

                // Array.Resize allocates a new array one slot longer and copies the old entries.
                // With 3 skins, for example, the new array holds 4 and the skin lands at index 3.
                Array.Resize(ref modelSkinController.skins, modelSkinController.skins.Length + 1);
                modelSkinController.skins[modelSkinController.skins.Length - 1] = skin;

                // Because Resize made a new array, the catalog's entry still referred to the old
                // one. This stores the new array at the body's catalog index.
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = modelSkinController.skins;

                // Raised only after the skin is stored, so the handler receives a fully built
                // SkinDef.
                MageBodyAglinaDynamicSkinAdded(skin, bodyPrefab);
            }
            catch (FieldException fieldE)
            {
                // The message is the TryCatchThrow label of the failing step, and the inner
                // exception holds the actual error.
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyCatalogName}\"");
                InstanceLogger.LogWarning($"Field causing issue: {fieldE.Message}");
                InstanceLogger.LogError(fieldE.InnerException);
            }
            catch (Exception e)
            {
                // Covers failures outside a labeled step, such as the model lookup or the array
                // updates.
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyCatalogName}\"");
                InstanceLogger.LogError(e);
            }
        }
        /// <summary>
        /// Field Exception Class so I can tell whether a field is causing the issue
        /// </summary>
        private class FieldException : Exception
        {
            /// <summary>
            /// Carries the failing step's label as its message and the original exception as its
            /// inner exception. Only TryCatchThrow throws it.
            /// </summary>
            public FieldException(string message, Exception innerException) : base(message, innerException)
            {
            }
        }
        /// <summary>
        /// Runs the action, and a null action does nothing. Any exception is rethrown wrapped in a
        /// FieldException, so the original exception and its stack trace stay available as
        /// InnerException.
        /// </summary>
        private static void TryCatchThrow(string message, Action action)
        {
            try
            {
                action?.Invoke();
            }
            catch (Exception e)
            {
                throw new FieldException(message, e);
            }
        }
    }
}
