// The host's part: loads both plug-ins as the mod loader does, starts the game, makes the world,
// then reads one command a line from standard input and prints what it changed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BetterTrader;
using MountUp;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Printed for any first word Run does not know; command words must match case exactly,
        /// while target names need not.
        /// </summary>
        private const string Commands = @"commands:
  morning                                     the day turns
  coins N                                     you now hold N coins
  row trader|player NAME PRICE [STACK] [equipped]   a new trade-list row, clicked
  amount [TEXT]                               type TEXT into the selected row's amount field, or clear it
  close                                       the trade list closes
  mount TARGET                                hold LeftShift and interact (Lox, Wolf, Boar or Friend)
  interact TARGET                             interact without the key
  friend TARGET                               Friend sits on TARGET as its rider
  move X Z [run]                              one frame of your controls, 0.25 s after the last
  do attack|block|jump|crouch                 one frame with that action
  checkrun DT                                 the game's run check for DT seconds
  detach                                      you get up
  die                                         you die";

        /// <summary>
        /// Rows of the open trade list in the order they were added; close deactivates and forgets
        /// them all, and AddRow prints them all after each addition.
        /// </summary>
        private static readonly List<ItemElementUI> rows = new List<ItemElementUI>();
        /// <summary>
        /// Case-insensitive, so 'lox' and 'LOX' both find the Lox; an unknown name throws
        /// KeyNotFoundException, which Main prints as an error.
        /// </summary>
        private static readonly Dictionary<string, Character> targets = new Dictionary<string, Character>(StringComparer.OrdinalIgnoreCase);
        private static Player you;

        /// <summary>
        /// Plug-ins are added first because the stub's AddComponent runs Awake at once, so their
        /// settings are bound and their patches applied before EnvMan, StoreGui and the characters
        /// exist. EnvMan and StoreGui set their static instance in Awake, which Run relies on.
        /// </summary>
        public static void Main()
        {
            GameObject manager = new GameObject("BepInEx_Manager");
            manager.AddComponent<BetterTrader.BetterTrader>();
            manager.AddComponent<Mount>();
            Console.WriteLine("Loaded plug-ins: BetterTrader (BepInEx/config/BetterTrader.cfg), MountUp (BepInEx/config/Ralnelor.MountUp.cfg)");

            GameObject main = new GameObject("_GameMain");
            main.AddComponent<EnvMan>();
            main.AddComponent<StoreGui>();
            // Start is called here by hand because the stub has no frame loop.
            main.AddComponent<Game>().Start();

            // m_localPlayer is set before any other character is made.
            you = Player.m_localPlayer = Character.Create<Player>("Player", "You");
            targets["Friend"] = Character.Create<Player>("Player", "Friend");
            targets["Friend"].transform.position = new Vector3(20f, 0f, 0f);
            string[] species = { "Lox", "Wolf", "Boar" };
            for (int i = 0; i < species.Length; i++)
            {
                // Passing true makes them tamed; Create gives every non-Player a BaseAI and a
                // Tameable, and the Tameable is what interact and mount reach.
                targets[species[i]] = Character.Create<Character>(species[i], species[i], true);
                // The creatures stand in a row at z 5: i of 0, 1 and 2 give x of -5, 0 and 5 for
                // Lox, Wolf and Boar, while Friend stands apart at x 20.
                targets[species[i]].transform.position = new Vector3(i * 5f - 5f, 0f, 5f);
            }
            Console.WriteLine("World: you, Friend and the tamed Lox, Wolf and Boar. Type a command; an unknown one lists them.");

            string line;
            // ReadLine gives null at end of input, which ends the program.
            while ((line = Console.ReadLine()) != null)
            {
                // A run of spaces counts as one separator, and a blank line is skipped.
                string[] args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (args.Length == 0) continue;
                try
                {
                    Run(args);
                }
                catch (Exception e)
                {
                    // A failing command, such as one with a missing argument, an unknown target or
                    // an unparsable number, is printed and the loop goes on. An exception thrown
                    // inside a call made through reflection, such as the stub's Awake or a routed
                    // RPC handler, arrives wrapped in TargetInvocationException, so one level of
                    // InnerException is unwrapped to reach the useful message.
                    Console.WriteLine("error: " + (e.InnerException ?? e).Message);
                }
            }
        }

        private static void Run(string[] args)
        {
            switch (args[0])
            {
                case "morning":
                    // Raises the morning, then prints the day counters, the pending price flag,
                    // the trader's coins and the coins label so their change is visible.
                    EnvMan.instance.OnMorning();
                    Console.WriteLine($"days since coin restock {BetterTrader.BetterTrader.daysSinceLastTraderCoinsRefresh}, since price change {BetterTrader.BetterTrader.daysSinceLastTraderPriceFluctuation}; new prices pending {BetterTrader.BetterTrader.shouldFluctuateTraderPrices}; trader coins {Trader_Patches.traderCoins}, coins label '{BetterTrader.BetterTrader.TraderCoinsText.text}'");
                    break;
                case "coins":
                    // The stub's GetPlayerCoins returns this field, so this sets what any code
                    // asking for the player's coins gets.
                    StoreGui.instance.m_playerCoins = int.Parse(args[1]);
                    Console.WriteLine($"you hold {StoreGui.instance.m_playerCoins} coins");
                    break;
                case "row":
                    AddRow(args);
                    break;
                case "amount":
                    if (ItemElementUI.CurrentItemElement == null)
                    {
                        Console.WriteLine("no row is selected");
                        break;
                    }
                    // Without a TEXT argument the empty string is passed, which is how the field
                    // is cleared.
                    ItemElementUI.CurrentItemElement.UpdateTradeAmount(args.Length > 1 ? args[1] : "");
                    PrintAmount(ItemElementUI.CurrentItemElement);
                    break;
                case "close":
                    // In the stub, deactivating runs OnDisable on each of the object's components,
                    // so the rows can react to closing; the selected row printed afterwards shows
                    // whether closing cleared the selection.
                    rows.ForEach(row => row.gameObject.SetActive(false));
                    rows.Clear();
                    Console.WriteLine("selected row: " + (ItemElementUI.CurrentItemElement == null ? "none" : Get<Text>(ItemElementUI.CurrentItemElement, "itemNameText").text));
                    break;
                case "mount":
                case "interact":
                    // LeftShift is held only around the Interact call and released right after it,
                    // so later commands see the key up; for interact the Remove does nothing.
                    if (args[0] == "mount") Input.heldKeys.Add(KeyCode.LeftShift);
                    // The stub's Interact looks for a Tameable on the target or its parents; if it
                    // finds none, nothing happens.
                    you.Interact(targets[args[1]].gameObject, false);
                    Input.heldKeys.Remove(KeyCode.LeftShift);
                    PrintMount();
                    break;
                case "friend":
                    Character target = targets[args[1]];
                    // Records Friend's id under the target's rider key, then moves Friend to the
                    // visual's last child, which is Body unless a child has been added to the
                    // visual since.
                    ZDOMan.instance.GetZDO(target.GetZDOID()).Set("rider", targets["Friend"].GetZDOID());
                    Transform visual = target.GetVisual().transform;
                    targets["Friend"].transform.position = visual.GetChild(visual.childCount - 1).position;
                    PrintMount();
                    break;
                case "move":
                    // Invariant culture makes '0.5' parse whatever the machine's locale; 'run' may
                    // appear anywhere after the numbers.
                    Frame(new Vector3(float.Parse(args[1], CultureInfo.InvariantCulture), 0f, float.Parse(args[2], CultureInfo.InvariantCulture)), args.Contains("run"), "");
                    break;
                case "do":
                    // An action word other than the four listed gives a frame with no action at
                    // all.
                    Frame(Vector3.zero, false, args[1]);
                    break;
                case "checkrun":
                    // Uses the move direction left by the last move or do command.
                    you.CheckRun(you.m_moveDir, float.Parse(args[1], CultureInfo.InvariantCulture));
                    PrintMount();
                    break;
                case "detach":
                    you.AttachStop();
                    PrintMount();
                    break;
                case "die":
                    you.OnDeath();
                    PrintMount();
                    break;
                default:
                    Console.WriteLine(Commands);
                    break;
            }
        }

        /// <summary>
        /// The arguments are row, type, name and price, then an optional stack and the word
        /// equipped in any later place. 'row trader Sword 50 3' gives a stack of 3. 'row player
        /// Shield 20 equipped' cannot parse 'equipped' as a stack, so the stack is 1 and the item
        /// is equipped.
        /// </summary>
        private static void AddRow(string[] args)
        {
            ItemElementUI row = GameObject.LoadPrefab<ItemElementUI>("ItemElementUI");
            // maxNameLength is private, so it is set through reflection before Initialize runs;
            // LoadPrefab has already given every [SerializeField] widget field its own child
            // object.
            typeof(ItemElementUI).GetField("maxNameLength", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(row, 12);
            Get<Slider>(row, "tradeAmountSlider").maxValue = 100;

            // ignoreCase is true, so 'trader' and 'Trader' both parse; a word that is not a member
            // throws ArgumentException.
            ItemElementTypes type = (ItemElementTypes)Enum.Parse(typeof(ItemElementTypes), args[1], true);
            int price = int.Parse(args[3]);
            ItemElement element = new ItemElement(args[2], null, price, $"{args[2]} for {price} coins", type)
            {
                itemData = new ItemDrop.ItemData { m_stack = args.Length > 4 && int.TryParse(args[4], out int stack) ? stack : 1, m_equiped = args.Contains("equipped") }
            };
            // Selecting sets both the list view's static selectedItemElement and the current row,
            // keeping the two in step.
            element.buttonAction = () =>
            {
                ItemElementUIListView.selectedItemElement = element;
                ItemElementUI.SetCurrentItemElementUI(row);
            };
            element.tradeAction = () => Debug.Log("Traded " + element.name);
            rows.Add(row);
            row.Initialize(element);
            // Clicks the new row at once, as the row command promises, before its state is
            // printed.
            Get<Button>(row, "button").onClick.Invoke();

            Text name = Get<Text>(row, "itemNameText");
            // The name counts as grey only when its colour equals Color.gray exactly, since record
            // struct equality compares all four channels.
            Console.WriteLine($"row '{name.text}', price '{Get<Text>(row, "itemPriceText").text}', {(name.color == Color.gray ? "grey" : "white")}, equipped status {(Get<GameObject>(row, "statusInfoArea").activeSelf ? "shown" : "hidden")}");
            PrintAmount(row);
            // Every row is printed, so the new selection's effect on earlier rows, including their
            // triggers and played animation state, can be seen.
            for (int i = 0; i < rows.Count; i++)
            {
                Animator animator = Get<Animator>(rows[i], "baseAnimator");
                Console.WriteLine($"  row {i + 1} '{Get<Text>(rows[i], "itemNameText").text}': {(rows[i] == ItemElementUI.CurrentItemElement ? "selected" : "not selected")}, triggers [{string.Join(", ", animator.triggers)}], played {animator.playedState ?? "nothing"}");
            }
        }

        private static void PrintAmount(ItemElementUI row)
        {
            Slider slider = Get<Slider>(row, "tradeAmountSlider");
            Console.WriteLine($"amount field '{Get<InputField>(row, "tradeAmountInputField").text}', slider {slider.value} of {slider.maxValue}, trade price '{Get<Text>(row, "tradePriceSliderText").text}'");
        }

        /// <summary>
        /// Time moves on 0.25 s before the controls are applied, so code that compares Time.time
        /// sees four frames a second. The other SetControls flags (attack hold, secondary attack,
        /// block hold and auto run) are always false.
        /// </summary>
        private static void Frame(Vector3 movedir, bool run, string action)
        {
            Time.time += 0.25f;
            you.SetControls(movedir, action == "attack", false, false, action == "block", false, action == "jump", action == "crouch", run, false);
            PrintMount();
        }

        /// <summary>
        /// Prints the MountUp statics and your attachment, collider and stamina, then one line for
        /// each creature; Friend is a Player, so he is left out of the creature lines.
        /// </summary>
        private static void PrintMount()
        {
            CapsuleCollider collider = you.m_collider;
            Console.WriteLine($"you: mounted {Mount.isMounted}, passenger {Mount.isPassenger}, mount {Mount.mount?.GetHoverName() ?? "none"}, attached to {you.m_attachPoint?.name ?? "nothing"}, move {you.m_moveDir}, stamina {you.m_stamina:0.##}, collider height {collider.height} centre {collider.center}");
            foreach (Character creature in targets.Values.Where(c => !(c is Player)))
            {
                ZDO zdo = ZDOMan.instance.GetZDO(creature.GetZDOID());
                Console.WriteLine($"  {creature.GetHoverName()}: AI {(creature.GetBaseAI().enabled ? "on" : "off")}, rider {NameOf(zdo.GetZDOID("rider"))}, passenger {NameOf(zdo.GetZDOID("passenger"))}, move {creature.m_moveDir}, look {creature.m_lookDir}, run {creature.m_run}");
            }
        }

        /// <summary>
        /// A key that was never set reads as ZDOID.None, whose id is 0; the stub numbers ZDOs from
        /// 1, so no instance matches and the name is 'none'.
        /// </summary>
        private static string NameOf(ZDOID id) => ZNetScene.instance.FindInstance(id)?.GetComponent<Character>().GetHoverName() ?? "none";

        /// <summary>
        /// Reads a private instance field of the row by name; a wrong name makes GetField return
        /// null and the call throw NullReferenceException, which Main prints.
        /// </summary>
        private static T Get<T>(ItemElementUI row, string field) => (T)typeof(ItemElementUI).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(row);
    }
}
