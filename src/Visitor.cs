/*
 * Drives one visitor character outside the front door: it spawns the main model and any extra
 * figures, moves them along the corridor in coroutines, and plays knocks, footsteps and door
 * shakes. Walk is the movement primitive that Arrive, Leave and Pace chain or step through.
 * Arrival, departure and door contact are reported to the corridor using GameDirector's state. The
 * model field is shared state: Clear and Leave destroy it, and the coroutines stop once it is
 * null.
 */
using System.Collections;
using UnityEngine;

namespace Waterline
{
    /// <summary>
    /// The visitor NPC. Spawned per visitor, walks the hall, stands at the door.
    /// Handles knocks, footsteps, departure and pacing.
    /// </summary>
    public class Visitor : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake, so the most recently awakened instance is the one other code reaches.
        /// </summary>
        public static Visitor I;
        /// <summary>
        /// Not serialized, so it has to be assigned from code; while it is null, arrivals,
        /// departures and door contacts go unrecorded.
        /// </summary>
        [System.NonSerialized] public CorridorDecay corridor;

        public GameObject model;
        public string baseName;
        /// <summary>
        /// Kept from Spawn so that Leave and Knock report the same stage the visitor arrived with.
        /// </summary>
        int arrivalStage;

        public static readonly Vector3 StandPos = new Vector3(0.05f, 0f, -4.95f);
        public static readonly Vector3 Stairs = new Vector3(-6.7f, 0f, -5.2f);
        public static readonly Vector3 Elevator = new Vector3(0.1f, 0f, -6f);
        public static readonly Vector3 Door10A = new Vector3(-3f, 0f, -5.95f);
        public static readonly Vector3 Door10B = new Vector3(3f, 0f, -5.95f);
        /// <summary>
        /// Knocks play from here; cat clips reuse its x and z at a height of 0.25.
        /// </summary>
        public static readonly Vector3 DoorPoint = new Vector3(0f, 1.2f, -4.18f);

        readonly System.Collections.Generic.List<GameObject> extras = new System.Collections.Generic.List<GameObject>();
        public System.Collections.Generic.IReadOnlyList<GameObject> Extras => extras;

        void Awake() { I = this; }

        /// <summary>
        /// Without a model, the voice falls back to 1.55 above StandPos.
        /// </summary>
        public Vector3 VoicePos => model ? model.transform.position + Vector3.up * 1.55f : StandPos + Vector3.up * 1.55f;

        public void Clear()
        {
            // Coroutines are stopped first so that a running Walk or Pace never touches the
            // destroyed model.
            StopAllCoroutines();
            if (model) Destroy(model); model = null;
            foreach (var e in extras) if (e) Destroy(e);
            extras.Clear();
        }

        public GameObject Spawn(string charName, string baseNm, int stage, float wet, Vector3 at, float yaw)
        {
            // Only one main model exists at a time; the extras are left alone.
            if (model) Destroy(model);
            baseName = baseNm; arrivalStage = stage;
            model = Library.Spawn(charName);
            model.name = "Visitor_" + baseNm;
            model.transform.position = at; model.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            Mutation.Apply(model, baseNm, stage, wet);
            var es = EyeShine.Attach(model, baseNm, stage);
            // Attach can return nothing, so the flag is set only when a component came back.
            if (es) es.atDoor = true;
            return model;
        }

        public GameObject SpawnExtra(string charName, string baseNm, int stage, Vector3 at, float yaw)
        {
            var g = Library.Spawn(charName); g.transform.position = at; g.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            // Extras get a fixed wetness of 0.8 and are tracked only so that Clear can remove
            // them.
            Mutation.Apply(g, baseNm, stage, 0.8f); EyeShine.Attach(g, baseNm, stage);
            extras.Add(g);
            return g;
        }

        /// <summary>Walk along the corridor centreline to the target.</summary>
        public IEnumerator Walk(Vector3 from, Vector3 to, bool wet, float speed = 0.85f, float heaviness = 1f)
        {
            if (model == null) yield break;
            // Example: from Stairs to StandPos, from.z is already on the z -5.2 line, so no exit
            // point is added; the x gap of 6.75 adds (0.05, 0, -5.2); then StandPos, giving two
            // legs.
            var path = new System.Collections.Generic.List<Vector3> { from };
            // hug the corridor line; if from is off the line, come out into the hall first
            if (Mathf.Abs(from.z - -5.2f) > 0.2f) path.Add(new Vector3(from.x, 0, -5.2f));
            if (Mathf.Abs(to.x - from.x) > 0.2f) path.Add(new Vector3(to.x, 0, -5.2f));
            path.Add(to);

            model.transform.position = from;
            float stepAcc = 0f; int stepIdx = 0;
            for (int i = 1; i < path.Count; i++)
            {
                var a = path[i - 1]; var b = path[i];
                float len = Vector3.Distance(a, b);
                // Skipping near-zero legs avoids LookRotation on a zero direction.
                if (len < 0.01f) continue;
                var dir = (b - a).normalized;
                model.transform.rotation = Quaternion.LookRotation(dir);
                float t = 0f;
                while (t < len)
                {
                    // A footstep sounds each time the distance covered passes 0.58, which at the
                    // default speed of 0.85 is about 1.5 steps a second.
                    float d = speed * Time.deltaTime; t += d; stepAcc += d;
                    var p = Vector3.Lerp(a, b, Mathf.Clamp01(t / len));
                    p.y = Mathf.Abs(Mathf.Sin(t * 5.2f)) * 0.025f;   // light gait bob
                    model.transform.position = p;
                    if (stepAcc > 0.58f)
                    {
                        stepAcc = 0f;
                        // Cycles through variants 0 to 3.
                        var which = (wet ? "step_wet_" : "step_dry_") + (stepIdx++ % 4);
                        // A heavier walker is louder and lower: heaviness 1.5 gives volume 1.425
                        // and a pitch between about 0.57 and 0.67.
                        Sfx.At(which, p + Vector3.up * 0.1f, 0.95f * heaviness, UnityEngine.Random.Range(0.85f, 1.0f) / Mathf.Max(0.6f, heaviness), true, 16f);
                    }
                    yield return null;
                }
            }
            // Snaps to the exact target, clearing the last frame's overshoot and the bob offset.
            model.transform.position = to;
        }

        public IEnumerator TurnTo(float yaw, float dur = 0.6f)
        {
            if (model == null) yield break;
            var q0 = model.transform.rotation; var q1 = Quaternion.Euler(0, yaw, 0);
            float t = 0;
            // On the final frame t/dur can pass 1, and the snap afterwards ensures the visitor
            // ends exactly at the target yaw.
            while (t < dur) { t += Time.deltaTime; model.transform.rotation = Quaternion.Slerp(q0, q1, t / dur); yield return null; }
            model.transform.rotation = q1;
        }

        public IEnumerator Arrive(string charName, string baseNm, int stage, float wet, Vector3 from, bool wetSteps, float speed = 0.85f, float heaviness = 1f)
        {
            Spawn(charName, baseNm, stage, wet, from, 0f);
            if (GameDirector.I) GameDirector.I.OnVisitorArriving(baseNm, stage);
            yield return Walk(from, StandPos, wetSteps, speed, heaviness);
            yield return TurnTo(0f);
            // Recorded only after the visitor has reached the door and turned to face it.
            if (corridor && GameDirector.I) corridor.RecordArrival(GameDirector.I.state, baseNm, stage, wetSteps);
        }

        public IEnumerator Leave(Vector3 to, bool wetSteps, float speed = 0.9f)
        {
            if (model == null) yield break;
            yield return Walk(model.transform.position, to, wetSteps, speed);
            // Recorded before the model is destroyed, using the name and stage stored by Spawn.
            if (corridor && GameDirector.I) corridor.RecordDeparture(GameDirector.I.state, baseName, arrivalStage);
            if (model) Destroy(model);
            model = null;
        }

        // --------------------------------------------------------------- knocks

        float bashUntil = -1f;
        /// <summary>
        /// True for 3 seconds after any clip whose name starts with door_slam.
        /// </summary>
        public bool Bashing => Time.time < bashUntil;

        /// <summary>One contact with the door. Clip layers: polite - insistent - slam.</summary>
        public void Knock(string clip = "knock_polite", float vol = 1f, float pitch = 1f)
        {
            // Contact counts only while a main model exists.
            if (model && corridor && GameDirector.I) corridor.RecordDoorContact(GameDirector.I.state, arrivalStage);
            if (clip.StartsWith("door_slam")) bashUntil = Time.time + 3f;
            Sfx.At(clip, clip.StartsWith("cat_") ? new Vector3(DoorPoint.x, 0.25f, DoorPoint.z) : DoorPoint, vol, pitch, true, 12f);
            if (Hud.I) Hud.I.Caption(clip.StartsWith("cat_") ? "SCRATCHING, LOW ON THE FRONT DOOR" :
                clip.StartsWith("door_slam") ? "SOMETHING SLAMS INTO THE FRONT DOOR" :
                clip == "knock_insist" ? "POUNDING ON THE FRONT DOOR" : "KNOCKING AT THE FRONT DOOR", 2.6f);
            // Only door_slam and door_slam_2 get the strong 1.6 jolt; every other clip gets 0.35.
            StartCoroutine(DoorJolt(clip == "door_slam" || clip == "door_slam_2" ? 1.6f : 0.35f));
        }

        /// <summary>Slow back-and-forth while they wait. Occasionally pauses at the door.</summary>
        public IEnumerator Pace(bool wet)
        {
            // The x ends of the pacing route; legs alternate between them with random jitter.
            float[] ends = { -4.7f, 3.7f };
            int leg = 0;
            float lastRush = -99f;
            while (model != null)
            {
                var target = new Vector3(ends[leg % 2] + UnityEngine.Random.Range(-0.4f, 0.4f), 0, -5.25f + UnityEngine.Random.Range(-0.12f, 0.12f));
                leg++;
                var walk = Walk(model.transform.position, target, wet, 0.42f, 1.5f);
                // Walk is stepped by hand instead of yielded, so the peephole check runs before
                // every frame of movement.
                while (walk.MoveNext())
                {
                    var gd = GameDirector.I;
                    // while watched through the peephole with a light on: rush the door
                    if (Peephole.I && Peephole.I.Active && PlayerController.I && PlayerController.I.flashOn && gd && gd.state != null && gd.state.HasLight && Time.time - lastRush > 20f)
                    {
                        lastRush = Time.time;
                        yield return Walk(model.transform.position, StandPos, wet, 1.3f, 1.6f);
                        yield return TurnTo(0f, 0.25f);
                        Knock("door_slam", 1f, 0.85f); if (PlayerController.I) PlayerController.I.Shake(0.5f, 0.35f);
                        yield return new WaitForSeconds(2.5f);
                        // Abandons the current pacing leg; the loop then picks a new target
                        // starting from the door.
                        break;
                    }
                    yield return walk.Current;
                }
                // Leave or Clear may have destroyed the model during the walk.
                if (model == null) yield break;
                if (UnityEngine.Random.value < 0.6f) Sfx.At("breath_wet", VoicePos, 0.55f, 0.8f);
                yield return new WaitForSeconds(UnityEngine.Random.Range(1.5f, 3.5f));
                // leg has already been incremented, so this runs after legs 2, 5, 8 and so on.
                if (leg % 3 == 2)
                {
                    yield return Walk(model.transform.position, StandPos, wet, 0.42f, 1.5f);
                    yield return TurnTo(0f, 0.8f);
                    Sfx.At("wood_creak", DoorPoint, 0.5f, 0.8f);
                    yield return new WaitForSeconds(UnityEngine.Random.Range(3f, 5f));
                }
            }
        }

        IEnumerator DoorJolt(float amount)
        {
            // The door shakes briefly.
            var root = World.T("FrontDoor");
            if (root == null) yield break;
            // The door is reset to identity rotation rather than to its prior rotation.
            var baseRot = Quaternion.identity;
            float t = 0f;
            while (t < 0.25f)
            {
                // The swing in degrees decays linearly to zero over 0.25 seconds, with about three
                // and a half sine cycles.
                t += Time.deltaTime; root.localRotation = baseRot * Quaternion.Euler(0, Mathf.Sin(t * 90f) * amount * (1f - t / 0.25f), 0); yield return null;
            }
            root.localRotation = baseRot;
        }
    }
}
