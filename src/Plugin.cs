/*
 * Adds a buildable ward piece to the game by copying an existing shield-generator piece, hiding
 * its body, mounting a statue model at its centre and registering the copy in the object database,
 * the hammer's piece table and the networked prefab scene. Awake binds the config entries and
 * applies the Harmony patches. The postfixes on ObjectDB and ZNetScene startup then call
 * OnObjectDB, which builds the piece once into the static s_piece under a hidden holder and
 * re-registers it on later calls. StatueModel chooses the model once per session, guarded by
 * s_tried. The remaining patches recognise ward instances through IsWard's name prefix and, when
 * AdminOnly is set, limit placing and removing them to admins, while also replacing their hover
 * text and blocking interaction and highlighting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EvdeVo
{
    /// <summary>
    /// Holds the config entries and the built ward prefab as statics, so the static Harmony patches
    /// can reach them without an instance.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID also names the Harmony instance created in Awake.
        /// </summary>
        public const string PluginGuid    = "fentetor.draravo.ward";
        public const string PluginName    = "EvdeVo";
        public const string PluginVersion = "0.2.5";
        internal const string PiecePrefab = "EvdeVo";
        /// <summary>
        /// Looked up by name first; OnObjectDB falls back to any piece carrying a ShieldGenerator
        /// when this name is absent.
        /// </summary>
        private const string BasePiece    = "piece_shieldgenerator";   // stock Ashlands generator
        /// <summary>
        /// The bundle and the OBJ file are both looked for in the folder of the executing assembly.
        /// </summary>
        private const string BundleFile   = "ward.bundle";             // local override for the statue model
        private const string BundlePrefab = "ward_statue";
        private const string ObjFile      = "ward_statue.obj";

        /// <summary>
        /// Set first in Awake; Warn and Note log nothing while it is null.
        /// </summary>
        internal static Plugin Instance;

        /// <summary>
        /// Radius is read in two places: once when the no-spawn sphere is sized at build time, and
        /// live in the hover text, so after a change the text shows the new value while the sphere
        /// keeps the one it was built with.
        /// </summary>
        internal static ConfigEntry<float> Radius;
        internal static ConfigEntry<string> Statue;
        internal static ConfigEntry<float> StatueScale;
        internal static ConfigEntry<string> StatueMaterials;
        internal static ConfigEntry<float> TextureScale;
        internal static ConfigEntry<string> StatueParts;
        internal static ConfigEntry<string> Resources;
        internal static ConfigEntry<bool> AdminOnly;
        internal static ConfigEntry<bool> NoSpawns;
        internal static ConfigEntry<Shield.Look> DomeLook;
        internal static ConfigEntry<string> Name;
        internal static ConfigEntry<string> Description;

        private static GameObject s_holder;   // DontDestroy parent: base prefab copy + optional bundle
        private static GameObject s_piece;    // the built piece, registered into ZNetScene/hammer
        private static GameObject s_statue;   // model to mount at the centre
        /// <summary>
        /// Set once StatueModel has run, so a failed search is not repeated and later calls get
        /// null.
        /// </summary>
        private static bool s_tried;

        private void Awake()
        {
            Instance = this;
            // Any exception during binding or patching is caught and logged, leaving the mod
            // inactive rather than failing the plugin load.
            try
            {
                // AcceptableValueRange keeps the radius within 5 to 60 metres; the same pattern
                // bounds StatueScale and TextureScale below.
                Radius   = Config.Bind("Ward", "Radius", 12f, new ConfigDescription(
                    "Radius of the dome in metres.", new AcceptableValueRange<float>(5f, 60f)));
                Name        = Config.Bind("Ward", "Name", "Thor's Blessing",
                    "Name shown in the hammer and on hover.");
                Description = Config.Bind("Ward", "Description",
                    "Thor's hammer stands guard. Nothing hostile passes the dome; build beneath it.",
                    "Description shown in the hammer.");
                Statue     = Config.Bind("Ward", "Statue", "StatueDeer",
                    "Vanilla prefab whose model stands at the centre when no ward.bundle is beside this DLL (StatueDeer, StatueHare, StatueCorgi, StatueEvil, StatueSeed, or any piece). With a ward.bundle present its 'ward_statue' prefab is used instead.");
                StatueScale = Config.Bind("Ward", "StatueScale", 1f, new ConfigDescription(
                    "Scale of the statue model.", new AcceptableValueRange<float>(0.2f, 5f)));
                StatueParts    = Config.Bind("Ward", "StatueParts", "",
                    "The statue, built from vanilla prefabs: prefab:W,H,D:y[:rotY] entries separated by ';' (sizes in metres, y = bottom of the part). Each part keeps its own vanilla look. Empty (default) = the ward_statue.obj Mjolnir beside the DLL.");
                TextureScale = Config.Bind("Ward", "TextureScale", 3f, new ConfigDescription(
                    "How many times the borrowed texture repeats per metre on the statue (higher = finer grain).",
                    new AcceptableValueRange<float>(0.25f, 10f)));
                // The default string comes from the Statue type; only the OBJ path reads this
                // entry.
                StatueMaterials = Config.Bind("Ward", "StatueMaterials", EvdeVo.Statue.DefaultMaterials,
                    "For ward_statue.obj, groups separated by ';': group:#rrggbb[,metallic,smoothness] for a plain colour, or group:prefab[:materialNameContains] to borrow a vanilla material.");
                // Parsed by Reqs when the piece is built; with the default, Stone and Wood each
                // get their number as both base and per-level amount.
                Resources = Config.Bind("Ward", "Resources", "Stone:10,Wood:5",
                    "Build cost, Item:amount pairs separated by commas (admins only build it, so keep it cheap).");
                AdminOnly = Config.Bind("Ward", "AdminOnly", true,
                    "Only players with devcommands active (server admins) can place or remove the ward.");
                DomeLook  = Config.Bind("Ward", "DomeLook", Shield.Look.Clear,
                    "How the dome is drawn on this PC (it is a camera effect, the protection never changes). Clear: the glowing shell without the heat-haze refraction, which smears the top edge of the screen and blurs whatever you see through it. Vanilla: the game's Ashlands look. Hidden: no dome drawn for Thor's Blessing (Ashlands shield generators keep theirs). Clear also applies to vanilla shield generators.");
                NoSpawns  = Config.Bind("Ward", "NoSpawns", true,
                    "Also stop creature spawns and raids from starting inside the dome.");

                // SafePatch receives a callback that routes its messages to this plugin's warning
                // log.
                SafePatch.Apply(new Harmony(PluginGuid), typeof(Patches),
                    delegate(string msg) { Logger.LogWarning(msg); });
                Logger.LogInfo("EvdeVo " + PluginVersion + " loaded.");
            }
            catch (Exception ex)
            {
                Logger.LogError("EvdeVo: startup failed, mod inactive: " + ex);
            }
        }

        internal static void Warn(string s) { if (Instance != null) Instance.Logger.LogWarning("EvdeVo: " + s); }
        internal static void Note(string s) { if (Instance != null) Instance.Logger.LogInfo("EvdeVo: " + s); }

        internal static bool IsAdmin()
        {
            // && binds tighter than ||, so with AdminOnly off everyone counts as admin; with it
            // on, the console must exist and report cheats enabled. It is evaluated on each call,
            // so toggling devcommands takes effect at once.
            return !AdminOnly.Value || Console.instance != null && Console.instance.IsCheatsEnabled();
        }

        private static GameObject Holder()
        {
            if (s_holder == null)
            {
                s_holder = new GameObject("EvdeVo_Prefabs");
                // Inactive, so anything instantiated beneath it stays inactive in the hierarchy
                // and its components do not wake; DontDestroyOnLoad keeps it across scene loads.
                s_holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(s_holder);
            }
            return s_holder;
        }

        /// <summary>
        /// Exact, case-sensitive match on the GameObject name in ObjectDB's item list; null when
        /// absent.
        /// </summary>
        private static GameObject FindItem(ObjectDB db, string name)
        {
            foreach (GameObject go in db.m_items)
                if (go != null && go.name == name) return go;
            return null;
        }

        /// <summary>
        /// Searches the networked prefab list first, then the piece table of every item that
        /// carries one, so pieces can be found even when ZNetScene does not exist yet.
        /// </summary>
        private static GameObject FindPrefab(ObjectDB db, ZNetScene zs, string name)
        {
            if (zs != null) { GameObject s = zs.GetPrefab(name); if (s != null) return s; }
            foreach (GameObject item in db.m_items)
            {
                ItemDrop it = item != null ? item.GetComponent<ItemDrop>() : null;
                PieceTable pt = it != null && it.m_itemData != null && it.m_itemData.m_shared != null
                    ? it.m_itemData.m_shared.m_buildPieces : null;
                if (pt == null) continue;
                foreach (GameObject p in pt.m_pieces)
                    if (p != null && p.name == name) return p;
            }
            return null;
        }

        /// <summary>
        /// The ZNetScene pass needs both T and a Piece component on the same object; the
        /// piece-table pass checks only for T.
        /// </summary>
        private static GameObject FindByComponent<T>(ObjectDB db, ZNetScene zs) where T : Component
        {
            if (zs != null)
                foreach (GameObject go in zs.m_prefabs)
                    if (go != null && go.GetComponent<T>() != null && go.GetComponent<Piece>() != null) return go;
            foreach (GameObject item in db.m_items)
            {
                ItemDrop it = item != null ? item.GetComponent<ItemDrop>() : null;
                PieceTable pt = it != null && it.m_itemData != null && it.m_itemData.m_shared != null
                    ? it.m_itemData.m_shared.m_buildPieces : null;
                if (pt == null) continue;
                foreach (GameObject p in pt.m_pieces)
                    if (p != null && p.GetComponent<T>() != null) return p;
            }
            return null;
        }

        /// <summary>
        /// For 'Stone:10,Wood:5' the split gives 'Stone:10' and 'Wood:5', each becoming a
        /// requirement with amount and per-level amount 10 or 5 and recover on. An entry without
        /// exactly one colon, with an unknown item or a non-integer amount is logged and skipped,
        /// so the result may be empty; an empty string yields one empty entry and one warning.
        /// </summary>
        private static Piece.Requirement[] Reqs(ObjectDB db, string text)
        {
            List<Piece.Requirement> list = new List<Piece.Requirement>();
            foreach (string raw in (text ?? string.Empty).Split(','))
            {
                string[] pair = raw.Split(':');
                int amount;
                GameObject item = pair.Length == 2 ? FindItem(db, pair[0].Trim()) : null;
                // The short-circuit on item == null guards pair[1]: item is only non-null when the
                // entry split into exactly two parts.
                if (item == null || !int.TryParse(pair[1].Trim(), out amount))
                    { Warn("unknown material '" + raw + "'."); continue; }
                list.Add(new Piece.Requirement { m_resItem = item.GetComponent<ItemDrop>(), m_amount = amount, m_amountPerLevel = amount, m_recover = true });
            }
            return list.ToArray();
        }

        // The model at the centre, tried in order: the configured vanilla parts, ward.bundle,
        // ward_statue.obj beside the DLL, else a copy of the configured vanilla statue prefab.
        // On that copy, components other than the mesh are stripped, so it does nothing.
        private static GameObject StatueModel(ObjectDB db, ZNetScene zs)
        {
            // Runs the search once per session: after a complete failure every later call returns
            // null without retrying.
            if (s_statue != null || s_tried) return s_statue;
            s_tried = true;
            // Trimming first means a whitespace-only value counts as empty and the parts path is
            // skipped.
            if (!string.IsNullOrEmpty(StatueParts.Value.Trim()))
            {
                try
                {
                    GameObject parts = EvdeVo.Statue.Compose(StatueParts.Value, delegate(string n) { return FindPrefab(db, zs, n); });
                    // Parenting to the inactive holder keeps the composed model dormant; it only
                    // serves as the source for the copy made in OnObjectDB.
                    parts.transform.SetParent(Holder().transform, false);
                    s_statue = parts;
                    Note("statue model from vanilla parts.");
                    return s_statue;
                }
                catch (Exception e) { Warn("statue parts: " + e.Message + " - falling back."); }
            }
            try
            {
                string path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), BundleFile);
                if (File.Exists(path))
                {
                    // The loaded prefab is used straight from the bundle rather than being
                    // parented to the holder, and the bundle is not unloaded here.
                    AssetBundle ab = AssetBundle.LoadFromFile(path);
                    GameObject go = ab != null ? ab.LoadAsset<GameObject>(BundlePrefab) : null;
                    if (go != null) { s_statue = go; Note("statue model from ward.bundle."); return s_statue; }
                    Warn("ward.bundle has no '" + BundlePrefab + "' prefab; using " + Statue.Value + ".");
                }
            }
            catch (Exception e) { Warn("ward.bundle: " + e.Message); }
            try
            {
                string obj = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), ObjFile);
                if (File.Exists(obj))
                {
                    GameObject go = EvdeVo.Statue.Load(obj, StatueMaterials.Value, delegate(string n) { return FindPrefab(db, zs, n); });
                    go.transform.SetParent(Holder().transform, false);
                    s_statue = go;
                    Note("statue model from " + ObjFile + ".");
                    return s_statue;
                }
            }
            catch (Exception e) { Warn(ObjFile + ": " + e.Message + " - falling back to " + Statue.Value + "."); }

            // Last resort: a copy of the configured vanilla prefab. Returning null makes
            // OnObjectDB mount no statue.
            GameObject prefab = FindPrefab(db, zs, Statue.Value);
            if (prefab == null) { Warn("statue prefab '" + Statue.Value + "' not found; the ward keeps the generator model."); return null; }
            GameObject copy = UnityEngine.Object.Instantiate(prefab, Holder().transform, false);
            copy.name = "ward_statue_model";
            // Includes inactive children; the components come back as an array, so destroying them
            // one by one does not disturb the loop.
            foreach (Component c in copy.GetComponentsInChildren<Component>(true))
            {
                if (c is Transform || c is MeshFilter || c is Renderer || c is LODGroup) continue;
                UnityEngine.Object.DestroyImmediate(c);
            }
            s_statue = copy;
            return s_statue;
        }

        internal static void OnObjectDB(ObjectDB db)
        {
            // Returns early until the database has items and contains Wood, so the build waits for
            // a populated ObjectDB.
            if (db == null || db.m_items == null || db.m_items.Count == 0 || FindItem(db, "Wood") == null) return;
            ZNetScene zs = ZNetScene.instance;

            // The piece is built only once per session; later calls only re-register it with the
            // hammer and ZNetScene.
            if (s_piece == null)
            {
                // Any existing piece with a ShieldGenerator works as the base when the stock
                // generator is not found by name.
                GameObject baseObj = FindPrefab(db, zs, BasePiece) ?? FindByComponent<ShieldGenerator>(db, zs);
                if (baseObj == null)
                {
                    if (zs != null)
                        Warn("no prefab with a ShieldGenerator component found (" + zs.m_prefabs.Count + " prefabs scanned); is the game older than Ashlands?");
                    return;
                }
                Note("base piece: " + baseObj.name);

                // Instantiated under the inactive holder, so the copy's ShieldGenerator and other
                // components do not start here.
                s_piece = UnityEngine.Object.Instantiate(baseObj, Holder().transform, false);
                // IsWard matches on the "EvdeVo" prefix, so placed instances named like
                // "EvdeVo(Clone)" are recognised too. Renaming this breaks every ward check in
                // Patches.
                s_piece.name = PiecePrefab;
                Piece piece = s_piece.GetComponent<Piece>();
                piece.m_name = Name.Value;
                piece.m_description = Description.Value;
                piece.m_resources = Reqs(db, Resources.Value);
                piece.m_category = Piece.PieceCategory.Misc;
                piece.m_groundOnly = true;
                piece.m_noInWater = true;
                piece.m_allowedInDungeons = false;
                piece.m_comfort = 0;

                ShieldGenerator gen = s_piece.GetComponent<ShieldGenerator>();
                // Whatever Shield.Configure changes on this prefab copy is carried into every
                // instance placed from it.
                if (gen != null) Shield.Configure(gen);
                else Warn("piece_shieldgenerator has no ShieldGenerator component; the dome will not work.");

                // Spawn block: an effect area is what stops creature spawns and raids starting
                // inside the dome; the shield only repels, it does not halt spawning.
                if (NoSpawns.Value)
                {
                    // The 'ward_' prefix keeps this child out of the renderer-hiding loop below;
                    // Radius is read here once, so the sphere keeps the value it was built with.
                    GameObject area = new GameObject("ward_nospawn");
                    area.transform.SetParent(s_piece.transform, false);
                    area.layer = LayerMask.NameToLayer("character_trigger");
                    SphereCollider sc = area.AddComponent<SphereCollider>();
                    sc.isTrigger = true;
                    sc.radius = Radius.Value;
                    EffectArea fx = area.AddComponent<EffectArea>();
                    // The two flags are combined with a bitwise OR, so the one area applies both.
                    fx.m_type = EffectArea.Type.NoMonsters | EffectArea.Type.PlayerBase;
                }

                GameObject model = StatueModel(db, zs);
                int hidden = 0;
                // Disables every renderer in the copied generator, inactive ones included, except
                // particle renderers, objects named with 'ward_' and objects whose lowercased name
                // contains 'forcefield' or 'dome', so the shield visuals stay while the body
                // disappears. The statue is added after this loop, so none of its renderers are
                // touched.
                foreach (Renderer r in s_piece.GetComponentsInChildren<Renderer>(true))
                {
                    if (r is ParticleSystemRenderer) continue;
                    if (r.gameObject.name.StartsWith("ward_", StringComparison.Ordinal)) continue;
                    string n = r.gameObject.name.ToLowerInvariant();
                    if (n.Contains("forcefield") || n.Contains("dome")) continue;
                    r.enabled = false;
                    hidden++;
                }
                Note("generator body hidden (" + hidden + " renderers).");
                if (model != null)
                {
                    // Mounted as a child at the piece's origin, unrotated and scaled uniformly.
                    // SetActive(true) turns on the copy's own flag whatever the source had; it
                    // still stays dormant until a placed, active instance carries it.
                    GameObject copy = UnityEngine.Object.Instantiate(model, s_piece.transform, false);
                    copy.name = BundlePrefab;
                    copy.transform.localPosition = Vector3.zero;
                    copy.transform.localRotation = Quaternion.identity;
                    copy.transform.localScale = Vector3.one * StatueScale.Value;
                    copy.SetActive(true);
                }

                // Every Switch, inactive ones included, gets the configured name for its name and
                // hover text.
                foreach (Switch sw in s_piece.GetComponentsInChildren<Switch>(true)) { sw.m_name = Name.Value; sw.m_hoverText = Name.Value; }
                WearNTear wnt = s_piece.GetComponent<WearNTear>();
                if (wnt != null)
                {
                    // Very high health, no roof or support wear and immunity to every damage type
                    // listed keep the ward from decaying or breaking from those sources.
                    wnt.m_health = 100000f;
                    wnt.m_noRoofWear = true;
                    wnt.m_noSupportWear = true;
                    wnt.m_damages.m_blunt = wnt.m_damages.m_slash = wnt.m_damages.m_pierce = HitData.DamageModifier.Immune;
                    wnt.m_damages.m_chop = wnt.m_damages.m_pickaxe = HitData.DamageModifier.Immune;
                    wnt.m_damages.m_fire = wnt.m_damages.m_frost = wnt.m_damages.m_lightning = HitData.DamageModifier.Immune;
                    wnt.m_damages.m_poison = wnt.m_damages.m_spirit = HitData.DamageModifier.Immune;
                }
            }

            // Runs on every call, but the Contains check keeps the ward to one entry; with no
            // hammer or no piece table nothing is added.
            GameObject hammer = FindItem(db, "Hammer");
            PieceTable bp = hammer != null ? hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
            if (bp != null && !bp.m_pieces.Contains(s_piece)) bp.m_pieces.Add(s_piece);

            // Registration in ZNetScene also happens here when the scene already exists, covering
            // a database set up after the scene.
            if (zs != null) OnZNetScene(zs);
        }

        internal static void OnZNetScene(ZNetScene zs)
        {
            // Does nothing until the piece is built, which is why ZNetScene_Awake calls OnObjectDB
            // first.
            if (zs == null || s_piece == null) return;
            if (!zs.m_prefabs.Contains(s_piece)) zs.m_prefabs.Add(s_piece);
            // m_namedPrefabs is private, so Traverse reads it; the entry is keyed by the stable
            // hash of 'EvdeVo' and written by index, so repeated calls overwrite instead of adding
            // duplicates.
            Dictionary<int, GameObject> named = Traverse.Create(zs).Field("m_namedPrefabs").GetValue<Dictionary<int, GameObject>>();
            if (named != null) named[s_piece.name.GetStableHashCode()] = s_piece;
        }

        internal static bool IsWard(Component c)
        {
            // Ordinal prefix match: 'EvdeVo(Clone)' passes, as does any other object whose name
            // starts with 'EvdeVo'.
            return c != null && c.gameObject.name.StartsWith("EvdeVo", StringComparison.Ordinal);
        }

        /// <summary>
        /// Each patch that builds content wraps its work in try/catch, so a failure is logged
        /// instead of propagating into the game's own startup.
        /// </summary>
        [HarmonyPatch]
        internal static class Patches
        {
            private static bool s_reported;

            /// <summary>
            /// Low priority makes this postfix run after postfixes at normal priority, so items
            /// they add are already in the database.
            /// </summary>
            [HarmonyPatch(typeof(ObjectDB), "Awake")]
            [HarmonyPostfix, HarmonyPriority(Priority.Low)]
            private static void ObjectDB_Awake(ObjectDB __instance)
            {
                try { OnObjectDB(__instance); }
                catch (Exception e) { Warn("content: " + e); }
            }

            /// <summary>
            /// CopyOtherDB refills the database after first setup, so the piece is added again to
            /// the refreshed hammer.
            /// </summary>
            [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
            [HarmonyPostfix, HarmonyPriority(Priority.Low)]
            private static void ObjectDB_Copy(ObjectDB __instance)
            {
                try { OnObjectDB(__instance); }
                catch (Exception e) { Warn("content: " + e); }
            }

            [HarmonyPatch(typeof(ZNetScene), "Awake")]
            [HarmonyPostfix]
            private static void ZNetScene_Awake(ZNetScene __instance)
            {
                try
                {
                    // The database is handled first so s_piece exists before OnZNetScene tries to
                    // register it.
                    if (ObjectDB.instance != null) OnObjectDB(ObjectDB.instance);
                    OnZNetScene(__instance);
                }
                catch (Exception e) { Warn("content: " + e); }
            }

            // Shape report on the first ward placed in the world.
            [HarmonyPatch(typeof(Piece), "SetCreator")]
            [HarmonyPostfix]
            private static void Piece_SetCreator(Piece __instance)
            {
                // s_reported is set before logging, so the report runs once per session even if it
                // throws.
                if (s_reported || __instance == null || !IsWard(__instance)) return;
                s_reported = true;
                try
                {
                    // Logs each renderer's enabled state and its material and shader names, null
                    // slots included.
                    foreach (Renderer r in __instance.GetComponentsInChildren<Renderer>(true))
                    {
                        string mats = "";
                        foreach (Material m in r.sharedMaterials)
                            mats += (m != null ? m.name + "[" + (m.shader != null ? m.shader.name : "?") + "] " : "null ");
                        Note("placed: " + r.gameObject.name + " enabled=" + r.enabled + " mats=" + mats);
                    }
                }
                catch (Exception e) { Warn("placed report: " + e.Message); }
            }

            [HarmonyPatch(typeof(Switch), "GetHoverText")]
            [HarmonyPostfix]
            private static void Switch_Hover(Switch __instance, ref string __result)
            {
                if (__instance == null) return;
                // The ward is recognised by the name of the parent ShieldGenerator's GameObject;
                // other generators keep their text.
                ShieldGenerator g = __instance.GetComponentInParent<ShieldGenerator>();
                if (g == null || !IsWard(g)) return;
                // Replaces the whole hover text with the name and the live Radius value; with the
                // default radius it ends '12 m. Build beneath it.'
                __result = Localization.instance.Localize("<color=orange>" + Name.Value + "</color>\n" + Radius.Value + " m. Build beneath it.");
            }

            [HarmonyPatch(typeof(Switch), "Interact")]
            [HarmonyPrefix]
            private static bool Switch_Interact(Switch __instance, ref bool __result)
            {
                // Returning false skips the original Interact and reports false, so using the ward
                // does nothing, for admins too.
                ShieldGenerator g = __instance != null ? __instance.GetComponentInParent<ShieldGenerator>() : null;
                if (g == null || !IsWard(g)) return true;
                __result = false;
                return false;
            }

            [HarmonyPatch(typeof(WearNTear), "Highlight")]
            [HarmonyPrefix]
            private static bool WearNTear_Highlight(WearNTear __instance)
            {
                // Returning false for a ward skips the game's highlight; every other piece keeps
                // it.
                return __instance == null || !IsWard(__instance);
            }

            // Hide the ward from the hammer's list for non-admins; PlacePiece below refuses
            // placement anyway. m_availablePieces is either a HashSet or a list per category.
            private static readonly FieldInfo s_availField =
                AccessTools.Field(typeof(PieceTable), "m_availablePieces");
            /// <summary>
            /// Either field may be absent in a given game build; AccessTools then yields null and
            /// that path is skipped.
            /// </summary>
            private static readonly FieldInfo s_availByCatField =
                AccessTools.Field(typeof(PieceTable), "m_availablePiecesByCategory");
            /// <summary>
            /// Keeps the shape warning or the error message to one log line per session.
            /// </summary>
            private static bool s_availWarned;

            [HarmonyPatch(typeof(PieceTable), "UpdateAvailable")]
            [HarmonyPostfix]
            private static void PieceTable_UpdateAvailable(PieceTable __instance)
            {
                // Admins see the full list; the check runs on every update, so the list follows
                // the current cheat state.
                if (s_piece == null || IsAdmin()) return;
                try
                {
                    Piece ward = s_piece.GetComponent<Piece>();
                    int removed = 0;
                    // Old game: a HashSet. New game: a list per category.
                    object avail = s_availField != null ? s_availField.GetValue(__instance) : null;
                    // A HashSet has the ward removed directly; otherwise the per-category lists
                    // come from m_availablePieces itself or from m_availablePiecesByCategory.
                    HashSet<Piece> set = avail as HashSet<Piece>;
                    if (set != null && set.Remove(ward)) removed++;
                    List<List<Piece>> byCat = avail as List<List<Piece>>;
                    if (byCat == null && s_availByCatField != null) byCat = s_availByCatField.GetValue(__instance) as List<List<Piece>>;
                    if (byCat != null)
                        foreach (List<Piece> list in byCat)
                            removed += list.RemoveAll(delegate(Piece p) { return p == ward; });
                    if (set == null && byCat == null && !s_availWarned)
                    {
                        s_availWarned = true;
                        Warn("PieceTable.m_availablePieces has a new shape; the ward stays visible in the hammer (placement is still admin-only).");
                    }
                }
                catch (Exception e)
                {
                    if (!s_availWarned) { s_availWarned = true; Warn("hammer hide: " + e.Message); }
                }
            }

            [HarmonyPatch(typeof(Player), "PlacePiece")]
            [HarmonyPrefix]
            private static bool Player_PlacePiece(Player __instance, Piece piece)
            {
                // Null pieces, admins and non-ward pieces go through; otherwise a centre message
                // is shown and the original placement is skipped.
                if (piece == null || IsAdmin() || !IsWard(piece)) return true;
                if (__instance != null) __instance.Message(MessageHud.MessageType.Center, "Only a Draravo admin can raise Thor's Blessing.");
                return false;
            }

            [HarmonyPatch(typeof(Player), "RemovePiece")]
            [HarmonyPrefix]
            private static bool Player_RemovePiece(Player __instance, ref bool __result)
            {
                // Admins and a null player go through to the normal removal.
                if (IsAdmin() || __instance == null) return true;
                // The hovered piece sits in a private field, so Traverse reads it.
                Piece hover = Traverse.Create(__instance).Field("m_hoveringPiece").GetValue<Piece>();
                if (hover != null && IsWard(hover))
                {
                    __instance.Message(MessageHud.MessageType.Center, "Only a Draravo admin can lift Thor's Blessing.");
                    // Setting __result to false and skipping the original reports that nothing was
                    // removed.
                    __result = false;
                    return false;
                }
                return true;
            }
        }
    }
}
