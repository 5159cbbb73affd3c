/*
 * Holds one trade-list row's data: the constructor sets display values, while item data and
 * actions are assigned afterwards and read by ItemElementUI.Initialize.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

namespace BetterTrader
{
    [Serializable]
    public class ItemElement
    {
        public string name;
        public Sprite icon;
        public int price;
        public string tooltip;
        /// <summary>
        /// Initialize reads m_equiped from this for every row, so it must be set before display.
        /// </summary>
        public ItemDrop.ItemData itemData;
        public ItemElementTypes type;
        public Func<bool> shouldTint;
        public UnityAction buttonAction;
        public UnityAction tradeAction;
        public int tradeAmount = 1;

        public ItemElement(string name, Sprite icon, int price, string tooltip, ItemElementTypes type)
        {
            this.name = name;
            this.icon = icon;
            this.price = price;
            this.tooltip = tooltip;
            this.type = type;
        }
    }
}
