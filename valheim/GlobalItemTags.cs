/*
 * Keeps one prefab-to-tags table per world. Tick polls the network state to decide whether this
 * process is the host that loads and saves the table, a client that mirrors the server's copy, or
 * a client that falls back to a local file. Tick registers the four routed RPCs on each new
 * ZRoutedRpc instance and resets everything when the network objects disappear. A client requests
 * the full table once. Set applies an edit locally, then saves, broadcasts or forwards it
 * depending on the mode. Revision increases on every change, load and reset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;

namespace StorageNetwork
{
    /// <summary>
    /// One persistent, central prefab -> tags table per world instead of one per chest.
    /// Same shape as the old per-chest table: an entry with an empty tag list means
    /// "deliberately untagged" and overrides the global tag of the prefab.
    ///
    /// Joined dedicated server:
    ///   - it saves to config/StorageNetwork/worlds/&lt;world&gt;.itemtags.txt and serves it to clients
    ///   - each client asks once per connection; a client edit is an RPC to the server;
    ///     the response updates every client, including the editor
    /// Singleplayer / hosted by a player:
    ///   - saved per world in the same folder on that PC
    /// Joined a server that doesn't have the mod (a vanilla dedicated server):
    ///   - no reply after 10 seconds, the client keeps its table on this PC instead
    /// </summary>
    internal static class GlobalItemTags
    {
        internal enum SyncMode { NotReady, Host, Client, ClientLocalOnly }

        internal static SyncMode Mode { get; private set; } = SyncMode.NotReady;
        internal static bool Ready => Mode != SyncMode.NotReady;
        /// <summary>
        /// A changed value means the table or the mode has changed since it was last read.
        /// </summary>
        internal static int Revision { get; private set; }

        internal static string StatusText
        {
            get
            {
                switch (Mode)
                {
                    case SyncMode.NotReady:
                        return "Waiting for the world's item tags...";
                    case SyncMode.ClientLocalOnly:
                        return "The server doesn't run Storage Network: item tags are saved on this PC only.";
                    default:
                        return null;
                }
            }
        }

        private const string RpcRequest = "StorageNetwork_ItemTags_Request";
        private const string RpcFull = "StorageNetwork_ItemTags_Full";
        private const string RpcSet = "StorageNetwork_ItemTags_Set";
        private const string RpcChanged = "StorageNetwork_ItemTags_Changed";
        private const float ServerReplyTimeout = 10f;

        private static readonly Dictionary<string, List<string>> Rules =
            new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        private static ZRoutedRpc _registeredOn;
        private static string _savePath;
        private static bool _requested;
        private static float _requestTime;

        internal static void Tick()
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null)
            {
                // The guard makes Reset and its Revision increase run only once after leaving, not
                // on every frame.
                if (Mode != SyncMode.NotReady || _registeredOn != null)
                {
                    Reset();
                }
                return;
            }

            // A new ZRoutedRpc instance has none of these handlers, so they are registered again
            // on each instance.
            if (_registeredOn != ZRoutedRpc.instance)
            {
                Register();
            }

            if (ZNet.instance.IsServer())
            {
                // InitHost leaves the mode unchanged while the world name is empty, so this
                // retries on every tick.
                if (Mode != SyncMode.Host)
                {
                    InitHost();
                }
                return;
            }

            if (Mode == SyncMode.Client)
            {
                return;
            }
            // The request waits until a local player exists.
            if (Player.m_localPlayer == null)
            {
                return;
            }

            if (!_requested)
            {
                long server = ServerPeerId();
                if (server == 0)
                {
                    return; // not connected to the world yet
                }
                // The request goes out once. Only Reset clears _requested, so one request is sent
                // per connection.
                _requested = true;
                _requestTime = Time.unscaledTime;
                ZPackage empty = new ZPackage();
                ZRoutedRpc.instance.InvokeRoutedRPC(server, RpcRequest, empty);
                return;
            }

            // After 10 s of unscaled time without RpcFull, the client uses a local file. A later
            // reply still switches it to Client in OnFull.
            if (Mode == SyncMode.NotReady && Time.unscaledTime - _requestTime > ServerReplyTimeout)
            {
                Plugin.Log.LogWarning("No reply from the server for item tags; it probably doesn't run Storage Network. Using a local table.");
                // One fixed file name, shared by every server without the mod rather than kept per
                // world.
                _savePath = Path.Combine(FolderPath(), "_server-without-mod.itemtags.txt");
                Load();
                Mode = SyncMode.ClientLocalOnly;
                Revision++;
            }
        }

        private static void Reset()
        {
            Rules.Clear();
            Mode = SyncMode.NotReady;
            _registeredOn = null;
            _savePath = null;
            _requested = false;
            Revision++;
        }

        private static void Register()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            rpc.Register<ZPackage>(RpcRequest, OnRequest);
            rpc.Register<ZPackage>(RpcFull, OnFull);
            rpc.Register<ZPackage>(RpcSet, OnSet);
            rpc.Register<ZPackage>(RpcChanged, OnChanged);
            _registeredOn = rpc;
        }

        private static void InitHost()
        {
            string world = ZNet.instance.GetWorldName();
            if (string.IsNullOrEmpty(world))
            {
                return; // not loaded yet
            }
            _savePath = Path.Combine(FolderPath(), SafeFileName(world) + ".itemtags.txt");
            Load();
            Mode = SyncMode.Host;
            Revision++;
            Plugin.Log.LogInfo("World item tags: " + Rules.Count + " rules from " + _savePath);
        }

        // ---- access ----

        internal static bool TryGet(string prefab, out List<string> tags)
        {
            return Rules.TryGetValue(prefab, out tags);
        }

        internal static IEnumerable<string> AllUsedTags()
        {
            // Tags used by several rules appear once per rule.
            return Rules.Values.SelectMany(v => v);
        }

        /// <summary>Replace a prefab's tags. tags == null removes the entry (no rule). An empty list is a rule without tags.</summary>
        internal static void Set(string prefab, List<string> tags)
        {
            // Edits are ignored until the mode is known.
            if (string.IsNullOrEmpty(prefab) || !Ready)
            {
                return;
            }
            Apply(prefab, tags); // optimistic local update; a host edit is its own source of truth
            switch (Mode)
            {
                case SyncMode.Host:
                    Save();
                    // Peer id 0 sends to all peers. OnChanged ignores the message on the server,
                    // which has already applied the edit.
                    ZRoutedRpc.instance.InvokeRoutedRPC(0, RpcChanged, Pack(prefab, tags));
                    break;
                case SyncMode.Client:
                    long server = ServerPeerId();
                    if (server != 0)
                    {
                        ZRoutedRpc.instance.InvokeRoutedRPC(server, RpcSet, Pack(prefab, tags));
                    }
                    else
                    {
                        Plugin.Log.LogWarning("Not connected to the server; item tag change was not sent.");
                    }
                    break;
                case SyncMode.ClientLocalOnly:
                    // Only the local fallback file is written, and nothing is sent.
                    Save();
                    break;
            }
        }

        /// <summary>
        /// Chests used to carry their own prefab=tags table, shared through the chest. Copy that
        /// table into the global one (keeping existing rules) and clear it off the chest.
        /// </summary>
        internal static void MigrateLegacy(Container c)
        {
            if (!Ready || c == null)
            {
                return;
            }
            Dictionary<string, List<string>> legacy = ChestConfig.GetLegacyItemTags(c);
            if (legacy.Count == 0)
            {
                return;
            }
            int moved = 0;
            foreach (KeyValuePair<string, List<string>> pair in legacy)
            {
                // An existing world-wide rule wins, and a chest's entry is copied only for a
                // prefab without a rule.
                if (!Rules.ContainsKey(pair.Key)) // don't overwrite an existing world-wide rule
                {
                    Set(pair.Key, pair.Value);
                    moved++;
                }
            }
            // Clearing needs ownership. If it fails, the table stays on the chest, and later calls
            // skip any rule already present.
            ChestConfig.ClearLegacyItemTags(c);
            Plugin.Log.LogInfo("Moved " + moved + " item tag rule(s) from a chest into the world-wide table");
        }

        // ---- replication ----

        private static void OnRequest(long sender, ZPackage _)
        {
            if (!ZNet.instance.IsServer())
            {
                return;
            }
            if (Mode != SyncMode.Host)
            {
                // A request can arrive before Tick has set up the host, so the table is loaded
                // here first.
                InitHost();
            }
            ZPackage pkg = new ZPackage();
            // The wire format is the count, then the prefab and joined tags for each rule. OnFull
            // reads them in the same order.
            pkg.Write(Rules.Count);
            foreach (KeyValuePair<string, List<string>> pair in Rules)
            {
                pkg.Write(pair.Key);
                pkg.Write(TagDatabase.JoinList(pair.Value));
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcFull, pkg);
        }

        private static void OnFull(long sender, ZPackage pkg)
        {
            if (ZNet.instance.IsServer())
            {
                return;
            }
            // Replaces the whole table, including a table loaded from the local fallback file.
            Rules.Clear();
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
            {
                string prefab = pkg.ReadString();
                Rules[prefab] = TagDatabase.ParseList(pkg.ReadString());
            }
            if (Mode == SyncMode.ClientLocalOnly)
            {
                Plugin.Log.LogInfo("Server replied late; switching from local to world-wide item tags.");
            }
            Mode = SyncMode.Client;
            // A null path makes Save return without writing while in client mode.
            _savePath = null;
            Revision++;
        }

        private static void OnSet(long sender, ZPackage pkg)
        {
            if (!ZNet.instance.IsServer())
            {
                return;
            }
            if (Mode != SyncMode.Host)
            {
                InitHost();
            }
            string prefab;
            List<string> tags;
            Unpack(pkg, out prefab, out tags);
            // An edit from a client is accepted only if the save file could hold it.
            if (!FitsSaveFormat(prefab, tags))
            {
                Plugin.Log.LogWarning("Ignored an item tag change that cannot be stored in the item tags file.");
                return;
            }
            // Apply, save and broadcast run in that order, so the file holds the change before
            // clients hear of it.
            Apply(prefab, tags);
            Save();
            ZRoutedRpc.instance.InvokeRoutedRPC(0, RpcChanged, Pack(prefab, tags));
        }

        private static void OnChanged(long sender, ZPackage pkg)
        {
            if (ZNet.instance.IsServer())
            {
                return;
            }
            string prefab;
            List<string> tags;
            Unpack(pkg, out prefab, out tags);
            Apply(prefab, tags);
        }

        private static long ServerPeerId()
        {
            if (ZNet.instance == null)
            {
                return 0;
            }
            // Takes the first peer with a non-zero uid as the server.
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer != null && peer.m_uid != 0)
                {
                    return peer.m_uid;
                }
            }
            return 0; // not connected
        }

        private static void Apply(string prefab, List<string> tags)
        {
            if (tags == null)
            {
                // Null removes the rule. An empty list is kept as an explicit untagged rule.
                Rules.Remove(prefab);
            }
            else
            {
                // The list is copied, so later changes to the caller's list do not alter the
                // table.
                Rules[prefab] = new List<string>(tags);
            }
            Revision++;
        }

        /// <summary>A rule must survive a save/load round trip: one "Prefab=tags" line per rule.</summary>
        private static bool FitsSaveFormat(string prefab, List<string> tags)
        {
            char[] lineBreaks = { '\r', '\n' };
            // Rejects a prefab that would not reload as the same rule: empty or blank, starting
            // with '#' (read as a comment), containing '=' (the split point), or containing a line
            // break. A tag that contains a line break is rejected too.
            if (string.IsNullOrEmpty(prefab) || prefab.Trim().Length == 0 || prefab.Trim().StartsWith("#")
                || prefab.IndexOf('=') >= 0 || prefab.IndexOfAny(lineBreaks) >= 0)
            {
                return false;
            }
            if (tags != null)
            {
                foreach (string tag in tags)
                {
                    if (tag != null && tag.IndexOfAny(lineBreaks) >= 0)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        private static ZPackage Pack(string prefab, List<string> tags)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(prefab);
            // The flag separates removal (null) from an empty rule, since both send an empty tag
            // string.
            pkg.Write(tags == null);
            pkg.Write(tags == null ? "" : TagDatabase.JoinList(tags));
            return pkg;
        }

        private static void Unpack(ZPackage pkg, out string prefab, out List<string> tags)
        {
            prefab = pkg.ReadString();
            bool removed = pkg.ReadBool();
            string joined = pkg.ReadString();
            tags = removed ? null : TagDatabase.ParseList(joined);
        }

        // ---- per-world save file ----

        private static string FolderPath()
        {
            string folder = Path.Combine(Path.Combine(Paths.ConfigPath, "StorageNetwork"), "worlds");
            // Creates the folder if it is missing.
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static string SafeFileName(string name)
        {
            StringBuilder sb = new StringBuilder(name.Length);
            char[] bad = Path.GetInvalidFileNameChars();
            foreach (char c in name)
            {
                // Each character that is invalid in file names becomes '_'. For example, "A/B"
                // becomes "A_B".
                sb.Append(Array.IndexOf(bad, c) >= 0 ? '_' : c);
            }
            return sb.ToString();
        }

        private static void Load()
        {
            // The table is cleared first, so a missing file gives an empty table.
            Rules.Clear();
            if (_savePath == null || !File.Exists(_savePath))
            {
                return;
            }
            try
            {
                string[] lines = File.ReadAllLines(_savePath);
                foreach (string raw in lines)
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#"))
                    {
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    // Lines without '=' or starting with it are skipped. A later line for the same
                    // prefab overwrites an earlier one.
                    if (eq <= 0)
                    {
                        continue;
                    }
                    Rules[line.Substring(0, eq).Trim()] = TagDatabase.ParseList(line.Substring(eq + 1));
                }
            }
            catch (Exception ex)
            {
                // On a read error the table keeps whatever was parsed before the error.
                Plugin.Log.LogError("Could not read item tags from " + _savePath + ": " + ex.Message);
            }
        }

        private static void Save()
        {
            if (_savePath == null)
            {
                return;
            }
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("# Storage Network world-wide item tags. Format: PrefabName=tagA,tagB");
                sb.AppendLine("# An empty list after '=' means the item is deliberately untagged.");
                // Sorting by prefab gives the same file content for the same rules.
                foreach (KeyValuePair<string, List<string>> pair in Rules.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
                {
                    sb.Append(pair.Key).Append('=').AppendLine(TagDatabase.JoinList(pair.Value));
                }
                // The text goes to a .tmp file first, so a failed write leaves the existing file
                // in place.
                string tmp = _savePath + ".tmp";
                File.WriteAllText(tmp, sb.ToString());
                if (File.Exists(_savePath))
                {
                    // File.Move throws when the target exists, so the old file is deleted first.
                    File.Delete(_savePath);
                }
                File.Move(tmp, _savePath);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Could not save item tags to " + _savePath + ": " + ex.Message);
            }
        }
    }
}
