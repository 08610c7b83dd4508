// The Valheim plugin's stand-in host: does the game's and BepInEx's part (a world with a player, chests,
// a workbench, recipes and pieces; the plugin added as the chain loader adds it; frames that advance
// time and call Update) and prints what the player would see.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Keeps one world and its UI in static fields. Start tears the world down and builds it again,
/// while the plugin's manager object survives across worlds.
/// </summary>
public static class Program
{
    /// <summary>
    /// Chests by command name: a, b, c, far, cart and tomb. Start clears and refills it with each
    /// new world.
    /// </summary>
    public static readonly Dictionary<string, Container> chests = new Dictionary<string, Container>();
    /// <summary>
    /// Every top-level object made through Root. The next Start destroys them all.
    /// </summary>
    static readonly List<GameObject> roots = new List<GameObject>();
    /// <summary>
    /// The inventory window built by MakeInventoryGui. Open, close and the panel lookups go through
    /// it.
    /// </summary>
    static InventoryGui gui;
    public static Player player;
    /// <summary>
    /// Created on the first Start only. Its being set is what keeps the plugin from being added a
    /// second time.
    /// </summary>
    static GameObject manager;
    /// <summary>The loopback port this game hosts its world on, or the one it joined; 0 for a game of its own.</summary>
    static int hostPort, joinPort;
    /// <summary>
    /// Set from the --no-plugin argument. Start then leaves the manager without the plugin
    /// component.
    /// </summary>
    static bool withoutPlugin;

    /// <summary>Starts the game once (BepInEx adds the plugin before any world loads), then loads a fresh world,
    /// or joins the one a server hosts on this machine's port <paramref name="join"/>.</summary>
    public static void Start(string configPath, int join = 0)
    {
        // Set on every Start. "reload" passes the current join port, so a joined game joins again,
        // and a local game passes 0.
        joinPort = join;
        if (manager == null)
        {
            // The config path is set before the plugin is added, so the plugin finds its config
            // folder from the start.
            Paths.ConfigPath = configPath;
            manager = new GameObject("BepInEx_Manager");
            // Throws when the plugin type cannot be found, rather than running without it.
            if (!withoutPlugin) manager.AddComponent(Type.GetType("StorageNetwork.Plugin, StorageNetwork.Valheim", true));
        }
        // Leaving a world passes through the main menu for a frame before the next world loads.
        foreach (GameObject old in roots) UnityEngine.Object.Destroy(old);
        // Only a reload has old roots, so only a reload runs this frame between worlds.
        if (roots.Count > 0) Frame();
        roots.Clear();
        chests.Clear();
        // Resets the "field" choice, since the panel in the new world is a different one.
        fieldIndex = 0;
        MakeWorld();
        // One frame after building lets every component's Update run once before the first
        // command.
        Frame();
    }

    /// <summary>Arguments: a port to host the world on it for clients, and --no-plugin for a game without the mod.</summary>
    static void Main(string[] args)
    {
        withoutPlugin = args.Contains("--no-plugin");
        // The first all-digit argument is the host port, and 0 means no hosting. For example,
        // "2456 --no-plugin" hosts on 2456 without the plugin.
        hostPort = args.Where(x => x.All(char.IsDigit)).Select(int.Parse).FirstOrDefault();
        // Config lives under BepInEx/config in the working directory.
        Start(Path.Combine(Environment.CurrentDirectory, "BepInEx", "config"));
        Console.WriteLine("World 'Midgard': player at (0,0,0); chests a (3,0,0), b (6,0,0), c (10,0,0), far (40,0,0); workbench at (1,0,1). Type 'help'.");
        if (hostPort != 0) Console.WriteLine($"accepting clients on port {hostPort}" + (withoutPlugin ? " (without the plugin)" : ""));
        // While connected, the game keeps running frames as it waits for input, so that calls that arrive are delivered.
        var lines = new System.Collections.Concurrent.BlockingCollection<string>();
        // A background thread reads the console, so the main loop can keep running frames while it
        // waits. IsBackground keeps the thread from holding the process open, and CompleteAdding
        // marks the end of input.
        new System.Threading.Thread(() => { string l; while ((l = Console.ReadLine()) != null) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();
        // A host keeps running after its input ends, so clients are still served. Otherwise the
        // loop ends once input is finished and every line has been taken.
        while (!lines.IsCompleted || hostPort != 0)
        {
            bool networked = hostPort != 0 || joinPort != 0;
            // When networked, it polls without waiting and runs a frame while no line is ready.
            // Offline, it blocks until a line arrives or input ends.
            if (!lines.TryTake(out string line, networked ? 0 : -1)) { if (networked) Frame(); continue; }
            // Blank and # lines are skipped without running a frame.
            if (line.Trim().Length == 0 || line.Trim().StartsWith("#")) continue;
            try { Run(line); }
            catch (Exception e) { Console.WriteLine("error: " + e); }
        }
    }

    /// <summary>
    /// Everything made here is destroyed on the next Start.
    /// </summary>
    static GameObject Root(string name) { var go = new GameObject(name); roots.Add(go); return go; }

    static ItemDrop Item(string prefab, string token, string name, int maxStack)
    {
        var go = Root(prefab);
        var drop = go.AddComponent<ItemDrop>();
        // The shared name is "$" plus the token, and the translation added below maps the token to
        // the readable name.
        drop.m_itemData.m_shared.m_name = "$" + token;
        drop.m_itemData.m_shared.m_maxStackSize = maxStack;
        // The drop prefab points back at its own object, so Contents prints the prefab name, for
        // example "Wood".
        drop.m_itemData.m_dropPrefab = go;
        Sprite icon = Sprite.Create(new Texture2D(1, 1), new Rect(0f, 0f, 1f, 1f), Vector2.zero, 1f);
        // The 1 by 1 icon carries the prefab's name, so the panel lines show item icons as, for
        // example, <Wood>.
        icon.name = prefab;
        drop.m_itemData.m_shared.m_icons = new[] { icon };
        Localization.instance.m_translations[token] = name;
        // Registering in ObjectDB is what lets Stack and Req find the item by prefab name.
        ObjectDB.instance.m_items.Add(go);
        return drop;
    }

    static ItemDrop.ItemData Stack(string prefab, int n)
    {
        // Copies the prefab's item data, so changing the stack never touches the prefab itself.
        var data = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
        data.m_stack = n;
        return data;
    }

    static void MakeWorld()
    {
        var znet = Root("ZNet").AddComponent<ZNet>();
        znet.m_worldName = "Midgard";
        if (hostPort != 0) znet.Host(hostPort);
        if (joinPort != 0) znet.Connect(joinPort);
        // Each world gets fresh instances, so translations and routed calls from the previous
        // world are gone.
        ZRoutedRpc.instance = new ZRoutedRpc();
        Localization.instance = new Localization();
        // ObjectDB is created before the items, because Item adds each one to ObjectDB.instance.
        Root("ObjectDB").AddComponent<ObjectDB>();
        Item("Wood", "item_wood", "Wood", 50);
        Item("Stone", "item_stone", "Stone", 50);
        Item("Resin", "item_resin", "Resin", 100);
        Item("Flint", "item_flint", "Flint", 50);
        // Only raspberries are marked consumable, and the other items keep the default type.
        Item("Raspberry", "item_raspberries", "Raspberries", 50).m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
        ItemDrop club = Item("Club", "item_club", "Club", 1);
        var workbench = Root("piece_workbench").AddComponent<CraftingStation>();
        workbench.m_name = "$piece_workbench";
        workbench.transform.position = new Vector3(1f, 0f, 1f);
        // The club needs 6 wood and 2 resin at the workbench. The player starts with 2 wood, chest
        // a holds 30 wood and chest b holds 10 resin, so crafting succeeds only if chest materials
        // count.
        ObjectDB.instance.m_recipes.Add(new Recipe { name = "Recipe_Club", m_item = club, m_craftingStation = workbench,
            m_resources = new[] { Req("Wood", 6), Req("Resin", 2) } });
        var fire = Root("fire_pit").AddComponent<Piece>();
        fire.m_name = "$piece_firepit";
        // The fire pit needs 5 stone and 2 wood. Stone is only in chest b, the tombstone and the
        // cart, not in the player's inventory.
        fire.m_resources = new[] { Req("Stone", 5), Req("Wood", 2) };

        // The game's prefab list: a creature, a bush, a rock and a tree, each dropping one of the items above.
        var scene = Root("ZNetScene").AddComponent<ZNetScene>();
        // These prefabs are not made through Root but are parented to the scene object below,
        // which is a root.
        var greyling = new GameObject("Greyling");
        greyling.AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = ObjectDB.instance.GetItemPrefab("Resin") });
        var bush = new GameObject("RaspberryBush");
        bush.AddComponent<Pickable>().m_itemPrefab = ObjectDB.instance.GetItemPrefab("Raspberry");
        var rock = new GameObject("rock1");
        rock.AddComponent<MineRock>().m_dropItems.m_drops.Add(new DropTable.DropData { m_item = ObjectDB.instance.GetItemPrefab("Stone") });
        var tree = new GameObject("Beech1");
        tree.AddComponent<TreeBase>().m_dropWhenDestroyed.m_drops.Add(new DropTable.DropData { m_item = ObjectDB.instance.GetItemPrefab("Wood") });
        // SetParent with false keeps the prefabs' local positions as they are.
        foreach (var prefab in new[] { greyling, bush, rock, tree }) { prefab.transform.SetParent(scene.transform, false); scene.m_prefabs.Add(prefab); }

        var p = Root("Player");
        player = p.AddComponent<Player>();
        // Set so code reading the local player finds this one.
        Player.m_localPlayer = player;
        // The player stands at the workbench from the start, so crafting checks find a station.
        player.m_currentStation = workbench;
        // The player carries 2 wood, fewer than the 6 the club needs.
        player.GetInventory().AddItem(Stack("Wood", 2));

        // A cart carries its chest as a child; a tombstone is a chest of its own.
        var cart = Root("Cart");
        cart.AddComponent<Vagon>();
        cart.transform.position = new Vector3(8f, 0f, 0f);
        // Chest names and x positions, all on the z = 0 line. The cart's chest at 8 sits where the
        // cart is, and "far" is 40 units out.
        foreach (var (name, x) in new[] { ("a", 3f), ("b", 6f), ("c", 10f), ("far", 40f), ("cart", 8f), ("tomb", 5f) })
        {
            // The cart's chest is a plain "Container" child of the cart, not a root. The
            // tombstone's root is named Player_tombstone, and the others piece_chest_wood.
            var go = name == "cart" ? new GameObject("Container") : Root(name == "tomb" ? "Player_tombstone" : "piece_chest_wood");
            if (name == "cart") go.transform.SetParent(cart.transform, false);
            // The position is set after parenting, so the cart's chest also ends at x 8 in world
            // space.
            go.transform.position = new Vector3(x, 0f, 0f);
            // Each chest gets a ZNetView, whose ZDO the "inuse" and "legacy" commands write into.
            go.AddComponent<ZNetView>();
            if (name == "tomb") go.AddComponent<TombStone>();
            var c = go.AddComponent<Container>();
            c.m_name = name == "tomb" ? "$piece_tombstone" : name == "cart" ? "$tool_cart" : "$piece_chest_wood";
            var model = new GameObject("model");
            model.transform.SetParent(go.transform, false);
            // A model child with a renderer whose bounds are centred half a unit above the chest.
            // "flashes" reads this renderer's emission colour.
            model.AddComponent<MeshRenderer>().bounds = new Bounds { center = go.transform.position + Vector3.up * 0.5f, size = Vector3.one };
            chests[name] = c;
        }
        chests["cart"].GetInventory().AddItem(Stack("Flint", 4));
        chests["tomb"].GetInventory().AddItem(Stack("Stone", 7));
        chests["a"].GetInventory().AddItem(Stack("Wood", 30));
        chests["b"].GetInventory().AddItem(Stack("Resin", 10));
        chests["b"].GetInventory().AddItem(Stack("Stone", 20));

        gui = MakeInventoryGui();
    }

    static Piece.Requirement Req(string prefab, int n) => new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>(), m_amount = n };

    /// <summary>The inventory window with the templates the panel clones: a button, a slot element, fonts and sprites.</summary>
    static InventoryGui MakeInventoryGui()
    {
        // The font and the named sprites go into Resources.Loaded, so lookups by name find them.
        // The TakeAll button below fetches "button" this way.
        var font = new TMP_FontAsset { name = "Valheim-AveriaSansLibre" };
        Resources.Loaded.Add(font);
        foreach (string s in new[] { "button", "text_field", "InputField", "woodpanel_trophys", "checkbox_marker", "item_background" })
            Resources.Loaded.Add(new Sprite { name = s });
        var go = Root("InventoryGui");
        go.AddComponent<RectTransform>();
        var g = go.AddComponent<InventoryGui>();
        var playerPanel = new GameObject("Player", typeof(RectTransform));
        playerPanel.transform.SetParent(go.transform, false);
        g.m_player = (RectTransform)playerPanel.transform;
        // The player panel is 600 by 400, the same size as its background.
        g.m_player.sizeDelta = new Vector2(600f, 400f);
        // The inventory window's own background, which the panel copies.
        var bkg = new GameObject("Bkg", typeof(RectTransform));
        bkg.transform.SetParent(playerPanel.transform, false);
        ((RectTransform)bkg.transform).sizeDelta = new Vector2(600f, 400f);
        // The background's sprite carries a distinct name, so it can be told apart from the
        // sprites loaded above.
        bkg.AddComponent<Image>().sprite = new Sprite { name = "woodpanel_playerinventory" };
        var containerPanel = new GameObject("Container", typeof(RectTransform));
        containerPanel.transform.SetParent(go.transform, false);
        g.m_container = (RectTransform)containerPanel.transform;
        var grid = new GameObject("PlayerGrid", typeof(RectTransform));
        grid.transform.SetParent(playerPanel.transform, false);
        g.m_playerGrid = grid.AddComponent<InventoryGrid>();
        // The slot template is 64 by 64. Its "icon" and "selected" children carry Images, and its
        // "amount" and "binding" children carry text in the loaded font.
        var element = new GameObject("element", typeof(RectTransform));
        ((RectTransform)element.transform).sizeDelta = new Vector2(64f, 64f);
        element.AddComponent<Image>();
        foreach (string child in new[] { "icon", "amount", "binding", "selected" })
        {
            var c = new GameObject(child, typeof(RectTransform));
            c.transform.SetParent(element.transform, false);
            if (child == "icon" || child == "selected") c.AddComponent<Image>();
            else c.AddComponent<TextMeshProUGUI>().font = font;
        }
        g.m_playerGrid.m_elementPrefab = element;
        var take = new GameObject("TakeAll", typeof(RectTransform));
        take.transform.SetParent(go.transform, false);
        // First throws if the "button" sprite is not loaded, but the loop above always adds it.
        take.AddComponent<Image>().sprite = Resources.Loaded.OfType<Sprite>().First(s => s.name == "button");
        g.m_takeAllButton = take.AddComponent<Button>();
        var label = new GameObject("Text", typeof(RectTransform));
        label.transform.SetParent(take.transform, false);
        label.AddComponent<TextMeshProUGUI>().font = font;
        var slider = new GameObject("Slider", typeof(RectTransform));
        slider.transform.SetParent(go.transform, false);
        slider.AddComponent<Slider>();
        return g;
    }

    /// <summary>
    /// Starts when the class is first used. Frame restarts it each networked frame to measure the
    /// gap.
    /// </summary>
    static readonly System.Diagnostics.Stopwatch frameClock = System.Diagnostics.Stopwatch.StartNew();

    static void Frame()
    {
        // A connected game's frame also lasts its time, so that what the other side sends can arrive.
        if (hostPort != 0 || joinPort != 0)
        {
            // Pads networked frames to about 33 ms. If 10 ms have passed since the last frame, it
            // sleeps 23; if 40 have passed, it does not sleep.
            int wait = 33 - (int)frameClock.ElapsedMilliseconds;
            if (wait > 0) System.Threading.Thread.Sleep(wait);
            frameClock.Restart();
        }
        // Game time always advances by 1/30 s per frame, whatever the real time taken.
        Time.Advance(1f / 30f);
        foreach (var mb in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>())
            if (mb.isActiveAndEnabled) mb.CallMessage("Update");
        // Presses are cleared after the frame, so a pressed key is seen for one frame only. Held
        // keys are kept.
        Input.PressedThisFrame.Clear();
        ZInput.Pressed.Clear();
    }

    /// <summary>One typed command, then a frame (commands that show the panel run their own frames first).</summary>
    public static void Run(string line)
    {
        // The input is split on spaces with empty entries removed, so extra spaces do nothing.
        string[] a = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        Command(a);
        // These commands run their own frames before printing, or in the case of "point" and
        // "field", work on the current panel. Every other command gets one frame after it runs.
        if (!new[] { "open", "panel", "close", "click", "slider", "type", "key", "reload", "join", "frames", "point" }.Contains(a[0])) Frame();
    }

    static void Command(string[] a)
    {
        switch (a[0])
        {
            case "help":
                Console.WriteLine(string.Join("\n", new[] {
                    "chests                      print every chest's contents",
                    "open <chest>                open a chest (a, b, c, far) and print the panel",
                    "panel                       print the panel",
                    "click <text>[#n]            click the (n-th) button showing that text; 'click lock' the lock icon",
                    "type <text>                 focus the first input field (or the one after 'field <n>') and type",
                    "field <n>                   choose which input field 'type' writes into",
                    "slider <value>              drag the panel's slider to a value",
                    "key <name>                  press a key or game button (Escape, Map, Inventory)",
                    "close                       close the chest",
                    "hover <chest>               print the chest's hover text",
                    "point <n>                   point the mouse at the n-th item slot of the Overview (its hover line)",
                    "hold <key> on|off           keep a key held (LeftControl for Ctrl+Click in the Overview)",
                    "legacy <chest> <table>      write an older version's per-chest tag table (Wood=Fuel;Stone=Mined) into a chest",
                    "flashes                     print which chests flash: their light, beam and renderers' emission colours",
                    "inuse <chest> on|off        another player opens or closes a chest",
                    "put <chest> <item> <n>      put items into a chest",
                    "craft <recipe>              open the inventory at the workbench and craft (Recipe_Club)",
                    "build <piece>               close the inventory and build a piece (fire_pit)",
                    "requirements <recipe|piece> the amounts the crafting panel (inventory open) or build menu (closed) shows",
                    "config <Entry> <value>      change a config entry (CraftFromNetwork, BuildFromNetwork, ShowNetworkAmounts, FlashTimeout, ...)",
                    "reload                      leave the world and load it again (chest settings start fresh)",
                    "join <port>                 leave the world and join the server that another host runs on this machine's port",
                    "frames [n]                  advance n frames" }));
                break;
            case "chests":
                // Lists every chest, cart and tombstone included, then the player's inventory.
                foreach (var kv in chests)
                    Console.WriteLine($"{kv.Key}: " + Contents(kv.Value.GetInventory()));
                Console.WriteLine("player: " + Contents(player.GetInventory()));
                break;
            // Two frames pass before printing, giving the Update calls time to react to the opened
            // chest.
            case "open": gui.Show(chests[a[1]]); Frame(); Frame(); PrintPanel(); break;
            case "panel": Frame(); PrintPanel(); break;
            case "close": gui.Hide(); Frame(); Console.WriteLine("closed"); break;
            case "hover": Console.WriteLine(chests[a[1]].GetHoverText()); break;
            case "inuse":
                // Another player opening or closing the chest, as the game marks it in the chest's ZDO.
                chests[a[1]].GetComponent<ZNetView>().GetZDO().Set("InUse".GetStableHashCode(), a[2] == "on" ? 1 : 0);
                Console.WriteLine($"{a[1]} {(a[2] == "on" ? "is open for another player" : "is closed")}");
                break;
            case "flashes":
                foreach (var kv in chests)
                {
                    // Only active children count, so a light or beam that is turned off does not
                    // show as a flash.
                    var light = kv.Value.GetComponentsInChildren<Light>(false).FirstOrDefault();
                    var beam = kv.Value.GetComponentsInChildren<LineRenderer>(false).FirstOrDefault();
                    // Reads the emission of the first MeshRenderer under the chest, which is its
                    // model.
                    Color emission = kv.Value.GetComponentInChildren<MeshRenderer>().PropertyColor(Shader.PropertyToID("_EmissionColor"));
                    // A chest is printed only when it shows at least one of the three signals.
                    if (light != null || beam != null || emission != Color.clear)
                        Console.WriteLine($"{kv.Key} flashes: light {(light != null ? light.color.ToString() : "off")}, beam {(beam != null ? beam.startColor.ToString() : "off")}, "
                            + $"emission {(emission != Color.clear ? emission.ToString() : "off")}");
                }
                break;
            case "put":
                // The item name must be a registered prefab name, for example Wood or Flint.
                chests[a[1]].GetInventory().AddItem(Stack(a[2], int.Parse(a[3])));
                Console.WriteLine($"{a[1]}: " + Contents(chests[a[1]].GetInventory()));
                break;
            case "config":
                // A config entry changed while the game runs, as a configuration manager does.
                var entry = (BepInEx.Configuration.ConfigEntryBase)Type.GetType("StorageNetwork.Plugin, StorageNetwork.Valheim", true)
                    .GetField(a[1], BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                // The rest of the line, spaces included, is converted to the entry's current value
                // type with the invariant culture, so "2.5" parses the same on every locale.
                entry.BoxedValue = Convert.ChangeType(string.Join(" ", a.Skip(2)), entry.BoxedValue.GetType(), System.Globalization.CultureInfo.InvariantCulture);
                Console.WriteLine($"{entry.Section}.{entry.Key} = {entry.BoxedValue}");
                break;
            // Keeps the current join port, so a joined game rejoins the same server and a hosting
            // game hosts again.
            case "reload": Start(Paths.ConfigPath, joinPort); Console.WriteLine("left the world and loaded it again"); break;
            case "join":
                // Hosting stops first, so MakeWorld connects instead of opening a server.
                hostPort = 0;
                Start(Paths.ConfigPath, int.Parse(a[1]));
                Console.WriteLine($"left the world and joined the server on port {joinPort}: peers " + string.Join(", ", ZNet.instance.GetPeers().Select(x => x.m_uid)));
                break;
            // Defaults to one frame and prints game time afterwards.
            case "frames": for (int i = 0, n = a.Length > 1 ? int.Parse(a[1]) : 1; i < n; i++) Frame(); Console.WriteLine($"time {Time.time:0.0}s"); break;
            case "click": Click(string.Join(" ", a.Skip(1))); Frame(); PrintPanel(); break;
            case "field":
                fieldIndex = int.Parse(a[1]);
                // Remembers which fields the index was chosen from. Type_ falls back to field 0 if
                // the panel's fields have changed since.
                fieldsChosenFrom = Panel().GetComponentsInChildren<TMP_InputField>(false).ToList();
                break;
            // Sets the first active slider's value, parsed with the invariant culture.
            case "slider": Panel().GetComponentsInChildren<Slider>(false).First().value = float.Parse(a[1], System.Globalization.CultureInfo.InvariantCulture); Frame(); PrintPanel(); break;
            case "type": Type_(string.Join(" ", a.Skip(1))); Frame(); PrintPanel(); break;
            case "key":
                // A name that is a KeyCode is pressed as a key as well. The name is always pressed
                // as a game button.
                if (Enum.TryParse(a[1], out KeyCode k)) Input.PressedThisFrame.Add(k);
                ZInput.Pressed.Add(a[1]);
                // Checked before the frame, while the press is still recorded, and reports whether
                // the game sees a press.
                Console.WriteLine($"{a[1]}: the game sees {(ZInput.GetButtonDown(a[1]) ? "a press" : "nothing")}");
                Frame();
                PrintPanel();
                break;
            case "point":
                // Slots are the components whose type is named "Slot" and that handle pointer
                // enter, counted from 0, unlike click's #n, which counts from 1.
                var slot = Panel().GetComponentsInChildren<Component>(false).Where(x => x.GetType().Name == "Slot")
                    .OfType<UnityEngine.EventSystems.IPointerEnterHandler>().ElementAtOrDefault(int.Parse(a[1]));
                if (slot == null) { Console.WriteLine("no such slot"); break; }
                slot.OnPointerEnter(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current));
                Frame();
                PrintPanel();
                break;
            case "hold":
                // Enum.Parse throws for an unknown key name. The key stays held through every
                // frame until "hold <key> off".
                KeyCode held = Enum.Parse<KeyCode>(a[1]);
                if (a[2] == "on") Input.Held.Add(held); else Input.Held.Remove(held);
                Console.WriteLine($"{a[1]} {(a[2] == "on" ? "held" : "released")}");
                break;
            case "legacy":
                // What an older version of the plugin left in a chest's ZDO.
                chests[a[1]].GetComponent<ZNetView>().GetZDO().Set("SN_ItemTags".GetStableHashCode(), string.Join(" ", a.Skip(2)));
                Console.WriteLine($"{a[1]} holds the old tag table '{string.Join(" ", a.Skip(2))}'");
                break;
            case "craft":
                // First throws when no recipe has that name.
                Recipe r = ObjectDB.instance.m_recipes.First(x => x.name == a[1]);
                AtWorkbench(true);
                // The inventory is opened at the workbench first, so the requirement check sees
                // the crafting station.
                if (!player.HaveRequirementItems(r, false, 1)) { Console.WriteLine("missing materials"); break; }
                // Materials are consumed before the club is added, and the item added is a copy of
                // the recipe's item data.
                player.ConsumeResources(r.m_resources, 1);
                player.GetInventory().AddItem(r.m_item.m_itemData.Clone());
                Console.WriteLine("crafted " + r.m_item.name);
                break;
            case "requirements":
                // What the crafting or build panel shows for each material: the game fills each slot through SetupRequirement.
                Recipe recipe = ObjectDB.instance.m_recipes.FirstOrDefault(x => x.name == a[1]);
                // The inventory is open only when the name is a recipe. A piece's amounts are read
                // with it closed, as the build menu needs.
                AtWorkbench(recipe != null);
                Piece.Requirement[] reqs = recipe?.m_resources
                    ?? roots.Select(x => x.GetComponent<Piece>()).First(x => x != null && x.name == a[1]).m_resources;
                MethodInfo setup = typeof(InventoryGui).GetMethod("SetupRequirement", BindingFlags.NonPublic | BindingFlags.Static);
                foreach (Piece.Requirement req in reqs)
                {
                    // A throwaway element with a "res_amount" text child, which SetupRequirement
                    // fills in. It is destroyed after its text is printed.
                    var element = new GameObject("requirement", typeof(RectTransform));
                    var amount = new GameObject("res_amount", typeof(RectTransform));
                    amount.transform.SetParent(element.transform, false);
                    var text = amount.AddComponent<TextMeshProUGUI>();
                    setup.Invoke(null, new object[] { element.transform, req, player, true, 1 });
                    Console.WriteLine($"{req.m_resItem.name}: {text.text}");
                    UnityEngine.Object.Destroy(element);
                }
                break;
            case "build":
                AtWorkbench(false);
                // The inventory is closed just before, so the build check runs outside the
                // crafting panel.
                Piece piece = roots.Select(x => x.GetComponent<Piece>()).First(x => x != null && x.name == a[1]);
                if (!player.HaveRequirements(piece, Player.RequirementMode.CanBuild)) { Console.WriteLine("missing materials"); break; }
                player.ConsumeResources(piece.m_resources, 1);
                Console.WriteLine("built " + piece.name);
                break;
            default: Console.WriteLine("unknown command; type 'help'"); break;
        }
    }

    /// <summary>
    /// The input field "type" writes into. Start resets it, and Type_ falls back to 0 when it no
    /// longer applies.
    /// </summary>
    static int fieldIndex;
    static List<TMP_InputField> fieldsChosenFrom = new List<TMP_InputField>();

    /// <summary>The crafting panel belongs to the inventory window, open at the workbench; the build menu needs it closed.</summary>
    static void AtWorkbench(bool open)
    {
        // Does nothing, not even a frame, when the inventory is already in the wanted state.
        if (open == InventoryGui.IsVisible()) return;
        // Shows the inventory with no container, so only the crafting side opens.
        if (open) gui.Show(null); else gui.Hide();
        Frame();
        Console.WriteLine(open ? $"inventory open at {player.GetCurrentCraftingStation().m_name}" : "inventory closed");
    }

    /// <summary>An inventory as the player reads it: "Wood x30, Stone x20".</summary>
    public static string Contents(Inventory inventory)
        => string.Join(", ", inventory.GetAllItems().Select(i => $"{i.m_dropPrefab.name} x{i.m_stack}"));

    /// <summary>
    /// Searches the whole player panel, inactive children included, for the object named
    /// StorageNetworkPanel. It returns null when there is none, and callers other than PanelLines
    /// then throw.
    /// </summary>
    static GameObject Panel() => gui.m_player.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject).FirstOrDefault(g => g.name == "StorageNetworkPanel");

    static void PrintPanel()
    {
        List<string> lines = PanelLines();
        Console.WriteLine(lines.Count == 0 ? "(no panel)" : string.Join("\n", lines.Select(l => "  " + l)));
    }

    /// <summary>What the open panel shows: texts, [buttons], [field n] inputs, sliders and <item> icons.</summary>
    public static List<string> PanelLines()
    {
        var lines = new List<string>();
        var panel = Panel();
        // A missing or hidden panel gives no lines, and PrintPanel then prints "(no panel)".
        if (panel == null || !panel.activeInHierarchy) return lines;
        // Fields are numbered in the same active-child order that Type_ indexes, so "[field 1]" is
        // the field that "field 1" picks.
        int field = 0;
        foreach (var c in panel.GetComponentsInChildren<Component>(false))
        {
            // The input field check comes first. The texts inside input fields are skipped below,
            // so each field shows once, with its own text.
            if (c is TMP_InputField input) lines.Add($"[field {field++}] '{input.text}'" + (input.isFocused ? " (focused)" : ""));
            else if (c is TMP_Text t && !string.IsNullOrWhiteSpace(t.text) && t.GetComponentInParent<TMP_InputField>() == null)
                lines.Add((t.GetComponentInParent<Button>() is Button button ? "[" + t.text + "]" + (t.fontStyle == FontStyles.Bold ? " (active)" : "")
                    + (button.interactable ? "" : " (disabled)") : t.text).Replace("\n", " | "));
            else if (c is Slider s) lines.Add($"<slider {s.value:0}>");
            else if (c is Image icon && icon.enabled && icon.sprite != null && c.name == "icon") lines.Add($"<{icon.sprite.name}>");
            else if (c is Button b && b.gameObject.name == "SN_IconButton")
                lines.Add(b.GetComponentsInChildren<Image>(false).Any(i => i.sprite != null && i.sprite.name == "SN_LockClosed") ? "[lock: closed]" : "[lock: open]");
        }
        return lines;
    }

    static void Click(string text)
    {
        int nth = 1;
        // A trailing "#n" picks the n-th match counting from 1, and the number is taken after the
        // last '#'.
        if (text.Contains('#')) { nth = int.Parse(text.Substring(text.LastIndexOf('#') + 1)); text = text.Substring(0, text.LastIndexOf('#')).Trim(); }
        // "lock" clicks the first SN_IconButton in the panel, whatever text is shown, and First
        // throws if there is none.
        if (text == "lock")
        {
            Panel().GetComponentsInChildren<Button>(false).First(b => b.gameObject.name == "SN_IconButton")
                .OnPointerClick(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current));
            return;
        }
        // Only texts under a Button or a pointer-click handler can be clicked.
        var texts = Panel().GetComponentsInChildren<TMP_Text>(false).Where(t => t.GetComponentInParent<Button>() != null || t.GetComponentInParent<UnityEngine.EventSystems.IPointerClickHandler>() != null).ToList();
        // Exact matches come first, then texts that contain the typed text. With "Wood" and "Wood
        // x30" shown, "click Wood#2" clicks "Wood x30".
        var hit = texts.Where(t => t.text == text).Concat(texts.Where(t => t.text != text && t.text.Contains(text))).Skip(nth - 1).FirstOrDefault();
        if (hit == null) { Console.WriteLine("nothing to click with that text"); return; }
        // The click goes to the nearest handler at or above the text, the same parent that made
        // the text clickable.
        var handler = hit.GetComponentInParent<UnityEngine.EventSystems.IPointerClickHandler>();
        handler.OnPointerClick(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current));
    }

    static void Type_(string text)
    {
        var fields = Panel().GetComponentsInChildren<TMP_InputField>(false).ToList();
        // Falls back to field 0 when the panel's fields differ from the ones "field" chose from or
        // the index is past the end.
        if (!fields.SequenceEqual(fieldsChosenFrom) || fieldIndex >= fields.Count) fieldIndex = 0;
        // ElementAt throws when the panel has no active input field.
        var input = fields.ElementAt(fieldIndex);
        // Activates the field before setting its text, so it shows as focused when the panel is
        // printed.
        input.ActivateInputField();
        input.text = text;
        // The frame lets the panel react to the new text before it is printed.
        Frame();
        Console.WriteLine($"typed into field {fieldIndex}");
    }
}
