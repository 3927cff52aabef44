using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Object = UnityEngine.Object;
using UnityEngine;

namespace EvdeVo
{
    /// <summary>Composes the statue out of vanilla build pieces, each sized in metres by
    /// box-fitting its rendered geometry and stood at its listed height. Renderers of the
    /// worn, broken, snow and destruction variants are switched off so only the intact mesh
    /// is measured and drawn. An external OBJ can be loaded instead.</summary>
    internal static class Statue
    {
        /// <summary>group:#rrggbb,metallic,gloss — one flat-colour material per OBJ group.</summary>
        internal const string DefaultMaterials =
            "plinth:#5a5651,0,0.15; ring:#c9a24a,0.9,0.6; handle:#6b4a2b,0,0.2; wrap:#3a2a1c,0,0.1; " +
            "head:#4a4e55,0.85,0.45; cap:#c9a24a,0.9,0.6";

        /// <summary>prefab:width,height,depthMetres:bottomY — one part each. A prefab may be
        /// listed as "alt1|alt2|..." and the first that exists wins.</summary>
        internal const string DefaultParts =
            // plinth
            "stone_floor_2x2:1.9,0.22,1.9:0; stone_floor_2x2:1.35,0.18,1.35:0.22; " +
            "piece_dvergr_metal_wall_2x2:1.0,0.07,1.0:0.40; stone_floor_2x2:0.8,0.08,0.8:0.47; " +
            // pole and rings
            "wood_pole:0.17,0.78,0.17:0.52; " +
            "darkwood_pole:0.21,0.06,0.21:0.70; darkwood_pole:0.21,0.06,0.21:0.84; " +
            "darkwood_pole:0.21,0.06,0.21:0.98; darkwood_pole:0.21,0.06,0.21:1.12; " +
            // head and metal plates
            "stone_wall_2x1:0.96,0.66,0.56:1.27; " +
            "piece_dvergr_metal_wall_2x2:0.4,0.05,0.36:1.93; " +
            "piece_dvergr_metal_wall_2x2:0.3,0.05,0.3:1.22";

        private static Material s_base;

        /// <summary>Builds the statue from "prefab:W,H,D:y[:yawDegrees]; ..." (or
        /// <see cref="DefaultParts"/> when null). Throws if no part could be built.</summary>
        internal static GameObject Compose(string parts, Func<string, GameObject> findPrefab)
        {
            var model = new GameObject("ward_statue_model");
            int n = 0;
            foreach (var raw in (parts ?? DefaultParts).Split(';')) {
                var spec = raw.Trim();
                if (spec.Length == 0) continue;
                var f = spec.Split(':');
                // Specs with fewer than three fields are skipped with a warning. A fourth field,
                // when present, is yaw in degrees.
                if (f.Length < 3) { Plugin.Warn($"statue part '{spec}': expected prefab:W,H,D:y"); continue; }

                GameObject src = null;
                // The alternatives are tried left to right, and the first prefab found is used.
                foreach (var name in f[0].Split('|')) { src = findPrefab(name.Trim()); if (src != null) break; }
                if (src == null) { Plugin.Warn($"statue part: prefab '{f[0]}' not found."); continue; }

                var size = f[1].Split(',');
                // A missing H or D falls back to W, so "0.5" alone gives a 0.5 m cube. A
                // non-numeric field makes float.Parse throw, which aborts the whole Compose rather
                // than skipping the part.
                float sizeW = F(size[0]), sizeH = size.Length > 1 ? F(size[1]) : sizeW;
                float sizeD = size.Length > 2 ? F(size[2]) : sizeW;
                float bottomY = F(f[2]);
                float yaw = f.Length > 3 ? F(f[3]) : 0f;

                var go = Object.Instantiate(src, model.transform, false);
                go.name = "part_" + src.name;
                go.SetActive(true);
                // keep only the plain geometry: every other component (piece logic, colliders,
                // other renderers) is removed
                foreach (var c in go.GetComponentsInChildren<Component>(true)) {
                    // A Transform cannot be destroyed, and MeshFilter, MeshRenderer and LODGroup
                    // are all the intact mesh needs to draw.
                    if (c == null || c is Transform || c is MeshFilter || c is MeshRenderer
                        || c is LODGroup) continue;
                    Object.DestroyImmediate(c);
                }
                // the worn, broken, snow and destruction variants are switched off, as is any
                // renderer wearing a snow shader
                foreach (var mr in go.GetComponentsInChildren<MeshRenderer>(true)) {
                    var meshName = mr.gameObject.name.ToLowerInvariant();
                    bool stripped = meshName.Contains("worn") || meshName.Contains("broken")
                                    || meshName.Contains("snow") || meshName.Contains("destruction");
                    foreach (var mat in mr.sharedMaterials) {
                        if (mat != null && mat.shader != null && mat.shader.name.ToLowerInvariant().Contains("snow"))
                            stripped = true;
                    }
                    // disabled rather than destroyed
                    if (stripped) mr.enabled = false;
                }
                // The yaw is set before measuring so the world-space bounds reflect the turned
                // part.
                go.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);

                // scale each axis so the enabled renderers' bounds match the target box
                Bounds measured = default; bool have = false;
                foreach (var mr in go.GetComponentsInChildren<MeshRenderer>(true)) {
                    // Renderers switched off above are skipped, so worn or snow variants never
                    // widen the measured box.
                    if (!mr.enabled) continue;
                    if (!have) { measured = mr.bounds; have = true; }
                    else measured.Encapsulate(mr.bounds);
                }
                // A zero-thin axis would divide by zero in the scale below, so such parts are
                // dropped like invisible ones.
                if (!have || measured.size.x < 0.0001f || measured.size.y < 0.0001f || measured.size.z < 0.0001f) {
                    Plugin.Warn($"statue part {src.name}: no visible mesh.");
                    Object.DestroyImmediate(go);
                    continue;
                }

                // Each axis is scaled by target over measured size. For example, a slab measuring
                // 2 x 1 x 2 with a target of 1.9, 0.22, 1.9 gets a factor of 0.95, 0.22, 0.95. The
                // bounds are world-space boxes taken after the yaw is applied, so a yaw of 90
                // swaps which prefab side W and D act on.
                var scale = new Vector3(sizeW / measured.size.x, sizeH / measured.size.y, sizeD / measured.size.z);
                // localScale works on the part's own sides: turned nearer to 90 than to 0, its x
                // side lies along world z, so the x and z factors trade places.
                var side = go.transform.localRotation * new Vector3(1f, 0f, 0f);
                if (Mathf.Abs(side.z) > Mathf.Abs(side.x)) scale = new Vector3(scale.z, scale.y, scale.x);
                go.transform.localScale = Vector3.Scale(go.transform.localScale, scale);

                // centre the part on x/z and raise it so its lowest rendered point sits on bottomY
                Bounds placed = default; have = false;
                foreach (var mr in go.GetComponentsInChildren<MeshRenderer>(true)) {
                    if (!mr.enabled) continue;
                    if (!have) { placed = mr.bounds; have = true; }
                    else placed.Encapsulate(mr.bounds);
                }
                // The bounds are measured again because scaling moves the pivot-relative offset.
                // The lowest rendered point, not the centre, lands on the listed y. For example,
                // if min.y is -0.1 and y is 0.52, the part is raised by 0.62.
                var place = new Vector3(-placed.center.x, bottomY - placed.min.y, -placed.center.z);
                go.transform.localPosition += place;
                Plugin.Note($"statue part {src.name} -> {sizeW}x{sizeH}x{sizeD} m at y={bottomY} " +
                            $"(prefab bounds {measured.size.ToString("F2")})");
                n++;
            }
            // The half-built root is destroyed before throwing so no empty object is left in the
            // scene.
            if (n == 0) { Object.DestroyImmediate(model); throw new Exception("no statue parts could be built"); }

            // one box collider around the plinth
            var block = model.AddComponent<BoxCollider>();
            // The box spans y 0 to 0.5 over a 1.9 m square. That matches the base slab footprint
            // and reaches just above the plate top at 0.47, so only the plinth blocks movement.
            block.center = new Vector3(0f, 0.25f, 0f);
            block.size = new Vector3(1.9f, 0.5f, 1.9f);
            // NameToLayer returns -1 if the layer does not exist.
            model.layer = LayerMask.NameToLayer("piece");

            Plugin.Note($"statue: {n} vanilla parts.");
            return model;
        }

        /// <summary>Mesh + material list + collider from an external OBJ. Throws on a file with
        /// no geometry.
        ///
        /// Vertices, groups and faces only: one submesh per group, UVs projected from the
        /// face's dominant axis, tangents recalculated. Polygons with more than three corners
        /// are fanned.</summary>
        internal static GameObject Load(string objPath, string materialMap, Func<string, GameObject> findPrefab)
        {
            var verts = new List<Vector3>();
            var groups = new Dictionary<string, List<int[]>>();
            var order = new List<string>();
            string group = "default";

            foreach (var raw in File.ReadAllLines(objPath)) {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                var p = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                switch (p[0]) {
                    case "v" when p.Length >= 4:
                        verts.Add(new Vector3(F(p[1]), F(p[2]), F(p[3])));
                        break;
                    case "g" when p.Length >= 2:
                        group = p[1];
                        break;
                    case "f" when p.Length >= 4: {
                        var idx = new int[p.Length - 1];
                        for (int i = 1; i < p.Length; i++) {
                            var tok = p[i];
                            int slash = tok.IndexOf('/');
                            int vertexId = int.Parse(slash < 0 ? tok : tok.Substring(0, slash),
                                                     CultureInfo.InvariantCulture);
                            // Only the vertex id before the first slash is read, so "3/7/2" uses
                            // vertex 3. A malformed id throws from int.Parse.
                            idx[i - 1] = vertexId - 1;           // OBJ ids are 1-based
                        }
                        // Faces before any "g" line go into "default". A group named twice keeps
                        // its first position in the order.
                        if (!groups.TryGetValue(group, out var list)) {
                            list = new List<int[]>();
                            groups[group] = list;
                            order.Add(group);
                        }
                        list.Add(idx);
                        break;
                    }
                }
            }
            // A file with vertices but no faces, or faces but no vertices, is rejected here.
            if (verts.Count == 0 || order.Count == 0)
                throw new Exception($"no geometry in {Path.GetFileName(objPath)}");

            // one vertex per face-corner, so every face is flat-shaded
            var pos = new List<Vector3>(); var nrm = new List<Vector3>(); var uv = new List<Vector2>();
            var subTris = new List<int[]>();
            foreach (var g in order) {
                var tris = new List<int>();
                foreach (var face in groups[g]) {
                    var a = verts[face[0]]; var b = verts[face[1]]; var c = verts[face[2]];
                    // face normal from the flipped positions; the mirror turns the winding, so the
                    // corners are taken in reverse to keep it pointing out
                    var n = Vector3.Cross(Flip(c - a), Flip(b - a)).normalized;
                    int baseIndex = pos.Count;
                    float ax = Mathf.Abs(n.x), ay = Mathf.Abs(n.y), az = Mathf.Abs(n.z);
                    // the two axes a flat face spans, for the texture projection
                    for (int i = 0; i < face.Length; i++) {
                        var q = Flip(verts[face[i]]);
                        pos.Add(q); nrm.Add(n);
                        // The projection uses the two axes perpendicular to the dominant normal.
                        // On ties y wins, then x.
                        if (ay >= ax && ay >= az) uv.Add(new Vector2(q.x, q.z));
                        else if (ax >= az) uv.Add(new Vector2(q.z, q.y));
                        else uv.Add(new Vector2(q.x, q.y));
                    }
                    // A face with k corners yields k-2 triangles, all sharing its first corner and
                    // wound in reverse for the mirror. A quad gives (0,2,1) and (0,3,2).
                    for (int i = 1; i + 1 < face.Length; i++) {         // fan
                        tris.Add(baseIndex); tris.Add(baseIndex + i + 1); tris.Add(baseIndex + i);
                    }
                }
                subTris.Add(tris.ToArray());
            }

            var mesh = new Mesh { name = "ward_statue" };
            // Above 65000 vertices UInt32 indices are used, since UInt16 can address at most
            // 65535.
            mesh.indexFormat = pos.Count > 65000
                ? UnityEngine.Rendering.IndexFormat.UInt32
                : UnityEngine.Rendering.IndexFormat.UInt16;
            mesh.SetVertices(pos);
            mesh.SetNormals(nrm);
            mesh.SetUVs(0, uv);
            // There is one submesh per group in first-seen order, matching the material array
            // index.
            mesh.subMeshCount = subTris.Count;
            for (int i = 0; i < subTris.Count; i++) mesh.SetTriangles(subTris[i], i);
            // Tangents are derived from the triangles, normals and UVs, so all must be set before
            // this call.
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();

            // material per group: either a prefab name, a "#rrggbb" flat colour, or the
            // fallback wall material
            var map = new Dictionary<string, string>();
            foreach (var raw in (materialMap ?? DefaultMaterials).Split(';')) {
                // Entries with no name before the colon are ignored. A later entry for the same
                // group overwrites an earlier one.
                int colon = raw.IndexOf(':');
                if (colon > 0) map[raw.Substring(0, colon).Trim()] = raw.Substring(colon + 1).Trim();
            }

            var mats = new Material[order.Count];
            // This dumps a separately resolved wall material. DumpShader logs only once per
            // process.
            DumpShader(Resolve("stone_wall_2x1", findPrefab));
            // the plain wall, resolved once and used for any group whose own spec resolves to nothing
            Material fallback = null;
            for (int i = 0; i < order.Count; i++) {
                map.TryGetValue(order[i], out var spec);
                // The wall fallback is resolved lazily and only once. A null material passes
                // through Triplanar unchanged.
                mats[i] = Triplanar(Resolve(spec, findPrefab) ?? fallback ?? (fallback = Resolve("stone_wall_2x1", findPrefab)));
                Plugin.Note($"statue material {order[i]} <- {spec ?? "(default)"} = " +
                            $"{(mats[i] != null ? $"{mats[i].name} [{(mats[i].shader != null ? mats[i].shader.name : "?")}]" : "NONE")}");
            }

            var go = new GameObject("ward_statue_model");
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterials = mats;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;

            // the shape itself is the only thing that blocks movement - not the box around it
            var col = go.AddComponent<MeshCollider>();
            col.sharedMesh = mesh;
            col.convex = false;
            go.layer = LayerMask.NameToLayer("piece");

            Plugin.Note($"statue: {pos.Count} vertices, {order.Count} groups ({string.Join(", ", order.ToArray())}).");
            return go;
        }

        /// <summary>"#rrggbb[,metallic[,gloss]]" -> a flat-colour material, cloned from a wall
        /// or pole material (or a fresh Custom/Piece / Standard one) with every texture slot
        /// replaced by a small solid map.</summary>
        private static Material Solid(string spec, Func<string, GameObject> findPrefab)
        {
            var f = spec.Split(',');
            // An unreadable colour becomes gray. TryParse writes 0 on failure, so an unreadable
            // metallic or gloss value ends up 0, not the default.
            if (!ColorUtility.TryParseHtmlString(f[0].Trim(), out var col)) col = Color.gray;
            float metal = 0f, gloss = 0.3f;
            if (f.Length > 1) float.TryParse(f[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out metal);
            if (f.Length > 2) float.TryParse(f[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out gloss);

            // The base material is cached for all later Solid calls, so the first one resolved
            // sets the shader for every flat colour.
            if (s_base == null) s_base = Resolve("stone_wall_2x1", findPrefab) ?? Resolve("wood_pole", findPrefab);
            var m = s_base != null ? new Material(s_base) : new Material(
                Shader.Find("Custom/Piece") ?? Shader.Find("Standard"));
            m.name = "ward_solid_" + f[0].Trim().TrimStart('#');

            var tex = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            var px = new Color[16];
            for (int i = 0; i < px.Length; i++) px[i] = col;
            tex.SetPixels(px); tex.Apply(); tex.name = m.name;

            // flat maps for every slot a vanilla shader might read, so nothing of the source
            // material's textures shows through
            var metalMap = Flat(new Color(Mathf.Clamp01(metal), 0f, 0f, Mathf.Clamp01(gloss)), "metal");
            var bump = Flat(new Color(0.5f, 0.5f, 1f, 1f), "normal");
            var black = Flat(Color.black, "black");

            foreach (var slot in new[] { "_MainTex", "_BumpMap", "_MetallicGlossMap", "_EmissiveTex",
                                         "_EmissionMap", "_OcclusionMap", "_DetailAlbedoMap",
                                         "_DetailNormalMap", "_MossTex", "_SnowTex", "_RustTex",
                                         "_Mask", "_MaskTex" }) {
                if (!m.HasProperty(slot)) continue;
                if (slot == "_MainTex") m.SetTexture(slot, tex);
                else if (slot == "_BumpMap" || slot == "_DetailNormalMap") m.SetTexture(slot, bump);
                else if (slot == "_MetallicGlossMap") m.SetTexture(slot, metalMap);
                else if (slot == "_OcclusionMap") m.SetTexture(slot, Flat(Color.white, "white"));
                else m.SetTexture(slot, black);
            }
            // White is used so the tint comes only from the solid _MainTex.
            if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", Mathf.Clamp01(metal));
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", Mathf.Clamp01(gloss));
            foreach (var c in new[] { "_EmissionColor", "_EmissiveColor" })
                if (m.HasProperty(c)) m.SetColor(c, Color.black);

            // moss, snow, rust, gloss map and emission switched off
            foreach (var prop in new[] { "_MossAlpha", "_SnowAlpha", "_RustAlpha",
                                         "_UseGlossmap", "_EmissionEnabled" })
                if (m.HasProperty(prop)) m.SetFloat(prop, 0f);
            return m;
        }

        // logs the properties and keywords of the first material's shader, once
        static void DumpShader(Material m)
        {
            // The flag is set before dumping, so a failing dump is not retried.
            if (s_dumped || m == null || m.shader == null) return;
            s_dumped = true;
            try {
                var shader = m.shader;
                var sb = new System.Text.StringBuilder();
                sb.Append("shader ").Append(shader.name).Append(" via ").Append(m.name).Append(':');
                int count = shader.GetPropertyCount();
                for (int i = 0; i < count; i++) {
                    var pname = shader.GetPropertyName(i);
                    var type = shader.GetPropertyType(i);
                    string val = "";
                    // Property reads that throw leave the value blank instead of ending the dump.
                    try {
                        if (type == UnityEngine.Rendering.ShaderPropertyType.Texture) {
                            var t = m.GetTexture(pname);
                            val = t != null ? $"{t.name} {t.width}x{t.height}" : "null";
                        } else if (type == UnityEngine.Rendering.ShaderPropertyType.Color)
                            val = m.GetColor(pname).ToString();
                        else if (type == UnityEngine.Rendering.ShaderPropertyType.Vector)
                            val = m.GetVector(pname).ToString();
                        else val = m.GetFloat(pname).ToString(CultureInfo.InvariantCulture);
                    } catch { }
                    sb.Append("\n  ").Append(pname).Append(" (").Append(type).Append(") = ").Append(val);
                }
                sb.Append("\n  keywords: ").Append(string.Join(" ", m.shaderKeywords));
                Plugin.Note(sb.ToString());
            } catch (Exception ex) { Plugin.Warn("shader dump: " + ex.Message); }
        }

        // --- triplanar clone of a prefab's own material, for the statue mesh ------------
        //
        // A material whose shader has _TriplanarMap is cloned once per source with the
        // triplanar projection switched on and scaled by the configured texture scale;
        // anything else is used as-is.
        static Material Triplanar(Material src)
        {
            if (src == null || !src.HasProperty("_TriplanarMap")) return src;
            // The cache is keyed by the source's instance id. A clone destroyed since caching
            // reads as null and is rebuilt.
            if (s_tri.TryGetValue(src.GetInstanceID(), out var m) && m != null) return m;
            m = new Material(src);
            m.name = src.name + "_ward_tri";
            m.SetFloat("_TriplanarMap", 1f);
            if (m.HasProperty("_TriplanarScale")) m.SetFloat("_TriplanarScale",
                Mathf.Max(0.1f, Plugin.TextureScale.Value));
            if (m.HasProperty("_TriplanarLocalPos")) m.SetFloat("_TriplanarLocalPos", 1f);
            if (m.HasProperty("_RippleDistance")) m.SetFloat("_RippleDistance", 0f);
            if (m.HasProperty("_Cull")) m.SetFloat("_Cull", 0f);
            s_tri[src.GetInstanceID()] = m;
            return m;
        }

        private static readonly Dictionary<int, Material> s_tri = new Dictionary<int, Material>();

        // a 4x4 solid map for a property the shader reads -
        // normal maps want (128,128,255), the masks want black or white
        static Texture2D Flat(Color c, string name)
        {
            // normal and metal maps are created linear
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false,
                                  name == "normal" || name == "metal");
            var px = new Color[16];
            for (int i = 0; i < px.Length; i++) px[i] = c;
            t.SetPixels(px); t.Apply();
            t.name = "ward_" + name;
            return t;
        }

        /// <summary>
        /// This mirrors z and is applied to every OBJ position and face edge.
        /// </summary>
        private static Vector3 Flip(Vector3 v)                      // mirror z
        {
            return new Vector3(v.x, v.y, -v.z);
        }

        private static float F(string s)
        {
            return float.Parse(s, CultureInfo.InvariantCulture);
        }

        /// <summary>"prefabName" or "prefabName:nameFilter" -> the prefab's first Custom/Piece
        /// material, else its first other usable material. "#rrggbb" alone is a flat colour;
        /// a "#rrggbb" suffix tints a copy of the chosen material. "a|b|..." tries each in
        /// turn.</summary>
        private static Material Resolve(string spec, Func<string, GameObject> findPrefab)
        {
            if (string.IsNullOrEmpty(spec)) return null;
            spec = spec.Trim();
            // "#rrggbb" alone is a flat colour part, not a re-tint of a prefab's own material
            if (spec.StartsWith("#", StringComparison.Ordinal)) return Solid(spec, findPrefab);
            // alternatives: the first that resolves wins
            if (spec.IndexOf('|') >= 0) {
                foreach (var alt in spec.Split('|')) {
                    var m = Resolve(alt.Trim(), findPrefab);
                    if (m != null) return m;
                }
                return null;
            }
            string tint = null;
            int hash = spec.IndexOf('#');
            // Everything after the first '#' is the tint. "wood_pole#ff0000" tints wood_pole red.
            if (hash >= 0) { tint = spec.Substring(hash + 1); spec = spec.Substring(0, hash); }

            var pieces = spec.Split(':');
            var src = findPrefab(pieces[0].Trim());
            if (src == null) { Plugin.Warn($"statue material: prefab '{pieces[0]}' not found."); return null; }

            Material piece = null, first = null;
            string want = pieces.Length > 1 ? pieces[1].Trim().ToLowerInvariant() : null;
            foreach (var r in src.GetComponentsInChildren<Renderer>(true)) {
                foreach (var m in r.sharedMaterials) {
                    if (m == null) continue;
                    string mn = m.name.ToLowerInvariant();
                    string shn = m.shader != null ? m.shader.name : "";
                    string shl = shn.ToLowerInvariant();
                    // weather / field / transparent shaders - never a material to borrow
                    if (shl.Contains("snow") || shl.Contains("forcefield") || shl.Contains("transparent")
                        || shl.Contains("particle") || shl.Contains("invis") || shl.Contains("unlit")
                        || mn.Contains("shield_") || mn.Contains("dome"))
                        continue;
                    // The optional name filter is a case-insensitive substring match on the
                    // material name.
                    if (want != null && !mn.Contains(want)) continue;
                    // A Custom/Piece material ends the search even if other materials came
                    // earlier. Otherwise the first usable one is kept.
                    if (shn == "Custom/Piece") {
                        piece = m;
                        break;
                    }
                    if (first == null) first = m;
                }
                if (piece != null) break;
            }
            if (piece == null) piece = first;
            if (piece == null) return null;
            if (string.IsNullOrEmpty(tint)) return piece;

            // An unreadable tint returns the prefab's shared material untouched.
            if (!ColorUtility.TryParseHtmlString("#" + tint, out var col)) return piece;
            // The tint is applied to a copy, so the prefab's shared material is not altered.
            var tinted = new Material(piece);
            tinted.name = piece.name + "_ward_" + tint;
            if (tinted.HasProperty("_Color")) tinted.color = col;
            if (tinted.HasProperty("_EmissionColor")) tinted.SetColor("_EmissionColor", Color.black);
            return tinted;
        }

        private static bool s_dumped;
    }
}
