/*
 * Drives the loaded plug-in through the World helpers the way the game and a player would: placing
 * pieces along x, reloading its config, reading the shared log, and calling the game methods the
 * plug-in patches. All tests share one process, so a placed piece, a log line or an EffectArea
 * from one test stays for the others. Each test therefore places at its own x, and any change to
 * config or cheats is undone in a finally block. One test starts the example as a separate process
 * instead, for a setting read when the ward is built. The last test checks SafePatch against a
 * private Target class rather than the game.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EvdeVo.Tests
{
    // One test a job of the plug-in, driven as the game and a player drive it.
    public class JobTests
    {
        [Fact]
        public void Load_BindsTheCfgClampsRangesAndAttachesEveryPatch()
        {
            Assert.NotNull(World.Plugin);
            Assert.Equal("Test Ward", Plugin.Name.Value);
            Assert.Equal(60f, Plugin.Radius.Value);
            Assert.Equal(Shield.Look.Clear, Plugin.DomeLook.Value);
            Assert.Contains("[Info   :EvdeVo] EvdeVo 0.2.5 loaded.", World.Log.ToString());
            // SafePatch writes "... is OFF." for each patch whose target is missing, so its
            // absence means every patch of the plug-in found its method.
            Assert.DoesNotContain("is OFF", World.Log.ToString());
            // GetAllPatchedMethods lists methods patched by every Harmony instance in the process,
            // including the Target methods patched below under other ids, so only those owned by
            // Plugin.PluginGuid are counted.
            int ours = 0;
            foreach (MethodBase m in Harmony.GetAllPatchedMethods())
                if (Harmony.GetPatchInfo(m).Owners.Contains(Plugin.PluginGuid)) ours++;
            Assert.Equal(10, ours);
        }

        [Fact]
        public void WardPiece_IsClonedFromTheGeneratorAndRegisteredOnce()
        {
            Piece ward = World.Ward;
            Assert.NotNull(ward.gameObject.GetComponent<ShieldGenerator>());
            Assert.Equal("Test Ward", ward.m_name);
            Assert.Equal(Piece.PieceCategory.Misc, ward.m_category);
            Assert.True(ward.m_groundOnly && ward.m_noInWater && !ward.m_allowedInDungeons);
            // Single shows the ward went into the hammer's table and the scene's prefabs exactly
            // once, with no duplicate entry.
            Assert.Single(World.Hammer.m_pieces.FindAll(delegate(GameObject p) { return p == ward.gameObject; }));
            Assert.Single(ZNetScene.instance.m_prefabs.FindAll(delegate(GameObject p) { return p == ward.gameObject; }));
        }

        [Fact]
        public void Dome_TakesTheRadiusShowsItsTextAndIgnoresItsSwitch()
        {
            ShieldGenerator template = World.Ward.gameObject.GetComponent<ShieldGenerator>();
            // With min and max radius both 60, the stub's Update gives 60 + (60 - 60) * f = 60 m
            // whatever the fuel; no fuel per damage and not going out when empty keep the dome up.
            Assert.Equal(60f, template.m_minShieldRadius);
            Assert.Equal(60f, template.m_maxShieldRadius);
            Assert.Equal(100, template.m_maxFuel);
            Assert.Equal(0f, template.m_fuelPerDamage);
            Assert.False(template.m_offWhenNoFuel);

            Piece placed = World.Place("EvdeVo", 100f);
            string text = "<color=orange>Test Ward</color>\n60 m. Build beneath it.";
            Assert.Equal(text, placed.gameObject.GetComponent<ShieldGenerator>().GetHoverText());
            // The Switch child is fetched with inactive objects included; its hover text matching
            // the generator's, and Interact giving false where the stub's always gives true, show
            // the plug-in's patches on Switch.
            Switch sw = placed.GetComponentsInChildren<Switch>(true)[0];
            Assert.Equal(text, sw.GetHoverText());
            Assert.False(sw.Interact());
        }

        [Fact]
        public void NoSpawns_BlocksSpawnsInsideTheDomeOnly()
        {
            World.Place("EvdeVo", 1000f);
            // The ward's area is a sphere of the 60 m radius: (1050, 0, 10) lies about 51 m from
            // (1000, 0, 0) and (1070, 0, 0) lies 70 m off, so only the first is inside; since the
            // type test uses &, the same area answering PlayerBase means both bits are set.
            Assert.True(EffectArea.IsPointInsideArea(new Vector3(1050f, 0f, 10f), EffectArea.Type.NoMonsters));
            Assert.True(EffectArea.IsPointInsideArea(new Vector3(1050f, 0f, 10f), EffectArea.Type.PlayerBase));
            Assert.False(EffectArea.IsPointInsideArea(new Vector3(1070f, 0f, 0f), EffectArea.Type.NoMonsters));
        }

        [Fact]
        public void NoSpawnsOff_AddsNoArea()
        {
            // A fresh process, since the ward is built once a process: the example, as a user runs it.
            string dir = Path.Combine(World.Dir, "nospawns");
            // The config with NoSpawns off goes in its own folder, which the child process uses as
            // its working directory.
            World.WriteCfg(dir, "NoSpawns = false\n");
            ProcessStartInfo start = new ProcessStartInfo("dotnet", Path.Combine(System.AppContext.BaseDirectory, "example.dll"))
            {
                WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true,
            };
            using (Process example = Process.Start(start))
            {
                // One command per line, as a user types them; closing stdin marks the end of the
                // input.
                example.StandardInput.Write("devcommands\nplace EvdeVo 0 0\nspawn 1 1\nquit\n");
                example.StandardInput.Close();
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // output pipe.
                string output = example.StandardOutput.ReadToEnd();
                example.WaitForExit();
                Assert.Contains("placed EvdeVo(Clone)", output);
                // A spawn allowed at (1, 0, 1), right beside a ward placed at 0 0, shows that no
                // spawn-blocking area was added.
                Assert.Contains("spawn at (1.0, 0.0, 1.0): allowed", output);
            }
        }

        [Fact]
        public void Statue_StandsScaledOnTheHiddenGeneratorBody()
        {
            Piece placed = World.Place("EvdeVo", 2000f);
            MeshRenderer statue = World.Find<MeshRenderer>(placed, "ward_statue");
            // The statue carries six materials and stands 4 m tall from y = 0, to three decimals,
            // so it rests on the ground; the generator's own "new" body is hidden while its
            // ForceField and Sparks still render.
            Assert.Equal(6, statue.sharedMaterials.Length);
            Assert.Equal(4f, statue.bounds.size.y, 3);
            Assert.Equal(0f, statue.bounds.min.y, 3);
            Assert.False(World.Find<Renderer>(placed, "new").enabled);
            Assert.True(World.Find<Renderer>(placed, "ForceField").enabled);
            Assert.True(World.Find<Renderer>(placed, "Sparks").enabled);
        }

        [Fact]
        public void Unbreakable_ImmuneToEveryDamageAndNeverHighlighted()
        {
            WearNTear ward = World.Place("EvdeVo", 3000f).gameObject.GetComponent<WearNTear>();
            Assert.Equal(100000f, ward.m_health);
            Assert.True(ward.m_noRoofWear && ward.m_noSupportWear);
            // Reflection walks every field of DamageModifiers, so a damage type added to the
            // struct is covered too; GetValue reads from a boxed copy of m_damages.
            foreach (FieldInfo f in typeof(HitData.DamageModifiers).GetFields())
                Assert.Equal(HitData.DamageModifier.Immune, f.GetValue(ward.m_damages));
            // The stub's Highlight always sets m_highlighted, so false on the ward and true on a
            // plain wall show the patch skips it for the ward only.
            ward.Highlight();
            Assert.False(ward.m_highlighted);
            WearNTear wall = World.Place("stone_wall_2x1", 3000f).gameObject.GetComponent<WearNTear>();
            wall.Highlight();
            Assert.True(wall.m_highlighted);
        }

        [Fact]
        public void AdminOnly_RefusesPlayersWithoutDevcommands()
        {
            Player player = Player.m_localPlayer;
            Piece ward = World.Ward;
            // Console.m_cheat is what the stub's IsCheatsEnabled reads; while it is false the ward
            // is missing from the build list, and the stub's PlacePiece, which otherwise returns
            // the copy, gives null.
            Assert.DoesNotContain(ward, World.Available());
            Assert.Null(player.PlacePiece(ward, new Vector3(4000f, 0f, 0f)));
            Assert.Contains("Only a Draravo admin can raise Thor's Blessing.", World.Log.ToString());
            player.m_hoveringPiece = World.Place("EvdeVo", 4000f);
            // RemovePiece gives false and m_hoveringPiece stays set, so the placed ward was not
            // destroyed.
            Assert.False(player.RemovePiece());
            Assert.True(player.m_hoveringPiece != null);
            Assert.Contains("Only a Draravo admin can lift Thor's Blessing.", World.Log.ToString());

            // Cheats are shared state, so the finally block turns them off again for the tests
            // that follow.
            Console.instance.m_cheat = true;
            try
            {
                Assert.Contains(ward, World.Available());
                Assert.True(player.RemovePiece());
                Assert.NotNull(player.PlacePiece(ward, new Vector3(4000f, 0f, 0f)));
            }
            finally { Console.instance.m_cheat = false; }
        }

        [Fact]
        public void DomeLook_ClearsVanillaRestoresAndHiddenDropsTheWardsDome()
        {
            ShieldDomeImageEffect camera = (ShieldDomeImageEffect)Object.FindObjectsOfType(typeof(ShieldDomeImageEffect))[0];
            // The scene's camera woke under the default DomeLook, Clear, which zeroes both
            // strengths; an effect made with new keeps the field initialisers, 0.08 and 0.35, as
            // the Vanilla reference.
            ShieldDomeImageEffect vanilla = new ShieldDomeImageEffect();
            Assert.Equal(0f, camera.m_refractStrength);
            Assert.Equal(0f, camera.m_curlStrength);
            ShieldGenerator ward = World.Place("EvdeVo", 5000f).gameObject.GetComponent<ShieldGenerator>();
            ShieldGenerator generator = World.Place("piece_shieldgenerator", 5100f).gameObject.GetComponent<ShieldGenerator>();
            try
            {
                World.Reload("DomeLook = Vanilla\n");
                Assert.Equal(vanilla.m_refractStrength, camera.m_refractStrength);
                Assert.Equal(vanilla.m_curlStrength, camera.m_curlStrength);
                World.Reload("DomeLook = Hidden\n");
                // s_drawn gathers every dome handed to SetShieldData; clearing it first and then
                // calling Update through BroadcastMessage leaves only this pass's draws, where the
                // ward is missing and the generator present.
                ShieldDomeImageEffect.s_drawn.Clear();
                ward.gameObject.BroadcastMessage("Update");
                generator.gameObject.BroadcastMessage("Update");
                Assert.False(ShieldDomeImageEffect.s_drawn.ContainsKey(ward));
                Assert.True(ShieldDomeImageEffect.s_drawn.ContainsKey(generator));
            }
            finally { World.Reload(""); }
            // A camera made after the reload still gets zero refraction, so Clear also reaches
            // effects that wake later, through the Awake that is empty in the stub.
            GameObject later = new GameObject("later camera");
            Assert.Equal(0f, later.AddComponent<ShieldDomeImageEffect>().m_refractStrength);
            Object.DestroyImmediate(later);
        }

        [Fact]
        public void PlacedReport_LogsTheFirstWardOnly()
        {
            World.Place("EvdeVo", 6000f);
            World.Place("EvdeVo", 6100f);
            string log = World.Log.ToString();
            Assert.Contains("EvdeVo: placed: ward_statue enabled=True mats=ward_solid_5a5651_ward_tri[Custom/Piece]", log);
            // The log is shared by every test in the process, so equal first and last index means
            // one report across all wards placed so far, not only the two here.
            Assert.Equal(log.IndexOf("placed: ward_statue"), log.LastIndexOf("placed: ward_statue"));
        }

        [HarmonyPatch]
        private static class TestPatches
        {
            [HarmonyPatch(typeof(Target), nameof(Target.Value)), HarmonyPostfix]
            private static void Value(ref int __result) { __result = 2; }

            /// <summary>
            /// Gone names no method of Target, so SafePatch reports and counts it instead of
            /// attaching it.
            /// </summary>
            [HarmonyPatch(typeof(Target), "Gone"), HarmonyPrefix]
            private static bool Gone() { return true; }
        }

        // The class names the target; its methods complete it or take it as it is.
        [HarmonyPatch(typeof(Target), nameof(Target.Other))]
        private static class ClassTargetPatches
        {
            [HarmonyPostfix]
            private static void Other(ref int __result) { __result = 4; }

            /// <summary>
            /// The attribute here replaces only the method name; the type still comes from the
            /// class attribute.
            /// </summary>
            [HarmonyPatch(nameof(Target.Third)), HarmonyPostfix]
            private static void Third(ref int __result) { __result = 6; }
        }

        private class Target
        {
            /// <summary>
            /// NoInlining keeps each call going through the patched body, as in the stub.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            public static int Value() { return 1; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            public static int Other() { return 3; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            public static int Third() { return 5; }
        }

        [Fact]
        public void SafePatch_AttachesWhatIsThereAndCountsWhatIsNot()
        {
            List<string> warnings = new List<string>();
            // Apply returns the number of patches whose target was missing: 1 here for Gone, while
            // the Value postfix still attaches and turns 1 into 2.
            Assert.Equal(1, SafePatch.Apply(new Harmony("tests.safepatch"), typeof(TestPatches), warnings.Add));
            Assert.Equal(2, Target.Value());
            Assert.Equal("TestPatches: Target.Gone not found (game update?) - Gone is OFF.", Assert.Single(warnings));
            // Zero missing: both class-level targets resolve, and the postfixes turn 3 into 4 and
            // 5 into 6.
            Assert.Equal(0, SafePatch.Apply(new Harmony("tests.classtarget"), typeof(ClassTargetPatches), warnings.Add));
            Assert.Equal(4, Target.Other());
            Assert.Equal(6, Target.Third());
        }
    }
}
