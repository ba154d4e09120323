/*
 * Stops a protected item from leaving a Senna inventory by cancelling operations in four game
 * methods with Harmony prefixes. The patched operations are item transformations, random-item
 * transformations, item theft and negative permanent grants. Each prefix asks
 * CannonProtection.Protects about the inventory and item. Protects combines Senna detection with
 * Rules.ProtectCannon and the registered item's index, and it answers false while Plugin.Item is
 * unset.
 */
using HarmonyLib;
using RoR2;

namespace SennaRelicCannon
{
    internal static class CannonProtection
    {
        /// <summary>
        /// A null inventory gives false. Otherwise the body comes from the master, or from the
        /// inventory's own object when no master exists. If no live body is found, the master's
        /// body prefab is checked instead.
        /// </summary>
        internal static bool IsSennaInventory(Inventory inventory)
        {
            if (!inventory) return false;
            CharacterMaster master = inventory.GetComponent<CharacterMaster>();
            CharacterBody body = master ? master.GetBody() : inventory.GetComponent<CharacterBody>();
            if (body) return SennaSurvivor.IsSenna(body);
            return master && master.bodyPrefab && SennaSurvivor.IsSenna(master.bodyPrefab.GetComponent<CharacterBody>());
        }

        internal static bool Protects(Inventory inventory, ItemIndex item)
        {
            // Plugin.Item is checked before its itemIndex is read. Both indices are passed to
            // Rules.ProtectCannon as ints.
            return Plugin.Item && Rules.ProtectCannon(IsSennaInventory(inventory), (int)item, (int)Plugin.Item.itemIndex);
        }
    }

    [HarmonyPatch]
    internal static class CannonTransformationProtection
    {
        /// <summary>
        /// CanTake is found by reflection with its exact parameter list, where the result parameter
        /// is by-reference.
        /// </summary>
        private static System.Reflection.MethodBase TargetMethod() =>
            AccessTools.DeclaredMethod(typeof(Inventory.ItemTransformation), "CanTake",
                new[] { typeof(Inventory), typeof(Inventory.ItemTransformation.CanTakeResult).MakeByRefType() });

        [HarmonyPrefix]
        private static bool Prefix(Inventory.ItemTransformation __instance, Inventory inventory,
            ref Inventory.ItemTransformation.CanTakeResult result, ref bool __result)
        {
            // When protected, the prefix returns false to skip the original. It clears the result
            // and reports that the transformation cannot take the item.
            if (!CannonProtection.Protects(inventory, __instance.originalItemIndex)) return true;
            result = default;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.TryTransformRandomItem),
        new[] { typeof(Inventory.TryTransformRandomItemArgs), typeof(Inventory.TryTransformRandomItemsResult) },
        new[] { ArgumentType.Normal, ArgumentType.Out })]
    internal static class CannonRandomTransformationProtection
    {
        [HarmonyPrefix]
        private static void Prefix(Inventory __instance, ref Inventory.TryTransformRandomItemArgs args)
        {
            // Non-Senna inventories and a null filter are left untouched.
            if (!CannonProtection.IsSennaInventory(__instance) || args.filter == null) return;
            // A ref parameter cannot be captured by a lambda, and holding the old delegate in a
            // local keeps the wrapper from calling itself.
            var original = args.filter;
            // Protected items map to ItemIndex.None so they are never chosen; all other candidates
            // go through the original filter.
            args.filter = candidate => CannonProtection.Protects(__instance, candidate.itemIndex)
                ? ItemIndex.None : original(candidate);
        }
    }

    [HarmonyPatch]
    internal static class CannonTheftProtection
    {
        /// <summary>
        /// The nested StolenInventoryInfo type is found by name, then its StealItem overload by
        /// parameter types.
        /// </summary>
        private static System.Reflection.MethodBase TargetMethod() =>
            AccessTools.DeclaredMethod(AccessTools.Inner(typeof(ItemStealController), "StolenInventoryInfo"), "StealItem",
                new[] { typeof(ItemIndex), typeof(int), typeof(bool?) });

        [HarmonyPrefix]
        private static bool Prefix(Inventory ___victimInventory, ItemIndex itemIndex, ref int __result)
        {
            if (!CannonProtection.Protects(___victimInventory, itemIndex)) return true;
            __result = 0;
            return false;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.GiveItemPermanent),
        new[] { typeof(ItemIndex), typeof(int) })]
    internal static class CannonRemovalProtection
    {
        [HarmonyPrefix]
        private static bool Prefix(Inventory __instance, ItemIndex itemIndex, int countToAdd)
        {
            // Only removals, meaning negative counts, of a protected item are blocked; zero and
            // positive grants always pass.
            return countToAdd >= 0 || !CannonProtection.Protects(__instance, itemIndex);
        }
    }
}
