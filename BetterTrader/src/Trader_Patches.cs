namespace BetterTrader
{
    public class Trader_Patches
    {
        /// <summary>
        /// The coins the trader holds; restocked by EnvManOnMorning_Patch.
        /// </summary>
        public static int traderCoins;
    }
}
