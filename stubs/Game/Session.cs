// The game's stand-in program: loads the plugins beside it as the mod loader does, then the world, runs its
// frames and takes typed commands, each the game's own act.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Game;

public sealed class Session
{
    private const string Help = @"help                          these commands
wanted ...                    a command of the tools plugin
pieces                        the hammer's build menu: each piece, its cost and station
build [x z]                   place the Wanted board (default: 4 m ahead)
give PREFAB [n]               items into the inventory
inv                           the inventory
hover [slot]                  what the crosshair shows over the nearest board, or over its paper in that slot
take SLOT                     take the paper in that slot of the nearest board
kill CREATURE [n]             that many die by your hand beside you
open / put PREFAB|notice [n] / close    the nearest board's box
dawn [days]                   the night passes
beat KEY                      a boss is beaten: the world's global key (defeated_eikthyr ...)
set KEY = VALUE               a setting of a loaded plugin
language NAME                 the game's language
reload                        the mod unloaded and a fresh copy of it loaded
quit";

    private readonly List<PluginInfo> _plugins = new();
    private readonly Dictionary<PluginInfo, string> _files = new();
    private World _world;

    public string Root { get; }

    public Session(string root) { Root = root; }

    public Player Player => _world.Player;

    /// <summary>The plugins, then the world, then three seconds of it.</summary>
    public void Start()
    {
        // Unlike BepInEx, which reads its plugins folder and orders plugins by the dependencies
        // they declare, this loads every assembly beside the program that references BepInEx, in
        // ordinal order of file name, and skips a file that cannot be loaded as an assembly.
        Chainloader.Initialize(Root);
        World.Words();
        _world = World.Load();
        Localization.instance.SetLanguage("English");
        foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll").OrderBy(f => f, StringComparer.Ordinal))
        {
            Assembly assembly;
            try { assembly = Assembly.Load(AssemblyName.GetAssemblyName(file)); }
            catch (Exception) { continue; }
            if (assembly.GetReferencedAssemblies().Any(r => r.Name == "BepInEx")) Load(assembly, file);
        }
        _world.Start();
        Frames(3f);
    }

    private void Load(Assembly assembly, string file)
    {
        foreach (PluginInfo plugin in Chainloader.Load(assembly))
        {
            _plugins.Add(plugin);
            _files[plugin] = file;
        }
    }

    // Each plugin but the game's own taken out of the world, and a fresh copy of its assembly loaded in its place.
    private void Reload()
    {
        // BepInEx itself never unloads a plugin once loaded; here each plugin outside this
        // program's own assembly is unloaded and a copy of its file is loaded again, under the
        // same file path, so a second reload finds it again.
        foreach (PluginInfo plugin in _plugins.Where(p => p.Instance != null && p.Instance.GetType().Assembly != typeof(Session).Assembly).ToList())
        {
            string file = _files[plugin];
            Chainloader.Unload(plugin);
            _plugins.Remove(plugin);
            System.Console.WriteLine("Reloading " + plugin.Metadata.Name + " from " + Path.GetFileName(file));
            Load(Assembly.Load(Fresh(file)), file);
        }
    }

    // The assembly's bytes with a module id of their own, as a rebuilt copy has, so that nothing takes it for the old one.
    private static byte[] Fresh(string file)
    {
        byte[] bytes = File.ReadAllBytes(file);
        using var pe = new PEReader(new MemoryStream(bytes));
        MetadataReader metadata = pe.GetMetadataReader();
        int at = pe.PEHeaders.MetadataStartOffset + metadata.GetHeapMetadataOffset(HeapIndex.Guid)
            + (MetadataTokens.GetHeapOffset(metadata.GetModuleDefinition().Mvid) - 1) * 16;
        Guid.NewGuid().ToByteArray().CopyTo(bytes, at);
        return bytes;
    }

    public void Quit()
    {
        foreach (PluginInfo plugin in _plugins) Chainloader.Unload(plugin);
        _plugins.Clear();
        Engine.UnloadAll();
    }

    public void Frames(float seconds)
    {
        // Each frame is a fixed tenth of a second, unlike Unity, where the time between frames
        // varies; a call for three seconds runs about thirty frames.
        for (float t = 0f; t < seconds; t += 0.1f) Engine.RunFrame(0.1f);
    }

    /// <summary>One typed command, then about three seconds of the world; false on quit.</summary>
    public bool Command(string line)
    {
        string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return true;
        try
        {
            switch (words[0].ToLowerInvariant())
            {
                case "quit": return false;
                case "help": System.Console.WriteLine(Help); break;
                case "set": Set(line.Trim().Substring(3)); break;
                case "pieces": Pieces(); break;
                case "build": Build(words); break;
                case "give": Give(words[1], Number(words, 2, 1)); break;
                case "inv": Inventory(); break;
                case "hover": Hover(words); break;
                case "take": Take(int.Parse(words[1], CultureInfo.InvariantCulture)); break;
                case "kill": Kill(words[1], Number(words, 2, 1)); break;
                case "open": Open(); break;
                case "put": Put(words[1], Number(words, 2, 1)); break;
                case "close": Close(); break;
                case "dawn": EnvMan.instance.SkipDays(Number(words, 1, 1)); break;
                case "beat": ZoneSystem.instance.SetGlobalKey(words[1]); break;
                case "language": Localization.instance.SetLanguage(words[1]); break;
                case "reload": Reload(); break;
                default:
                    if (!Game.ClaudeTools.Run(words)) System.Console.WriteLine("Unknown command: " + words[0] + " (help lists them)");
                    break;
            }
        }
        catch (Exception e)
        {
            System.Console.WriteLine("That failed: " + e.Message);
        }
        Frames(3f);
        return true;
    }

    // A setting changed as a config manager changes it: by its key, in whichever plugin has it.
    private void Set(string text)
    {
        int at = text.IndexOf('=');
        if (at < 0) { System.Console.WriteLine("set KEY = VALUE"); return; }
        string key = text.Substring(0, at).Trim(), value = text.Substring(at + 1).Trim();
        // Unlike a config manager, which picks an entry by its plugin, section and key, this takes
        // the first entry across all loaded plugins whose key alone matches, ignoring case, so two
        // plugins or sections with the same key reach only one of them.
        var entry = Chainloader.PluginInfos.Values.Where(p => p.Instance != null)
            .SelectMany(p => p.Instance.Config.Entries).FirstOrDefault(e => e.Definition.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
        if (entry == null) { System.Console.WriteLine("No setting called " + key); return; }
        entry.SetSerializedValue(value);
        System.Console.WriteLine(entry.Definition.Key + " = " + entry.GetSerializedValue());
    }

    private static int Number(string[] words, int at, int otherwise) =>
        words.Length > at ? int.Parse(words[at], CultureInfo.InvariantCulture) : otherwise;

    private static string Localize(string text) => Localization.instance.Localize(text);

    private static PieceTable Hammer => ZNetScene.instance.GetPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;

    // The hammer's build menu: the pieces that can be built now.
    private static void Pieces()
    {
        foreach (Piece piece in Hammer.m_pieces.Select(p => p.GetComponent<Piece>()).Where(p => p != null && p.m_enabled))
            System.Console.WriteLine(Localize(piece.m_name) + " (" + piece.gameObject.name + "): "
                + string.Join(", ", piece.m_resources.Select(r => r.m_resItem.gameObject.name + ":" + r.m_amount))
                + (piece.m_craftingStation != null ? ", at " + piece.m_craftingStation.gameObject.name : ", no station"));
    }

    // The Wanted board chosen on the hammer, its ghost put where the crosshair is, then placed.
    private void Build(string[] words)
    {
        Piece board = Hammer.m_pieces.Select(p => p.GetComponent<Piece>()).FirstOrDefault(p => p != null && p.m_enabled && p.m_name == "$wanted_board");
        if (board == null) { System.Console.WriteLine("The hammer has no Wanted board to build"); return; }
        Transform me = Player.transform;
        Player.m_aim = words.Length > 2
            ? new Vector3(float.Parse(words[1], CultureInfo.InvariantCulture), me.position.y, float.Parse(words[2], CultureInfo.InvariantCulture))
            : me.position + me.forward * 4f;
        Player.m_buildPiece = board;
        Player.UpdatePlacementGhost(false);
        bool built = Player.TryPlacePiece(board);
        Player.m_buildPiece = null;
        Player.UpdatePlacementGhost(false);
        System.Console.WriteLine(built ? "Built " + Localize(board.m_name) + " at " + Player.m_aim : "Not built");
    }

    private void Give(string prefab, int amount)
    {
        GameObject item = ZNetScene.instance.GetPrefab(prefab);
        if (item == null || item.GetComponent<ItemDrop>() == null) { System.Console.WriteLine("No item called " + prefab); return; }
        System.Console.WriteLine(Player.GetInventory().AddItem(item, amount) ? "Gave " + amount + " " + prefab : "No room for " + amount + " " + prefab);
    }

    private void Inventory() => List("Inventory", Player.GetInventory());

    // Each item and its count; an item that doesn't stack shows its tooltip and its icon, as the bag does.
    private static void List(string title, Inventory inventory)
    {
        System.Console.WriteLine(title + ": " + (inventory.GetAllItems().Count == 0 ? "empty" : ""));
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            System.Console.WriteLine("  " + (item.m_dropPrefab != null ? item.m_dropPrefab.name : Localize(item.m_shared.m_name)) + " x" + item.m_stack);
            if (item.m_shared.m_maxStackSize > 1) continue;
            string tip = Plain(ItemDrop.ItemData.GetTooltip(item, item.m_quality, false, 0f, -1, false));
            System.Console.WriteLine("    " + tip.Replace("\n", "\n    ") + "\n    icon: " + item.GetIcon()?.name);
        }
    }

    /// <summary>The nearest built board: a placed piece with a box and things to hover on it.</summary>
    private Container Board()
    {
        Container board = UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None)
            .Where(c => c.GetComponent<ZNetView>()?.IsValid() == true && c.GetComponentInChildren<Hoverable>() != null)
            .OrderBy(c => Vector3.Distance(c.transform.position, Player.transform.position)).FirstOrDefault();
        if (board == null) throw new InvalidOperationException("there is no board near");
        return board;
    }

    private static GameObject Slot(Container board, int slot) =>
        board.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == "notice_" + slot)?.gameObject;

    // What the crosshair shows: the board's frame and each paper on it, or the paper in one slot.
    private void Hover(string[] words)
    {
        Container board = Board();
        if (words.Length > 1)
        {
            Hoverable paper = Slot(board, Number(words, 1, 0))?.GetComponent<Hoverable>();
            System.Console.WriteLine(paper == null ? "Nothing there" : Plain(paper.GetHoverText()));
            return;
        }
        System.Console.WriteLine(Plain(board.GetComponentsInChildren<Hoverable>().First(h => !(h as Component).name.StartsWith("notice_")).GetHoverText()));
        foreach (Component paper in board.GetComponentsInChildren<Hoverable>().Cast<Component>().Where(h => h.name.StartsWith("notice_")))
            System.Console.WriteLine(paper.name.Substring(7) + ": " + Plain(((Hoverable)paper).GetHoverText()).Replace("\n", " | "));
    }

    private void Take(int slot)
    {
        if (Slot(Board(), slot)?.GetComponent<Interactable>() is Interactable paper) paper.Interact(Player, false, false);
        else System.Console.WriteLine("Nothing there");
    }

    // Each dies by the player's hand, beside the player.
    private void Kill(string prefab, int count)
    {
        GameObject creature = ZNetScene.instance.GetPrefab(prefab);
        if (creature?.GetComponent<Character>() == null) { System.Console.WriteLine("No creature called " + prefab); return; }
        for (int i = 0; i < count; i++)
        {
            var hit = new HitData { m_damage = float.MaxValue };
            hit.SetAttacker(Player);
            UnityEngine.Object.Instantiate(creature, Player.transform.position + Player.transform.forward * 2f, Quaternion.identity).GetComponent<Character>().Damage(hit);
        }
        System.Console.WriteLine("Killed " + count + " " + prefab);
    }

    private Container _open;

    private void Open()
    {
        _open = Board();
        InventoryGui.instance.Show(_open);
        List("Box", _open.GetInventory());
    }

    // From the bag into the open box: a notice as it is, goods by the count.
    private void Put(string what, int count)
    {
        if (_open == null) { System.Console.WriteLine("No box is open"); return; }
        Inventory bag = Player.GetInventory(), box = _open.GetInventory();
        if (what == "notice")
        {
            ItemDrop.ItemData notice = bag.GetAllItems().Where(i => i.m_shared.m_name == "$wanted_notice").Skip(count - 1).FirstOrDefault();
            if (notice == null || !box.HaveEmptySlot()) { System.Console.WriteLine("No notice to put in"); return; }
            bag.RemoveItem(notice);
            box.AddItem(notice);
            System.Console.WriteLine("Put in a notice");
            return;
        }
        var stacks = bag.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == what).ToList();
        if (stacks.Sum(i => i.m_stack) < count || !box.AddItem(stacks[0].m_dropPrefab, count)) { System.Console.WriteLine("Can't put " + count + " " + what + " in"); return; }
        System.Console.WriteLine("Put in " + what + " x" + count);
        foreach (ItemDrop.ItemData stack in stacks)
        {
            int n = Math.Min(count, stack.m_stack);
            bag.RemoveItem(stack, n);
            if ((count -= n) == 0) break;
        }
    }

    private void Close()
    {
        if (_open == null) { System.Console.WriteLine("No box is open"); return; }
        InventoryGui.instance.Hide();
        List("Box", _open.GetInventory());
        _open = null;
    }

    private static string Plain(string text) => Regex.Replace(text, "<[^>]*>", "");
}
