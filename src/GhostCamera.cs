using HarmonyLib;
using UnityEngine;

namespace SelteRel;

// Hands the death camera (the game's SpectateCamera) to the poltergeist while a level runs,
// and records where the local player died.

/// <summary>
/// <c>localCamera</c> is private on the game's own <c>PlayerAvatar</c>, and <c>headEnergy</c>
/// on <c>SpectateCamera</c>, so both are reached by name.
/// </summary>
internal static class GhostCameraExt
{
    public static PlayerLocalCamera LocalCamera(this PlayerAvatar a)
    {
        return Acc.Get<PlayerLocalCamera>(a, "localCamera");
    }

    public static void SetHeadEnergy(this SpectateCamera sc, float v)
    {
        Acc.Set(sc, "headEnergy", v);
    }
}

/// <summary>
/// While a poltergeist exists in a level, the spectate camera does not stay in its death state.
/// </summary>
[HarmonyPatch(typeof(SpectateCamera), "StateDeath")]
internal static class GhostNoDeathCamPatch
{
    // Moves the camera on from the death state to the normal state, where the poltergeist drives it.
    private static void Postfix(SpectateCamera __instance)
    {
        // Same guard as the StateNormal prefix, so the camera only leaves the death state when a
        // poltergeist is there to drive it.
        if (Poltergeist.Instance == null || PlayerAvatar.instance == null || !SemiFunc.RunIsLevel()) return;

        // Only switch if the game's own StateDeath did not already move the camera to another
        // state this frame.
        if (__instance.CheckState(SpectateCamera.State.StateDeath))
            AccessTools.Method(typeof(SpectateCamera), "UpdateState").Invoke(__instance, new object[] { SpectateCamera.State.StateNormal });
    }
}

/// <summary>
/// In the normal spectate state the poltergeist drives the camera instead of the game.
/// </summary>
[HarmonyPatch(typeof(SpectateCamera), "StateNormal")]
internal static class GhostSpectatePatch
{
    private static bool Prefix(SpectateCamera __instance)
    {
        var ghost = Poltergeist.Instance;
        // Without a ghost, the local player, or a running level, the game's own StateNormal runs
        // unchanged.
        if (ghost == null || PlayerAvatar.instance == null || !SemiFunc.RunIsLevel()) return true;

        ghost.DriveSpectate(__instance);
        // Returning false skips the game's StateNormal, so the game and the poltergeist never both
        // move the camera in one frame.
        return false;
    }
}

/// <summary>
/// When the death camera is set up on the local player's own spectate point, the poltergeist
/// remembers that position as the place of death.
/// </summary>
[HarmonyPatch(typeof(SpectateCamera), "SetDeath")]
internal static class GhostDeathSpotPatch
{
    /// <summary>
    /// Harmony fills this by name, so it must match the patched SetDeath parameter exactly.
    /// </summary>
    private static void Postfix(Transform _spectatePoint)
    {
        var avatar = PlayerAvatar.instance;
        if (Poltergeist.Instance == null || avatar == null || _spectatePoint == null) return;

        // Only where it is the local player's own death being spectated.
        if (_spectatePoint != avatar.spectatePoint) return;

        Poltergeist.Instance.RememberDeath(_spectatePoint.position);
    }
}
