// Stand-in for the game's characters and what shows them: Character, Player (controls, placing,
// damage, teleporting, messages, guardian power), creature AI, ships, the message HUD, the power HUD
// and boss item stands.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Minimal game characters that move their transforms straight by speed and elapsed time, keep
/// health and guardian-power state in plain fields, and queue HUD messages for the host to read.
/// ItemStand hands a power to a player through a delayed Invoke, and Hud copies the local player's
/// power name each frame.
/// </summary>
public class HitData
{
    public enum DamageType { Blunt = 1, Slash = 2, Pierce = 4, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512 }
    public enum DamageModifier { Normal, Resistant, Weak, Immune }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    public float m_damage;
}

public class StatusEffect : UnityEngine.Object
{
    public float m_cooldown = 1200f;
}

public class Character : MonoBehaviour
{
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public float m_health = 100f;
    protected Vector3 m_moveDir;
    protected bool m_run;

    public bool IsDead() => m_health <= 0f;
    public float GetHealth() => m_health;

    /// <summary>Moves the character by its controls.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float dt)
    {
        if (IsDead()) return;
        transform.position += m_moveDir * (m_run ? m_runSpeed : m_speed) * dt;
    }

    private void FixedUpdate() => CustomFixedUpdate(Time.deltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead()) return;
        // Subtracts the raw damage with no armor, resistance or damage-type modifier step, unlike
        // the game, whose damage path weighs the hit's damage types against the target's
        // modifiers.
        m_health = Math.Max(0f, m_health - hit.m_damage);
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool unused = false) { }
}

public class Player : Character
{
    public static Player m_localPlayer;
    private static long s_nextPlayerID = 1;

    private string m_playerName = "";
    private long m_playerID;
    private Inventory m_inventory;
    private GameObject m_placementGhost;
    private bool m_teleporting;
    private bool m_inCutscene;
    private string m_guardianPower = "";
    private StatusEffect m_guardianSE;
    private float m_guardianPowerCooldown;
    private readonly List<StatusEffect> m_activeSE = new List<StatusEffect>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_playerID = s_nextPlayerID++;
        m_inventory = new Inventory("Inventory", 8, 4);
    }

    /// <summary>Host: spawns the local player of this session at the origin.</summary>
    public static Player SpawnLocal(string name)
    {
        var player = Spawn(name, Vector3.zero);
        m_localPlayer = player;
        return player;
    }

    /// <summary>Host: spawns a player object (the local one or another peer's).</summary>
    public static Player Spawn(string name, Vector3 position)
    {
        var player = Instantiate(ZNetScene.instance.GetPrefab("Player"), position, Quaternion.identity).GetComponent<Player>();
        player.m_playerName = name;
        return player;
    }

    public string GetPlayerName() => m_playerName;
    public long GetPlayerID() => m_playerID;
    public Inventory GetInventory() => m_inventory;
    public bool IsTeleporting() => m_teleporting;
    public bool InCutscene() => m_inCutscene;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool unused = false)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        // Only the direction and the run flag are kept; the attack, block, jump, crouch, dodge and
        // auto-run arguments are ignored here.
        m_moveDir = movedir;
        m_run = run;
    }

    /// <summary>Host: where the placement ghost stands; null removes the ghost.</summary>
    public void SetPlacementGhost(Vector3? position)
    {
        if (position == null)
        {
            if (m_placementGhost != null) Destroy(m_placementGhost);
            m_placementGhost = null;
            return;
        }
        if (m_placementGhost == null) m_placementGhost = new GameObject("PlacementGhost");
        m_placementGhost.transform.position = position.Value;
    }

    /// <summary>Places the piece where the placement ghost stands, else at the player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlacePiece(Piece piece)
    {
        Vector3 pos = m_placementGhost != null ? m_placementGhost.transform.position : transform.position;
        Quaternion rot = m_placementGhost != null ? m_placementGhost.transform.rotation : transform.rotation;
        // Places the piece with no resource, cost or placement-validity check and always reports
        // success, unlike the game, which can refuse a placement.
        Instantiate(piece.gameObject, pos, rot);
        return true;
    }

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_teleporting) return false;
        m_teleporting = true;
        // Moves at once and clears the teleporting flag in the same call, so IsTeleporting never
        // reads true between calls, whereas the game's distant teleport spans several frames.
        transform.position = pos;
        transform.rotation = rot;
        m_teleporting = false;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetGuardianPower(string name)
    {
        m_guardianPower = name ?? "";
        m_guardianSE = string.IsNullOrEmpty(m_guardianPower) ? null : new StatusEffect { name = m_guardianPower };
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartGuardianPower()
    {
        if (m_guardianSE == null || m_guardianPowerCooldown > 0f) return false;
        return ActivateGuardianPower();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ActivateGuardianPower()
    {
        if (m_guardianSE == null || m_guardianPowerCooldown > 0f) return false;
        m_activeSE.Add(m_guardianSE);
        m_guardianPowerCooldown = m_guardianSE.m_cooldown;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGuardianPower(float dt)
    {
        if (m_guardianPowerCooldown > 0f) m_guardianPowerCooldown = Math.Max(0f, m_guardianPowerCooldown - dt);
    }

    private void Update() => UpdateGuardianPower(Time.deltaTime);

    public string GetGuardianPowerName() => m_guardianPower;
    public float GetGuardianPowerCooldown() => m_guardianPowerCooldown;
    public bool HaveStatusEffect(string name) => m_activeSE.Exists(se => se.name == name);
}

public class BaseAI : MonoBehaviour
{
    public float m_speed = 2f;

    /// <summary>The creature walks forward; true when it acted this tick.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UpdateAI(float dt)
    {
        transform.position += transform.forward * m_speed * dt;
        return true;
    }

    private void FixedUpdate() => UpdateAI(Time.deltaTime);
}

public class Ship : MonoBehaviour
{
    public float m_speed = 3f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        transform.position += transform.forward * m_speed * fixedDeltaTime;
    }

    private void FixedUpdate() => CustomFixedUpdate(Time.deltaTime);
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    private readonly List<(MessageType type, string text)> m_shown = new List<(MessageType, string)>();

    private void Awake() { instance = this; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) => m_shown.Add((type, text));

    /// <summary>Host: the messages shown since the last call.</summary>
    public List<(MessageType type, string text)> TakeMessages()
    {
        var shown = new List<(MessageType, string)>(m_shown);
        m_shown.Clear();
        return shown;
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    private string m_shownGuardianPower = "";
    private Player m_shownFor;

    private void Awake() { instance = this; }

    private void Update()
    {
        if (Player.m_localPlayer != null) UpdateGuardianPower(Player.m_localPlayer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGuardianPower(Player player)
    {
        m_shownGuardianPower = player.GetGuardianPowerName();
        m_shownFor = player;
    }

    /// <summary>The power button: starts the local player's power.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnGuardianPowerClicked()
    {
        if (Player.m_localPlayer != null) Player.m_localPlayer.StartGuardianPower();
    }

    /// <summary>Host: the power the HUD shows for the local player; empty for none.</summary>
    public string GetShownGuardianPower() => m_shownFor != null && m_shownFor == Player.m_localPlayer ? m_shownGuardianPower : "";
}

public class ItemStand : MonoBehaviour
{
    public string m_attachedItem = "";
    public StatusEffect m_guardianPower;
    private Player m_activatingPlayer;

    /// <summary>A stand holding its boss trophy grants the power to the player who uses it, a moment later.</summary>
    public bool Interact(Player user, bool hold, bool alt)
    {
        if (hold || m_guardianPower == null || string.IsNullOrEmpty(m_attachedItem)) return false;
        m_activatingPlayer = user;
        Invoke("DelayedPowerActivation", 0.1f);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DelayedPowerActivation()
    {
        if (m_activatingPlayer != null) m_activatingPlayer.SetGuardianPower(m_guardianPower.name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsGuardianPowerActive(Player user) =>
        m_guardianPower != null && user != null && user.GetGuardianPowerName() == m_guardianPower.name;
}
