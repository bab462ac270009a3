// Stand-in for the game's types that the plug-in uses (RoR2, and DynamicBone and DynamicBoneCollider
// in the global namespace). SkinDef.Apply does the game's part of applying a skin to an instance of
// the skin's model; the host fills the body catalogue and makes it available through
// BodyCatalog.SetBodyPrefabs. DynamicBone and DynamicBoneCollider hold their settings only: no
// physics runs.
using System;
using System.Collections.Generic;
using System.Linq;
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

        // The game prepares the skin here; this stand-in has nothing to prepare.
        private void Awake()
        {
        }

        /// <summary>
        /// Applies the skin to any instance of its model: each renderer and object it names under
        /// rootObject is found at the same place under modelObject.
        /// </summary>
        public void Apply(GameObject modelObject)
        {
            foreach (var replacement in meshReplacements)
            {
                InModel(modelObject, replacement.renderer.transform).gameObject.GetComponent<SkinnedMeshRenderer>().sharedMesh = replacement.mesh;
            }
            var infos = rendererInfos.Select(info =>
            {
                info.renderer = InModel(modelObject, info.renderer.transform).gameObject.GetComponent<Renderer>();
                return info;
            }).ToArray();
            foreach (var info in infos)
            {
                info.renderer.sharedMaterial = info.defaultMaterial;
            }
            modelObject.GetComponent<CharacterModel>().baseRendererInfos = infos;
            foreach (var activation in gameObjectActivations)
            {
                InModel(modelObject, activation.gameObject.transform).gameObject.SetActive(activation.shouldActivate);
            }
        }

        private Transform InModel(GameObject modelObject, Transform part)
        {
            if (ReferenceEquals(part, rootObject.transform)) return modelObject.transform;
            var siblingIndex = part.parent.Cast<Transform>().ToList().IndexOf(part);
            return InModel(modelObject, part.parent).Cast<Transform>().ElementAt(siblingIndex);
        }

        public struct GameObjectActivation
        {
            public GameObject gameObject;

            public bool shouldActivate;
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
    }

    public class UnlockableDef : ScriptableObject
    {
    }

    public class CharacterModel : MonoBehaviour
    {
        public RendererInfo[] baseRendererInfos;

        public struct RendererInfo
        {
            public Renderer renderer;

            public Material defaultMaterial;

            public ShadowCastingMode defaultShadowCastingMode;

            public bool ignoreOverlays;
        }
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins;
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public enum BodyIndex
    {
        None = -1
    }

    public static class BodyCatalog
    {
        private static GameObject[] bodyPrefabs = Array.Empty<GameObject>();

        public static SkinDef[][] skins = Array.Empty<SkinDef[]>();

        public static ResourceAvailability availability = new ResourceAvailability();

        /// <summary>
        /// Fills the catalogue with the host's body prefabs and the skins of their models, then
        /// makes it available.
        /// </summary>
        public static void SetBodyPrefabs(GameObject[] newBodyPrefabs)
        {
            bodyPrefabs = newBodyPrefabs;
            skins = newBodyPrefabs
                .Select(body => body.GetComponent<ModelLocator>()?.modelTransform.gameObject.GetComponent<ModelSkinController>()?.skins ?? Array.Empty<SkinDef>())
                .ToArray();
            availability.MakeAvailable();
        }

        public static GameObject FindBodyPrefab(string bodyName) => bodyPrefabs.FirstOrDefault(body => body.name == bodyName);

        public static BodyIndex FindBodyIndex(GameObject bodyObject) => (BodyIndex)Array.IndexOf(bodyPrefabs, bodyObject);
    }

    public class ResourceAvailability
    {
        private bool available;

        private Action onAvailable;

        public void CallWhenAvailable(Action callback)
        {
            if (available) callback();
            else onAvailable += callback;
        }

        public void MakeAvailable()
        {
            if (available) return;
            available = true;
            onAvailable?.Invoke();
            onAvailable = null;
        }
    }

    public class Language
    {
        // The game reads its language files here; this stand-in has none.
        public void LoadStrings()
        {
        }
    }
}

public class DynamicBone : MonoBehaviour
{
    public Transform m_Root;

    public float m_Damping;

    public AnimationCurve m_DampingDistrib;

    public float m_Elasticity;

    public AnimationCurve m_ElasticityDistrib;

    public float m_Stiffness;

    public AnimationCurve m_StiffnessDistrib;

    public float m_Inert;

    public AnimationCurve m_InertDistrib;

    public float m_Radius;

    public AnimationCurve m_RadiusDistrib;

    public float m_EndLength;

    public Vector3 m_EndOffset;

    public Vector3 m_Gravity;

    public Vector3 m_Force;

    public List<DynamicBoneCollider> m_Colliders;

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

public class DynamicBoneCollider : MonoBehaviour
{
    public Direction m_Direction;

    public Vector3 m_Center;

    public Bound m_Bound;

    public float m_Radius;

    public float m_Height;

    public enum Direction
    {
        X,
        Y,
        Z
    }

    public enum Bound
    {
        Outside,
        Inside
    }
}
