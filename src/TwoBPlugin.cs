/*
 * Adds two Huntress skins to RoR2 through BepInEx, and gives models wearing one of them
 * physics-driven skirt pieces. At startup the plugin loads an embedded asset bundle, hooks
 * SkinDef.Apply, builds seven Modification templates, and waits for the body catalog, where it
 * creates both SkinDefs and appends them to the Huntress ModelSkinController. Each SkinDef.Apply
 * then passes through SkinDefApply. For the skin token the templates name, it instantiates copies
 * of their prefabs under the model's "stomach" bone, splices their bones into the base renderers,
 * adds DynamicBone physics and records everything in ModifiedObjects, keyed by model. Applying any
 * other skin to a recorded model undoes those changes in reverse order and drops the model from
 * the record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using MonoMod.RuntimeDetour;
using MonoMod.RuntimeDetour.HookGen;
using UnityEngine;
using UnityEngine.AddressableAssets;
using RoR2;
using System.IO;
using DynamicSkinBuilder;
using RuneFoxMods;
using System.Collections;

namespace TwoB
{
    /// <summary>
    /// BepInEx discovers and loads this class through the attribute, which carries the plugin id,
    /// display name and version.
    /// </summary>
    [BepInPlugin("com.Welrevan.TwoB", "twoB", "1.0.0")]
    public class TwoBPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Skins built by this plugin, keyed by nameToken and filled by the two *Added methods.
        /// SkinDefApply only considers attaching accessories when the applied skin's token is
        /// present here.
        /// </summary>
        public static Dictionary<string, SkinDef> SkinDefs = new Dictionary<string, SkinDef> { };

        /// <summary>
        /// Templates in application order. They are never attached directly: ApplySkinModifications
        /// attaches a Copy of each, so per-model instance data never lands on a template.
        /// </summary>
        private static List<Modification> ModificationList = new List<Modification>();

        /// <summary>
        /// The seven skirt templates built in AfterStart; these fields exist only to configure each
        /// template before it is added to ModificationList.
        /// </summary>
        private Modification TwoBskirtfrontmasterModification;

        private Modification TwoBskirtfrontmaster2Modification;

        private Modification TwoBskirtLMasterModification;

        private Modification TwoBskirtLMaster2Modification;

        private Modification TwoBskirtbackMasterModification;

        private Modification TwoBskirtbackMaster2Modification;

        private Modification TwoBskirtbackRMasterModification;

        /// <summary>
        /// Describes one prefab to attach to a model, plus, once copied and applied, the objects
        /// and bone range created for that particular model.
        /// </summary>
        class Modification
        {
            /// <summary>
            /// Asset name looked up in the plugin's asset bundle.
            /// </summary>
            public string prefabpath;

            public string bodyname;

            /// <summary>
            /// Name of the model transform the prefab or its armature is parented to, searched
            /// anywhere in the model's hierarchy.
            /// </summary>
            public string parentname;

            public GameObject prefab;

            /// <summary>
            /// When true, the instance's bones are inserted into the base skin renderers' bone
            /// arrays and tracked for reverse-order removal. When false, only the prefab's armature
            /// is moved under the parent bone.
            /// </summary>
            public bool affectsbasemodel;

            public DynamicBoneData dynamicBoneData;

            /// <summary>
            /// SkinDef.nameToken that triggers this template; SkinDefApply and
            /// ApplySkinModifications compare against it exactly.
            /// </summary>
            public string parentSkinToken;

            /// <summary>
            /// Position in the base renderers' bone list where this copy's bones were inserted;
            /// clearModification removes boneCount entries starting here.
            /// </summary>
            public int boneIndex;

            public int boneCount;

            /// <summary>
            /// Root object instantiated from the prefab for this model; null on templates.
            /// </summary>
            public GameObject instance;

            /// <summary>
            /// The transform tree that DynamicBone roots are searched in. For base-model copies it
            /// is the instance itself; otherwise it is the armature taken out of the instance and
            /// reparented.
            /// </summary>
            public GameObject inst_armature;

            public DynamicBone inst_dynamicBone;

            /// <summary>
            /// Collider components this copy added to model bones. They sit on the model's own
            /// bones rather than under the instance, so they must be destroyed separately.
            /// </summary>
            public List<DynamicBoneCollider> inst_DB_colliders = new List<DynamicBoneCollider>();

            /// <summary>
            /// Loads the prefab right away, so the asset bundle must already be loaded. A missing
            /// asset leaves prefab null and only logs a warning.
            /// </summary>
            public Modification(string PrefabPath, string ParentName, string BodyName, string ParentSkinToken, bool AffectsBaseModel, AssetBundle assetBundle)
            {
                bodyname = BodyName;
                prefabpath = PrefabPath;
                parentname = ParentName;
                parentSkinToken = ParentSkinToken;
                affectsbasemodel = AffectsBaseModel;
                prefab = assetBundle.LoadAsset<GameObject>(prefabpath);
                if (prefab == null)
                {
                    Debug.LogWarning("Asset at " + PrefabPath + " was not loaded");
                }
            }

            /// <summary>
            /// Shallow copy: dynamicBoneData and prefab stay shared with the template, while
            /// ApplyModification overwrites the per-model fields on the copy.
            /// </summary>
            public Modification Copy() => (Modification)MemberwiseClone();
        }

        /// <summary>
        /// Every model that currently carries accessories, mapped to what was attached. Models
        /// later destroyed by Unity are purged at the start of each SkinDefApply.
        /// </summary>
        private static Dictionary<GameObject, AppliedModifications> ModifiedObjects = new Dictionary<GameObject, AppliedModifications>();

        /// <summary>
        /// Per-model record. Every applied copy is in OtherModifications, and base-model copies are
        /// also on the stack so their bone ranges can be undone last-in, first-out.
        /// </summary>
        class AppliedModifications
        {
            public Stack<Modification> BaseModelModifications = new Stack<Modification>();

            public List<Modification> OtherModifications = new List<Modification>();

            public AppliedModifications()
            {
            }
        }

        /// <summary>
        /// Settings copied onto a DynamicBone at apply time. The root and exclusions are transform
        /// names, resolved against each new instance, because the real transforms do not exist
        /// until the prefab is instantiated.
        /// </summary>
        class DynamicBoneData
        {
            public string m_Root;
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
            /// <summary>
            /// Each entry becomes a new DynamicBoneCollider component on a named model bone.
            /// </summary>
            public List<DynamicBoneColliderData> m_Colliders;
            /// <summary>
            /// Transform names searched under the resolved root; names not found are logged and
            /// skipped.
            /// </summary>
            public List<string> m_Exclusions;
            public DynamicBone.FreezeAxis m_FreezeAxis;

            public DynamicBoneData(string root,
            float damping,
            AnimationCurve damping_dist,
            float elasticity,
            AnimationCurve elasticity_dist,
            float stiffness,
            AnimationCurve stiffness_dist,
            float inert,
            AnimationCurve inert_dist,
            float radius,
            AnimationCurve radius_dist,
            float end_length,
            Vector3 end_offset,
            Vector3 gravity,
            Vector3 force,
            List<DynamicBoneColliderData> colliders,
            List<string> exclusions,
            DynamicBone.FreezeAxis freeze_axis)
            {
                this.m_Root = root;
                this.m_Damping = damping;
                this.m_DampingDistrib = damping_dist;
                this.m_Elasticity = elasticity;
                this.m_ElasticityDistrib = elasticity_dist;
                this.m_Stiffness = stiffness;
                this.m_StiffnessDistrib = stiffness_dist;
                this.m_Inert = inert;
                this.m_InertDistrib = inert_dist;
                this.m_Radius = radius;
                this.m_RadiusDistrib = radius_dist;
                this.m_EndLength = end_length;
                this.m_EndOffset = end_offset;
                this.m_Gravity = gravity;
                this.m_Force = force;
                this.m_Colliders = colliders;
                this.m_Exclusions = exclusions;
                this.m_FreezeAxis = freeze_axis;
            }
        }

        /// <summary>
        /// Settings for one DynamicBoneCollider plus the name of the model bone it is added to.
        /// </summary>
        class DynamicBoneColliderData
        {
            public string m_parent_name;
            public DynamicBoneCollider.Direction m_Direction;
            public Vector3 m_Center;
            public DynamicBoneCollider.Bound m_Bound;
            public float m_Radius;
            public float m_Height;

            public DynamicBoneColliderData(string parent_name,
            DynamicBoneCollider.Direction direction,
            Vector3 Center,
            DynamicBoneCollider.Bound bound,
            float radius,
            float height)
            {
                this.m_parent_name = parent_name;
                this.m_Direction = direction;
                this.m_Center = Center;
                this.m_Bound = bound;
                this.m_Radius = radius;
                this.m_Height = height;
            }
        }

        /// <summary>
        /// Hook body wrapped around SkinDef.Apply. The original runs first, so the base skin's
        /// meshes, materials and activations are in place before accessories are attached or torn
        /// down.
        /// </summary>
        private static void SkinDefApply(Action<SkinDef, GameObject> orig, SkinDef self, GameObject modelObject)
        {
            orig(self, modelObject);
            // Purges records for destroyed models first, so a destroyed key cannot be matched or
            // block a fresh record.
            RemoveInvalidModelObjects();
            // existingModifications stays null when this model has no record yet.
            ModifiedObjects.TryGetValue(modelObject, out var existingModifications);
            try
            {
                // Only skins registered in SkinDefs that a Modification is keyed to carry
                // accessories. Any other skin tears down what was previously attached.
                bool model_changed = SkinDefs.TryGetValue(self.nameToken, out _) && ModificationList.Any(modification => modification.parentSkinToken == self.nameToken);
                // Example: applying the skirtless skin finds its token in SkinDefs, but no
                // template names that token, so model_changed is false and any skirt already on
                // this model is removed.
                if (!model_changed)
                {
                    if (existingModifications != null)
                    {
                        ClearSkinModifications(modelObject, existingModifications);
                    }
                    return;
                }
                // When the model already has a record and the same skin is applied again, nothing
                // is added, which prevents a second set of skirts and bone insertions.
                if (existingModifications == null)
                {
                    var modifications = new AppliedModifications();
                    ModifiedObjects.Add(modelObject, modifications);
                    ApplySkinModifications(self, modelObject, modifications);
                }
            } catch (Exception e)
            {
                InstanceLogger.LogWarning($"An error occured while adding accessories to a skin");
                InstanceLogger.LogError(e);
            }
        }

        /// <summary>
        /// A destroyed GameObject compares as false through Unity's bool operator, so `!el` picks
        /// out dead keys. ToList snapshots them so the dictionary is not changed while it is being
        /// enumerated.
        /// </summary>
        private static void RemoveInvalidModelObjects()
        {
            foreach (var modelObject in ModifiedObjects.Keys.Where(el => !el).ToList())
            {
                ModifiedObjects.Remove(modelObject);
            };
        }

        /// <summary>
        /// Undo order matters. Suppose copy A inserted 3 bones at index 5 and copy B then inserted
        /// 2 at index 8. Popping B first removes 8..9, then A removes 5..7, and the list is
        /// restored. Removing A first would shift B's bones to 5..6 while its record still says 8.
        /// </summary>
        private static void ClearSkinModifications(GameObject modelObject, AppliedModifications modifications)
        {
            while (modifications.BaseModelModifications.Count != 0)
            {
                var modification = modifications.BaseModelModifications.Pop();
                clearModification(modification, modelObject, modifications);
            }
            // Each clearModification call removes its entry from OtherModifications, so index 0 is
            // always the next remaining copy. Base-model copies were already removed from this
            // list by the stack loop above.
            while (modifications.OtherModifications.Count != 0)
            {
                clearModification(modifications.OtherModifications[0], modelObject, modifications);
            }
            // Removing the key lets a later application of the skirted skin build a fresh record.
            ModifiedObjects.Remove(modelObject);
        }

        /// <summary>
        /// Applies a copy of every registered modification whose parentSkinToken matches this skin,
        /// in ModificationList order. Each model's copies hold its own instances and bone ranges.
        /// </summary>
        private static void ApplySkinModifications(SkinDef skindef, GameObject modelObject, AppliedModifications modifications)
        {
            // The renderer infos of this CharacterModel are extended for every renderer found in
            // an instance.
            var characterModel = modelObject.GetComponent<CharacterModel>();

            foreach (var modification in ModificationList) {
                if (modification.parentSkinToken == skindef.nameToken) ApplyModification(modelObject, characterModel, modification.Copy(), modifications);
            }
        }

        private static void ApplyModification(GameObject modelObject, CharacterModel characterModel, Modification modification, AppliedModifications modifications)
        {

            string parentname = modification.parentname;

            // All current templates use "stomach". The lookup returns a transform anywhere below
            // the model root.
            var Parent = Utils.FindChildInTree(modelObject.transform, parentname);

            GameObject instance;

            if (modification.affectsbasemodel)
            {
                // worldPositionStays is false, so the prefab keeps its authored local offset
                // relative to the parent bone.
                instance = UnityEngine.Object.Instantiate(modification.prefab, Parent, false);
                instance.name = Utils.RemoveCloneNaming(instance.name);

                modification.instance = instance;
                modification.inst_armature = instance;

                // The first base renderer's bone array is taken as the shared layout. The spliced
                // list is then assigned to every base renderer so their bone indices stay aligned.
                var renderers = DynamicSkinHelpers.GetBaseSkinRenderers(modelObject);
                var BonesList = renderers[0].bones.ToList();
                // The new bones are inserted at the index returned for the parent bone, and that
                // index and count are recorded so clearModification can cut out exactly this
                // range.
                var boneIndex = DynamicSkinHelpers.FindBoneIndex(Parent, BonesList);
                var newBones = DynamicSkinHelpers.BoneArrayBuilder(modification.instance.transform);
                BonesList.InsertRange(boneIndex, newBones);

                modification.boneIndex = boneIndex;
                modification.boneCount = newBones.Length;

                foreach (var el in renderers)
                {
                    // Each renderer gets its own array built from the same list.
                    el.bones = BonesList.ToArray();
                }
                modifications.BaseModelModifications.Push(modification);
            }
            else
            {
                // Non-base copies are instantiated under the model root, and only their armature
                // is moved onto the parent bone afterwards.
                instance = UnityEngine.Object.Instantiate(modification.prefab, modelObject.transform, false);
                instance.name = Utils.RemoveCloneNaming(instance.name);

                modification.instance = instance;

                var armature = DynamicSkinHelpers.GetArmature(instance);
                armature.transform.SetParent(Parent, false);

                modification.inst_armature = armature.gameObject;
            }

            modification.instance = instance;

            // Templates without dynamicBoneData get no physics; all seven current templates have
            // it.
            if (modification.dynamicBoneData != null)
            {
                DynamicBone DB_instance = modification.instance.AddComponent<DynamicBone>();

                modification.inst_dynamicBone = DB_instance;

                var colliders = new List<DynamicBoneCollider>();

                foreach (DynamicBoneColliderData DB_data in modification.dynamicBoneData.m_Colliders) {
                    // Colliders go on the model's own bones, found by name from the model root,
                    // not on the instance.
                    var parent_transform = Utils.FindChildInTree(modelObject.transform, DB_data.m_parent_name);
                
                    var parent_gameobject = parent_transform.gameObject;

                    DynamicBoneCollider DBC_instance = parent_gameobject.AddComponent<DynamicBoneCollider>();
                    DBC_instance.m_Direction = DB_data.m_Direction;
                    DBC_instance.m_Center = DB_data.m_Center;
                    DBC_instance.m_Bound = DB_data.m_Bound;
                    DBC_instance.m_Radius = DB_data.m_Radius;
                    DBC_instance.m_Height = DB_data.m_Height;
                    colliders.Add(DBC_instance);
                }

                modification.inst_DB_colliders = colliders;

                // The physics root is searched only inside this copy's armature, so several copies
                // sharing the model do not pick up one another's bones.
                Transform root_transform = Utils.FindChildInTree(modification.inst_armature.transform, modification.dynamicBoneData.m_Root);

                DB_instance.m_Root = root_transform;
                DB_instance.m_Damping = modification.dynamicBoneData.m_Damping;
                DB_instance.m_DampingDistrib = modification.dynamicBoneData.m_DampingDistrib;
                DB_instance.m_Elasticity = modification.dynamicBoneData.m_Elasticity;
                DB_instance.m_ElasticityDistrib = modification.dynamicBoneData.m_ElasticityDistrib;
                DB_instance.m_Stiffness = modification.dynamicBoneData.m_Stiffness;
                DB_instance.m_StiffnessDistrib = modification.dynamicBoneData.m_StiffnessDistrib;
                DB_instance.m_Inert = modification.dynamicBoneData.m_Inert;
                DB_instance.m_InertDistrib = modification.dynamicBoneData.m_InertDistrib;
                DB_instance.m_Radius = modification.dynamicBoneData.m_Radius;
                DB_instance.m_RadiusDistrib = modification.dynamicBoneData.m_RadiusDistrib;
                DB_instance.m_EndLength = modification.dynamicBoneData.m_EndLength;
                DB_instance.m_EndOffset = modification.dynamicBoneData.m_EndOffset;
                DB_instance.m_Gravity = modification.dynamicBoneData.m_Gravity;
                DB_instance.m_Force = modification.dynamicBoneData.m_Force;
                DB_instance.m_Colliders = colliders;
                // The list is created fresh per copy; the named exclusions are resolved under the
                // root below.
                DB_instance.m_Exclusions = new List<Transform>();

                foreach (string DB_exclusion_transform in modification.dynamicBoneData.m_Exclusions)
                {
                    var exclusion = Utils.FindChildInTree(root_transform, DB_exclusion_transform);
                    if (exclusion != null) DB_instance.m_Exclusions.Add(exclusion);
                    else Debug.LogWarning("Tried to exclude a transform that could not be found");
                }

                DB_instance.m_FreezeAxis = modification.dynamicBoneData.m_FreezeAxis;
            }

            // includeInactive is true, so renderers on disabled children of the prefab are
            // registered too.
            var componentsInChildren = instance.GetComponentsInChildren<SkinnedMeshRenderer>(true);

            // Grows the array by the number of new renderers and fills the appended tail. If the
            // instance has no renderers, the length is unchanged and the loop below is skipped.
            Array.Resize<CharacterModel.RendererInfo>(ref characterModel.baseRendererInfos, characterModel.baseRendererInfos.Length + componentsInChildren.Length);

            if (componentsInChildren.Length != 0)
            {
                int j = componentsInChildren.Length;
                foreach (SkinnedMeshRenderer skinnedMeshRenderer in componentsInChildren)
                {
                    // j counts down from the renderer count. With an old length of N and 2
                    // renderers, j=2 writes slot N with renderer 0, and j=1 writes slot N+1 with
                    // renderer 1.
                    characterModel.baseRendererInfos[characterModel.baseRendererInfos.Length - j] = new CharacterModel.RendererInfo
                    {
                        renderer = componentsInChildren[componentsInChildren.Length - j],
                        ignoreOverlays = false,
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        defaultMaterial = skinnedMeshRenderer.sharedMaterial
                    };

                    j--;
                }
            }

            // Base-model copies are recorded here as well as on the stack; ClearSkinModifications
            // depends on both entries.
            modifications.OtherModifications.Add(modification);
        }

        /// <summary>
        /// Reverses one ApplyModification for a model: removes the added colliders, cuts the
        /// recorded bone range from every base renderer, destroys the created objects and drops the
        /// copy from the record's list.
        /// </summary>
        private static void clearModification(Modification modification, GameObject modelObject, AppliedModifications modifications)
        {
            if (modification.inst_DB_colliders != null)
            {
                foreach (var DB_collider in modification.inst_DB_colliders)
                    UnityEngine.Object.Destroy(DB_collider);
            }
            if (modification.affectsbasemodel)
            {

                var renderers = DynamicSkinHelpers.GetBaseSkinRenderers(modelObject);
                var BonesList = renderers[0].bones.ToList();
                // The range is valid only if later insertions were removed first, which the stack
                // order in ClearSkinModifications provides.
                BonesList.RemoveRange(modification.boneIndex, modification.boneCount);
                foreach (var el in renderers)
                {
                    el.bones = BonesList.ToArray();
                }
            }

            UnityEngine.Object.Destroy(modification.inst_dynamicBone);
            UnityEngine.Object.Destroy(modification.inst_armature);
            UnityEngine.Object.Destroy(modification.instance);
            // Remove reports false when the copy is not in the list, and that case is logged as an
            // error.
            var done = modifications.OtherModifications.Remove(modification);
            if (!done) InstanceLogger.LogError("Skin Modification was not removed");
        }

        /// <summary>
        /// Set in Start so the static hook callbacks can reach the plugin's logger.
        /// </summary>
        internal static TwoBPlugin Instance { get; private set; }

        /// <summary>
        /// Evaluates to null until Instance has been assigned.
        /// </summary>
        internal static ManualLogSource InstanceLogger => Instance?.Logger;

        /// <summary>
        /// Keeps references to the bundle materials whose shader was replaced in ReplaceShaders.
        /// </summary>
        private static readonly List<Material> materialsWithRoRShader = new List<Material>();

        /// <summary>
        /// Loaded once in Start. The Modification constructors, ReplaceShaders and both skin
        /// builders read from it.
        /// </summary>
        private static AssetBundle assetBundle;

        /// <summary>
        /// The order is required: the Apply hook is installed first, then the bundle is loaded,
        /// because ReplaceShaders and AfterStart read assets from it immediately and
        /// BodyCatalogInit reads from it later.
        /// </summary>
        void Start()
        {
            Instance = this;

            BeforeStart();

            // The bundle is read from a resource embedded in this assembly; the using block
            // disposes the stream once loading returns.
            using (Stream assetStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("TwoB.nixtwob"))
            {
                assetBundle = AssetBundle.LoadFromStream(assetStream);
            }

            // Defers skin creation until RoR2's body catalog can resolve body prefabs and indices.
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);
            // Routes Language.LoadStrings through LanguageLoadStrings, which currently only calls
            // the original.
            HookEndpointManager.Add(typeof(Language).GetMethod("LoadStrings"), new Action<Action<Language>, Language>(LanguageLoadStrings));

            ReplaceShaders();

            // Templates are built here, after the bundle is loaded, because their constructors
            // load prefabs from it.
            AfterStart();
        }

        private void BeforeStart()
        {
            Instance = this;

            // Detours SkinDef.Apply to SkinDefApply, which receives the original as a delegate and
            // calls it first.
            new Hook(typeof(SkinDef).GetMethod("Apply"), new Action<Action<SkinDef, GameObject>, SkinDef, GameObject>(SkinDefApply)).Apply();

        }

        private void AfterStart()
        {

            // All seven templates hang from "stomach", splice into the base model, and trigger
            // only for the skirted TwoB token, which matches the nameToken set in
            // AddHuntressBodyTwoBSkin.
            TwoBskirtfrontmasterModification = new Modification("skirtfrontmaster.prefab", "stomach", "HuntressBody", "WELREVAN_SKIN_TWOB_NAME", true, assetBundle);
            TwoBskirtfrontmaster2Modification = new Modification("skirtfrontmaster2.prefab", "stomach", "HuntressBody", "WELREVAN_SKIN_TWOB_NAME", true, assetBundle);
            TwoBskirtLMasterModification = new Modification("skirtLMaster.prefab", "stomach", "HuntressBody", "WELREVAN_SKIN_TWOB_NAME", true, assetBundle);
            TwoBskirtLMaster2Modification = new Modification("skirtLMaster2.prefab", "stomach", "HuntressBody", "WELREVAN_SKIN_TWOB_NAME", true, assetBundle);
            TwoBskirtbackMasterModification = new Modification("skirtbackMaster.prefab", "stomach", "HuntressBody", "WELREVAN_SKIN_TWOB_NAME", true, assetBundle);
            TwoBskirtbackMaster2Modification = new Modification("skirtbackMaster2.prefab", "stomach", "HuntressBody", "WELREVAN_SKIN_TWOB_NAME", true, assetBundle);
            TwoBskirtbackRMasterModification = new Modification("skirtbackRMaster.prefab", "stomach", "HuntressBody", "WELREVAN_SKIN_TWOB_NAME", true, assetBundle);

            // Arguments follow constructor order: root, damping, curve, elasticity, curve,
            // stiffness, curve, inert, curve, radius, curve, end length, end offset, gravity,
            // force, colliders, exclusions, freeze axis. Every root name here matches its prefab's
            // name.
            TwoBskirtfrontmasterModification.dynamicBoneData = new DynamicBoneData(
                "skirtfrontmaster",
                0.362f,
                null,
                0.1f,
                null,
                0.077f,
                null,
                0f,
                null,
                0f,
                null,
                0f,
                new Vector3(0f, 0f, 0f),
                new Vector3(0f, 0f, 0f),
                new Vector3(0f, 0f, 0f),
                new List<DynamicBoneColliderData> {
                    new DynamicBoneColliderData(
                        "pelvis",
                        DynamicBoneCollider.Direction.Y,
                        new Vector3(0f, 0.11f, 0.05f),
                        DynamicBoneCollider.Bound.Outside,
                        0.25f,
                        0.77f)
                },
                new List<string> { },
                DynamicBone.FreezeAxis.None
                );

            // Same settings as the front piece, including the pelvis collider.
            TwoBskirtfrontmaster2Modification.dynamicBoneData = new DynamicBoneData(
                "skirtfrontmaster2",
                0.362f,
                null,
                0.1f,
                null,
                0.077f,
                null,
                0f,
                null,
                0f,
                null,
                0f,
                new Vector3(0f, 0f, 0f),
                new Vector3(0f, 0f, 0f),
                new Vector3(0f, 0f, 0f),
                new List<DynamicBoneColliderData> {
                    new DynamicBoneColliderData(
                        "pelvis",
                        DynamicBoneCollider.Direction.Y,
                        new Vector3(0f, 0.11f, 0.05f),
                        DynamicBoneCollider.Bound.Outside,
                        0.25f,
                        0.77f)
                },
                new List<string> { },
                DynamicBone.FreezeAxis.None
                );

            TwoBskirtLMasterModification.dynamicBoneData = new DynamicBoneData(
                "skirtLMaster",
                0.362f,
                null,
                0.1f,
                null,
                0.077f,
                null,
                0f,
                null,
                0f,
                null,
                0f,
                new Vector3(0f, 0f, 0f),
                new Vector3(0f, 0f, 0f),
                new Vector3(0f, 0f, 0f),
                new List<DynamicBoneColliderData> {
                    new DynamicBoneColliderData(
                        "pelvis",
                        DynamicBoneCollider.Direction.Y,
                        new Vector3(0f, 0.11f, 0.05f),
                        DynamicBoneCollider.Bound.Outside,
                        0.25f,
                        0.77f)
                },
                new List<string> { },
                DynamicBone.FreezeAxis.None
                );

            // From here on the collider sits on "stomach", offset downward and larger than the
            // pelvis one; stiffness is raised to 0.109 for this piece.
            TwoBskirtLMaster2Modification.dynamicBoneData = new DynamicBoneData(
                "skirtLMaster2",
                0.362f,
                null,
                0.1f,
                null,
                0.109f,
                null,
                0f,
                null,
                0f,
                null,
                0f,
                new Vector3(0f, 0f, 0f),
                new Vector3(0f, 0f, 0f),
                new Vector3(0f, 0f, 0f),
                new List<DynamicBoneColliderData> {
                    new DynamicBoneColliderData(
                        "stomach",
                        DynamicBoneCollider.Direction.Y,
                        new Vector3(0f, -0.12f, 0.07f),
                        DynamicBoneCollider.Bound.Outside,
                        0.29f,
                        1.12f)
                },
                new List<string> { },
                DynamicBone.FreezeAxis.None
                );

            // Stiffness 0.132 for this back piece; the other values match the previous template.
            TwoBskirtbackMasterModification.dynamicBoneData = new DynamicBoneData(
                "skirtbackMaster",
                0.362f,
                null,
                0.1f,
                null,
                0.132f,
                null,
                0f,
                null,
                0f,
                null,
                0f,
                new Vector3(0f, 0f, 0f),
                new Vector3(0f, 0f, 0f),
                new Vector3(0f, 0f, 0f),
                new List<DynamicBoneColliderData> {
                    new DynamicBoneColliderData(
                        "stomach",
                        DynamicBoneCollider.Direction.Y,
                        new Vector3(0f, -0.12f, 0.07f),
                        DynamicBoneCollider.Bound.Outside,
                        0.29f,
                        1.12f)
                },
                new List<string> { },
                DynamicBone.FreezeAxis.None
                );

            TwoBskirtbackMaster2Modification.dynamicBoneData = new DynamicBoneData(
                "skirtbackMaster2",
                0.362f,
                null,
                0.1f,
                null,
                0.136f,
                null,
                0f,
                null,
                0f,
                null,
                0f,
                new Vector3(0f, 0f, 0f),
                new Vector3(0f, 0f, 0f),
                new Vector3(0f, 0f, 0f),
                new List<DynamicBoneColliderData> {
                    new DynamicBoneColliderData(
                        "stomach",
                        DynamicBoneCollider.Direction.Y,
                        new Vector3(0f, -0.12f, 0.07f),
                        DynamicBoneCollider.Bound.Outside,
                        0.29f,
                        1.12f)
                },
                new List<string> { },
                DynamicBone.FreezeAxis.None
                );

            // Stiffness returns to 0.077, while the stomach collider is kept.
            TwoBskirtbackRMasterModification.dynamicBoneData = new DynamicBoneData(
                "skirtbackRMaster",
                0.362f,
                null,
                0.1f,
                null,
                0.077f,
                null,
                0f,
                null,
                0f,
                null,
                0f,
                new Vector3(0f, 0f, 0f),
                new Vector3(0f, 0f, 0f),
                new Vector3(0f, 0f, 0f),
                new List<DynamicBoneColliderData> {
                    new DynamicBoneColliderData(
                        "stomach",
                        DynamicBoneCollider.Direction.Y,
                        new Vector3(0f, -0.12f, 0.07f),
                        DynamicBoneCollider.Bound.Outside,
                        0.29f,
                        1.12f)
                },
                new List<string> { },
                DynamicBone.FreezeAxis.None
                );

            // List order is application order, and therefore bone insertion order, which
            // ClearSkinModifications reverses when the skin changes.
            ModificationList.Add(TwoBskirtfrontmasterModification);
            ModificationList.Add(TwoBskirtfrontmaster2Modification);
            ModificationList.Add(TwoBskirtLMasterModification);
            ModificationList.Add(TwoBskirtLMaster2Modification);
            ModificationList.Add(TwoBskirtbackMasterModification);
            ModificationList.Add(TwoBskirtbackMaster2Modification);
            ModificationList.Add(TwoBskirtbackRMasterModification);
        }

        private static void ReplaceShaders()
        {
            // Gives the bundle's dress shirt material the game's HGStandard shader, loaded through
            // Addressables.
            LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGStandard.shader", "Assets/2B/dress shirt.mat");
        }

        private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
        {
            // WaitForCompletion blocks until the shader is loaded, so every listed material is
            // updated before Start continues.
            Shader newShader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();
            foreach (var materialPath in materialPaths)
            {
                // The material is loaded from this plugin's bundle, so the bundle must be loaded
                // before this runs.
                Material material = assetBundle.LoadAsset<Material>(materialPath);
                material.shader = newShader;
                materialsWithRoRShader.Add(material);
            }
        }

        /// <summary>
        /// Pass-through: the original LoadStrings runs unchanged and nothing is added afterwards.
        /// </summary>
        private static void LanguageLoadStrings(Action<Language> orig, Language self)
        {
            orig(self);
        }

        //Prevents error with body skin awake being invoked too early
        private static void Nothing(Action<SkinDef> orig, SkinDef self)
        { }
        /// <summary>
        /// Both SkinDefs are created between Add and Remove of the Awake hook, so the original
        /// Awake body is skipped when ScriptableObject.CreateInstance constructs them. The hook is
        /// removed afterwards so other SkinDefs are not affected.
        /// </summary>
        private static void BodyCatalogInit()
        {
            var awakeMethod = typeof(SkinDef).GetMethod("Awake", BindingFlags.NonPublic | BindingFlags.Instance);

            HookEndpointManager.Add(awakeMethod, new Action<Action<SkinDef>, SkinDef>(Nothing));
            AddHuntressBodyTwoBSkin();
            AddHuntressBodyTwoBSkirtlessSkin();
            HookEndpointManager.Remove(awakeMethod, new Action<Action<SkinDef>, SkinDef>(Nothing));
        }

        /// <summary>
        /// Registers the skirted skin so SkinDefApply can recognise it by token.
        /// </summary>
        private static void HuntressBodyTwoBSkinAdded(SkinDef skinDef, GameObject bodyPrefab)
        {
            SkinDefs.Add(skinDef.nameToken, skinDef);
        }

        /// <summary>
        /// Builds the skirted TwoB SkinDef for HuntressBody. Any missing prerequisite is logged and
        /// the skin is skipped without throwing.
        /// </summary>
        private static void AddHuntressBodyTwoBSkin()
        {
            string bodyName = "HuntressBody";
            string skinName = "TwoB";
            try
            {
                var bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                if (!bodyPrefab)
                {
                    InstanceLogger.LogWarning($@"Failed to add ""{skinName}"" skin because ""{bodyName}"" doesn't exist");
                    return;
                }

                var modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                if (!modelLocator)
                {
                    InstanceLogger.LogWarning($@"Failed to add ""{skinName}"" skin to ""{bodyName}"" because it doesn't have ""ModelLocator"" component");
                    return;
                }


                // The model object comes from the prefab's ModelLocator, and its renderers are
                // indexed below.
                var modelObject = modelLocator.modelTransform.gameObject;
                var modelSkinController = modelObject ? modelObject.GetComponent<ModelSkinController>() : null;
                if (!modelSkinController)
                {
                    InstanceLogger.LogWarning($@"Failed to add ""{skinName}"" skin to ""{bodyName}"" because it doesn't have ""ModelSkinController"" component");
                    return;
                }

                // The numeric indices used below refer to this array, so they depend on the order
                // the model's renderers are returned in, with inactive ones included.
                var renderers = modelObject.GetComponentsInChildren<Renderer>(true);

                var skin = ScriptableObject.CreateInstance<SkinDef>();

                TryCatchThrow("Icon", () => skin.icon = assetBundle.LoadAsset<Sprite>(@"Assets\SkinMods\TwoB\Icons\TwoBIcon.png"));
                skin.name = skinName;
                // The same token is used as parentSkinToken by every template in AfterStart, so
                // this skin receives the skirt pieces.
                skin.nameToken = "WELREVAN_SKIN_TWOB_NAME";
                skin.rootObject = modelObject;
                // Each risky assignment is wrapped so that a failure reports which field caused
                // it.
                TryCatchThrow("Base Skins", () => skin.baseSkins = Array.Empty<SkinDef>());
        
                TryCatchThrow("Unlockable Name", () => skin.unlockableDef = null);                
                
                TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = new SkinDef.GameObjectActivation[]
                    {
                        //This number refers to the object to disable after applying a skin
                        new SkinDef.GameObjectActivation
                        {
                            gameObject = renderers[11].gameObject,
                            shouldActivate = false
                        }
                    }
                );

                // Both entries use the same material asset, one on renderer 10 and one on renderer
                // 1, matching the mesh replacements below.
                TryCatchThrow("Renderer Infos", () => skin.rendererInfos = new CharacterModel.RendererInfo[]
                {
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/2B/dress shirt.mat"),
                            defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers[10]
                        },
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>(@"Assets/2B/dress shirt.mat"),
                            defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers[1]
                        }
                });

                // The skirted body mesh goes on renderer 10 and the ears variant of the bow mesh
                // goes on renderer 1.
                TryCatchThrow("Mesh Replacements", () => skin.meshReplacements = new SkinDef.MeshReplacement[]
                    {
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\TwoB\Meshes\twoBeeSkirted.mesh"),
                            renderer = renderers[10]
                        },
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\TwoB\Meshes\BowMesh-ears.mesh"),
                            renderer = renderers[1]
                        }
                    }
                                );

                TryCatchThrow("Minion Skin Replacements",() => skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>());

                TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>());

                // Appends the skin to the end of the controller's array.
                Array.Resize(ref modelSkinController.skins, modelSkinController.skins.Length + 1);
                modelSkinController.skins[modelSkinController.skins.Length - 1] = skin;

                // The catalog's entry for this body is pointed at the enlarged array so the
                // catalog lists the new skin as well.
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = modelSkinController.skins;

                // The skin is registered in SkinDefs only after it has been fully built and added.
                HuntressBodyTwoBSkinAdded(skin, bodyPrefab);
            }
            catch (FieldException e)
            {
                InstanceLogger.LogWarning($@"Failed to add ""{skinName}"" skin to ""{bodyName}""");
                InstanceLogger.LogWarning($@"Field causing issue: {e.Message}");
                InstanceLogger.LogError(e.InnerException);
            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning($@"Failed to add ""{skinName}"" skin to ""{bodyName}""");
                InstanceLogger.LogError(e);
            }
        }

        /// <summary>
        /// Registers the skirtless token. No template names it, so SkinDefApply removes any
        /// attached skirts when this skin is applied.
        /// </summary>
        private static void HuntressBodyTwoBSkirtlessSkinAdded(SkinDef skinDef, GameObject bodyPrefab)
        {
            SkinDefs.Add(skinDef.nameToken, skinDef);
        }

        /// <summary>
        /// Builds the skirtless TwoB SkinDef. The steps match AddHuntressBodyTwoBSkin; only the
        /// name, token, icon and meshes differ.
        /// </summary>
        private static void AddHuntressBodyTwoBSkirtlessSkin()
        {
            string bodyName = "HuntressBody";
            string skinName = "TwoBSkirtless";
            try
            {
                var bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                if (!bodyPrefab)
                {
                    InstanceLogger.LogWarning($@"Failed to add ""{skinName}"" skin because ""{bodyName}"" doesn't exist");
                    return;
                }

                var modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                if (!modelLocator)
                {
                    InstanceLogger.LogWarning($@"Failed to add ""{skinName}"" skin to ""{bodyName}"" because it doesn't have ""ModelLocator"" component");
                    return;
                }

                var modelObject = modelLocator.modelTransform.gameObject;
                var modelSkinController = modelObject ? modelObject.GetComponent<ModelSkinController>() : null;
                if (!modelSkinController)
                {
                    InstanceLogger.LogWarning($@"Failed to add ""{skinName}"" skin to ""{bodyName}"" because it doesn't have ""ModelSkinController"" component");
                    return;
                }

                var renderers = modelObject.GetComponentsInChildren<Renderer>(true);

                

                var skin = ScriptableObject.CreateInstance<SkinDef>();

                TryCatchThrow("Icon", () => skin.icon = assetBundle.LoadAsset<Sprite>(@"Assets\SkinMods\TwoB\Icons\TwoBSkirtlessIcon.png"));
                skin.name = skinName;
                // This token is deliberately absent from every template, which keeps the skirt
                // accessories off this skin.
                skin.nameToken = "WELREVAN_SKIN_TWOBSKIRTLESS_NAME";
                skin.rootObject = modelObject;
                TryCatchThrow("Base Skins", () => skin.baseSkins = Array.Empty<SkinDef>());

                TryCatchThrow("Unlockable Name", () => skin.unlockableDef = null);

                TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = new SkinDef.GameObjectActivation[]
                    {
                        //This number refers to the object to disable after applying a skin
                        new SkinDef.GameObjectActivation
                        {
                            gameObject = renderers[11].gameObject,
                            shouldActivate = false
                        }
                    }
                );

                TryCatchThrow("Renderer Infos", () => skin.rendererInfos = new CharacterModel.RendererInfo[]
                {
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/2B/dress shirt.mat"),
                            defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers[10]
                        },
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>(@"Assets/2B/dress shirt.mat"),
                            defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers[1]
                        }
                });

                // Uses the plain body mesh instead of the skirted one, and the bow mesh without
                // ears, on the same two renderers.
                TryCatchThrow("Mesh Replacements", () => skin.meshReplacements = new SkinDef.MeshReplacement[]
                    {
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\TwoB\Meshes\twoBee.mesh"),
                            renderer = renderers[10]
                        },
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\TwoB\Meshes\BowMesh.mesh"),
                            renderer = renderers[1]
                        }
                    }
                                );

                TryCatchThrow("Minion Skin Replacements", () => skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>());

                TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>());

                Array.Resize(ref modelSkinController.skins, modelSkinController.skins.Length + 1);
                modelSkinController.skins[modelSkinController.skins.Length - 1] = skin;

                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = modelSkinController.skins;

                HuntressBodyTwoBSkirtlessSkinAdded(skin, bodyPrefab);
            }
            catch (FieldException e)
            {
                InstanceLogger.LogWarning($@"Failed to add ""{skinName}"" skin to ""{bodyName}""");
                InstanceLogger.LogWarning($@"Field causing issue: {e.Message}");
                InstanceLogger.LogError(e.InnerException);
            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning($@"Failed to add ""{skinName}"" skin to ""{bodyName}""");
                InstanceLogger.LogError(e);
            }
        }

        /// <summary>
        /// Runs one assignment and rethrows any failure as a FieldException labelled with the field
        /// name, so the outer catch can report which field failed. A null action does nothing.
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

        /// <summary>
        /// Marks failures that came from a labelled field assignment. It must be caught before the
        /// general Exception handler so the label reaches the log.
        /// </summary>
        class FieldException : Exception
        {
            public FieldException(string message, Exception innerException)
                : base(message, innerException)
            {
            }
        }

    }
}
