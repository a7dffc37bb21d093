// Stand-in for the game's PlayerVoiceChat: loudness (set by the host), the voice's audio sources, timed
// voice overrides, and the per-frame resolve of whom the local voice is sent to.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class PlayerVoiceChat : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public float clipLoudness;
    public AudioSource audioSource, ttsAudioSource;
    public HashSet<int> voiceTargetPunActors = new HashSet<int>();   // empty = everyone hears
    public readonly TimedOverrides overrides = new TimedOverrides();

    public void OverrideVolumeMute(float time) => overrides.Set("VolumeMute", time);
    public void OverridePitch(float pitch, float speedIn, float speedOut, float time, float oscillateAmount = 0f, float oscillateSpeed = 0f)
        => overrides.Set("Pitch", time, pitch);
    public void SpatialDisable(float time) => overrides.Set("SpatialDisable", time);
    public void OverrideDisableEnemyInvestigate(float time) => overrides.Set("DisableEnemyInvestigate", time);

    // A dead player's voice reaches only the other dead players.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void VoiceTargetPlayersResolve()
    {
        if (!playerAvatar.isDisabled) return;
        foreach (var p in SemiFunc.PlayerGetList())
            if (p != playerAvatar && p.isDisabled && p.photonView.Owner != null) voiceTargetPunActors.Add(p.photonView.Owner.ActorNumber);
    }

    void Update()
    {
        if (playerAvatar == PlayerAvatar.instance)
        {
            voiceTargetPunActors.Clear();
            VoiceTargetPlayersResolve();
        }
        transform.position = playerAvatar.transform.position + Vector3.up * 1.5f;
        foreach (var s in new[] { audioSource, ttsAudioSource })
        {
            s.mute = overrides.On("VolumeMute");
            s.pitch = overrides.Arg("Pitch", 1f);
            s.spatialBlend = overrides.On("SpatialDisable") ? 0f : 1f;
        }
    }
}
