/*
 * Starts the plug-in once for the whole test process, the way the game does, and gives tests
 * helpers to reach it. Any use of a World member first runs the static constructor. That
 * constructor writes a cfg into a fresh temp directory, makes that directory the working one,
 * sends console output to Log, adds the Plugin component and runs GameStart. Tests then change
 * settings through Reload, place pieces with Place, and read the hammer's piece lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvdeVo.Tests
{
    // The plug-in keeps its state per process, so the world starts once, as the game starts
    // it: a cfg file, the plug-in added as BepInEx adds it, then the game's start.
    internal static class World
    {
        internal static readonly StringWriter Log = new StringWriter();
        internal static readonly string Dir = Path.Combine(Path.GetTempPath(), "evdevo-tests-" + Guid.NewGuid().ToString("N"));
        internal static readonly Plugin Plugin;

        static World()
        {
            // Invariant culture keeps number formatting and parsing, such as Radius and
            // StatueScale, the same whatever the machine's locale.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            WriteCfg(Dir, "");
            Environment.CurrentDirectory = Dir;
            System.Console.SetOut(Log);
            Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            GameStart.Run();
        }

        internal static void WriteCfg(string dir, string extra)
        {
            string cfg = Path.Combine(dir, "BepInEx", "config", Plugin.PluginGuid + ".cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(cfg));
            // The Resources line holds a malformed amount and a repeated Wood entry. The extra
            // text goes after it, so plain keys land in the Ward section unless extra opens a new
            // section.
            File.WriteAllText(cfg, "[Ward]\nName = Test Ward\nRadius = 100\nStatueScale = 2\nResources = Stone:3, Gold:2, Wood:x, Wood:1\n" + extra);
        }

        // Writes the cfg with the extra lines and has the plug-in read it again.
        internal static void Reload(string extra)
        {
            WriteCfg(Dir, extra);
            Plugin.Config.Reload();
        }

        internal static GameObject Prefab(string name) { return ZNetScene.instance.GetPrefab(name); }

        internal static Piece Ward { get { return Prefab("EvdeVo").GetComponent<Piece>(); } }

        internal static PieceTable Hammer
        {
            get
            {
                // The items are searched by name on every read. The result is null when no item is
                // named Hammer.
                foreach (GameObject item in ObjectDB.instance.m_items)
                    if (item.name == "Hammer") return item.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
                return null;
            }
        }

        // Placed by an admin.
        internal static Piece Place(string name, float x)
        {
            // Cheat mode is on only for the PlacePiece call and is turned off right after it.
            Console.instance.m_cheat = true;
            Piece placed = Player.m_localPlayer.PlacePiece(Prefab(name).GetComponent<Piece>(), new Vector3(x, 0f, 0f));
            Console.instance.m_cheat = false;
            return placed;
        }

        internal static T Find<T>(Piece piece, string name) where T : Component
        {
            // The true argument includes inactive children. The first component whose game object
            // has the given name wins.
            foreach (T c in piece.GetComponentsInChildren<T>(true))
                if (c.gameObject.name == name) return c;
            return null;
        }

        internal static List<Piece> Available()
        {
            // The available lists are refreshed first, then every category is joined into one list
            // in order.
            Hammer.UpdateAvailable();
            List<Piece> all = new List<Piece>();
            foreach (List<Piece> category in Hammer.m_availablePieces) all.AddRange(category);
            return all;
        }
    }
}
