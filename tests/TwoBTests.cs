/*
 * Checks, with xUnit, what the TwoB plug-in does once the example host has started it: it hooks
 * SkinDef.Apply and Language.LoadStrings, adds two skins for HuntressBody, and makes applying TwoB
 * hang seven pieces with DynamicBones under the stomach bone, which Default and TwoBSkirtless take
 * off again. All tests share one model built by a static initializer. The tests that apply skins
 * begin by applying Default, so an earlier test's skin doesn't change their starting bones.
 */
using System;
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

    /// <summary>
    /// Own components come first, then children depth first, and the armature holds no renderer, so
    /// index i is the host's HuntressMesh i.
    /// </summary>
    private static readonly Renderer[] Renderers = Model.GetComponentsInChildren<Renderer>(true);

    /// <summary>
    /// Taken from renderer 10's bones before any skin is applied; later checks look for pieces
    /// under this same transform.
    /// </summary>
    private static readonly Transform Stomach = ((SkinnedMeshRenderer)Renderers[Program.BodyRendererIndex]).bones.Single(bone => bone.name == "stomach");

    private static SkinDef Skin(string name) => Model.GetComponent<ModelSkinController>().skins.Single(skin => skin.name == name);

    /// <summary>
    /// Read again on each call because applying a skin can give these two renderers new bone
    /// arrays.
    /// </summary>
    private static Transform[][] BaseBones() => new[] { Renderers[Program.BodyRendererIndex], Renderers[1] }.Select(renderer => ((SkinnedMeshRenderer)renderer).bones).ToArray();

    [Fact]
    public void StartHooksTheGameAndGivesTheDressShirtTheGameShader()
    {
        Assert.NotNull(Harmony.GetPatchInfo(typeof(SkinDef).GetMethod("Apply")));
        Assert.NotNull(Harmony.GetPatchInfo(typeof(Language).GetMethod("LoadStrings")));
        var shirt = Skin("TwoB").rendererInfos[0].defaultMaterial;
        // Addressables keeps one object per key, so Same shows the shirt material uses the game's
        // own shader asset.
        Assert.Same(Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion(), shirt.shader);
    }

    [Fact]
    public void BothSkinsAreRegisteredForHuntressBody()
    {
        var skins = Model.GetComponent<ModelSkinController>().skins;
        // Default comes from the host; the plug-in's two skins must follow it in this order.
        Assert.Equal(new[] { "Default", "TwoB", "TwoBSkirtless" }, skins.Select(skin => skin.name));
        // Same, not Equal: the catalogue entry must be the controller's array itself.
        Assert.Same(skins, BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(BodyCatalog.FindBodyPrefab("HuntressBody"))]);
        foreach (var (skin, token, mesh) in new[] { (skins[1], "WELREVAN_SKIN_TWOB_NAME", "twoBeeSkirted"), (skins[2], "WELREVAN_SKIN_TWOBSKIRTLESS_NAME", "twoBee") })
        {
            Assert.Same(skin, TwoBPlugin.SkinDefs[token]);
            Assert.Equal(mesh, skin.meshReplacements[0].mesh.name);
            Assert.Equal(new[] { Renderers[Program.BodyRendererIndex], Renderers[1] }, skin.meshReplacements.Select(replacement => replacement.renderer));
            Assert.Equal(new[] { Renderers[Program.BodyRendererIndex], Renderers[1] }, skin.rendererInfos.Select(info => info.renderer));
            Assert.All(skin.rendererInfos, info => Assert.Equal("dress shirt", info.defaultMaterial.name));
            var activation = Assert.Single(skin.gameObjectActivations);
            Assert.Same(Renderers[11].gameObject, activation.gameObject);
            Assert.False(activation.shouldActivate);
        }
    }

    [Fact]
    public void WearingTwoBHangsTheSevenPiecesOnStomachOnce()
    {
        Skin("Default").Apply(Model);
        var original = BaseBones()[0];
        // The host's bones are ROOT, base, pelvis, stomach, thigh.l, so at is 3 and the seven
        // pieces are expected between pelvis and stomach, 12 bones in all.
        var at = Array.IndexOf(original, Stomach);
        var names = new[] { "skirtfrontmaster", "skirtfrontmaster2", "skirtLMaster", "skirtLMaster2", "skirtbackMaster", "skirtbackMaster2", "skirtbackRMaster" };
        var stiffness = new[] { 0.077f, 0.077f, 0.077f, 0.109f, 0.132f, 0.136f, 0.077f };
        // A second apply must not add a second set of pieces or colliders.
        for (var apply = 0; apply < 2; apply++)
        {
            Skin("TwoB").Apply(Model);
            var pieces = Stomach.Cast<Transform>().ToArray();
            Assert.Equal(names, pieces.Select(piece => piece.name));
            Assert.All(BaseBones(), bones => Assert.Equal(original.Take(at).Concat(pieces).Concat(original.Skip(at)), bones));
            for (var index = 0; index < pieces.Length; index++)
            {
                var dynamicBone = pieces[index].gameObject.GetComponent<DynamicBone>();
                Assert.Same(pieces[index], dynamicBone.m_Root);
                Assert.Equal(stiffness[index], dynamicBone.m_Stiffness);
                // The first three pieces collide only with the pelvis collider, the other four
                // only with the stomach collider.
                Assert.Equal(index < 3 ? "pelvis" : "stomach", Assert.Single(dynamicBone.m_Colliders).name);
            }
            Assert.Equal(7, Model.GetComponentsInChildren<DynamicBoneCollider>(true).Length);
        }
    }

    [Fact]
    public void SkinsWithoutPiecesTakeThemOff()
    {
        Skin("Default").Apply(Model);
        var original = BaseBones();
        // The copy is taken in the Default state and stands for a second instance of the same
        // model.
        var display = UnityEngine.Object.Instantiate(Model, null, false);
        // Both skins without pieces are checked, each right after TwoB.
        foreach (var skinWithoutPieces in new[] { "TwoBSkirtless", "Default" })
        {
            Skin("TwoB").Apply(Model);
            Skin(skinWithoutPieces).Apply(Model);
            Assert.Equal(original, BaseBones());
            Assert.Empty(Stomach);
            Assert.Empty(Model.GetComponentsInChildren<DynamicBone>(true));
            Assert.Empty(Model.GetComponentsInChildren<DynamicBoneCollider>(true));
        }
        // Pieces that were taken off must come back when TwoB is applied again.
        Skin("TwoBSkirtless").Apply(Model);
        Skin("TwoB").Apply(Model);
        Assert.Equal(7, Stomach.Cast<Transform>().Count());

        // A second instance of the model, such as the lobby's display, keeps its own pieces while
        // the first takes them off.
        var displayStomach = display.GetComponentsInChildren<Transform>(true).Single(bone => bone.name == "stomach");
        Skin("TwoB").Apply(display);
        Skin("Default").Apply(Model);
        Assert.Equal(original, BaseBones());
        Assert.Empty(Stomach);
        Assert.Equal(7, displayStomach.Cast<Transform>().Count());
        Skin("Default").Apply(display);
        Assert.Empty(displayStomach);
        // The display's body renderer goes back to the five bones it had before TwoB.
        Assert.Equal(original[0].Length, display.GetComponentsInChildren<SkinnedMeshRenderer>(true)[Program.BodyRendererIndex].bones.Length);
    }
}
