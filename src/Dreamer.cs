/*
 * Each frame Tick decides whether the local player is counting down to sleep or to waking, and
 * Update eases dark toward the matching target. LateUpdate turns dark into black screen effects
 * while falling asleep, or bright washed-out ones while waking from the cool plane. Any
 * disturbance resets the count, and latched then requires the eyes to open before a new count
 * starts. Tiredness grows meanwhile and drives the random roll. Both ways end through ReleaseEyes,
 * in StartDream or in WakeUp.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SelteRel
{
    // Jeder Spieler träumt für sich. Wer die Augen schließt und still bleibt – nicht läuft,
    // nichts greift, nicht laut spricht, sich nicht umsieht und keine andere Mimik zeigt –,
    // schläft nach FallSeconds ein, die Welt wird dabei immer schwärzer. Auf der kühlen Ebene
    // weckt dasselbe wieder auf. Dazu kommt alle fünf Sekunden ein Zufallswurf, dessen Chance
    // mit der Müdigkeit wächst.

    internal class Dreamer : MonoBehaviour
    {
        void Update()
        {
            // Tick returns true only while an eyes-closed count is running.
            bool dreaming = Tick();
            if (sleeping && !OutOfBodyController.Busy) sleeping = false;
            // A running count gives a partial target: with FallSeconds 4 and asleepTimer 2 the
            // target is 0.5. Sleeping holds full black; otherwise the target is 0.
            float target = dreaming ? Mathf.Clamp01(asleepTimer / Mathf.Max(0.5f, FallSeconds)) : sleeping ? 1f : 0f;
            // Darkening jumps straight to the target, while brightening fades at 1.5 per second,
            // so an aborted count at 0.5 clears in a third of a second.
            dark = target >= dark ? target : Mathf.MoveTowards(dark, target, Time.unscaledDeltaTime * 1.5f);
        }

        bool Tick()
        {
            PlayerAvatar me = PlayerAvatar.instance;
            var player = PlayerController.instance;
            Camera cam = Camera.main;
            // Outside a level everything returns to zero, and levelId 0 makes the next level count
            // as new.
            if (me == null || player == null || cam == null || !SemiFunc.RunIsLevel())
            {
                levelId = 0;
                Reset();
                sleeping = false;
                dark = 0f;
                return false;
            }

            LevelGenerator lg = LevelGenerator.Instance;
            int id = lg != null ? lg.GetInstanceID() : 0;
            // A new generator instance starts tiredness at a random value between 0.1 and 0.4 and
            // restarts the roll timer.
            if (id != levelId)
            {
                levelId = id;
                tired = UnityEngine.Random.Range(0.1f, 0.4f);
                rollTimer = 0f;
                Reset();
                Plugin.Log.LogInfo($"[SelteRel][DREAM] neues Level, Müdigkeit startet bei {tired:0.00}");
            }

            bool blue = OutOfBodyController.BlueActive;
            // Crossing between planes restarts and latches the count, so eyes still closed from
            // falling asleep cannot count straight toward waking.
            if (blue != wasDreaming)
            {
                wasDreaming = blue;
                Reset();
                latched = true;
            }
            // After leaving the cool plane, waking stays set until dark reaches 0, so the bright
            // fade is not swapped for black halfway.
            if (blue) waking = true;
            else if (dark <= 0f) waking = false;

            // This is the camera turn speed in degrees per second. The floor on frame time avoids
            // dividing by zero.
            float look = Quaternion.Angle(lastLook, cam.transform.rotation) / Mathf.Max(Time.unscaledDeltaTime, 0.001f);
            lastLook = cam.transform.rotation;

            BossState st = BossState.Instance;
            if (Poltergeist.DebugActive || Acc.Get(me, "isDisabled", false))
            {
                Reset();
                return false;
            }
            if (blue)
            {
                // Auf der kühlen Ebene zählt nichts, solange die Augen erzwungen sind
                if (OutOfBodyController.EyesForced)
                {
                    Reset();
                    latched = true;
                    return false;
                }
            }
            else
            {
                if (OutOfBodyController.Active || OutOfBodyController.Busy || !DreamWorld.Ready)
                {
                    Reset();
                    return false;
                }
                // A local boss who is watching or listening cannot fall asleep.
                if (st.LocalIsBoss && (st.Watching || st.Listening))
                {
                    Reset();
                    return false;
                }

                // Tiredness rises linearly to 1 over DreamTiredSeconds, never faster than 30 s.
                // With 300 s it grows by 0.2 per minute.
                tired = Mathf.Min(1f, tired + Time.unscaledDeltaTime / Mathf.Max(30f, Plugin.DreamTiredSeconds.Value));
            }

            // The index is looked up once and then kept.
            if (eyesIndex < 0) eyesIndex = OutOfBodyController.EyesClosedIndex(me);
            bool eyesDown = false;
            bool otherExpression = false;
            var exprs = Acc.Get<Dictionary<int, float>>(me, "playerExpressions", null);
            if (exprs != null)
            {
                foreach (var e in exprs)
                {
                    // Only weights above 50 count: the eyes-closed expression sets eyesDown, and
                    // any other sets otherExpression.
                    if (e.Value <= 50f) continue;
                    if (e.Key == eyesIndex) eyesDown = true;
                    else otherExpression = true;
                }
            }
            bool grabbing = PhysGrabber.instance != null && (PhysGrabber.instance.grabbed
                || Acc.Get<PhysGrabObject>(PhysGrabber.instance, "grabbedPhysGrabObject", null) != null);

            if (!eyesDown) // Augen auf – Zähler neu
            {
                if (asleepTimer > 0f) Plugin.Log.LogInfo($"[SelteRel][DREAM] Augen wieder auf nach {asleepTimer:0.0} s");
                Reset();
            }
            else if (!latched) // zuletzt Ausgelöstes zählt erst wieder, wenn die Augen aufgegangen sind
            {
                var voice = Acc.Get<PlayerVoiceChat>(me, "voiceChat", null);
                float loudness = voice != null ? Acc.Get<float>(voice, "clipLoudness", 0f) : 0f;
                // Loudness and turning abort only after lasting more than 0.15 s in a row, so a
                // brief noise or glance is forgiven.
                loudTimer = loudness > Plugin.DreamQuietVoice.Value ? loudTimer + Time.unscaledDeltaTime : 0f;
                turnTimer = look > 15f ? turnTimer + Time.unscaledDeltaTime : 0f;
                // Speed is compared squared, so anything over 0.15 m/s counts as walking.
                bool walking = player.rb != null && player.rb.linearVelocity.sqrMagnitude > 0.15f * 0.15f;
                // The first matching reason in this order is the one logged.
                string lost = otherExpression ? "andere Mimik" :
                    walking ? "bewegt" :
                    grabbing ? "gegriffen" :
                    loudTimer > 0.15f ? $"zu laut ({loudness:0.000})" :
                    turnTimer > 0.15f ? "umgesehen" : null;
                if (lost != null)
                {
                    Plugin.Log.LogInfo($"[SelteRel][DREAM] {(blue ? "Aufwachen" : "Einschlafen")} abgebrochen: {lost} nach {asleepTimer:0.0} s");
                    Reset();
                    latched = true;
                }
                else
                {
                    asleepTimer += Time.unscaledDeltaTime;
                    waking = blue;
                    if (asleepTimer >= FallSeconds)
                    {
                        if (blue)
                        {
                            Plugin.Log.LogInfo("[SelteRel][DREAM] aufgewacht (Augen zu)");
                            Reset();
                            latched = true;
                            // Since waking is still set, dark = 1 starts a bright flash that
                            // Update then fades out.
                            dark = 1f;
                            ReleaseEyes(me);
                            OutOfBodyController.Instance.WakeUp();
                        }
                        else
                        {
                            Plugin.Log.LogInfo("[SelteRel][DREAM] eingeschlafen (Augen zu)");
                            Sleep(me);
                            // Black is held only if the controller reports a transition in
                            // progress.
                            sleeping = OutOfBodyController.Busy;
                        }
                        return false;
                    }
                    return true;
                }
            }

            // Zufallswurf alle fünf Sekunden, nur wach und mit freien Händen;
            // die Chance wächst mit dem Quadrat der Müdigkeit.
            if (blue) return false;
            rollTimer += Time.unscaledDeltaTime;
            // There is one roll every 5 s. The timer also restarts when grabbing skips the roll.
            if (rollTimer < 5f) return false;
            rollTimer = 0f;
            if (grabbing) return false;
            // With a setting of 0.5 and tiredness 0.6, the chance is 0.5 × 0.6 × 0.6 = 0.18, an 18
            // % roll.
            float chance = Plugin.DreamRandomChance.Value * tired * tired;
            if (chance <= 0f) return false;
            bool falls = UnityEngine.Random.value < chance;
            Plugin.Log.LogInfo($"[SelteRel][DREAM] Wurf (zufällig): Chance {chance:P0}, Müdigkeit {tired:0.00} -> {(falls ? "schläft ein" : "wach")}");
            // Sleep sets tiredness to 0, so the chance starts from nothing again.
            if (falls) Sleep(me);
            return false;
        }

        /// <summary>
        /// Clears the count and the latch, but leaves tiredness, dark and waking untouched.
        /// </summary>
        void Reset()
        {
            asleepTimer = 0f;
            loudTimer = 0f;
            turnTimer = 0f;
            latched = false;
        }

        void Sleep(PlayerAvatar me)
        {
            Reset();
            tired = 0f;
            OutOfBodyController oob = OutOfBodyController.Instance;
            if (oob == null) return;
            ReleaseEyes(me);
            oob.StartDream();
        }

        // Die Augen müssen im Traum aufgehen – sonst träumt man seine Augen eigenhändig zu.
        void ReleaseEyes(PlayerAvatar me)
        {
            // Without a known eyes index or expression component there is nothing to release.
            if (eyesIndex < 0 || me.playerExpression == null) return;
            var toggles = Acc.Get<List<PlayerExpression.ToggleExpressionInput>>(me.playerExpression, "inputToggleList", null);
            if (toggles != null)
                foreach (var t in toggles)
                    if (t.index == eyesIndex) t.active = false;
            Acc.Get<List<int>>(me.playerExpression, "wheelExpressions", null)?.Remove(eyesIndex);
        }

        // SmoothStep statt linear: erst merklich, dann mit dem letzten Weg hinab
        void LateUpdate()
        {
            // Below 0.01 no effect is applied.
            if (dark <= 0.01f) return;
            GameObject owner = VanillaLook.Owner("Dreamer");
            if (waking)
            {
                // Filter colour components above 1 brighten the image, scaled directly by dark.
                VanillaLook.Filter(new Color(2.4f, 2.5f, 2.8f), dark);
                VanillaLook.Bloom(owner, 4f + 10f * dark, 0.4f, 500, 20f, 2f);
                VanillaLook.Saturation(owner, -70f * dark, 500, 20f, 2f);
                return;
            }
            float t = Mathf.SmoothStep(0f, 1f, dark);
            // At dark 0.5, t is 0.5 and the black filter is about 0.5^1.6 × 0.98 ≈ 0.32.
            VanillaLook.Filter(Color.black, Mathf.Pow(t, 1.6f) * 0.98f);
            VanillaLook.Vignette(owner, Color.black, 0.3f + 0.7f * t, 1f, 500, 20f, 3f);
            VanillaLook.Saturation(owner, -80f * t, 500, 20f, 3f);
        }

        /// <summary>
        /// Each HeavySleep stage adds 2 s, so a base of 6 with stage 2 gives 10 s.
        /// </summary>
        static float FallSeconds => Plugin.DreamFallSeconds.Value + 2f * ShadowObjects.Stage(Upgrade.HeavySleep);
        float tired, rollTimer, asleepTimer;
        float loudTimer, turnTimer;
        /// <summary>
        /// Set after an abort or a plane change. While set, closed eyes do not count until they
        /// have opened once.
        /// </summary>
        bool latched;
        bool sleeping;    // Einschlafen: Schwarz bleibt, solange der Übergang läuft
        float dark;       // wie schwarz die Welt beim Träumer gerade ist, 0..1
        bool wasDreaming; // Wechsel der Traum-Ebene soll normales Einschlafen nicht stören
        bool waking;      // dark kommt von der kühlen Ebene und geht selbst zurück
        /// <summary>
        /// Stays -1 until the eyes-closed expression index has been found.
        /// </summary>
        int eyesIndex = -1;
        Quaternion lastLook;
        int levelId;
    }
}
