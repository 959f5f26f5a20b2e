/*
 * Moves thrown or dropped pieces of scenery and glass shards with hand-rolled ballistics against a
 * water level, without colliders or rigidbodies. Adopt, CopyOf, Broken and Shard build pieces
 * under one shared parent and register each in a static list. All but Shard leave the component
 * disabled until Throw supplies velocity and spin and enables Update. Update makes a piece fall
 * under gravity until its bottom reaches Surface, allows one skip on a hard dry landing, then
 * eases it to a flat resting pose. There it sits still, bobs in water, or sinks and destroys
 * itself. ClearAll tears down every piece and the shared parent.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Waterline
{
    public class Debris : MonoBehaviour
    {
        /// <summary>
        /// Every live piece, added in Awake and removed in OnDestroy, so ClearAll can reach them
        /// all without searching the scene.
        /// </summary>
        private static readonly List<Debris> all = new List<Debris>();

        public static void ClearAll()
        {
            // Walks backwards and skips entries Unity already reports as destroyed; Destroy is
            // deferred to the end of the frame, so OnDestroy does not shrink the list during this
            // loop, and the Clear below is what empties it now.
            for (int i = all.Count - 1; i >= 0; i--)
                if (all[i]) Destroy(all[i].gameObject);
            all.Clear();
            // Destroying the parent also takes any children that were not in the list; nulling the
            // field lets Root build a fresh parent on next use.
            if (root) Destroy(root.gameObject);
            root = null;
        }
        private static Transform root;
        private static Transform Root
        {
            get
            {
                // Unity's overloaded null check also catches a parent destroyed elsewhere, so a
                // new one is built instead of handing out a dead transform.
                if (root == null) root = new GameObject("Debris").transform;
                return root;
            }
        }

        /// <summary>
        /// Half the piece's thinnest extent; Update treats position minus half as the bottom that
        /// touches the surface, and rests the centre at surface plus half.
        /// </summary>
        public float half = 0.02f;
        public Vector3 velocity;
        public Vector3 spin;
        public bool sinks;
        private bool landed, bounced;
        /// <summary>
        /// seed makes each piece's bobbing and drift differ; sinkT counts seconds spent sinking.
        /// </summary>
        private float seed, sinkT;
        /// <summary>
        /// Yaw-only pose that a landed piece turns towards.
        /// </summary>
        private Quaternion rest;

        public static float Surface(Vector3 p)
        {
            // A missing TideFx instance counts as level 0 and negative levels are clamped, so the
            // result is never below 0.
            return Mathf.Max(0f, TideFx.I ? TideFx.I.LevelAt(p) : 0f);
        }

        private void Awake()
        {
            all.Add(this);
            seed = Random.value * 20f;
        }

        private void OnDestroy() { all.Remove(this); }

        /// <summary>Physics piece for an incoming mesh.</summary>
        public static Debris Adopt(GameObject g)
        {
            // true keeps the world pose while moving under the shared parent.
            g.transform.SetParent(Root, true);
            // Colliders are removed because motion is integrated by Update, not by physics.
            foreach (var c in g.GetComponentsInChildren<Collider>(true)) Destroy(c);
            var d = g.AddComponent<Debris>();
            var r = g.GetComponentInChildren<Renderer>();
            // Thinnest renderer-bounds axis halved and floored at 0.008: bounds of 0.4 × 0.03 × 2
            // give half = 0.015.
            if (r) d.half = Mathf.Max(0.008f, Mathf.Min(r.bounds.size.x,
                Mathf.Min(r.bounds.size.y, r.bounds.size.z)) * 0.5f);
            // Stays still until Throw enables it.
            d.enabled = false;
            return d;
        }

        /// <summary>Placed loose piece: a copy of a mesh, optionally scaled along its local X.</summary>
        public static Debris CopyOf(GameObject original, float scaleX = 1f, Vector3 shift = default)
        {
            // The copy keeps the original's world pose; SetActive(true) below makes copies of
            // hidden originals visible.
            var g = Object.Instantiate(original, Root, true);
            g.name = original.name + "_Loose";
            g.SetActive(true);
            foreach (var c in g.GetComponentsInChildren<Collider>(true)) Destroy(c);
            // Scaling the root's local X shortens the copy along its own length; Broken passes
            // each piece's fraction here.
            if (scaleX != 1f)
            {
                var sc = g.transform.localScale;
                sc.x *= scaleX;
                g.transform.localScale = sc;
            }
            g.transform.position += shift;
            var d = g.AddComponent<Debris>();
            var r = g.GetComponentInChildren<Renderer>();
            if (r) d.half = Mathf.Max(0.008f, Mathf.Min(r.bounds.size.x,
                Mathf.Min(r.bounds.size.y, r.bounds.size.z)) * 0.5f);
            d.enabled = false;
            return d;
        }

        /// <summary>Copies of an existing mesh cut into pieces along its own length.</summary>
        public static List<Debris> Broken(GameObject original, int n)
        {
            var outList = new List<Debris>();
            var mf = original.GetComponentInChildren<MeshFilter>();
            // mesh length along its own local X
            float len = 1f;
            // Without a mesh filter holding a mesh, length stays 1 and the root's position serves
            // as the centre.
            Vector3 center = original.transform.position;
            if (mf && mf.sharedMesh)
            {
                var b = mf.sharedMesh.bounds;
                // World length is the mesh bounds width times the filter's world X scale; the
                // centre is the bounds centre in world space.
                len = b.size.x * mf.transform.lossyScale.x;
                center = mf.transform.TransformPoint(b.center);
            }
            // Pieces are spaced along the root's right axis.
            Vector3 along = original.transform.right;
            // random proportional cuts
            var cuts = new List<float> { 0f, 1f };
            // Inner cuts sit at i/n, jittered by up to ±0.12 and clamped to 0..1; n = 1 keeps only
            // the two ends, and n of 0 or less yields an empty list.
            for (int i = 1; i < n; i++) cuts.Add(Mathf.Clamp01((float)i / n + Random.Range(-0.12f, 0.12f)));
            // Jitter can push a cut past its neighbour, so sorting keeps a below b for every
            // piece.
            cuts.Sort();
            for (int i = 0; i < n; i++)
            {
                float a = cuts[i], b = cuts[i + 1];
                // The 0.08 floor keeps near-empty slices visible, at the cost of overlap with
                // neighbours.
                float frac = Mathf.Max(0.08f, b - a);
                // Midpoint as an offset from the centre in lengths: with n = 3 and cuts 0, 0.3,
                // 0.7, 1, the pieces sit at −0.35, 0 and +0.35 times len.
                float mid = (a + b) * 0.5f - 0.5f;
                var piece = CopyOf(original, frac);
                Vector3 wanted = center + along * (mid * len);
                // Finds where the scaled copy's mesh centre now lies in world space, so the next
                // line can shift it exactly onto wanted.
                Vector3 cur = mf ? piece.GetComponentInChildren<MeshFilter>().transform
                    .TransformPoint(mf.sharedMesh.bounds.center) : piece.transform.position;
                piece.transform.position += wanted - cur;
                // A random roll of up to ±6° about the original's forward axis keeps the pieces
                // from lining up exactly.
                piece.transform.rotation = Quaternion.AngleAxis(Random.Range(-6f, 6f), original.transform.forward)
                    * piece.transform.rotation;
                outList.Add(piece);
            }
            return outList;
        }

        /// <summary>
        /// One triangle mesh shared by every shard, built on first use and not destroyed by
        /// ClearAll.
        /// </summary>
        static Mesh shardMesh;

        /// <summary>Glass shard generated at the impact point.</summary>
        public static Debris Shard(Vector3 at, Material mat)
        {
            if (shardMesh == null)
            {
                shardMesh = new Mesh(); shardMesh.name = "GlassShard";
                shardMesh.SetVertices(new List<Vector3>
                {
                    new Vector3(-0.5f, 0, -0.35f), new Vector3(0.5f, 0, -0.2f), new Vector3(0.05f, 0, 0.6f),
                });
                // Winding 0, 2, 1 decides which face the recalculated normals point out of.
                shardMesh.SetTriangles(new int[] { 0, 2, 1 }, 0);
                shardMesh.SetUVs(0, new List<Vector2> { Vector2.zero, Vector2.right, Vector2.up });
                shardMesh.RecalculateNormals();
                shardMesh.RecalculateBounds();
            }
            var g = new GameObject("Shard");
            g.transform.SetParent(Root, false);
            g.transform.position = at;
            g.transform.rotation = Random.rotation;
            // Random size; half is fixed at 0.003 below, whatever the scale.
            g.transform.localScale = Vector3.one * Random.Range(0.06f, 0.16f);
            g.AddComponent<MeshFilter>().sharedMesh = shardMesh;
            var r = g.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Left enabled, unlike the other builders, so a shard starts falling from rest on its
            // next Update even if Throw is never called.
            var d = g.AddComponent<Debris>();
            d.half = 0.003f;
            d.sinks = true;          // sinks out of sight once it lands in water
            return d;
        }

        public void Throw(Vector3 v, Vector3 spinDeg)
        {
            velocity = v;
            spin = spinDeg;
            // Clearing landed and bounced lets a settled piece be thrown again; sinkT is kept.
            landed = false;
            bounced = false;
            enabled = true;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            // A zero time step, as when paused, leaves the piece untouched.
            if (dt <= 0f) return;
            var t = transform;
            float s = Surface(t.position);

            if (!landed)
            {
                // Explicit Euler step, velocity first and then position. Below the surface the
                // exponential factor damps every velocity component, e.g. dt = 0.02 keeps about
                // 0.905 per frame.
                velocity += Vector3.down * 9.8f * dt;
                // things below the water surface fall noticeably slower
                if (t.position.y < s) velocity *= Mathf.Exp(-5f * dt);
                t.position += velocity * dt;
                // tumbles in flight
                t.rotation = Quaternion.Euler(spin * dt) * t.rotation;
                // Contact counts only while descending, so the upward skip cannot trigger it again
                // at once.
                if (t.position.y - half <= s && velocity.y < 0f)
                {
                    // one small skip on a hard land, then it settles
                    if (!bounced && velocity.y < -2.2f && s < 0.02f)
                    {
                        // Allowed once per throw, on ground at most 0.02 deep, when falling faster
                        // than 2.2: a vertical speed of −5 becomes +1.1, keeping 45% of the
                        // horizontal speed.
                        bounced = true;
                        velocity = new Vector3(velocity.x * 0.45f, -velocity.y * 0.22f, velocity.z * 0.45f);
                        spin *= 0.35f;
                        // Snapped onto the surface so the next frame starts just above contact.
                        t.position = new Vector3(t.position.x, s + half, t.position.z);
                        if (!sinks) Sfx.At("plank_drop", t.position, 0.35f, Random.Range(1.1f, 1.4f));
                        return;
                    }
                    // Any later contact, or a slow or wet one, ends flight for good.
                    landed = true;
                    var fwd = t.right;
                    fwd.y = 0f;
                    // Heading is the flattened local X, falling back to forward and then world X
                    // when the axis points nearly straight up or down; the yaw from Atan2(−z, x)
                    // turns world X onto that heading.
                    if (fwd.sqrMagnitude < 0.001f) { fwd = t.forward; fwd.y = 0f; }
                    if (fwd.sqrMagnitude < 0.001f) fwd = Vector3.right;
                    fwd.Normalize();
                    // lie flat, keeping a little of its flight direction
                    rest = Quaternion.Euler(0f, Mathf.Atan2(-fwd.z, fwd.x) * Mathf.Rad2Deg, 0f);
                    // Splashes only when landing in water deeper than 0.02, and not for sinking
                    // pieces.
                    if (s > 0.02f && !sinks)
                        Sfx.At("water_splash", t.position, 0.25f, Random.Range(1.2f, 1.6f));
                }
                return;
            }

            // settled: turns towards its resting pose and kills any leftover spin
            t.rotation = Quaternion.Slerp(t.rotation, rest, 1f - Mathf.Exp(-9f * dt));

            // Target centre height is one half above the surface; the easing at the end follows
            // changes in the level smoothly.
            float want = s + half;
            // Sinking and bobbing apply only in water deeper than 0.02; on dry ground the piece
            // just holds at the surface.
            if (s > 0.02f)
            {
                if (sinks)
                {
                    // sinks below the surface, then is removed
                    sinkT += dt;
                    // Descends 0.25 per second from the surface and is destroyed after 2 seconds,
                    // about 0.5 below it.
                    want = s - sinkT * 0.25f;
                    if (sinkT > 2f) { Destroy(gameObject); return; }
                }
                else
                {
                    // loose pieces bob a little
                    want += Mathf.Sin(Time.time * 1.4f + seed) * 0.01f;
                    // Turns the rest yaw slowly and drifts the piece a few hundredths of a unit
                    // per second in a direction fixed by its seed.
                    rest = Quaternion.Euler(0f, 6f * dt * Mathf.Sin(seed), 0f) * rest;
                    t.position += new Vector3(Mathf.Sin(seed * 3.1f), 0, Mathf.Cos(seed * 2.3f)) * 0.03f * dt;
                }
            }
            var p = t.position;
            // Frame-rate independent easing: each frame closes 1 − e^(−10·dt) of the gap, about
            // 15% at 60 fps.
            t.position = new Vector3(p.x, Mathf.Lerp(p.y, want, 1f - Mathf.Exp(-10f * dt)), p.z);
        }
    }
}
