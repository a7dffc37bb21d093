/*
 * Publishes the local player's voice space, boss-door lock and radio flags as Photon custom player
 * properties, and each frame decides for every other player whether their voice is heard and which
 * room effect it gets. Update sends properties only when a value differs from the last one sent.
 * It reads other players' values back through SpaceOf and Radio, then mutes or unspatializes their
 * voice chat. Apply attaches a reverb filter and a VoiceMuffle low-pass to voice AudioSources and
 * caches them per source, while VoiceMuffle filters samples on the audio thread using a Cutoff set
 * from the main thread.
 */
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace SelteRel
{
    internal class VoiceRooms : MonoBehaviour
    {
        private const string Key = "bp_space";
        private const string Red = "R";
        private const string LockKey = "bp_lock";
        private const string RadioKey = "bp_radio";

        /// <summary>
        /// These fields hold the values last published, so properties go out only when one of them
        /// changes.
        /// </summary>
        private string sent = "";
        private bool sentRadio;
        private bool sentLock;
        private int sentRoom;
        private readonly Dictionary<AudioSource, Effect> effects = new Dictionary<AudioSource, Effect>();

        private class Effect
        {
            public AudioReverbFilter reverb;
            public VoiceMuffle muffle;
        }

        private void Update()
        {
            // Clearing sent and sentRoom outside a room makes the next in-room frame compare
            // against reset values, so properties are published again after joining.
            if (!PhotonNetwork.InRoom)
            {
                sent = "";
                sentRoom = 0;
                return;
            }

            string space = OutOfBodyController.SpaceKey;
            // The room name hash is part of the change check, so switching rooms republishes even
            // when the flags stay the same.
            int room = PhotonNetwork.CurrentRoom.Name.GetHashCode();
            bool locked = OutOfBodyController.BossDoorLocked;
            bool radio = BossShop.RadioOn;
            if (space != sent || locked != sentLock || radio != sentRadio || room != sentRoom)
            {
                sent = space;
                sentLock = locked;
                sentRadio = radio;
                sentRoom = room;
                Player local = PhotonNetwork.LocalPlayer;
                Hashtable props = new Hashtable();
                props.Add(Key, space);
                props.Add(LockKey, locked);
                props.Add(RadioKey, radio);
                local.SetCustomProperties(props);
                Plugin.Log.LogInfo("[SelteRel][VOICE] eigener Raum: " + (space.Length == 0 ? "echte Welt" : space));
            }

            PlayerAvatar me = PlayerAvatar.instance;
            if (me == null)
                return;

            BossState state = BossState.Instance;
            bool inLevel = SemiFunc.RunIsLevel();
            // A listening boss with a pact takes over the pacted player's space, and takes an
            // empty space if that avatar isn't found.
            bool listening = state.LocalIsBoss && state.Listening && state.PactedActor >= 0;
            bool ghost = Poltergeist.DebugActive || inLevel && Acc.Get<bool>(me, "isDisabled", false);
            string mySpace = space;
            if (listening)
            {
                PlayerAvatar pacted = SoulPlayers.AvatarOf(state.PactedActor);
                mySpace = pacted != null ? SpaceOf(pacted) : "";
            }

            foreach (PlayerAvatar other in SemiFunc.PlayerGetList())
            {
                if (other == null || other == me)
                    continue;
                PlayerVoiceChat voice = Acc.Get<PlayerVoiceChat>(other, "voiceChat", null);
                if (voice == null)
                    continue;

                string otherSpace = inLevel ? SpaceOf(other) : "";
                bool otherDisabled = Acc.Get<bool>(other, "isDisabled", false);
                // Outside a level everyone is audible. In a level, a living listener (or a
                // listening boss hearing a living speaker) hears only speakers whose space matches
                // mySpace, and a ghost listener hears everyone. For example, a living listener in
                // "" does not hear a speaker in "R".
                bool audible = !(inLevel && (!ghost || listening && !otherDisabled)) || otherSpace == mySpace;

                // A living pacted speaker with the radio on is heard only by the boss while the
                // boss is alive, without spatial falloff and without a room effect.
                if (inLevel && !otherDisabled && SoulPlayers.ActorOf(other) == state.PactedActor && Radio(other))
                {
                    audible = state.LocalIsBoss && !Acc.Get<bool>(me, "isDisabled", false);
                    if (audible)
                    {
                        voice.SpatialDisable(0.2f);
                        otherSpace = "";
                    }
                }

                // A listener in the "R" space also hears a living speaker from the empty space who
                // stands within 2.5 units of an open rift, with that voice treated as coming from
                // "R".
                if (inLevel && !audible && mySpace == Red && otherSpace.Length == 0 && !otherDisabled
                    && LevelRift.NearOpen(other.transform.position, 2.5f))
                {
                    audible = true;
                    otherSpace = Red;
                    voice.SpatialDisable(0.2f);
                }

                // Voiceless speakers are muted even when audible.
                if (!audible || inLevel && OracleGifts.Voiceless(other))
                    voice.OverrideVolumeMute(0.2f);

                // Disabled speakers and inaudible ones get no room effect.
                string effectSpace = audible && !otherDisabled ? otherSpace : "";
                Apply(Acc.Get<AudioSource>(voice, "audioSource", null), effectSpace);
                Apply(Acc.Get<AudioSource>(voice, "ttsAudioSource", null), effectSpace);
                if (effectSpace == Red)
                    voice.OverridePitch(0.9f, 0.1f, 0.1f, 0.2f, 0f, 0f);
            }
        }

        private static bool Radio(PlayerAvatar p)
        {
            Player owner = p.photonView != null ? p.photonView.Owner : null;
            return owner != null
                   && owner.CustomProperties.TryGetValue(RadioKey, out object value)
                   && value is bool on && on;
        }

        internal static bool DoorLocked(PlayerAvatar p)
        {
            Player owner = p != null && p.photonView != null ? p.photonView.Owner : null;
            return owner != null
                   && owner.CustomProperties.TryGetValue(LockKey, out object value)
                   && value is bool locked && locked;
        }

        internal static string SpaceOf(PlayerAvatar p)
        {
            if (p == PlayerAvatar.instance)
                return OutOfBodyController.SpaceKey;
            if (Acc.Get<bool>(p, "isDisabled", false))
                return "";
            Player owner = p.photonView != null ? p.photonView.Owner : null;
            if (owner != null && owner.CustomProperties.TryGetValue(Key, out object value) && value is string space)
                return space;
            return "";
        }

        private void Apply(AudioSource src, string space)
        {
            if (src == null)
                return;
            // Components are created only once a source first needs a non-empty space, so sources
            // that never do get none.
            if (!effects.TryGetValue(src, out Effect effect))
            {
                if (space.Length == 0)
                    return;
                effect = new Effect
                {
                    reverb = src.gameObject.AddComponent<AudioReverbFilter>(),
                    muffle = src.gameObject.AddComponent<VoiceMuffle>()
                };
                effects[src] = effect;
            }
            // Destroyed Unity components compare equal to null. The entry is then dropped, and a
            // later call with a non-empty space adds new components.
            if (effect.reverb == null || effect.muffle == null)
            {
                effects.Remove(src);
                return;
            }
            bool red = space == Red;
            AudioReverbPreset preset = red ? AudioReverbPreset.Stoneroom : AudioReverbPreset.Hallway;
            if (space.Length > 0 && effect.reverb.reverbPreset != preset)
                effect.reverb.reverbPreset = preset;
            effect.reverb.enabled = space.Length > 0;
            // A cutoff of 0 makes VoiceMuffle pass audio through unchanged.
            effect.muffle.Cutoff = red ? 1600f : 0f;
        }
    }

    internal class VoiceMuffle : MonoBehaviour
    {
        /// <summary>
        /// Cutoff is written on the main thread and read in OnAudioFilterRead on the audio thread,
        /// so it is volatile.
        /// </summary>
        public volatile float Cutoff;
        private float rate = 48000f;
        /// <summary>
        /// One filter memory per interleaved channel. Buffers with more than 8 channels are left
        /// unfiltered.
        /// </summary>
        private readonly float[] state = new float[8];

        private void Awake()
        {
            rate = Mathf.Max(8000, AudioSettings.outputSampleRate);
        }

        private void OnAudioFilterRead(float[] data, int channels)
        {
            float cutoff = Cutoff;
            if (cutoff <= 0f || channels <= 0 || channels > state.Length)
                return;
            // This is a one-pole low-pass coefficient. For a cutoff of 1600 Hz at 48000 Hz, the
            // exponent is about -0.209, which gives an alpha of about 0.189.
            float alpha = 1f - Mathf.Exp(-6.2831855f * cutoff / rate);
            for (int i = 0; i < data.Length; i++)
            {
                // Samples are interleaved, so i modulo channels selects the channel state to
                // update.
                int ch = i % channels;
                state[ch] += alpha * (data[i] - state[ch]);
                data[i] = state[ch];
            }
        }
    }
}
