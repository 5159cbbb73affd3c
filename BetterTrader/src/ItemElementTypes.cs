/*
 * Marks a trade-list row as the trader's item or the player's.
 */
namespace BetterTrader
{
    public enum ItemElementTypes
    {
        Trader,
        Player
    }
}
