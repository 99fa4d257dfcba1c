// The game's stand-in world: the prefabs the mod looks up and reads (items, pieces, creatures, what grows and
// what makes things), their words in English, and the world's objects (network, database, scene, zones, the
// player). Made in code, as small as it can be; pictures are plain shapes.
using System;
using System.Collections.Generic;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

namespace Game;

internal sealed class World
{
    private readonly GameObject _holder = new("prefabs");
    private readonly List<GameObject> _prefabs = new();
    private readonly List<GameObject> _items = new();
    private readonly List<Recipe> _recipes = new();
    private readonly List<SpawnSystem.SpawnData> _spawns = new();
    private readonly List<ZoneSystem.ZoneVegetation> _vegetation = new();

    public Player Player { get; private set; }

    /// <summary>The game's own words, there before any mod adds its own.</summary>
    public static void Words()
    {
        foreach (var (token, word) in new[]
        {
            ("KEY_Use", "E"), ("item_weight", "Weight"), ("msg_missingrequirement", "Missing requirement"),
            ("msg_invalidplacement", "Invalid placement"), ("piece_chestprivate", "Personal chest"),
            ("piece_chestprivate_description", "A chest only you can open."), ("piece_workbench", "Workbench"),
            ("piece_cartographytable", "Cartography table"), ("piece_cookingstation", "Cooking station"),
            ("piece_smelter", "Smelter"), ("piece_fermenter", "Fermenter"), ("piece_woodpole", "Wood pole"), ("piece_woodbeam", "Wood beam"),
        })
            Localization.GameWords[token] = word;
    }

    public static World Load()
    {
        var world = new World();
        world._holder.SetActive(false);
        world.Build();
        return world;
    }

    private void Build()
    {
        var wood = Item("Wood", "Wood", ItemType.Material, 50);
        var stone = Item("Stone", "Stone", ItemType.Material, 50);
        var flint = Item("Flint", "Flint", ItemType.Material, 50);
        var resin = Item("Resin", "Resin", ItemType.Material, 50);
        var leather = Item("LeatherScraps", "Leather scraps", ItemType.Material, 50);
        var hide = Item("DeerHide", "Deer hide", ItemType.Material, 50);
        var feathers = Item("Feathers", "Feathers", ItemType.Material, 50);
        var raspberry = Item("Raspberry", "Raspberries", ItemType.Consumable, 50, food: 7);
        var mushroom = Item("Mushroom", "Mushroom", ItemType.Consumable, 50, food: 15);
        Item("Honey", "Honey", ItemType.Consumable, 50, food: 8);
        var boarMeat = Item("RawMeat", "Boar meat", ItemType.Material, 20);
        var deerMeat = Item("DeerMeat", "Deer meat", ItemType.Material, 20);
        var neckTail = Item("NeckTail", "Neck tail", ItemType.Material, 20);
        var cooked = Item("CookedMeat", "Cooked boar meat", ItemType.Consumable, 20, food: 30);
        var cookedDeer = Item("CookedDeerMeat", "Cooked deer meat", ItemType.Consumable, 20, food: 35);
        var grilled = Item("NeckTailGrilled", "Grilled neck tail", ItemType.Consumable, 20, food: 25);
        Item("Coins", "Coins", ItemType.Material, 999, value: 1);
        Item("Amber", "Amber", ItemType.Material, 20, value: 5);
        Item("Iron", "Iron", ItemType.Material, 30);
        Item("Bronze", "Bronze", ItemType.Material, 30);
        var coal = Item("Coal", "Coal", ItemType.Material, 50);
        var ore = Item("CopperOre", "Copper ore", ItemType.Material, 30);
        var copper = Item("Copper", "Copper", ItemType.Material, 30);
        var glowcap = Item("Glowcap", "Glowcap", ItemType.Material, 50);
        var meadBase = Item("MeadBaseHealthMinor", "Mead base: Minor healing", ItemType.Material, 10);
        var mead = Item("MeadHealthMinor", "Minor healing mead", ItemType.Consumable, 10);
        // The mead's consume effect is a blank status effect, unlike the game's minor healing
        // mead, whose effect heals over time.
        mead.GetComponent<ItemDrop>().m_itemData.m_shared.m_consumeStatusEffect = ScriptableObject.CreateInstance<StatusEffect>();
        Item("AxeStone", "Stone axe", ItemType.Tool, 1);
        Part(Item("ArrowWood", "Wood arrow", ItemType.Ammo, 100), "model", Box(new Vector3(0.05f, 0.05f, 1.5f), new Vector3(0f, 0f, 0.5f)), Material("arrow", new Color(0.5f, 0.4f, 0.3f)));
        Part(Item("KnifeCopper", "Copper knife", ItemType.OneHandedWeapon, 1), "attach/knife", Box(new Vector3(0.04f, 0.4f, 0.02f), new Vector3(0f, 0.1f, 0f)), Material("knife", new Color(0.7f, 0.45f, 0.3f)));

        var workbench = Prefab("piece_workbench");
        workbench.AddComponent<CraftingStation>().m_name = "$piece_workbench";
        Piece(workbench, "$piece_workbench", (wood, 10));
        var chest = Prefab("piece_chest_private");
        Piece(chest, "$piece_chestprivate", (wood, 10), (resin, 1)).m_description = "$piece_chestprivate_description";
        chest.GetComponent<Piece>().m_craftingStation = workbench.GetComponent<CraftingStation>();
        var box = chest.AddComponent<Container>();
        box.m_name = "$piece_chestprivate";
        box.m_privacy = Container.PrivacySetting.Private;
        Part(chest, "New", Box(new Vector3(1.2f, 0.8f, 0.7f), new Vector3(0f, 0.4f, 0f)), Material("chest_private", new Color(0.45f, 0.3f, 0.15f)));
        for (int i = 0; i < 2; i++) Child(chest, "_snappoint").tag = "snappoint";
        // The cartography table, log pole and beam are given a shape and material but no Piece
        // component or cost, unlike the game's, where each is a buildable piece.
        Part(Prefab("piece_cartographytable"), "new/high", Box(new Vector3(1.6f, 0.05f, 1f), Vector3.zero),
            Material("carto_table", new Color(0.8f, 0.7f, 0.5f), "_BumpMap", "_MetallicTex", "_EmissionMap"));
        Part(Prefab("wood_pole_log"), "New/log (1)", Box(new Vector3(1.1f, 1.3f, 1.85f), new Vector3(0f, 0f, 0.9f)), Material("log", new Color(0.4f, 0.28f, 0.16f)));
        Part(Prefab("wood_beam"), "new", Box(new Vector3(2f, 0.25f, 0.25f), new Vector3(1f, 0f, 0f)), Material("plank", new Color(0.55f, 0.4f, 0.25f)));
        var sfx = new GameObject("sfx_coins_placed");
        sfx.transform.SetParent(_holder.transform, false);
        _prefabs.Add(sfx);

        var hammer = Item("Hammer", "Hammer", ItemType.Tool, 1);
        var table = Child(hammer, "pieces").AddComponent<PieceTable>();
        // The hammer's build menu holds only the workbench and the private chest, where the game's
        // hammer offers many more pieces.
        table.m_pieces.AddRange(new[] { workbench, chest });
        hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;

        // The meadows' beasts, the black forest's first, and one another mod adds.
        var trophyBoar = Item("TrophyBoar", "Boar trophy", ItemType.Trophy, 20);
        var trophyDeer = Item("TrophyDeer", "Deer trophy", ItemType.Trophy, 20);
        var trophyNeck = Item("TrophyNeck", "Neck trophy", ItemType.Trophy, 20);
        var trophyGreydwarf = Item("TrophyGreydwarf", "Greydwarf trophy", ItemType.Trophy, 20);
        var trophyMole = Item("TrophySkittermole", "Skittermole trophy", ItemType.Trophy, 20);
        var eye = Item("GreydwarfEye", "Greydwarf eye", ItemType.Material, 50);
        Spawn(Creature("Boar", "Boar", 10f, (boarMeat, 1f), (leather, 1f), (trophyBoar, 0.15f)), Heightmap.Biome.Meadows);
        Spawn(Creature("Deer", "Deer", 10f, (deerMeat, 1f), (hide, 1f), (trophyDeer, 0.5f)), Heightmap.Biome.Meadows);
        Spawn(Creature("Neck", "Neck", 5f, (neckTail, 1f), (trophyNeck, 0.15f)), Heightmap.Biome.Meadows | Heightmap.Biome.Swamp);
        Spawn(Creature("Greyling", "Greyling", 20f, (resin, 1f)), Heightmap.Biome.Meadows);
        Spawn(Creature("Greydwarf", "Greydwarf", 40f, (stone, 0.5f), (eye, 0.5f), (trophyGreydwarf, 0.05f)), Heightmap.Biome.BlackForest);
        Spawn(Creature("Skittermole", "Skittermole", 15f, (feathers, 0.5f), (trophyMole, 0.25f)), Heightmap.Biome.Meadows);
        // Eikthyr has no drops and no spawn entry here, unlike the game, where it is summoned and
        // leaves its trophy and hard antlers.
        Creature("Eikthyr", "Eikthyr", 500f).GetComponent<Character>().m_boss = true;
        var zone = Prefab("_ZoneCtrl");
        // One list, named for the Meadows, holds every creature's spawn entry, including those for
        // the Black Forest and the Swamp, where the game keeps a separate spawn list for each
        // biome.
        var list = Child(zone, "Spawns_Meadows").AddComponent<SpawnSystemList>();
        list.name = "Spawns_Meadows";
        list.m_spawners.AddRange(_spawns);
        zone.AddComponent<SpawnSystem>().m_spawnLists.Add(list);

        // What grows and lies about, and what makes things.
        var pick = Prefab("Pickable_Mushroom");
        pick.AddComponent<Pickable>().m_itemPrefab = mushroom;
        var pickGlowcap = Prefab("Pickable_Glowcap");
        pickGlowcap.AddComponent<Pickable>().m_itemPrefab = glowcap;
        var log = Prefab("beech_log");
        log.AddComponent<TreeLog>().m_dropWhenDestroyed = Drops((wood, 10, 10));
        var tree = Prefab("Beech1");
        tree.AddComponent<TreeBase>().m_logPrefab = log;
        tree.GetComponent<TreeBase>().m_dropWhenDestroyed = Drops((resin, 1, 2));
        var rock = Prefab("Rock_3");
        rock.AddComponent<MineRock>().m_dropItems = Drops((stone, 4, 8), (flint, 1, 2));
        foreach (var grows in new[] { pick, pickGlowcap, tree, rock })
            _vegetation.Add(new ZoneSystem.ZoneVegetation { m_prefab = grows, m_biome = Heightmap.Biome.Meadows });
        var cooking = Prefab("piece_cookingstation");
        cooking.AddComponent<CookingStation>().m_conversion.AddRange(new[]
        {
            Cook(boarMeat, cooked), Cook(deerMeat, cookedDeer), Cook(neckTail, grilled),
        });
        var smelter = Prefab("smelter");
        smelter.AddComponent<Smelter>().m_fuelItem = coal.GetComponent<ItemDrop>();
        smelter.GetComponent<Smelter>().m_conversion.Add(new Smelter.ItemConversion { m_from = ore.GetComponent<ItemDrop>(), m_to = copper.GetComponent<ItemDrop>() });
        Prefab("fermenter").AddComponent<Fermenter>().m_conversion.Add(new Fermenter.ItemConversion
            { m_from = meadBase.GetComponent<ItemDrop>(), m_to = mead.GetComponent<ItemDrop>(), m_producedItems = 6 });
        var arrows = ScriptableObject.CreateInstance<Recipe>();
        arrows.name = "Recipe_ArrowWood";
        arrows.m_item = Find("ArrowWood").GetComponent<ItemDrop>();
        arrows.m_amount = 20;
        arrows.m_craftingStation = workbench.GetComponent<CraftingStation>();
        arrows.m_resources = new[] { Need(wood, 8), Need(feathers, 2) };
        _recipes.Add(arrows);
        Prefab("Player").AddComponent<Player>().m_name = "Human";
    }

    /// <summary>The world's objects, woken in the game's order; then the player at the origin.</summary>
    public void Start()
    {
        Service<ZNet>("_ZNet");
        _ = new ZRoutedRpc(true);
        Service<ObjectDB>("_ObjectDB", db => { db.m_items.AddRange(_items); db.m_recipes.AddRange(_recipes); });
        Service<ZNetScene>("_ZNetScene", scene => scene.m_prefabs.AddRange(_prefabs));
        Service<ZoneSystem>("_ZoneSystem", zones => zones.m_vegetation.AddRange(_vegetation));
        Service<EnvMan>("_EnvMan");
        Service<InventoryGui>("_GameMain");
        Player = UnityEngine.Object.Instantiate(Find("Player"), Vector3.zero, Quaternion.identity).GetComponent<Player>();
        Player.m_localPlayer = Player;
    }

    private static T Service<T>(string name, Action<T> fill = null) where T : MonoBehaviour
    {
        var go = new GameObject(name);
        go.SetActive(false);
        T service = go.AddComponent<T>();
        fill?.Invoke(service);
        go.SetActive(true);
        return service;
    }

    public GameObject Find(string name) => _prefabs.Find(p => p.name == name);

    private GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(_holder.transform, false);
        go.AddComponent<ZNetView>();
        _prefabs.Add(go);
        return go;
    }

    private static GameObject Child(GameObject parent, string path)
    {
        Transform at = parent.transform;
        foreach (string part in path.Split('/'))
        {
            Transform next = at.Find(part);
            if (next == null)
            {
                next = new GameObject(part).transform;
                next.SetParent(at, false);
            }
            at = next;
        }
        return at.gameObject;
    }

    private static GameObject Part(GameObject prefab, string path, Mesh mesh, Material material)
    {
        GameObject part = Child(prefab, path);
        (part.GetComponent<MeshFilter>() ?? part.AddComponent<MeshFilter>()).sharedMesh = mesh;
        (part.GetComponent<MeshRenderer>() ?? part.AddComponent<MeshRenderer>()).sharedMaterial = material;
        return prefab;
    }

    private GameObject Item(string name, string word, ItemType type, int stack, float food = 0f, int value = 0)
    {
        GameObject go = Prefab(name);
        string token = "item_" + name.ToLowerInvariant();
        Localization.GameWords[token] = word;
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_dropPrefab = go;
        var shared = drop.m_itemData.m_shared;
        shared.m_name = "$" + token;
        shared.m_description = "$" + token + "_description";
        Localization.GameWords[token + "_description"] = "A " + word.ToLowerInvariant() + ".";
        shared.m_itemType = type;
        shared.m_maxStackSize = stack;
        shared.m_food = food;
        shared.m_value = value;
        shared.m_icons = new[] { Shape(name) };
        Part(go, "model", Box(new Vector3(0.3f, 0.2f, 0.3f), Vector3.zero), Material(name, Tint(name)));
        _items.Add(go);
        return go;
    }

    private GameObject Creature(string name, string word, float health, params (GameObject item, float chance)[] drops)
    {
        GameObject go = Prefab(name);
        string token = "enemy_" + name.ToLowerInvariant();
        Localization.GameWords[token] = word;
        var character = go.AddComponent<Character>();
        character.m_name = "$" + token;
        character.m_health = health;
        character.m_faction = Character.Faction.ForestMonsters;
        go.AddComponent<BaseAI>();
        var drop = go.AddComponent<CharacterDrop>();
        foreach (var (item, chance) in drops) drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = item, m_chance = chance });
        return go;
    }

    private void Spawn(GameObject creature, Heightmap.Biome biome) =>
        _spawns.Add(new SpawnSystem.SpawnData { m_prefab = creature, m_biome = biome });

    private static Piece Piece(GameObject go, string name, params (GameObject item, int amount)[] cost)
    {
        var piece = go.AddComponent<Piece>();
        piece.m_name = name;
        piece.m_icon = Shape(go.name);
        piece.m_resources = Array.ConvertAll(cost, c => Need(c.item, c.amount));
        return piece;
    }

    private static Piece.Requirement Need(GameObject item, int amount) =>
        new() { m_resItem = item.GetComponent<ItemDrop>(), m_amount = amount };

    private static CookingStation.ItemConversion Cook(GameObject from, GameObject to) =>
        new() { m_from = from.GetComponent<ItemDrop>(), m_to = to.GetComponent<ItemDrop>() };

    private static DropTable Drops(params (GameObject item, int min, int max)[] drops)
    {
        var table = new DropTable();
        foreach (var (item, min, max) in drops)
            table.m_drops.Add(new DropTable.DropData { m_item = item, m_stackMin = min, m_stackMax = max, m_weight = 1f });
        return table;
    }

    /// <summary>A box of the given size around the given centre.</summary>
    private static Mesh Box(Vector3 size, Vector3 center)
    {
        var mesh = new Mesh { name = "box" };
        var corners = new Vector3[8];
        for (int i = 0; i < 8; i++)
            corners[i] = center + Vector3.Scale(size, new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f));
        mesh.vertices = corners;
        // The mesh has only corners and triangles, with no normals or texture coordinates, unlike
        // the game's models.
        mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        return mesh;
    }

    /// <summary>A material of the game's sort: a texture, a colour, the wobble and ripple, and the maps named.</summary>
    private static Material Material(string name, Color colour, params string[] maps)
    {
        var texture = new Texture2D(16, 16) { name = name + "_d" };
        var pixels = new Color[16 * 16];
        for (int i = 0; i < pixels.Length; i++) pixels[i] = colour * (0.85f + 0.3f * Mathf.PerlinNoise(i % 16 * 0.3f, i / 16 * 0.3f));
        texture.SetPixels(pixels);
        texture.Apply();
        var material = new Material(Shader.Find("Custom/Piece")) { name = name, mainTexture = texture, color = Color.white };
        foreach (string map in maps) material.SetTexture(map, new Texture2D(4, 4) { name = name + map });
        material.SetFloat("_Metallic", 0.2f);
        material.SetFloat("_ValueNoiseVertex", 1f);
        material.SetFloat("_RippleDistance", 0.5f);
        material.EnableKeyword("_VALUENOISEVERTEX_ON");
        return material;
    }

    private static Color Tint(string name)
    {
        int hash = name.GetStableHashCode();
        return Color.HSVToRGB((hash & 0xff) / 255f, 0.5f, 0.4f + ((hash >> 8) & 0x3f) / 160f);
    }

    /// <summary>The item's picture: a shaded blob of its colour, a little different for each name, on nothing.</summary>
    private static Sprite Shape(string name)
    {
        const int size = 64;
        int hash = name.GetStableHashCode();
        float wide = 0.25f + ((hash >> 4) & 0xf) / 100f, tall = 0.25f + ((hash >> 12) & 0xf) / 100f, turn = (hash >> 20 & 0xff) / 40f;
        Color colour = Tint(name);
        var pixels = new Color[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float u = (x + 0.5f) / size - 0.5f, v = (y + 0.5f) / size - 0.5f;
                float a = u * Mathf.Cos(turn) - v * Mathf.Sin(turn), b = u * Mathf.Sin(turn) + v * Mathf.Cos(turn);
                float d = a * a / (wide * wide) + b * b / (tall * tall);
                pixels[y * size + x] = d > 1f ? Color.clear : Color.Lerp(colour * 1.3f, colour * 0.5f, d) with { a = 1f };
            }
        var texture = new Texture2D(size, size) { name = name + "_icon" };
        texture.SetPixels(pixels);
        texture.Apply();
        return Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
    }
}
