// SafePatch.cs - Harmony helpers that survive a game update.
//
// 1. A removed method name makes Harmony throw at patch time. SafePatch
//    enumerates the patch class's own [HarmonyPatch] methods and resolves
//    each target against the game's current type before patching, so a
//    renamed method costs exactly one patch, not all of them.
//
// 2. Private field names are bound once through AccessTools and handed back
//    as delegates, so callers can keep them instead of looking names up on
//    every call.
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace EvdeVo;

public static class SafePatch
{
    /// <summary>
    /// Patch every [HarmonyPatch] method found in <paramref name="patchClass"/>,
    /// skipping any whose target is missing from the current game. Returns the
    /// number skipped. <paramref name="warn"/> receives a plain sentence for
    /// each skip; the caller decides whether it goes to the log, the first-run
    /// banner, or both.
    /// </summary>
    public static int Apply(Harmony harmony, Type patchClass, Logger warn, string name = null)
    {
        name = name ?? patchClass.Name;
        var skipped = 0;

        const BindingFlags any =
            BindingFlags.Static | BindingFlags.Public |
            BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        // A [HarmonyPatch] on the class gives the defaults (type, name) that each method's own
        // attributes complete or override.
        var classInfo = HarmonyMethod.Merge(HarmonyMethodExtensions.GetFromType(patchClass));

        // DeclaredOnly keeps inherited statics out, so only the patch class's own methods are
        // considered.
        foreach (var method in patchClass.GetMethods(any))
        {
            var infos = HarmonyMethodExtensions.GetFromMethod(method);
            if ((infos == null || infos.Count == 0) && classInfo.declaringType == null) continue;
            // A method may carry several [HarmonyPatch] attributes; merging folds type, name and
            // argument list into one target description, over the class's.
            var info = classInfo.Merge(HarmonyMethod.Merge(infos));

            var isPrefix = method.GetCustomAttribute<HarmonyPrefix>() != null;
            var isPostfix = method.GetCustomAttribute<HarmonyPostfix>() != null;
            var isFinalizer = method.GetCustomAttribute<HarmonyFinalizer>() != null;
            // Methods with patch attributes but no prefix, postfix or finalizer marker are helpers
            // or config hooks, not patches, and are left alone.
            if (!isPrefix && !isPostfix && !isFinalizer) continue;

            var describe = (info.declaringType != null ? info.declaringType.Name : "?") + "." + (info.methodName ?? "?");
            try
            {
                var target = Resolve(info);
                if (target == null)
                {
                    skipped++;
                    warn(name + ": " + describe + " not found (game update?) - " + method.Name + " is OFF.");
                    continue;
                }

                var p = harmony.CreateProcessor(target);
                // Ordering hints from the attributes are copied across so this patch still sorts
                // correctly against other mods' patches on the same target.
                var attach = new HarmonyMethod(method) { priority = info.priority, before = info.before, after = info.after };
                if (isPrefix) p.AddPrefix(attach);
                if (isPostfix) p.AddPostfix(attach);
                if (isFinalizer) p.AddFinalizer(attach);
                // A method marked as more than one kind is attached in each role, all in a single
                // Patch call on the target.
                p.Patch();
            }
            catch (Exception e)
            {
                // Compound form of the same guard: never let one method swallow all.
                skipped++;
                warn(name + ": " + describe + " could not be patched (" + e.GetType().Name + ": " + e.Message + ") - " + method.Name + " is OFF.");
            }
        }
        // Zero means every patch attached; the count does not include methods skipped for lacking
        // a prefix, postfix or finalizer marker.
        return skipped;
    }

    /// <summary>
    /// A field accessor rebased onto a private field name, or null when the name
    /// no longer resolves. Call the delegate once at startup and keep it.
    /// </summary>
    public static AccessTools.FieldRef<T, F> FieldRef<T, F>(string field, Logger warn)
    {
        // FieldRefAccess throws rather than returning null when the name is gone, so the catch is
        // the missing-field path.
        try { return AccessTools.FieldRefAccess<T, F>(field); }
        catch (Exception e)
        {
            // warn may be null; a missing field then returns null silently.
            if (warn != null) warn(typeof(T).Name + "." + field + " not found (game update?): " + e.Message);
            return null;
        }
    }

    public static AccessTools.FieldRef<F> StaticFieldRef<F>(Type type, string field, Logger warn)
    {
        try
        {
            // Field lookup is separate here because it returns null instead of throwing, which
            // gives a clearer message than the exception would.
            var f = AccessTools.Field(type, field);
            if (f == null)
            {
                if (warn != null) warn(type.Name + "." + field + " not found (game update?).");
                return null;
            }
            return AccessTools.StaticFieldRefAccess<F>(f);
        }
        catch (Exception e)
        {
            if (warn != null) warn(type.Name + "." + field + ": " + e.Message);
            return null;
        }
    }

    private static MethodBase Resolve(HarmonyMethod info)
    {
        if (info.declaringType == null) return null;
        // No methodType on the attributes means an ordinary method.
        switch (info.methodType.GetValueOrDefault())
        {
            case MethodType.Constructor:
                return AccessTools.Constructor(info.declaringType, info.argumentTypes);
            case MethodType.StaticConstructor:
                // A type has at most one static constructor, so no argument list is needed.
                return AccessTools.Constructor(info.declaringType, null, true);
            case MethodType.Getter:
                return info.methodName == null ? null : AccessTools.PropertyGetter(info.declaringType, info.methodName);
            case MethodType.Setter:
                return info.methodName == null ? null : AccessTools.PropertySetter(info.declaringType, info.methodName);
            default:
                if (info.methodName == null) return null;
                // An overloaded name without an argument list resolves to
                // nothing, and the patch is skipped.
                if (info.argumentTypes != null) return AccessTools.Method(info.declaringType, info.methodName, info.argumentTypes);
                // AccessTools.Method can throw on an overloaded name; that is treated the same as
                // not found.
                try { return AccessTools.Method(info.declaringType, info.methodName); }
                catch (AmbiguousMatchException) { return null; }
        }
    }

    public delegate void Logger(string message);
}
