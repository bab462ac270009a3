// The example host: it does the mod loader's and the game's part, so that the plug-in starts and
// the skins named on the command line are applied, in order, to HuntressBody's model.
using System;
using System.Linq;
using RoR2;
using TwoB;
using UnityEngine;

public static class Program
{
    public const int BodyRendererIndex = 10;

    public static void Main(string[] args)
    {
        var model = StartHost();
        var skins = BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(BodyCatalog.FindBodyPrefab("HuntressBody"))];
        Console.WriteLine("HuntressBody skins: " + string.Join(", ", skins.Select(skin => skin.name)));
        foreach (var skinName in args)
        {
            var skin = skins.FirstOrDefault(candidate => candidate.name == skinName);
            if (skin == null)
            {
                Console.WriteLine($"No skin named {skinName}: skipped");
                continue;
            }
            skin.Apply(model);
            var body = model.GetComponentsInChildren<SkinnedMeshRenderer>(true)[BodyRendererIndex];
            var stomach = body.bones.First(bone => bone.name == "stomach");
            Console.WriteLine($"{skinName}: mesh {body.sharedMesh.name}, material {body.sharedMaterial.name} with shader {body.sharedMaterial.shader.name}, {body.bones.Length} bones");
            Console.WriteLine("  under stomach: " + string.Join(", ", stomach.Cast<Transform>().Select(piece => piece.name)));
            Console.WriteLine($"  {model.GetComponentsInChildren<DynamicBone>(true).Length} DynamicBones, {model.GetComponentsInChildren<DynamicBoneCollider>(true).Length} colliders");
        }
    }

    /// <summary>
    /// Builds HuntressBody, whose model has an armature and 12 skinned renderers sharing its bones,
    /// loads the plug-in as the mod loader does and makes the body catalogue available. Returns the
    /// body's model.
    /// </summary>
    public static GameObject StartHost()
    {
        var body = new GameObject("HuntressBody");
        var model = new GameObject("mdlHuntress");
        model.transform.SetParent(body.transform, false);
        body.AddComponent<ModelLocator>().modelTransform = model.transform;

        Transform Bone(string boneName, Transform parent)
        {
            var bone = new GameObject(boneName).transform;
            bone.SetParent(parent, false);
            return bone;
        }
        var armature = Bone("ROOT", model.transform);
        var pelvis = Bone("pelvis", Bone("base", armature));
        Bone("stomach", pelvis);
        Bone("thigh.l", pelvis);
        var bones = armature.gameObject.GetComponentsInChildren<Transform>(true);

        var shader = new Shader { name = "Standard" };
        var infos = Enumerable.Range(0, 12).Select(index =>
        {
            var renderer = new GameObject("HuntressMesh" + index).AddComponent<SkinnedMeshRenderer>();
            renderer.transform.SetParent(model.transform, false);
            renderer.bones = bones;
            renderer.sharedMesh = new Mesh { name = "HuntressMesh" + index };
            renderer.sharedMaterial = new Material { name = "matHuntress", shader = shader };
            return new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = renderer.sharedMaterial };
        }).ToArray();
        model.AddComponent<CharacterModel>().baseRendererInfos = infos;

        // The default skin gives back what TwoB's skins change: the meshes and materials of
        // renderers 10 and 1, and renderer 11's object.
        var defaultSkin = ScriptableObject.CreateInstance<SkinDef>();
        defaultSkin.name = "Default";
        defaultSkin.nameToken = "HUNTRESS_SKIN_DEFAULT_NAME";
        defaultSkin.rootObject = model;
        defaultSkin.rendererInfos = new[] { infos[BodyRendererIndex], infos[1] };
        defaultSkin.meshReplacements = defaultSkin.rendererInfos
            .Select(info => new SkinDef.MeshReplacement { renderer = info.renderer, mesh = ((SkinnedMeshRenderer)info.renderer).sharedMesh })
            .ToArray();
        defaultSkin.gameObjectActivations = new[] { new SkinDef.GameObjectActivation { gameObject = infos[11].renderer.gameObject, shouldActivate = true } };
        model.AddComponent<ModelSkinController>().skins = new[] { defaultSkin };

        new GameObject("BepInEx_Manager").AddComponent<TwoBPlugin>();
        BodyCatalog.SetBodyPrefabs(new[] { body });
        return model;
    }
}
