/*
 * Adds one extra skin to the Risk of Rain 2 "MercBody" character, building it from an asset bundle
 * embedded in the assembly and giving it physics-driven attachments through a DynamicSkinManager.
 * Start sets the shared Instance and hooks SkinDef.Apply through the extension's BeforeStart. It
 * then loads the bundle, defers skin creation until BodyCatalog is available, and hooks
 * Language.LoadStrings to add the skin's display name. Next it swaps the shader on the bundle's
 * material, and AfterStart builds and registers the attachment Modifications. When the catalog is
 * ready, BodyCatalogInit subscribes the skin-added handler, builds the SkinDef with SkinDef.Awake
 * suppressed, and appends it to the body's skin arrays. It then raises the event so the manager
 * learns of the new SkinDef.
 */
using BepInEx;
using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Reflection;
using MonoMod.RuntimeDetour;
using MonoMod.RuntimeDetour.HookGen;
using RuneFoxMods.DynamicSkins;
using UnityEngine.AddressableAssets;

namespace Braixen_Mercenary
{
    [BepInPlugin("com.PelroZo.Braixen_Mercenary", "Braixen_Mercenary", "1.0.0")]
    public class Braixen_MercenaryPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set once in Start from the embedded resource. The shader swap, every Modification and
        /// the SkinDef builder all read it, and each of those runs only after the bundle has been
        /// loaded.
        /// </summary>
        private static AssetBundle assetBundle;
        /// <summary>
        /// Holds the materials whose shader was replaced. Entries are only ever added, never
        /// removed.
        /// </summary>
        private static readonly List<Material> materialsWithRoRShader = new List<Material>();

        /// <summary>
        /// Assigned at the top of Start. Until then InstanceLogger evaluates to null, so logging
        /// through it before Start would throw.
        /// </summary>
        internal static Braixen_MercenaryPlugin Instance { get; private set; }
        internal static BepInEx.Logging.ManualLogSource InstanceLogger => Instance?.Logger;

        #region DynamicSkins
        /// <summary>
        /// Single static instance whose lifecycle methods are attached to the plugin's four
        /// VoidDelegate fields by BeforeStart, AfterStart, BeforeBodyCatalogInit and
        /// AfterBodyCatalogInit.
        /// </summary>
        private static DynamicSkinExtension _DynamicSkinExtension = new DynamicSkinExtension();
        /// <summary>
        /// Holds the per-skin attachment setup. Its methods are meant to be called in lifecycle
        /// order: BeforeStart, AfterStart, then BeforeBodyCatalogInit and AfterBodyCatalogInit when
        /// the catalog is ready.
        /// </summary>
        public class DynamicSkinExtension
        {
            #region Modifications
       		/// <summary>
       		/// One Modification per attachment prefab. Each stays null until
       		/// InitializeModifications runs inside AfterStart.
       		/// </summary>
       		private Modification TwinkieSkinDefTail001Modification;
    		private Modification TwinkieSkinDefBoobaLModification;
    		private Modification TwinkieSkinDefBoobaRModification;
    		private Modification TwinkieSkinDefEarsL001Modification;
    		private Modification TwinkieSkinDefEarsR001Modification;
    		private Modification TwinkieSkinDefFaceTuftLModification;
    		private Modification TwinkieSkinDefFaceTuftRModification;
    		private Modification TwinkieSkinDefHairBack002Modification;
    		private Modification TwinkieSkinDefHairBackL002Modification;
    		private Modification TwinkieSkinDefHairBackL004Modification;
    		private Modification TwinkieSkinDefHairBackR002Modification;
    		private Modification TwinkieSkinDefHairBackR004Modification;
    		private Modification TwinkieSkinDefHairFrontOneModification;
    		private Modification TwinkieSkinDefHairFrontThreeModification;
    		private Modification TwinkieSkinDefHairFrontTwoModification;
    		private Modification TwinkieSkinDefNeckTuftLModification;
    		private Modification TwinkieSkinDefNeckTuftRModification;
            #endregion Modifications

            #region BeforeStart
            /// <summary>
            /// Has to run before any SkinDef.Apply call that should receive attachments. It reads
            /// Instance.Logger, which is why Start assigns Instance first.
            /// </summary>
            internal void BeforeStart()
            {
                // Hands the plugin's logger to the shared manager so its output goes to this
                // plugin's log source.
                _DynamicSkinManager.InstanceLogger = Instance.Logger;

                // Hook SkinDef.Apply so the dynamic skin manager can attach modifications
                Hook hook = new Hook(
                    typeof(SkinDef).GetMethod(nameof(SkinDef.Apply)),
                    new Action<Action<SkinDef, GameObject>, SkinDef, GameObject>(_DynamicSkinManager.SkinDefApply));
                hook.Apply();
            }
            #endregion BeforeStart

            #region AfterStart
            /// <summary>
            /// The order is required here. InitializeDynamicBones writes into the Modification
            /// fields and would throw NullReferenceException if they were not created yet, and
            /// AddModificationsToList would register nulls. All three depend on assetBundle, which
            /// Start loads before calling AfterStart.
            /// </summary>
            internal void AfterStart()
            {
                InitializeModifications();
                InitializeDynamicBones();
                AddModificationsToList();
            }
            #endregion AfterStart

            #region BeforeBodyCatalogInit
            internal void BeforeBodyCatalogInit()
            {
                // Must be subscribed before AddMercBodyTwinkieSkinDefSkin raises the event. The
                // event is invoked without a null check, so with no subscriber that call throws
                // and the generic catch logs the skin as failed.
                MercBodyTwinkieSkinDefSkinAddedEvent += onSkinAdded;
            }
            #endregion BeforeBodyCatalogInit

            #region AfterBodyCatalogInit
            /// <summary>
            /// Does nothing. AfterBodyCatalogInit still adds and invokes it.
            /// </summary>
            internal void AfterBodyCatalogInit()
            {
            }
            #endregion AfterBodyCatalogInit

            #region InitializeModifications
            /// <summary>
            /// Each Modification gets a prefab name inside the bundle, the bone it attaches under
            /// (pelvis, chest or head), the body name, the skin's name token, an integer, a flag
            /// and the bundle. Each prefab's integer is repeated, paired with the same
            /// Modification, in AddModificationsToList, so edits must keep the two lists in step.
            /// </summary>
            private void InitializeModifications()
            {
               
    			TwinkieSkinDefTail001Modification = new Modification("Tail001.prefab", "pelvis", "MercBody", "PELROZO_SKIN_TWINKIESKINDEF_NAME", 100, true, assetBundle);
    			TwinkieSkinDefBoobaLModification = new Modification("BoobaL.prefab", "chest", "MercBody", "PELROZO_SKIN_TWINKIESKINDEF_NAME", 89, true, assetBundle);
    			TwinkieSkinDefBoobaRModification = new Modification("BoobaR.prefab", "chest", "MercBody", "PELROZO_SKIN_TWINKIESKINDEF_NAME", 90, true, assetBundle);
    			TwinkieSkinDefEarsL001Modification = new Modification("EarsL001.prefab", "head", "MercBody", "PELROZO_SKIN_TWINKIESKINDEF_NAME", 31, true, assetBundle);
    			TwinkieSkinDefEarsR001Modification = new Modification("EarsR001.prefab", "head", "MercBody", "PELROZO_SKIN_TWINKIESKINDEF_NAME", 43, true, assetBundle);
    			TwinkieSkinDefFaceTuftLModification = new Modification("FaceTuftL.prefab", "head", "MercBody", "PELROZO_SKIN_TWINKIESKINDEF_NAME", 50, true, assetBundle);
    			TwinkieSkinDefFaceTuftRModification = new Modification("FaceTuftR.prefab", "head", "MercBody", "PELROZO_SKIN_TWINKIESKINDEF_NAME", 51, true, assetBundle);
    			TwinkieSkinDefHairBack002Modification = new Modification("HairBack002.prefab", "head", "MercBody", "PELROZO_SKIN_TWINKIESKINDEF_NAME", 38, true, assetBundle);
    			TwinkieSkinDefHairBackL002Modification = new Modification("HairBackL002.prefab", "head", "MercBody", "PELROZO_SKIN_TWINKIESKINDEF_NAME", 36, true, assetBundle);
    			TwinkieSkinDefHairBackL004Modification = new Modification("HairBackL004.prefab", "head", "MercBody", "PELROZO_SKIN_TWINKIESKINDEF_NAME", 52, true, assetBundle);
    			TwinkieSkinDefHairBackR002Modification = new Modification("HairBackR002.prefab", "head", "MercBody", "PELROZO_SKIN_TWINKIESKINDEF_NAME", 48, true, assetBundle);
    			TwinkieSkinDefHairBackR004Modification = new Modification("HairBackR004.prefab", "head", "MercBody", "PELROZO_SKIN_TWINKIESKINDEF_NAME", 53, true, assetBundle);
    			TwinkieSkinDefHairFrontOneModification = new Modification("HairFrontOne.prefab", "head", "MercBody", "PELROZO_SKIN_TWINKIESKINDEF_NAME", 40, true, assetBundle);
    			TwinkieSkinDefHairFrontThreeModification = new Modification("HairFrontThree.prefab", "head", "MercBody", "PELROZO_SKIN_TWINKIESKINDEF_NAME", 42, true, assetBundle);
    			TwinkieSkinDefHairFrontTwoModification = new Modification("HairFrontTwo.prefab", "head", "MercBody", "PELROZO_SKIN_TWINKIESKINDEF_NAME", 41, true, assetBundle);
    			TwinkieSkinDefNeckTuftLModification = new Modification("NeckTuftL.prefab", "chest", "MercBody", "PELROZO_SKIN_TWINKIESKINDEF_NAME", 87, true, assetBundle);
    			TwinkieSkinDefNeckTuftRModification = new Modification("NeckTuftR.prefab", "chest", "MercBody", "PELROZO_SKIN_TWINKIESKINDEF_NAME", 88, true, assetBundle);
            }
            #endregion InitializeModifications

            #region InitializeDynamicBones
            private void InitializeDynamicBones()
            {
			    // Every entry passes a bone name, five float-and-null pairs, a zero float, three
			    // zero vectors, empty collider and exclusion lists, and no frozen axis. Only the
			    // bone name and the first four floats vary: tail 0.4/0.1/0.2/0.6, BoobaL/R
			    // 0.2/0.05/0.5/0.6, ears and tufts 0.2/0.05/0.7/0.5, hair 0.2/0.05/0.5/0.5. The
			    // fifth float is 0.05 for all of them.
			    TwinkieSkinDefTail001Modification.dynamicBoneData = new DynamicBoneData(
				    "Tail002", 
				    0.4f, null, 
				    0.1f, null, 
				    0.2f, null, 
				    0.6f, null, 
				    0.05f, null, 
				    0f, 
				    new Vector3(0f, 0f, 0f), 
				    new Vector3(0f, 0f, 0f), 
				    new Vector3(0f, 0f, 0f), 
				    new List<DynamicBoneColliderData>() {}, 
				    new List<string>() {}, 
				    DynamicBone.FreezeAxis.None);
			    TwinkieSkinDefBoobaLModification.dynamicBoneData = new DynamicBoneData(
				    "BoobaL", 
				    0.2f, null, 
				    0.05f, null, 
				    0.5f, null, 
				    0.6f, null, 
				    0.05f, null, 
				    0f, 
				    new Vector3(0f, 0f, 0f), 
				    new Vector3(0f, 0f, 0f), 
				    new Vector3(0f, 0f, 0f), 
				    new List<DynamicBoneColliderData>() {}, 
				    new List<string>() {}, 
				    DynamicBone.FreezeAxis.None);
			    TwinkieSkinDefBoobaRModification.dynamicBoneData = new DynamicBoneData(
				    "BoobaR", 
				    0.2f, null, 
				    0.05f, null, 
				    0.5f, null, 
				    0.6f, null, 
				    0.05f, null, 
				    0f, 
				    new Vector3(0f, 0f, 0f), 
				    new Vector3(0f, 0f, 0f), 
				    new Vector3(0f, 0f, 0f), 
				    new List<DynamicBoneColliderData>() {}, 
				    new List<string>() {}, 
				    DynamicBone.FreezeAxis.None);
			    TwinkieSkinDefEarsL001Modification.dynamicBoneData = new DynamicBoneData(
				    "EarsL001", 
				    0.2f, null, 
				    0.05f, null, 
				    0.7f, null, 
				    0.5f, null, 
				    0.05f, null, 
				    0f, 
				    new Vector3(0f, 0f, 0f), 
				    new Vector3(0f, 0f, 0f), 
				    new Vector3(0f, 0f, 0f), 
				    new List<DynamicBoneColliderData>() {}, 
				    new List<string>() {}, 
				    DynamicBone.FreezeAxis.None);
			    TwinkieSkinDefEarsR001Modification.dynamicBoneData = new DynamicBoneData(
				    "EarsR001", 
				    0.2f, null, 
				    0.05f, null, 
				    0.7f, null, 
				    0.5f, null, 
				    0.05f, null, 
				    0f, 
				    new Vector3(0f, 0f, 0f), 
				    new Vector3(0f, 0f, 0f), 
				    new Vector3(0f, 0f, 0f), 
				    new List<DynamicBoneColliderData>() {}, 
				    new List<string>() {}, 
				    DynamicBone.FreezeAxis.None);
			    TwinkieSkinDefFaceTuftLModification.dynamicBoneData = new DynamicBoneData(
				    "FaceTuftL", 
				    0.2f, null, 
				    0.05f, null, 
				    0.7f, null, 
				    0.5f, null, 
				    0.05f, null, 
				    0f, 
				    new Vector3(0f, 0f, 0f), 
				    new Vector3(0f, 0f, 0f), 
				    new Vector3(0f, 0f, 0f), 
				    new List<DynamicBoneColliderData>() {}, 
				    new List<string>() {}, 
				    DynamicBone.FreezeAxis.None);
			    TwinkieSkinDefFaceTuftRModification.dynamicBoneData = new DynamicBoneData(
				    "FaceTuftR", 
				    0.2f, null, 
				    0.05f, null, 
				    0.7f, null, 
				    0.5f, null, 
				    0.05f, null, 
				    0f, 
				    new Vector3(0f, 0f, 0f), 
				    new Vector3(0f, 0f, 0f), 
				    new Vector3(0f, 0f, 0f), 
				    new List<DynamicBoneColliderData>() {}, 
				    new List<string>() {}, 
				    DynamicBone.FreezeAxis.None);
			    TwinkieSkinDefHairBack002Modification.dynamicBoneData = new DynamicBoneData(
				    "HairBack002", 
				    0.2f, null, 
				    0.05f, null, 
				    0.5f, null, 
				    0.5f, null, 
				    0.05f, null, 
				    0f, 
				    new Vector3(0f, 0f, 0f), 
				    new Vector3(0f, 0f, 0f), 
				    new Vector3(0f, 0f, 0f), 
				    new List<DynamicBoneColliderData>() {}, 
				    new List<string>() {}, 
				    DynamicBone.FreezeAxis.None);
			    TwinkieSkinDefHairBackL002Modification.dynamicBoneData = new DynamicBoneData(
				    "HairBackL002", 
				    0.2f, null, 
				    0.05f, null, 
				    0.5f, null, 
				    0.5f, null, 
				    0.05f, null, 
				    0f, 
				    new Vector3(0f, 0f, 0f), 
				    new Vector3(0f, 0f, 0f), 
				    new Vector3(0f, 0f, 0f), 
				    new List<DynamicBoneColliderData>() {}, 
				    new List<string>() {}, 
				    DynamicBone.FreezeAxis.None);
			    TwinkieSkinDefHairBackL004Modification.dynamicBoneData = new DynamicBoneData(
				    "HairBackL004", 
				    0.2f, null, 
				    0.05f, null, 
				    0.5f, null, 
				    0.5f, null, 
				    0.05f, null, 
				    0f, 
				    new Vector3(0f, 0f, 0f), 
				    new Vector3(0f, 0f, 0f), 
				    new Vector3(0f, 0f, 0f), 
				    new List<DynamicBoneColliderData>() {}, 
				    new List<string>() {}, 
				    DynamicBone.FreezeAxis.None);
			    TwinkieSkinDefHairBackR002Modification.dynamicBoneData = new DynamicBoneData(
				    "HairBackR002", 
				    0.2f, null, 
				    0.05f, null, 
				    0.5f, null, 
				    0.5f, null, 
				    0.05f, null, 
				    0f, 
				    new Vector3(0f, 0f, 0f), 
				    new Vector3(0f, 0f, 0f), 
				    new Vector3(0f, 0f, 0f), 
				    new List<DynamicBoneColliderData>() {}, 
				    new List<string>() {}, 
				    DynamicBone.FreezeAxis.None);
			    TwinkieSkinDefHairBackR004Modification.dynamicBoneData = new DynamicBoneData(
				    "HairBackR004", 
				    0.2f, null, 
				    0.05f, null, 
				    0.5f, null, 
				    0.5f, null, 
				    0.05f, null, 
				    0f, 
				    new Vector3(0f, 0f, 0f), 
				    new Vector3(0f, 0f, 0f), 
				    new Vector3(0f, 0f, 0f), 
				    new List<DynamicBoneColliderData>() {}, 
				    new List<string>() {}, 
				    DynamicBone.FreezeAxis.None);
			    TwinkieSkinDefHairFrontOneModification.dynamicBoneData = new DynamicBoneData(
				    "HairFrontOne", 
				    0.2f, null, 
				    0.05f, null, 
				    0.5f, null, 
				    0.5f, null, 
				    0.05f, null, 
				    0f, 
				    new Vector3(0f, 0f, 0f), 
				    new Vector3(0f, 0f, 0f), 
				    new Vector3(0f, 0f, 0f), 
				    new List<DynamicBoneColliderData>() {}, 
				    new List<string>() {}, 
				    DynamicBone.FreezeAxis.None);
			    TwinkieSkinDefHairFrontThreeModification.dynamicBoneData = new DynamicBoneData(
				    "HairFrontThree", 
				    0.2f, null, 
				    0.05f, null, 
				    0.5f, null, 
				    0.5f, null, 
				    0.05f, null, 
				    0f, 
				    new Vector3(0f, 0f, 0f), 
				    new Vector3(0f, 0f, 0f), 
				    new Vector3(0f, 0f, 0f), 
				    new List<DynamicBoneColliderData>() {}, 
				    new List<string>() {}, 
				    DynamicBone.FreezeAxis.None);
			    TwinkieSkinDefHairFrontTwoModification.dynamicBoneData = new DynamicBoneData(
				    "HairFrontTwo", 
				    0.2f, null, 
				    0.05f, null, 
				    0.5f, null, 
				    0.5f, null, 
				    0.05f, null, 
				    0f, 
				    new Vector3(0f, 0f, 0f), 
				    new Vector3(0f, 0f, 0f), 
				    new Vector3(0f, 0f, 0f), 
				    new List<DynamicBoneColliderData>() {}, 
				    new List<string>() {}, 
				    DynamicBone.FreezeAxis.None);
			    TwinkieSkinDefNeckTuftLModification.dynamicBoneData = new DynamicBoneData(
				    "NeckTuftL", 
				    0.2f, null, 
				    0.05f, null, 
				    0.7f, null, 
				    0.5f, null, 
				    0.05f, null, 
				    0f, 
				    new Vector3(0f, 0f, 0f), 
				    new Vector3(0f, 0f, 0f), 
				    new Vector3(0f, 0f, 0f), 
				    new List<DynamicBoneColliderData>() {}, 
				    new List<string>() {}, 
				    DynamicBone.FreezeAxis.None);
			    TwinkieSkinDefNeckTuftRModification.dynamicBoneData = new DynamicBoneData(
				    "NeckTuftR", 
				    0.2f, null, 
				    0.05f, null, 
				    0.7f, null, 
				    0.5f, null, 
				    0.05f, null, 
				    0f, 
				    new Vector3(0f, 0f, 0f), 
				    new Vector3(0f, 0f, 0f), 
				    new Vector3(0f, 0f, 0f), 
				    new List<DynamicBoneColliderData>() {}, 
				    new List<string>() {}, 
				    DynamicBone.FreezeAxis.None);
            }
            #endregion InitializeDynamicBones

            #region AddModificationsToList
            /// <summary>
            /// Registers each Modification under the skin's name token, which is the same token set
            /// as SkinDef.nameToken and given a display string in LanguageLoadStrings. Each one is
            /// passed with the same integer it was constructed with.
            /// </summary>
            private void AddModificationsToList()
            {
    			_DynamicSkinManager.AddModification("PELROZO_SKIN_TWINKIESKINDEF_NAME", 100, TwinkieSkinDefTail001Modification);
    			_DynamicSkinManager.AddModification("PELROZO_SKIN_TWINKIESKINDEF_NAME", 89, TwinkieSkinDefBoobaLModification);
    			_DynamicSkinManager.AddModification("PELROZO_SKIN_TWINKIESKINDEF_NAME", 90, TwinkieSkinDefBoobaRModification);
    			_DynamicSkinManager.AddModification("PELROZO_SKIN_TWINKIESKINDEF_NAME", 31, TwinkieSkinDefEarsL001Modification);
    			_DynamicSkinManager.AddModification("PELROZO_SKIN_TWINKIESKINDEF_NAME", 43, TwinkieSkinDefEarsR001Modification);
    			_DynamicSkinManager.AddModification("PELROZO_SKIN_TWINKIESKINDEF_NAME", 50, TwinkieSkinDefFaceTuftLModification);
    			_DynamicSkinManager.AddModification("PELROZO_SKIN_TWINKIESKINDEF_NAME", 51, TwinkieSkinDefFaceTuftRModification);
    			_DynamicSkinManager.AddModification("PELROZO_SKIN_TWINKIESKINDEF_NAME", 38, TwinkieSkinDefHairBack002Modification);
    			_DynamicSkinManager.AddModification("PELROZO_SKIN_TWINKIESKINDEF_NAME", 36, TwinkieSkinDefHairBackL002Modification);
    			_DynamicSkinManager.AddModification("PELROZO_SKIN_TWINKIESKINDEF_NAME", 52, TwinkieSkinDefHairBackL004Modification);
    			_DynamicSkinManager.AddModification("PELROZO_SKIN_TWINKIESKINDEF_NAME", 48, TwinkieSkinDefHairBackR002Modification);
    			_DynamicSkinManager.AddModification("PELROZO_SKIN_TWINKIESKINDEF_NAME", 53, TwinkieSkinDefHairBackR004Modification);
    			_DynamicSkinManager.AddModification("PELROZO_SKIN_TWINKIESKINDEF_NAME", 40, TwinkieSkinDefHairFrontOneModification);
    			_DynamicSkinManager.AddModification("PELROZO_SKIN_TWINKIESKINDEF_NAME", 42, TwinkieSkinDefHairFrontThreeModification);
    			_DynamicSkinManager.AddModification("PELROZO_SKIN_TWINKIESKINDEF_NAME", 41, TwinkieSkinDefHairFrontTwoModification);
    			_DynamicSkinManager.AddModification("PELROZO_SKIN_TWINKIESKINDEF_NAME", 87, TwinkieSkinDefNeckTuftLModification);
    			_DynamicSkinManager.AddModification("PELROZO_SKIN_TWINKIESKINDEF_NAME", 88, TwinkieSkinDefNeckTuftRModification);
            }
            #endregion AddModificationsToList

            #region Functions
            #region onSkinAdded
            /// <summary>
            /// Static so it can subscribe to the static event. It forwards only the SkinDef and
            /// ignores the sender and the body prefab.
            /// </summary>
            private static void onSkinAdded(object sender, SkinAddedArgs e)
            {
                _DynamicSkinManager.AddSkinDef(e.skinDef);
            }
            #endregion onSkinAdded
            #endregion Functions
        }

        /// <summary>
        /// Event payload carrying the newly built SkinDef and the body prefab it was added to. Both
        /// values are read-only after construction.
        /// </summary>
        public class SkinAddedArgs : EventArgs
        {
            public SkinDef skinDef { get; }
            public GameObject bodyPrefab { get; }

            public SkinAddedArgs(SkinDef newSkinDef, GameObject newGameObject)
            {
                skinDef = newSkinDef;
                bodyPrefab = newGameObject;
            }
        }

        /// <summary>
        /// Raised only from MercBodyTwinkieSkinDefSkinAdded, with the plugin Instance as sender.
        /// </summary>
        private static event EventHandler<SkinAddedArgs> MercBodyTwinkieSkinDefSkinAddedEvent;
        #endregion DynamicSkins


        #region On/Unhooks and Event Delegates
        /// <summary>
        /// Each of the four delegate fields is extended with += and then invoked. A second call to
        /// the same Before/After method would therefore run the extension's handler twice; the code
        /// shown calls each one once.
        /// </summary>
        public delegate void VoidDelegate();

        private static VoidDelegate BeforeStartDelegate;
        private static VoidDelegate AfterStartDelegate;
        private static VoidDelegate BeforeBodyCatalogDelegate;
        private static VoidDelegate AfterBodyCatalogDelegate;
        #endregion On/Unhooks and Event Delegates

        #region DynamicSkinManager
        /// <summary>
        /// Shared by the extension and the SkinDef.Apply hook. It receives the logger, the
        /// registered Modifications and the added SkinDef.
        /// </summary>
        private static DynamicSkinManager _DynamicSkinManager = new DynamicSkinManager();
        #endregion DynamicSkinManager

        #region Start and initialization
        /// <summary>
        /// Unity calls this once when the plugin starts. The steps depend on order: Instance before
        /// BeforeStart, and the bundle load before ReplaceShaders, AfterStart and the deferred skin
        /// creation.
        /// </summary>
        private void Start()
        {

            Instance = this;
            BeforeStart();

            // Load the asset bundle
            using (var bundleStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Braixen_Mercenary.pelrozobraixen_mercenary"))
            {
                // The resource name has to match the embedded resource's logical name. The stream
                // is closed when the using block ends.
                assetBundle = AssetBundle.LoadFromStream(bundleStream);
            }


            // Skin creation needs BodyCatalog.FindBodyPrefab and BodyCatalog.skins, so it is
            // deferred until the catalog reports it is available.
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);

            // Wraps Language.LoadStrings for the rest of the session. This hook is never removed.
            HookEndpointManager.Add(typeof(Language).GetMethod("LoadStrings"), new Action<Action<Language>, Language>(LanguageLoadStrings));

            ReplaceShaders();
            AfterStart();
        }


        /// <summary>
        /// Each of these four helpers appends the matching extension method to its delegate field
        /// and then invokes the whole chain.
        /// </summary>
        private void BeforeStart()
        {
            BeforeStartDelegate += _DynamicSkinExtension.BeforeStart;
            BeforeStartDelegate?.Invoke();
        }

        private void AfterStart()
        {
            AfterStartDelegate += _DynamicSkinExtension.AfterStart;
            AfterStartDelegate?.Invoke();
        }

        private static void BeforeBodyCatalogInit()
        {
            BeforeBodyCatalogDelegate += _DynamicSkinExtension.BeforeBodyCatalogInit;
            BeforeBodyCatalogDelegate?.Invoke();
        }

        private static void AfterBodyCatalogInit()
        {
            AfterBodyCatalogDelegate += _DynamicSkinExtension.AfterBodyCatalogInit;
            AfterBodyCatalogDelegate?.Invoke();
        }
        #endregion Start and initialization

        #region Shaders
        private static void ReplaceShaders()
        {
            // Replace Stubbed Shader materials
            LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGStandard.shader",
                "Assets/TexMat/TwinkiwMat.mat");
        }

        /// <summary>
        /// WaitForCompletion blocks until the Addressables shader is loaded. If a path is missing,
        /// LoadAsset returns null and setting .shader throws, so every path must exist in the
        /// bundle. The skin's renderer info loads this same material path.
        /// </summary>
        private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
        {
            Shader shader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();
            foreach (var path in materialPaths)
            {
                var mat = assetBundle.LoadAsset<Material>(path);
                mat.shader = shader;
                materialsWithRoRShader.Add(mat);
            }
        }
        #endregion Shaders

        #region Hooks
        /// <summary>
        /// orig runs first so the game's own strings are loaded. The token is then set to
        /// "Twinkie", matching the SkinDef's nameToken and the manager's registration key.
        /// </summary>
        private static void LanguageLoadStrings(Action<Language> orig, Language self)
        {
            orig(self);
            self.SetStringByToken("PELROZO_SKIN_TWINKIESKINDEF_NAME", "Twinkie");
        }

        /// <summary>
        /// Never calls orig, so while this hook is attached SkinDef.Awake does nothing at all.
        /// </summary>
        private static void Nothing(Action<SkinDef> orig, SkinDef self)
        {
        }
        #endregion Hooks

        #region Create SkinDefs

        #region BodyCatalogInit
        /// <summary>
        /// Awake is suppressed only around skin creation, because CreateInstance calls Awake on the
        /// new SkinDef before any of its fields are filled. Remove is given a delegate to the same
        /// static method, which is how the hook added just before is identified.
        /// </summary>
        private static void BodyCatalogInit()
        {
            BeforeBodyCatalogInit();

            MethodInfo awakeMethod = typeof(SkinDef).GetMethod("Awake", BindingFlags.NonPublic | BindingFlags.Instance);
            HookEndpointManager.Add(awakeMethod, new Action<Action<SkinDef>, SkinDef>(Nothing));
            AddMercBodyTwinkieSkinDefSkin();
            HookEndpointManager.Remove(awakeMethod, new Action<Action<SkinDef>, SkinDef>(Nothing));

            AfterBodyCatalogInit();
        }
        #endregion BodyCatalogInit

        #region MercBodyTwinkieSkinDefSkinAdded
        /// <summary>
        /// Invoked with no null check, so it depends on BeforeBodyCatalogInit having subscribed
        /// onSkinAdded first.
        /// </summary>
        private static void MercBodyTwinkieSkinDefSkinAdded(SkinDef skinDef, GameObject bodyPrefab)
        {
            MercBodyTwinkieSkinDefSkinAddedEvent(Instance, new SkinAddedArgs(skinDef, bodyPrefab));
        }
        #endregion MercBodyTwinkieSkinDefSkinAdded


        #region AddMercBodyTwinkieSkinDefSkin
        /// <summary>
        /// Locates the body prefab, its model and its ModelSkinController, and builds a SkinDef
        /// whose parts come from fixed positions in the model's renderer list. It then appends the
        /// skin to both skin arrays and raises the skin-added event. Failures are logged and never
        /// rethrown.
        /// </summary>
        private static void AddMercBodyTwinkieSkinDefSkin()
        {
            var bodyName = "MercBody";
            var skinName = "TwinkieSkinDef";

            try
            {
                var bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                // Unity's bool conversion is false both for null and for destroyed objects, so
                // this and the checks below also cover destroyed components.
                if (!bodyPrefab)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin because \"{bodyName}\" doesn't exist");
                    return;
                }

                var modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                if (!modelLocator)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelLocator\" component");
                    return;
                }

                // A null modelTransform throws here and is reported by the generic catch, not by a
                // warning like the checks around it.
                var modelGameObject = modelLocator.modelTransform.gameObject;

                var skinController = modelGameObject ? modelGameObject.GetComponent<ModelSkinController>() : null;
                if (!skinController)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelSkinController\" component");
                    return;
                }

                // Includes inactive children. The renderers are then picked by index (0, 1, 3 and
                // 4), so they depend on the model hierarchy's order, and fewer than five renderers
                // throws IndexOutOfRangeException, reported under the failing field's label.
                var renderers = modelGameObject.GetComponentsInChildren<Renderer>(true);

                // Awake is a no-op at this point because of the hook added in BodyCatalogInit.
                var skin = ScriptableObject.CreateInstance<SkinDef>();

                // Each TryCatchThrow labels its failure with the field name, so the log names
                // which field broke.
                TryCatchThrow("Icon", () => skin.icon = assetBundle.LoadAsset<Sprite>(@"Assets\SkinMods\Braixen_Mercenary\Icons\TwinkieSkinDefIcon.png"));
                skin.name = skinName;
                skin.nameToken = "PELROZO_SKIN_TWINKIESKINDEF_NAME";
                skin.rootObject = modelGameObject;
                // Uses the controller's first existing skin as the base. An empty skins array
                // fails here and is logged as "Base Skins".
                TryCatchThrow("Base Skins", () => skin.baseSkins = new[] { skinController.skins[0] });
                TryCatchThrow("Unlockable Name", () => skin.unlockableDef = null);
                TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>());
                // Renderer 3 gets the bundle material with shadows on. Renderers 0 and 1 get no
                // material, shadows off and overlays ignored.
                TryCatchThrow("Renderer Infos", () => skin.rendererInfos = new CharacterModel.RendererInfo[]
                {
            new CharacterModel.RendererInfo
            {
                defaultMaterial = assetBundle.LoadAsset<Material>("Assets/TexMat/TwinkiwMat.mat"),
                defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                ignoreOverlays = false,
                renderer = renderers[3]
            },
            new CharacterModel.RendererInfo
            {
                defaultMaterial = null,
                defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
                ignoreOverlays = true,
                renderer = renderers[0]
            },
            new CharacterModel.RendererInfo
            {
                defaultMaterial = null,
                defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
                ignoreOverlays = true,
                renderer = renderers[1]
            },
                });
                // Renderer 3 receives the body mesh and renderer 4 the sword mesh, both loaded
                // from the bundle.
                TryCatchThrow("Mesh Replacements", () => skin.meshReplacements = new[]
                {
            new SkinDef.MeshReplacement
            {
                mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\Braixen_Mercenary\Meshes\TwinkieBodyDyn.mesh"),
                renderer = renderers[3]
            },
            new SkinDef.MeshReplacement
            {
                mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\Braixen_Mercenary\Meshes\SwordMeshDyn.mesh"),
                renderer = renderers[4]
            },
                });
                TryCatchThrow("Minion Skin Replacements", () => skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>());
                TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>());

                // Grows the array by one and puts the new skin in the last slot; for example, four
                // skins become five and the new one sits at index 4. The catalog entry is then
                // pointed at the same array, so BodyCatalog and the controller list the same
                // skins.
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;

                // Raised only after the skin is in both arrays. The handler then passes the
                // SkinDef to the dynamic skin manager.
                MercBodyTwinkieSkinDefSkinAdded(skin, bodyPrefab);
            }
            catch (FieldException e)
            {
                // Here e.Message is the field label from TryCatchThrow and InnerException is the
                // real error.
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogWarning($"Field causing issue: {e.Message}");
                InstanceLogger.LogError(e.InnerException);
            }
            catch (Exception e)
            {
                // Catches failures outside the labelled fields, such as a null modelTransform, an
                // unsubscribed event or a catalog lookup error.
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogError(e);
            }
        }
        #endregion AddMercBodyTwinkieSkinDefSkin
        #endregion Create SkinDefs

        #region Exception stuff
        /// <summary>
        /// Carries the label of the SkinDef field whose assignment threw, with the original
        /// exception kept as InnerException.
        /// </summary>
        class FieldException : Exception
        {
            public FieldException(string message, Exception innerException) : base(message, innerException)
            {
            }
        }

        /// <summary>
        /// A null action does nothing. Any exception the action throws is rethrown as a
        /// FieldException with the given label.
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
        #endregion Exception stuff
    }
}
