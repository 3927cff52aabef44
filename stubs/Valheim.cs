// Valheim.cs - stand-in for the game's own classes, which no registry serves.
//
// The classes and members that the plug-in names, in the global namespace as the game
// has them, with plain behaviour: enough to build a piece from the game's prefabs, and
// to place, look at, use, hit and remove it. GameStart.Run is the game's start. Every
// method that the plug-in patches exists once and is kept from being inlined, so each
// caller runs the patched method.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Rendering;

public static class StringExtensionMethods
{
    // The same number in every run, unlike string.GetHashCode.
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            // This 17/31 sum is not the game's own GetStableHashCode, so its numbers agree only
            // with lookups made through this stub, such as ZNetScene.GetPrefab.
            int hash = 17;
            foreach (char c in text) hash = hash * 31 + c;
            return hash;
        }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other) { m_items = new List<GameObject>(other.m_items); }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name)
    {
        GameObject prefab;
        return m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out prefab) ? prefab : null;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        public class SharedData
        {
            public PieceTable m_buildPieces;
        }
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<List<Piece>> m_availablePieces = new List<List<Piece>>();

    // One list per category, in the order of Piece.PieceCategory.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAvailable()
    {
        m_availablePieces.Clear();
        // This takes no arguments and files every piece of the table under its category; the
        // game's UpdateAvailable also weighs what the player knows, so nothing here is ever held
        // back.
        foreach (Piece.PieceCategory category in Enum.GetValues(typeof(Piece.PieceCategory)))
        {
            List<Piece> list = new List<Piece>();
            foreach (GameObject go in m_pieces)
            {
                Piece piece = go.GetComponent<Piece>();
                if (piece != null && piece.m_category == category) list.Add(piece);
            }
            m_availablePieces.Add(list);
        }
    }
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Building, Furniture }

    public string m_name = "";
    public string m_description = "";
    public Requirement[] m_resources = new Requirement[0];
    public PieceCategory m_category;
    public bool m_groundOnly;
    public bool m_noInWater;
    public bool m_allowedInDungeons = true;
    public int m_comfort;
    private long m_creator;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid) { m_creator = uid; }

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }
}

public class HitData
{
    public enum DamageModifier { Normal, Immune }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 1000f;
    public bool m_noRoofWear;
    public bool m_noSupportWear;
    public HitData.DamageModifiers m_damages;
    public bool m_highlighted;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Highlight() { m_highlighted = true; }
}

public class Switch : MonoBehaviour
{
    public string m_name = "";
    public string m_hoverText = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() { return Localization.instance.Localize(m_hoverText); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact() { return true; }
}

public class ShieldGenerator : MonoBehaviour
{
    public string m_name = "$piece_shieldgenerator";
    public float m_minShieldRadius = 6f;
    public float m_maxShieldRadius = 16f;
    public int m_maxFuel = 10;
    public int m_defaultFuel = 10;
    public float m_fuelPerDamage = 1f;
    public bool m_offWhenNoFuel = true;
    private float m_fuel;

    private void Awake() { m_fuel = m_defaultFuel; }

    // The dome widens with the fuel left; with none left it goes out.
    private void Update()
    {
        float fuel = GetFuel();
        if (m_offWhenNoFuel && fuel <= 0f) return;
        float radius = m_minShieldRadius + (m_maxShieldRadius - m_minShieldRadius) * Math.Min(1f, fuel / m_maxFuel);
        ShieldDomeImageEffect.SetShieldData(this, transform.position, radius);
    }

    public void OnProjectileHit() { SetFuel(GetFuel() - m_fuelPerDamage); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetFuel() { return m_fuel; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetFuel(float fuel) { m_fuel = Math.Max(0f, fuel); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        return Localization.instance.Localize(m_name) + "\nFuel " + GetFuel() + "/" + m_maxFuel;
    }
}

// The camera's effect that draws every shield dome of the frame.
public class ShieldDomeImageEffect : MonoBehaviour
{
    // The domes handed in since the example last cleared it: one frame's worth.
    public static readonly Dictionary<ShieldGenerator, float> s_drawn = new Dictionary<ShieldGenerator, float>();

    public float m_refractStrength = 0.08f;
    public float m_curlStrength = 0.35f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetShieldData(ShieldGenerator shield, Vector3 position, float radius) { s_drawn[shield] = radius; }
}

public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type { None = 0, PlayerBase = 1, NoMonsters = 2 }

    private static readonly List<EffectArea> s_areas = new List<EffectArea>();

    public Type m_type;

    private void Awake() { s_areas.Add(this); }

    // What spawners ask: is the point within the sphere of a live area of that type.
    public static bool IsPointInsideArea(Vector3 point, Type type)
    {
        foreach (EffectArea area in s_areas)
        {
            if (area == null || !area.gameObject.activeInHierarchy || (area.m_type & type) == 0) continue;
            SphereCollider sphere = area.gameObject.GetComponent<SphereCollider>();
            if (sphere != null && Vector3.Distance(area.transform.position, point) <= sphere.radius) return true;
        }
        return false;
    }
}

public class Console : MonoBehaviour
{
    public static Console instance;
    public bool m_cheat;

    private void Awake() { instance = this; }

    public bool IsCheatsEnabled() { return m_cheat; }
}

public class Localization
{
    public static Localization instance;

    /// <summary>
    /// This is a fixed handful of English words, where the game's Localization loads its words per
    /// language.
    /// </summary>
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>
    {
        { "piece_shieldgenerator", "Shield generator" }, { "piece_addfuel", "Add fuel" },
        { "StatueDeer", "Deer statue" }, { "stone_wall_2x1", "Stone wall" }, { "stone_floor_2x2", "Stone floor" },
        { "wood_pole", "Wood pole" }, { "darkwood_pole", "Darkwood pole" }, { "piece_dvergr_metal_wall_2x2", "Dvergr metal wall" },
    };

    // Replaces each $token it knows; others stay as they are.
    public string Localize(string text)
    {
        return Regex.Replace(text, @"\$(\w+)", delegate(Match m)
        {
            string word;
            return m_words.TryGetValue(m.Groups[1].Value, out word) ? word : m.Value;
        });
    }
}

public class MessageHud
{
    public enum MessageType { Center }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public Piece m_hoveringPiece;

    private void Awake() { m_localPlayer = this; }

    // Gives the placed piece, or null when nothing was placed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Piece PlacePiece(Piece piece, Vector3 point)
    {
        Piece placed = Instantiate(piece.gameObject, point, Quaternion.identity).GetComponent<Piece>();
        placed.SetCreator(GetInstanceID());
        return placed;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemovePiece()
    {
        // The game finds the piece to remove with a ray from the camera and checks whether it may
        // go; this stub takes m_hoveringPiece as the caller set it and destroys it at once.
        if (m_hoveringPiece == null) return false;
        DestroyImmediate(m_hoveringPiece.gameObject);
        m_hoveringPiece = null;
        return true;
    }

    /// <summary>
    /// This prints to standard output and ignores the type, where the game shows the text on its
    /// HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg) { System.Console.WriteLine(msg); }
}

// The game's start: the assets that the plug-in looks up, the scene's objects, and the
// game's databases woken in the game's order.
public static class GameStart
{
    public static void Run()
    {
        Shader pieceShader = new Shader("Custom/Piece",
            ("_MainTex", ShaderPropertyType.Texture), ("_BumpMap", ShaderPropertyType.Texture),
            ("_MetallicGlossMap", ShaderPropertyType.Texture), ("_Color", ShaderPropertyType.Color),
            ("_EmissionColor", ShaderPropertyType.Color), ("_Glossiness", ShaderPropertyType.Range),
            ("_Metallic", ShaderPropertyType.Range), ("_TriplanarMap", ShaderPropertyType.Float),
            ("_TriplanarScale", ShaderPropertyType.Float));

        // Assets sit under an inactive root, so none of them wakes.
        GameObject assets = new GameObject("_Assets");
        assets.SetActive(false);
        List<GameObject> pieces = new List<GameObject>();
        GameObject generator = Prefab(assets, pieces, "piece_shieldgenerator", Piece.PieceCategory.Misc, new Vector3(1.5f, 2f, 1.5f), pieceShader);
        generator.AddComponent<ShieldGenerator>();
        Child(generator, "Switch").AddComponent<Switch>().m_hoverText = "$piece_addfuel";
        Model(generator, "ForceField", new Vector3(2f, 2f, 2f), new Material(new Shader("Custom/ForceField")) { name = "ForceField_mat" });
        Child(generator, "Sparks").AddComponent<ParticleSystemRenderer>().sharedMaterials =
            new[] { new Material(new Shader("Particles/Standard Unlit")) { name = "sparks_mat" } };
        Prefab(assets, pieces, "StatueDeer", Piece.PieceCategory.Furniture, new Vector3(0.8f, 1.4f, 0.4f), pieceShader);
        Prefab(assets, pieces, "stone_wall_2x1", Piece.PieceCategory.Building, new Vector3(2f, 1f, 0.5f), pieceShader);
        Prefab(assets, pieces, "stone_floor_2x2", Piece.PieceCategory.Building, new Vector3(2f, 0.5f, 2f), pieceShader);
        Prefab(assets, pieces, "wood_pole", Piece.PieceCategory.Building, new Vector3(0.2f, 2f, 0.2f), pieceShader);
        Prefab(assets, pieces, "darkwood_pole", Piece.PieceCategory.Building, new Vector3(0.25f, 2f, 0.25f), pieceShader);
        Prefab(assets, pieces, "piece_dvergr_metal_wall_2x2", Piece.PieceCategory.Building, new Vector3(2f, 2f, 0.1f), pieceShader);

        PieceTable hammerTable = Child(assets, "_HammerPieceTable").AddComponent<PieceTable>();
        hammerTable.m_pieces.AddRange(pieces);
        List<GameObject> items = new List<GameObject>();
        foreach (string name in new[] { "Wood", "Stone", "Hammer" })
        {
            GameObject item = Child(assets, name);
            item.AddComponent<ItemDrop>();
            items.Add(item);
        }
        items[2].GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = hammerTable;

        new GameObject("Main Camera").AddComponent<ShieldDomeImageEffect>();
        new GameObject("Console").AddComponent<Console>();
        Localization.instance = new Localization();
        new GameObject("Player").AddComponent<Player>();

        // Loaded objects get their data before they wake.
        GameObject menu = new GameObject("_MenuObjectDB");
        menu.SetActive(false);
        ObjectDB menuDb = menu.AddComponent<ObjectDB>();
        menuDb.m_items.AddRange(items);
        menu.SetActive(true);

        GameObject scene = new GameObject("_ZNetScene");
        scene.SetActive(false);
        ZNetScene zs = scene.AddComponent<ZNetScene>();
        zs.m_prefabs.AddRange(pieces);
        zs.m_prefabs.AddRange(items);
        scene.SetActive(true);

        new GameObject("_GameMain").AddComponent<ObjectDB>().CopyOtherDB(menuDb);
    }

    private static GameObject Child(GameObject parent, string name)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    // A piece with a box mesh and its inactive "worn" variant.
    private static GameObject Prefab(GameObject root, List<GameObject> pieces, string name, Piece.PieceCategory category, Vector3 size, Shader shader)
    {
        GameObject go = Child(root, name);
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = "$" + name;
        piece.m_category = category;
        go.AddComponent<WearNTear>();
        Material material = new Material(shader) { name = name + "_mat" };
        Model(go, "new", size, material);
        Model(go, "worn", size, material).SetActive(false);
        pieces.Add(go);
        return go;
    }

    private static GameObject Model(GameObject parent, string name, Vector3 size, Material material)
    {
        GameObject go = Child(parent, name);
        List<Vector3> corners = new List<Vector3>();
        for (int i = 0; i < 8; i++)
            corners.Add(new Vector3(((i & 1) - 0.5f) * size.x, (i >> 1 & 1) * size.y, ((i >> 2 & 1) - 0.5f) * size.z));
        Mesh mesh = new Mesh { name = name + "_box" };
        mesh.SetVertices(corners);
        mesh.RecalculateBounds();
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterials = new[] { material };
        return go;
    }
}
