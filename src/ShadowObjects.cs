/*
 * Runs a host-authoritative puzzle layer over shadow valuables. The host keeps the ShadowData
 * records, checks every player action against the puzzle's current state, and after each change
 * sends a full snapshot of all records plus the static upgrade stages; clients rebuild their list
 * from that snapshot. Effects travel as separate, smaller messages. Each frame, views are rebuilt
 * from the known list while it is marked dirty and then ticked. A solved record spawns the real
 * valuable after a short delay, and a broken one may pay a toll to the boss. All per-level state
 * is wiped whenever the LevelGenerator instance changes or the run leaves a level.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SelteRel;

// Schattenobjekte: jede Schatten-Wertsache trägt einen Puzzle-Typ und erscheint erst nach
// gelöster Aufgabe als echte Wertsache. Der Host führt die Zustände.
internal partial class ShadowObjects : MonoBehaviour, IOnEventCallback
{
    /// <summary>
    /// One event code carries all three message kinds; the first element of the payload array
    /// selects MsgState, MsgAction or MsgFx.
    /// </summary>
    public const byte Ev = 178;
    private const int MsgState = 0, MsgAction = 1, MsgFx = 2;

    /// <summary>
    /// Action codes sent by players; each puzzle branch in HostAction accepts only the codes it
    /// expects and silently drops the rest.
    /// </summary>
    public const int ActTear = 1, ActError = 2, ActDone = 3, ActAttempt = 4, ActPick = 5, ActStep = 6, ActStart = 7;
    public const int MethodCount = 10;
    public const int FxError = 0, FxStep = 1, FxSolved = 2, FxBroken = 3, FxStart = 4;
    /// <summary>
    /// Base integrity before Brittle lowers it; NewData floors the result at 1, so Brittle stage 2
    /// gives 1 and stage 5 still gives 1.
    /// </summary>
    public const int MaxIntegrity = 3;

    /// <summary>
    /// Set in Awake; OnDestroy clears it only if it still points to this component.
    /// </summary>
    internal static ShadowObjects Instance;

    /// <summary>
    /// Filled only by NewData, and NewData runs only on the host; known is what views are built
    /// from, which the host points at data in Changed and clients replace with each decoded
    /// snapshot.
    /// </summary>
    private readonly List<ShadowData> data = new List<ShadowData>();
    private List<ShadowData> known = new List<ShadowData>();
    private readonly Dictionary<int, ShadowView> views = new Dictionary<int, ShadowView>();

    internal static readonly Upgrade[] ShadowUps = { Upgrade.MoreShadows, Upgrade.DeepPuzzles, Upgrade.Brittle, Upgrade.HungryMahr, Upgrade.HeavySleep, Upgrade.Veiled, Upgrade.ShadowMark };
    /// <summary>
    /// Parallel to ShadowUps: stages[i] is the stage of ShadowUps[i]. It is static, so every
    /// instance shares it; ClearAll zeroes it and clients overwrite it from each snapshot.
    /// </summary>
    private static readonly int[] stages = new int[ShadowUps.Length];

    internal static int Stage(Upgrade u)
    {
        // Upgrades not in ShadowUps report stage 0.
        var i = Array.IndexOf(ShadowUps, u);
        return i < 0 ? 0 : stages[i];
    }

    /// <summary>
    /// The periodic resend in Update runs only while this is non-zero.
    /// </summary>
    private int placedFor;        // Level, für das der Host platziert hat
    private int waitingFor;       // Level, für das ein Warten auf die Puzzle-Räume läuft
    /// <summary>
    /// Pre-incremented in NewData, so ids start at 1; ClearAll leaves it alone, so ids keep rising
    /// across levels.
    /// </summary>
    private int nextId;
    private int debugNext;
    private float waitingSince, resendTimer;
    /// <summary>
    /// Set whenever known changes; SyncViews clears it and sets it again when a view could not be
    /// created, so creation is retried on the next frame.
    /// </summary>
    private bool dirty;

    /// <summary>
    /// Instance ID of the current LevelGenerator, or 0 outside a level; a change triggers a full
    /// wipe.
    /// </summary>
    private int levelId;
    private static bool Host => SemiFunc.IsMasterClientOrSingleplayer();
    /// <summary>
    /// Offline this is 0, and the host passes it as the actor for its own actions.
    /// </summary>
    private static int LocalActor => PhotonNetwork.InRoom ? PhotonNetwork.LocalPlayer.ActorNumber : 0;

    private void Awake()
    {
        Instance = this;
        PhotonNetwork.AddCallbackTarget(this);
    }

    private void OnDestroy()
    {
        PhotonNetwork.RemoveCallbackTarget(this);
        if (Instance == this) Instance = null;
        ClearAll();
    }

    private void Update()
    {
        if (!SemiFunc.RunIsLevel())
        {
            if (levelId != 0 || views.Count > 0 || data.Count > 0) ClearAll();
            levelId = 0;
            return;
        }

        var lg = LevelGenerator.Instance;
        var id = lg != null ? lg.GetInstanceID() : 0;
        // A different generator instance means a new level, so old records and views are dropped
        // before anything else runs.
        if (id != levelId) { ClearAll(); levelId = id; }
        if (lg == null || !lg.Generated) return;

        if (Host)
        {
            HostPlace(id);
            HostTestKey();
            resendTimer -= Time.unscaledDeltaTime;
            // Every 5 s of unscaled time the host resends the full snapshot, so a client that
            // missed a change still ends up matching the host.
            if (resendTimer <= 0f) { resendTimer = 5f; if (placedFor != 0) Broadcast(); }
            HostCallDecay();
        }
        // Views are built only once DreamWorld is ready; until then dirty stays set and the
        // rebuild waits.
        if (dirty && DreamWorld.Ready) SyncViews();
        foreach (var v in views.Values) v.Tick();
    }

    private void ClearAll()
    {
        // Views are destroyed before the lists are cleared, and nextId is deliberately not reset.
        foreach (var v in views.Values) v.Destroy();
        views.Clear();
        data.Clear();
        known.Clear();
        placedFor = 0;
        waitingFor = 0;
        dirty = false;
        Array.Clear(stages, 0, stages.Length);
    }

    private static void HostAddToGoal(ShadowData d)
    {
        var rd = RoundDirector.instance;
        if (rd == null) return;
        var haul = Acc.Get<int>(rd, "haulGoal", 0);
        var goalMax = Acc.Get<int>(rd, "haulGoalMax", 0);
        // The share is haulGoal divided by haulGoalMax, clamped to 0.2–1, or 0.7 when either value
        // is missing. Example: haul 6000 and max 20000 give 0.3, so a value of 1500 adds 450 to
        // the goal.
        var share = haul > 0 && goalMax > 0 ? Mathf.Clamp(haul / (float)goalMax, 0.2f, 1f) : 0.7f;
        var add = Mathf.RoundToInt(d.value * share);
        Acc.Set(rd, "haulGoal", haul + add);
        d.budget = true;
        Plugin.Log.LogInfo($"[SelteRel][SCHATTEN] #{d.id} zählt ins Level-Ziel: +{add} (Ziel jetzt {haul + add})");
    }

    private ShadowData NewData(PrefabRef pr, Vector3 pos, Quaternion rot, Module m, ShadowMethod method)
    {
        // kx and kz are the module's position rounded to whole units, and depth is taken from the
        // DeepPuzzles stage at the moment of placement.
        var d = new ShadowData
        {
            id = ++nextId,
            path = pr.ResourcePath,
            pos = pos,
            rot = rot,
            kx = Mathf.RoundToInt(m.transform.position.x),
            kz = Mathf.RoundToInt(m.transform.position.z),
            method = (int)method,
            depth = Stage(Upgrade.DeepPuzzles),
        };
        // Starts at full integrity; both fields take the same value so views can show current
        // against maximum.
        d.integrity = d.maxIntegrity = Mathf.Max(1, MaxIntegrity - Stage(Upgrade.Brittle));
        d.value = RollValue(pr);
        InitPuzzle(d);
        data.Add(d);
        return d;
    }

    /// <summary>
    /// Resets the puzzle and sets aux to its per-method meaning: the trapped slot for Seals, the
    /// expression to copy for Mirror, a seed from 1 to 999 for Cups, Wisps, Candles and Eyes, and a
    /// starting card from 1 to 13 for HiLo, because the integer Range excludes its upper bound.
    /// </summary>
    private static void InitPuzzle(ShadowData d)
    {
        d.progress = 0;
        d.aux = 0;
        switch (d.method)
        {
            case (int)ShadowMethod.Seals: d.aux = UnityEngine.Random.Range(0, SealsPuzzle.SlotsFor(d.depth)); break;
            case (int)ShadowMethod.Mirror: d.aux = RandomExpression(-1); break;
            case (int)ShadowMethod.Cups: case (int)ShadowMethod.Wisps: d.aux = NewSeed(); break;
            case (int)ShadowMethod.Candles: case (int)ShadowMethod.Eyes: d.aux = NewSeed();
                break;
            case (int)ShadowMethod.HiLo: d.aux = UnityEngine.Random.Range(1, 14); break;
        }
        // Silence/Call/Dice: aux bleibt 0
    }

    // irgendein bespielter Ausdruck außer geschlossene Augen und dem übergebenen
    internal static int RandomExpression(int exclude)
    {
        // Index 0 is never offered because the loop starts at 1; if nothing else qualifies, it
        // falls back to 1.
        var pa = PlayerAvatar.instance;
        var count = pa != null && pa.playerExpression != null && pa.playerExpression.expressions != null
            ? pa.playerExpression.expressions.Count : 0;
        var closed = pa != null ? OutOfBodyController.EyesClosedIndex(pa) : -1;
        var options = new List<int>();
        for (var i = 1; i < count; i++)
            if (i != closed && i != exclude) options.Add(i);
        return options.Count > 0 ? options[UnityEngine.Random.Range(0, options.Count)] : 1;
    }

    private static int RollValue(PrefabRef pr)
    {
        var preset = pr.Prefab != null ? pr.Prefab.GetComponent<ValuableObject>()?.valuePreset : null;
        var min = preset != null ? preset.valueMin : 1000f;
        var max = preset != null ? preset.valueMax : 2000f;
        // The roll falls between the preset's min and max, or 1000–2000 without a preset. It is
        // scaled by the factor over 100, rounded to a whole number and multiplied by 100, with a
        // floor of 100. Example: a roll of 1234 with factor 1 gives 12.34, which rounds to 12 and
        // yields 1200.
        return Mathf.Max(100, Mathf.RoundToInt(UnityEngine.Random.Range(min, max) * Plugin.ShadowValueFactor.Value / 100f) * 100);
    }

    // passende Vorlagen aus dem Valuable-Katalog
    private static PrefabRef Template(ValuableVolume.Type type)
    {
        var vd = ValuableDirector.instance;
        if (vd == null) return null;
        var key = type switch
        {
            ValuableVolume.Type.Small => "smallValuables",
            ValuableVolume.Type.Big => "bigValuables",
            ValuableVolume.Type.Wide => "wideValuables",
            ValuableVolume.Type.Tall => "tallValuables",
            _ => "mediumValuables",
        };
        // Invalid or null entries are filtered out; an empty pool for the size falls back to the
        // medium list, and if that is also empty the result is null.
        var pool = (Acc.Get<List<PrefabRef>>(vd, key, null) ?? new List<PrefabRef>()).Where(p => p != null && p.IsValid()).ToList();
        if (pool.Count == 0) pool = (Acc.Get<List<PrefabRef>>(vd, "mediumValuables", null) ?? new List<PrefabRef>()).Where(p => p != null && p.IsValid()).ToList();
        return pool.Count > 0 ? pool[UnityEngine.Random.Range(0, pool.Count)] : null;
    }

    private void HostTestKey()
        => _ = Keyboard.current;

    // Spieler → Host
    internal void SendAction(int id, int act, int arg, int seen)
    {
        // The host handles its own actions directly; a client outside a room sends nothing. seen
        // is the Stamp the player last saw and is used to reject actions based on outdated state.
        if (Host) { HostAction(LocalActor, id, act, arg, seen); return; }
        if (!PhotonNetwork.InRoom) return;
        PhotonNetwork.RaiseEvent(Ev, new object[] { MsgAction, id, act, arg, seen },
            new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
    }

    private void HostAction(int actor, int id, int act, int arg, int seen)
    {
        // Actions for unknown ids or for solved (1) or broken (2) records are ignored.
        var d = data.FirstOrDefault(x => x.id == id);
        if (d == null || d.status != 0) return;

        // Antasten beginnt die Aufgabe
        if (act == ActStart)
        {
            if (d.started) return;
            d.started = true;
            HostFx(d, FxStart);
            Plugin.Log.LogInfo($"[SelteRel][SCHATTEN] #{d.id} berührt von Actor {actor}: Aufgabe beginnt");
            Changed();
            return;
        }
        // Every branch below returns early on an invalid action, so Changed and the broadcast run
        // only for accepted ones.
        if (!d.started) return;

        switch ((ShadowMethod)d.method)
        {
            case ShadowMethod.Seals:
                // Seals: progress holds one bit per torn slot. Out-of-range slots, slots already
                // torn and stale stamps are rejected.
                if (act != ActTear || seen != Stamp(d) || arg < 0 || arg >= SealsPuzzle.SlotsFor(d.depth) || ((d.progress >> arg) & 1) == 1) return;
                if (arg == d.aux)
                {
                    // Tearing the trapped slot costs integrity and moves the trap to a random
                    // untorn slot, possibly the same one. Because aux changes, the stamp changes
                    // too, and other players' queued tears are dropped.
                    var open = Enumerable.Range(0, SealsPuzzle.SlotsFor(d.depth)).Where(i => ((d.progress >> i) & 1) == 0).ToList();
                    d.aux = open[UnityEngine.Random.Range(0, open.Count)];
                    HostError(d, actor);
                }
                else
                {
                    d.progress |= 1 << arg;
                    HostFx(d, FxStep);
                    // The puzzle is solved when every slot except one is torn; with 4 slots, three
                    // set bits are enough.
                    if (Bits(d.progress) >= SealsPuzzle.SlotsFor(d.depth) - 1) HostSolve(d);
                }
                break;
            case ShadowMethod.Silence:
                // Silence reports its outcome directly and has no stamp check.
                if (act == ActError) HostError(d, actor);
                else if (act == ActDone) HostSolve(d);
                else return;
                break;
            case ShadowMethod.Mirror:
                if (act != ActAttempt || seen != Stamp(d)) return;
                if (arg == d.aux)
                {
                    d.progress++;
                    HostFx(d, FxStep);
                    // Each correct copy adds a round; a new target is drawn that differs from the
                    // current one, so consecutive rounds never ask for the same expression.
                    if (d.progress >= MirrorPuzzle.RoundsFor(d.depth)) HostSolve(d);
                    else d.aux = RandomExpression(d.aux);
                }
                else HostError(d, actor);
                break;
            case ShadowMethod.Call:
                if (act != ActStep) return;
                // Each call adds between 0 and 120 to the level, capped at the full mark. progress
                // mirrors the integer part, and lastCall delays decay in HostCallDecay.
                d.callLevel = Mathf.Min(ShadowRules.CallFullFor(d.depth), d.callLevel + Mathf.Clamp(arg, 0, 120));
                d.lastCall = Time.time;
                d.progress = (int)d.callLevel;
                if (d.progress >= ShadowRules.CallFullFor(d.depth)) HostSolve(d);
                break;
            case ShadowMethod.Eyes:
                if (act != ActPick || seen != Stamp(d)) return;
                // Real eyes use bits 0 to real-1 and fake eyes use bits from 8 upward, so each
                // fake eye costs integrity only once. With 3 real eyes, the puzzle is solved when
                // the low bits equal 7.
                int real = ShadowRules.EyesReal(d.depth);
                if (arg >= 0 && arg < real)
                {
                    if (((d.progress >> arg) & 1) == 1) return; // schon umgeknickt
                    d.progress |= 1 << arg;
                    HostFx(d, FxStep);
                    if ((d.progress & ((1 << real) - 1)) == ((1 << real) - 1)) HostSolve(d);
                }
                else if (arg >= real && arg < real + ShadowRules.EyesFake(d.depth))
                {
                    int bit = 8 + (arg - real); // falsche Augen: eigene Bits
                    if (((d.progress >> bit) & 1) == 1) return;
                    d.progress |= 1 << bit;
                    HostError(d, actor);
                }
                else return;
                break;
            case ShadowMethod.Candles:
                if (act != ActPick || seen != Stamp(d)) return;
                // The expected sequence is derived from the seed and depth; progress indexes the
                // next expected candle, and a mistake resets it to 0.
                var seq = ShadowRules.CandleSequence(d.aux, d.depth);
                if (seq[d.progress] == arg)
                {
                    d.progress++;
                    HostFx(d, FxStep);
                    if (d.progress >= ShadowRules.CandleLength(d.depth)) HostSolve(d);
                }
                else
                {
                    d.progress = 0;
                    HostError(d, actor);
                }
                break;
            case ShadowMethod.Cups:
                if (act != ActPick || seen != Stamp(d)) return;
                if (arg == ShadowRules.CupsFinal(d.aux, d.depth))
                {
                    d.progress++;
                    HostFx(d, FxStep);
                    if (d.progress >= ShadowRules.CupsRounds(d.depth)) HostSolve(d);
                }
                else HostError(d, actor);
                // The seed is renewed after every pick, right or wrong, so each round has a new
                // cup track and a new stamp.
                d.aux = NewSeed(); // Becherspur wechselt jede Runde
                break;
            case ShadowMethod.HiLo:
                if (act != ActPick || seen != Stamp(d)) return;
                var roll = UnityEngine.Random.Range(1, 14);
                // An arg of 0 bets higher or equal, anything else lower or equal, and ties count
                // as correct. Example: card 7, bet higher, draw 7 → correct.
                var correct = arg == 0 ? roll >= d.aux : roll <= d.aux;
                d.aux = roll;           // Karte liegt, die nächste startet von hier
                if (correct)
                {
                    d.progress++;
                    HostFx(d, FxStep);
                    if (d.progress >= ShadowRules.HiLoStreak(d.depth)) HostSolve(d);
                }
                else
                {
                    d.progress = 0;
                    HostError(d, actor);
                }
                break;
            case ShadowMethod.Dice:
                if (act != ActPick || seen != Stamp(d) || d.busy || d.progress >= ShadowRules.DiceThrows(d.depth)) return;
                var d1 = UnityEngine.Random.Range(1, 7);
                var d2 = UnityEngine.Random.Range(1, 7);
                // Both dice are encoded as tens and ones, so 3 and 5 become 35. busy blocks
                // further throws until DiceResult runs 1.7 s later.
                d.aux = d1 * 10 + d2;          // Würfel liegen, dann entscheidet der Host
                d.progress++;
                d.busy = true;
                StartCoroutine(DiceResult(d, actor, d1 == d2));
                break;
            case ShadowMethod.Wisps:
                if (act != ActPick || seen != Stamp(d)) return;
                if (arg >= 0 && arg < ShadowRules.Wisps(d.depth))
                {
                    if (((d.progress >> arg) & 1) == 1) return;
                    d.progress |= 1 << arg;
                    HostFx(d, FxStep);
                    // Each wisp has one bit, and the puzzle is solved when all of the lowest
                    // Wisps(depth) bits are set; an arg equal to the count is the wrong target and
                    // costs integrity.
                    if (d.progress == (1 << ShadowRules.Wisps(d.depth)) - 1) HostSolve(d);
                }
                else if (arg == ShadowRules.Wisps(d.depth)) HostError(d, actor);
                else return;
                break;
        }
        Changed();
    }

    // Stempel: Fortschritt * 1000 + aux-Anteil; Aktionen mit veraltetem Stempel verfallen
    internal static int Stamp(ShadowData d) => d.progress * 1000 + d.aux % 1000;
    /// <summary>
    /// Stays within 1–999, so the seed fits entirely in the low three digits of the stamp.
    /// </summary>
    private static int NewSeed() => UnityEngine.Random.Range(1, 1000);

    private IEnumerator DiceResult(ShadowData d, int actor, bool pair)
    {
        yield return new WaitForSeconds(1.7f);
        // busy is cleared before the checks, so a record that was solved or removed meanwhile is
        // not left blocked; after ClearAll the record is no longer in data and the result is
        // dropped.
        d.busy = false;
        if (d.status != 0 || !data.Contains(d)) yield break;
        // A pair solves the puzzle. Without a pair, using up the last throw resets the throws and
        // costs integrity; otherwise only the new dice are broadcast.
        if (pair) HostSolve(d);
        else if (d.progress >= ShadowRules.DiceThrows(d.depth))
        {
            d.progress = 0;
            HostError(d, actor);
        }
        Changed();
    }

    // Rufpegel fällt ab, sobald eine halbe Sekunde nicht gerufen wurde
    private void HostCallDecay()
    {
        var any = false;
        foreach (var d in data)
        {
            if (d.method != (int)ShadowMethod.Call || d.status != 0) continue;
            if (d.callLevel <= 0f || Time.time - d.lastCall < 0.5f) continue;
            d.callLevel = Mathf.Max(0f, d.callLevel - ShadowRules.CallDecay * Time.deltaTime);
            if ((int)d.callLevel != d.progress) { d.progress = (int)d.callLevel; any = true; }
        }
        callSend -= Time.unscaledDeltaTime;
        if (any) dirty = true;
        if (any && callSend <= 0f) { callSend = 0.3f; Broadcast(); }
    }
    private float callSend;

    /// <summary>
    /// Counts the set bits, e.g. 0b1011 gives 3; used for torn seals.
    /// </summary>
    private static int Bits(int v) { int c = 0; for (; v != 0; v >>= 1) c += v & 1; return c; }

    private void HostError(ShadowData d, int actor)
    {
        // Every faulty actor is recorded, because HostToll depends on who made the mistakes; at
        // integrity 0 the record becomes broken (status 2).
        d.integrity--;
        d.errorActors.Add(actor);
        HostFx(d, FxError);
        Plugin.Log.LogInfo($"[SelteRel][SCHATTEN] #{d.id} Fehler von Actor {actor}, Integrität {d.integrity}/{d.maxIntegrity}");
        if (d.integrity > 0) return;

        d.status = 2;
        HostFx(d, FxBroken);
        Plugin.Log.LogInfo($"[SelteRel][SCHATTEN] #{d.id} zerbrochen (Fehler von: {string.Join(",", d.errorActors)})");
        HostToll(d);
    }

    // Schattenzoll: zerbrochen - der Boss kassiert, außer Boss oder Paktierter waren unter den Fehlern
    private static void HostToll(ShadowData d)
    {
        var boss = BossState.Instance;
        var money = BossMoney.Instance;
        // No toll is paid without a boss, without money tracking, or with a factor of 0 or less.
        // If the boss or the pacted player made any of the mistakes, the boss receives nothing.
        if (boss == null || boss.BossActor < 0 || money == null || Plugin.ShadowTollFactor.Value <= 0f) return;
        if (d.errorActors.Contains(boss.BossActor)
            || (boss.PactedActor >= 0 && d.errorActors.Contains(boss.PactedActor))) return;
        // Example: value 1500 and factor 0.5 give a toll of 750.
        var toll = d.value * Plugin.ShadowTollFactor.Value;
        if (toll <= 0f) return;
        money.HostGrant(true, toll);
        Plugin.Log.LogInfo($"[SelteRel][SCHATTEN] #{d.id} Schattenzoll: Boss bekommt ${Mathf.RoundToInt(toll)}");
    }

    private void HostSolve(ShadowData d)
    {
        // The status is set immediately so further actions are rejected while the spawn waits.
        d.status = 1;
        HostFx(d, FxSolved);
        StartCoroutine(SpawnReal(d));
    }

    private IEnumerator SpawnReal(ShadowData d)
    {
        yield return new WaitForSeconds(0.6f); // erst der Blitz, dann die Gestalt
        var pr = ShadowParts.FindPrefab(d.path);
        if (pr == null) { Plugin.Log.LogWarning("[SelteRel][SCHATTEN] Vorlage fehlt: " + d.path); yield break; }
        // Inside a room it is created as a room object, not tied to the host's own player; offline
        // it is instantiated locally.
        GameObject go = PhotonNetwork.InRoom
            ? PhotonNetwork.InstantiateRoomObject(pr.ResourcePath, d.pos, d.rot)
            : Instantiate(pr.Prefab, d.pos, d.rot);
        if (go == null) { Plugin.Log.LogWarning("[SelteRel][SCHATTEN] Wertsache nicht erzeugt"); yield break; }
        var valuable = go.GetComponent<ValuableObject>();
        if (valuable == null) yield break;
        Acc.Set(valuable, "dollarValueOverride", d.value);
        var until = Time.unscaledTime + 15f;
        // Waits up to 15 s of unscaled time for the valuable to apply the override value, then one
        // more frame before the final value is read.
        while (valuable != null && !Acc.Get<bool>(valuable, "dollarValueSet", false) && Time.unscaledTime < until)
            yield return null;
        yield return null;
        var rd = RoundDirector.instance;
        if (rd != null && valuable != null)
            Acc.Set(rd, "haulGoalMax",
                Mathf.Max(0, Acc.Get<int>(rd, "haulGoalMax", 0) - (int)Acc.Get<float>(valuable, "dollarValueCurrent", d.value)));
        Plugin.Log.LogInfo($"[SelteRel][SCHATTEN] #{d.id} gelöst: {pr.PrefabName} erscheint, Wert {d.value}");

        // Schattenzeichen: mit dem Upgrade wird die Wertsache als Boss-Objekt geführt
        if (valuable != null && Stage(Upgrade.ShadowMark) > 0 && BossMoney.Instance != null)
        {
            var pg = valuable.GetComponent<PhysGrabObject>();
            if (pg != null && BossMoney.Instance.HostTrack(pg))
                Plugin.Log.LogInfo($"[SelteRel][SCHATTEN] #{d.id} trägt das Schattenzeichen (Boss-Objekt)");
        }
    }

    // ----------------- Darstellung -----------------
    private void HostFx(ShadowData d, int fx)
    {
        // Others receive the event and the host plays it itself, so every machine sees the same
        // effect.
        if (PhotonNetwork.InRoom)
            PhotonNetwork.RaiseEvent(Ev, new object[] { MsgFx, d.id, fx }, new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
        Fx(d.id, fx);
    }

    private void Changed()
    {
        // On the host, views read data directly.
        known = data;
        dirty = true;
        Broadcast();
    }

    private void Broadcast()
    {
        if (!PhotonNetwork.InRoom) return;
        // The field order here defines the indices OnEvent reads, 0 to 13, and both sides must
        // stay aligned.
        var rows = data.Select(d => new object[]
        {
            d.id, d.path, d.pos, d.rot, d.kx, d.kz, d.method, d.integrity, d.maxIntegrity,
            d.status, d.progress, d.aux, d.depth, d.started,
        }).ToArray();
        // Upgrade-Stände per Kopie: auf dem Client liegen die Boss-eigenen Stände des Hosts
        PhotonNetwork.RaiseEvent(Ev, new object[] { MsgState, rows, (int[])stages.Clone() },
            new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
    }

    public void OnEvent(EventData e)
    {
        if (e.Code != Ev || e.CustomData is not object[] a || a.Length == 0) return;
        switch ((int)a[0])
        {
            case MsgState:
                // The host's own data is authoritative, so it ignores snapshots.
                if (Host) return;
                var list = new List<ShadowData>();
                foreach (object[] r in (object[])a[1])
                    list.Add(new ShadowData
                    {
                        id = (int)r[0], path = (string)r[1], pos = (Vector3)r[2], rot = (Quaternion)r[3], kx = (int)r[4], kz = (int)r[5],
                        method = (int)r[6], integrity = (int)r[7], maxIntegrity = (int)r[8], status = (int)r[9],
                        progress = (int)r[10], aux = (int)r[11],
                        depth = r.Length > 12 ? (int)r[12] : 0,
                        started = r.Length > 13 && r[13] is bool b && b,
                    });
                // Only as many stages are copied as both arrays hold.
                if (a.Length > 2 && a[2] is int[] sv)
                    for (var i = 0; i < stages.Length && i < sv.Length; i++) stages[i] = sv[i];
                known = list;
                dirty = true;
                break;
            case MsgAction:
                // The sender's actor number becomes the actor used for mistakes and the toll.
                if (Host) HostAction(e.Sender, (int)a[1], (int)a[2], (int)a[3], (int)a[4]);
                break;
            case MsgFx:
                Fx((int)a[1], (int)a[2]);
                break;
        }
    }

    private void Fx(int id, int fx)
    {
        // Effects for ids without a view are dropped.
        if (views.TryGetValue(id, out var v)) v.PlayFx(fx);
    }

    private void SyncViews()
    {
        dirty = false;
        foreach (var id in views.Keys.ToList())
            if (!known.Any(d => d.id == id)) { views[id].Destroy(); views.Remove(id); }
        foreach (var d in known)
        {
            if (!views.TryGetValue(d.id, out var v))
            {
                // New views are created only for unsolved records; existing views still receive
                // Apply, even after the record is solved or broken.
                if (d.status != 0) continue; // gelöst erscheint die echte Wertsache
                v = ShadowView.Create(d);
                if (v == null) { dirty = true; continue; }
                views[d.id] = v;
            }
            v.Apply(d);
        }
    }
}
