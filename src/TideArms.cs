/*
 * Builds and redraws a procedural mesh of two arms and hands every frame, attached under a head
 * transform on its own layer. LateUpdate clears the shared vertex, normal, UV and per-submesh
 * triangle lists, then calls BuildArm once per side. BuildArm derives shoulder and hand positions
 * from the public raise, reach, twitch, grow and turned values, then lays out forearm, wrist, palm
 * and five fingers. Seg and Finger each fill the scratch lists pts and rad, and Tube must run
 * right after each fill, because the next fill clears them.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Waterline
{
    public class TideArms : MonoBehaviour
    {
        public const int Layer = 31;
        /// <summary>
        /// raise hides the mesh at 0.01 or below; these values mostly feed Lerp, which clamps, but
        /// twmag and sway use them linearly.
        /// </summary>
        public float raise, pale, twitch, grow;
        public bool turned;
        public float reach;

        Mesh mesh;
        MeshRenderer mr;
        Material plaid, skin, tentacle;
        /// <summary>
        /// V, N and UV are parallel per-vertex lists; T holds one index list per submesh, in the
        /// same order as sharedMaterials (plaid, skin, tentacle).
        /// </summary>
        readonly List<Vector3> V = new(), N = new();
        readonly List<Vector2> UV = new();
        readonly List<int>[] T = { new(), new(), new() };
        /// <summary>
        /// Scratch centreline points and their radii, consumed by Tube.
        /// </summary>
        readonly List<Vector3> pts = new();
        readonly List<float> rad = new();
        /// <summary>
        /// The right arm (sx &gt; 0) reads seeds from 0, the left from 8, so the two arms writhe
        /// differently.
        /// </summary>
        readonly float[] seeds = new float[16];
        float time;

        public static TideArms Create(Transform head)
        {
            var o = new GameObject("TideArms") { layer = Layer };
            o.transform.SetParent(head, false);
            return o.AddComponent<TideArms>();
        }

        /// <summary>
        /// Copies the library material, or falls back to a URP unlit shader, so the per-frame
        /// SetColor on skin changes only this instance.
        /// </summary>
        static Material ViewModel(string name)
        {
            var m = Library.Mat(name);
            var mat = m ? new Material(m) : new Material(Shader.Find("Universal Render Pipeline/Unlit"));
            mat.name = name + "_VM";
            mat.SetFloat("_Unlit", 0.30f); mat.SetFloat("_SnapGrid", 0); mat.SetFloat("_Affine", 0); mat.SetFloat("_Cull", 0);
            return mat;
        }

        void Awake()
        {
            mesh = new Mesh { name = "TideArms" };
            // Marked dynamic because LateUpdate rewrites it every frame.
            mesh.MarkDynamic();
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            mr = gameObject.AddComponent<MeshRenderer>();
            mr.shadowCastingMode = ShadowCastingMode.Off; mr.receiveShadows = false;
            plaid = ViewModel("WL_Plaid");
            skin = ViewModel("WL_Skin");
            tentacle = ViewModel("WL_Tentacle"); tentacle.SetFloat("_Wet", 1);
            mr.sharedMaterials = new[] { plaid, skin, tentacle };
            for (int i = 0; i < seeds.Length; i++) seeds[i] = Random.Range(0f, 100f);
        }

        void OnDestroy()
        {
            // The mesh and materials were created at runtime in Awake, so they are freed here
            // explicitly.
            if (mesh) Destroy(mesh);
            foreach (var m in new[] { plaid, skin, tentacle }) if (m) Destroy(m);
        }

        void LateUpdate()
        {
            // Time keeps advancing while hidden, so the animation does not jump when the arms
            // reappear.
            time += Time.deltaTime;
            mr.enabled = raise > 0.01f;
            if (!mr.enabled) return;

            // pale 0 gives white; pale 1 gives the full pinkish grey tint.
            skin.SetColor("_BaseColor", Color.Lerp(Color.white, new Color(0.78f, 0.68f, 0.70f), pale));
            V.Clear(); N.Clear(); UV.Clear();
            foreach (var t in T) t.Clear();

            BuildArm(1f);
            BuildArm(-1f);

            // Clearing first drops old triangles before the vertex arrays are replaced.
            mesh.Clear();
            mesh.SetVertices(V); mesh.SetNormals(N); mesh.SetUVs(0, UV);
            mesh.subMeshCount = 3;
            // Bounds are skipped per submesh and recalculated once below.
            for (int s = 0; s < 3; s++) mesh.SetTriangles(T[s], s, false);
            mesh.RecalculateBounds();
        }

        /// <summary>
        /// Perlin output is remapped from about 0..1 to about -1..1; s picks a row and time scrolls
        /// along it.
        /// </summary>
        float Noise(float s, float speed)
        {
            return Mathf.PerlinNoise(s, time * speed) * 2f - 1f;
        }

        void BuildArm(float sx)
        {
            int si = sx > 0 ? 0 : 8;
            float rise = Mathf.SmoothStep(0f, 1f, raise);
            Vector3 shoulder = new(sx * 0.25f, -0.47f, 0.07f);
            Vector3 hand = new(sx * 0.13f, -0.15f, 0.37f);
            // Pushes the whole arm down and back while lowered: raise 0 gives the full offset,
            // raise 0.5 gives half, raise 1 gives none.
            Vector3 buried = new Vector3(sx * 0.05f, -0.42f, -0.06f) * (1f - rise);

            // For example, twitch 1 and grow 0 give 0.0085 of hand jitter.
            float twmag = 0.0025f + 0.006f * twitch + 0.003f * grow;
            Vector3 writhe = new(Noise(seeds[si], 9f), Noise(seeds[si + 1], 9f), Noise(seeds[si + 2], 9f));
            shoulder += buried;
            hand += buried + writhe * twmag;

            // Sway in degrees: amplitude 2.5 at grow 0 and 7.5 at grow 1; adding sx offsets the
            // phase between the arms.
            float sway = (2.5f + 5f * grow) * Mathf.Sin(time * 0.9f + sx);
            // Rotates the hand about the shoulder, with -16° pitch per unit of reach.
            hand = shoulder + Quaternion.Euler(-reach * 16f + sway * 0.4f, sway * sx, 0) * (hand - shoulder);

            Vector3 axis = (hand - shoulder).normalized;
            float len = (hand - shoulder).magnitude;
            Vector3 ud = (Vector3.down * 0.55f + Vector3.forward * 0.85f).normalized;
            // n is the down-forward direction with its component along the arm removed, so it is
            // perpendicular to axis before the 22° per-side roll.
            Vector3 n = ud - axis * Vector3.Dot(ud, axis);
            n = Quaternion.AngleAxis(sx * 22f, axis) * n.normalized;
            Vector3 side = Vector3.Cross(n, axis).normalized;
            // Forces side to point toward the body's midline, so finger spread and thumb placement
            // mirror correctly.
            if (Vector3.Dot(side, new Vector3(sx, 0, 0)) > 0) side = -side;

            // forearm
            Seg(shoulder - axis * 0.25f, shoulder + axis * len * 0.9f, 0.056f, 0.047f, n, 0);

            // The wrist thickens by up to 22% as grow rises; turned moves the wrist and palm to
            // the tentacle submesh.
            float wr = 1f + 0.22f * grow;
            int sub = turned ? 2 : 1;
            // Starts at 80% of the forearm, overlapping it so no gap shows.
            Seg(shoulder + axis * len * 0.8f, hand, 0.034f * wr, 0.031f * wr, n, sub);

            float palm = Mathf.Lerp(0.082f, 0.066f, grow);
            pts.Clear(); rad.Clear();
            pts.Add(hand - axis * 0.01f); rad.Add(0.032f * wr);
            pts.Add(hand + axis * palm * 0.5f); rad.Add(0.050f);
            pts.Add(hand + axis * palm); rad.Add(0.047f);
            // The flat value 0.38 squashes the palm's cross-section along one axis; capEnd closes
            // its far end.
            Tube(n, 0.38f, true, sub, turned ? 2.4f : 3f);

            // Besides thickness, these set each finger's base length.
            float[] thick = { 0.072f, 0.083f, 0.079f, 0.064f, 0.058f };
            for (int i = 0; i < 5; i++)
            {
                bool thumb = i == 4;
                Vector3 p; Vector3 dir;
                if (!thumb)
                {
                    // Spreads the four fingers across the palm: finger 0 sits at -0.036 and finger
                    // 3 at +0.036 when grow is 0.
                    float off = (i - 1.5f) * 0.024f * (1f - 0.2f * grow);
                    p = hand + axis * (palm * 0.9f) + side * off;
                    // Fans the fingers 9° apart, mirrored by sx.
                    dir = Quaternion.AngleAxis((i - 1.5f) * 9f * sx, n) * axis;
                }
                else
                {
                    p = hand + axis * 0.022f + side * 0.032f + n * 0.004f;
                    dir = (axis * 0.55f + side * 0.8f + n * 0.25f).normalized;
                }

                // per-finger twitch
                float sd = seeds[(i * 3 + si) % seeds.Length];
                // tw ranges from 1 to 1.5 and only lengthens fingers.
                float tw = 1f + 0.5f * twitch * Mathf.Clamp01(Noise(sd + 3f, 1.4f) + 0.4f);
                // At grow 0 with tw 1, finger 1 is 0.083 long; at grow 1 it is 0.083 × 6.4 ≈ 0.53.
                float fingerLen = thick[i] * Mathf.Lerp(tw, thumb ? 4.6f : 5.6f + i % 2 * 0.8f, grow);
                float r0 = Mathf.Lerp(thumb ? 0.012f : 0.0105f, thumb ? 0.021f : 0.024f, grow);
                float r1 = Mathf.Lerp(0.0065f, 0.0018f, grow);
                Finger(p, dir, n, fingerLen, r0, r1, sd, thumb, sx);
            }
        }

        void Finger(Vector3 p, Vector3 dir, Vector3 n, float len, float r0, float r1, float sd, bool thumb, float sx)
        {
            int SEG = 14;
            float segLen = len / SEG;
            pts.Clear(); rad.Clear();
            pts.Add(p - dir * 0.006f); rad.Add(r0);

            // Curl angles are totals in degrees, spread over SEG steps; a larger grow adds a slow,
            // seed-phased oscillation.
            float base_ = Mathf.Lerp(thumb ? 18f : 34f, 40f + 60f * Mathf.Sin(time * 0.6f + sd), grow);
            float curlB = twitch * 55f * Mathf.Max(0, Noise(sd, 3.2f));
            float curlV = Mathf.Lerp(3f, 190f, grow);
            float curlW = Mathf.Lerp(0f, 140f, grow);
            float fan = reach * 50f;

            for (int i = 1; i <= SEG; i++)
            {
                float f = i / (float)SEG;
                // The wave term is scaled by f, so tips move most; fan straightens each step in
                // proportion to reach.
                float bend = (base_ + curlB) / SEG + curlV / SEG * Mathf.Sin(f * 5.5f - time * 2.4f + sd) * f;
                float wav = curlW / SEG * Mathf.Sin(f * 4.1f - time * 1.9f + sd * 1.7f) * f;

                Vector3 bendAxis = Vector3.Cross(dir, n);
                // Skips the bend when dir is parallel to n, where the cross product vanishes.
                if (bendAxis.sqrMagnitude > 1e-6f)
                    dir = Quaternion.AngleAxis(bend - fan / SEG, bendAxis.normalized) * dir;
                dir = Quaternion.AngleAxis(wav * sx, n) * dir;
                dir.Normalize();
                p += dir * segLen;
                pts.Add(p);

                float bulb = (1f - grow) * 0.12f * Mathf.Max(0, Mathf.Cos(f * Mathf.PI * 3f));
                // The radius tapers from r0 to r1, bulges where cos(3πf) > 0 for knuckles while
                // grow < 1, and shrinks the last ring to 35%.
                rad.Add(Mathf.Lerp(r0, r1, Mathf.Pow(f, 0.85f)) * (1f + bulb) * (i == SEG ? 0.35f : 1f));
            }
            // A zero-radius end ring closes the fingertip to a point.
            pts.Add(p + dir * 0.004f); rad.Add(0f);
            Tube(n, 1f, false, turned ? 2 : 1, turned ? 2.4f : 6f);
        }

        void Seg(Vector3 a, Vector3 b, float ra, float rb, Vector3 up, int sub)
        {
            pts.Clear(); rad.Clear();
            pts.Add(a); rad.Add(ra);
            pts.Add(Vector3.Lerp(a, b, 0.5f)); rad.Add((ra + rb) * 0.5f);
            pts.Add(b); rad.Add(rb);
            // The middle point gives the segment a third ring; vScale sets texture tiling per
            // submesh.
            Tube(up, 1f, false, sub, sub == 2 ? 2.4f : sub == 0 ? 4f : 6f);
        }

        void Tube(Vector3 up, float flat, bool capEnd, int sub, float vScale)
        {
            int baseV = V.Count;
            Vector3 prev = (pts[1] - pts[0]).normalized;
            Vector3 right = up - prev * Vector3.Dot(up, prev);
            // Fallback for when up is parallel to the first tangent, where the projection
            // vanishes.
            if (right.sqrMagnitude < 1e-6f) right = Vector3.Cross(prev, Vector3.right);
            right.Normalize();
            float v = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                Vector3 next = i < pts.Count - 1 ? (pts[i + 1] - pts[i]).normalized : prev;
                if (i > 0)
                {
                    Vector3 m = (prev + next).normalized;
                    if (m.sqrMagnitude < 1e-6f) m = next;
                    // Parallel transport: right is turned by the bend toward the averaged tangent,
                    // so rings do not twist.
                    right = Quaternion.FromToRotation(prev, m) * right;
                    v += (pts[i] - pts[i - 1]).magnitude;
                }
                Vector3 fwd = i == 0 ? next : prev + next;
                fwd = fwd.sqrMagnitude < 1e-6f ? next : fwd.normalized;
                right = (right - fwd * Vector3.Dot(right, fwd)).normalized;
                Vector3 third = Vector3.Cross(fwd, right);
                // There are 8 vertices per ring; k = 7 repeats the position of k = 0 with U = 1,
                // so the texture seam wraps cleanly.
                for (int k = 0; k <= 7; k++)
                {
                    float a = k / 7f * Mathf.PI * 2;
                    Vector3 d = third * Mathf.Cos(a) + right * Mathf.Sin(a) * flat;
                    V.Add(pts[i] + d * rad[i]);
                    // Dividing by flat is the normal of the squashed ellipse; the 0.2 floor avoids
                    // extreme values.
                    N.Add((third * Mathf.Cos(a) + right * Mathf.Sin(a) / Mathf.Max(0.2f, flat)).normalized);
                    UV.Add(new Vector2(k / 7f, v * vScale));
                }
                prev = next;
            }
            var t = T[sub];
            for (int i = 0; i < pts.Count - 1; i++)
                for (int k = 0; k < 7; k++)
                {
                    // Each pair of neighbouring rings forms 7 quads of two triangles, and each
                    // ring is 8 indices ahead of the previous one.
                    int j = baseV + i * 8 + k, nx = j + 8;
                    t.Add(j); t.Add(nx); t.Add(j + 1);
                    t.Add(j + 1); t.Add(nx); t.Add(nx + 1);
                }
            if (capEnd)
            {
                // The cap is a triangle fan from the last ring to an apex at the last point, whose
                // normal is the final tangent.
                int ring = baseV + (pts.Count - 1) * 8;
                int apex = V.Count;
                V.Add(pts[^1]); N.Add(prev); UV.Add(new Vector2(0.5f, v * vScale));
                for (int k = 0; k < 7; k++) { t.Add(ring + k); t.Add(ring + k + 1); t.Add(apex); }
            }
        }
    }
}
