// Stand-in for Risk of Rain 2, the game (RoR2): its skins, body catalog and language, and a Mercenary body
// (MercBody) built in code, with the members that the plugin, DynamicSkins, the example and the tests call.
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

        private CharacterModel.RendererInfo[] runtimeRendererInfos;
        private MeshReplacement[] runtimeMeshReplacements;

        public struct GameObjectActivation
        {
        }

        public struct MeshReplacement
        {
            public Renderer renderer;
            public Mesh mesh;
        }

        public struct MinionSkinReplacement
        {
        }

        public struct ProjectileGhostReplacement
        {
        }

        // As in the game, Awake bakes the skin from its fields, and so fails while they are not set.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake() => Bake();

        private void Bake()
        {
            runtimeRendererInfos = rendererInfos.ToArray();
            runtimeMeshReplacements = meshReplacements.ToArray();
        }

        /// <summary>
        /// This stub's Apply sets only the renderer infos and the mesh replacements and ignores
        /// gameObjectActivations, whereas the game's SkinDef.Apply also switches those objects on
        /// and off.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Apply(GameObject modelObject)
        {
            if (runtimeRendererInfos == null)
            {
                Bake();
            }
            modelObject.GetComponent<CharacterModel>().baseRendererInfos = runtimeRendererInfos;
            foreach (var replacement in runtimeMeshReplacements)
            {
                ((SkinnedMeshRenderer)replacement.renderer).sharedMesh = replacement.mesh;
            }
        }
    }

    public class UnlockableDef : ScriptableObject
    {
    }

    public class CharacterModel : MonoBehaviour
    {
        public RendererInfo[] baseRendererInfos = Array.Empty<RendererInfo>();

        public struct RendererInfo
        {
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
            public Renderer renderer;
        }
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = Array.Empty<SkinDef>();

        public void ApplySkin(int skinIndex) => skins[skinIndex].Apply(gameObject);
    }

    public enum BodyIndex
    {
        None = -1
    }

    public class ResourceAvailability
    {
        private bool available;
        private event Action onAvailable;

        public void CallWhenAvailable(Action callback)
        {
            if (available)
            {
                callback();
                return;
            }
            onAvailable += callback;
        }

        public void MakeAvailable()
        {
            available = true;
            onAvailable?.Invoke();
            onAvailable = null;
        }
    }

    public static class BodyCatalog
    {
        private static GameObject[] bodyPrefabs = Array.Empty<GameObject>();

        public static readonly ResourceAvailability availability = new ResourceAvailability();

        public static SkinDef[][] skins = Array.Empty<SkinDef[]>();

        public static GameObject FindBodyPrefab(string bodyName) => bodyPrefabs.FirstOrDefault(prefab => prefab.name == bodyName);

        public static BodyIndex FindBodyIndex(GameObject bodyPrefab) => (BodyIndex)Array.IndexOf(bodyPrefabs, bodyPrefab);

        public static void SetBodyPrefabs(GameObject[] newBodyPrefabs)
        {
            bodyPrefabs = newBodyPrefabs;
            skins = bodyPrefabs.Select(prefab => prefab.GetComponent<ModelLocator>()?.modelTransform.GetComponent<ModelSkinController>()?.skins
                ?? Array.Empty<SkinDef>()).ToArray();
        }

        // As the game does at start: registers its bodies, here the one MercBody, and makes the catalog available.
        public static void Init()
        {
            SetBodyPrefabs(new[] { NewMercBody() });
            availability.MakeAvailable();
        }

        // A body prefab whose model mdlMerc has 84 bones, pelvis, chest and head among them, shared by the
        // skinned renderers under it, and five renderers, of which [3] is the body and [4] the sword.
        private static GameObject NewMercBody()
        {
            var body = new GameObject("MercBody");
            var model = new GameObject("mdlMerc");
            model.transform.SetParent(body.transform, false);
            body.AddComponent<ModelLocator>().modelTransform = model.transform;
            var armature = new GameObject("MercArmature").transform;
            armature.SetParent(model.transform, false);
            var names = new[] { "ROOT", "base", "pelvis", "stomach", "chest", "neck", "head" };
            var bones = new Transform[84];
            for (int i = 0; i < bones.Length; i++)
            {
                bones[i] = new GameObject(i < names.Length ? names[i] : "bone" + i).transform;
                bones[i].SetParent(i == 0 ? armature : bones[Math.Min(i, names.Length) - 1], false);
            }

            var rendererInfos = new List<CharacterModel.RendererInfo>();
            var meshReplacements = new List<SkinDef.MeshReplacement>();
            foreach (var name in new[] { "PreDashEffect", "EvisEffect", "MercSwordTrail", "MercMesh", "MercSwordMesh" })
            {
                var renderer = new GameObject(name);
                renderer.transform.SetParent(model.transform, false);
                if (!name.EndsWith("Mesh"))
                {
                    rendererInfos.Add(new CharacterModel.RendererInfo { renderer = renderer.AddComponent<Renderer>() });
                    continue;
                }
                var skinned = renderer.AddComponent<SkinnedMeshRenderer>();
                skinned.bones = bones;
                skinned.sharedMesh = AssetBundle.Blank<Mesh>(name);
                rendererInfos.Add(new CharacterModel.RendererInfo
                {
                    defaultMaterial = AssetBundle.Blank<Material>("mat" + name),
                    defaultShadowCastingMode = ShadowCastingMode.On,
                    renderer = skinned
                });
                meshReplacements.Add(new SkinDef.MeshReplacement { renderer = skinned, mesh = skinned.sharedMesh });
            }

            model.AddComponent<CharacterModel>().baseRendererInfos = rendererInfos.ToArray();
            var defaultSkin = new SkinDef
            {
                name = "skinMercDefault",
                nameToken = "SKIN_DEFAULT",
                rootObject = model,
                rendererInfos = rendererInfos.ToArray(),
                meshReplacements = meshReplacements.ToArray()
            };
            model.AddComponent<ModelSkinController>().skins = new[] { UnityEngine.Object.CallAwake(defaultSkin) };
            return body;
        }
    }

    public class Language
    {
        private readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        // The game reads its language files here; the stand-in's hold the default skin's name.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadStrings() => strings["SKIN_DEFAULT"] = "Default";

        public void SetStringByToken(string token, string localizedString) => strings[token] = localizedString;

        public string GetLocalizedStringByToken(string token) => strings.TryGetValue(token, out var text) ? text : token;
    }
}

// The game's dynamic bones: it holds what DynamicSkins sets; the engine's physics is not rebuilt.
public class DynamicBone : MonoBehaviour
{
    public Transform m_Root;
    public float m_Damping, m_Elasticity, m_Stiffness, m_Inert, m_Radius, m_EndLength;
    public AnimationCurve m_DampingDistrib, m_ElasticityDistrib, m_StiffnessDistrib, m_InertDistrib, m_RadiusDistrib;
    public Vector3 m_EndOffset, m_Gravity, m_Force;
    public List<Transform> m_Exclusions;
    public FreezeAxis m_FreezeAxis;

    public enum FreezeAxis
    {
        None,
        X,
        Y,
        Z
    }
}
