namespace BetterTrader
{
    public class ItemElementUIListView
    {
        /// <summary>
        /// The data of the selected row.
        /// </summary>
        public static ItemElement selectedItemElement;
    }
}
