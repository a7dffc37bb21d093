// Stand-in for the game's PlayerAvatar and its small parts (visuals, vision target, local camera, death head,
// room check): one avatar per Photon player, death with a grabbable head and revive.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public PhotonView photonView;
    public string playerName;
    public bool isDisabled, isCrouching, isCrawling;
    public PlayerHealth playerHealth;
    public PlayerVoiceChat voiceChat;
    public PhysGrabber physGrabber;
    public PlayerTumble tumble;
    public PlayerLocalCamera localCamera;
    public PlayerDeathHead playerDeathHead;
    public PlayerExpression playerExpression;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PlayerVisionTarget PlayerVisionTarget;
    public RoomVolumeCheck RoomVolumeCheck;
    public Transform spectatePoint;
    public Dictionary<int, float> playerExpressions = new Dictionary<int, float>();
    public readonly TimedOverrides overrides = new TimedOverrides();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerDeath(int enemyIndex)
    {
        if (isDisabled) return;
        isDisabled = true;
        playerHealth.health = 0;
        physGrabber.ReleaseObject();
        playerAvatarVisuals.gameObject.SetActive(false);
        var head = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        head.name = "Death Head " + playerName;
        head.transform.position = transform.position + Vector3.up * 1.2f;
        head.transform.localScale = Vector3.one * 0.4f;
        head.AddComponent<PhotonView>().Owner = photonView.Owner;
        head.AddComponent<Rigidbody>().isKinematic = !SemiFunc.RunIsLevel();   // no floor to land on outside a level
        head.AddComponent<PhysGrabObjectCollider>();
        head.AddComponent<PhysGrabObject>();
        playerDeathHead = head.AddComponent<PlayerDeathHead>();
        playerDeathHead.playerAvatar = this;
        if (this == instance) SpectateCamera.instance.SetDeath(spectatePoint);
    }

    public void Revive(bool _revivedByTruck)
    {
        if (!isDisabled) return;
        if (playerDeathHead != null)
        {
            transform.position = playerDeathHead.transform.position - Vector3.up * 0.2f;
            Destroy(playerDeathHead.gameObject);
        }
        playerDeathHead = null;
        isDisabled = false;
        playerHealth.health = Mathf.Max(1, playerHealth.health);
        playerAvatarVisuals.gameObject.SetActive(true);
        if (this == instance) SpectateCamera.instance.StopSpectate();
    }

    public void OverridePupilSize(float size, int priority, float springIn, float dampIn, float springOut, float dampOut, float time)
        => overrides.Set("PupilSize", time, size, priority);

    public void OverrideDisableEnemyInvestigate(float time) => overrides.Set("DisableEnemyInvestigate", time);
}

public class PlayerAvatarVisuals : MonoBehaviour
{
    public GameObject meshParent;
}

public class PlayerVisionTarget : MonoBehaviour
{
    public Transform VisionTransform;
}

public class PlayerLocalCamera : MonoBehaviour
{
    public int teleportedFrame = -1;
    public void Teleported() => teleportedFrame = Time.frameCount;
}

public class PlayerDeathHead : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public bool spectated;
    public void SpectatedSet(bool _active) => spectated = _active;
}

// Each frame the room volumes (trigger boxes) around a living avatar's feet.
public class RoomVolumeCheck : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public List<RoomVolume> CurrentRooms = new List<RoomVolume>();

    void Update()
    {
        if (playerAvatar.isDisabled) return;
        CurrentRooms.Clear();
        foreach (var c in Physics.OverlapSphere(transform.position + Vector3.up * 0.5f, 0.1f, ~0, QueryTriggerInteraction.Collide))
        {
            var r = c.GetComponentInParent<RoomVolume>();
            if (r != null && !CurrentRooms.Contains(r)) CurrentRooms.Add(r);
        }
    }
}
