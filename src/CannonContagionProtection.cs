using HarmonyLib;
using RoR2;
using RoR2.Items;

namespace SennaRelicCannon
{
    [HarmonyPatch(typeof(ContagiousItemManager), "GetTransformedItemIndex")]
    internal static class CannonContagionProtection
    {
        [HarmonyPrefix]
        static bool Prefix(ItemIndex itemIndex, ref ItemIndex __result)
        {
            // Without a loaded item, the original lookup always runs.
            // The lookup has no inventory, so the cannon is protected for every holder.
            if (Plugin.Item && Rules.ProtectCannon(true, (int)itemIndex, (int)Plugin.Item.itemIndex))
            {
                __result = ItemIndex.None;
                // Returning false skips the game's lookup, so callers receive ItemIndex.None.
                return false;
            }
            return true;
        }
    }
}
