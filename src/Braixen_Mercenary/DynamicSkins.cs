/*
 * Attaches accessory prefabs to a character model when certain skins are applied, and takes them
 * off again when the model gets another skin. Each Modification names an asset loaded from an
 * AssetBundle, the transform to parent it under, and optionally a range of bones to splice into
 * the model's skinned renderers and DynamicBone settings to attach. DynamicSkinManager keeps
 * modifications per skin name token and a set of registered SkinDefs. SkinDefApply wraps the
 * game's SkinDef.Apply as a hook: it runs the original, then removes the parts of a different skin
 * and adds those of a registered one. wornParts records, per model, which skin's parts are on it
 * and the bone ranges they added, so they can be undone.
 */
using BepInEx.Logging;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RuneFoxMods.DynamicSkins
{
    #region Modification
    /// <summary>
    /// One accessory for one skin: the prefab to instantiate, where to put it, and what it adds to
    /// the model.
    /// </summary>
    public class Modification
    {
        /// <summary>
        /// Matched by name against every transform under the model, inactive ones included; the
        /// first match becomes the parent.
        /// </summary>
        public readonly string parentName;
        /// <summary>
        /// Position in each base renderer's bone list where this part's bones go, counted in the
        /// list as it stands after the parts ordered before it were inserted.
        /// </summary>
        public readonly int boneIndex;
        public readonly bool affectsBaseModel;
        public readonly GameObject prefab;
        /// <summary>
        /// Not readonly and not set by the constructor; while it is null, AddParts attaches no
        /// DynamicBone.
        /// </summary>
        public DynamicBoneData dynamicBoneData;

        public Modification(string prefabPath, string parentName, string bodyName, string skinNameToken, int boneIndex, bool affectsBaseModel, AssetBundle assetBundle)
        {
            this.parentName = parentName;
            this.boneIndex = boneIndex;
            this.affectsBaseModel = affectsBaseModel;
            prefab = assetBundle.LoadAsset<GameObject>(prefabPath);
            // A failed load leaves prefab null and only logs a warning; the object is still built
            // and can still be added.
            if (!prefab)
            {
                Debug.LogWarning($"Failed to load \"{prefabPath}\" for \"{skinNameToken}\": the asset bundle doesn't have it");
            }
        }
    }
    #endregion Modification

    #region DynamicBoneData
    /// <summary>
    /// DynamicBone settings kept as data, with the root and exclusions as transform names that
    /// AddDynamicBone resolves inside each new instance.
    /// </summary>
    public class DynamicBoneData
    {
        public readonly string m_Root;
        public readonly float m_Damping;
        public readonly AnimationCurve m_DampingDistrib;
        public readonly float m_Elasticity;
        public readonly AnimationCurve m_ElasticityDistrib;
        public readonly float m_Stiffness;
        public readonly AnimationCurve m_StiffnessDistrib;
        public readonly float m_Inert;
        public readonly AnimationCurve m_InertDistrib;
        public readonly float m_Radius;
        public readonly AnimationCurve m_RadiusDistrib;
        public readonly float m_EndLength;
        public readonly Vector3 m_EndOffset;
        public readonly Vector3 m_Gravity;
        public readonly Vector3 m_Force;
        /// <summary>
        /// Names, not transforms: AddDynamicBone matches them only among the root's descendants,
        /// and a name found nowhere there is dropped.
        /// </summary>
        public readonly List<string> m_Exclusions;
        public readonly DynamicBone.FreezeAxis m_FreezeAxis;

        public DynamicBoneData(string root, float damping, AnimationCurve dampingDistrib, float elasticity, AnimationCurve elasticityDistrib,
            float stiffness, AnimationCurve stiffnessDistrib, float inert, AnimationCurve inertDistrib, float radius, AnimationCurve radiusDistrib,
            float endLength, Vector3 endOffset, Vector3 gravity, Vector3 force, List<DynamicBoneColliderData> colliders, List<string> exclusions,
            DynamicBone.FreezeAxis freezeAxis)
        {
            m_Root = root;
            m_Damping = damping;
            m_DampingDistrib = dampingDistrib;
            m_Elasticity = elasticity;
            m_ElasticityDistrib = elasticityDistrib;
            m_Stiffness = stiffness;
            m_StiffnessDistrib = stiffnessDistrib;
            m_Inert = inert;
            m_InertDistrib = inertDistrib;
            m_Radius = radius;
            m_RadiusDistrib = radiusDistrib;
            m_EndLength = endLength;
            m_EndOffset = endOffset;
            m_Gravity = gravity;
            m_Force = force;
            m_Exclusions = exclusions;
            m_FreezeAxis = freezeAxis;
        }
    }

    // The plugin only makes empty lists of colliders: none are attached.
    public class DynamicBoneColliderData
    {
    }
    #endregion DynamicBoneData

    #region DynamicSkinManager
    public class DynamicSkinManager
    {
        /// <summary>
        /// Must be set before SkinDefApply meets a failure, since its catch block logs through it.
        /// </summary>
        public ManualLogSource InstanceLogger;

        /// <summary>
        /// Keyed by skin name token; each list is kept in ascending boneIndex order by
        /// AddModification.
        /// </summary>
        private readonly Dictionary<string, List<Modification>> modifications = new Dictionary<string, List<Modification>>();
        /// <summary>
        /// Only skins in this set get parts; AddParts then needs a modifications entry for the
        /// skin's nameToken, or the lookup throws and SkinDefApply's catch logs it.
        /// </summary>
        private readonly HashSet<SkinDef> skinDefs = new HashSet<SkinDef>();
        /// <summary>
        /// Keys are model objects; the parts list is in insertion order, which RemoveParts walks
        /// backwards.
        /// </summary>
        private readonly Dictionary<GameObject, (SkinDef skinDef, List<Part> parts)> wornParts = new Dictionary<GameObject, (SkinDef, List<Part>)>();

        /// <summary>
        /// One instantiated accessory and the bone range it inserted; boneCount stays 0 when the
        /// part leaves the base model's bones alone.
        /// </summary>
        private class Part
        {
            public GameObject instance;
            public int boneIndex;
            public int boneCount;
        }

        #region AddModification
        public void AddModification(string skinNameToken, int boneIndex, Modification modification)
        {
            if (!modifications.TryGetValue(skinNameToken, out var list))
            {
                modifications[skinNameToken] = list = new List<Modification>();
            }
            // FindLastIndex finds the last entry whose boneIndex is at most the new one, so equal
            // indexes keep their insertion order. Example with indexes [10, 20, 30]: adding 20
            // gives index 1, insert at 2, giving [10, 20, 20new, 30]; an empty list gives -1,
            // insert at 0. The position comes from the boneIndex argument, not from
            // modification.boneIndex.
            list.Insert(list.FindLastIndex(m => m.boneIndex <= boneIndex) + 1, modification);
        }
        #endregion AddModification

        #region AddSkinDef
        public void AddSkinDef(SkinDef skinDef)
        {
            skinDefs.Add(skinDef);
        }
        #endregion AddSkinDef

        #region SkinDefApply
        /// <summary>
        /// Called in place of SkinDef.Apply: orig is the game's own method, self the skin and
        /// modelObject the model it is applied to.
        /// </summary>
        public void SkinDefApply(Action<SkinDef, GameObject> orig, SkinDef self, GameObject modelObject)
        {
            // Runs outside the try, so the skin itself is always applied first and an exception
            // from it still propagates.
            orig(self, modelObject);

            try
            {
                // Unity's bool test is false for destroyed objects; ToList takes the keys first,
                // as removing them while enumerating the dictionary would throw.
                foreach (var destroyedModel in wornParts.Keys.Where(model => !model).ToList())
                {
                    wornParts.Remove(destroyedModel);
                }

                // Applying the same skin again removes nothing, and the check below then finds the
                // model still present and adds nothing. Example with skins 1, 1, 0 where only 1 is
                // registered: the first call adds parts, the second leaves them, the third removes
                // them and adds none.
                if (wornParts.TryGetValue(modelObject, out var worn) && worn.skinDef != self)
                {
                    RemoveParts(modelObject, worn.parts);
                }
                // RemoveParts has just taken the model's entry out, so a skin change reaches
                // AddParts.
                if (skinDefs.Contains(self) && !wornParts.ContainsKey(modelObject))
                {
                    AddParts(modelObject, self);
                }
            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning($"Failed to add the accessories of \"{self.nameToken}\" to \"{modelObject.name}\"");
                InstanceLogger.LogError(e);
            }
        }
        #endregion SkinDefApply

        #region Functions
        private void AddParts(GameObject modelObject, SkinDef skinDef)
        {
            var parts = new List<Part>();
            // Registered before anything is instantiated, so if a later modification throws, the
            // parts made so far are still recorded and come off at the next skin change.
            wornParts[modelObject] = (skinDef, parts);
            // Taken once before the loop, so an instance created earlier in the loop is never
            // found as a later part's parent.
            var transforms = modelObject.GetComponentsInChildren<Transform>(true);

            foreach (var modification in modifications[skinDef.nameToken])
            {
                // First throws when no transform has the name, which ends this call in
                // SkinDefApply's catch.
                var parent = transforms.First(t => t.name == modification.parentName);
                var part = new Part { instance = UnityEngine.Object.Instantiate(modification.prefab, parent, false), boneIndex = modification.boneIndex };
                part.instance.name = part.instance.name.Replace("(Clone)", "");
                parts.Add(part);

                if (modification.affectsBaseModel)
                {
                    // The instance's root and all its descendants in hierarchy order, minus names
                    // ending in "_end". Example: Tail with children Tail1, Tail2, Tail2_end gives
                    // the three bones Tail, Tail1 and Tail2.
                    var bones = part.instance.GetComponentsInChildren<Transform>(true).Where(t => !t.name.EndsWith("_end")).ToArray();
                    EditBoneLists(modelObject, boneList => boneList.InsertRange(part.boneIndex, bones));
                    // Kept so RemoveParts takes out exactly this many bones at the same index.
                    part.boneCount = bones.Length;
                }

                if (modification.dynamicBoneData != null)
                {
                    AddDynamicBone(part.instance, modification.dynamicBoneData);
                }
            }
        }

        // Bone ranges come out in the reverse order that they went in, so the bone lists are as they were.
        private void RemoveParts(GameObject modelObject, List<Part> parts)
        {
            wornParts.Remove(modelObject);
            // Each boneIndex held for the list after the earlier parts went in. Example on 84
            // bones: A adds 3 at 84 and B then adds 2 at 87. Removing B at 87, then A at 84,
            // restores 84; the other order would cut at 87 after A's removal had already shifted
            // the bones.
            for (int i = parts.Count - 1; i >= 0; i--)
            {
                var part = parts[i];
                EditBoneLists(modelObject, boneList => boneList.RemoveRange(part.boneIndex, part.boneCount));
                UnityEngine.Object.Destroy(part.instance);
            }
        }

        // The bone list of every SkinnedMeshRenderer directly under the model.
        private static void EditBoneLists(GameObject modelObject, Action<List<Transform>> edit)
        {
            // Only renderers whose parent is the model root; skinned renderers deeper down, such
            // as those inside attached parts, keep their bones.
            foreach (var renderer in modelObject.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(r => r.transform.parent == modelObject.transform))
            {
                var boneList = renderer.bones.ToList();
                edit(boneList);
                // The list is a copy, so the edit reaches the renderer only through this
                // assignment of a new array.
                renderer.bones = boneList.ToArray();
            }
        }

        private static void AddDynamicBone(GameObject part, DynamicBoneData data)
        {
            var dynamicBone = part.AddComponent<DynamicBone>();
            // Searched from the part itself downward, the part included; First throws if no
            // transform has the root's name.
            dynamicBone.m_Root = part.GetComponentsInChildren<Transform>(true).First(t => t.name == data.m_Root);
            dynamicBone.m_Damping = data.m_Damping;
            dynamicBone.m_DampingDistrib = data.m_DampingDistrib;
            dynamicBone.m_Elasticity = data.m_Elasticity;
            dynamicBone.m_ElasticityDistrib = data.m_ElasticityDistrib;
            dynamicBone.m_Stiffness = data.m_Stiffness;
            dynamicBone.m_StiffnessDistrib = data.m_StiffnessDistrib;
            dynamicBone.m_Inert = data.m_Inert;
            dynamicBone.m_InertDistrib = data.m_InertDistrib;
            dynamicBone.m_Radius = data.m_Radius;
            dynamicBone.m_RadiusDistrib = data.m_RadiusDistrib;
            dynamicBone.m_EndLength = data.m_EndLength;
            dynamicBone.m_EndOffset = data.m_EndOffset;
            dynamicBone.m_Gravity = data.m_Gravity;
            dynamicBone.m_Force = data.m_Force;
            dynamicBone.m_Exclusions = dynamicBone.m_Root.gameObject.GetComponentsInChildren<Transform>(true)
                .Where(t => data.m_Exclusions.Contains(t.name)).ToList();
            dynamicBone.m_FreezeAxis = data.m_FreezeAxis;
        }
        #endregion Functions
    }
    #endregion DynamicSkinManager
}
