/*
 * Drives the Valheim host with typed commands (open a chest, click a panel button, type into a
 * field) and checks panel lines, chest contents, hover text, lights and the world's config files.
 * The constructor restarts the host with the test config before each test, so every test begins
 * with the same chests a, b, c and far. Storage opens a chest, makes it a storage chest,
 * optionally applies tags and closes it; most tests then make c an input chest, whose contents
 * move into storage chests in range when it closes.
 */
using System.IO;
using System.Linq;
using BepInEx;
using Xunit;

namespace StorageNetwork.Tests
{
    /// <summary>One test per job of the Valheim host, each in a fresh world.</summary>
    public class JobTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test starts from a freshly started
        /// host.
        /// </summary>
        public JobTests() { Program.Start(StartupTests.ConfigPath); }

        static string Contents(string chest) => Program.Contents(Program.chests[chest].GetInventory());

        static void Run(params string[] lines) { foreach (string l in lines) Program.Run(l); }

        /// <summary>What the host printed for the commands.</summary>
        internal static string Shown(params string[] lines)
        {
            var shown = new StringWriter();
            TextWriter previous = System.Console.Out;
            System.Console.SetOut(shown);
            try { Run(lines); }
            finally { System.Console.SetOut(previous); }
            return shown.ToString();
        }

        static void Storage(string chest, string tags)
        {
            Run("open " + chest, "click Storage");
            // With null tags the chest stays an untagged storage chest.
            if (tags != null) Run("type " + tags, "click Apply");
            Run("close");
        }

        [Fact]
        public void PanelSetsRoleTagsAndLockAndHoverDescribesTheChest()
        {
            Run("open a");
            Assert.Contains("[Storage]", Program.PanelLines());
            // Revert drops the typed "Wood", leaving the field empty.
            Run("click Storage", "type Wood", "click Revert");
            Assert.Contains("[field 0] ''", Program.PanelLines());
            Run("type Wood, Stone", "click Apply", "click lock");
            // With the lock closed the None and Input roles are disabled and Storage stays active.
            Assert.Equal(new[] { "[lock: closed]", "[None] (disabled)", "[Input] (disabled)", "[Storage] (active)" }, Program.PanelLines().Skip(1).Take(4));
            Run("close");
            Assert.Equal("$piece_chest_wood\n[E] Open\nStorage: Wood, Stone (type locked)", Program.chests["a"].GetHoverText());
            Run("open a", "click lock", "close");
            // Opening the lock again removes "(type locked)" from the hover text.
            Assert.Equal("$piece_chest_wood\n[E] Open\nStorage: Wood, Stone", Program.chests["a"].GetHoverText());
        }

        [Fact]
        public void ClosingAnInputChestSortsByTagRangeAndOverflow()
        {
            Storage("b", "Material");
            Storage("a", "Overflow");
            Storage("far", "Stone");
            // Stone 3 and Wood 5 go into b, which is tagged Material (stone 20 → 23); raspberries
            // go to the overflow chest a; far, though tagged Stone, gets nothing.
            Run("open c", "click Input", "put c Wood 5", "put c Stone 3", "put c Raspberry 4", "close");
            Assert.Equal("", Contents("c"));
            Assert.Equal("Resin x10, Stone x23, Wood x5", Contents("b"));
            Assert.Equal("Wood x30, Raspberry x4", Contents("a"));
            Assert.Equal("", Contents("far"));
        }

        [Fact]
        public void OverviewListsNetworkItemsAndFlashesTheirChests()
        {
            Storage("b", null);
            Run("open c", "click Input", "click Overview");
            string Icons() => string.Join(" ", Program.PanelLines().Where(l => l.StartsWith("<")));
            // The default order lists Resin before Stone; By name then reverses it.
            Assert.Equal("<Resin> <Stone>", Icons());
            Run("click By name");
            Assert.Equal("<Stone> <Resin>", Icons());
            Run("type res");
            Assert.Equal("<Resin>", Icons());
            // Typing an empty string clears the filter, and clicking the entry labelled 20 sets
            // its chest flashing.
            Run("type ", "click 20");
            Assert.Contains("1 chest is flashing until opened.", Program.PanelLines());
            Run("click Stop");
            Assert.DoesNotContain("[Stop]", Program.PanelLines());
        }

        [Fact]
        public void ItemTagRulesReachTheWorldFileAndResetToDefaults()
        {
            Storage("b", null);
            Run("open c", "click Input", "click Item tags", "type Resin", "click Resin", "field 1", "type Special", "click Save");
            // Item tag rules are written per world under the BepInEx config path.
            string file = Path.Combine(Paths.ConfigPath, "StorageNetwork", "worlds", "Midgard.itemtags.txt");
            Assert.Contains("Resin=Special", File.ReadAllLines(file));
            Run("click Reset to defaults");
            Assert.DoesNotContain(File.ReadAllLines(file), l => l.StartsWith("Resin="));
        }

        [Fact]
        public void RangeChangesAndSaves()
        {
            Storage("a", null);
            Run("open c", "click Input", "click Range", "click -", "click Save range");
            // One press of "-" lowers the default 20 m to 19 m.
            Assert.Contains("Current range: 19 m", Program.PanelLines());
            Run("click Use default (20 m)");
            Assert.Contains(Program.PanelLines(), l => l.StartsWith("Current range: 20 m"));
            Run("slider 6.4");
            // At 6.4 m chest a drops out of range, so saving first asks whether to lower the
            // range.
            Assert.Contains("1 storage chest would leave the network.", Program.PanelLines());
            Run("click Save range");
            Assert.Contains("Lower the range?", Program.PanelLines());
            Run("click Make these chests flash");
            Assert.NotEmpty(Program.chests["a"].GetComponentsInChildren<UnityEngine.Light>(false));
            Run("click Lower range");
            // The saved range is shown as 6 m.
            Assert.Contains(Program.PanelLines(), l => l.StartsWith("Current range: 6 m"));
            // 1900 frames are enough for the flash started above to time out, as the flash test
            // shows.
            Run("close", "frames 1900");
        }

        [Fact]
        public void CraftingAtTheWorkbenchTakesMaterialsFromChestsInRange()
        {
            Storage("a", null);
            Storage("b", null);
            // Crafting may draw from the network but building may not; the finally block turns
            // building back on for later tests.
            Run("open c", "click Input", "close", "config CraftFromNetwork true", "config BuildFromNetwork false");
            try
            {
                Assert.Contains("Wood: 6<size=80%> / 32</size>", Shown("requirements Recipe_Club"));
                Assert.Contains("crafted Club", Shown("craft Recipe_Club"));
                // Crafting the club leaves a with 26 of 30 wood and b with 8 of 10 resin.
                Assert.Equal("Wood x26", Contents("a"));
                Assert.Equal("Resin x8, Stone x20", Contents("b"));
                Assert.Contains("missing materials", Shown("build fire_pit"));
                // The fire pit cannot be built from the network, so b keeps what it had.
                Assert.Equal("Resin x8, Stone x20", Contents("b"));
            }
            finally { Run("config BuildFromNetwork true"); }
        }

        [Fact]
        public void CraftingDoesNotCountAChestAnotherPlayerHasOpen()
        {
            Storage("a", null);
            Storage("b", null);
            // "inuse a on" marks a as opened by another player, so the craft takes nothing from a
            // or b and gives no club.
            Run("open c", "click Input", "close", "inuse a on", "craft Recipe_Club");
            Assert.Equal("Wood x30", Contents("a"));
            Assert.Equal("Resin x10, Stone x20", Contents("b"));
            Assert.DoesNotContain(Program.player.GetInventory().GetAllItems(), i => i.m_dropPrefab.name == "Club");
        }

        [Fact]
        public void HotkeysAreBlockedWhileTypingAndEscapeUnfocuses()
        {
            Storage("a", null);
            Run("open c", "click Input", "click Overview", "type wo");
            ZInput.Pressed.Add("Map");
            // While the overview's search field has text, the Map hotkey is swallowed.
            Assert.False(ZInput.GetButtonDown("Map"));
            Run("key Escape");
            Assert.DoesNotContain(Program.PanelLines(), l => l.EndsWith("(focused)"));
            ZInput.Pressed.Add("Map");
            // After Escape unfocuses the field, the same key press goes through; Pressed is
            // cleared so later tests start with no keys held.
            Assert.True(ZInput.GetButtonDown("Map"));
            ZInput.Pressed.Clear();
        }

        [Fact]
        public void FlashShowsTheConfiguredColourBeamAndGlowAndStopsAfterTheTimeout()
        {
            Storage("b", null);
            Run("open c", "click Input", "click Overview", "click 20", "close");
            var light = Program.chests["b"].GetComponentsInChildren<UnityEngine.Light>(false).Single();
            // The flash light uses the configured colour (1, 0.69, 0.29).
            Assert.Equal(new UnityEngine.Color(1f, 0.69f, 0.29f), light.color);
            // Glow reads whatever follows the last ", emission " in the host's flashes report.
            string Glow() => Shown("flashes").Split(", emission ").Last().Trim();
            Assert.NotEqual("off", Glow());
            Run("frames 1900");
            // After 1900 frames the light is gone and no chest is listed as flashing.
            Assert.Empty(Program.chests["b"].GetComponentsInChildren<UnityEngine.Light>(false));
            Assert.Equal("", Shown("flashes"));
            // With FlashGlow off the light still shows but emission reads off; the finally block
            // turns glow back on.
            Run("config FlashGlow false");
            try
            {
                Run("open c", "click 20", "close");
                Assert.Contains("b flashes: light", Shown("flashes"));
                Assert.Equal("off", Glow());
            }
            finally { Run("config FlashGlow true"); }
        }
    }
}
