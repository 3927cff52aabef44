// Shield.cs - what the ward actually does.
//
// The ward is a placed ShieldGenerator. This file makes it behave like a ward:
// a configured radius, no fuel use, its own hover text, and a configurable
// dome look. ShieldGenerator's members are reached by name through
// reflection, so a renamed member costs one feature, not the whole ward.
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace EvdeVo;

internal static class Shield
{
    private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    internal static bool IsWard(ShieldGenerator sg)
    {
        // The match is by object name prefix, so clones whose names gain a suffix still count, and
        // vanilla generators never do.
        return sg != null && sg.gameObject.name.StartsWith("EvdeVo", StringComparison.Ordinal);
    }

    // Makes a level-1 shield generator behave like the ward the player asked
    // for: fuel-less and as wide as the config says. Every set is reflective
    // and independent, so a renamed field costs one property.
    internal static void Configure(ShieldGenerator sg)
    {
        // Counts radius fields actually written; zero triggers the warning below.
        var set = 0;
        // The reflective setter skips any name that is not present.
        foreach (var name in new[] { "m_maxShieldRadius", "m_minShieldRadius", "m_radius", "m_radiusTarget", "m_shieldRadius" })
            if (Set(sg, name, Plugin.Radius.Value)) set++;

        // Never let it run dry.
        foreach (var name in new[] { "m_maxFuel", "m_defaultFuel", "m_startFuel" })
            Set(sg, name, 100f);
        // Zeroing drain rates is a second line of defence next to the fuel patches, in case those
        // methods are renamed.
        foreach (var name in new[] { "m_fuelPerDamage", "m_fuelPerSecond", "m_damagePerFuel" })
            Set(sg, name, 0f);
        SetBool(sg, "m_offWhenNoFuel", false);

        if (set == 0) Plugin.Warn("ShieldGenerator has no radius field I recognise; dome radius left at the Ashlands default.");
        Plugin.Note("ward radius " + Plugin.Radius.Value + " m (" + set + " radius fields set).");
        // Both patch steps guard themselves with a flag, so calling Configure for every ward
        // patches only once.
        PatchFuel();
        PatchDome();
    }

    private static FieldInfo Field(string name)
    {
        return typeof(ShieldGenerator).GetField(name, AnyInstance);
    }

    private static MethodInfo Method(string name)
    {
        try { return typeof(ShieldGenerator).GetMethod(name, AnyInstance); }
        catch (AmbiguousMatchException)
        {
            // GetMethod throws on overloads; the first overload with the name is taken instead.
            foreach (var m in typeof(ShieldGenerator).GetMethods(AnyInstance))
                if (m.Name == name) return m;
            return null;
        }
    }

    private static void SetBool(ShieldGenerator sg, string field, bool value)
    {
        var f = Field(field);
        if (f == null || f.FieldType != typeof(bool)) return;
        // A failed write is ignored; the flag simply keeps its vanilla value.
        try { f.SetValue(sg, value); } catch (Exception) {}
    }

    private static bool Set(ShieldGenerator sg, string field, float value)
    {
        var f = Field(field);
        if (f == null) return false;
        // ChangeType lets the same float reach an int or double field; a field it cannot convert
        // to is reported and counted as not set.
        try { f.SetValue(sg, Convert.ChangeType(value, f.FieldType)); return true; }
        catch (Exception e) { Plugin.Warn(field + " (" + f.FieldType.Name + "): " + e.Message); return false; }
    }

    // Tells the ward shell which parts of the generator are its body. Anything
    // named like the ward's own parts or the dome, and the dome object itself
    // or any transform above it, is not a body part.
    internal static bool IsBodyPart(ShieldGenerator sg, Transform t)
    {
        if (t == null) return false;
        var n = t.name.ToLowerInvariant();
        // Name checks run first so parts named like the dome are excluded even when no dome field
        // resolves.
        if (n.StartsWith("ward_") || n.Contains("dome") || n.Contains("shield") || n.Contains("bubble") || n.Contains("force")) return false;
        if (sg != null)
        {
            var tv = Traverse.Create(sg);
            foreach (var name in new[] { "m_shieldDome", "m_dome", "m_shieldObject" })
                if (tv.Field(name).FieldExists())
                {
                    var go = tv.Field(name).GetValue<GameObject>();
                    // The dome itself, or a transform the dome sits under.
                    if (go != null && (go.transform == t || go.transform.IsChildOf(t))) return false;
                }
        }
        return true;
    }

    /// <summary>
    /// Not read or written in this file.
    /// </summary>
    private static readonly HashSet<int> s_wards = new HashSet<int>();
    private static float s_maxFuel = -1f;
    private static readonly Dictionary<int, float[]> s_vanilla = new Dictionary<int, float[]>();

    // Dome effect fields zeroed by the Clear look.
    private static readonly string[] Warps = { "m_refractStrength", "m_curlStrength" };

    internal enum Look { Clear, Vanilla, Hidden }

    private static bool s_patched;
    private static bool s_domePatched;

    // Fuel reads report full for a ward, fuel-using methods are skipped for a
    // ward, and the hover text is replaced. Each method is looked up by name,
    // so a missing one leaves the other patches intact.
    private static void PatchFuel()
    {
        if (s_patched) return;
        // Set before patching so a throw part-way through is not retried on the next ward.
        s_patched = true;
        var harmony = new Harmony("fentetor.draravo.ward.fuel");
        var patched = 0;
        var names = new List<string>();

        foreach (var name in new[] { "GetFuel", "GetFuelRemaining" })
        {
            var m = Method(name);
            if (m != null && m.ReturnType == typeof(float))
            {
                harmony.Patch(m, postfix: new HarmonyMethod(typeof(Shield), nameof(FullFuel)));
                patched++; names.Add(name);
            }
        }
        var ratio = Method("GetFuelRatio");
        if (ratio != null && ratio.ReturnType == typeof(float))
        {
            harmony.Patch(ratio, postfix: new HarmonyMethod(typeof(Shield), nameof(FullRatio)));
            patched++; names.Add("GetFuelRatio");
        }
        foreach (var name in new[] { "SetFuel", "RPC_SetFuel", "UseFuel", "DamageShield", "ConsumeFuel", "OnDamaged", "RemoveFuel" })
        {
            var m = Method(name);
            if (m != null && m.ReturnType == typeof(void))
            {
                harmony.Patch(m, prefix: new HarmonyMethod(typeof(Shield), nameof(NoFuelUse)));
                patched++; names.Add(name);
            }
        }
        var hover = Method("GetHoverText");
        if (hover != null)
        {
            harmony.Patch(hover, postfix: new HarmonyMethod(typeof(Shield), nameof(HoverText)));
            // Hover text is not counted toward the fuel total, since it does not stop draining.
            names.Add("GetHoverText");
        }
        Plugin.Note("fuel patches: " + patched + " (" + string.Join(", ", names.ToArray()) + ").");
        // Fewer than two fuel patches means reads or drains are likely unhooked.
        if (patched < 2) Plugin.Warn("fewer fuel patches than expected; the ward may drain when hit. Check ShieldGenerator member names.");
    }

    private static void FullRatio(ShieldGenerator __instance, ref float __result)
    {
        if (IsWard(__instance)) __result = 1f;
    }

    // Resolved once; falls back to 100 if the field is missing or not positive.
    private static void FullFuel(ShieldGenerator __instance, ref float __result)
    {
        if (!IsWard(__instance)) return;
        // The cache is shared by all wards and taken from the first one read; a negative value
        // means not resolved yet.
        if (s_maxFuel < 0f)
        {
            var f = Field("m_maxFuel");
            var v = f != null ? f.GetValue(__instance) : null;
            s_maxFuel = v != null ? Convert.ToSingle(v) : 100f;
            // A zero or negative maximum would report an empty ward, so it is replaced by 100.
            if (s_maxFuel <= 0f) s_maxFuel = 100f;
        }
        __result = s_maxFuel;
    }

    private static bool NoFuelUse(ShieldGenerator __instance)
    {
        // Returning false skips the original, so fuel is never spent or set on a ward; other
        // generators run normally.
        return !IsWard(__instance);
    }

    private static void HoverText(ShieldGenerator __instance, ref string __result)
    {
        // The text goes through Localize, so tokens typed into the configured name are translated.
        if (IsWard(__instance)) __result = Localization.instance.Localize("<color=orange>" + Plugin.Name.Value + "</color>\n" + Plugin.Radius.Value + " m. Build beneath it.");
    }

    // Hooks the dome image effect so the configured look applies to every
    // effect, now and whenever the setting changes.
    private static void PatchDome()
    {
        if (s_domePatched) return;
        s_domePatched = true;
        try
        {
            var fx = AccessTools.TypeByName("ShieldDomeImageEffect");
            if (fx == null) { Plugin.Warn("ShieldDomeImageEffect not found (game update?) - dome look left vanilla."); return; }
            var harmony = new Harmony("fentetor.draravo.ward.dome");
            var awake = AccessTools.Method(fx, "Awake");
            if (awake != null) harmony.Patch(awake, postfix: new HarmonyMethod(typeof(Shield), nameof(EffectAwake)));
            var sd = AccessTools.Method(fx, "SetShieldData");
            var sdParams = sd != null ? sd.GetParameters() : null;
            // The prefix takes the generator as argument 0; without that shape it cannot tell a
            // ward from any other, so it is not attached.
            if (sdParams != null && sdParams.Length != 0 && sdParams[0].ParameterType == typeof(ShieldGenerator))
                harmony.Patch(sd, prefix: new HarmonyMethod(typeof(Shield), nameof(SetData)));
            else
                Plugin.Warn("ShieldDomeImageEffect.SetShieldData has a new shape - DomeLook Hidden is not available.");
            // Apply to any effects that already exist.
            foreach (var o in UnityEngine.Object.FindObjectsOfType(fx)) Apply(o);
            // The handler walks live objects at change time, so effects created later are covered
            // too.
            Plugin.DomeLook.SettingChanged += (s, e) => { foreach (var o in UnityEngine.Object.FindObjectsOfType(fx)) Apply(o); };
            Plugin.Note("dome look: " + Plugin.DomeLook.Value + ".");
        }
        catch (Exception e) { Plugin.Warn("dome look: " + e.Message); }
    }

    private static void EffectAwake(object __instance)    => Apply(__instance as UnityEngine.Object);
    private static void Apply(UnityEngine.Object fx)
    {
        if (fx == null) return;
        try
        {
            var t = fx.GetType();
            // Remember vanilla once per instance, always read Vanilla from that.
            var id = fx.GetInstanceID();
            // Vanilla values are captured before the first change, so switching Clear back to
            // Vanilla restores them instead of zeros; entries are kept per instance ID and never
            // removed.
            if (!s_vanilla.TryGetValue(id, out var v0))
            {
                v0 = new float[Warps.Length];
                // A missing warp field is recorded as 0 and then skipped when writing.
                for (var i = 0; i < Warps.Length; i++) { var f = AccessTools.Field(t, Warps[i]); v0[i] = f != null ? Convert.ToSingle(f.GetValue(fx)) : 0f; }
                s_vanilla[id] = v0;
            }
            // Hidden keeps the vanilla warps here; hiding is done by SetData.
            var clear = Plugin.DomeLook.Value == Look.Clear;
            for (var i = 0; i < Warps.Length; i++)
            {
                var f = AccessTools.Field(t, Warps[i]);
                if (f != null) f.SetValue(fx, Convert.ChangeType(clear ? 0f : v0[i], f.FieldType));
            }
        }
        catch (Exception e) { Plugin.Warn("dome look apply: " + e.Message); }
    }

    // Returns false to skip vanilla for a ward while the look is Hidden.
    private static bool SetData(ShieldGenerator __0)
    {
        // A non-ward generator, or any look other than Hidden, always runs the original.
        return Plugin.DomeLook.Value != Look.Hidden || !IsWard(__0);
    }
}
