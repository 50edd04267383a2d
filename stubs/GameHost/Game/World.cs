// Stand-in for the game's prefab registry (ZNetScene) with the vanilla prefabs the plug-in clones or
// looks up, and the host's start-up: what BepInEx and the game do before a session begins.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;

/// <summary>
/// Builds the game world the tests run in. On Awake the scene sets its static instance and creates
/// a fixed set of prefabs under an inactive holder, each looked up by name. Items carry an ItemDrop
/// with shared data, and pieces are also appended to the Hammer's piece table, which GetPieceTable
/// reaches through that item. GameLoader.Start points BepInEx's config path at the given folder,
/// loads the plug-in, creates the scene and only then raises Jotunn's vanilla-prefabs event, so
/// handlers that look prefabs up find them; the HUD, inventory screen, camera and console come
/// after.
/// </summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<string, GameObject> m_namedPrefabs = new Dictionary<string, GameObject>();

    private void Awake()
    {
        instance = this;
        VanillaPrefabs.Build(this);
    }

    public GameObject GetPrefab(string name) => name != null && m_namedPrefabs.TryGetValue(name, out var prefab) ? prefab : null;

    public void AddPrefab(GameObject prefab)
    {
        m_prefabs.Add(prefab);
        m_namedPrefabs[prefab.name] = prefab;
    }

    /// <summary>The build table of the tool item of that name.</summary>
    internal PieceTable GetPieceTable(string toolName) => GetPrefab(toolName)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
}

/// <summary>The game's own prefabs, kept under an inactive holder so that none of them runs.</summary>
internal static class VanillaPrefabs
{
    private static Transform s_holder;

    internal static void Build(ZNetScene scene)
    {
        var holder = new GameObject("_VanillaPrefabs");
        holder.SetActive(false);
        s_holder = holder.transform;

        var wolfSet = new StatusEffect { name = "SetEffect_WolfArmor" };
        scene.AddPrefab(Item("ArmorWolfChest", 20f, s =>
        {
            s.m_setName = "wolf";
            s.m_setSize = 3;
            s.m_setStatusEffect = wolfSet;
            s.m_equipStatusEffect = new StatusEffect { name = "EquipEffect_WolfChest" };
            s.m_damageModifiers.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.Resistant });
        }, "ArmorWolfChest_mat", "WolfFur_mat"));
        var trollSet = new StatusEffect { name = "SetEffect_TrollArmor" };
        foreach (var (name, armor) in new[] { ("HelmetTrollLeather", 6f), ("ArmorTrollLeatherChest", 6f), ("ArmorTrollLeatherLegs", 6f), ("CapeTrollHide", 1f) })
            scene.AddPrefab(Item(name, armor, s => { s.m_setName = "troll"; s.m_setSize = 4; s.m_setStatusEffect = trollSet; }, name + "_mat"));
        foreach (var (name, armor) in new[] { ("HelmetBronze", 8f), ("ArmorBronzeChest", 8f), ("ArmorBronzeLegs", 8f), ("HelmetIron", 14f), ("ArmorIronChest", 14f), ("ArmorIronLegs", 14f), ("CapeLox", 1f) })
            scene.AddPrefab(Item(name, armor, null, name + "_mat"));
        foreach (string name in new[] { "SwordCheat", "Wood", "FineWood", "DeerHide", "TrophyEikthyr", "TrophyBonemass" })
            scene.AddPrefab(Item(name, 0f, s => s.m_maxStackSize = name.StartsWith("Trophy") || name == "SwordCheat" ? 1 : 50));

        var hammerTable = Prefab("_HammerPieceTable").AddComponent<PieceTable>();
        scene.AddPrefab(Item("Hammer", 0f, s => s.m_buildPieces = hammerTable));

        foreach (string effect in new[] { "sfx_coins", "fx_boar_pet", "vfx_portal_connected" }) scene.AddPrefab(Prefab(effect));

        var player = Prefab("Player");
        player.AddComponent<ZNetView>();
        player.AddComponent<Player>();
        player.AddComponent<Collider>().size = new Vector3(1f, 2f, 1f);
        scene.AddPrefab(player);

        var boar = Prefab("Boar");
        boar.AddComponent<ZNetView>();
        boar.AddComponent<Character>();
        boar.AddComponent<BaseAI>();
        scene.AddPrefab(boar);

        var chest = Piece(scene, hammerTable, "piece_chest_wood");
        chest.AddComponent<Container>();

        var portal = Piece(scene, hammerTable, "portal_wood");
        var teleport = portal.AddComponent<TeleportWorld>();
        var glow = Child(portal, "TargetFound");
        glow.AddComponent<MeshRenderer>();
        glow.SetActive(false);
        teleport.m_target_found = glow;
        teleport.m_connected.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = scene.GetPrefab("vfx_portal_connected") } };
        Child(portal, "Light").AddComponent<Light>();

        Piece(scene, hammerTable, "wood_door").AddComponent<Door>();
        Piece(scene, hammerTable, "raft").AddComponent<Ship>();
        foreach (string name in new[] { "wood_floor", "piece_workbench", "fire_pit", "bed", "stone_wall_1x1" }) Piece(scene, hammerTable, name);
    }

    private static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(s_holder, false);
        return go;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    private static GameObject Item(string name, float armor, Action<ItemDrop.ItemData.SharedData> shape, params string[] materials)
    {
        var go = Prefab(name);
        go.AddComponent<ZNetView>();
        go.AddComponent<Collider>();
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_dropPrefab = go;
        drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
        drop.m_itemData.m_shared.m_armor = armor;
        shape?.Invoke(drop.m_itemData.m_shared);
        var mesh = Child(go, name + "_Mesh");
        Renderer renderer = materials.Length > 0 ? (Renderer)mesh.AddComponent<SkinnedMeshRenderer>() : mesh.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = Array.ConvertAll(materials.Length > 0 ? materials : new[] { name + "_mat" },
            m => new Material(Shader.Find("Standard")) { name = m });
        return go;
    }

    private static GameObject Piece(ZNetScene scene, PieceTable table, string name)
    {
        var go = Prefab(name);
        go.AddComponent<ZNetView>();
        go.AddComponent<Piece>().m_name = "$piece_" + name;
        go.AddComponent<Collider>();
        Child(go, name + "_Mesh").AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = name + "_mat" };
        table.m_pieces.Add(go);
        scene.AddPrefab(go);
        return go;
    }
}

/// <summary>Host: the start-up that BepInEx and the game perform before a session begins.</summary>
public static class GameLoader
{
    /// <summary>The in-game console.</summary>
    public static Terminal Console { get; private set; }

    /// <summary>
    /// Sets the BepInEx folder, loads the plug-in as BepInEx does, lets the game create its prefabs
    /// (raising Jotunn's event), its HUD, inventory screen, camera and console.
    /// </summary>
    public static BaseUnityPlugin Start(Type pluginType, string bepInExFolder)
    {
        Paths.ConfigPath = Path.Combine(Path.GetFullPath(bepInExFolder), "config");
        Directory.CreateDirectory(Paths.ConfigPath);
        var plugin = Chainloader.LoadPlugin(pluginType);
        new GameObject("_ZNetScene").AddComponent<ZNetScene>();
        PrefabManager.RaiseVanillaPrefabsAvailable();
        var main = new GameObject("_GameMain");
        main.AddComponent<MessageHud>();
        main.AddComponent<Hud>();
        main.AddComponent<InventoryGui>();
        new GameObject("Main Camera").AddComponent<Camera>();
        Console = main.AddComponent<Terminal>();
        return plugin;
    }
}
