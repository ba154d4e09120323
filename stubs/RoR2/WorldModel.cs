// Stand-in for the game RoR2: character models (CharacterModel, ModelLocator, ChildLocator, hurtboxes, skins, item displays).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    /// <summary>
    /// In the game, CharacterModel also sets materials, shadow modes and overlays on its renderers
    /// each frame and builds item displays from itemDisplayRuleSet as the body's items change; this
    /// stub does none of that and only holds the fields plus a map of custom display instances.
    /// </summary>
    public class CharacterModel : MonoBehaviour
    {
        [Serializable]
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool hideOnDeath;
        }

        public CharacterBody body;
        public ItemDisplayRuleSet itemDisplayRuleSet;
        public RendererInfo[] baseRendererInfos = Array.Empty<RendererInfo>();

        /// <summary>Cached in Awake; item displays are placed on its sockets.</summary>
        private ChildLocator childLocator;
        /// <summary>Display prefab -> the instance shown on this model.</summary>
        private readonly Dictionary<GameObject, GameObject> customDisplays = new Dictionary<GameObject, GameObject>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
            childLocator = GetComponent<ChildLocator>();
        }

        public void AddCustomDisplayPrefab(GameObject instance, GameObject prefab)
        {
            if (!prefab) return;
            if (customDisplays.TryGetValue(prefab, out GameObject old) && old && old != instance) Destroy(old);
            customDisplays[prefab] = instance;
        }

        public void RemoveCustomDisplayPrefab(GameObject prefab)
        {
            if (!prefab || !customDisplays.TryGetValue(prefab, out GameObject instance)) return;
            customDisplays.Remove(prefab);
            if (instance) Destroy(instance);
        }
    }

    /// <summary>Per-body item display rules (the stand-in keeps only the asset itself).</summary>
    public class ItemDisplayRuleSet : ScriptableObject { }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
        public Transform modelBaseTransform;
        public Animator forcedAnimatorAtStart;
        private Animator animator;

        /// <summary>The animator set by SetAnimator, else the forced one, else the model's own.</summary>
        public Animator modelAnimator
        {
            get
            {
                if (animator) return animator;
                if (forcedAnimatorAtStart) return forcedAnimatorAtStart;
                return modelTransform ? modelTransform.GetComponent<Animator>() : null;
            }
        }

        public void SetAnimator(Animator newAnimator)
        {
            animator = newAnimator;
        }
    }

    public class ChildLocator : MonoBehaviour
    {
        [Serializable]
        public struct NameTransformPair
        {
            public string name;
            public Transform transform;
        }

        [SerializeField] private NameTransformPair[] transformPairs = Array.Empty<NameTransformPair>();

        public int Count => transformPairs.Length;

        public int FindChildIndex(string childName)
        {
            for (int i = 0; i < transformPairs.Length; i++) if (transformPairs[i].name == childName) return i;
            return -1;
        }

        public Transform FindChild(string childName) => FindChild(FindChildIndex(childName));

        public Transform FindChild(int childIndex) =>
            childIndex >= 0 && childIndex < transformPairs.Length ? transformPairs[childIndex].transform : null;

        public string FindChildName(int childIndex) =>
            childIndex >= 0 && childIndex < transformPairs.Length ? transformPairs[childIndex].name : null;

        /// <summary>Adds a socket (or re-points an existing one of that name).</summary>
        public void AddChild(string childName, Transform child)
        {
            int index = FindChildIndex(childName);
            if (index >= 0) { transformPairs[index].transform = child; return; }
            Array.Resize(ref transformPairs, transformPairs.Length + 1);
            transformPairs[transformPairs.Length - 1] = new NameTransformPair { name = childName, transform = child };
        }
    }

    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
        public HurtBoxGroup hurtBoxGroup;
        public bool isBullseye;
        public short indexInGroup = -1;
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = Array.Empty<HurtBox>();
        public HurtBox mainHurtBox;
        public int bullseyeCount;
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = Array.Empty<SkinDef>();

        /// <summary>A skin refers to objects of the model it was made on (rootObject): each is resolved by its path.</summary>
        public void ApplySkin(int skinIndex)
        {
            // Only object activations and renderer infos are applied here; the game's skins also
            // swap meshes and carry minion and projectile ghost skins, which this stub skips.
            if (skins == null || skinIndex < 0 || skinIndex >= skins.Length || !skins[skinIndex]) return;
            SkinDef skin = skins[skinIndex];
            SkinDefParams parameters = skin.skinDefParams;
            if (!parameters) return;
            if (parameters.gameObjectActivations != null)
                foreach (SkinDefParams.GameObjectActivation activation in parameters.gameObjectActivations)
                {
                    Transform target = Resolve(skin.rootObject, activation.gameObject ? activation.gameObject.transform : null);
                    if (target) target.gameObject.SetActive(activation.shouldActivate);
                }
            CharacterModel model = GetComponent<CharacterModel>();
            if (model && parameters.rendererInfos != null)
            {
                var infos = new CharacterModel.RendererInfo[parameters.rendererInfos.Length];
                for (int i = 0; i < infos.Length; i++)
                {
                    infos[i] = parameters.rendererInfos[i];
                    Renderer source = infos[i].renderer;
                    Transform target = Resolve(skin.rootObject, source ? source.transform : null);
                    infos[i].renderer = target ? target.GetComponent(source.GetType()) as Renderer : source;
                }
                model.baseRendererInfos = infos;
            }
        }

        /// <summary>The transform at the same path under this model as <paramref name="target"/> has under root.</summary>
        private Transform Resolve(GameObject root, Transform target)
        {
            if (!target) return null;
            if (!root || target.IsChildOf(transform)) return target;
            if (target == root.transform) return transform;
            if (!target.IsChildOf(root.transform)) return target;
            string path = target.name;
            for (Transform t = target.parent; t && t != root.transform; t = t.parent) path = t.name + "/" + path;
            return transform.Find(path);
        }
    }

    public class SkinDef : ScriptableObject
    {
        public string nameToken;
        public Sprite icon;
        public GameObject rootObject;
        public SkinDefParams skinDefParams;
    }

    public class SkinDefParams : ScriptableObject
    {
        [Serializable]
        public struct GameObjectActivation
        {
            public GameObject gameObject;
            public bool shouldActivate;
        }

        public CharacterModel.RendererInfo[] rendererInfos = Array.Empty<CharacterModel.RendererInfo>();
        public GameObjectActivation[] gameObjectActivations = Array.Empty<GameObjectActivation>();
    }

    public class ItemDisplay : MonoBehaviour
    {
        public CharacterModel.RendererInfo[] rendererInfos = Array.Empty<CharacterModel.RendererInfo>();
        public GameObject[] hideOnDeathObjects = Array.Empty<GameObject>();
    }

    public class CameraTargetParams : MonoBehaviour
    {
        public Transform cameraPivotTransform;
    }
}
