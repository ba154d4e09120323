// Stand-in for the game RoR2: content catalogs, ContentManager, SurvivorDef, ViewablesCatalog and LayerIndex.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2
{
    public class ResourceAvailability
    {
        public bool available { get; private set; }
        internal void MakeAvailable() { available = true; }
    }

    /// <summary>Shared registration rule: no registration once the content is available.</summary>
    internal static class CatalogRules
    {
        internal static bool available;

        internal static bool Add<T>(List<T> list, T entry, string catalog) where T : class
        {
            if (available) throw new InvalidOperationException(catalog + ": content is already available; register during start-up.");
            if (entry == null) throw new ArgumentNullException(nameof(entry));
            if (list.Contains(entry)) return false;
            list.Add(entry);
            return true;
        }
    }

    public static class ItemCatalog
    {
        private static readonly List<ItemDef> defs = new List<ItemDef>();
        public static readonly ResourceAvailability availability = new ResourceAvailability();

        public static void Register(ItemDef itemDef) => CatalogRules.Add(defs, itemDef, nameof(ItemCatalog));
        public static ItemDef GetItemDef(ItemIndex itemIndex) => (int)itemIndex >= 0 && (int)itemIndex < defs.Count && defs[(int)itemIndex].itemIndex == itemIndex ? defs[(int)itemIndex] : null;

        internal static void SetIndices() { for (int i = 0; i < defs.Count; i++) defs[i].itemIndex = (ItemIndex)i; availability.MakeAvailable(); }
    }

    public static class BuffCatalog
    {
        private static readonly List<BuffDef> defs = new List<BuffDef>();
        public static ReadOnlyCollection<BuffDef> buffDefs { get; } = defs.AsReadOnly();

        public static void Register(BuffDef buffDef) => CatalogRules.Add(defs, buffDef, nameof(BuffCatalog));

        internal static void SetIndices() { for (int i = 0; i < defs.Count; i++) defs[i].buffIndex = (BuffIndex)i; }
    }

    public static class BodyCatalog
    {
        private static readonly List<GameObject> prefabs = new List<GameObject>();

        public static void Register(GameObject bodyPrefab) => CatalogRules.Add(prefabs, bodyPrefab, nameof(BodyCatalog));
        public static GameObject GetBodyPrefab(BodyIndex bodyIndex) => (int)bodyIndex >= 0 && (int)bodyIndex < prefabs.Count ? prefabs[(int)bodyIndex] : null;
        public static BodyIndex FindBodyIndex(string bodyName)
        {
            for (int i = 0; i < prefabs.Count; i++) if (prefabs[i] && prefabs[i].name == bodyName) return (BodyIndex)i;
            return BodyIndex.None;
        }

        internal static void SetIndices()
        {
            for (int i = 0; i < prefabs.Count; i++)
            {
                CharacterBody body = prefabs[i] ? prefabs[i].GetComponent<CharacterBody>() : null;
                if (body) body.bodyIndex = (BodyIndex)i;
            }
        }
    }

    public static class MasterCatalog
    {
        private static readonly List<GameObject> prefabs = new List<GameObject>();

        public static void Register(GameObject masterPrefab) => CatalogRules.Add(prefabs, masterPrefab, nameof(MasterCatalog));
        public static GameObject FindMasterPrefab(string name) => prefabs.Find(p => p && p.name == name);
    }

    public static class SurvivorCatalog
    {
        private static readonly List<SurvivorDef> defs = new List<SurvivorDef>();
        public static ReadOnlyCollection<SurvivorDef> allSurvivorDefs { get; } = defs.AsReadOnly();

        public static void Register(SurvivorDef survivorDef) => CatalogRules.Add(defs, survivorDef, nameof(SurvivorCatalog));
        /// <summary>By cachedName (e.g. "SennaSurvivor"), then by the body prefab's name.</summary>
        public static SurvivorDef FindSurvivorDef(string name) =>
            defs.Find(d => d.cachedName == name) ?? defs.Find(d => d.bodyPrefab && d.bodyPrefab.name == name);
    }

    public static class SkillCatalog
    {
        private static readonly List<Skills.SkillDef> defs = new List<Skills.SkillDef>();
        private static readonly List<Skills.SkillFamily> families = new List<Skills.SkillFamily>();
        public static ReadOnlyCollection<Skills.SkillDef> allSkillDefs { get; } = defs.AsReadOnly();

        public static void Register(Skills.SkillDef skillDef) => CatalogRules.Add(defs, skillDef, nameof(SkillCatalog));
        public static void RegisterFamily(Skills.SkillFamily skillFamily) => CatalogRules.Add(families, skillFamily, nameof(SkillCatalog));
    }

    public static class EffectCatalog
    {
        private static readonly List<GameObject> prefabs = new List<GameObject>();
        public static void Register(GameObject effectPrefab) => CatalogRules.Add(prefabs, effectPrefab, nameof(EffectCatalog));
    }

    public static class ProjectileCatalog
    {
        private static readonly List<GameObject> prefabs = new List<GameObject>();
        public static void Register(GameObject projectilePrefab) => CatalogRules.Add(prefabs, projectilePrefab, nameof(ProjectileCatalog));
    }

    public static class EntityStateCatalog
    {
        private static readonly List<Type> types = new List<Type>();

        public static void Register(Type stateType)
        {
            if (stateType == null || !typeof(EntityStates.EntityState).IsAssignableFrom(stateType) || stateType.IsAbstract)
                throw new ArgumentException("Not a concrete entity state type: " + stateType);
            CatalogRules.Add(types, stateType, nameof(EntityStateCatalog));
        }

        public static EntityStates.EntityState InstantiateState(EntityStates.SerializableEntityStateType stateType)
        {
            Type type = stateType.stateType;
            return type == null ? null : (EntityStates.EntityState)Activator.CreateInstance(type);
        }
    }

    public class SurvivorDef : ScriptableObject
    {
        public string cachedName;
        public GameObject bodyPrefab, displayPrefab;
        public string displayNameToken, descriptionToken, outroFlavorToken, mainEndingEscapeFailureFlavorToken;
        public Color primaryColor;
        public float desiredSortPosition;
    }

    public static class ViewablesCatalog
    {
        public class Node
        {
            /// <summary>
            /// The constructor ignores all three arguments in this stub; the game's Node keeps its
            /// name, folder flag and parent and is listed among that parent's children.
            /// </summary>
            public Node(string name, bool isFolder, Node parent) { }
        }
    }

    public struct LayerIndex
    {
        public static readonly LayerIndex world = new LayerIndex { intVal = 11 };
        public static readonly LayerIndex projectile = new LayerIndex { intVal = 13 };
        public static readonly LayerIndex entityPrecise = new LayerIndex { intVal = 14 };

        public int intVal;
        public LayerMask mask => (LayerMask)(1 << intVal);
    }
}

namespace RoR2.ContentManagement
{
    public static class ContentManager
    {
        /// <summary>Gives every registered entry its index and closes registration (idempotent).</summary>
        public static void MakeAvailable()
        {
            if (CatalogRules.available) return;
            // The game's own buffs register on first use; make sure they are in before indices are given.
            _ = RoR2Content.Buffs.Entangle;
            ItemCatalog.SetIndices();
            BuffCatalog.SetIndices();
            BodyCatalog.SetIndices();
            CatalogRules.available = true;
        }
    }
}
