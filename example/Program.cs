// The start: does the host's part, BepInEx inside the game, neither of which can be had here, and prints what
// came of each step: the plugin's Start, the game's start, its language strings, then a player's skin choices.
using Braixen_Mercenary;
using RoR2;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

public static class Host
{
    // As BepInEx does, creates the plugin on a GameObject; as Unity does, calls its Start.
    public static void StartPlugin()
    {
        var plugin = new GameObject("BepInEx_Manager").AddComponent<Braixen_MercenaryPlugin>();
        typeof(Braixen_MercenaryPlugin).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
    }

    public static GameObject MercModel() => BodyCatalog.FindBodyPrefab("MercBody").GetComponent<ModelLocator>().modelTransform.gameObject;

    private static void Main()
    {
        StartPlugin();
        Console.WriteLine("Plugin started");

        BodyCatalog.Init();
        var model = MercModel();
        var skinController = model.GetComponent<ModelSkinController>();
        Console.WriteLine($"Body catalog available; TwinkiwMat's shader: {skinController.skins.Last().rendererInfos[0].defaultMaterial.shader.name}");

        var language = new Language();
        language.LoadStrings();
        Console.WriteLine("Language strings loaded; MercBody's skins:");
        foreach (var skin in skinController.skins)
        {
            Console.WriteLine($"  {skin.name}: \"{language.GetLocalizedStringByToken(skin.nameToken)}\"");
        }

        foreach (var skinIndex in new[] { 1, 1, 0 })
        {
            skinController.ApplySkin(skinIndex);
            var body = (SkinnedMeshRenderer)model.GetComponentsInChildren<Renderer>(true)[3];
            var material = model.GetComponent<CharacterModel>().baseRendererInfos.First(info => info.renderer == body).defaultMaterial;
            var dynamicBones = model.GetComponentsInChildren<DynamicBone>(true);
            Console.WriteLine($"Applied {skinController.skins[skinIndex].name}: body mesh {body.sharedMesh.name}, material {material.name}, " +
                $"{body.bones.Length} bones, {dynamicBones.Length} accessories");
            foreach (var bone in dynamicBones)
            {
                Console.WriteLine($"  {bone.name} on {bone.transform.parent.name} at bone {Array.IndexOf(body.bones, bone.transform)}: root {bone.m_Root.name}, " +
                    $"damping {bone.m_Damping}, elasticity {bone.m_Elasticity}, stiffness {bone.m_Stiffness}, inert {bone.m_Inert}, radius {bone.m_Radius}");
            }
        }
    }
}
