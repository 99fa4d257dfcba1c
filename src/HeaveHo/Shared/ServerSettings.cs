using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace HeaveHo.Shared
{
    /// <summary>
    /// Settings the server decides: the entries bound here and the texts added here go from the
    /// server to every peer, which uses them over its own for as long as it is in that world.
    /// </summary>
    internal sealed class ServerSettings : IDisposable
    {
        private static readonly FieldInfo Functions = AccessTools.Field(typeof(ZRoutedRpc), "m_functions");

        private readonly string _guid;
        private readonly ConfigFile _config;
        private readonly ManualLogSource _log;
        private readonly List<ConfigEntryBase> _synced = new();
        private readonly Dictionary<string, (Func<string> own, Action<string> use)> _texts = new();
        private readonly List<GameObject> _needsServer = new();
        private readonly HashSet<long> _sentTo = new();
        private readonly List<Action> _letGo = new();
        private ZRoutedRpc? _rpc;
        private bool _changed;

        // This peer's own values, kept while the server's are in use; null when they are not.
        private Dictionary<ConfigEntryBase, object>? _own;

        public ServerSettings(string guid, ConfigFile config, ManualLogSource log)
        {
            _guid = guid;
            _config = config;
            _log = log;
        }

        /// <summary>
        /// The plugin's own file holds the setting; while in a world the server's value is used.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T value, string description,
                                      AcceptableValueBase acceptable = null)
        {
            ConfigEntry<T> entry = _config.Bind(section, key, value, new ConfigDescription(description, acceptable));
            _synced.Add(entry);
            entry.SettingChanged += OnChanged;
            _letGo.Add(() => entry.SettingChanged -= OnChanged);
            return entry;
        }

        /// <summary>
        /// A text the server reads with <paramref name="own"/> and every peer hands to
        /// <paramref name="use"/>; the server and a single player use their own at once.
        /// </summary>
        public void AddText(string key, Func<string> own, Action<string> use)
        {
            _texts[key] = (own, use);
            if (IsServer)
                use(own());
        }

        /// <summary>
        /// The prefab's piece can be built only by the server or once the server's settings are
        /// here.
        /// </summary>
        public void NeedsServer(GameObject prefab)
        {
            if (!_needsServer.Contains(prefab))
                _needsServer.Add(prefab);
            Enable();
        }

        private static bool IsServer => ZNet.instance == null || ZNet.instance.IsServer();

        private void Enable()
        {
            _needsServer.RemoveAll(p => p == null);
            foreach (GameObject prefab in _needsServer)
                if (prefab.GetComponent<Piece>() is Piece piece)
                    piece.m_enabled = IsServer || _own != null;
        }

        private void OnChanged(object sender, EventArgs e)
        {
            if (IsServer)
                _changed = true;
        }

        public void Update()
        {
            ZRoutedRpc? rpc = ZRoutedRpc.instance;

            // Each new routed RPC, as in each new world, gets the handler once; one left by an
            // earlier copy of the plugin is dropped first.
            if (rpc != null && rpc != _rpc)
            {
                ((IDictionary)Functions.GetValue(rpc)).Remove(_guid.GetStableHashCode());
                rpc.Register<string>(_guid, Receive);
                _sentTo.Clear();
            }

            _rpc = rpc;

            if (ZNet.instance == null)
                Restore();
            else if (ZNet.instance.IsServer() && rpc != null)
                Send(rpc);

            Enable();
        }

        // Peers that joined since the last frame get the package; after a change, every peer does.
        private void Send(ZRoutedRpc rpc)
        {
            List<ZNetPeer> peers = ZNet.instance.GetPeers().Where(p => _changed || !_sentTo.Contains(p.m_uid)).ToList();
            _changed = false;

            if (peers.Count == 0)
                return;

            string package = JsonConvert.SerializeObject(new Dictionary<string, object>
            {
                ["values"] = _synced.ToDictionary(e => e.Definition.Section + "\n" + e.Definition.Key, e => e.GetSerializedValue()),
                ["texts"] = _texts.ToDictionary(t => t.Key, t => t.Value.own()),
            });

            foreach (ZNetPeer peer in peers)
            {
                rpc.InvokeRoutedRPC(peer.m_uid, _guid, package);
                _sentTo.Add(peer.m_uid);
            }
        }

        // A client uses the server's values over its own, without saving them to its file.
        private void Receive(long sender, string package)
        {
            if (IsServer)
                return;

            try
            {
                var got = JsonConvert.DeserializeObject<Package>(package)!;
                _own ??= _synced.ToDictionary(e => e, e => e.BoxedValue);

                Quietly(() =>
                {
                    foreach (ConfigEntryBase entry in _synced)
                        if (got.values.TryGetValue(entry.Definition.Section + "\n" + entry.Definition.Key, out string? value))
                            entry.SetSerializedValue(value);
                });

                foreach (var text in got.texts)
                    if (_texts.TryGetValue(text.Key, out var t))
                        t.use(text.Value);

                _log.LogInfo("Using the server's settings");
            }
            catch (Exception e)
            {
                _log.LogWarning("The server's settings couldn't be read: " + e.Message);
            }
        }

        // With the world gone, a client's own values and texts come back.
        private void Restore()
        {
            if (_own is null)
                return;

            Dictionary<ConfigEntryBase, object> own = _own;
            _own = null;
            Quietly(() =>
            {
                foreach (var kv in own)
                    kv.Key.BoxedValue = kv.Value;
            });

            foreach (var t in _texts.Values)
                t.use(t.own());
        }

        private void Quietly(Action change)
        {
            bool save = _config.SaveOnConfigSet;
            _config.SaveOnConfigSet = false;

            try
            {
                change();
            }
            finally
            {
                _config.SaveOnConfigSet = save;
            }
        }

        public void Dispose()
        {
            foreach (Action letGo in _letGo)
                letGo();
            Restore();
        }

        private sealed class Package
        {
            public Dictionary<string, string> values = new();
            public Dictionary<string, string> texts = new();
        }
    }
}
