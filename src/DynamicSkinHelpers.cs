using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;

namespace DynamicSkinBuilder
{
    internal static class DynamicSkinHelpers
    {
        /// <summary>
        /// The skinned renderers named by the model's CharacterModel.baseRendererInfos, in that order.
        /// </summary>
        public static List<SkinnedMeshRenderer> GetBaseSkinRenderers(GameObject model)
        {
            return model.GetComponent<CharacterModel>().baseRendererInfos.Select(info => info.renderer).OfType<SkinnedMeshRenderer>().ToList();
        }

        public static int FindBoneIndex(Transform bone, List<Transform> bones)
        {
            return bones.IndexOf(bone);
        }

        /// <summary>
        /// The root and all its descendants, depth first, root first.
        /// </summary>
        public static Transform[] BoneArrayBuilder(Transform root)
        {
            return root.gameObject.GetComponentsInChildren<Transform>(true);
        }

        /// <summary>
        /// The instance's child that holds the bones: its first child with no Renderer in it, since
        /// the meshes stay under the root.
        /// </summary>
        public static Transform GetArmature(GameObject instance)
        {
            return instance.transform.Cast<Transform>().First(child => child.gameObject.GetComponentsInChildren<Renderer>(true).Length == 0);
        }
    }
}
