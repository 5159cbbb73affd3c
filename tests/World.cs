/*
 * Runs in a static constructor that fires on the first use of any World member, so both test
 * classes share one game, one local player and one pair of plug-in instances. Every test changes
 * this shared static state, so test parallelization is turned off for the assembly. Field and
 * MountSetting reach private members by reflection, and Row builds a trade-list row from its
 * prefab.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BetterTrader;
using MountUp;
using UnityEngine;
using UnityEngine.UI;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // The host's part, done once a run: config files, both plug-ins loaded, the game started.
    public static class World
    {
        public static readonly Player You;
        public static readonly Mount MountUpPlugin;
        // The settings as the plug-ins bound them, before any test changed one.
        public static readonly Dictionary<string, object> LoadedSettings;

        static World()
        {
            // The files must exist before the plug-in components are added below; the loaded
            // TraderBaseCoinAmount of 500 comes only from this file.
            Directory.CreateDirectory("BepInEx/config");
            File.WriteAllText("BepInEx/config/BetterTrader.cfg", "[General]\n# from the file\nTraderBaseCoinAmount = 500\n");
            File.WriteAllText("BepInEx/config/Ralnelor.MountUp.cfg", "[General]\nCanMountPlayer = true\n");
            GameObject manager = new GameObject("BepInEx_Manager");
            manager.AddComponent<BetterTrader.BetterTrader>();
            MountUpPlugin = manager.AddComponent<Mount>();
            GameObject main = new GameObject("_GameMain");
            main.AddComponent<EnvMan>();
            main.AddComponent<StoreGui>();
            main.AddComponent<Game>().Start();
            // Setting Player.m_localPlayer makes You the game's local player.
            You = Player.m_localPlayer = Character.Create<Player>("Player", "You");
            LoadedSettings = BetterTrader.BetterTrader.GeneralConfigurations.ToDictionary(kv => kv.Key, kv => kv.Value.BoxedValue);
            // Each private static config entry on Mount is added under its field name, which is
            // why the mount tests use names like canMountPlayer rather than the file's
            // CanMountPlayer.
            foreach (FieldInfo field in typeof(Mount).GetFields(BindingFlags.NonPublic | BindingFlags.Static).Where(f => typeof(ConfigEntryBase).IsAssignableFrom(f.FieldType)))
            {
                LoadedSettings[field.Name] = ((ConfigEntryBase)field.GetValue(null)).BoxedValue;
            }
        }

        /// <summary>
        /// GetField finds only private fields declared on the target's own runtime type; an unknown
        /// name makes it return null, and the call then throws.
        /// </summary>
        public static T Field<T>(object target, string name) => (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);

        /// <summary>
        /// Returns the live entry, so setting its BoxedValue changes the plug-in's behaviour until
        /// a test sets it back.
        /// </summary>
        public static ConfigEntryBase MountSetting(string name) => (ConfigEntryBase)typeof(Mount).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        // A trade-list row as its prefab is loaded, showing the element.
        public static ItemElementUI Row(ItemElement element)
        {
            ItemElementUI row = GameObject.LoadPrefab<ItemElementUI>("ItemElementUI");
            // The 12-character name limit and the slider maximum of 100 are set before Initialize,
            // which then replaces the maximum with the element's stack.
            typeof(ItemElementUI).GetField("maxNameLength", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(row, 12);
            Field<Slider>(row, "tradeAmountSlider").maxValue = 100;
            row.Initialize(element);
            return row;
        }
    }
}
