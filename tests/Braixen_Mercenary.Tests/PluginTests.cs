/*
 * Starts the plugin once through a shared fixture, in the same way as the example, and then checks
 * the results. It verifies that the bundle material gets the game's shader, that MercBody gains
 * the Twinkie skin, and that the skin's name token resolves. It also checks that wearing the skin
 * adds and later removes accessories and bones, and that failures are logged instead of thrown.
 * Because plugin and catalog state are static, and ConsoleOutput swaps the process-wide
 * Console.Out, parallel test runs are turned off for the whole assembly.
 */
using RoR2;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Braixen_Mercenary.Tests
{
    // The plugin keeps its state in statics and starts once, as in the game: it is started here as the example starts it.
    public class StartedPlugin
    {
        /// <summary>
        /// IClassFixture builds this once for all of PluginTests, so every test shares one started
        /// plugin and one Merc model. The plugin is started before BodyCatalog.Init, the same order
        /// as Host's Main.
        /// </summary>
        public StartedPlugin()
        {
            Host.StartPlugin();
            BodyCatalog.Init();
            Model = Host.MercModel();
            // The model's parent is the MercBody prefab, so this gives that body's entry in the
            // catalog's per-body skin table. BodyCatalogAvailable_AddsTwinkieToMercBody expects it
            // to be the very array held by the model's skin controller.
            CatalogSkins = BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(Model.transform.parent.gameObject)];
        }

        public GameObject Model { get; }
        public SkinDef[] CatalogSkins { get; }
    }

    public class PluginTests : IClassFixture<StartedPlugin>
    {
        private const string Token = "PELROZO_SKIN_TWINKIESKINDEF_NAME";
        private readonly GameObject model;
        private readonly SkinDef[] catalogSkins;
        private readonly ModelSkinController skinController;
        private readonly Renderer[] renderers;

        public PluginTests(StartedPlugin plugin)
        {
            model = plugin.Model;
            catalogSkins = plugin.CatalogSkins;
            skinController = model.GetComponent<ModelSkinController>();
            renderers = model.GetComponentsInChildren<Renderer>(true);
        }

        /// <summary>
        /// Renderers are listed depth first. The fourth one is the body that the Twinkie skin gives
        /// the TwinkieBodyDyn mesh, as the meshReplacements assertion below pairs renderers[3] with
        /// that name.
        /// </summary>
        private SkinnedMeshRenderer Body => (SkinnedMeshRenderer)renderers[3];

        /// <summary>
        /// Queried afresh on each use, because applying a skin adds or removes these components.
        /// </summary>
        private DynamicBone[] Accessories => model.GetComponentsInChildren<DynamicBone>(true);

        /// <summary>
        /// Captures what the stub loggers write to the console. The original writer comes back in
        /// finally even when the action throws, so later tests still write to the real console.
        /// </summary>
        private static string ConsoleOutput(Action action)
        {
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        [Fact]
        public void Start_PutsTheGameShaderOnTheBundleMaterial()
        {
            var material = skinController.skins[1].rendererInfos[0].defaultMaterial;

            Assert.Equal("TwinkiwMat", material.name);
            Assert.Equal("RoR2/Base/Shaders/HGStandard.shader", material.shader.name);
        }

        [Fact]
        public void BodyCatalogAvailable_AddsTwinkieToMercBody()
        {
            var skin = skinController.skins.Last();

            Assert.Equal(new[] { "skinMercDefault", "TwinkieSkinDef" }, skinController.skins.Select(s => s.name));
            Assert.Same(skinController.skins, catalogSkins);
            Assert.Equal(Token, skin.nameToken);
            Assert.Equal("TwinkieSkinDefIcon", skin.icon.name);
            Assert.Same(skinController.skins[0], skin.baseSkins.Single());
            Assert.Equal(new[] { renderers[3], renderers[0], renderers[1] }, skin.rendererInfos.Select(info => info.renderer));
            Assert.Equal(new[] { false, true, true }, skin.rendererInfos.Select(info => info.ignoreOverlays));
            Assert.Equal(new[] { (renderers[3], "TwinkieBodyDyn"), (renderers[4], "SwordMeshDyn") },
                skin.meshReplacements.Select(replacement => (replacement.renderer, replacement.mesh.name)));
            // SkinDef.Awake was held off only while the skin was built: an unset SkinDef fails to bake again.
            Assert.ThrowsAny<Exception>(() => ScriptableObject.CreateInstance<SkinDef>());
        }

        [Fact]
        public void LanguageLoaded_NamesTheSkinTwinkie()
        {
            var language = new Language();
            language.LoadStrings();

            Assert.Equal("Twinkie", language.GetLocalizedStringByToken(Token));
        }

        [Fact]
        public void WearingTwinkie_HangsTheAccessoriesOnTheirBones()
        {
            skinController.ApplySkin(1);
            var tail = Accessories.Single(accessory => accessory.name == "Tail001");

            Assert.Equal("TwinkieBodyDyn", Body.sharedMesh.name);
            Assert.Equal(17, Accessories.Length);
            Assert.Equal(new[] { "chest", "head", "pelvis" }, Accessories.Select(accessory => accessory.transform.parent.name).Distinct().OrderBy(name => name));
            Assert.Equal(("pelvis", "Tail002", 0.4f), (tail.transform.parent.name, tail.m_Root.name, tail.m_Damping));
            // The default body has 84 bones and Twinkie adds 19, which gives 103. Skip(100) then
            // leaves exactly the three tail bones, at indices 100 to 102.
            Assert.Equal(84 + 19, Body.bones.Length);
            Assert.Equal(new[] { "Tail001", "Tail002", "Tail003" }, Body.bones.Skip(100).Select(bone => bone.name));
            // The model is shared, so the default skin is put back for the tests that follow.
            skinController.ApplySkin(0);
        }

        [Fact]
        public void WearingTwinkieTwiceThenDefault_HangsEachPartOnceThenRestoresTheBones()
        {
            // Keeps the default bone array, so its contents can be compared once the default skin
            // is worn again.
            var bones = Body.bones;

            skinController.ApplySkin(1);
            // A second application must not hang the parts again. The counts below stay at 17
            // accessories and 19 extra bones, not 34 and 38.
            skinController.ApplySkin(1);
            Assert.Equal(17, Accessories.Length);
            Assert.Equal(bones.Length + 19, Body.bones.Length);

            skinController.ApplySkin(0);
            Assert.Empty(Accessories);
            Assert.Equal(bones, Body.bones);
            Assert.Equal("MercMesh", Body.sharedMesh.name);
        }

        [Fact]
        public void WearingTwinkieWithoutItsBones_LogsTheFailureAndTheSkinStillApplies()
        {
            // A model with no bones at all, so adding Twinkie's accessories fails. The skin's
            // renderer part should still apply, which leaves three baseRendererInfos.
            var brokenModel = new GameObject("mdlBroken");
            var characterModel = brokenModel.AddComponent<CharacterModel>();

            var output = ConsoleOutput(() => skinController.skins[1].Apply(brokenModel));

            Assert.Contains($"[Warning:Braixen_Mercenary] Failed to add the accessories of \"{Token}\" to \"mdlBroken\"", output);
            Assert.Contains("[Error:Braixen_Mercenary] System.InvalidOperationException", output);
            Assert.Equal(3, characterModel.baseRendererInfos.Length);
        }

        // parts: how much of MercBody there is: none, the body, its ModelLocator and model, a ModelSkinController with no skins.
        [Theory]
        [InlineData(0, "Failed to add \"TwinkieSkinDef\" skin because \"MercBody\" doesn't exist")]
        [InlineData(1, "Failed to add \"TwinkieSkinDef\" skin to \"MercBody\" because it doesn't have \"ModelLocator\" component")]
        [InlineData(2, "Failed to add \"TwinkieSkinDef\" skin to \"MercBody\" because it doesn't have \"ModelSkinController\" component")]
        [InlineData(3, "Field causing issue: Base Skins")]
        public void IncompleteMercBody_LogsWhatIsMissingAndAddsNoSkin(int parts, string warning)
        {
            var body = new GameObject("MercBody");
            var bodyModel = new GameObject("mdlMerc");
            if (parts >= 2)
            {
                body.AddComponent<ModelLocator>().modelTransform = bodyModel.transform;
            }
            if (parts >= 3)
            {
                bodyModel.AddComponent<ModelSkinController>();
            }
            // This replaces the catalog's prefabs. With parts 0 the catalog is empty, so no
            // MercBody can be found.
            BodyCatalog.SetBodyPrefabs(parts == 0 ? Array.Empty<GameObject>() : new[] { body });

            // Calls the plugin's private static handler directly, the same one that would run once
            // the catalog is available.
            var output = ConsoleOutput(() => typeof(Braixen_MercenaryPlugin)
                .GetMethod("BodyCatalogInit", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null));

            Assert.Contains("[Warning:Braixen_Mercenary] " + warning, output);
            // Each body's skin list must stay empty. A failed add leaves no partial skin behind.
            Assert.All(BodyCatalog.skins, skins => Assert.Empty(skins));
        }
    }
}
