/*
 * Rewinds a level's world state on the host by recording it every half second and later restoring
 * the record closest to ten seconds ago. Update calls Capture, which walks the round's physics
 * objects, the spawned enemies and the extraction points. It stores poses, velocities, values,
 * health, state-machine values, extraction states and money in a World record. HostRewind picks a
 * record and starts the Restore coroutine, which destroys, moves, respawns and despawns objects
 * over several frames. Restore then packs the shared values into an object array, raises it to the
 * other players and applies it locally through ApplyShared; clients apply it in OnEvent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace SelteRel;

/// <summary>
/// Weltzeit: der Host speichert laufend den Stand der Runde und stellt auf den vor zehn Sekunden zurück.
/// Gespeichert werden die Lage und der Zustand jedes Gegenstands, jedes Gegners und jeder Extraktion sowie
/// der Geldstand. Werte, Lebenspunkte, Sperren und Abschlusswertung gehen nach der Rücksetzung als
/// Nachricht an die Mitspieler.
/// </summary>
internal class WorldRewind : MonoBehaviour, IOnEventCallback
{
    /// <summary>
    /// Photon event code used both when raising the world payload and when filtering it in OnEvent,
    /// so both sides must agree on it.
    /// </summary>
    public const byte EvWorld = 177;

    /// <summary>Wie viele Sekunden zurückgegangen wird.</summary>
    private const float Back = 10f;

    /// <summary>Abstand zwischen zwei Aufnahmen.</summary>
    private const float Step = 0.5f;

    /// <summary>Wie lange Aufnahmen höchstens aufbewahrt werden.</summary>
    private const float Keep = 14f;

    /// <summary>
    /// Set in Awake and cleared in OnDestroy only if it still points to this component, so a newer
    /// instance is not overwritten.
    /// </summary>
    public static WorldRewind Instance;

    /// <summary>
    /// Records are appended in time order, so index 0 is always the oldest; Update trims it to Keep
    /// seconds, about 28 to 29 records at one per Step.
    /// </summary>
    private readonly List<World> history = new List<World>();

    /// <summary>Seit wann dieser Gegenstand auf der Karte ist.</summary>
    private readonly Dictionary<PhysGrabObject, float> firstSeen = new Dictionary<PhysGrabObject, float>();

    /// <summary>
    /// Counts down in unscaled time, so recording continues while the game's time scale is changed
    /// or zero; it starts at zero, so the first recording frame captures at once.
    /// </summary>
    private float timer;

    private void Awake()
    {
        // Registering with Photon makes OnEvent receive the world payload; OnDestroy must
        // unregister it again.
        Instance = this;
        PhotonNetwork.AddCallbackTarget(this);
    }

    private void OnDestroy()
    {
        PhotonNetwork.RemoveCallbackTarget(this);
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// Only the host or a single player records, and only once the level has been generated and a
    /// round director exists; Capture relies on RoundDirector.instance being non-null.
    /// </summary>
    private static bool Recording =>
        SemiFunc.RunIsLevel() && SemiFunc.IsMasterClientOrSingleplayer()
        && LevelGenerator.Instance != null && LevelGenerator.Instance.Generated
        && RoundDirector.instance != null;

    private void Update()
    {
        // Leaving a level or losing host status clears all records, so a later rewind cannot
        // restore objects from a previous level.
        if (!Recording)
        {
            history.Clear();
            firstSeen.Clear();
            return;
        }

        timer -= Time.unscaledDeltaTime;
        if (timer > 0f) return;
        // The timer is reset to Step rather than increased by it, so any frame overshoot is
        // dropped instead of carried over.
        timer = Step;

        try
        {
            // A failed capture is logged and skipped, leaving a gap in history rather than
            // stopping recording.
            history.Add(Capture());
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[SelteRel][REWIND] Aufnahme fehlgeschlagen: {e.Message}");
        }

        // With Back at 10 s and a tolerance of 1.5 s, HostRewind only needs records from 8.5 to
        // 11.5 s ago; keeping 14 s leaves a margin above that.
        while (history.Count > 0 && history[0].t < Time.unscaledTime - Keep)
            history.RemoveAt(0);
    }

    // ------------------------------------------------------------------ Aufnahme

    private static bool Skip(PhysGrabObject p) =>
        p == null || Acc.Get<bool>(p, "isPlayer", false) || Acc.Get<bool>(p, "isEnemy", false)
        || p.GetComponent<SoulCrystal>() != null || p.GetComponent<SoulPiece>() != null
        || p.transform.position.y > 250f
        || Compat.IsPhantom(p);

    /// <summary>
    /// Lazy iterator over the objects Capture and Restore handle, filtered by Skip, which drops
    /// players, enemies, soul crystal and soul piece objects, objects above a height of 250 and
    /// phantoms; callers that destroy objects copy it into a list first.
    /// </summary>
    private static IEnumerable<PhysGrabObject> AllObjects()
    {
        // Die Liste der Runde, sonst alle Gegenstände der Szene.
        var list = RoundDirector.instance != null ? Acc.Get<List<PhysGrabObject>>(RoundDirector.instance, "physGrabObjects") : null;
        if (list != null)
        {
            foreach (var p in list)
                if (!Skip(p)) yield return p;
            yield break;
        }

        foreach (var p in UnityEngine.Object.FindObjectsOfType<PhysGrabObject>())
            if (!Skip(p)) yield return p;
    }

    /// <summary>Die Zweige einer Maschine, die den eigenen Zustand als Zahl haben, nach Maschinen-Art gesucht und zwischengespeichert.</summary>
    private static readonly Dictionary<Type, (MethodInfo update, FieldInfo state)> machineCache =
        new Dictionary<Type, (MethodInfo, FieldInfo)>();

    /// <summary>
    /// Returns a cached pair for a component type: the UpdateState method and the enum field
    /// currentState, or both null if the type lacks either, so reflection runs once per type and
    /// failures are cached too.
    /// </summary>
    private static (MethodInfo update, FieldInfo state) MachineOf(Type t)
    {
        if (machineCache.TryGetValue(t, out var cached)) return cached;

        var f = Acc.FieldOf(t, "currentState");
        MethodInfo update = null;
        if (f != null && f.FieldType.IsEnum)
        {
            update = Acc.MethodOf(t, "UpdateState", new[] { f.FieldType });
            // A state field without a matching UpdateState(enum) method is dropped, so a non-null
            // field always comes with a non-null method.
            if (update == null) f = null;
        }
        else f = null;

        cached = (update, f);
        machineCache[t] = cached;
        return cached;
    }

    /// <summary>
    /// Builds one World record from the live scene; it also stamps each object's first-seen time,
    /// which Restore uses to tell later arrivals from older objects.
    /// </summary>
    private World Capture()
    {
        var w = new World { t = Time.unscaledTime };

        // Ab und zu verschwundene Gegenstände aus der Liste nehmen.
        if (firstSeen.Count > 0 && UnityEngine.Random.value < 0.05f)
            foreach (var p in new List<PhysGrabObject>(firstSeen.Keys))
                if (p == null) firstSeen.Remove(p);

        foreach (var p in AllObjects())
        {
            // Only the first capture that sees an object sets its time; later captures leave it
            // unchanged.
            if (!firstSeen.ContainsKey(p)) firstSeen[p] = w.t;

            var s = new ObjSnap { obj = p, name = p.gameObject.name, pos = p.transform.position, rot = p.transform.rotation };
            // Kinematic bodies keep zero velocity in the record, and Place restores velocity only
            // on non-kinematic bodies.
            if (p.rb != null && !p.rb.isKinematic)
            {
                s.vel = p.rb.linearVelocity;
                s.ang = p.rb.angularVelocity;
            }

            var v = p.GetComponent<ValuableObject>();
            if (v != null)
            {
                s.valuable = true;
                s.valOrig = Acc.Get<float>(v, "dollarValueOriginal");
                s.valCur = Acc.Get<float>(v, "dollarValueCurrent");
            }

            var eq = p.GetComponent<ItemEquippable>();
            if (eq != null && eq.IsEquipped())
            {
                s.equipped = true;
                // Owner id defaults to -1 when unreadable; Restore treats any value not above zero
                // as "use the local player".
                s.ownerView = Acc.Get<int>(eq, "ownerPlayerId", -1);
            }

            w.objs.Add(s);
        }

        var director = EnemyDirector.instance;
        if (director != null)
            foreach (var ep in director.enemiesSpawned)
            {
                // Enemies that are null, phantoms or have no resolvable Enemy are left out
                // entirely, so Restore will not touch them.
                if (ep == null || Compat.IsPhantom(ep)) continue;
                var e = SoulEffects.En(ep);
                if (e == null) continue;

                var es = new EnemySnap { ep = ep, spawned = Acc.Get<bool>(ep, "Spawned"), pos = e.transform.position, rot = e.transform.rotation, state = e.CurrentState };
                var hp = e.GetComponent<EnemyHealth>() ?? ep.GetComponentInChildren<EnemyHealth>(true);
                // Missing health defaults to 1 and orbs to 0, so an enemy without an EnemyHealth
                // counts as alive once spawned.
                es.health = hp != null ? Acc.Get<int>(hp, "healthCurrent", 1) : 1;
                es.orbs = hp != null ? Acc.Get<int>(hp, "spawnValuableCurrent", 0) : 0;
                // Alive means spawned and either no health component or health above zero and not
                // flagged dead; for example, spawned with health 0 counts as not alive.
                es.alive = es.spawned && (hp == null || es.health > 0 && !Acc.Get<bool>(hp, "dead"));

                // Innerer Zustand der Zustandsmaschinen an den Bauteilen des Gegners.
                foreach (var comp in ep.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    // The Enemy component is skipped because its state is kept separately in
                    // state.
                    if (comp == null || comp is Enemy) continue;
                    var (update, st) = MachineOf(comp.GetType());
                    // The current value of each state field is stored as a boxed enum and compared
                    // against the live value in RestoreStates.
                    if (st != null) es.machines.Add((comp, update, st, st.GetValue(comp)));
                }

                w.enemies.Add(es);
            }

        // Extraktionen und Abschlusswertung.
        var rd = RoundDirector.instance;
        // rd is non-null here because Recording requires it before Update calls Capture.
        var listed = Acc.Get<List<GameObject>>(rd, "extractionPointList");
        if (listed != null)
            foreach (var go in listed)
            {
                var ex = go != null ? go.GetComponent<ExtractionPoint>() : null;
                if (ex == null) continue;
                w.exts.Add(new ExtSnap { point = ex, state = Acc.Get<ExtractionPoint.State>(ex, "currentState"), locked = ex.isLocked });
            }

        w.currency = SemiFunc.StatGetRunCurrency();
        w.runHaul = SemiFunc.StatGetRunTotalHaul();
        w.rdTotalHaul = Acc.Get<int>(rd, "totalHaul");
        w.completed = Acc.Get<int>(rd, "extractionPointsCompleted");
        w.surplus = Acc.Get<int>(rd, "extractionPointSurplus");
        w.active = Acc.Get<bool>(rd, "extractionPointActive");
        w.allDone = Acc.Get<bool>(rd, "allExtractionPointsCompleted");
        w.deduction = rd.extractionPointDeductionDone;
        w.current = Acc.Get<ExtractionPoint>(rd, "extractionPointCurrent");
        return w;
    }

    // ------------------------------------------------------------------ Rücksetzung

    public void HostRewind()
    {
        // Only the host or single player may rewind; clients only receive the result through
        // OnEvent.
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

        var target = Time.unscaledTime - Back;
        World best = null;
        // Records further than 1.5 s from the target are ignored; for example, at time 100 the
        // target is 90 and a record at 90.2 wins with a difference of 0.2; on a tie the earlier
        // record wins because the comparison is strict.
        var bestDiff = 1.5f;
        foreach (var w in history)
        {
            var d = Mathf.Abs(w.t - target);
            if (d < bestDiff) { bestDiff = d; best = w; }
        }
        // If recording started less than 8.5 s ago, no record qualifies and nothing is changed.
        if (best == null)
        {
            Plugin.Log.LogInfo("[SelteRel][REWIND] Welt: kein Stand von vor 10 s");
            return;
        }

        // Der alte Verlauf passt danach nicht mehr, der nächste Zeitsprung soll von jetzt aus zählen.
        history.Clear();
        // Restoring runs as a coroutine because despawned enemies need a frame before Spawn and
        // moved objects need time to settle.
        StartCoroutine(Restore(best));
    }

    /// <summary>
    /// Restores in stages: removal and placement, enemies, extraction points, money and the shared
    /// payload, then one frame, then a late pass after 0.8 s and a repeated value send after a
    /// further 1.2 s.
    /// </summary>
    private IEnumerator Restore(World w)
    {
        var respawned = new List<(GameObject go, ObjSnap snap)>();
        var lateEquipped = new List<ObjSnap>();

        int moved = 0, kept = 0, removed = 0;

        // Was der gespeicherte Stand nicht kennt und erst danach aufgetaucht ist, wird entfernt;
        // ausgerüstete Gegenstände bleiben.
        var known = new HashSet<PhysGrabObject>();
        foreach (var s in w.objs) if (s.obj != null) known.Add(s.obj);
        // The live objects are copied first because destroying objects while iterating could
        // change the round's own list.
        foreach (var p in new List<PhysGrabObject>(AllObjects()))
        {
            if (known.Contains(p)) continue;
            // Objects first seen at or before the record time are kept even if absent from it; the
            // 0.01 tolerance covers objects stamped by that same capture, while objects never
            // captured have no entry and are removed.
            if (firstSeen.TryGetValue(p, out var t0) && t0 <= w.t + 0.01f) continue;
            var eq = p.GetComponent<ItemEquippable>();
            if (eq != null && eq.IsEquipped()) continue;
            try { p.DestroyPhysGrabObject(); removed++; }
            catch (Exception e) { Plugin.Log.LogWarning($"{LogTag} Entfernen: {e.Message}"); }
        }
        var values = new List<(int, float, float)>();

        foreach (var s in w.objs)
        {
            if (s.obj == null)
            {
                // Objects held at record time and since destroyed are respawned later near their
                // owner rather than at the stored pose.
                if (s.equipped) { lateEquipped.Add(s); continue; }

                var go = Respawn(s.name, s.pos, s.rot);
                // Respawned objects are placed and valued again in the late pass, since the new
                // object may not be ready yet; kept counts only successful respawns.
                if (go != null) { respawned.Add((go, s)); kept++; }
                continue;
            }

            var eq = s.obj.GetComponent<ItemEquippable>();
            // Items held at record time or held now are not moved, so a rewind never pulls an item
            // from a player's hands.
            if (s.equipped) continue; // in der Hand, nicht antasten

            if (eq != null && eq.IsEquipped()) continue;

            Place(s.obj, s);
            moved++;
            if (s.valuable)
            {
                SetValue(s.obj, s.valOrig, s.valCur);
                // Each restored value is also queued with the object's view id, 0 if it has none,
                // for the payload sent to clients.
                values.Add((ViewOf(s.obj), s.valOrig, s.valCur));
            }
        }

        // ---- Gegner.

        var respawnEnemies = new List<EnemySnap>();
        var enemyHp = new List<(int view, int hp)>();

        foreach (var es in w.enemies)
        {
            if (es.ep == null) continue;
            var en = SoulEffects.En(es.ep);
            if (en == null) continue;

            var hp = en.GetComponent<EnemyHealth>() ?? es.ep.GetComponentInChildren<EnemyHealth>(true);
            var nowSpawned = Acc.Get<bool>(es.ep, "Spawned");
            var nowAlive = nowSpawned && (hp == null || Acc.Get<int>(hp, "healthCurrent", 1) > 0 && !Acc.Get<bool>(hp, "dead"));

            try
            {
                // Die Zahl der Fundstücke, die der Gegner beim Tod fallen lässt, wird immer zurückgesetzt.
                if (hp != null) Acc.Set(hp, "spawnValuableCurrent", es.orbs);

                // Four cases: alive then and now are moved and restored; alive then but dead now
                // are revived and queued for respawn; not spawned then but spawned now are
                // despawned; any other case changes only the orb count.
                if (es.alive && nowAlive)
                {
                    en.EnemyTeleported(es.pos);
                    if (hp != null) Acc.Set(hp, "healthCurrent", es.health);
                    RestoreStates(en, es);
                }
                else if (es.alive && !nowAlive)
                {
                    // Gestorben: Leben zurücksetzen, abziehen und nach einem Bild neu aufstellen.
                    if (hp != null)
                    {
                        // Health is raised to at least 1 and the dead flags are cleared so the
                        // later Spawn call starts from a living enemy.
                        Acc.Set(hp, "healthCurrent", Mathf.Max(1, es.health));
                        Acc.Set(hp, "dead", false);
                        Acc.Set(hp, "deadImpulse", false);
                    }
                    if (nowSpawned) es.ep.Despawn();
                    respawnEnemies.Add(es);
                }
                else if (!es.spawned && nowSpawned)
                {
                    // War damals nicht aufgestellt, steht aber jetzt: wird abgezogen.
                    if (hp != null && Acc.Get<int>(hp, "healthCurrent", 1) <= 0) Acc.Set(hp, "healthCurrent", 1);
                    es.ep.Despawn();
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"{LogTag} Gegner {es.ep.enemyName}: {e.Message}"); }

            var view = es.ep.GetComponent<PhotonView>();
            // Only enemies alive at record time send their health to clients.
            if (view != null && es.alive) enemyHp.Add((view.ViewID, es.health));
        }

        var locks = new List<(int view, bool locked)>();
        foreach (var es in w.exts)
        {
            if (es.point == null) continue;

            var now = Acc.Get<ExtractionPoint.State>(es.point, "currentState");
            // Target maps the recorded state to the wanted one; applying only when it differs
            // avoids re-triggering a point already in that state.
            var want = Target(es.state, now);
            // Idle is never applied. A point that was idle then keeps whatever state it has now.
            // Surplus yields want == now, so nothing is set either.
            if (want != now && want != ExtractionPoint.State.Idle)
            {
                try { SetState(es.point, want); }
                catch (Exception e) { Plugin.Log.LogWarning($"{LogTag} Extraktion: {e.Message}"); }
                Plugin.Log.LogInfo($"{LogTag} Extraktion {es.point.name}: {now} -> {want}");
            }

            // Die Sperre wird an alle Mitspieler verteilt.
            var view = es.point.GetComponent<PhotonView>();
            // Lock state is sent for every point, with view id 0 when the point has no PhotonView.
            locks.Add((view != null ? view.ViewID : 0, es.locked));
        }

        // ---- Geldstand.

        int nowMoney = SemiFunc.StatGetRunCurrency();
        // Currency and total haul are written only when they differ from the record; the UI is
        // refreshed either way.
        if (nowMoney != w.currency)
            SemiFunc.StatSetRunCurrency(w.currency);
        if (SemiFunc.StatGetRunTotalHaul() != w.runHaul)
            SemiFunc.StatSetRunTotalHaul(w.runHaul);
        if (CurrencyUI.instance != null) CurrencyUI.instance.FetchCurrency();

        // ---- Werte, Lebenspunkte, Sperren und Abschlusswertung gehen an die Mitspieler.

        var currentView = w.current != null ? w.current.GetComponent<PhotonView>() : null;
        // The round flag is true, so the payload carries the extraction summary and the view id of
        // the current point, or 0 if it has none.
        var payload = Pack(values, enemyHp, locks, true, w, currentView != null ? currentView.ViewID : 0);
        if (PhotonNetwork.InRoom)
            PhotonNetwork.RaiseEvent(EvWorld, payload, new RaiseEventOptions { Receivers = ReceiverGroup.Others }, ExitGames.Client.Photon.SendOptions.SendReliable);
        // The host applies the same payload itself, passing the recorded current point directly so
        // no view lookup is needed.
        ApplyShared(payload, w.current);

        Plugin.Log.LogInfo($"{LogTag} Welt zurück: {moved} Objekte versetzt, {kept} wiederhergestellt, {removed} entfernt, Geld {nowMoney} -> {w.currency}, Extraktionen fertig {w.completed}");

        // Waiting one frame lets the despawns above take effect before Spawn is called.
        yield return null; // ein Bild abwarten

        // ---- Gestorbene Gegner neu aufstellen.

        foreach (var es in respawnEnemies)
        {
            if (es.ep == null) continue;
            try
            {
                // Spawn is called through reflection on each enemy revived above.
                AccessTools.Method(typeof(EnemyParent), "Spawn").Invoke(es.ep, null);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"{LogTag} Wiederbeleben: {e.Message}"); }
        }

        // After 0.8 s of real time, objects knocked away again are re-placed; the threshold of 0.5
        // on the squared distance is about 0.71 m.
        yield return new WaitForSecondsRealtime(0.8f);

        var late = new List<(int, float, float)>();
        foreach (var s in w.objs)
        {
            if (s.obj == null || s.equipped) continue;
            var eq = s.obj.GetComponent<ItemEquippable>();
            if (eq != null && eq.IsEquipped()) continue;
            if ((s.obj.transform.position - s.pos).sqrMagnitude > 0.5f) Place(s.obj, s);
        }

        foreach (var (go, snap) in respawned)
        {
            if (go == null) continue;
            var p = go.GetComponent<PhysGrabObject>();
            if (p != null) Place(p, snap);
            if (snap.valuable && p != null)
            {
                SetValue(p, snap.valOrig, snap.valCur);
                late.Add((ViewOf(p), snap.valOrig, snap.valCur));
            }
        }

        // In der Hand Gewesenes kommt beim Besitzer wieder.
        foreach (var s in lateEquipped)
        {
            // The owner is looked up by view id; with no valid id the local player is used, and
            // with no owner found the recorded position is used.
            var owner = s.ownerView > 0 ? PhotonView.Find(s.ownerView)?.GetComponent<PlayerAvatar>() : PlayerAvatar.instance;
            // Items are spawned 0.6 m in front of and 0.8 m above the owner with no rotation; they
            // are not re-equipped.
            var pos = owner != null ? owner.transform.position + owner.transform.forward * 0.6f + Vector3.up * 0.8f : s.pos;
            Respawn(s.name, pos, Quaternion.identity);
        }

        // Neu aufgestellte Gegner an ihren Platz, mit ihren Lebenspunkten und Zuständen.
        foreach (var es in respawnEnemies)
        {
            if (es.ep == null) continue;
            var en = SoulEffects.En(es.ep);
            if (en == null) continue;
            // Revived enemies are moved, given their recorded health and state machines only now,
            // after Spawn has run in the earlier frame.
            en.EnemyTeleported(es.pos);
            var hp = en.GetComponent<EnemyHealth>() ?? es.ep.GetComponentInChildren<EnemyHealth>(true);
            if (hp != null) Acc.Set(hp, "healthCurrent", es.health);
            RestoreStates(en, es);
        }

        // Values of respawned valuables are sent in a value-only payload, since clients only know
        // their new view ids now.
        if (late.Count > 0) SendValues(late);

        yield return new WaitForSecondsRealtime(1.2f);

        // After a further 1.2 s the respawned values are set and sent a second time.
        if (late.Count > 0)
        {
            // Die Werte der neu erzeugten Fundstücke noch einmal setzen und senden.
            foreach (var (go, snap) in respawned)
            {
                var p = go != null ? go.GetComponent<PhysGrabObject>() : null;
                if (p != null && snap.valuable) SetValue(p, snap.valOrig, snap.valCur);
            }
            SendValues(late);
        }
    }

    /// <summary>Ziel beim Zurücksetzen: Ruhe und aktiv bleiben, Überschuss behält den jetzigen Zustand, alles andere wird Erfolg.</summary>
    private static ExtractionPoint.State Target(ExtractionPoint.State then, ExtractionPoint.State now)
    {
        switch (then)
        {
            case ExtractionPoint.State.Idle: return ExtractionPoint.State.Idle;
            case ExtractionPoint.State.Active: return ExtractionPoint.State.Active;
            case ExtractionPoint.State.Surplus: return now;
            default: return ExtractionPoint.State.Success;
        }
    }

    /// <summary>
    /// Clears the point's pending-state fields, then triggers the state change on all players
    /// through the RPC, or calls the RPC method directly with an empty message info in single
    /// player.
    /// </summary>
    private static void SetState(ExtractionPoint point, ExtractionPoint.State state)
    {
        Acc.Set(point, "settingState", false);
        Acc.Set(point, "stateSetTo", ExtractionPoint.State.Idle);
        // Mehrspieler über den RPC an alle, sonst direkter Aufruf.
        if (SemiFunc.IsMultiplayer())
        {
            var pv = point.GetComponent<PhotonView>();
            if (pv != null) pv.RPC("StateSetRPC", RpcTarget.All, new object[] { state });
            else return;
        }
        else AccessTools.Method(typeof(ExtractionPoint), "StateSetRPC").Invoke(point, new object[] { state, default(PhotonMessageInfo) });
    }

    /// <summary>
    /// Sets the enemy's state, zeroes its chase timer and calls UpdateState only on machines whose
    /// live value differs from the recorded one; errors are logged so a failing enemy does not stop
    /// Restore.
    /// </summary>
    private static void RestoreStates(Enemy en, EnemySnap es)
    {
        try
        {
            en.CurrentState = es.state;
            Acc.Set(en, "ChaseTimer", 0f);
            // Jede Zustandsmaschine, deren Zustand sich geändert hat, auf den gespeicherten zurücksetzen.
            foreach (var (comp, update, st, val) in es.machines)
                if (comp != null && !object.Equals(st.GetValue(comp), val))
                    update.Invoke(comp, new object[] { val });
        }
        catch (Exception e) { Plugin.Log.LogWarning($"{LogTag} Gegner-Zustand: {e.Message}"); }
    }

    private static void Place(PhysGrabObject p, ObjSnap s)
    {
        try
        {
            // Velocity is cleared before Teleport so old motion does not carry the object away
            // during the move.
            if (p.rb != null && !p.rb.isKinematic)
            {
                p.rb.linearVelocity = Vector3.zero;
                p.rb.angularVelocity = Vector3.zero;
            }
            p.Teleport(s.pos, s.rot);
            // Körper und Transform zusätzlich direkt setzen und die gespeicherte Bewegung übernehmen.
            if (p.rb != null)
            {
                // The body and transform are also set directly, after Teleport, and the recorded
                // velocities are put back on non-kinematic bodies.
                p.rb.position = s.pos;
                p.rb.rotation = s.rot;
                if (!p.rb.isKinematic)
                {
                    p.rb.linearVelocity = s.vel;
                    p.rb.angularVelocity = s.ang;
                }
            }
            p.transform.SetPositionAndRotation(s.pos, s.rot);
        }
        catch (Exception e) { Plugin.Log.LogWarning($"{LogTag} Versetzen: {e.Message}"); }
    }

    /// <summary>
    /// Returns the object's view id, or 0 for a null object or one without a PhotonView.
    /// </summary>
    private static int ViewOf(PhysGrabObject p)
    {
        var pv = p != null ? p.GetComponent<PhotonView>() : null;
        return pv != null ? pv.ViewID : 0;
    }

    /// <summary>
    /// Writes both dollar values and marks the value as set; objects without a ValuableObject are
    /// ignored.
    /// </summary>
    private static void SetValue(PhysGrabObject p, float orig, float cur)
    {
        var v = p != null ? p.GetComponent<ValuableObject>() : null;
        if (v == null) return;
        Acc.Set(v, "dollarValueOriginal", orig);
        Acc.Set(v, "dollarValueCurrent", cur);
        Acc.Set(v, "dollarValueSet", true);
    }

    // ------------------------------------------------------------------ Wiederbeschaffung

    /// <summary>Zuordnung von Vorlagennamen zu Ressourcenpfad und Prefab. Wird je Level neu aufgebaut.</summary>
    private static Dictionary<string, (string path, GameObject fallback)> prefabs;

    /// <summary>
    /// Instance id of the LevelGenerator the table was built for; 0 is used when no generator
    /// exists.
    /// </summary>
    private static int prefabsLevel = -1;

    /// <summary>
    /// The first reference with a given name wins; a failing Prefab access keeps the resource path
    /// with a null fallback.
    /// </summary>
    private static void Add(PrefabRef r)
    {
        if (r == null) return;
        var name = r.PrefabName;
        if (string.IsNullOrEmpty(name) || prefabs.ContainsKey(name)) return;
        GameObject obj = null;
        try { obj = r.Prefab; }
        catch { }
        prefabs[name] = (r.ResourcePath, obj);
    }

    /// <summary>
    /// Rebuilds the name table only when the LevelGenerator instance changes, from valuable tables
    /// of every size, item prefabs and the three enemy drop prefabs.
    /// </summary>
    private static void BuildPrefabs()
    {
        int lvl = LevelGenerator.Instance != null ? LevelGenerator.Instance.GetInstanceID() : 0;
        if (prefabs != null && prefabsLevel == lvl) return;

        prefabs = new Dictionary<string, (string, GameObject)>();
        prefabsLevel = lvl;

        // Alle Fundstücktafeln.
        foreach (var tables in Resources.FindObjectsOfTypeAll<LevelValuables>())
            foreach (var list in new[] { tables.tiny, tables.small, tables.medium, tables.big, tables.wide, tables.tall, tables.veryTall })
            {
                if (list == null) continue;
                foreach (var pr in list) Add(pr);
            }

        // Alle Geräte.
        foreach (var it in Resources.FindObjectsOfTypeAll<Item>()) Add(it.prefab);

        // Die Fundstücke, die Gegner fallen lassen.
        var am = AssetManager.instance;
        if (am != null)
            foreach (var go in new[] { am.enemyValuableSmall, am.enemyValuableMedium, am.enemyValuableBig })
                if (go != null && !prefabs.ContainsKey(go.name))
                    prefabs[go.name] = ("Valuables/" + go.name, go);
    }

    /// <summary>Erzeugt abgegangene Gegenstände neu. Gibt null, wenn keine Vorlage erreichbar ist.</summary>
    private static GameObject Respawn(string name, Vector3 pos, Quaternion rot)
    {
        BuildPrefabs();
        // Unity appends "(Clone)" to instantiated names, so "Vase(Clone)" becomes the table key
        // "Vase".
        string key = name.Replace("(Clone)", "").Trim();
        if (!prefabs.TryGetValue(key, out var pr))
        {
            Plugin.Log.LogInfo($"{LogTag} keine Vorlage für \"{key}\"");
            return null;
        }

        try
        {
            // Multiplayer spawns a room object by resource path so every player gets it; single
            // player instantiates the loaded prefab, returning null if none was loaded.
            if (SemiFunc.IsMultiplayer())
                return PhotonNetwork.InstantiateRoomObject(pr.path, pos, rot);
            return pr.fallback != null ? UnityEngine.Object.Instantiate(pr.fallback, pos, rot) : null;
        }
        catch (Exception e) { Plugin.Log.LogWarning($"{LogTag} {key} neu erzeugen: {e.Message}"); return null; }
    }

    // ------------------------------------------------------------------ Abgleich der Mitspieler

    /// <summary>
    /// Trägt alles, was die gemeinsame Runde beschreibt, in ein Objektfeld: Werte, Gegner-Leben, Sperren und Abschlusswertung.
    /// Die ersten acht Felder gibt es immer.
    /// </summary>
    private static object[] Pack(List<(int view, float orig, float cur)> values,
                                 List<(int view, int hp)> hps,
                                 List<(int view, bool locked)> locks,
                                 bool round, World w, int currentView)
    {
        var views = new int[values.Count];
        var orig = new float[values.Count];
        var cur = new float[values.Count];
        for (int i = 0; i < values.Count; i++) { views[i] = values[i].view; orig[i] = values[i].orig; cur[i] = values[i].cur; }

        var hpViews = new int[hps.Count]; var hpVal = new int[hps.Count];
        for (int i = 0; i < hps.Count; i++) { hpViews[i] = hps[i].view; hpVal[i] = hps[i].hp; }

        var lockViews = new int[locks.Count]; var isLocked = new bool[locks.Count];
        for (int i = 0; i < locks.Count; i++) { lockViews[i] = locks[i].view; isLocked[i] = locks[i].locked; }

        // Value-only payloads stop after the flag at index 7, which tells ApplyShared to skip the
        // round fields.
        if (!round || w == null)
            return new object[] { views, orig, cur, hpViews, hpVal, lockViews, isLocked, false };

        return new object[]
        {
            views, orig, cur, hpViews, hpVal, lockViews, isLocked, true,
            w.completed, w.allDone, w.active, currentView, w.surplus, w.rdTotalHaul, w.deduction
        };
    }

    /// <summary>
    /// Sends values only, with empty health and lock arrays, to the other players; outside a room
    /// it does nothing.
    /// </summary>
    private static void SendValues(List<(int view, float orig, float cur)> values)
    {
        if (!PhotonNetwork.InRoom) return;
        var d = Pack(values, new List<(int, int)>(), new List<(int, bool)>(), false, null, 0);
        PhotonNetwork.RaiseEvent(EvWorld, d, new RaiseEventOptions { Receivers = ReceiverGroup.Others }, ExitGames.Client.Photon.SendOptions.SendReliable);
    }

    /// <summary>
    /// Setzt Werte, Lebenspunkte, Sperren und, falls enthalten, die Abschlusswertung.
    /// </summary>
    /// <param name="currentHint">Die gerade gültige Extraktion, falls bekannt.</param>
    private static void ApplyShared(object[] d, ExtractionPoint currentHint = null)
    {
        var views = (int[])d[0]; var orig = (float[])d[1]; var cur = (float[])d[2];
        for (int i = 0; i < views.Length; i++)
        {
            var pv = PhotonView.Find(views[i]);
            if (pv != null) SetValue(pv.GetComponent<PhysGrabObject>(), orig[i], cur[i]);
        }

        var hpViews = (int[])d[3]; var hpVal = (int[])d[4];
        for (int i = 0; i < hpViews.Length; i++)
        {
            var pv = PhotonView.Find(hpViews[i]);
            var hp = pv != null ? pv.GetComponentInChildren<EnemyHealth>(true) : null;
            if (hp != null) Acc.Set(hp, "healthCurrent", hpVal[i]);
        }

        var lockViews = (int[])d[5]; var lockedArr = (bool[])d[6];
        for (int i = 0; i < lockViews.Length; i++)
        {
            var pv = PhotonView.Find(lockViews[i]);
            var ex = pv != null ? pv.GetComponent<ExtractionPoint>() : null;
            if (ex != null) ex.UpdateLock(lockedArr[i]);
        }

        // Round fields are applied only when index 7 is true.
        if (!(bool)d[7]) return;

        var rdLocal = RoundDirector.instance;
        if (rdLocal == null) return;
        Acc.Set(rdLocal, "extractionPointsCompleted", (int)d[8]);
        Acc.Set(rdLocal, "allExtractionPointsCompleted", (bool)d[9]);
        Acc.Set(rdLocal, "extractionPointActive", (bool)d[10]);
        int currentView = (int)d[11];
        // Ohne Hinweis wird die gültige Extraktion über ihre Ansicht gesucht.
        var current = currentHint;
        // Without a hint or a view id the director's current point is set to null.
        if (current == null && currentView != 0)
        {
            var pv = PhotonView.Find(currentView);
            current = pv != null ? pv.GetComponent<ExtractionPoint>() : null;
        }
        Acc.Set(rdLocal, "extractionPointCurrent", current);
        Acc.Set(rdLocal, "extractionPointSurplus", (int)d[12]);
        Acc.Set(rdLocal, "totalHaul", (int)d[13]);
        rdLocal.extractionPointDeductionDone = (bool)d[14];

        if (CurrencyUI.instance != null) CurrencyUI.instance.FetchCurrency();
    }

    /// <summary>
    /// Übernimmt auf den Mitspielern den vom Host verteilten Stand.
    /// </summary>
    public void OnEvent(ExitGames.Client.Photon.EventData e)
    {
        // Only payloads sent by the current master client are accepted, and the master itself
        // ignores them because it already applied the state locally.
        if (e.Code != EvWorld) return;
        if (PhotonNetwork.MasterClient == null || e.Sender != PhotonNetwork.MasterClient.ActorNumber) return;
        if (PhotonNetwork.IsMasterClient) return;
        // A malformed payload throws a cast error, which is logged instead of stopping event
        // handling.
        try { ApplyShared((object[])e.CustomData); }
        catch (Exception ex) { Plugin.Log.LogWarning($"{LogTag} Welt-Daten: {ex.Message}"); }
    }

    private const string LogTag = "[SelteRel][REWIND]";

    // ------------------------------------------------------------------ Stände

    private class ObjSnap
    {
        /// <summary>
        /// Can become null once the object is destroyed; Restore then respawns it by name.
        /// </summary>
        public PhysGrabObject obj;
        /// <summary>
        /// Stored at capture time because the object may be gone when Restore needs the name to
        /// respawn it.
        /// </summary>
        public string name;
        public Vector3 pos, vel, ang;
        public Quaternion rot;
        public bool valuable;
        public float valOrig, valCur;
        public bool equipped;
        /// <summary>
        /// View id of the owning player, or -1 when unreadable.
        /// </summary>
        public int ownerView;
    }

    private class EnemySnap
    {
        public EnemyParent ep;
        /// <summary>
        /// spawned comes from the enemy parent; alive also needs health above zero and no dead
        /// flag.
        /// </summary>
        public bool spawned, alive;
        public Vector3 pos;
        public Quaternion rot;
        public int health;
        public int orbs;
        /// <summary>
        /// Recorded Enemy.CurrentState, written back by RestoreStates.
        /// </summary>
        public EnemyState state;
        /// <summary>
        /// Each entry holds a component, its UpdateState method, its state field and the recorded
        /// value.
        /// </summary>
        public List<(UnityEngine.Component c, MethodInfo update, FieldInfo field, object val)> machines
            = new List<(UnityEngine.Component, MethodInfo, FieldInfo, object)>();
    }

    private class ExtSnap
    {
        public ExtractionPoint point;
        public ExtractionPoint.State state;
        public bool locked;
    }

    private class World
    {
        /// <summary>
        /// Unscaled capture time, compared with firstSeen times and with the rewind target.
        /// </summary>
        public float t;
        public int currency, runHaul, rdTotalHaul;
        public int completed, surplus;
        public bool active, allDone, deduction;
        /// <summary>
        /// The extraction point the round director had as current, sent to clients as its view id.
        /// </summary>
        public ExtractionPoint current;
        public List<ObjSnap> objs = new List<ObjSnap>();
        public List<EnemySnap> enemies = new List<EnemySnap>();
        public List<ExtSnap> exts = new List<ExtSnap>();
    }
}
