/*
 * Builds and animates the street seen through the window for the current night. Apply throws away
 * the previous street and rebuilds it under a fresh root object, using a random generator seeded
 * from the night so each night's layout repeats. Update moves traffic and walkers, keeps car
 * catchlights turned toward a fixed eye point, and floats parked cars once the water rises.
 * Geysers is a coroutine that runs the drain overflow effects; a shared generation counter lets a
 * newer run, Clear or OnDisable stop an older one without undoing the newer one's effects.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Waterline
{
    /// <summary>
    /// The "street" on the far side of the glass: headlights on the road,
    /// catchlights facing the window, lampposts along both sidewalks, traffic,
    /// walkers and parked cars that float off once the water rises. Nothing is
    /// built from the eighth night on.
    /// </summary>
    public class StreetLife : MonoBehaviour
    {
        /// <summary>
        /// Static handle set in Awake and cleared in OnDestroy only if it still points at this
        /// instance.
        /// </summary>
        public static StreetLife I;

        // Ground height of the street and the lane offset from the curb.
        private const float Street = -27.4f, Curb = 0.15f;
        /// <summary>
        /// Traffic and walkers that Update moves along x and wraps between minX and maxX.
        /// </summary>
        private readonly List<Mover> movers = new List<Mover>();
        private readonly List<Parked> parked = new List<Parked>();
        /// <summary>
        /// Live drain effects, owned by the Geysers run whose generation still matches
        /// drainGeneration.
        /// </summary>
        private readonly List<DrainOverflow> drainEffects = new List<DrainOverflow>();
        private readonly List<Transform> billboards = new List<Transform>();
        /// <summary>
        /// Raised by Clear, OnDisable and every Geysers call, so any older Geysers loop sees a
        /// mismatch and stops.
        /// </summary>
        private int drainGeneration;
        private Transform root;
        /// <summary>
        /// Seconds since this component started updating, driving the walker bobbing and the
        /// floating motion.
        /// </summary>
        private float t;

        // Parallel-parked along both curbs.
        private static readonly (float x, float z, float yaw, string asset)[] ParkedSpots =
        {
            (-48f, 8.1f, 0f, "Car_Grey"), (-29f, 8.1f, 0f, "Car_Sedan"),
            ( 13f, 8.1f, 0f, "Car_Van"), ( 41f, 8.1f, 0f, "Car_Taxi"),
            (118f, 8.1f, 0f, "Car_Grey"), (-86f, 19.9f, 180f, "Car_Taxi"),
            (-37f, 19.9f, 180f, "Car_Sedan"), (-12f, 19.9f, 180f, "Car_Grey"),
            ( 24f, 19.9f, 180f, "Car_Van"), (104f, 19.9f, 180f, "Car_Sedan"),
        };
        /// <summary>
        /// Point that lamp halos and car catchlights turn to face.
        /// </summary>
        private static readonly Vector3 WindowEye = new Vector3(-1.75f, 1.55f, 4f);
        /// <summary>
        /// Drain positions, with y holding the world z, just outside the two lines of parked cars
        /// at z 8.1 and 19.9.
        /// </summary>
        private static readonly Vector2[] DrainSpots =
        {
            new Vector2(-25f, 7.3f), new Vector2(0f, 7.3f), new Vector2(25f, 7.3f),
            new Vector2(-50f, 20.7f), new Vector2(-25f, 20.7f), new Vector2(50f, 20.7f),
        };

        private class Mover
        {
            public Transform t; public float speed; public float dir; public float minX; public float maxX;
            public float phase; public float baseY; public bool walker;
        }

        private class Parked
        {
            public Transform t;
            public Vector3 home;
            public float yaw;
            /// <summary>
            /// Signed x speed while afloat, between 0.3 and 0.9 in either direction.
            /// </summary>
            public float drift;
            public float spin;
            public float phase;
        }

        private void Awake() { I = this; }

        /// <summary>
        /// Bumping the generation first makes a running Geysers loop skip its own ClearDrains in
        /// finally, since the drains are cleared here.
        /// </summary>
        private void OnDisable()
        {
            drainGeneration++;
            StopAllCoroutines();
            ClearDrains();
        }

        private void OnDestroy()
        {
            if (I == this) I = null;
            Clear();
        }

        private static Texture2D glowTex;
        private static Material poolMat, haloMat, beamMat, headMat, tailMat;
        private static Mesh quadXZ, quadXY;

        private static Texture2D GlowTex()
        {
            if (glowTex) return glowTex;
            const int S = 64;
            glowTex = new Texture2D(S, S, TextureFormat.RGBA32, false);
            glowTex.filterMode = FilterMode.Point;
            glowTex.wrapMode = TextureWrapMode.Clamp;
            glowTex.name = "WL_GlowMask";
            var px = new Color[S * S];
            for (int y = 0; y < S; y++)
            for (int x = 0; x < S; x++)
            {
                // Maps the pixel centre into -1..1, so r is the distance from the texture centre
                // and is above 1 in the corners.
                float fx = (x + 0.5f) / S * 2f - 1f, fy = (y + 0.5f) / S * 2f - 1f;
                float r = Mathf.Sqrt(fx * fx + fy * fy);
                float w = Mathf.Pow(Mathf.Clamp01(1f - r), 1.3f);
                // Rounds to one of eight levels, 0 to 7/7, which point filtering keeps as hard
                // rings; for r = 0.5, 0.5^1.3 ≈ 0.406, and floor(2.84 + 0.5) = 3 gives 3/7.
                w = Mathf.Floor(w * 7f + 0.5f) / 7f;
                px[y * S + x] = new Color(w, w, w, 1f);
            }
            glowTex.SetPixels(px);
            glowTex.Apply();
            return glowTex;
        }

        /// <summary>
        /// Returns null when the WL_Glow shader can't be found, and Glow then skips every quad that
        /// uses that material.
        /// </summary>
        private static Material GlowMat(Color c, float intensity, float group)
        {
            var sh = Library.Mat("WL_Glow");
            if (sh == null) return null;
            var m = new Material(sh);
            m.SetTexture("_BaseMap", GlowTex());
            m.SetColor("_Color", c);
            m.SetFloat("_Intensity", intensity);
            m.SetFloat("_EmissionGroup", group);
            return m;
        }

        private static void EnsureMats()
        {
            // Materials are built once and shared by every street; a null poolMat lets a later
            // Apply try again.
            if (poolMat) return;
            poolMat  = GlowMat(new Color(1.00f, 0.58f, 0.24f), 0.75f, 1f); // warm flat pool
            haloMat  = GlowMat(new Color(1.00f, 0.75f, 0.45f), 1.1f, 1f);  // upright lamp halo
            beamMat  = GlowMat(new Color(1.00f, 0.93f, 0.75f), 0.5f, 0f);  // road-laying beam
            headMat  = GlowMat(new Color(1.00f, 0.95f, 0.8f), 1.3f, 0f);   // screen catchlight dash
            tailMat  = GlowMat(new Color(1.00f, 0.12f, 0.08f), 0.9f, 0f);  // screen taillight dash
        }

        // Shared unit quads, built once.
        private static Mesh Quad(bool horizontal)
        {
            if (horizontal && quadXZ) return quadXZ;
            if (!horizontal && quadXY) return quadXY;
            var m = new Mesh { name = horizontal ? "GlowXZ" : "GlowXY" };
            m.vertices = horizontal
                ? new[] { new Vector3(-.5f, 0, -.5f), new Vector3(.5f, 0, -.5f), new Vector3(-.5f, 0, .5f), new Vector3(.5f, 0, .5f) }
                : new[] { new Vector3(-.5f, -.5f, 0), new Vector3(.5f, -.5f, 0), new Vector3(-.5f, .5f, 0), new Vector3(.5f, .5f, 0) };
            m.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
            m.triangles = new[] { 0, 2, 1, 1, 2, 3 };
            m.RecalculateBounds();
            if (horizontal) quadXZ = m; else quadXY = m;
            return m;
        }

        /// <summary>
        /// With world false, pos is a local offset so the quad follows its parent; car lights use
        /// this.
        /// </summary>
        private static Transform Glow(Transform parent, Material mat, bool horizontal, Vector3 pos, Vector3 size, bool world = true)
        {
            if (mat == null) return null;
            var go = new GameObject("Glow");
            go.transform.SetParent(parent, false);
            if (world) go.transform.position = pos; else go.transform.localPosition = pos;
            go.transform.localScale = size;
            go.AddComponent<MeshFilter>().sharedMesh = Quad(horizontal);
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go.transform;
        }

        private void Lamps()
        {
            var lamps = new GameObject("Lamps").transform;
            lamps.SetParent(root, false);
            // Every 21 units, on both sidewalks. Not over the building
            // footprints (x 55-95) or the window wall sits inside halos.
            for (int bx = -294; bx <= 300; bx += 21)
            {
                // With bx going from -294 in steps of 21, this skips only the columns 63 and 84,
                // leaving 27 columns with a lamp on each sidewalk.
                if (bx > 55 && bx < 95) continue;
                foreach (var (x, z) in new[] { ((float)bx, 20.1f), (bx + 10f, 7.9f) })
                {
                    Glow(lamps, poolMat, true, new Vector3(x, Street + 0.2f, z), new Vector3(12f, 1f, 12f));
                    var hp = new Vector3(x, Street + 6.3f, z); // the lamp head
                    var h = Glow(lamps, haloMat, false, hp, new Vector3(1.6f, 1.6f, 1f));
                    // The halos never move, so they are aimed at the window once here rather than
                    // every frame.
                    if (h) h.rotation = Quaternion.LookRotation(hp - WindowEye);
                }
            }
        }

        private void CarLights(Transform car)
        {
            // one beam laid on the road ahead, plus a head- and a taillight
            // catchlight on each side that turn to face the window
            Glow(car, beamMat, true, new Vector3(6.2f, 0.05f, 0), new Vector3(8f, 1f, 3.2f), false);
            foreach (float sz in new[] { -0.55f, 0.55f })
            {
                var f = Glow(car, headMat, false, new Vector3(2.3f, 0.7f, sz), new Vector3(0.7f, 0.7f, 1f), false);
                if (f) billboards.Add(f);
                // Both catchlights go in billboards because the car moves and Update has to re-aim
                // them each frame.
                var r = Glow(car, tailMat, false, new Vector3(-2.3f, 0.72f, sz), new Vector3(0.55f, 0.55f, 1f), false);
                if (r) billboards.Add(r);
            }
        }

        /// <summary>
        /// Materials, meshes and the glow texture are static and outlive this; only the root object
        /// and the lists are reset.
        /// </summary>
        private void Clear()
        {
            drainGeneration++;
            StopAllCoroutines();
            ClearDrains();
            if (root) Destroy(root.gameObject);
            movers.Clear();
            parked.Clear();
            billboards.Clear();
        }

        // Parked cars are props, not emitters: mute any emission on their renderers.
        private static void LightsOff(GameObject car)
        {
            foreach (var r in car.GetComponentsInChildren<Renderer>())
            {
                // SetPropertyBlock replaces any block already on the renderer, so only this black
                // emission override remains.
                var b = new MaterialPropertyBlock();
                b.SetColor("_EmissionColor", Color.black);
                r.SetPropertyBlock(b);
            }
        }

        public void Apply(GameState s)
        {
            Clear();
            // A root is made even from the eighth night on, so Geysers still has one to hang
            // effects from.
            root = new GameObject("StreetLife").transform;
            int n = s.night;
            if (n >= 8) return;
            EnsureMats();

            if (n <= 2) Lamps();

            // Calls to R happen in a fixed order, parked cars then traffic then walkers; adding or
            // reordering calls shifts every later value for that night.
            var rng = new System.Random(1234 + n);
            float R(float a, float b) => a + (float)rng.NextDouble() * (b - a);

            if (n <= 3) foreach (var (x, z, yaw, asset) in ParkedSpots)
            {
                var c = Library.Spawn(asset, root);
                c.transform.position = new Vector3(x, Street, z);
                c.transform.rotation = Quaternion.Euler(0, yaw, 0);
                LightsOff(c);
                parked.Add(new Parked {
                    t = c.transform, home = c.transform.position, yaw = yaw,
                    drift = R(.3f, .9f) * (rng.NextDouble() < .5 ? -1 : 1), spin = R(-6f, 6f),
                    phase = R(0f, 6f),
                });
            }

            if (n == 1)
            {
                var types = new[] { "Car_Sedan", "Car_Taxi", "Car_Grey", "Car_Van", "Car_Sedan", "Car_Taxi" };
                for (int i = 0; i < types.Length; i++)
                {
                    // Even indices drive +x in the z 15.75 lane; odd ones face yaw 180, so their
                    // local +x lights point toward -x, matching dir -1.
                    bool right = i % 2 == 0; // two lanes, opposing directions
                    var c = Library.Spawn(types[i], root);
                    float z = right ? 15.75f : 12.25f;
                    c.transform.position = new Vector3(R(-250f, 250f), Street, z);
                    c.transform.rotation = Quaternion.Euler(0, right ? 0 : 180, 0);
                    CarLights(c.transform);
                    movers.Add(new Mover {
                        t = c.transform, speed = R(9f, 14f), dir = right ? 1 : -1,
                        minX = -260f, maxX = 260f, baseY = Street,
                    });
                }
            }

            // On night 1 the twelve walkers have i = 0, 3, 6 and 9 on the near side, four in all;
            // the first half start between x -35 and 30, in front of the window.
            int walkers = n == 1 ? 12 : (n == 2 ? 4 : 0);
            var peds = new[] { "Ped_A", "Ped_B", "Ped_C", "Ped_D" };
            for (int i = 0; i < walkers; i++)
            {
                var p = Library.Spawn(peds[i % peds.Length], root);
                // a third of the crowd walks the near sidewalk
                bool nearSide = i % 3 == 0;
                float z = nearSide ? R(4.9f, 6.6f) : R(22f, 25f);
                bool dir = rng.NextDouble() < .5;
                // Walkers are set at -27.25, slightly above the Street height where cars sit.
                p.transform.position = new Vector3(i < walkers / 2 ? R(-35f, 30f) : R(-110f, 110f), -27.25f, z);
                p.transform.rotation = Quaternion.Euler(0, dir ? 0 : 180, 0);
                float speed = n == 1 ? R(1.3f, 2.4f) : R(.6f, .9f);
                movers.Add(new Mover {
                    t = p.transform, speed = speed, dir = dir ? 1 : -1,
                    minX = -130f, maxX = 130f, phase = R(0f, 6f), baseY = -27.25f, walker = true,
                });
            }
        }

        private void Update()
        {
            t += Time.deltaTime;
            // Without a WindowView the water is taken as -40, below the street, so nothing stops
            // or floats.
            float wy = WindowView.I ? WindowView.I.waterY : -40f;
            foreach (var m in movers)
            {
                if (m.t == null) continue;
                var p = m.t.position;
                p.x += m.dir * m.speed * Time.deltaTime;
                // Wrapping jumps to the other end; a car at speed 14 on the 520-unit span comes
                // round every 37 seconds or so.
                if (p.x > m.maxX) p.x = m.minX; else if (p.x < m.minX) p.x = m.maxX;
                // The absolute sine gives a 0.05-high step bounce whose rate grows with walking
                // speed.
                p.y = m.baseY + (m.walker ? Mathf.Abs(Mathf.Sin(t * m.speed * 3.2f + m.phase)) * 0.05f : 0f);
                // Vehicles lose 4 units/s of speed each second once water covers the street, so a
                // speed-14 car stops in 3.5 s and stays stopped until the next Apply.
                if (wy > -27.1f && !m.walker)
                    m.speed = Mathf.MoveTowards(m.speed, 0f, Time.deltaTime * 4f);
                m.t.position = p;
            }
            foreach (var b in billboards)
            {
                if (!b) continue;
                b.rotation = Quaternion.LookRotation(b.position - WindowEye);
            }
            // parked cars: afloat above the curb, pitching and yawing on the water
            foreach (var c in parked)
            {
                if (c.t == null) continue;
                float surface = wy - 0.62f; // the car rides low in the water
                // The car stays on the ground until wy passes home.y + 0.62, about -26.78 for
                // these cars.
                if (surface <= c.home.y) continue;
                float bob = Mathf.Sin(t * 0.9f + c.phase) * 0.08f;
                var p = c.t.position;
                p.y = surface + bob;
                p.x += c.drift * Time.deltaTime;
                // z eases slowly toward a point swaying up to 3 units around the home lane, while
                // x keeps drifting.
                p.z = Mathf.Lerp(p.z, c.home.z + Mathf.Sin(t * 0.05f + c.phase) * 3f, Time.deltaTime * 0.2f);
                c.t.position = p;
                // Pitch up to 4° and roll up to 5°, while yaw turns steadily at spin × 0.2 degrees
                // per second, at most 1.2.
                c.t.rotation = Quaternion.Euler(
                    Mathf.Sin(t * 0.7f + c.phase) * 4f,
                    c.yaw + c.spin * t * 0.2f,
                    Mathf.Sin(t * 0.5f + c.phase) * 5f);
            }
        }

        private void ClearDrains()
        {
            foreach (var effect in drainEffects) effect.Dispose();
            drainEffects.Clear();
        }

        /// <summary>
        /// Ends at once without a root, with a zero or negative duration, or when the water is
        /// already above the street.
        /// </summary>
        public IEnumerator Geysers(float duration)
        {
            // Capturing the new generation makes any older run leave its loop on the next frame.
            int generation = ++drainGeneration;
            ClearDrains();
            if (!root || duration <= 0f) yield break;
            if (WindowView.I && WindowView.I.waterY > -27.1f) yield break;

            // Each effect gets its list index, from 0 to 5, at creation.
            foreach (var spot in DrainSpots)
                drainEffects.Add(new DrainOverflow(root, new Vector3(spot.x, Street, spot.y), drainEffects.Count));

            float elapsed = 0f;
            try
            {
                while (generation == drainGeneration && root && elapsed < duration)
                {
                    if (WindowView.I && WindowView.I.waterY > -27.1f) break;
                    elapsed += Time.deltaTime;
                    for (int i = 0; i < drainEffects.Count; i++)
                    {
                        // Staggers each drain's start by (i × 0.43) mod 1.5: 0, 0.43, 0.86, 1.29,
                        // 0.22 and 0.65 seconds for the six drains.
                        float local = elapsed - (i * 0.43f) % 1.5f;
                        // The first factor fades in over 0.9 s of the drain's own time and the
                        // second fades out over the last 1.8 s; with duration 6 and elapsed 5.1 it
                        // is SmoothStep of 0.5, giving 0.5.
                        float live = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(local / 0.9f))
                                   * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((duration - elapsed) / 1.8f));
                        // Before its start a drain is sampled at time 0 with live 0.
                        drainEffects[i].Sample(Mathf.Max(0f, local), live);
                    }
                    yield return null;
                }
            }
            finally
            {
                // A newer run, Clear or OnDisable has already handled the drains when generations
                // differ, so clearing here would remove effects this run doesn't own.
                if (generation == drainGeneration) ClearDrains();
            }
        }
    }
}
