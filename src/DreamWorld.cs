/*
 * Update starts the Build coroutine once for each generated level, keyed by the LevelGenerator
 * instance id, and tears the copy down when no level runs. Build fills the static Rooms list and
 * only then sets Ready, which Dreamer waits for before anyone can fall asleep. The static helpers
 * find the copy above a dream position, map dream positions back to the real level and switch
 * which copy's renderers and lights are on.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SelteRel
{
    // Traumwelt: jeder aktive Raum der Ebene wird als Kopie 500 m höher aufgebaut, die Räume
    // nebeneinander in einem Raster aus 80-m-Feldern. Gebaut wird ein Raum pro Frame.

    internal class DreamWorld : MonoBehaviour
    {
        public static DreamWorld Instance;
        /// <summary>
        /// Linear search that returns null when no copy was built for the module.
        /// </summary>
        public static DreamRoom Get(Module module) => Rooms.FirstOrDefault(r => r.module == module);
        public static bool Ready;

        // Der Raum, über dessen Grundfläche ein Traumpunkt liegt
        public static DreamRoom RoomAt(Vector3 dreamPos)
        {
            DreamRoom best = null;
            // The nearest horizontal center wins, within 40 m (1600 is 40 squared) and 60 m
            // vertically. A point 30 m sideways and 10 m below a center qualifies; one 45 m
            // sideways does not.
            float bestSq = 1600f;
            foreach (DreamRoom room in Rooms)
            {
                // Modules destroyed since the build compare equal to null and are passed over.
                if (room.module == null) continue;
                Vector3 center = room.module.transform.position + room.offset;
                float sq = (new Vector3(center.x, 0, center.z) - new Vector3(dreamPos.x, 0, dreamPos.z)).sqrMagnitude;
                if (Mathf.Abs(dreamPos.y - center.y) < 60f && sq < bestSq) { bestSq = sq; best = room; }
            }
            return best;
        }

        // Traumkoordinate wieder auf die echte Ebene umrechnen
        public static Vector3 ToReal(Vector3 pos)
        {
            DreamRoom r = RoomAt(pos);
            // Positions over no copy come back unchanged.
            return r == null ? pos : pos - r.offset;
        }

        public static void Show(DreamRoom room)
        {
            // Passing null, or a room not in the list, hides every copy.
            foreach (var r in Rooms) SetVisible(r, r == room);
        }

        public static void HideAll()
        {
            foreach (var r in Rooms) SetVisible(r, false);
        }

        static void SetVisible(DreamRoom r, bool on)
        {
            foreach (var rend in r.renderers) if (rend != null) rend.enabled = on;
            foreach (var l in r.lights) if (l != null) l.enabled = on;
        }

        void Awake() { Instance = this; }

        void Update()
        {
            if (!SemiFunc.RunIsLevel())
            {
                // Clearing builtFor makes even the same generator instance count as new
                // afterwards.
                if (worldRoot != null || Rooms.Count > 0) Teardown();
                builtFor = 0;
                return;
            }
            LevelGenerator lg = LevelGenerator.Instance;
            // No second build starts while one runs. The id is recorded only once a build can
            // begin.
            if (lg == null || !lg.Generated || building) return;
            int id = lg.GetInstanceID();
            if (id == builtFor) return;
            builtFor = id;
            StartCoroutine(Build());
        }

        void Teardown()
        {
            Ready = false;
            Rooms.Clear();
            if (worldRoot != null) Destroy(worldRoot);
            worldRoot = null;
            OutOfBodyController.ForgetReplicas();
        }

        IEnumerator Build()
        {
            building = true;
            // Old rooms are cleared before the wait, so Ready stays false for the whole build.
            Teardown();
            yield return new WaitForSeconds(2f); // Spawns und Synchronisation abwarten

            if (!SemiFunc.RunIsLevel()) { building = false; yield break; }
            worldRoot = new GameObject("SelteRel_Traumwelt");
            // Sorting by position rounded to 0.1 m ties each module's grid cell to the layout
            // rather than to the order FindObjectsOfType returns.
            List<Module> modules = FindObjectsOfType<Module>()
                .Where(m => m != null && m.gameObject.activeInHierarchy)
                .OrderBy(m => Mathf.Round(m.transform.position.x * 10f))
                .ThenBy(m => Mathf.Round(m.transform.position.z * 10f))
                .ToList();
            RoomVolume[] volumes = FindObjectsOfType<RoomVolume>();
            float start = Time.realtimeSinceStartup;
            CollisionCopy.ResetCounts();
            for (int i = 0; i < modules.Count; i++)
            {
                // A Teardown from Update during a pause leaves worldRoot null, and the build stops
                // here.
                if (worldRoot == null) { building = false; yield break; }
                Module m = modules[i];
                // There are six cells per row: i = 7 gives column 1, row 1, that is (80, 0, 80).
                Vector3 dreamPos = new Vector3((i % 6) * 80f, 0f, (i / 6) * 80f);
                // Moves the module into its cell and 500 up. A module at x = 12 in the cell at x =
                // 80 gets offset.x = 68.
                Vector3 offset = new Vector3(dreamPos.x - m.transform.position.x, 500f, dreamPos.z - m.transform.position.z);
                Rooms.Add(OutOfBodyController.BuildForDream(m, worldRoot.transform, offset, volumes));
                yield return null; // eine Frame-Verschnaufpause pro Raum
            }
            Physics.SyncTransforms(); // Kollision der fertigen Kopien sofort gültig machen
            Ready = true;
            building = false;
            Plugin.Log.LogInfo($"[SelteRel][DREAM] Traumwelt fertig: {Rooms.Count} Räume in {Time.realtimeSinceStartup - start:0.0} s");
            Plugin.Log.LogInfo($"[SelteRel][COL] Mesh-Kollision: {CollisionCopy.Direct} direkt, {CollisionCopy.Rebuilt} aus Grafikdaten, {CollisionCopy.Boxed} Quader");
        }

        GameObject worldRoot;
        int builtFor;
        bool building;

        public static readonly List<DreamRoom> Rooms = new List<DreamRoom>();
    }
}
