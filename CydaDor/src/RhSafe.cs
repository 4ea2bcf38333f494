/*
 * Wraps Harmony's AccessTools lookups so that a field or method that can't be found or read yields
 * a fallback instead of an exception. Each failure writes one warning per key through a lazily
 * made log source, capped at 300 distinct keys. Field lookups fall back to a dummy ref that points
 * at one static slot per field type F, so reads give default(F) until something writes there.
 * Method lookups return null on failure, so callers must check before invoking. Swallowed lets
 * catch blocks report an exception once per catch site.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;

/// <summary>
/// Safety net for a late game update. When an accessor (delegate, field)
/// finds nothing, the mod keeps going with a harmless empty thing instead
/// of erroring every frame. Each problem writes one line, remembering
/// where it happened.
/// </summary>
internal static class RhSafe
{
    private static ManualLogSource _log;
    private static ManualLogSource Log
    {
        get
        {
            // Created on the first warning only, named after the mod's assembly plus " (checks)".
            if (_log == null) _log = BepInEx.Logging.Logger.CreateLogSource(typeof(RhSafe).Assembly.GetName().Name + " (checks)");
            return _log;
        }
    }
    private static readonly HashSet<string> _said = new HashSet<string>();
    private const int MaxReports = 300;   // No more than this many lines
    private static void Warn(string key, string text)
    {
        try
        {
            // Add returns false for a key already seen, so each key reports once; after 300 stored
            // keys, every new key is dropped too. The surrounding catch keeps a logging failure
            // from reaching the caller.
            lock (_said) { if (_said.Count >= MaxReports || !_said.Add(key)) return; }
            Log.LogWarning(text);
        }
        catch { }
    }
    private static string Where(string file, int line)
    {
        return Path.GetFileName(file) + ":" + line;
    }

    /// <summary> Notes that a thing is off without showing it. </summary>
    public static void Swallowed(Exception e,
        [CallerFilePath] string file = "", [CallerLineNumber] int line = 0, [CallerMemberName] string member = "")
    {
        var key = "catch " + Where(file, line);
        // e may be null; the null-conditionals then leave empty pieces. Only the first stack-trace
        // line is kept.
        Warn(key, "Handled error in " + member + " (" + key + "): " + e?.GetType().Name + ": " + e?.Message + " "
            + (e?.StackTrace?.Split('\n')[0]?.Trim() ?? ""));
    }

    /// <summary>
    /// Ignores the instance, so every object and every dummy with the same F share
    /// Holder&lt;F&gt;.Value; a write through one is seen by all reads of that F.
    /// </summary>
    private static ref F Dummy<T, F>(T instance) => ref Holder<F>.Value;   // Writes go to a dump, reads give nothing
    private static ref F DummyStatic<F>() => ref Holder<F>.Value;
    private static class Holder<F> { public static F Value; }

    public static AccessTools.FieldRef<T, F> FieldRef<T, F>(string name,
        [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
    {
        try { return AccessTools.FieldRefAccess<T, F>(name); }
        catch (Exception e)
        {
            // Keyed by declaring type and field name, so the same missing field reports once even
            // when looked up from several call sites.
            Warn("field " + typeof(T).FullName + "." + name,
                typeof(T).Name + "." + name + " (as " + typeof(F).Name + ") can't be read (" + Where(file, line) + "): "
                + e.GetBaseException().Message + ". What uses it is switched off.");
            // The dummy delegate is made once per T,F pair and reused.
            return FieldRefs<T, F>.Dummy ?? (FieldRefs<T, F>.Dummy = (AccessTools.FieldRef<T, F>)Dummy<T, F>);
        }
    }

    /// <summary> FieldRef from an already found field. A missing or unreadable field gives the dummy, so what uses it just switches off. </summary>
    public static AccessTools.FieldRef<T, F> FieldRef<T, F>(FieldInfo field,
        [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
    {
        try
        {
            if (field != null) return AccessTools.FieldRefAccess<T, F>(field);
        }
        catch (Exception e)
        {
            Warn("field " + field?.DeclaringType?.FullName + "." + field?.Name,
                field?.DeclaringType?.Name + "." + field?.Name + " can't be read (" + Where(file, line) + "): "
                + e.GetBaseException().Message + ". What uses it is switched off.");
            return FieldInfoRefs<T, F>.Dummy ?? (FieldInfoRefs<T, F>.Dummy = (AccessTools.FieldRef<T, F>)Dummy<T, F>);
        }
        // Reached only when field is null; with no name to go by, the key is the call site.
        Warn("field null " + Where(file, line), "A field looked up at " + Where(file, line) + " wasn't found. What uses it is switched off.");
        return FieldInfoRefs<T, F>.Dummy ?? (FieldInfoRefs<T, F>.Dummy = (AccessTools.FieldRef<T, F>)Dummy<T, F>);
    }

    public static AccessTools.FieldRef<F> StaticFieldRef<F>(Type type, string name,
        [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
    {
        try
        {
            // A null type or a missing field both fall through to the warning without throwing.
            var f = type != null ? AccessTools.Field(type, name) : null;
            if (f != null) return AccessTools.StaticFieldRefAccess<F>(f);
            // Shares its key with the catch below, so a field reports at most once whichever way
            // it fails.
            Warn("static " + type?.FullName + "." + name,
                type?.Name + "." + name + " wasn't found (" + Where(file, line) + "). What uses it is switched off.");
        }
        catch (Exception e)
        {
            Warn("static " + type?.FullName + "." + name,
                type?.Name + "." + name + " (as " + typeof(F).Name + ") can't be read (" + Where(file, line) + "): "
                + e.GetBaseException().Message + ". What uses it is switched off.");
        }
        return StaticFieldRefs<F>.Dummy ?? (StaticFieldRefs<F>.Dummy = (AccessTools.FieldRef<F>)DummyStatic<F>);
    }

    public static D MethodDelegate<D>(MethodInfo method,
        [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) where D : Delegate
    {
        try
        {
            if (method != null) return AccessTools.MethodDelegate<D>(method);
            Warn("method null " + Where(file, line), "A method looked up at " + Where(file, line) + " wasn't found. What uses it is switched off.");
        }
        catch (Exception e)
        {
            Warn("method " + method?.DeclaringType?.FullName + "." + method?.Name,
                method?.DeclaringType?.Name + "." + method?.Name + " can't be called (" + Where(file, line) + "): "
                + e.GetBaseException().Message + ". What uses it is switched off.");
        }
        // Unlike the field lookups there is no dummy here: a failed lookup hands back null.
        return null;
    }

    /// <summary> Dummy FieldRefs, made once per type pair. </summary>
    private static class FieldRefs<T, F>
    {
        public static AccessTools.FieldRef<T, F> Dummy;
    }
    private static class FieldInfoRefs<T, F>
    {
        public static AccessTools.FieldRef<T, F> Dummy;
    }
    private static class StaticFieldRefs<F>
    {
        public static AccessTools.FieldRef<F> Dummy;
    }
}
