// A stand-in for the game's world-wide parts: the day, zones and their global keys, spawn systems, biomes,
// the console, words and messages, and what the crosshair can hover and use.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    private int m_day = 1;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// In this stub the day changes only through SkipDays, while the game works it out from the
    /// world's time.
    /// </summary>
    public int GetDay() => m_day;

    /// <summary>The stand-in's own: nights pass.</summary>
    public void SkipDays(int days) => m_day += days;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    public List<ZoneVegetation> m_vegetation = new();
    private readonly HashSet<string> m_globalKeys = new();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());

    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());

    [Serializable]
    public class ZoneVegetation
    {
        public GameObject m_prefab;
        public bool m_enable = true;
        public Heightmap.Biome m_biome;
    }
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }

    [Flags]
    public enum BiomeArea { Edge = 1, Median = 2, Everything = 3 }
}

public class SpawnSystem : MonoBehaviour
{
    private static List<SpawnSystem> m_instances = new();

    public List<SpawnSystemList> m_spawnLists = new();

    private void Awake() => m_instances.Add(this);

    private void OnDestroy() => m_instances.Remove(this);

    [Serializable]
    public class SpawnData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public string m_requiredGlobalKey = "";
        public string m_requiredPersistentEvent = "";
        public bool m_spawnAtNight = true;
        public bool m_spawnAtDay = true;
    }
}

public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new();
}

public class Console
{
    public static Console instance;

    public bool m_cheat;

    public bool IsCheatsEnabled() => m_cheat;
}

public class TerrainOp : MonoBehaviour
{
    public static bool m_forceDisableTerrainOps;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class Localization
{
    private static Localization _instance;

    /// <summary>The game's own words, in English: the stand-in has no other language files.</summary>
    public static readonly Dictionary<string, string> GameWords = new();

    public static event Action OnLanguageChange;

    private readonly Dictionary<string, string> m_translations = new();
    private readonly WordCache m_cache = new();
    private string m_language = "English";

    public static Localization instance => _instance ??= new Localization();

    private Localization() => Load();

    public string GetSelectedLanguage() => m_language;

    /// <summary>
    /// Whatever language is named, this stub loads the same English words, while the game loads
    /// that language's own file.
    /// </summary>
    public void SetLanguage(string language)
    {
        m_language = language;
        Load();
        OnLanguageChange?.Invoke();
    }

    private void Load()
    {
        m_translations.Clear();
        m_cache.EvictAll();
        foreach (var word in GameWords) m_translations[word.Key] = word.Value;
    }

    private void AddWord(string key, string value)
    {
        m_translations[key] = value;
        m_cache.EvictAll();
    }

    /// <summary>Each $token replaced by its word, or by "[token]" when there is none.</summary>
    public string Localize(string text)
    {
        if (m_cache.TryGet(text, out string done)) return done;
        done = Regex.Replace(text, @"\$([A-Za-z0-9_]+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string word) ? word : "[" + m.Groups[1].Value + "]");
        m_cache.Put(text, done);
        return done;
    }

    private sealed class WordCache
    {
        private readonly Dictionary<string, string> _done = new();

        public bool TryGet(string text, out string done) => _done.TryGetValue(text, out done);

        public void Put(string text, string done) => _done[text] = done;

        public void EvictAll() => _done.Clear();
    }
}
