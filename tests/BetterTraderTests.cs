/*
 * Checks the trader plugin's morning-driven price and coin counters, how they are saved to
 * PlayerPrefs, and how a trade-list row shows and prices an item. Each test calls
 * EnvMan.instance.OnMorning, then reads static fields on Plugin and Trader_Patches, the player's
 * messages or PlayerPrefs. The counters and config entries are static and shared with every other
 * test through World, so the constructor first puts them back to a known state. Rows come from
 * World.Row, and tests inspect them by reading their private fields through reflection.
 */
using System.Linq;
using BetterTrader;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Plugin = BetterTrader.BetterTrader;

namespace Tests
{
    public class BetterTraderTests
    {
        /// <summary>
        /// The local player World creates; its m_messages list collects the messages the plugin
        /// shows, and tests check the last one.
        /// </summary>
        private readonly Player you = World.You;

        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every test; without it,
        /// counters and settings changed by an earlier test would carry over. With both frequencies
        /// at 10, a single morning triggers neither refresh.
        /// </summary>
        public BetterTraderTests()
        {
            Plugin.daysSinceLastTraderCoinsRefresh = 0;
            Plugin.daysSinceLastTraderPriceFluctuation = 0;
            Plugin.shouldFluctuateTraderPrices = false;
            Set("TraderPriceFluctuation", true);
            Set("TraderHasCoins", true);
            Set("TraderPriceFluctuationFrequency", 10);
            Set("TraderCoinRefreshFrequency", 10);
        }

        /// <summary>
        /// Writing BoxedValue changes the live entry the plugin reads, so the new value applies on
        /// the next call without rebinding.
        /// </summary>
        private static void Set(string name, object value) => Plugin.GeneralConfigurations[name].BoxedValue = value;

        /// <summary>
        /// The stack becomes both the bracketed count in the row's name and the trade slider's
        /// maximum; the tooltip text is "tip" for every element built here.
        /// </summary>
        private static ItemElement Element(string name, int price, ItemElementTypes type, int stack = 1) =>
            new ItemElement(name, null, price, "tip", type) { itemData = new ItemDrop.ItemData { m_stack = stack } };

        [Fact]
        public void PluginStartBindsItsConfigAndPatchesTheGame()
        {
            // These come from the snapshot World took at startup, before this constructor set both
            // frequencies to 10. TraderBaseCoinAmount is the only setting in the config file World
            // writes, so 500 shows the file was read; the other four are what the plugin binds
            // when no line names them.
            string[] names = { "TraderPriceFluctuation", "TraderPriceFluctuationFrequency", "TraderHasCoins", "TraderCoinRefreshFrequency", "TraderBaseCoinAmount" };
            Assert.Equal(new object[] { true, 3, true, 1, 500 }, names.Select(name => World.LoadedSettings[name]));
            Assert.Equal("The trader has new prices", Localization.instance.Localize("$bt_tradenewprices"));
            // The constructor reset the counter to 0, so one morning makes it 1, which shows the
            // morning patch is applied; at frequency 10 there is no fluctuation yet.
            EnvMan.instance.OnMorning();
            Assert.Equal(1, Plugin.daysSinceLastTraderPriceFluctuation);
            // The reverse patch reads the GUI's coin count straight back: 7 in, 7 out.
            StoreGui.instance.m_playerCoins = 7;
            Assert.Equal(7, StoreGui_Patches.GetPlayerCoinsReversePatch(StoreGui.instance));
        }

        [Fact]
        public void PricesChangeEveryFrequencyMornings()
        {
            // At frequency 2, the first morning takes the counter to 1 and nothing happens. The
            // second morning reaches 2, sets the fluctuation flag, resets the counter to 0 and
            // shows the new-prices message.
            Set("TraderPriceFluctuationFrequency", 2);
            EnvMan.instance.OnMorning();
            Assert.False(Plugin.shouldFluctuateTraderPrices);
            EnvMan.instance.OnMorning();
            Assert.True(Plugin.shouldFluctuateTraderPrices);
            Assert.Equal(0, Plugin.daysSinceLastTraderPriceFluctuation);
            Assert.Equal("The trader has new prices", this.you.m_messages.Last());
        }

        [Fact]
        public void FrequencyBelowOneCountsAsOneAndADisabledFeatureDoesNotAdvance()
        {
            // A frequency of 0 behaves as 1, so a single morning already fluctuates prices.
            Set("TraderPriceFluctuationFrequency", 0);
            EnvMan.instance.OnMorning();
            Assert.True(Plugin.shouldFluctuateTraderPrices);

            // With both features off, a morning changes nothing: neither counter moves from 0 and
            // the flag stays false.
            Plugin.shouldFluctuateTraderPrices = false;
            Plugin.daysSinceLastTraderCoinsRefresh = 0;
            Set("TraderPriceFluctuation", false);
            Set("TraderHasCoins", false);
            EnvMan.instance.OnMorning();
            Assert.False(Plugin.shouldFluctuateTraderPrices);
            Assert.Equal((0, 0), (Plugin.daysSinceLastTraderPriceFluctuation, Plugin.daysSinceLastTraderCoinsRefresh));
        }

        [Fact]
        public void CoinsRestockEveryFrequencyMornings()
        {
            // At coin frequency 2, the first morning leaves the trader's 3 coins alone. The second
            // refills them to the base amount of 700, updates the coin text and shows the restock
            // message.
            Set("TraderCoinRefreshFrequency", 2);
            Set("TraderBaseCoinAmount", 700);
            Trader_Patches.traderCoins = 3;
            EnvMan.instance.OnMorning();
            Assert.Equal(3, Trader_Patches.traderCoins);
            EnvMan.instance.OnMorning();
            Assert.Equal(700, Trader_Patches.traderCoins);
            Assert.Equal("700", Plugin.TraderCoinsText.text);
            Assert.Equal("The trader has restocked coins", this.you.m_messages.Last());
        }

        [Fact]
        public void DayCountersAreLoadedOnceAndSavedEachMorning()
        {
            // The values 4, 1 and "True" are saved in the prefs, and setting the coin counter to
            // -1 makes the next morning read them, so after one morning the counters are 5 and 2
            // and the flag is true. The flag stays true because the price counter has only reached
            // 2 of 10.
            PlayerPrefs.SetInt("BetterTrader_daysSinceLastTraderCoinsRefresh", 4);
            PlayerPrefs.SetInt("BetterTrader_daysSinceLastTraderPriceFluctuation", 1);
            PlayerPrefs.SetString("BetterTrader_shouldFluctuateTraderPrices", "True");
            Plugin.daysSinceLastTraderCoinsRefresh = -1;
            EnvMan.instance.OnMorning();
            Assert.Equal((5, 2, true), (Plugin.daysSinceLastTraderCoinsRefresh, Plugin.daysSinceLastTraderPriceFluctuation, Plugin.shouldFluctuateTraderPrices));

            // Once loaded, the counters are not read again: the saved 40 is ignored and
            // overwritten, and the coin counter goes from 5 to 6. All three values are written
            // back each morning, the flag as the string "True".
            PlayerPrefs.SetInt("BetterTrader_daysSinceLastTraderCoinsRefresh", 40);
            EnvMan.instance.OnMorning();
            Assert.Equal(6, PlayerPrefs.GetInt("BetterTrader_daysSinceLastTraderCoinsRefresh", 0));
            Assert.Equal(3, PlayerPrefs.GetInt("BetterTrader_daysSinceLastTraderPriceFluctuation", 0));
            Assert.Equal("True", PlayerPrefs.GetString("BetterTrader_shouldFluctuateTraderPrices", ""));
        }

        [Fact]
        public void ARowShowsItsItem()
        {
            // With 1000 coins the trader can pay the price of 15, so the row is built in its
            // affordable state.
            Trader_Patches.traderCoins = 1000;
            bool clicked = false;
            // The item is equipped so the status area shows; buttonAction and tradeAction are
            // checked below to be wired to the row's button and to onTrade.
            ItemElement element = Element("Wood", 15, ItemElementTypes.Player, 20);
            element.itemData.m_equiped = true;
            element.buttonAction = () => clicked = true;
            element.tradeAction = () => { };
            ItemElementUI row = World.Row(element);

            // The row's name is the stack count in brackets followed by the item name, the price
            // gets a c suffix, and the tooltip uses the name as its topic.
            Assert.Equal("[20]Wood", World.Field<Text>(row, "itemNameText").text);
            Assert.Equal("15c", World.Field<Text>(row, "itemPriceText").text);
            Assert.Equal(("Wood", "tip"), (World.Field<UITooltip>(row, "tooltip").m_topic, World.Field<UITooltip>(row, "tooltip").m_text));
            World.Field<Button>(row, "button").onClick.Invoke();
            Assert.True(clicked);
            Assert.Same(element.tradeAction, row.onTrade);
            // The slider's maximum is the stack of 20, replacing the 100 that World.Row set, and
            // the slider starts at 1. A new row plays the deselected animator state.
            Assert.Equal((20f, 1f), (World.Field<Slider>(row, "tradeAmountSlider").maxValue, World.Field<Slider>(row, "tradeAmountSlider").value));
            Assert.True(World.Field<GameObject>(row, "statusInfoArea").activeSelf);
            Assert.Equal(Color.white, World.Field<Text>(row, "itemNameText").color);
            Assert.Equal("Base Layer.ItemElementDeselected", World.Field<Animator>(row, "baseAnimator").playedState);

            // World.Row caps names at 12 characters. "[3]Blackmetal Axe" has 17, so it is cut to 9
            // and "..." is added, giving "[3]Blackm..." at exactly 12. A nine-digit price shows
            // only its first four digits, then "..." and the c.
            ItemElementUI longRow = World.Row(Element("Blackmetal Axe", 123456789, ItemElementTypes.Player, 3));
            Assert.Equal("[3]Blackm...", World.Field<Text>(longRow, "itemNameText").text);
            Assert.Equal("1234...c", World.Field<Text>(longRow, "itemPriceText").text);
        }

        [Fact]
        public void ARowIsGreyWhenItsPriceCannotBePaid()
        {
            // Buying from the trader: the item image is grey when the player's 10 coins are below
            // the price of 20, and white once the coins equal it.
            StoreGui.instance.m_playerCoins = 10;
            Assert.Equal(Color.gray, World.Field<Image>(World.Row(Element("Axe", 20, ItemElementTypes.Trader)), "itemImage").color);
            StoreGui.instance.m_playerCoins = 20;
            Assert.Equal(Color.white, World.Field<Image>(World.Row(Element("Axe", 20, ItemElementTypes.Trader)), "itemImage").color);
            // With TraderHasCoins off, the same under-funded purchase shows white.
            Set("TraderHasCoins", false);
            StoreGui.instance.m_playerCoins = 10;
            Assert.Equal(Color.white, World.Field<Image>(World.Row(Element("Axe", 20, ItemElementTypes.Trader)), "itemImage").color);

            // Selling to the trader, still with TraderHasCoins off: the price text is grey at 19
            // trader coins for a price of 20, and white at exactly 20.
            Trader_Patches.traderCoins = 19;
            Assert.Equal(Color.gray, World.Field<Text>(World.Row(Element("Axe", 20, ItemElementTypes.Player)), "itemPriceText").color);
            Trader_Patches.traderCoins = 20;
            Assert.Equal(Color.white, World.Field<Text>(World.Row(Element("Axe", 20, ItemElementTypes.Player)), "itemPriceText").color);
        }

        [Fact]
        public void TheTradeAmountIsClampedAndKeptTogether()
        {
            ItemElement element = Element("Wood", 15, ItemElementTypes.Player, 20);
            // The trade price depends on the selected element, so this row is selected before it
            // is built; with none selected the price shows 0c, as the end of this test checks.
            ItemElementUIListView.selectedItemElement = element;
            ItemElementUI row = World.Row(element);
            Text tradePrice = World.Field<Text>(row, "tradePriceSliderText");

            // An amount above the stack of 20 is clamped to 20, and the input field, slider and
            // price all agree: 20 × 15 = 300c.
            row.UpdateTradeAmount("50");
            Assert.Equal(("20", 20f, "300c"), (World.Field<InputField>(row, "tradeAmountInputField").text, World.Field<Slider>(row, "tradeAmountSlider").value, tradePrice.text));
            // Zero is raised to the minimum of 1, priced at 15c; 3 then gives 45c.
            row.UpdateTradeAmount("0");
            Assert.Equal(("1", "15c"), (World.Field<InputField>(row, "tradeAmountInputField").text, tradePrice.text));
            row.UpdateTradeAmount("3");
            Assert.Equal("45c", tradePrice.text);
            ItemElementUIListView.selectedItemElement = null;
            row.UpdateTradePrice();
            Assert.Equal("0c", tradePrice.text);
        }

        [Fact]
        public void ClickingARowSelectsItAndTurningItOffClearsIt()
        {
            // Clearing the static current row first keeps a row selected in an earlier test from
            // receiving triggers here.
            ItemElementUI.SetCurrentItemElementUI(null);
            ItemElementUI first = World.Row(Element("Wood", 1, ItemElementTypes.Trader));
            ItemElementUI second = World.Row(Element("Stone", 1, ItemElementTypes.Trader));
            Animator firstAnimator = World.Field<Animator>(first, "baseAnimator");
            Animator secondAnimator = World.Field<Animator>(second, "baseAnimator");

            // Switching from the first row to the second fires Deactivate on the old row and
            // Activate on the new one.
            ItemElementUI.SetCurrentItemElementUI(first);
            ItemElementUI.SetCurrentItemElementUI(second);
            Assert.Equal(new[] { "Deactivate" }, firstAnimator.triggers);
            Assert.Equal(new[] { "Activate" }, secondAnimator.triggers);
            secondAnimator.triggers.Clear();
            // Selecting the row that is already current fires no trigger.
            ItemElementUI.SetCurrentItemElementUI(second);
            Assert.Empty(secondAnimator.triggers);

            // Turning off the selected row's GameObject clears the static current element.
            second.gameObject.SetActive(false);
            Assert.Null(ItemElementUI.CurrentItemElement);
        }
    }
}
