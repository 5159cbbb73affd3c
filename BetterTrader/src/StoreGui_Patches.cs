using System;
using HarmonyLib;

namespace BetterTrader
{
    [HarmonyPatch]
    public class StoreGui_Patches
    {
        /// <summary>
        /// Runs the game's own StoreGui.GetPlayerCoins on the given store.
        /// </summary>
        [HarmonyReversePatch]
        [HarmonyPatch(typeof(StoreGui), "GetPlayerCoins")]
        public static int GetPlayerCoinsReversePatch(StoreGui instance) => throw new NotImplementedException("Replaced by Harmony");
    }
}
