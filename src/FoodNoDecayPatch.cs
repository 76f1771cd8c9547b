using System.Collections.Generic;
using HarmonyLib;

namespace UltimateQOL
{
    // When on, resets each eaten food's health, stamina and eitr to the
    // item's values on every call, so the buffs hold until the food runs out.
    [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
    internal static class FoodNoDecayPatch
    {
        private static void Prefix(Player __instance)
        {
            if (Cfg.FoodNoDecay == null || !Cfg.FoodNoDecay.Value) return;
            if (__instance == null) return;
            // Same rule as the weather rewards: only when this peer is the authority or the server
            // runs the mod.
            if (!ConfigSync.IsAuthority && !ConfigSync.ServerHasMod) return;

            try
            {
                // Entries are edited in place, and as a prefix this runs before the total is
                // summed from them.
                List<Player.Food> foods = __instance.GetFoods();
                if (foods == null) return;
                for (int i = 0; i < foods.Count; i++)
                {
                    Player.Food f = foods[i];
                    if (f == null || f.m_item == null || f.m_item.m_shared == null) continue;
                    // Only the values are reset; the food's remaining time still runs down.
                    f.m_health = f.m_item.m_shared.m_food;
                    f.m_stamina = f.m_item.m_shared.m_foodStamina;
                    f.m_eitr = f.m_item.m_shared.m_foodEitr;
                }
            }
            catch { }
        }
    }
}
