// The host's part: BepInEx adds the plug-in, the game starts, then a player's commands
// are read from standard input, one a line, and what the player sees is printed.
using System;
using System.Collections.Generic;
using System.Globalization;
using EvdeVo;
using UnityEngine;

internal static class Program
{
    /// <summary>
    /// Pieces from the place command, oldest first; the last one still alive is what hover,
    /// interact and hit act on.
    /// </summary>
    private static readonly List<Piece> s_placed = new List<Piece>();

    private static void Main()
    {
        // float.Parse and the string concatenation of floats such as fuel and radius follow the
        // current culture, so this makes "1.5" parse and print with a point on any machine.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        // AddComponent on this active object runs the plug-in's Awake at once, so it has finished
        // before GameStart.Run.
        Plugin plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        GameStart.Run();
        Player player = Player.m_localPlayer;

        string line;
        while ((line = System.Console.ReadLine()) != null)
        {
            // Splitting on spaces and dropping empty entries lets extra spaces between words pass,
            // so "place  NAME 1 2" still gives four words.
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            // Destroyed pieces compare equal to null, so any piece destroyed since the last
            // command is dropped before last is chosen.
            s_placed.RemoveAll(delegate(Piece p) { return p == null; });
            Piece last = s_placed.Count > 0 ? s_placed[s_placed.Count - 1] : null;
            // Passing true also finds a Switch on an inactive child; only the first one found is
            // used, and the parent's own components come before its children's.
            Switch[] switches = last != null ? last.GetComponentsInChildren<Switch>(true) : new Switch[0];
            Switch sw = switches.Length > 0 ? switches[0] : null;
            // Console in this switch is the game's class with its instance, which is why standard
            // output is always written through System.Console.
            System.Console.WriteLine("> " + line.Trim());
            switch (words[0])
            {
                case "devcommands":
                    Console.instance.m_cheat = !Console.instance.m_cheat;
                    System.Console.WriteLine("devcommands " + (Console.instance.m_cheat ? "on" : "off"));
                    break;
                case "pieces":
                    Pieces();
                    break;
                case "place":
                    GameObject prefab = words.Length > 1 ? ZNetScene.instance.GetPrefab(words[1]) : null;
                    if (prefab == null) { System.Console.WriteLine("no such piece"); break; }
                    // Both coordinates are needed: "place NAME 3" falls back to the origin, while
                    // "place NAME 2 -1" gives (2.0, 0.0, -1.0); y is always 0.
                    Vector3 at = words.Length > 3 ? new Vector3(float.Parse(words[2]), 0f, float.Parse(words[3])) : Vector3.zero;
                    Piece placed = player.PlacePiece(prefab.GetComponent<Piece>(), at);
                    if (placed != null) { s_placed.Add(placed); System.Console.WriteLine("placed " + placed.name + " at " + at); }
                    break;
                case "hover":
                    if (last == null) { System.Console.WriteLine("nothing placed"); break; }
                    player.m_hoveringPiece = last;
                    ShieldGenerator gen = last.gameObject.GetComponent<ShieldGenerator>();
                    // The switch and generator texts print only when the piece has those parts; a
                    // WearNTear is expected on the piece's own object.
                    if (sw != null) System.Console.WriteLine("switch: " + sw.GetHoverText());
                    if (gen != null) System.Console.WriteLine("generator: " + gen.GetHoverText());
                    WearNTear wnt = last.gameObject.GetComponent<WearNTear>();
                    wnt.Highlight();
                    System.Console.WriteLine("highlighted: " + wnt.m_highlighted);
                    break;
                case "interact":
                    System.Console.WriteLine(sw != null ? "interact: " + sw.Interact() : "nothing to use");
                    break;
                case "hit":
                    // Only a ShieldGenerator on the piece's own object counts, not one on a child
                    // as with the Switch above.
                    ShieldGenerator hit = last != null ? last.gameObject.GetComponent<ShieldGenerator>() : null;
                    if (hit == null) { System.Console.WriteLine("no shield to hit"); break; }
                    hit.OnProjectileHit();
                    System.Console.WriteLine("fuel: " + hit.GetFuel());
                    break;
                case "remove":
                    System.Console.WriteLine("removed: " + player.RemovePiece());
                    break;
                case "spawn":
                    Vector3 point = new Vector3(float.Parse(words[1]), 0f, float.Parse(words[2]));
                    bool blocked = EffectArea.IsPointInsideArea(point, EffectArea.Type.NoMonsters);
                    System.Console.WriteLine("spawn at " + point + ": " + (blocked ? "blocked" : "allowed"));
                    break;
                case "draw":
                    Draw();
                    break;
                case "reload":
                    // plugin.Config is the ConfigFile built in the BaseUnityPlugin constructor, so
                    // the entries the plug-in bound on it are updated from the file.
                    plugin.Config.Reload();
                    System.Console.WriteLine("config reloaded");
                    break;
                case "quit":
                    return;
                default:
                    System.Console.WriteLine("commands: devcommands, pieces, place NAME [x z], hover, interact, hit, remove, spawn x z, draw, reload, quit");
                    break;
            }
        }
    }

    private static void Pieces()
    {
        PieceTable table = null;
        // The last item named exactly "Hammer" wins; if there is none, table stays null.
        foreach (GameObject item in ObjectDB.instance.m_items)
            if (item.name == "Hammer") table = item.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        table.UpdateAvailable();
        foreach (List<Piece> category in table.m_availablePieces)
            foreach (Piece piece in category)
            {
                // Each requirement adds " name xN", so requirements A 10 and B 2 give " cost A x10
                // B x2"; with none, cost stays empty and the cost part is left off.
                string cost = "";
                foreach (Piece.Requirement req in piece.m_resources)
                    cost += " " + req.m_resItem.name + " x" + req.m_amount;
                System.Console.WriteLine(piece.name + ": " + Localization.instance.Localize(piece.m_name)
                    + " [" + piece.m_category + "]" + (cost.Length > 0 ? " cost" + cost : ""));
            }
    }

    // One frame: Update on each placed piece, then what is drawn.
    private static void Draw()
    {
        // Cleared first, so the dome list at the end holds only what was added during this Draw.
        ShieldDomeImageEffect.s_drawn.Clear();
        // Every piece's Update runs before anything is printed, so the listing shows the state
        // after the whole frame.
        foreach (Piece piece in s_placed) piece.gameObject.BroadcastMessage("Update");
        foreach (Piece piece in s_placed)
        {
            System.Console.WriteLine(piece.name + " at " + piece.transform.position);
            foreach (Renderer r in piece.GetComponentsInChildren<Renderer>())
            {
                if (!r.enabled) continue;
                string mats = "";
                foreach (Material m in r.sharedMaterials) mats += " " + m.name + "[" + m.shader.name + "]";
                Bounds b = r.bounds;
                // The box is in world space, from the mesh bounds through every parent transform,
                // printed as min..max with two decimals.
                System.Console.WriteLine("  " + r.gameObject.name + " " + b.min.ToString("F2") + ".." + b.max.ToString("F2") + mats);
            }
        }
        foreach (ShieldDomeImageEffect fx in UnityEngine.Object.FindObjectsOfType(typeof(ShieldDomeImageEffect)))
            System.Console.WriteLine("dome effect: refract " + fx.m_refractStrength + ", curl " + fx.m_curlStrength);
        // s_drawn is keyed by generator, so each generator appears at most once, with one radius.
        foreach (KeyValuePair<ShieldGenerator, float> dome in ShieldDomeImageEffect.s_drawn)
            System.Console.WriteLine("  dome of " + dome.Key.name + ", radius " + dome.Value + " m");
    }
}
