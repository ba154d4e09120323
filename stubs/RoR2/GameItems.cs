// Stand-in for the game RoR2: items, buffs, inventories, transformations, contagion and item theft.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public enum ItemIndex { None = -1 }

    public enum BuffIndex { None = -1 }

    public enum ItemTier { Tier3 = 2 }

    public class ItemDef : ScriptableObject
    {
        public string nameToken, pickupToken, descriptionToken, loreToken;
        public ItemTier deprecatedTier;
        public Sprite pickupIconSprite;
        public GameObject pickupModelPrefab;
        /// <summary>None until ContentManager.MakeAvailable gives the catalog index.</summary>
        public ItemIndex itemIndex = ItemIndex.None;
    }

    public class BuffDef : ScriptableObject
    {
        public Sprite iconSprite;
        public Color buffColor = Color.white;
        public bool canStack, isDebuff, isHidden;
        /// <summary>None until ContentManager.MakeAvailable gives the catalog index.</summary>
        public BuffIndex buffIndex = BuffIndex.None;
    }

    public class RoR2Content
    {
        public static class Buffs
        {
            public static readonly BuffDef Entangle, Cloak;

            static Buffs()
            {
                Entangle = Make("bdEntangle", true);
                Cloak = Make("bdCloak", false);
            }

            private static BuffDef Make(string name, bool debuff)
            {
                BuffDef def = ScriptableObject.CreateInstance<BuffDef>();
                def.name = name; def.isDebuff = debuff;
                BuffCatalog.Register(def);
                return def;
            }
        }
    }

    public class Inventory : MonoBehaviour
    {
        private readonly Dictionary<ItemIndex, int> counts = new Dictionary<ItemIndex, int>();
        private readonly List<ItemIndex> itemAcquisitionOrder = new List<ItemIndex>();

        public int GetItemCount(ItemIndex itemIndex) => counts.TryGetValue(itemIndex, out int count) ? count : 0;

        public void GiveItem(ItemIndex itemIndex, int count = 1) => GiveItemPermanent(itemIndex, count);

        public void RemoveItem(ItemIndex itemIndex, int count = 1) => GiveItemPermanent(itemIndex, -count);

        /// <summary>The single path that changes item counts; a negative count removes.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GiveItemPermanent(ItemIndex itemIndex, int countToAdd)
        {
            // There is no server check. The game changes item counts only on the server and
            // ignores these calls on clients.
            if (itemIndex == ItemIndex.None || countToAdd == 0) return;
            int next = Math.Max(0, GetItemCount(itemIndex) + countToAdd);
            if (next == GetItemCount(itemIndex)) return;
            counts[itemIndex] = next;
            if (next > 0 && !itemAcquisitionOrder.Contains(itemIndex)) itemAcquisitionOrder.Add(itemIndex);
            if (next == 0) itemAcquisitionOrder.Remove(itemIndex);
            CharacterMaster master = GetComponent<CharacterMaster>();
            CharacterBody body = master ? master.GetBody() : GetComponent<CharacterBody>();
            if (body) body.RecalculateStats();
        }

        public struct ItemTransformation
        {
            public ItemIndex originalItemIndex, newItemIndex;

            public struct CanTakeResult { public int takeCount; }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public bool CanTake(Inventory inventory, out CanTakeResult result)
            {
                result = default;
                if (!inventory || originalItemIndex == ItemIndex.None || newItemIndex == ItemIndex.None) return false;
                result.takeCount = inventory.GetItemCount(originalItemIndex);
                return result.takeCount > 0;
            }

            /// <summary>Removes the original stacks and gives as many new ones as were actually removed.</summary>
            public bool TryTransform(Inventory inventory, out int transformedCount)
            {
                transformedCount = 0;
                if (!CanTake(inventory, out CanTakeResult result)) return false;
                int before = inventory.GetItemCount(originalItemIndex);
                inventory.RemoveItem(originalItemIndex, result.takeCount);
                transformedCount = before - inventory.GetItemCount(originalItemIndex);
                if (transformedCount <= 0) return false;
                inventory.GiveItem(newItemIndex, transformedCount);
                return true;
            }
        }

        /// <summary>One item the inventory holds, offered to a random transformation's filter.</summary>
        public struct ItemTransformationCandidate { public ItemIndex itemIndex; }

        public struct TryTransformRandomItemArgs
        {
            /// <summary>Returns the item a candidate becomes, or ItemIndex.None to skip it.</summary>
            public Func<ItemTransformationCandidate, ItemIndex> filter;
        }

        public struct TryTransformRandomItemsResult { }

        /// <summary>Picks one held item the filter maps to another and transforms it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryTransformRandomItem(TryTransformRandomItemArgs args, out TryTransformRandomItemsResult result)
        {
            result = default;
            if (args.filter == null) return false;
            var candidates = new List<ItemTransformation>();
            foreach (ItemIndex item in itemAcquisitionOrder.ToArray())
            {
                if (GetItemCount(item) <= 0) continue;
                ItemIndex target = args.filter(new ItemTransformationCandidate { itemIndex = item });
                if (target != ItemIndex.None) candidates.Add(new ItemTransformation { originalItemIndex = item, newItemIndex = target });
            }
            while (candidates.Count > 0)
            {
                int pick = UnityEngine.Random.Range(0, candidates.Count);
                ItemTransformation transformation = candidates[pick];
                candidates.RemoveAt(pick);
                if (transformation.TryTransform(this, out _)) return true;
            }
            return false;
        }
    }

    public class ItemStealController : MonoBehaviour
    {
        public class StolenInventoryInfo
        {
            public Inventory victimInventory;

            public StolenInventoryInfo(Inventory victimInventory) { this.victimInventory = victimInventory; }

            /// <summary>Takes up to maxStackToSteal of the item from the victim; returns how many were taken.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public int StealItem(ItemIndex itemIndex, int maxStackToSteal, bool? useOrbOverride)
            {
                if (!victimInventory || itemIndex == ItemIndex.None || maxStackToSteal <= 0) return 0;
                int before = victimInventory.GetItemCount(itemIndex);
                victimInventory.RemoveItem(itemIndex, Math.Min(before, maxStackToSteal));
                return Math.Max(0, before - victimInventory.GetItemCount(itemIndex));
            }
        }

        public int StealFrom(Inventory victim, ItemIndex itemIndex)
        {
            if (!victim) return 0;
            return new StolenInventoryInfo(victim).StealItem(itemIndex, int.MaxValue, null);
        }
    }
}

namespace RoR2.Items
{
    /// <summary>Contagion: registered pairs turn an item into another one.</summary>
    public static class ContagiousItemManager
    {
        private static readonly Dictionary<ItemIndex, ItemIndex> transformations = new Dictionary<ItemIndex, ItemIndex>();

        public static void SetTransformation(ItemIndex originalItemIndex, ItemIndex transformedItemIndex)
        {
            transformations[originalItemIndex] = transformedItemIndex;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ItemIndex GetTransformedItemIndex(ItemIndex itemIndex)
        {
            return transformations.TryGetValue(itemIndex, out ItemIndex target) ? target : ItemIndex.None;
        }

        /// <summary>Applies every contagion the inventory's items are subject to; returns the stacks transformed.</summary>
        public static int ProcessInventory(Inventory inventory)
        {
            if (!inventory) return 0;
            int total = 0;
            foreach (ItemIndex item in new List<ItemIndex>(transformations.Keys))
            {
                if (inventory.GetItemCount(item) <= 0) continue;
                ItemIndex target = GetTransformedItemIndex(item);
                if (target == ItemIndex.None) continue;
                if (new Inventory.ItemTransformation { originalItemIndex = item, newItemIndex = target }.TryTransform(inventory, out int count)) total += count;
            }
            return total;
        }
    }
}
