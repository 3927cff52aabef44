/*
 * Checks the rules the plug-in's jobs rest on: how the configured cost becomes Piece.Requirement
 * entries, how AdminOnly and the fuel lock behave, and how Statue.Compose builds a model from part
 * specs. It also covers how Statue.Load builds a model from an OBJ file with a material per group,
 * and how SafePatch binds private fields. Prefabs are looked up through World.Prefab, and files
 * are written under World.Dir with unique names. Tests that change the config reload the defaults
 * in a finally block, since one plug-in serves every test of the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EvdeVo.Tests
{
    // The rules that the jobs rest on.
    public class RuleTests
    {
        private static readonly Func<string, GameObject> Find = World.Prefab;

        [Fact]
        public void Cost_KeepsGoodPairsAndWarnsOfUnknownOrMalformedOnes()
        {
            Piece.Requirement[] cost = World.Ward.m_resources;
            // Two pairs survive, Stone with amount 3 and Wood with 1 per level; Gold is not among
            // the game's items (Wood, Stone, Hammer) and x is no number, so both are warned of
            // with their raw text, leading space included.
            Assert.Equal(2, cost.Length);
            Assert.Equal("Stone", cost[0].m_resItem.name);
            Assert.Equal(3, cost[0].m_amount);
            Assert.Equal("Wood", cost[1].m_resItem.name);
            Assert.Equal(1, cost[1].m_amountPerLevel);
            Assert.Contains("unknown material ' Gold:2'", World.Log.ToString());
            Assert.Contains("unknown material ' Wood:x'", World.Log.ToString());
        }

        [Fact]
        public void AdminOnlyOff_LetsEveryoneBuild()
        {
            try
            {
                World.Reload("AdminOnly = false\n");
                Assert.Contains(World.Ward, World.Available());
                Assert.NotNull(Player.m_localPlayer.PlacePiece(World.Ward, new Vector3(7000f, 0f, 0f)));
            }
            finally { World.Reload(""); }
        }

        [Fact]
        public void Fuel_StaysFullOnTheWardWhileAVanillaGeneratorDrains()
        {
            ShieldGenerator ward = World.Place("EvdeVo", 8000f).gameObject.GetComponent<ShieldGenerator>();
            ShieldGenerator generator = World.Place("piece_shieldgenerator", 8100f).gameObject.GetComponent<ShieldGenerator>();
            // The stub's OnProjectileHit subtracts m_fuelPerDamage through GetFuel and SetFuel, so
            // the generator drops from 10 to 9 while the ward still reads 100.
            ward.OnProjectileHit();
            generator.OnProjectileHit();
            Assert.Equal(100f, ward.GetFuel());
            // Setting the fuel is skipped too, not only hidden by the full read.
            ward.SetFuel(0f);
            // Traverse reads m_fuel directly, past the patched GetFuel.
            Assert.Equal(100f, Traverse.Create(ward).Field("m_fuel").GetValue<float>());
            Assert.Equal(generator.m_maxFuel - generator.m_fuelPerDamage, generator.GetFuel());
        }

        [Fact]
        public void Compose_SizesEachPartStandsItOnYAndTurnsIt()
        {
            // Each part is prefab:W,H,D:y with an optional turn; the floor, whose box is 2 x 0.5 x
            // 2, comes out 1.9 x 0.22 x 1.9 with its bottom at y 0.3, and the wall 1 x 0.5 x 0.2
            // at y 1.
            GameObject model = Statue.Compose("stone_floor_2x2:1.9,0.22,1.9:0.3; stone_wall_2x1:1,0.5,0.2:1:90", Find);
            List<MeshRenderer> shown = new List<MeshRenderer>();
            // The worn copies come along disabled, so only the two other renderers count as shown,
            // in spec order.
            foreach (MeshRenderer r in model.GetComponentsInChildren<MeshRenderer>(true))
                if (r.gameObject.name == "worn") Assert.False(r.enabled);
                else shown.Add(r);
            Assert.Equal(2, shown.Count);
            Assert.Equal(new Vector3(1.9f, 0.22f, 1.9f).ToString("F3"), shown[0].bounds.size.ToString("F3"));
            Assert.Equal(0.3f, shown[0].bounds.min.y, 4);
            Assert.Equal(new Vector3(1f, 0.5f, 0.2f).ToString("F3"), shown[1].bounds.size.ToString("F3"));
            Assert.Equal(1f, shown[1].bounds.min.y, 4);
            Assert.Empty(model.GetComponentsInChildren<Piece>(true));
            Assert.NotNull(model.GetComponent<BoxCollider>());
            UnityEngine.Object.DestroyImmediate(model);
        }

        [Fact]
        public void Compose_SkipsBadSpecsAndThrowsWhenNothingIsBuilt()
        {
            // "wood_pole:1" lacks the size field and "nothing" is no prefab, so both are logged
            // and skipped, and only the third part builds.
            GameObject model = Statue.Compose("wood_pole:1; nothing:1,1,1:0; wood_pole:0.5:0", Find);
            Assert.Single(model.GetComponentsInChildren<MeshRenderer>(true), delegate(MeshRenderer r) { return r.enabled; });
            Assert.Contains("statue part 'wood_pole:1': expected prefab:W,H,D:y", World.Log.ToString());
            Assert.Contains("statue part: prefab 'nothing' not found.", World.Log.ToString());
            UnityEngine.Object.DestroyImmediate(model);
            // With its one part skipped, Compose has nothing to build and throws.
            Assert.Throws<Exception>(delegate { Statue.Compose("nothing:1,1,1:0", Find); });
        }

        private static string Obj(string text)
        {
            // A fresh GUID name per call keeps each test's file apart in the shared folder.
            string path = Path.Combine(World.Dir, Guid.NewGuid().ToString("N") + ".obj");
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void Load_MakesASubmeshPerGroupInFirstSeenOrderAndFansFaces()
        {
            // Five points; group b has a quad and later a pentagon, and group a has a triangle
            // written as v/vt.
            string obj = Obj("v 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nv 0 2 0\n"
                + "g b\nf 1 2 3 4\ng a\nf 1/1 2/2 3/3\ng b\nf 1 2 3 4 5\n");
            GameObject go = Statue.Load(obj, "a:#ff0000; b:#00ff00", Find);
            Mesh mesh = go.GetComponent<MeshFilter>().sharedMesh;
            // Submesh 0 is b, seen first. Each face corner gets its own vertex, 4 + 3 + 5 = 12,
            // and each face fans from its first corner: the quad's (0, 1, 2) and (0, 2, 3)
            // reversed become 0, 2, 1 and 0, 3, 2, and the pentagon at 4 to 8 gives 4, 6, 5, then
            // 4, 7, 6 and 4, 8, 7.
            Assert.Equal(2, mesh.subMeshCount);
            // Mirrored z: the winding turns and the normal of a face that fronts +z points to -z.
            Assert.Equal(new[] { 0, 2, 1, 0, 3, 2, 4, 6, 5, 4, 7, 6, 4, 8, 7 }, mesh.GetTriangles(0));
            Assert.Equal(new[] { 9, 11, 10 }, mesh.GetTriangles(1));
            Assert.Equal(-1f, mesh.normals[0].z);
            // The height of 2 comes from the fifth point at y 2.
            Assert.Equal(2f, mesh.bounds.size.y);
            Material[] mats = go.GetComponent<MeshRenderer>().sharedMaterials;
            // Materials follow submesh order, not spec order: b's green first and a's red second,
            // each as a texture whose first pixel holds the colour.
            Assert.Equal(new Color(0f, 1f, 0f, 1f), ((Texture2D)mats[0].GetTexture("_MainTex")).GetPixels()[0]);
            Assert.Equal(new Color(1f, 0f, 0f, 1f), ((Texture2D)mats[1].GetTexture("_MainTex")).GetPixels()[0]);
        }

        [Fact]
        public void Load_ResolvesMaterialsAndFallsBackToTheWall()
        {
            string obj = Obj("v 0 0 0\nv 1 0 0\nv 1 1 0\ng flat\nf 1 2 3\ng borrowed\nf 1 2 3\ng broken\nf 1 2 3\n");
            Material[] mats = Statue.Load(obj, "flat:#336699,0.5,0.7; borrowed:wood_pole:pole; broken:nothing", Find)
                .GetComponent<MeshRenderer>().sharedMaterials;
            // "#336699,0.5,0.7" sets colour, metallic 0.5 and glossiness 0.7; "wood_pole:pole"
            // borrows wood_pole's material as a triplanar copy scaled by TextureScale; an unknown
            // prefab falls back to stone_wall_2x1's material.
            Assert.Equal(0.5f, mats[0].GetFloat("_Metallic"));
            Assert.Equal(0.7f, mats[0].GetFloat("_Glossiness"));
            Assert.Equal("wood_pole_mat_ward_tri", mats[1].name);
            Assert.Equal(1f, mats[1].GetFloat("_TriplanarMap"));
            Assert.Equal(Plugin.TextureScale.Value, mats[1].GetFloat("_TriplanarScale"));
            Assert.Equal("stone_wall_2x1_mat_ward_tri", mats[2].name);
            // A file whose only group has no faces leaves nothing to build, so Load throws, here
            // with a null material spec.
            Assert.Throws<Exception>(delegate { Statue.Load(Obj("v 0 0 0\nv 1 0 0\ng empty\n"), null, Find); });
        }

        private class Fields
        {
#pragma warning disable CS0414 // read through SafePatch only
            private static readonly int s_secret = 7;
            private readonly int m_hidden = 3;
#pragma warning restore CS0414
        }

        [Fact]
        public void FieldRefs_BindPrivateFieldsOrWarnAndGiveNull()
        {
            List<string> warnings = new List<string>();
            // FieldRef and StaticFieldRef return readers of private fields, here giving 3 and 7,
            // or null with a warning when the name is missing; warnings[1] is the static miss,
            // logged second.
            Assert.Equal(3, SafePatch.FieldRef<Fields, int>("m_hidden", warnings.Add)(new Fields()));
            Assert.Equal(7, SafePatch.StaticFieldRef<int>(typeof(Fields), "s_secret", warnings.Add)());
            Assert.Empty(warnings);
            Assert.Null(SafePatch.FieldRef<Fields, int>("m_gone", warnings.Add));
            Assert.Null(SafePatch.StaticFieldRef<int>(typeof(Fields), "s_gone", warnings.Add));
            Assert.Equal(2, warnings.Count);
            Assert.Equal("Fields.s_gone not found (game update?).", warnings[1]);
        }
    }
}
