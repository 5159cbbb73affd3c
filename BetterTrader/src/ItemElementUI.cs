using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

namespace BetterTrader
{
    /// <summary>
    /// This class represents an item element in a list view.
    /// </summary>
    public class ItemElementUI : MonoBehaviour
    {
        /// <summary>
        /// The currently selected item element.
        /// </summary>
        public static ItemElementUI CurrentItemElement;

        [SerializeField]
        private Text itemNameText;

        [SerializeField]
        private Image itemImage;

        [SerializeField]
        private Text itemPriceText;

        [SerializeField]
        private UITooltip tooltip;

        [SerializeField]
        private Button button;

        [SerializeField]
        private int maxNameLength;

        [SerializeField]
        private Slider tradeAmountSlider;

        [SerializeField]
        private Image tradeAmountSliderFill;

        [SerializeField]
        private InputField tradeAmountInputField;

        [SerializeField]
        private Text tradePriceSliderText;

        [SerializeField]
        private Animator baseAnimator;

        [SerializeField]
        private GameObject statusInfoArea;

        [SerializeField]
        private Text statusInfoText;

        private bool initializedListener = false;

        [SerializeField]
        private GameObject selectionIndicator;

        [HideInInspector]
        public UnityAction onTrade;

        [HideInInspector]
        public float anchorPositionYOrigin;
        
        /// <summary>
        /// Clears the static selection so it never points at a row that is no longer shown.
        /// </summary>
        private void OnDisable()
        {
            if (CurrentItemElement == this) CurrentItemElement = null;
        }

        /// <summary>
        /// This method initializes the item element UI.
        /// </summary>
        /// <param name="itemElement"> The item element to display.</param>
        public void Initialize(ItemElement itemElement)
        {
            // set the ui component values
            // Player rows prefix the stack size, e.g. "[20]Wood", before truncation to
            // maxNameLength.
            this.itemNameText.text = StringUtils.GetWithEllipsis((itemElement.type == ItemElementTypes.Player?$"[{itemElement.itemData.m_stack}]":string.Empty)+itemElement.name, this.maxNameLength);
            this.itemImage.sprite = itemElement.icon;
            // The price is cut to 7 characters before the coin suffix is added.
            this.itemPriceText.text = StringUtils.GetWithEllipsis(itemElement.price.ToString(), 7)+"c";
            this.tooltip.m_topic = itemElement.name;
            this.tooltip.m_text = itemElement.tooltip;

            // remove the listeners
            this.button.onClick.RemoveAllListeners();

            // set the button's onClick listener
            this.button.onClick.AddListener(itemElement.buttonAction);

            // set the onTrade action
            this.onTrade = itemElement.tradeAction;

            // set the max value of the trade amount slider if the item type is a player item element
            if (itemElement.type == ItemElementTypes.Player) this.tradeAmountSlider.maxValue = itemElement.itemData.m_stack;

            // set the status info area active based on whether or not the item is equipped
            this.statusInfoArea.SetActive(itemElement.itemData.m_equiped);

            // update the tint for the image and text
            this.UpdateTint(
                (itemElement.type == ItemElementTypes.Trader && (bool)BetterTrader.GeneralConfigurations["TraderHasCoins"].BoxedValue && StoreGui_Patches.GetPlayerCoinsReversePatch(StoreGui.instance) < itemElement.price) ||
                (itemElement.type == ItemElementTypes.Player && Trader_Patches.traderCoins < itemElement.price)
            );

            // update the trade amount section
            this.UpdateTradeAmount(1);
            // Recomputed again here, even though UpdateTradeAmount already does it, so the label
            // matches the selection state as set by the lines below.
            this.UpdateTradePrice();

            // Rows get reused for different elements, so a row that is not the selected one must
            // be forced to the deselected pose and lose the static selection.
            if (itemElement == ItemElementUIListView.selectedItemElement) SetCurrentItemElementUI(this);
            else
            {
                // Normalized time 1 jumps straight to the end of the deselect animation, so it
                // does not play visibly.
                this.baseAnimator.Play("Base Layer.ItemElementDeselected", 0, 1f);
                if (CurrentItemElement == this) CurrentItemElement = null;
            }
        }
        public void UpdateTint(bool tinted)
        {
            Color color = tinted ? Color.gray : Color.white;
            this.itemImage.color = color;
            this.itemNameText.color = color;
            this.itemPriceText.color = color;
            this.tradeAmountSliderFill.color = color;
        }
        public void UpdateTradeAmount(float tradeAmount)
        {
            // Keeps the amount between 1 and maxValue; for player rows maxValue is the stack size,
            // e.g. input 50 on a stack of 20 becomes 20.
            tradeAmount = Mathf.Clamp(tradeAmount, 1, this.tradeAmountSlider.maxValue);
            // The WithoutNotify setters stop the input field and the slider from calling back into
            // each other.
            this.tradeAmountInputField.SetTextWithoutNotify(tradeAmount.ToString());
            this.tradeAmountSlider.SetValueWithoutNotify(tradeAmount);
            UpdateTradePrice();
        }
        public void UpdateTradeAmount(string tradeAmount) => UpdateTradeAmount(float.TryParse(tradeAmount, out float amount) ? amount : 1);

        /// <summary>
        /// Uses the selected element's price, not this row's; e.g. amount 3 at price 15 shows
        /// "45c", and with no selection it shows "0c".
        /// </summary>
        public void UpdateTradePrice() => this.tradePriceSliderText.text = $"{GetTradeAmount() * ItemElementUIListView.selectedItemElement?.price ?? 0}c";

        public int GetTradeAmount() => Mathf.RoundToInt(this.tradeAmountSlider.value);

        public void SetSelectionIndicatorActive(string trigger) => this.baseAnimator.SetTrigger(trigger);

        private static void DisablePreviousTraderItemElement()
        {
            if (CurrentItemElement != null)
            {
                CurrentItemElement.baseAnimator.ResetTrigger("Activate");
                CurrentItemElement.SetSelectionIndicatorActive("Deactivate");
            }
        }

        /// <summary>
        /// Re-selecting the current row returns early, so its Activate trigger is not fired twice.
        /// Passing null deactivates the previous row and clears the selection.
        /// </summary>
        public static void SetCurrentItemElementUI(ItemElementUI newItemElement)
        {
            if (CurrentItemElement == newItemElement) return;
            DisablePreviousTraderItemElement();
            newItemElement?.SetSelectionIndicatorActive("Activate");
            CurrentItemElement = newItemElement;
            CurrentItemElement?.UpdateTradePrice();
        }

        /// <summary>
        /// Instance wrapper so the static selector can be bound from the Inspector.
        /// </summary>
        public void SetCurrentItemElementInspectorWrapperUI(ItemElementUI newItemElement)
        {
            SetCurrentItemElementUI(newItemElement);
        }
    }
}
