/*
 * Builds a rescue boat from a library model on first use, then moves it each frame according to
 * its current Mode, bobbing and rolling the hull and easing a searchlight toward a target. SetMode
 * is the main entry: it calls Build, shows or hides the root, places the boat for some transitions
 * and resets the mode timer that Update's paths read. ThrowLine and CatchBucketLine are coroutines
 * that animate the thrown rope and set lineAtSill. FixLine then switches to the fixed rope, which
 * Update redraws every frame from the radiator over the sill to the mid cleat. Awake stores the
 * instance in the static I.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Waterline {
    public class RescueBoat : MonoBehaviour {
        /// <summary>
        /// Set in Awake, so it holds the most recently awakened instance.
        /// </summary>
        public static RescueBoat I;
        public enum Mode { Hidden, Far, Search, Hold, Approach, Away }

        /// <summary>
        /// World-space points at the window, all at x -1.75: WindowAim is what the hull turns
        /// toward in Hold, Sill is where every rope lands, and Radiator is where the fixed rope is
        /// tied off.
        /// </summary>
        public static readonly Vector3 WindowAim = new Vector3(-1.75f, 1.5f, 4.2f);
        public static readonly Vector3 Sill = new Vector3(-1.75f, 0.93f, 4.32f);
        public static readonly Vector3 Radiator = new Vector3(-1.75f, 0.55f, 3.86f);

        /// <summary>
        /// Centre of the idle point that Station computes in front of the window.
        /// </summary>
        const float MoorX = -0.5f;
        const float MoorZ = 5.8f;

        Transform root, boat, lamp, deckhand, anchor, seat, benchL, benchR, stand;
        Light spot, cabinLight;
        Transform cone;
        Material coneMat;
        AudioSource engine;
        LineRenderer thrown, fixedLine;
        bool built;
        /// <summary>
        /// t runs on while the boat is visible and drives bob, roll and lamp sweep; modeT restarts
        /// at zero on every mode change and drives each mode's path.
        /// </summary>
        float t, modeT;
        Vector3 pos;
        float heading;
        Vector3 approachFrom;
        /// <summary>
        /// When set, the lamp eases toward this point instead of the mode's own target.
        /// </summary>
        Vector3? aimLock;
        /// <summary>
        /// Smoothed lamp target that carries over between modes, so the beam never snaps.
        /// </summary>
        Vector3 aimNow;
        /// <summary>
        /// lineAtSill is set by the two rope coroutines and lineFixed by FixLine; hiding the boat
        /// clears both.
        /// </summary>
        bool lineAtSill, lineFixed;
        Material ropeMat;
        Transform landing, midCleat;
        readonly List<Transform> guestSpots = new List<Transform>();

        /// <summary>
        /// When true, Station's wander shrinks to a quarter unless the line is fixed.
        /// </summary>
        [System.NonSerialized] public bool Steady;
        /// <summary>
        /// Scales Away speed and its start-up ramp; every SetMode puts it back to 1.
        /// </summary>
        [System.NonSerialized] public float AwayBoost = 1f;

        public Mode CurrentMode { get; private set; }

        public bool Searching => CurrentMode == Mode.Search;
        /// <summary>
        /// True only after 22 s of Approach, when the SmoothStep in Update has reached 1;
        /// SnapToStation sets modeT to 30 so this holds at once.
        /// </summary>
        public bool Arrived => CurrentMode == Mode.Approach && modeT > 22f;
        public bool LineAtSill => lineAtSill;
        public bool Throwing { get; private set; }

        public Transform Seat => seat;
        public Transform BenchL => benchL;
        public Transform BenchR => benchR;
        public Transform Stand => stand;
        public Transform Deckhand => deckhand;
        public Transform Hull => boat;
        public Vector3 BowPoint => anchor ? anchor.position : pos;
        public Vector3 Position => pos;

        private void Awake() { I = this; }

        /// <summary>
        /// Walks every child, inactive ones included, and returns the first with that exact name,
        /// or null.
        /// </summary>
        Transform Find(string n) {
            foreach (var t in root.GetComponentsInChildren<Transform>(true)) if (t.name == n) return t;
            return null;
        }

        /// <summary>
        /// Runs once: built is set before the asset check, so if "Rescue" is missing root stays
        /// null for good and every caller that tests root returns early.
        /// </summary>
        void Build() {
            if (built) return;
            built = true;
            if (!Library.Has("Rescue")) { Debug.LogWarning("[Rescue] Rescue.fbx is not in the Library"); return; }
            var go = Library.Spawn("Rescue");
            go.name = "RescueBoat";
            root = go.transform;
            foreach (var c in go.GetComponentsInChildren<Collider>(true)) Destroy(c);
            boat     = Find("Rescue_Boat");
            lamp     = Find("Rescue_Searchlight");
            deckhand = Find("Rescue_Deckhand");
            anchor   = Find("Rescue_LineAnchor");
            seat     = Find("Rescue_TheoSeat");
            benchL   = Find("Rescue_BenchL");
            benchR   = Find("Rescue_BenchR");
            stand    = Find("Rescue_Stand");
            var cabin = Find("Rescue_CabinLamp");
            // With no hull node, the root stands in, so Hull and the engine AudioSource still have
            // a target.
            if (boat == null) boat = root;
            var driver = Find("Rescue_Helmsman");
            // For helmsman and deckhand, hides the placeholder renderers and, if the character
            // asset exists, attaches a figure and poses it: the helmsman gets both arms at -62°,
            // the deckhand -35° left and -145° right.
            foreach (var slot in new Transform[] { driver, deckhand }) {
                if (slot == null) continue;
                foreach (var r in slot.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
                if (!Library.Has("Char_Rescuer")) continue;
                var fig = Library.Spawn("Char_Rescuer", slot);
                fig.transform.localPosition = Vector3.zero;
                fig.transform.localRotation = Quaternion.identity;
                foreach (var c in fig.GetComponentsInChildren<Collider>(true)) Destroy(c);
                Arm(fig, "_ArmL", slot == driver ? -62f : -35f);
                Arm(fig, "_ArmR", slot == driver ? -62f : -145f);
            }
            // the bench aft, facing forward, where the old man sits
            var fwd = new GameObject("Rescue_TheoSeatFwd").transform;
            fwd.SetParent(root, false);
            fwd.localPosition = new Vector3(-0.5f, 0.2f, 1.25f);
            fwd.localRotation = Quaternion.Euler(0f, 90f, 0f);
            // Replaces the seat found above, and the same transform serves as the landing point.
            seat = landing = fwd;
            // spots forward of him, so there is a free seat for a guest
            foreach (var s in new[] {
                (new Vector3( 0.8f, 0.2f, 1.75f), -90f),
                (new Vector3( 0.8f, 0.2f, 0.85f), -90f),
                (new Vector3( 0.8f, 0.2f, 0.72f), -100f)}) {
                // Named from the running count, giving GuestSpot0, GuestSpot1 and GuestSpot2.
                var sp = new GameObject("Rescue_GuestSpot" + guestSpots.Count).transform;
                sp.SetParent(root, false);
                sp.localPosition = s.Item1;
                sp.localRotation = Quaternion.Euler(0f, s.Item2, 0f);
                guestSpots.Add(sp);
            }
            if (deckhand) { deckhand.localPosition = new Vector3(-0.2f, 0.16f, 2.05f); deckhand.localRotation = Quaternion.Euler(0f, -90f, 0f); }
            // End point of the fixed rope, through CleatPoint.
            var cl = new GameObject("Rescue_MidCleat").transform;
            cl.SetParent(root, false);
            cl.localPosition = new Vector3(-1.05f, 0.62f, 1.0f);
            midCleat = cl;
            if (lamp) {
                var spotGo = new GameObject("Rescue_Spot");
                spotGo.transform.SetParent(lamp, false);
                spotGo.transform.localPosition = new Vector3(0f, 0.08f, 0.22f);
                spot = spotGo.AddComponent<Light>();
                spot.type = LightType.Spot;
                spot.spotAngle = 13f;
                spot.innerSpotAngle = 7f;
                spot.color = new Color(0.92f, 0.95f, 1f);
                spot.shadows = LightShadows.None;
                spot.range = 30f;
                // Starts dark; Update sets intensity every frame.
                spot.intensity = 0f;
                var beam = new GameObject("Rescue_Beam");
                beam.transform.SetParent(spotGo.transform, false);
                beam.AddComponent<MeshFilter>().sharedMesh = ConeMesh();
                var mr = beam.AddComponent<MeshRenderer>();
                var src = Library.Mat("WL_Glow");
                // A copy, so the beam settings do not change the library material; if the glow
                // material is missing the renderer gets none.
                coneMat = src ? new Material(src) : null;
                if (coneMat) {
                    // a bright core, fading along the cone, so the beam shows its shape in dust
                    coneMat.SetTexture("_BaseMap", BeamMask());
                    coneMat.SetColor("_Color", new Color(0.75f, 0.80f, 0.90f));
                    coneMat.SetFloat("_Intensity", 0.22f);
                    coneMat.SetFloat("_EmissionGroup", 0f);
                }
                mr.sharedMaterial = coneMat;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                cone = beam.transform;
            }
            if (cabin) {
                cabinLight = new GameObject("Rescue_CabinLight").AddComponent<Light>();
                cabinLight.transform.SetParent(cabin, false);
                cabinLight.type = LightType.Point;
                cabinLight.color = new Color(1f, 0.82f, 0.6f);
                cabinLight.range = 7f;
                cabinLight.intensity = 4f;
                cabinLight.shadows = LightShadows.None;
            }
            var eng = Sfx.Clip("boat_engine");
            if (eng) {
                // Placed on the hull so the 3D sound moves with the boat.
                engine = boat.gameObject.AddComponent<AudioSource>();
                engine.clip = eng;
                engine.loop = true;
                engine.spatialBlend = 1f;
                engine.volume = 0.55f;
                Sfx.Route(engine, "boat_engine");
                Sfx.FilterExterior(engine, "boat_engine");
                engine.rolloffMode = AudioRolloffMode.Linear;
                engine.minDistance = 3f;
                engine.maxDistance = 70f;
                engine.dopplerLevel = 0f;
            }
            // The thrown line uses 28 points for its arc; the fixed line uses 40: 6 from radiator
            // to sill and 34 along the hanging span.
            thrown    = NewLine("Rescue_ThrownLine", 28);
            fixedLine = NewLine("Rescue_Line", 40);
            // Kept hidden until SetMode shows it.
            go.SetActive(false);
        }

        /// <summary>
        /// Finds the named arm under the figure and sets its pitch about local X, skipping any
        /// match whose name contains "Sock".
        /// </summary>
        static void Arm(GameObject go, string side, float angle) {
            var b = Mutation.Find(go.transform, side);
            if (b != null && !b.name.Contains("Sock"))
                b.localRotation = Quaternion.Euler(angle, 0f, 0f);
        }

        /// <summary>
        /// The lines are children of this component's object, not of root, so hiding root leaves
        /// them visible; that is why SetMode disables them by hand on Hidden.
        /// </summary>
        LineRenderer NewLine(string n, int points) {
            var go = new GameObject(n);
            go.transform.SetParent(transform, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.positionCount = points;
            lr.useWorldSpace = true;
            lr.widthMultiplier = 0.036f;
            lr.numCornerVertices = 0;
            lr.generateLightingData = true;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Made once and shared by both lines.
            if (ropeMat == null) {
                var f = Library.Mat("WL_Fabric");
                ropeMat = f ? new Material(f) { name = "Rescue_Rope" } : null;
                if (ropeMat) {
                    // new manila, not the stained fabric of the apartment
                    ropeMat.SetColor("_BaseColor", new Color(0.86f, 0.80f, 0.62f));
                    ropeMat.SetFloat("_Unlit", 0.55f);
                    ropeMat.SetFloat("_SnapGrid", 0f);
                }
            }
            lr.sharedMaterial = ropeMat;
            lr.enabled = false;
            return lr;
        }

        // where a guest steps down, and where the tied line is made fast
        public Vector3 LandingPoint => landing ? landing.position : pos;
        public Vector3 CleatPoint => midCleat ? midCleat.position : BowPoint;
        public bool Moored => lineFixed;
        /// <summary>
        /// Builds if needed; any index outside 0..2, such as 3 or -1, returns the seat.
        /// </summary>
        public Transform GuestSpot(int i) { Build(); return (i >= 0 && i < guestSpots.Count) ? guestSpots[i] : seat; }
        public float Heading => heading;

        // A narrow cone lying along +Z, apex at the bulb.
        static Mesh coneMesh;
        /// <summary>
        /// Cached after the first call. The apex ring has radius 0.0024 and the far ring radius tan
        /// 6.5° ≈ 0.114 at z = 1, so the unit cone has a 13° full angle matching the spot. Each of
        /// the 12 segments adds two triangles, wrapping through j. V runs from 0 at the apex to 1
        /// at the far end.
        /// </summary>
        static Mesh ConeMesh() {
            if (coneMesh) return coneMesh;
            const int seg = 12; const float len = 1f;
            var vs = new Vector3[seg * 2]; var uvs = new Vector2[seg * 2]; var tris = new int[seg * 6];
            float r0 = Mathf.Tan(6.5f * Mathf.Deg2Rad);
            for (int i = 0; i < seg; i++) {
                float a = i / (float)seg * Mathf.PI * 2f;
                vs[i]       = new Vector3(Mathf.Cos(a) * 0.12f, Mathf.Sin(a) * 0.12f, 0f) * 0.02f;
                vs[i + seg] = new Vector3(Mathf.Cos(a) * r0,    Mathf.Sin(a) * r0,    len);
                uvs[i] = new Vector2(i / (float)seg, 0f); uvs[i + seg] = new Vector2(i / (float)seg, 1f);
                int j = (i + 1) % seg;
                tris[i * 6]     = i;       tris[i * 6 + 1] = j;       tris[i * 6 + 2] = i + seg;
                tris[i * 6 + 3] = j;       tris[i * 6 + 4] = j + seg; tris[i * 6 + 5] = i + seg;
            }
            coneMesh = new Mesh { name = "RescueBeam", vertices = vs, uv = uvs, triangles = tris };
            coneMesh.RecalculateBounds(); return coneMesh;
        }

        // bright at the bulb, thinning out along the beam, with a little breakup
        // so the length of the beam never reads as one flat stripe
        static Texture2D BeamMask() {
            // Rows follow the beam: brightness is (1 - u)^1.6, so the middle row (u ≈ 0.51) is
            // about 0.32. Pixels where (7x + 3y) % 11 is 0 are 1.6 times brighter, clamped to 1.
            // Point filtering keeps that breakup sharp, and Apply(false, true) frees the CPU copy.
            const int w = 16, h = 64;
            var t = new Texture2D(w, h, TextureFormat.RGB24, false) { wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Point, name = "RescueBeamMask" };
            var px = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++) {
                    float u = y / (h - 1f);
                    float along = Mathf.Pow(1f - u, 1.6f);
                    float jitter = ((x * 7 + y * 3) % 11 == 0) ? 1.6f : 1f;
                    px[y * w + x] = Color.white * Mathf.Clamp01(along * jitter);
                }
            t.SetPixels(px); t.Apply(false, true);
            return t;
        }

        /// <summary>
        /// Asking for the current mode does nothing, so modeT is not restarted. Hidden stops the
        /// engine, hides both lines and clears the line flags; any other mode starts the engine and
        /// may move the boat.
        /// </summary>
        public void SetMode(Mode m) {
            Build();
            if (root == null) return;
            if (m == CurrentMode) return;
            var from = CurrentMode;
            CurrentMode = m;
            modeT = 0f;
            AwayBoost = 1f;
            bool show = m != Mode.Hidden;
            if (root.gameObject.activeSelf != show) root.gameObject.SetActive(show);
            if (!show) {
                if (engine) engine.Stop();
                thrown.enabled = false; fixedLine.enabled = false;
                lineAtSill = false; lineFixed = false;
                return;
            }
            if (engine && !engine.isPlaying) engine.Play();
            float wy = WaterY;
            switch (m) {
                case Mode.Far:
                    pos = new Vector3(-90f, wy, 95f); heading = 90f;   break;
                case Mode.Search:
                    // Coming from Hold the boat keeps its place and glides into the sweep; from
                    // any other mode it jumps to the sweep's west end.
                    if (from != Mode.Hold) { pos = new Vector3(-45f, wy, 22f); heading = 90f; }
                    break;
                case Mode.Approach:
                    // From Hidden or Far it starts off to the east; from Search or Hold it starts
                    // where it is. Either way approachFrom records the start for the Approach
                    // blend.
                    if (from == Mode.Hidden || from == Mode.Far) { pos = new Vector3(38f, wy, 30f); heading = 250f; }
                    approachFrom = pos;
                    break;
                case Mode.Away: break;
            }
            if (cabinLight) cabinLight.enabled = (m == Mode.Away || m == Mode.Approach);
            // Any lamp lock is dropped on a mode change.
            aimLock = null;
        }

        // Put the boat where the approach would have left it, for when the viewer arrives late to the scene.
        public void SnapToStation() {
            Build();
            if (root == null || CurrentMode != Mode.Approach) return;
            // 30 s is past the 22 s blend, so Approach sits at Station and Arrived is true;
            // setting both pos and approachFrom keeps Update from pulling it elsewhere.
            modeT = 30f;
            pos = approachFrom = Station(WaterY); heading = 270f;
        }

        // Where the boat idles once it has reached the window, while something is wrong there.
        Vector3 Station(float wy) {
            // With the line fixed the boat is moored: it swells and rolls, but does not wander.
            float amp = lineFixed ? 0.06f : (Steady ? 0.25f : 1f);
            float bob = Mathf.Max(0f, Mathf.Sin(modeT * 0.21f)) * 2.4f * amp;
            return new Vector3(MoorX + Mathf.Sin(modeT * 0.37f) * 0.9f * amp, wy, MoorZ + 0.3f * amp + bob);
        }

        // Holds the lamp on a given point; null lets it sweep on its own again.
        public void Aim(Vector3? target) { aimLock = target; }

        /// <summary>
        /// Falls back to -3 when there is no WindowView.
        /// </summary>
        static float WaterY => WindowView.I ? WindowView.I.waterY : -3f;

        void Update() {
            // Does nothing before a successful Build or while hidden.
            if (!built || root == null || CurrentMode == Mode.Hidden) return;
            float dt = Time.deltaTime;
            t += dt; modeT += dt;
            float wy = WaterY;

            // Defaults to the current aim, so in Hold and Approach the unlocked lamp stays where
            // it last pointed.
            Vector3 aimTarget = aimNow;
            switch (CurrentMode) {
                case Mode.Far: {
                    // Back and forth behind the corner of the block: in the reflections, not seen.
                    float x = -90f + Mathf.PingPong(modeT * 2.2f, 190f);
                    float h = Mathf.Repeat(modeT * 2.2f, 380f) < 190f ? 90f : 270f;
                    pos = Vector3.Lerp(pos, new Vector3(x, wy, 95f), dt * 0.5f);
                    heading = Mathf.LerpAngle(heading, h, dt * 0.3f);
                    aimTarget = new Vector3(pos.x + Mathf.Sin(t * 0.35f) * 35f,
                                            wy + 7f + Mathf.Sin(t * 0.6f) * 5f, 4.5f);
                    break;
                }
                case Mode.Search: {
                    // A wide sweep along the front, with smooth turns at each end (zero speed under cos = 0).
                    float u = modeT * 0.07f - 1.4f;
                    float x = -1.75f + Mathf.Sin(u) * 38f;
                    pos = Vector3.Lerp(pos, new Vector3(x, wy, 22f), dt * 0.6f);
                    float c = Mathf.Cos(u);
                    heading = Mathf.LerpAngle(heading, c >= 0f ? 90f : 270f, dt * 0.4f);
                    // Keep the sweeping beam at the level of the boat - lifting it into the sky
                    // reads as the boat sailing away.
                    aimTarget = new Vector3(pos.x + Mathf.Sin(t * 0.45f) * 9f,
                                            Mathf.Max(wy + 1.2f, 0.4f) + Mathf.Abs(Mathf.Sin(t * 0.3f)) * 4f, 4.3f);
                    break;
                }
                case Mode.Hold: {
                    // Eases toward a fixed point off the window while turning its bow toward
                    // WindowAim.
                    var hold = new Vector3(-2.5f, wy, 20f);
                    pos = Vector3.Lerp(pos, hold, dt * 0.35f);
                    heading = Mathf.LerpAngle(heading, Bearing(pos, WindowAim), dt * 0.6f);
                    break;
                }
                case Mode.Approach: {
                    // A SmoothStep over 22 s blends the start toward the moving Station point, and
                    // the hull chases that blend, more slowly once it arrives. For the first 60%
                    // the bow points at the station; after that it settles near 270° with a ±6°
                    // wobble, or ±1° when moored.
                    float u = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(modeT / 22f));
                    var target = Station(wy);
                    var from = Vector3.Lerp(approachFrom, target, u);
                    pos = Vector3.Lerp(pos, from, dt * (u < 1f ? 2f : 1.2f));
                    float amp = lineFixed ? 1f : 6f;
                    float h = (u < 0.6f) ? Bearing(pos, target) : 270f + Mathf.Sin(modeT * 0.5f) * amp;
                    heading = Mathf.LerpAngle(heading, h, dt * 0.8f);
                    break;
                }
                case Mode.Away: {
                    // creeps off from the window first, then turns away and gathers speed
                    if (modeT < 4f) pos += new Vector3(0f, 0f, 0.55f) * dt * Mathf.Clamp01(modeT * AwayBoost) * AwayBoost;
                    else {
                        float s = Mathf.Lerp(0.4f, 1.7f, Mathf.Clamp01((modeT - 4f) / 6f));
                        pos += Quaternion.Euler(0f, heading, 0f) * Vector3.forward * (s * dt * AwayBoost);
                        heading = Mathf.LerpAngle(heading, 8f, dt * (modeT < 11f ? 0.18f : 0.5f));
                    }
                    pos.y = wy;
                    aimTarget = new Vector3(pos.x + 3f, wy, pos.z + 30f);
                    break;
                }
            }

            // Bob of ±0.06, pitch ±2.5° and roll ±3.5° apply on top of every mode's motion.
            float bob = Mathf.Sin(t * 1.3f) * 0.06f;
            root.position = new Vector3(pos.x, wy + bob, pos.z);
            root.rotation = Quaternion.Euler(Mathf.Sin(t * 0.9f) * 2.5f, heading, Mathf.Sin(t * 1.1f) * 3.5f);

            // A locked target is followed more slowly (1.6) than the free sweep (2.5).
            aimNow = Vector3.Lerp(aimNow, aimLock ?? aimTarget, dt * (aimLock.HasValue ? 1.6f : 2.5f));
            if (lamp) {
                lamp.rotation = Quaternion.LookRotation((aimNow - lamp.position).normalized, Vector3.up);
                float dist = Vector3.Distance(lamp.position, aimNow);
                bool locked = aimLock.HasValue;
                // The spot is off in Away unless locked. Its range reaches 0.6 past the target, or
                // 9 when locked. Intensity grows with distance squared, clamped to 4..2600: 10 m
                // gives 170, 1 m gives 4.
                if (spot) { spot.enabled = CurrentMode != Mode.Away || locked; spot.range = dist + (locked ? 9f : 0.6f); spot.intensity = Mathf.Clamp(1.7f * dist * dist, 4f, 2600f); }
                if (cone) {
                    // The cone is one unit long, so scaling it evenly by the distance (capped at
                    // 70) ends it at the target without changing its angle.
                    float len = Mathf.Min(dist, 70f); cone.localScale = new Vector3(len, len, len);
                    cone.gameObject.SetActive(CurrentMode != Mode.Away || locked);
                }
            }
            UpdateFixedLine();
        }

        /// <summary>
        /// Yaw in degrees with +Z as 0° and +X as 90°, matching Unity's Y rotation; toward (1, 0,
        /// 0) gives 90.
        /// </summary>
        static float Bearing(Vector3 from, Vector3 to) { var d = to - from; return Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg; }

        // Where the deckhand's hand is, reaching toward the window.
        Vector3 HandPoint => deckhand ? deckhand.position + Vector3.up * 1.6f + deckhand.forward * 0.3f : BowPoint + Vector3.up;

        // The deckhand throws the loop to the sill. The line catches - or not.
        public IEnumerator ThrowLine(bool reaches) {
            Build();
            if (root == null) yield break;
            Throwing = true;
            var from = HandPoint;
            var to = reaches ? Sill + Vector3.up * 0.04f : new Vector3(Sill.x + Random.Range(-1f, 1f), WaterY + 0.02f, Sill.z + 0.5f);
            Sfx.At("rope_throw", from, 0.9f, 1f, false, 30f);
            thrown.enabled = true;
            float t = 0f; float dur = 0.8f;
            while (t < dur) {
                t += Time.deltaTime;
                DrawArc(from = HandPoint, to, Mathf.Clamp01(t / dur), 1.8f);
                yield return null;
            }
            if (reaches) { lineAtSill = true; Throwing = false; yield break; }
            // It fell short: hauled back on the hand.
            t = 0f;
            while (t < 1.6f) {
                t += Time.deltaTime;
                // The tip rests where it fell for 0.5 s, then slides back to the hand over 1.1 s
                // with a low 0.2 lift.
                DrawArc(HandPoint, Vector3.Lerp(to, HandPoint, Mathf.Clamp01((t - 0.5f) / 1.1f)), 1f, 0.2f);
                yield return null;
            }
            thrown.enabled = false; Throwing = false;
        }

        // A line letting down, from the window to the deck.
        public IEnumerator CatchBucketLine() {
            Build();
            if (root == null) yield break;
            Throwing = true;
            var from = Sill + Vector3.up * 0.2f;
            var to = HandPoint;
            Sfx.At("rope_bucket", from, 0.9f, 1f, false, 20f);
            thrown.enabled = true;
            float t = 0f;
            while (t < 0.9f) { t += Time.deltaTime; DrawArc(from, HandPoint, Mathf.Clamp01(t / 0.9f), 1.2f); yield return null; }
            t = 0f;
            while (t < 1.4f) { t += Time.deltaTime; DrawArc(Sill + Vector3.up * 0.04f, HandPoint, 1f, Mathf.Lerp(0.8f, 0.3f, t / 1.4f)); yield return null; }
            lineAtSill = true;
            Throwing = false;
        }

        /// <summary>
        /// Spreads all the line's points over the part of the arc up to head, so a growing throw
        /// always uses the full point count; a negative lift makes the line sag.
        /// </summary>
        void DrawArc(Vector3 a, Vector3 b, float head, float lift) {
            int n = thrown.positionCount;
            var tip = Arc(a, b, head, lift);
            for (int i = 0; i < n; i++) {
                float u = i / (n - 1f) * head;
                thrown.SetPosition(i, Arc(a, b, u, lift));
            }
            thrown.SetPosition(n - 1, tip);
        }

        static Vector3 Arc(Vector3 a, Vector3 b, float u, float lift) {
            // A parabola on top of the straight line that peaks at u = 0.5 with a height of
            // exactly lift; for example, a 1.8 lift raises the midpoint by 1.8.
            return Vector3.Lerp(a, b, u) + Vector3.up * lift * 4f * u * (1f - u);
        }

        /// <summary>
        /// Hides the thrown rope and shows the fixed one. lineFixed also damps Station's wander and
        /// the Approach heading wobble.
        /// </summary>
        public void FixLine(bool on) {
            Build();
            lineFixed = on;
            if (thrown) thrown.enabled = false;
            if (fixedLine) fixedLine.enabled = on;
        }

        // The catenary the tied line hangs on, between the sill and the cleat.
        public Vector3 LinePoint(float u) {
            Vector3 wa = Sill, wb = CleatPoint;
            // The sag is 6% of the span, clamped to 0.15..0.6: a 5 m span sags 0.3 at its
            // midpoint.
            float sag = Mathf.Clamp(Vector3.Distance(wa, wb) * 0.06f, 0.15f, 0.6f);
            return Vector3.Lerp(wa, wb, u) + Vector3.down * sag * 4f * u * (1f - u);
        }

        void UpdateFixedLine() {
            if (fixedLine == null) return;
            // Until the rope is tied, a thrown rope resting on the sill is redrawn each frame from
            // the moving hand with a slight sag.
            if (lineAtSill && !lineFixed && thrown && thrown.enabled) DrawArc(HandPoint, Sill + Vector3.up * 0.04f, 1f, -0.3f);
            if (!lineFixed) return;
            int n = fixedLine.positionCount;
            // tied off at the radiator, running over the sill
            for (int i = 0; i < 6; i++)
                fixedLine.SetPosition(i, Vector3.Lerp(Radiator, Sill, i / 5f));
            // With 40 points, u runs from 1/34 to 1: it starts just past the sill, so the sill
            // point is not repeated, and ends at the cleat.
            for (int i = 6; i < n; i++)
                fixedLine.SetPosition(i, LinePoint((i - 6 + 1) / (float)(n - 6)));
        }
    }
}
