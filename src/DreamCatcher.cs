/*
 * Harmony prefixes on the game's hurt, death and tumble methods; returning false skips the
 * original method. They keep the local player from harm while protected, out of body or in ghost
 * debug mode, stop death inside voice room spaces or for ghosts, and stop ghosts from starting to
 * tumble.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace SelteRel;

[HarmonyPatch(typeof(PlayerHealth), "Hurt")]
internal static class DimensionHurtPatch
{
    static bool Prefix(PlayerHealth __instance, bool hurtByHeal)
    {
        // Oracle protection blocks non-heal damage to the local player only while not out of body.
        if (!hurtByHeal && OracleGifts.Protected
            && !OutOfBodyController.Active
            && Acc.Get<PlayerAvatar>(__instance, "playerAvatar") == PlayerAvatar.instance)
            return false;
        // Outside out-of-body and debug mode, or for heal damage without debug, the original runs;
        // otherwise only other players are hurt.
        if (!Poltergeist.DebugActive && (hurtByHeal || !OutOfBodyController.Active)) return true;
        PlayerAvatar player = Acc.Get<PlayerAvatar>(__instance, "playerAvatar");
        return player != PlayerAvatar.instance;
    }
}

[HarmonyPatch(typeof(PlayerAvatar), "PlayerDeath")]
internal static class DimensionDeathPatch
{
    static bool Prefix(PlayerAvatar __instance)
    {
        // Death is skipped when the avatar is in any voice room space or is a ghost.
        return VoiceRooms.SpaceOf(__instance).Length == 0 && !Poltergeist.IsGhost(__instance);
    }
}

[HarmonyPatch(typeof(PlayerTumble), "TumbleRequest")]
internal static class GhostTumbleRequestPatch
{
    static bool Prefix(PlayerTumble __instance, bool _isTumbling)
        => GhostTumbleSetPatch.Allow(__instance, _isTumbling);
}

[HarmonyPatch(typeof(PlayerTumble), "TumbleSet")]
internal static class GhostTumbleSetPatch
{
    static bool Prefix(PlayerTumble __instance, bool _isTumbling)
        => Allow(__instance, _isTumbling);

    internal static bool Allow(PlayerTumble __instance, bool _isTumbling)
    {
        PlayerAvatar player = Acc.Get<PlayerAvatar>(__instance, "playerAvatar");
        // Ending a tumble is always allowed; starting one is blocked for ghosts unless the player
        // is disabled.
        return !_isTumbling || Acc.Get<bool>(player, "isDisabled") || !Poltergeist.IsGhost(player);
    }
}
