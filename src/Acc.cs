/*
 * Reflection helpers read and write fields by name on any object. They walk from the runtime type
 * up through each base class, so private members declared on ancestors are found. Get and Set
 * cache each lookup per runtime type and field name. VerboseLog passes messages to a BepInEx log
 * source only while Plugin.Verbose is true.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace SelteRel;

// Spiel-Felder lesen und schreiben. Die Hierarchie wird Klasse für Klasse
// durchgegangen, damit auch geerbte private Felder gefunden werden.
internal static class Acc
{
    internal const string GrabTag = "Phys Grab Object";

    private static readonly Dictionary<(Type, string),
            FieldInfo> cache =
        new Dictionary<(Type, string), FieldInfo>();

    internal static FieldInfo FieldOf(Type t, string name)
    {
        // This uses no cache, so every call repeats the hierarchy walk.
        return FindField(t, name);
    }

    // Feld suchen: Hierarchie Klasse für Klasse
    private static FieldInfo FindField(Type t, string name)
    {
        while (t != null)
        {
            // DeclaredOnly limits each step to one class, so the most derived declaration wins.
            // Private fields of base classes, which GetField never returns from a subclass, are
            // reached through BaseType.
            var fld = t.GetField(name, BindingFlags.Instance | BindingFlags.Static
                | BindingFlags.Public | BindingFlags.NonPublic
                | BindingFlags.DeclaredOnly);
            if (fld != null) return fld;
            t = t.BaseType;
        }
        return null;
    }

    // Methode auf der Laufzeit-Hierarchie suchen (wie bei Feldern).
    internal static MethodInfo MethodOf(Type t, string name, Type[] args)
    {
        while (t != null)
        {
            // This is the same walk as FindField. args picks the overload by parameter types, and
            // the first class that declares a matching signature wins.
            var m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Static
                | BindingFlags.Public | BindingFlags.NonPublic
                | BindingFlags.DeclaredOnly, null, args, null);
            if (m != null) return m;
            t = t.BaseType;
        }
        return null;
    }

    public static T Get<T>(object o, string field, T fallback = default)
    {
        if (o == null) return fallback;
        var key = (o.GetType(), field);
        // A failed lookup is cached as null too, so a missing field is searched only once per type
        // and name.
        if (!cache.TryGetValue(key, out FieldInfo fld))
        {
            fld = FindField(o.GetType(), field);
            cache[key] = fld;
        }
        // Returns fallback when the field is missing or its value is null or not a T. For example,
        // Get<int>(o, "x", -1) returns -1 if x holds a float.
        return fld != null && fld.GetValue(o) is T v ? v : fallback;
    }

    // Gegenstück zu Get: Felder schreiben.
    public static void Set(object o, string field, object value)
    {
        if (o == null) return;
        var key = (o.GetType(), field);
        if (!cache.TryGetValue(key, out FieldInfo fld))
        {
            fld = FindField(o.GetType(), field);
            cache[key] = fld;
        }
        // A missing field is ignored. A value of the wrong type is left to FieldInfo.SetValue,
        // which throws.
        fld?.SetValue(o, value);
    }
}

// Log nur, wenn Plugin.Verbose gesetzt ist.
internal sealed class VerboseLog
{
    private readonly BepInEx.Logging.ManualLogSource source;
    public VerboseLog(BepInEx.Logging.ManualLogSource source) => this.source = source;
    /// <summary>
    /// Read on every call, so switching Plugin.Verbose takes effect at once.
    /// </summary>
    private static bool On => Plugin.Verbose;
    public void LogInfo(object message) { if (On) source.LogInfo(message); }
    public void LogWarning(object message) { if (On) source.LogWarning(message); }
    public void LogError(object message) { if (On) source.LogError(message); }
}
