/*
 * Starts the trader mod: Awake binds five settings in the config file's General section, registers
 * two game texts, creates the trader-coins label and then applies the Harmony patches. Each bound
 * entry goes into GeneralConfigurations under the same key name it has in the file. The day
 * counters, the price flag, the label and the dictionary are static, so any class of the plug-in
 * reaches them without an instance.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BetterTrader
{
    [BepInPlugin("BetterTrader", "Better Trader", "1.0.0")]
    public class BetterTrader : BaseUnityPlugin
    {
        /// <summary>
        /// -1 means "not yet loaded" from PlayerPrefs.
        /// </summary>
        public static int daysSinceLastTraderCoinsRefresh = -1;
        public static int daysSinceLastTraderPriceFluctuation = -1;
        public static bool shouldFluctuateTraderPrices;

        public static Dictionary<string, ConfigEntryBase> GeneralConfigurations = new Dictionary<string, ConfigEntryBase>();

        /// <summary>
        /// The label that shows the trader's coins.
        /// </summary>
        public static Text TraderCoinsText;

        private void Awake()
        {
            // Bind gives the value written in the config file when the file has this key, else the
            // default shown here.
            GeneralConfigurations["TraderPriceFluctuation"] = Config.Bind("General", "TraderPriceFluctuation", true, "Whether the trader's prices change");
            GeneralConfigurations["TraderPriceFluctuationFrequency"] = Config.Bind("General", "TraderPriceFluctuationFrequency", 3, "Every how many mornings the trader's prices change");
            GeneralConfigurations["TraderHasCoins"] = Config.Bind("General", "TraderHasCoins", true, "Whether the trader has a limited amount of coins");
            GeneralConfigurations["TraderCoinRefreshFrequency"] = Config.Bind("General", "TraderCoinRefreshFrequency", 1, "Every how many mornings the trader's coins are restocked");
            GeneralConfigurations["TraderBaseCoinAmount"] = Config.Bind("General", "TraderBaseCoinAmount", 1000, "The trader's coins after a restock");

            Localization.instance.AddWord("bt_tradenewprices", "The trader has new prices");
            Localization.instance.AddWord("bt_tradecoinrestock", "The trader has restocked coins");

            TraderCoinsText = new GameObject("TraderCoinsText").AddComponent<Text>();

            // PatchAll applies every [HarmonyPatch] class of this assembly, including the reverse
            // patch in StoreGui_Patches; it runs last, after the settings, texts and label above
            // exist.
            new Harmony("BetterTrader").PatchAll();
        }
    }
}
