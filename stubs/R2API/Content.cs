// Stand-in for R2API: ContentAddition, ItemAPI (CustomItem, ItemDisplayRuleDict) and LanguageAPI, handing content to the game's catalogs.
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace R2API
{
    /// <summary>Adds content to the game's catalogs; a catalog that is already available throws.</summary>
    public static class ContentAddition
    {
        private static readonly HashSet<Type> entityStates = new HashSet<Type>();
        public static bool AddBuffDef(BuffDef buffDef) { BuffCatalog.Register(buffDef); return true; }
        public static bool AddBody(GameObject bodyPrefab) { BodyCatalog.Register(bodyPrefab); return true; }
        public static bool AddMaster(GameObject masterPrefab) { MasterCatalog.Register(masterPrefab); return true; }
        public static bool AddSurvivorDef(SurvivorDef survivorDef) { SurvivorCatalog.Register(survivorDef); return true; }
        public static bool AddSkillDef(SkillDef skillDef) { SkillCatalog.Register(skillDef); return true; }
        public static bool AddSkillFamily(SkillFamily skillFamily) { SkillCatalog.RegisterFamily(skillFamily); return true; }
        public static bool AddEffect(GameObject effectPrefab) { EffectCatalog.Register(effectPrefab); return true; }
        public static bool AddProjectile(GameObject projectilePrefab) { ProjectileCatalog.Register(projectilePrefab); return true; }
        /// <summary>Registers the state type once; wasAdded is false when it was already added.</summary>
        public static SerializableEntityStateType AddEntityState<T>(out bool wasAdded) where T : EntityState
        {
            wasAdded = !entityStates.Contains(typeof(T));
            if (wasAdded) { EntityStateCatalog.Register(typeof(T)); entityStates.Add(typeof(T)); }
            return new SerializableEntityStateType(typeof(T));
        }
    }

    /// <summary>Item display rules per body model; the plugin gives none.</summary>
    public class ItemDisplayRuleDict { }

    public class CustomItem
    {
        public CustomItem(ItemDef itemDef, ItemDisplayRuleDict itemDisplayRules) { ItemDef = itemDef; }
        public ItemDef ItemDef;
    }

    public static class ItemAPI
    {
        public static bool Add(CustomItem item)
        {
            if (item?.ItemDef == null) throw new ArgumentNullException(nameof(item));
            ItemCatalog.Register(item.ItemDef);
            return true;
        }
    }

    public static class LanguageAPI
    {
        public static void Add(string key, string value, string language) => Language.Register(language, key, value);
    }
}
