// Stands in for the game that loads the plug-in: only the parts of its skins, body catalog,
// models and languages that the plug-in and the example use. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    public class SkinDef : ScriptableObject
    {
        public Sprite icon;
        public string nameToken;
        public GameObject rootObject;
        public SkinDef[] baseSkins;
        public UnlockableDef unlockableDef;
        public GameObjectActivation[] gameObjectActivations;
        public CharacterModel.RendererInfo[] rendererInfos;
        public MeshReplacement[] meshReplacements;
        public MinionSkinReplacement[] minionSkinReplacements;
        public ProjectileGhostReplacement[] projectileGhostReplacements;

        public struct GameObjectActivation { }

        public struct MeshReplacement
        {
            public Renderer renderer;
            public Mesh mesh;
        }

        public struct MinionSkinReplacement { }

        public struct ProjectileGhostReplacement { }

        // The game bakes the skin from its fields when it wakes, so an empty SkinDef throws here.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake() => _ = rendererInfos.Length + meshReplacements.Length;

        // Puts the skin's materials and meshes on the renderers that it names.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Apply(GameObject modelObject)
        {
            foreach (CharacterModel.RendererInfo rendererInfo in rendererInfos)
                rendererInfo.renderer.sharedMaterial = rendererInfo.defaultMaterial;
            foreach (MeshReplacement meshReplacement in meshReplacements)
                ((SkinnedMeshRenderer)meshReplacement.renderer).sharedMesh = meshReplacement.mesh;
        }
    }

    public class UnlockableDef : ScriptableObject { }

    public enum BodyIndex { None = -1 }

    public static class BodyCatalog
    {
        private static GameObject[] bodyPrefabs = Array.Empty<GameObject>();
        public static SkinDef[][] skins = Array.Empty<SkinDef[]>();
        public static readonly ResourceAvailability availability = new();

        // The host fills the catalog, as the game does from its content, before making it available.
        public static void SetBodyPrefabs(GameObject[] newBodyPrefabs)
        {
            bodyPrefabs = newBodyPrefabs;
            skins = bodyPrefabs.Select(bodyPrefab =>
                bodyPrefab.GetComponent<ModelLocator>()?.modelTransform?.GetComponent<ModelSkinController>()?.skins ?? Array.Empty<SkinDef>()).ToArray();
        }

        public static GameObject FindBodyPrefab(string bodyName) => bodyPrefabs.FirstOrDefault(bodyPrefab => bodyPrefab.name == bodyName);

        public static BodyIndex FindBodyIndex(GameObject bodyPrefab) => (BodyIndex)Array.IndexOf(bodyPrefabs, bodyPrefab);
    }

    public class ResourceAvailability
    {
        private bool available;
        private Action onAvailable;

        public void CallWhenAvailable(Action callback)
        {
            if (available)
                callback();
            else
                onAvailable += callback;
        }

        public void MakeAvailable()
        {
            available = true;
            onAvailable?.Invoke();
            onAvailable = null;
        }
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins;
    }

    public class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }
    }

    public class Language
    {
        private readonly Dictionary<string, string> stringsByToken = new();
        public readonly string name;

        public Language(string name) => this.name = name;

        // The game reads the language's string files here; the stand-in has none.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadStrings() { }

        public void SetStringByToken(string token, string localizedString) => stringsByToken[token] = localizedString;

        public string GetLocalizedStringByToken(string token) => stringsByToken.TryGetValue(token, out string localizedString) ? localizedString : token;
    }
}

// These namespaces exist for the plug-in's using lines.
namespace RoR2.CharacterAI { public class BaseAI : MonoBehaviour { } }
namespace RoR2.Content { public static class Items { } }
namespace EntityStates { public class EntityState { } }

// The game's spring bones: the values that they take, not the simulation.
public class DynamicBone : MonoBehaviour
{
    public enum FreezeAxis { None, X, Y, Z }

    public Transform m_Root;
    public float m_Damping, m_Elasticity, m_Stiffness, m_Inert, m_Radius, m_EndLength;
    public AnimationCurve m_DampingDistrib, m_ElasticityDistrib, m_StiffnessDistrib, m_InertDistrib, m_RadiusDistrib;
    public Vector3 m_EndOffset, m_Gravity, m_Force;
    public List<DynamicBoneCollider> m_Colliders = new();
    public List<Transform> m_Exclusions = new();
    public FreezeAxis m_FreezeAxis;
}

public class DynamicBoneCollider : MonoBehaviour
{
    public enum Direction { X, Y, Z }

    public enum Bound { Outside, Inside }

    public Direction m_Direction;
    public Vector3 m_Center;
    public Bound m_Bound;
    public float m_Radius, m_Height;
}
