/*
 * Filters what gets copied: components under a type named in another mod are skipped, as are
 * renderers forced off. The type is looked up by name only once.
 */
using HarmonyLib;
using UnityEngine;

namespace SelteRel;

/// <summary>Trugbilder einer fremden Mod und abgeschaltete Renderer werden nicht mitkopiert.</summary>
internal static class Compat
{
    /// <summary>
    /// Set on the first lookup, so a missing type, cached as null, is not searched for again and
    /// the log line appears at most once.
    /// </summary>
    private static bool resolved;
    private static System.Type phantomType;

    private static System.Type Phantom
    {
        get
        {
            if (!resolved)
            {
                resolved = true;
                phantomType = AccessTools.TypeByName("Schaalinski.Guest.Phantom");
                if (phantomType != null)
                    Plugin.Log.LogInfo("[SelteRel][COMPAT] Schaalinski-Mod erkannt: Trugbilder werden ignoriert");
            }
            return phantomType;
        }
    }

    internal static bool IsPhantom(Component c)
    {
        System.Type t = Phantom;
        if (t == null || c == null) return false;
        try
        {
            // Checks the component and its parents, inactive ones included; any exception counts
            // as not a phantom.
            return c.GetComponentInParent(t, true) != null;
        }
        catch (System.Exception)
        {
            return false;
        }
    }

    internal static bool Copyable(Renderer r)
        => r != null && !r.forceRenderingOff;
}
