// A stand-in for the game's characters: creatures that die, what they drop, and the player with an
// inventory, messages and building.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
    public float m_damage;
    private Character m_attacker;

    public void SetAttacker(Character attacker) => m_attacker = attacker;

    public Character GetAttacker() => m_attacker;
}

public class BaseAI : MonoBehaviour { }

public class CharacterDrop : MonoBehaviour
{
    public List<Drop> m_drops = new();

    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
    }
}

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy }

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public float m_health = 10f;
    protected HitData m_lastHit;

    public virtual bool IsPlayer() => false;

    /// <summary>Takes the hit's damage; at no health left the character dies.</summary>
    public void Damage(HitData hit)
    {
        m_lastHit = hit;
        m_health -= hit.m_damage;
        if (m_health <= 0f) OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath() => Destroy(gameObject);
}

public class Humanoid : Character
{
    protected Inventory m_inventory;

    protected virtual void Awake() => m_inventory = new Inventory("Inventory", null, 8, 4);

    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public enum PlacementStatus { Valid, Invalid, BlockedbyPlayer, NoBuildZone, PrivateZone, MoreSpace, NoTeleportArea, ExtensionMissingStation, WrongBiome, NeedCarts, NotInDungeon }

    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new();

    /// <summary>The stand-in's own: the piece chosen on the hammer and the spot under the crosshair.</summary>
    public Piece m_buildPiece;
    public Vector3 m_aim;

    private GameObject m_placementGhost;
    private PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    private bool m_placementGhostValid;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public override bool IsPlayer() => true;

    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players) =>
        players.AddRange(s_players.Where(p => p != null && Vector3.Distance(p.transform.position, point) < range));

    /// <summary>
    /// The message goes to the console in this stub, and the type, amount and icon are used only as
    /// text or ignored, unlike the game, which shows it on the HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) =>
        System.Console.WriteLine("[" + type + "] " + Localization.instance.Localize(msg));

    /// <summary>The ghost of the chosen piece at the spot aimed at, judged valid.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_buildPiece == null)
        {
            if (m_placementGhost != null) Destroy(m_placementGhost);
            m_placementGhost = null;
            return;
        }
        if (m_placementGhost == null || m_placementGhost.name != m_buildPiece.gameObject.name)
        {
            if (m_placementGhost != null) Destroy(m_placementGhost);
            ZNetView.m_forceDisableInit = true;
            m_placementGhost = Instantiate(m_buildPiece.gameObject);
            ZNetView.m_forceDisableInit = false;
            m_placementGhost.name = m_buildPiece.gameObject.name;
        }
        m_placementGhost.transform.position = m_aim;
        Vector3 facing = transform.position - m_aim;
        m_placementGhost.transform.rotation = Quaternion.LookRotation(new Vector3(facing.x, 0f, facing.z));
        m_placementStatus = PlacementStatus.Valid;
        SetPlacementGhostValid(true);
    }

    private void SetPlacementGhostValid(bool valid) => m_placementGhostValid = valid;

    /// <summary>The piece built where its ghost stands, paid for from the inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        if (m_placementStatus != PlacementStatus.Valid || m_placementGhost == null)
        {
            Message(MessageHud.MessageType.Center, "$msg_invalidplacement");
            return false;
        }
        if (!piece.m_resources.All(r => r.m_resItem == null || Count(r.m_resItem.name) >= r.m_amount))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        foreach (Piece.Requirement r in piece.m_resources.Where(r => r.m_resItem != null)) Take(r.m_resItem.name, r.m_amount);
        Transform ghost = m_placementGhost.transform;
        Instantiate(piece.gameObject, ghost.position, ghost.rotation);
        return true;
    }

    private int Count(string prefab) => m_inventory.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

    private void Take(string prefab, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).ToList())
        {
            int n = Math.Min(amount, item.m_stack);
            m_inventory.RemoveItem(item, n);
            amount -= n;
            if (amount == 0) return;
        }
    }
}
