using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using LandeRen.Core;
using LandeRen.TranslationLoader;
using RoleplayNPCs;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// Harmony patches and the adapter's static fields are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LandeRen.RoleplayNPCsAdapter.Tests
{
    public class AdapterTests
    {
        /// <summary>
        /// Resolved against the test output folder, so the sample must be copied there;
        /// File.ReadAllText inside the readers throws FileNotFoundException if it is not.
        /// </summary>
        private static readonly string Sample = Path.Combine(AppContext.BaseDirectory, "hungarian.json");
        private static readonly Assembly Roleplay = typeof(RoleplayNPCsPlugin).Assembly;

        // Past the pinned hash, Adapter.Load builds its bridge from the package's translations like this.
        private static TranslationBridge Bridge()
        {
            // Each call rereads the file and builds a fresh bridge, so no test sees another's
            // bridge; a file without a translations object throws from GetProperty before the
            // constructor runs.
            return new TranslationBridge(Roleplay, Packages.ReadTranslations(Sample));
        }

        private static string Snapshot(params string[] enRuName)
        {
            return "@rpnpcd|" + string.Join("|", enRuName.Select(value => Convert.ToBase64String(Encoding.UTF8.GetBytes(value))));
        }

        // As the mod loader does: the plug-in on a game object (Awake runs), entered under its guid.
        private static T Start<T>() where T : BaseUnityPlugin, new()
        {
            // AddComponent sends Awake before the table entry is written, so Awake finds its own
            // guid absent; a type without BepInPlugin gives null from GetCustomAttribute and the
            // GUID read throws.
            T plugin = new GameObject().AddComponent<T>();
            // The indexer overwrites, so starting a type twice replaces its entry instead of
            // throwing.
            Chainloader.PluginInfos[typeof(T).GetCustomAttribute<BepInPlugin>().GUID] = new PluginInfo { Instance = plugin };
            return plugin;
        }

        [Fact]
        public void AwakeRegistersTheAdapterWithTheLoaderOrLogsWhyItIsDisabled()
        {
            StringWriter log = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(log);
            try
            {
                // The table is static and other tests start plug-ins too; clearing it makes sure
                // the RoleplayNPCs guid is absent for the first Plugin start.
                Chainloader.PluginInfos.Clear();
                Start<LandeRenPlugin>();
                Start<Plugin>();
                // Expected while only the loader's guid is in the table.
                Assert.Contains("RoleplayNPCsAdapter disabled: ", log.ToString());
                Start<RoleplayNPCsPlugin>();
                Start<Plugin>();
                // The same type is started again after RoleplayNPCs is entered; the log is never
                // reset, so this check searches everything written so far, the earlier disabled
                // line included.
                Assert.Contains("registered; waiting for Loader package dispatch.", log.ToString());
                // Dispatch catches any exception and logs the file name and message, so a Load
                // failure on the pinned hash arrives through LogError as "hungarian.json:
                // Unsupported DLL hash: LandeRen.dll" rather than as a thrown error.
                LandeRenPlugin.Adapters.Dispatch(Sample);
                Assert.Contains("hungarian.json: Unsupported DLL hash: LandeRen.dll", log.ToString());
            }
            finally
            {
                // Restores the console even when an assertion fails, since the writer is
                // process-wide.
                Console.SetOut(console);
            }
        }

        [Fact]
        public void LoadRefusesAWrongHeaderThenStopsAtThePinnedLoaderHash()
        {
            Adapter adapter = new Adapter(Roleplay);
            // Only the language changes between the two Load calls, so German alone is what makes
            // the first one refused.
            Package package = new Package { SchemaVersion = 1, Game = "valheim", Adapter = Adapter.AdapterId, Language = "German" };
            // Assert.Throws checks the exact type, so a subclass of InvalidDataException would
            // fail the test.
            Assert.Throws<InvalidDataException>(() => adapter.Load(package, ignored => { }, ignored => { }));
            package.Language = "Hungarian";
            // With Hungarian the header is accepted, and Load is expected to stop at the loader
            // assembly's hash with exactly this message.
            Assert.Equal("Unsupported DLL hash: LandeRen.dll", Assert.Throws<InvalidOperationException>(() => adapter.Load(package, ignored => { }, ignored => { })).Message);
        }

        [Fact]
        public void VerifyRefusesAnAssemblyWithoutTheContract()
        {
            Compatibility.Verify(Roleplay);
            Exception error = Assert.Throws<InvalidOperationException>(() => Compatibility.Verify(typeof(Adapter).Assembly));
            Assert.StartsWith("RoleplayNPCs translation contract incompatible", error.Message);
        }

        [Fact]
        public void TranslateGivesHungarianForEachKindOfLineOnlyWhenHungarianIsSelected()
        {
            TranslationBridge bridge = Bridge();
            // A plain line with an entry in the sample is translated when Hungarian is selected.
            Assert.Equal("Jó napot.", bridge.Translate("Good day.", "Hungarian", "Good day."));
            string welcome = "@rpnpcg|1|?|" + Snapshot("Welcome, {name}! I am your {speaker:host|hostess|host}.", "Добро пожаловать, {name}! Я {speaker:ваш хозяин|ваша хозяйка|ваш хозяин}.", "Ásta");
            Assert.Equal("Isten hozott, Ásta! Én vagyok a háziasszonyod.", bridge.Translate(welcome, "Hungarian", "x"));
            // An event line carries its id, then the name; the expected Hungarian has Bjorn in it.
            Assert.Equal("Bjorn csatlakozott a településhez.", bridge.Translate("@rpnpc|arrival|Bjorn", "Hungarian", "x"));
            // With English selected, the text comes back unchanged.
            Assert.Equal("Good day.", bridge.Translate("Good day.", "English", "Good day."));
            // Where there is no translation, the expected result is the third argument: "Hello?"
            // for a plain line and "x" for an event id the catalog lacks.
            Assert.Equal("Hello?", bridge.Translate("Hello?", "Hungarian", "Hello?"));
            Assert.Equal("x", bridge.Translate("@rpnpc|unknown|Bjorn", "Hungarian", "x"));
        }

        [Fact]
        public void CatalogSkipsChangedRowsTakesChosenKeysDropsConflictsAndAddsExtraSnapshots()
        {
            CatalogTranslationIndex index = Bridge().Index;
            // The expected counts come from the sample's contents: six rows mapped, two skipped.
            Assert.Equal(6, index.MappedRows);
            Assert.Equal(2, index.SkippedRows);
            // Snapshot takes an English and Russian pair and gives true, with the Hungarian, only
            // for a pair the index holds; on false, hu is not checked.
            Assert.False(index.Snapshot("Safe travels, friend.", "Счастливого пути, друг.", out string hu));
            Assert.True(index.Snapshot("Yes.", "Да.", out hu));
            Assert.Equal("Igen.", hu);
            Assert.False(index.Snapshot("Thanks.", "Спасибо.", out hu));
            Assert.True(index.Snapshot("The hearth is warm.", "Очаг тёплый.", out hu));
            Assert.Equal("A tűzhely meleg.", hu);
        }

        [Fact]
        public void BridgeRefusesPlaceholderMismatchAndMarkup()
        {
            // Each constructor is expected to throw InvalidDataException before a bridge exists;
            // only the start of each message is checked.
            Exception mismatch = Assert.Throws<InvalidDataException>(() => new TranslationBridge(Roleplay, new Dictionary<string, string> { { "rpnpc_welcome", "Isten hozott, {name}!" } }));
            Assert.StartsWith("Placeholder mismatch", mismatch.Message);
            // A value wrapped in <b> tags is expected to be refused as invalid.
            Exception markup = Assert.Throws<InvalidDataException>(() => new TranslationBridge(Roleplay, new Dictionary<string, string> { { "Good day.", "<b>Jó napot.</b>" } }));
            Assert.StartsWith("Invalid translation value", markup.Message);
        }
    
        private static Button Button(string label)
        {
            // The label sits on a child object: GameObject(parent) adds itself to the parent's
            // children, and GetComponentInChildren looks at the button's own components first,
            // then each child, so it finds this TMP_Text.
            Button button = new GameObject().AddComponent<Button>();
            new GameObject(button.gameObject).AddComponent<TMP_Text>().text = label;
            return button;
        }

        private static Container Container(string name)
        {
            Container container = new GameObject().AddComponent<Container>();
            container.m_name = name;
            return container;
        }

        private static string[] Shown(InventoryGui gui, Container container)
        {
            gui.m_currentContainer = container;
            gui.UpdateContainer(null);
            return new[] { gui.m_containerName, gui.m_takeAllButton.GetComponentInChildren(typeof(TMP_Text), true), gui.m_stackAllButton.GetComponentInChildren(typeof(TMP_Text), true) }.Select(label => ((TMP_Text)label).text).ToArray();
        }

        [Fact]
        public void UiRoutesShowHungarianUntilStopPutsTheEnglishBack()
        {
            Localization.instance.SetLanguage("Hungarian");
            List<string> warnings = new List<string>();
            // Patches made under this id are removed in the finally block by
            // UnpatchAll(harmony.Id), which leaves other owners' patches in place.
            Harmony harmony = new Harmony("tests.ui");
            try
            {
                // Warnings go into the list, which must stay empty through the Hungarian checks.
                RoleplayUiPatches.Install(harmony, Roleplay, Bridge(), warnings.Add);
                Assert.Equal("Lakók", NpcResidentLogbook.Text("Residents", "Жители"));
                Assert.Equal("Bezárás", NpcResidentLogbook.Text("Close", "Закрыть"));
                // Unpatched, ShortLabel(2) returns Labels[2], "Perform"; the test expects the
                // Hungarian label in its place.
                Assert.Equal("Előadás", NpcInteractionMenu.ShortLabel(2));
                NpcWardrobeRpc.ShowMessage("Outfit saved.");
                Assert.Equal("Öltözet elmentve.", MessageHud.instance.LastMessage);
                // Localize reads the word under the key after '$'; with no word registered, it
                // would return "$rpnpc_inspiration" unchanged.
                Assert.Equal("Ihlet", Localization.instance.Localize("$rpnpc_inspiration"));
                Assert.Equal("Települési oklevél", Localization.instance.Localize("$rpnpc_scroll_name"));
                InventoryGui gui = new GameObject().AddComponent<InventoryGui>();
                gui.m_containerName = new GameObject().AddComponent<TMP_Text>();
                gui.m_takeAllButton = Button("Take all");
                gui.m_stackAllButton = Button("Stack");
                Container wardrobe = Container("NPC wardrobe");
                // The wardrobe is a container whose game object also carries NpcWardrobe; the
                // plain chest does not.
                wardrobe.gameObject.AddComponent<NpcWardrobe>();
                // Wardrobe, then a plain chest, then the wardrobe again: the labels must turn
                // Hungarian, go back to English and turn Hungarian once more, so switching has to
                // work both ways on the same gui.
                Assert.Equal(new[] { "NPC ruhatár", "Mindet kivesz", "Halmozás" }, Shown(gui, wardrobe));
                Assert.Equal(new[] { "Chest", "Take all", "Stack" }, Shown(gui, Container("Chest")));
                Assert.Equal(new[] { "NPC ruhatár", "Mindet kivesz", "Halmozás" }, Shown(gui, wardrobe));
                Assert.Empty(warnings);

                // Stop is called on a newly made Adapter that installed nothing here, and the
                // checks after it still expect the English texts back.
                new Adapter(Roleplay).Stop();
                // Skip(1) leaves the container name out; only the two button labels are compared.
                Assert.Equal(new[] { "Take all", "Stack" }, Shown(gui, Container("Chest")).Skip(1));
                Assert.Equal("Inspiration", Localization.instance.Localize("$rpnpc_inspiration"));
                Assert.Equal("Settlement Charter", Localization.instance.Localize("$rpnpc_scroll_name"));
                Assert.Equal("Close", NpcResidentLogbook.Text("Close", "Закрыть"));
            }
            finally
            {
                // Runs even on failure, so other tests start with these patches gone and English
                // selected.
                harmony.UnpatchAll(harmony.Id);
                Localization.instance.SetLanguage("English");
            }
        }
    }
}
