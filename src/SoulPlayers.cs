using Photon.Pun;
using UnityEngine;

namespace SelteRel;

// Spieler-Helfer der Seelenkristalle: Actor-Nummer <-> Avatar, Tod, Position.
internal static class SoulPlayers
{
    public static Sound ScannerSound;

    // -1 für null, 0 außerhalb eines Raums.
    public static int ActorOf(PlayerAvatar p)
    {
        if (p == null) return -1;
        if (!PhotonNetwork.InRoom) return 0;
        return p.photonView != null && p.photonView.Owner != null ? p.photonView.Owner.ActorNumber : -1;
    }

    // Außerhalb eines Raums ist 0 der eigene Spieler.
    public static PlayerAvatar AvatarOf(int actor)
    {
        if (!PhotonNetwork.InRoom) return actor == 0 ? PlayerAvatar.instance : null;
        foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
            if (p != null && ActorOf(p) == actor) return p;
        return null;
    }

    public static bool IsDead(PlayerAvatar p) => Acc.Get<bool>(p, "isDisabled", false);

    public static Vector3 PositionOf(PlayerAvatar p) => p.transform.position;
}
