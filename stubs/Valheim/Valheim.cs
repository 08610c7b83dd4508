// Plain stand-in for Valheim's game classes: only what the plugin and the host use. Written from the
// plugin's calls; state lives in lists and dictionaries, nothing is rendered, and the network is a loopback socket.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Imitates Valheim's networking, items, inventories, crafting, GUI and input for the plugin's
/// calls. ZRoutedRpc hands packages from ZPackage to ZNet, which carries them to other processes,
/// and Inventory counting and removal back Player's requirement checks and resource use.
/// </summary>
public static class StringExtensionMethods
{
    /// <summary>A string hash that is the same on every machine and run (FNV-1a).</summary>
    public static int GetStableHashCode(this string s)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in s) h = (h ^ c) * 16777619;
            return (int)h;
        }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0, 0);
    public long UserID;
    public uint ID;
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public bool Equals(ZDOID o) => o.UserID == UserID && o.ID == ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>A game object's saved data: values keyed by the stable hash of their name.</summary>
public class ZDO
{
    private static uint _next;
    public ZDOID m_uid = new ZDOID(1, ++_next);
    public long m_owner;
    public readonly Dictionary<int, object> Values = new Dictionary<int, object>();
    public int GetInt(int hash, int defaultValue = 0) => Values.TryGetValue(hash, out object v) && v is int i ? i : defaultValue;
    public float GetFloat(int hash, float defaultValue = 0f) => Values.TryGetValue(hash, out object v) && v is float f ? f : defaultValue;
    public string GetString(int hash, string defaultValue = "") => Values.TryGetValue(hash, out object v) && v is string s ? s : defaultValue;
    public void Set(int hash, int value, bool okForNotOwner = false) => Values[hash] = value;
    public void Set(int hash, float value) => Values[hash] = value;
    public void Set(int hash, string value) => Values[hash] = value;
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo = new ZDO();
    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo.m_owner == 0 || m_zdo.m_owner == ZNet.LocalId;
    public void ClaimOwnership() => m_zdo.m_owner = ZNet.LocalId;
}

public class ZNetPeer
{
    public long m_uid;
}

/// <summary>
/// The world's network session. A host can accept clients on a loopback port, and a client can join one;
/// each process has its own peer id. Routed calls cross the sockets as (sender, target, name, bytes) and
/// are delivered on the receiving process's next frame (<see cref="Update"/>).
/// </summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static long LocalId = System.Diagnostics.Process.GetCurrentProcess().Id;
    public string m_worldName = "";
    public bool m_isServer = true;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private TcpListener _listener;
    private readonly Dictionary<long, BinaryWriter> _links = new Dictionary<long, BinaryWriter>();
    private readonly List<TcpClient> _sockets = new List<TcpClient>();
    private readonly ConcurrentQueue<Action> _arrived = new ConcurrentQueue<Action>();
    private void Awake() => instance = this;
    public List<ZNetPeer> GetPeers() => m_peers;
    public string GetWorldName() => m_worldName;
    public bool IsServer() => m_isServer;

    /// <summary>Accepts clients on this machine's loopback address.</summary>
    public void Host(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        new Thread(() =>
        {
            try { while (true) Link(_listener.AcceptTcpClient()); }
            catch (Exception) { }
        }) { IsBackground = true }.Start();
    }

    /// <summary>Joins the server on this machine's loopback port; this session is then a client.</summary>
    public void Connect(int port)
    {
        m_isServer = false;
        Link(new TcpClient(IPAddress.Loopback.ToString(), port));
    }

    // Both sides first send their peer id; then each message is read on a background thread and
    // handed to the next frame.
    private void Link(TcpClient socket)
    {
        lock (_sockets) _sockets.Add(socket);
        var stream = socket.GetStream();
        var writer = new BinaryWriter(stream);
        var reader = new BinaryReader(stream);
        writer.Write(LocalId);
        writer.Flush();
        long peer = reader.ReadInt64();
        _arrived.Enqueue(() => { _links[peer] = writer; m_peers.Add(new ZNetPeer { m_uid = peer }); });
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    long sender = reader.ReadInt64(), target = reader.ReadInt64();
                    string method = reader.ReadString();
                    byte[] data = reader.ReadBytes(reader.ReadInt32());
                    _arrived.Enqueue(() => Arrive(peer, sender, target, method, data));
                }
            }
            catch (Exception)
            {
                _arrived.Enqueue(() => { _links.Remove(peer); m_peers.RemoveAll(p => p.m_uid == peer); });
            }
        }) { IsBackground = true }.Start();
    }

    private void Update()
    {
        while (_arrived.TryDequeue(out Action a)) a();
    }

    // The server passes on what is meant for other peers; a broadcast is handled here too.
    private void Arrive(long from, long sender, long target, string method, byte[] data)
    {
        if (m_isServer && target != LocalId)
            foreach (var link in _links.Where(l => l.Key != from && (target == 0 || l.Key == target)).ToList()) Write(link.Value, sender, target, method, data);
        if (target == 0 || target == LocalId) ZRoutedRpc.instance?.Deliver(sender, method, data);
    }

    /// <summary>Sends a routed call towards its target: to that peer, to every peer, or through the server.</summary>
    internal void Send(long target, string method, byte[] data)
    {
        foreach (var link in _links.Where(l => !m_isServer || target == 0 || l.Key == target).ToList())
            Write(link.Value, LocalId, target, method, data);
    }

    private static void Write(BinaryWriter w, long sender, long target, string method, byte[] data)
    {
        try
        {
            w.Write(sender); w.Write(target); w.Write(method); w.Write(data.Length); w.Write(data);
            w.Flush();
        }
        catch (IOException) { }
    }

    private void OnDestroy()
    {
        _listener?.Stop();
        lock (_sockets) foreach (var s in _sockets) s.Close();
        if (instance == this) instance = null;
    }
}

/// <summary>Remote calls by name: handled here when meant for this process or for everyone, and sent on through <see cref="ZNet"/>.</summary>
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, Action<long, ZPackage>> _handlers = new Dictionary<string, Action<long, ZPackage>>();
    public void Register<T>(string name, Action<long, T> handler) where T : ZPackage
        => _handlers[name] = (sender, pkg) => handler(sender, (T)pkg);
    public void InvokeRoutedRPC(long target, string name, params object[] parameters)
    {
        byte[] data = ((ZPackage)parameters[0]).GetArray();
        if (target == 0 || target == ZNet.LocalId) Deliver(ZNet.LocalId, name, data);
        if (target != ZNet.LocalId) ZNet.instance?.Send(target, name, data);
    }

    /// <summary>A call for a name nothing registered is dropped, as by a process without the mod.</summary>
    internal void Deliver(long sender, string name, byte[] data)
    {
        if (_handlers.TryGetValue(name, out Action<long, ZPackage> handler)) handler(sender, new ZPackage(data));
    }
}

/// <summary>Values written into bytes and read back in the same order.</summary>
public class ZPackage
{
    private readonly MemoryStream _stream;
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;
    public ZPackage() : this(new byte[0]) { }
    public ZPackage(byte[] data)
    {
        _stream = new MemoryStream();
        _stream.Write(data, 0, data.Length);
        _stream.Position = 0;
        _writer = new BinaryWriter(_stream);
        _reader = new BinaryReader(_stream);
    }
    public byte[] GetArray() => _stream.ToArray();
    public void Write(int v) { _stream.Seek(0, SeekOrigin.End); _writer.Write(v); }
    public void Write(bool v) { _stream.Seek(0, SeekOrigin.End); _writer.Write(v); }
    public void Write(string v) { _stream.Seek(0, SeekOrigin.End); _writer.Write(v); }
    private long _read;
    private T Read<T>(Func<T> read) { _stream.Position = _read; T v = read(); _read = _stream.Position; return v; }
    public int ReadInt() => Read(_reader.ReadInt32);
    public bool ReadBool() => Read(_reader.ReadBoolean);
    public string ReadString() => Read(_reader.ReadString);
}

public class Localization
{
    public static Localization instance;
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    /// <summary>Replaces each $token with its translation, or with the bare token when there is none.</summary>
    public string Localize(string text)
    {
        return System.Text.RegularExpressions.Regex.Replace(text ?? "", @"\$(\w+)",
            m => m_translations.TryGetValue(m.Groups[1].Value, out string t) ? t : m.Groups[1].Value);
    }
}

public class StatusEffect : UnityEngine.Object { }

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public GameObject m_dropPrefab;

        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;
        public ItemData Clone() => (ItemData)MemberwiseClone();

        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands,
            Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft,
            AmmoNonEquipable, Trinket,
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public float m_food;
            public float m_foodStamina;
            public StatusEffect m_consumeStatusEffect;
            public bool m_teleportable = true;
            public Sprite[] m_icons = new Sprite[0];
        }
    }
}

/// <summary>A grid of slots holding item stacks.</summary>
public class Inventory
{
    public string m_name;
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, int w, int h) { m_name = name; m_width = w; m_height = h; }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    private IEnumerable<ItemDrop.ItemData> Matching(string name, int quality) =>
        m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)).ToList();

    /// <summary>
    /// The matchWorldLevel argument is ignored here; only the name and, when it is not negative,
    /// the quality select the stacks.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) => Matching(name, quality).Sum(i => i.m_stack);

    /// <summary>Whether all of the stack fits into the partial stacks of the same item and the free slots.</summary>
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack < 0) stack = item.m_stack;
        int room = (m_width * m_height - m_inventory.Count) * item.m_shared.m_maxStackSize;
        room += Matching(item.m_shared.m_name, item.m_quality).Sum(i => i.m_shared.m_maxStackSize - i.m_stack);
        return stack <= room;
    }

    /// <summary>
    /// Added stacks get no grid position in this stub, while the game's inventory places each new
    /// stack in a slot of its grid.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int left = item.m_stack;
        foreach (var i in Matching(item.m_shared.m_name, item.m_quality))
        {
            int put = Math.Min(left, i.m_shared.m_maxStackSize - i.m_stack);
            i.m_stack += put;
            left -= put;
        }
        while (left > 0)
        {
            var copy = item.Clone();
            copy.m_stack = Math.Min(left, item.m_shared.m_maxStackSize);
            m_inventory.Add(copy);
            left -= copy.m_stack;
        }
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack == 0) m_inventory.Remove(item);
        return true;
    }

    /// <summary>
    /// The worldLevelBased argument is ignored here; stacks of the name are emptied in list order
    /// until the amount is taken.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var i in Matching(name, itemQuality))
        {
            if (amount <= 0) break;
            int take = Math.Min(amount, i.m_stack);
            RemoveItem(i, take);
            amount -= take;
        }
    }
}

public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 4;
    public int m_height = 2;
    private Inventory m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_inventory = new Inventory(m_name, m_width, m_height);

    public Inventory GetInventory() => m_inventory;

    /// <summary>
    /// This stub returns a fixed English text, while the game builds the container's hover text
    /// from localization tokens.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name + "\n[E] Open";
}

public class TombStone : MonoBehaviour { }
public class Ship : MonoBehaviour { }
public class Vagon : MonoBehaviour { }

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public Requirement[] m_resources = new Requirement[0];

    /// <summary>
    /// This stub has only a flat amount, while the game's requirement can also ask for more for
    /// each quality level.
    /// </summary>
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }
}

public class Recipe : UnityEngine.Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Player : MonoBehaviour
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public static Player m_localPlayer;
    public Inventory m_inventory = new Inventory("Inventory", 8, 4);
    public CraftingStation m_currentStation;

    public Inventory GetInventory() => m_inventory;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    private bool HasAll(Piece.Requirement[] resources, int multiplier) =>
        resources.All(r => m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount * multiplier);

    /// <summary>
    /// The discover and qualityLevel arguments are ignored here, so only the base amounts times the
    /// amount argument are checked against the inventory.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1) => HasAll(piece.m_resources, amount);

    /// <summary>
    /// The mode is ignored here and only the materials are counted, while in the game the mode
    /// changes what the check asks for.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode) => HasAll(piece.m_resources, 1);

    /// <summary>
    /// The qualityLevel argument is ignored here, so each requirement removes its base amount times
    /// the multiplier.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (var r in requirements)
            m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount * multiplier, itemQuality);
    }
}

public class InventoryGrid : MonoBehaviour
{
    public GameObject m_elementPrefab;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_player;
    public RectTransform m_container;
    public InventoryGrid m_playerGrid;
    public Button m_takeAllButton;
    private Container m_currentContainer;
    private bool m_visible;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Show(Container container)
    {
        m_visible = true;
        m_currentContainer = container;
        m_container.gameObject.SetActive(container != null);
    }

    public void Hide()
    {
        CloseContainer();
        m_visible = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CloseContainer()
    {
        m_currentContainer = null;
        m_container.gameObject.SetActive(false);
    }

    /// <summary>Fills a requirement slot: the material's amount goes into its "res_amount" text.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality)
    {
        TMP_Text amount = elementRoot.Find("res_amount").GetComponent<TMP_Text>();
        amount.text = req.m_amount.ToString();
        return player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name) >= req.m_amount;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private void Awake() => instance = this;
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i != null && i.name == name);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private void Awake() => instance = this;
}

public class DropTable
{
    public List<DropData> m_drops = new List<DropData>();
    public struct DropData
    {
        public GameObject m_item;
    }
}

public class CharacterDrop : MonoBehaviour
{
    public List<Drop> m_drops = new List<Drop>();
    public class Drop
    {
        public GameObject m_prefab;
    }
}

public class Pickable : MonoBehaviour { public GameObject m_itemPrefab; }
public class MineRock : MonoBehaviour { public DropTable m_dropItems = new DropTable(); }
public class MineRock5 : MonoBehaviour { public DropTable m_dropItems = new DropTable(); }
public class TreeLog : MonoBehaviour { public DropTable m_dropWhenDestroyed = new DropTable(); }
public class TreeBase : MonoBehaviour { public DropTable m_dropWhenDestroyed = new DropTable(); }

/// <summary>The game's named input buttons; the host presses them for one frame.</summary>
public static class ZInput
{
    public static readonly HashSet<string> Pressed = new HashSet<string>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => Pressed.Contains(name);
}
