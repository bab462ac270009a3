using System.Linq;
using HarmonyLib;
using RoR2;
using TwoB;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

public class TwoBTests
{
    // The plug-in starts once for the whole run, through the example's host.
    private static readonly GameObject Model = Program.StartHost();

    private static SkinDef Skin(string name) => Model.GetComponent<ModelSkinController>().skins.Single(skin => skin.name == name);

    [Fact]
    public void StartHooksTheGameAndGivesTheDressShirtTheGameShader()
    {
        Assert.NotNull(Harmony.GetPatchInfo(typeof(SkinDef).GetMethod("Apply")));
        Assert.NotNull(Harmony.GetPatchInfo(typeof(Language).GetMethod("LoadStrings")));
        var shirt = Skin("TwoB").rendererInfos[0].defaultMaterial;
        Assert.Same(Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion(), shirt.shader);
    }

    [Fact]
    public void BothSkinsAreRegisteredForHuntressBody()
    {
        var skins = Model.GetComponent<ModelSkinController>().skins;
        Assert.Equal(new[] { "Default", "TwoB", "TwoBSkirtless" }, skins.Select(skin => skin.name));
        Assert.Same(skins, BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(BodyCatalog.FindBodyPrefab("HuntressBody"))]);
        var renderers = Model.GetComponentsInChildren<Renderer>(true);
        foreach (var (skin, token, mesh) in new[] { (skins[1], "WELREVAN_SKIN_TWOB_NAME", "twoBeeSkirted"), (skins[2], "WELREVAN_SKIN_TWOBSKIRTLESS_NAME", "twoBee") })
        {
            Assert.Same(skin, TwoBPlugin.SkinDefs[token]);
            Assert.Equal(mesh, skin.meshReplacements[0].mesh.name);
            Assert.Equal(new[] { renderers[10], renderers[1] }, skin.meshReplacements.Select(replacement => replacement.renderer));
            Assert.Equal(new[] { renderers[10], renderers[1] }, skin.rendererInfos.Select(info => info.renderer));
            Assert.All(skin.rendererInfos, info => Assert.Equal("dress shirt", info.defaultMaterial.name));
            var activation = Assert.Single(skin.gameObjectActivations);
            Assert.Same(renderers[11].gameObject, activation.gameObject);
            Assert.False(activation.shouldActivate);
        }
    }
}
