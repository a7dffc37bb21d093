/*
 * Runs each frame and, during a level, periodically rolls for a vision visit started through
 * OutOfBodyController.StartOracle. A change of the level generator's instance marks a new level
 * and resets the visit count, timer and start time. Each successful visit shrinks the chance of
 * the next one. Eligible rules out moments when the player is disabled, already out of body,
 * watching or listening as boss, or holding an object.
 */
using System;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;

namespace SelteRel
{
    /// <summary>
    /// Rolls for a random vision visit every 15 seconds during a level. The test key skips every
    /// odds and timer.
    /// </summary>
    internal class OracleVisits : MonoBehaviour
    {
        const float CheckSeconds = 15f;
        float timer, levelStart;
        int levelId, visits;

        void Update()
        {
            if (!SemiFunc.RunIsLevel())
            {
                // Clearing the id outside a level makes the next level count as new, even if its
                // generator has the same instance id.
                levelId = 0;
                return;
            }
            var gen = LevelGenerator.Instance;
            int id = gen != null ? gen.GetInstanceID() : 0;
            if (id != levelId)
            {
                levelId = id;
                visits = 0;
                timer = 0f;
                levelStart = Time.time;
            }

            var key = Keyboard.current;
            bool chatting = ChatManager.instance != null && !ChatManager.instance.StateIsInactive();
            if (key != null && !chatting && Plugin.TestMode
                && key[Plugin.OracleTestKey.Value].wasPressedThisFrame)
            {
                Plugin.Log.LogInfo("[SelteRel][ORAKEL] Test: Besuch");
                OutOfBodyController.Instance?.StartOracle();
                return;
            }

            // No rolls until the level is generated and 30 s have passed since it was detected.
            if (!Plugin.OracleEnabled.Value || gen == null || !gen.Generated || Time.time - levelStart < 30f)
            {
                return;
            }
            timer += Time.deltaTime;
            if (timer < CheckSeconds)
            {
                return;
            }
            timer = 0f;
            if (!Eligible())
            {
                return;
            }
            int clear = OracleGifts.Level(OracleUp.ClearSight);
            // Base chance per check is 15 s divided by the set interval, which shortens with
            // ClearSight, then multiplied by a decay per earlier visit. With 10 minutes and level
            // 0: 15/600 = 2.5%, then 0.625% after one visit.
            float chance = (CheckSeconds / (60f * Mathf.Max(1f, Plugin.OracleMinutes.Value) / (1f + 0.25f * clear)))
                * Mathf.Pow(0.25f + 0.15f * clear, visits);
            if (UnityEngine.Random.value < chance && OutOfBodyController.Instance != null
                && OutOfBodyController.Instance.StartOracle())
            {
                visits++;
                Plugin.Log.LogInfo($"[SelteRel][ORAKEL] zufälliger Besuch ({visits}. in diesem Level, Chance war {chance:P1})");
            }
        }

        static bool Eligible()
        {
            var a = PlayerAvatar.instance;
            if (a == null || Acc.Get(a, "isDisabled", false))
            {
                return false;
            }
            // Ein Geist ist keiner zugegen; wer sich selbst etwas zusehen lässt, ist beschäftigt.
            if (Poltergeist.DebugActive)
            {
                return false;
            }
            if (OutOfBodyController.Active || OutOfBodyController.Busy)
            {
                return false;
            }
            var bs = BossState.Instance;
            if (bs != null && bs.LocalIsBoss && (bs.Watching || bs.Listening))
            {
                return false;
            }
            var grab = PhysGrabber.instance;
            if (grab != null && (grab.grabbed || Acc.Get<PhysGrabObject>(grab, "grabbedPhysGrabObject", null) != null))
            {
                return false;
            }
            return true;
        }
    }
}
