using HarmonyLib;
using UnityEngine;

namespace BetterTrader
{
    /// <summary>
    /// Runs after every in-game morning, so each counter advances by exactly one per morning while
    /// its feature is enabled.
    /// </summary>
    [HarmonyPatch(typeof(EnvMan), "OnMorning")]
    public class EnvManOnMorning_Patch
    {
        /// <summary>
        /// Both counters use -1 as the "not yet loaded" marker, so the stored values are read only
        /// on the first morning of a session.
        /// </summary>
        static void Postfix()
        {
            // if the values are not initialized, load them from PlayerPrefs
            if (BetterTrader.daysSinceLastTraderCoinsRefresh == -1 || BetterTrader.daysSinceLastTraderPriceFluctuation == -1) LoadDayTrackingValues();

            // trader price fluctuation
            if ((bool)BetterTrader.GeneralConfigurations["TraderPriceFluctuation"].BoxedValue)
            {
                // increment the days since last fluctuation
                BetterTrader.daysSinceLastTraderPriceFluctuation++;

                // check if the days since last fluctuation is greater than or equal to the frequency
                if (BetterTrader.daysSinceLastTraderPriceFluctuation >= System.Math.Max(1, (int)BetterTrader.GeneralConfigurations["TraderPriceFluctuationFrequency"].BoxedValue))
                {
                    // set the boolean to fluctuate the prices
                    BetterTrader.shouldFluctuateTraderPrices = true;

                    // reset the values
                    BetterTrader.daysSinceLastTraderPriceFluctuation = 0;

                    // output a message
                    Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize("$bt_tradenewprices"));
                }
            }

            // trader coins refreshing
            if ((bool)BetterTrader.GeneralConfigurations["TraderHasCoins"].BoxedValue)
            {
                // increment the days since last refresh
                BetterTrader.daysSinceLastTraderCoinsRefresh++;

                // check if the days since last refresh is greater than or equal to the frequency
                if (BetterTrader.daysSinceLastTraderCoinsRefresh >= System.Math.Max(1, (int)BetterTrader.GeneralConfigurations["TraderCoinRefreshFrequency"].BoxedValue))
                {
                    // reset the days since last refresh
                    BetterTrader.daysSinceLastTraderCoinsRefresh = 0;

                    // set the coins
                    Trader_Patches.traderCoins = (int)BetterTrader.GeneralConfigurations["TraderBaseCoinAmount"].BoxedValue;

                    // update the ui
                    BetterTrader.TraderCoinsText.text = Trader_Patches.traderCoins.ToString();

                    // output a message
                    Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize("$bt_tradecoinrestock"));
                }
            }

            // save the day tracking values
            SaveDayTrackingValues();
        }

        /// <summary>
        /// Missing keys fall back to 0, so a first session starts both schedules fresh, and the
        /// pending price flag defaults to false.
        /// </summary>
        private static void LoadDayTrackingValues()
        {
            BetterTrader.daysSinceLastTraderCoinsRefresh = PlayerPrefs.GetInt("BetterTrader_daysSinceLastTraderCoinsRefresh", 0);
            BetterTrader.daysSinceLastTraderPriceFluctuation = PlayerPrefs.GetInt("BetterTrader_daysSinceLastTraderPriceFluctuation", 0);
            // bool.Parse accepts the "True"/"False" strings that SaveDayTrackingValues writes
            // through bool.ToString.
            BetterTrader.shouldFluctuateTraderPrices = bool.Parse(PlayerPrefs.GetString("BetterTrader_shouldFluctuateTraderPrices", "false"));
        }

        /// <summary>
        /// Writes after every morning, including the flag set by the fluctuation check, so a
        /// pending price change survives a restart before it is consumed.
        /// </summary>
        public static void SaveDayTrackingValues()
        {
            PlayerPrefs.SetInt("BetterTrader_daysSinceLastTraderCoinsRefresh", BetterTrader.daysSinceLastTraderCoinsRefresh);
            PlayerPrefs.SetInt("BetterTrader_daysSinceLastTraderPriceFluctuation", BetterTrader.daysSinceLastTraderPriceFluctuation);
            PlayerPrefs.SetString("BetterTrader_shouldFluctuateTraderPrices", BetterTrader.shouldFluctuateTraderPrices.ToString());
        }
    }
}
