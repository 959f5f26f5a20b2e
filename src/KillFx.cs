using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Waterline
{
    // Everything you see during a kill: the tentacles, the torso they hold, the blood, the stains on the shirt and the red edge.
    public class KillFx : MonoBehaviour
    {
        public class Tentacle
        {
            public List<Vector3> pts = new List<Vector3>();    // control points: starts where the arm lets go, ends where the kill is
            public Mesh mesh;
            public MeshRenderer renderer;
            public float r0 = 0.06f;
            public float r1 = 0.012f;
            public bool skinUV = true;     // the skin tiled along its length. Off for the torso's cloth.
            public float[] blood;
            public Mesh coat;

            // measured for splashes: where the surface actually is, and how big it is there. Filled in by Rebuild.
            public readonly List<Vector3> path = new List<Vector3>();
            public readonly List<float> pathU = new List<float>();
            public readonly List<float> pathR = new List<float>();
        }

        public static KillFx I;

        public static KillFx Begin()
        {
            KillFx.End();
            var go = new GameObject("KillFx");
            I = go.AddComponent<KillFx>();
            I.Build();
            return I;
        }
        public static void End()
        {
            if (I) Object.Destroy(I.gameObject);
            I = null;
            // The leaf is static and outlives the component, so without this a later kill would
            // keep pushing its tentacles off an earlier one's door.
            keepOff = null;
        }

        // The leaf that has to stay shut: points of a tentacle that end up inside its box are pushed out through the nearest face.
        static Transform keepOff;
        static Bounds keepBox;
        static float worstIn;     // deepest the line got at its worst, in metres
        public static void KeepOff(Transform leaf)
        {
            keepOff = null;
            worstIn = 0;
            var f = leaf ? leaf.GetComponent<MeshFilter>() : null;
            if (f == null || f.sharedMesh == null) return;
            keepOff = leaf;
            // keepBox stays in the mesh's own space. Points are brought into that space with
            // InverseTransformPoint, which also undoes the leaf's scale.
            keepBox = f.sharedMesh.bounds;
        }
        public static string DoorCheck(string a)
        {
            // The argument is not used.
            return "into door " + worstIn.ToString("F3")
                 + (keepOff ? " (leaf at " + keepOff.localEulerAngles.y.ToString("F0") + ")" : " (no leaf)");
        }

        // How deep a point in the leaf's space sits inside its box grown by pad, and the push that takes it out the nearest face.
        private static float Depth(Vector3 l, float pad, out Vector3 push)
        {
            // Returns 0 when the point is outside the padded box or exactly on a face of it.
            // Otherwise the nearest face wins, and push is that distance along that axis. E.g. box
            // x from -0.5 to 0.5, pad 0.05, point at x 0.5 with y and z well inside: 0.05 to the
            // +x face beats 1.05 to the -x face, so push is (+0.05, 0, 0).
            push = Vector3.zero;
            Vector3 lo = keepBox.min - Vector3.one * pad, hi = keepBox.max + Vector3.one * pad;
            if (l.x <= lo.x || l.x >= hi.x || l.y <= lo.y || l.y >= hi.y || l.z <= lo.z || l.z >= hi.z) return 0;
            float d = l.x - lo.x; push = new Vector3(-d, 0, 0);
            if (hi.x - l.x < d) { d = hi.x - l.x; push = new Vector3(d, 0, 0); }
            if (l.y - lo.y < d) { d = l.y - lo.y; push = new Vector3(0, -d, 0); }
            if (hi.y - l.y < d) { d = hi.y - l.y; push = new Vector3(0, d, 0); }
            if (l.z - lo.z < d) { d = l.z - lo.z; push = new Vector3(0, 0, -d); }
            if (hi.z - l.z < d) { d = hi.z - l.z; push = new Vector3(0, 0, d); }
            return d;
        }
        static void KeepOut(Tentacle t)
        {
            var pts = t.pts; int n = pts.Count;
            // This is the same taper as Rebuild's radius, but it runs by control point index
            // rather than arc length, so it only approximates the tube's thickness there.
            System.Func<int,float> Rad = k => Mathf.Lerp(t.r0, t.r1, Mathf.Pow(k / (float)(n - 1), 0.8f));
            // measured along the segments, not only at the control points
            for (int i = 0; i < n - 1; i++) for (int q = 0; q < 4; q++)
            {
                // Four samples per segment, at 0, 1/4, 1/2 and 3/4. The last control point is
                // checked only in the push pass below. Each sample is padded with the radius at
                // its segment's start.
                var l = keepOff.InverseTransformPoint(Vector3.Lerp(pts[i], pts[i + 1], q / 4f));
                Vector3 pp; float d = Depth(l, Rad(i), out pp);
                // worstIn only grows until KeepOff resets it, so it holds the worst depth over the
                // whole kill, measured before the push.
                if (d > worstIn) worstIn = d;
            }
            for (int i = 0; i < n; i++)
            {
                var l = keepOff.InverseTransformPoint(pts[i]);
                Vector3 push; float d = Depth(l, Rad(i), out push);
                if (d > 0) pts[i] = keepOff.TransformPoint(l + push);
            }
        }

        // the package's materials as the kill's own, so colours and shader settings come through
        readonly List<Tentacle> tentacles = new List<Tentacle>();
        static Material Copy(string name, Color tint, float unlit)
        {
            var src = Library.Mat(name);
            var m = src ? new Material(src) : new Material(Shader.Find("Universal Render Pipeline/Unlit"));
            m.SetColor("_BaseColor", tint);
            m.SetFloat("_Unlit", unlit);
            m.SetFloat("_Cull", 0f);          // both faces
            return m;
        }

        void Build()
        {
            tentacleMat = Copy("WL_Tentacle", Color.white, 0.1f);
            tentacleMat.SetFloat("_Wet", 1f);
            plaidMat = Copy("WL_Plaid", Color.white, 0.1f);

            // a cold blue for the kill
            coldLight = new GameObject("KillLight").AddComponent<Light>();
            coldLight.transform.SetParent(transform, false);
            coldLight.type = LightType.Point;
            coldLight.range = 7f;
            coldLight.intensity = 0f;
            coldLight.color = new Color(0.62f, 0.72f, 0.95f);
            coldLight.shadows = LightShadows.None;

            // The floor plane has to exist before the Blood systems are made, since they collide
            // with it.
            floorPlane = new GameObject("KillFloor").transform;
            floorPlane.SetParent(transform, false);
            floorPlane.position = new Vector3(0, 0.004f, 0);

            bloodMat = new Material(Library.Mat("WL_Blood"));
            spray   = Blood("BloodSpray", 0.010f, 0.032f, 1.6f, 4.6f, 30f);
            stream  = Blood("BloodStream", 0.008f, 0.022f, 0.35f, 1.3f, 14f);
            drip    = Blood("BloodDrip",   0.006f, 0.016f, 0f, 0.25f, 8f);

            splatMat = new Material(Library.Mat("WL_BloodSurface"));
            dropStainMat = new Material(Library.Mat("WL_BloodSurfaceDrops"));
            stains = new BloodSplatter(transform, splatMat, dropStainMat);
            stains.Prepare(new Vector3(0, 1.2f, -3), 4.5f);
            stains.other = HitTentacles;   // a drop landing on the tentacle is what starts the red on it

            coatMat = new Material(Library.Mat("WL_Blood"));
            coatMat.SetTexture("_BaseMap", SmearTex());
            coatMat.SetFloat("_OffsetFactor", 0f);
            coatMat.SetFloat("_OffsetUnits", 0f);
            coatMat.SetFloat("_NearFade", 0f);

            var overlay = new GameObject("KillOverlay");
            overlay.transform.SetParent(transform, false);
            canvas = overlay.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 5;
            var redGo = new GameObject("Red", typeof(RectTransform));
            redGo.transform.SetParent(canvas.transform, false);
            red = redGo.AddComponent<RawImage>();
            red.raycastTarget = false;
            var edge = Resources.Load<Texture2D>("UI/KillEdgeRed");
            // The fallback is kept in edgeTex so that OnDestroy can free it.
            red.texture = edge != null ? edge : (edgeTex = EdgeRed());
            red.color = new Color(1f, 1f, 1f, 0f);
            var rt = red.rectTransform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }

        ParticleSystem Blood(string name, float size0, float size1, float speed0, float speed1, float cone)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // A new particle system plays at once, and Unity does not allow setting duration while
            // it plays, so it is stopped and cleared first.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.playOnAwake = false;
            main.loop = true;
            main.duration = 1f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.9f, 1.8f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed0, speed1);
            main.startSize = new ParticleSystem.MinMaxCurve(size0, size1);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.82f, 0.7f, 0.7f, 1f), new Color(1f, 0.93f, 0.93f, 1f));
            var sheet = ps.textureSheetAnimation;
            sheet.enabled = true;
            sheet.numTilesX = 2;
            sheet.numTilesY = 2;
            sheet.animation = ParticleSystemAnimationType.WholeSheet;
            sheet.frameOverTime = new ParticleSystem.MinMaxCurve(0f);
            sheet.startFrame = new ParticleSystem.MinMaxCurve(0f, 0.999f);   // one random tile per drop
            main.gravityModifier = 1f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 3000;
            var emission = ps.emission;
            emission.enabled = true;
            // The systems emit nothing on their own: the spray fires by Emit, and the stream and
            // drip take their rates in Update.
            emission.rateOverTime = 0f;
            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = cone;
            shape.radius = 0.025f;
            var sizeLife = ps.sizeOverLifetime;
            sizeLife.enabled = true;
            sizeLife.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0.6f)));
            var noise = ps.noise;
            noise.enabled = true;
            noise.strength = 0.25f;
            noise.frequency = 2.5f;
            noise.scrollSpeed = 0.5f;
            var col = ps.collision;
            col.enabled = true;
            col.type = ParticleSystemCollisionType.Planes;
            col.SetPlane(0, floorPlane);
            col.dampen = 1f;
            col.bounce = 0f;
            col.lifetimeLoss = 1f;     // a drop that reaches the floor is gone; the stain takes over
            col.radiusScale = 0.5f;
            var pr = go.GetComponent<ParticleSystemRenderer>();
            pr.renderMode = ParticleSystemRenderMode.Stretch;
            pr.velocityScale = 0.015f;
            pr.lengthScale = 0.8f;
            pr.sharedMaterial = bloodMat;
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.receiveShadows = false;
            pr.sortMode = ParticleSystemSortMode.Distance;
            // Unity measures this as a fraction of the screen, so it caps how big a drop near the
            // camera can get.
            pr.maxParticleSize = 0.035f;
            ps.Play();
            return ps;
        }

        void OnDestroy()
        {
            if (I == this) I = null;
            if (arms) Object.Destroy(arms.gameObject);
            // The torso sits under the player, not under this object, so it is not destroyed along
            // with this object and needs its own Destroy.
            if (torso) Object.Destroy(torso.gameObject);
            foreach (var t in tentacles) if (t.mesh) Object.Destroy(t.mesh);
            if (stains != null)
            {
                // The report is taken before Dispose, so Stains can still answer after the kill is
                // gone.
                lastStains = stains.Report();
                stains.Dispose();
            }
            foreach (var t in tentacles) if (t.coat) Object.Destroy(t.coat);
            if (coatMat)
            {
                // The smear texture was made by SmearTex for this material alone, so it is
                // destroyed along with it.
                Object.Destroy(coatMat.GetTexture("_BaseMap"));
                Object.Destroy(coatMat);
            }
            foreach (var m in new[] { tentacleMat, bloodMat, plaidMat, splatMat, dropStainMat })
                if (m) Object.Destroy(m);
            if (torsoMesh) Object.Destroy(torsoMesh);
            // Only the fallback edge texture is created here; a loaded one is left alone.
            if (edgeTex) Object.Destroy(edgeTex);
        }

        Material tentacleMat, plaidMat, bloodMat, splatMat, dropStainMat;
        Transform torso, floorPlane;
        Mesh torsoMesh;
        BloodSplatter stains;
        Light coldLight;

        // The red edge is a static image, and a breath of it as they catch. Only the colour is driven per frame.
        Canvas canvas; RawImage red; Texture2D edgeTex; float flashT = 99f, flashPeak, hold;

        // the arms reaching up and the takedown state they move on. Owned per kill, destroyed with it
        public TideArms arms;

        ParticleSystem spray, stream, drip;
        float streamRate, dripRate;

        // Blood on the tentacles: an alpha smear over the blood material, with depth offset switched off.
        Material coatMat;

        MeshRenderer torsoR;
        Vector3 woundAt;
        float shirtWet, shirtNext;

        static string lastStains = "no kill yet";

        public void Skin(string character)
        {
            var src = Resources.Load<Material>("Materials/WL_Cloth_MutationSkin_" + character);
            if (src) tentacleMat.SetTexture("_BaseMap", src.GetTexture("_BaseMap"));
            tentacleMat.SetFloat("_Unlit", 0f);     // it's flesh: it has to catch the light
            tentacleMat.SetFloat("_Gloss", 0.22f);
            tentacleMat.SetFloat("_Affine", 0.2f);
        }

        public Tentacle NewTentacle(float r0, float r1)
        {
            var go = new GameObject("KillTentacle");
            go.transform.SetParent(transform, false);
            var t = new Tentacle { r0 = r0, r1 = r1 };
            t.mesh = new Mesh { name = "KillTentacle" };
            t.mesh.MarkDynamic();                 // rebuilt every frame
            go.AddComponent<MeshFilter>().sharedMesh = t.mesh;
            t.renderer = go.AddComponent<MeshRenderer>();
            t.renderer.sharedMaterial = tentacleMat;
            t.renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // 48 bins of blood run from base (u 0) to tip (u 1), each holding 0..1.
            t.blood = new float[48];
            t.coat = new Mesh { name = "KillTentacleBlood" };
            t.coat.MarkDynamic();
            var cgo = new GameObject("KillTentacleBlood");
            // The coat sits at identity under the tentacle, so it shares the tube's space.
            cgo.transform.SetParent(go.transform, false);
            cgo.AddComponent<MeshFilter>().sharedMesh = t.coat;
            var cr = cgo.AddComponent<MeshRenderer>();
            cr.sharedMaterial = coatMat;
            cr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            cr.receiveShadows = false;
            tentacles.Add(t);
            return t;
        }

        // control points -> a smooth tube. Centripetal Catmull-Rom through the points, then a ring at each sample against a
        // frame carried along the curve (parallel transport, without Frenet's spins at the inflections).
        public static void Rebuild(Tentacle t)
        {
            t.mesh.Clear();
            // KeepOut writes the pushed points back into t.pts, so the caller's control points
            // move, not only this frame's mesh. It needs at least two points, since Rad divides by
            // n - 1.
            if (keepOff && t.pts.Count >= 2) KeepOut(t);

            // repeated points ring nothing
            Control.Clear();
            foreach (var p in t.pts)
                if (Control.Count == 0 || (p - Control[Control.Count - 1]).sqrMagnitude > 1e-6f) Control.Add(p);
            // With fewer than two distinct points, the mesh stays empty from the Clear above.
            if (Control.Count < 2) return;

            Path.Clear();
            // Path starts with the first control point, and each span then adds samples s =
            // 1..steps. So a span's end is added once, and it is also the next span's start.
            Path.Add(Control[0]);
            for (int i = 0; i < Control.Count - 1; i++)
            {
                var p0 = Control[i]; var p1 = Control[i + 1];
                float chord = Vector3.Distance(p0, p1);
                // At the ends, the missing neighbour is clamped to the point itself, so the first
                // and last tangents follow the chord.
                var m0 = Control[Mathf.Max(0, i - 1)]; var m1 = Control[Mathf.Min(Control.Count - 1, i + 2)];
                // tangents to the neighbours, capped at the chord so unevenly spaced points don't loop
                var v0 = (p1 - m0).normalized * Mathf.Min(chord, i > 0 ? Vector3.Distance(p0, m0) : chord);
                var v1 = (m1 - p0).normalized * Mathf.Min(chord, i + 2 < Control.Count ? Vector3.Distance(p1, m1) : chord);
                // There is one sample about every 3.5 cm, with at least 2 and at most 24 per span.
                // A 0.2 m chord gives ceil(5.71) = 6.
                int steps = Mathf.Clamp(Mathf.CeilToInt(chord / 0.035f), 2, 24);
                for (int s = 1; s <= steps; s++)
                {
                    float u = s / (float)steps;
                    float u2 = u * u, u3 = u2 * u;
                    // This is the cubic Hermite basis with v0 and v1 as end tangents; at u 1 it
                    // lands exactly on p1.
                    Path.Add((2 * u3 - 3 * u2 + 1) * p0 + (u3 - 2 * u2 + u) * v0 + (-2 * u3 + 3 * u2) * p1 + (u3 - u2) * v1);
                }
            }

            // arc length, so the radius and UVs run along it
            float total = 0;
            for (int i = 1; i < Path.Count; i++) total += Vector3.Distance(Path[i - 1], Path[i]);
            // A tube shorter than 8 mm is not drawn and stays cleared.
            if (total < 0.008f) return;

            V.Clear(); N.Clear(); UV.Clear(); T.Clear();
            CV.Clear(); CN.Clear(); CUV.Clear(); CC.Clear();
            bool coated = t.coat != null && t.blood != null;
            // Any bin above 0.02 gives the whole tube a coat. Below that, no coat vertices are
            // built at all.
            bool dirty = false; if (coated) foreach (var b in t.blood) if (b > 0.02f) { dirty = true; break; }
            t.path.Clear(); t.pathU.Clear(); t.pathR.Clear();

            Vector3 prev = (Path[1] - Path[0]).normalized;
            Vector3 side = Vector3.Cross(prev, Vector3.up);
            // A path starting straight up has no side against world up, so right is used instead.
            if (side.sqrMagnitude < 0.0001f) side = Vector3.Cross(prev, Vector3.right);
            side.Normalize();
            float run = 0;
            const int ring = 10;
            for (int i = 0; i < Path.Count; i++)
            {
                Vector3 next = i < Path.Count - 1 ? Path[i + 1] - Path[i] : prev;
                next = next.sqrMagnitude < 1e-8f ? prev : next.normalized;
                if (i > 0) run += (Path[i] - Path[i - 1]).magnitude;
                // the bisector of the corner: approach + leaving
                Vector3 tan = i == 0 ? next : prev + next;
                tan = tan.sqrMagnitude < 1e-6f ? next : tan.normalized;
                // Parallel transport: carry the last ring's side across the rotation into this tangent
                if (i > 0) side = Quaternion.FromToRotation(prev, tan) * side;
                // This removes any part of side that lies along the tangent, so rounding can't let
                // the frame drift out of square.
                side -= tan * Vector3.Dot(side, tan);
                if (side.sqrMagnitude < 1e-6f) side = Vector3.Cross(tan, Mathf.Abs(tan.y) < 0.9f ? Vector3.up : Vector3.right);
                side.Normalize();
                var bin = Vector3.Cross(tan, side);
                float u = run / total;
                // E.g. r0 0.06, r1 0.012 and u 0.5: 0.5^0.8 ≈ 0.574, so r ≈ 0.06 - 0.048 × 0.574 ≈
                // 0.032.
                float r = i == Path.Count - 1 ? 0 : Mathf.Lerp(t.r0, t.r1, Mathf.Pow(u, 0.8f));   // taper to the tip, closed at the end
                t.path.Add(Path[i]); t.pathU.Add(u); t.pathR.Add(r);   // the surface where we put it: a splash consults these
                float cover = dirty ? Cover(t.blood, u) : 0f;
                // the skin's U mirrors around the ring, so there is no seam down one side
                for (int k = 0; k <= ring; k++)
                {
                    float ang = k / (float)ring * Mathf.PI * 2f;
                    V.Add(Path[i] + (bin * Mathf.Cos(ang) + side * Mathf.Sin(ang)) * r);
                    N.Add(bin * Mathf.Cos(ang) + side * Mathf.Sin(ang));
                    float uu = k / (float)ring;
                    // As k goes 0..10, U goes 0, 0.2 .. 1 at k 5, then back to 0, so both ends of
                    // the ring meet on the same texel. The cloth instead tiles 2.2 times per metre
                    // of length.
                    UV.Add(t.skinUV ? new Vector2(1f - Mathf.Abs(2f * uu - 1f), u) : new Vector2(uu, run * 2.2f));
                    if (dirty)
                    {
                        // broken tones, not a uniform coat: patches of skin showing through
                        float gn = Mathf.PerlinNoise(run * 7 + Mathf.Cos(ang) * 0.9f + 3.1f, Mathf.Sin(ang) * 0.9f + 7.7f);
                        // E.g. cover 1 with noise 0.5 gives (1 - 0.3) × 2.8, clamped to 1. Cover
                        // 0.3 with the same noise gives 0, so the skin shows.
                        float tone = Mathf.Clamp01((cover - 0.6f * gn) * 2.8f);
                        // The coat is 7% wider plus 2.5 mm, so it sits just outside the skin: r
                        // 0.06 becomes 0.0667.
                        CV.Add(Path[i] + (bin * Mathf.Cos(ang) + side * Mathf.Sin(ang)) * (r * 1.07f + 0.0025f));
                        CN.Add(bin * Mathf.Cos(ang) + side * Mathf.Sin(ang));
                        CUV.Add(new Vector2(uu, run * 3.3f));
                        CC.Add(new Color(1f, 1f, 1f, tone));
                    }
                }
                prev = tan;
            }
            // a quad is two triangles between neighbouring rings; the last vertex of a ring repeats its first, so the seam closes
            int rings = ring + 1, segs = Path.Count - 1;
            for (int s = 0; s < segs; s++) for (int k = 0; k < ring; k++)
            {
                // Vertex a is position k on ring s, and b is the same position one ring on.
                int a = s * rings + k, b = a + rings;
                T.Add(a);     T.Add(b);     T.Add(a + 1);
                T.Add(a + 1); T.Add(b);     T.Add(b + 1);
            }

            t.mesh.SetVertices(V); t.mesh.SetNormals(N); t.mesh.SetUVs(0, UV); t.mesh.SetTriangles(T, 0);
            t.mesh.RecalculateBounds();

            if (coated)
            {
                t.coat.Clear();
                // no vertices at all while the tube is clean
                if (dirty)
                {
                    // The coat has one vertex per skin vertex in the same order, so the skin's
                    // triangle list T fits it unchanged.
                    t.coat.SetVertices(CV); t.coat.SetNormals(CN); t.coat.SetUVs(0, CUV); t.coat.SetColors(CC); t.coat.SetTriangles(T, 0);
                    t.coat.RecalculateBounds();
                }
            }
        }

        // how much blood there is at u along the tube, between the two nearest bins
        static float Cover(float[] bins, float u)
        {
            // 48 bins leave 47 gaps, so u 0.5 lands at 23.5, halfway between bins 23 and 24. At u
            // 1, i is held at Length - 2 so that i + 1 stays in range. At least two bins are
            // needed.
            float f = Mathf.Clamp01(u) * (bins.Length - 1);
            int i = Mathf.Min((int)f, bins.Length - 2);
            return Mathf.Clamp01(Mathf.Lerp(bins[i], bins[i + 1], f - i));
        }

        /// <summary>
        /// These scratch lists are shared by every Rebuild call and cleared on entry, so one
        /// rebuild must finish before the next one starts.
        /// </summary>
        static readonly List<Vector3> V = new List<Vector3>();
        static readonly List<Vector3> N = new List<Vector3>();
        static readonly List<Vector2> UV = new List<Vector2>();
        static readonly List<int> T = new List<int>();
        static readonly List<Vector3> CV = new List<Vector3>();
        static readonly List<Vector3> CN = new List<Vector3>();
        static readonly List<Vector2> CUV = new List<Vector2>();
        static readonly List<Color> CC = new List<Color>();

        // Bleed onto the tube itself: blood gathers where the tube passes near the given point, fading towards the rim.
        public void Soak(Tentacle t, Vector3 at, float radius, float rate)
        {
            if (t == null || t.blood == null || t.path.Count == 0) return;
            float r2 = radius * radius, dt = Time.deltaTime;
            int top = t.blood.Length - 1;
            for (int i = 0; i < t.path.Count; i += 2)
            {
                float d2 = (t.path[i] - at).sqrMagnitude;
                if (d2 > r2) continue;
                int n = Mathf.Clamp(Mathf.RoundToInt(t.pathU[i] * top), 0, top);
                // Blood gathers at the full rate at the centre and 40% of it at the rim, scaled by
                // frame time and capped at 1.
                t.blood[n] = Mathf.Min(1f, t.blood[n] + rate * dt * (1f - 0.6f * Mathf.Sqrt(d2) / radius));
            }
        }

        // A drop whose flight crosses a tentacle marks it: a small fresh coat at the first place it hits.
        bool HitTentacles(Vector3 from, Vector3 to)
        {
            // The box around the drop's flight lets whole tentacles be skipped before any segment
            // test.
            var box = new Bounds((from + to) * 0.5f, new Vector3(Mathf.Abs(to.x - from.x), Mathf.Abs(to.y - from.y), Mathf.Abs(to.z - from.z)));
            Tentacle best = null;
            // s runs 0..1 along the flight, so 2 means no hit yet. Of all hits, the one nearest to
            // where the drop set out wins.
            float bestD = 2f;
            float bestU = 0;
            foreach (var t in tentacles)
            {
                if (t.blood == null || t.path.Count < 3) continue;
                var b = t.mesh.bounds; b.Expand(0.03f); if (!b.Intersects(box)) continue;
                var P = t.path;
                for (int i = 0; i < P.Count - 1; i += 2)
                {
                    int j = Mathf.Min(i + 2, P.Count - 1);
                    float hr = t.pathR[i] + 0.006f; if (hr < 0.008f) continue;   // the tip: too thin to hit
                    float s, k;
                    if (SegmentDistance(from, to, P[i], P[j], out s, out k) >= hr || s >= bestD) continue;
                    bestD = s; best = t; bestU = Mathf.Lerp(t.pathU[i], t.pathU[j], k);
                }
            }
            if (best == null) return false;
            var bn = best.blood.Length - 1;
            int c = Mathf.RoundToInt(bestU * bn);
            for (int i = -1; i <= 1; i++)
            {
                int n = Mathf.Clamp(c + i, 0, bn);
                // This adds 0.24 to the bin hit and 0.1 to each neighbour, clamped at the array's
                // ends and capped at 1.
                best.blood[n] = Mathf.Min(1f, best.blood[n] + (i == 0 ? 0.24f : 0.1f));
            }
            return true;
        }

        // closest point pair between two segments: s along p, k along q
        static float SegmentDistance(Vector3 p0, Vector3 p1, Vector3 q0, Vector3 q1, out float s, out float k)
        {
            var d1 = p1 - p0; var d2 = q1 - q0; var r = p0 - q0;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
            if (a < 1e-10f && e < 1e-10f) { s = k = 0; return r.magnitude; }
            if (a < 1e-10f) { s = 0; k = Mathf.Clamp01(f / e); }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e < 1e-10f) { k = 0; s = Mathf.Clamp01(-c / a); }
                else
                {
                    float bterm = Vector3.Dot(d1, d2), den = a * e - bterm * bterm;
                    // Nearly parallel segments have no unique closest pair, so s starts at 0 and k
                    // is solved from it.
                    s = den > 1e-10f ? Mathf.Clamp01((bterm * f - c * e) / den) : 0f;
                    k = (bterm * s + f) / e;
                    // If k falls outside 0..1, it is clamped and s is solved again for that end of
                    // q.
                    if (k < 0) { k = 0; s = Mathf.Clamp01(-c / a); }
                    else if (k > 1) { k = 1; s = Mathf.Clamp01((bterm - c) / a); }
                }
            }
            float dx = p0.x + d1.x * s - (q0.x + d2.x * k), dy = p0.y + d1.y * s - (q0.y + d2.y * k), dz = p0.z + d1.z * s - (q0.z + d2.z * k);
            return Mathf.Sqrt(dx * dx + dy * dy + dz * dz);
        }
        static readonly List<Vector3> Path = new List<Vector3>();
        static readonly List<Vector3> Control = new List<Vector3>();

        // The blood smear on the tubes: two tiling noise fields, a coarse one for coverage and a fine one for tone.
        static Texture2D SmearTex()
        {
            // Perlin noise blended across the tile's edges so it wraps without a seam
            float Tile(float x, float y, float sc, float off)
            {
                // Each tap is blended with its copies shifted by one tile (64 pixels), so the
                // texture's opposite edges match and it wraps.
                float fx = x / 64f, fy = y / 64f;
                float n00 = Mathf.PerlinNoise(x * sc + off, y * sc + off);
                float n10 = Mathf.PerlinNoise((x - 64f) * sc + off, y * sc + off);
                float n01 = Mathf.PerlinNoise(x * sc + off, (y - 64f) * sc + off);
                float n11 = Mathf.PerlinNoise((x - 64f) * sc + off, (y - 64f) * sc + off);
                return Mathf.Lerp(Mathf.Lerp(n00, n10, fx), Mathf.Lerp(n01, n11, fx), fy);
            }
            var px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    float coarse = Tile(x, y, 0.09f, 11.3f);
                    float fine = Tile(x, y, 0.31f, 47.9f);
                    // E.g. coarse 0.5 and fine 0.5 give (0.375 + 0.2 - 0.3) × 3 = 0.825.
                    float alpha = Mathf.Clamp01((coarse * 0.75f + fine * 0.4f - 0.3f) * 3f);
                    float tone = 0.55f + 0.45f * fine;
                    // tone runs 0.55..1, so red runs about 67..110, while green and blue stay
                    // under 9.
                    px[y * 64 + x] = new Color32((byte)(96f * tone + 14f), (byte)(4f * tone), (byte)(8f * tone), (byte)(alpha * 255f));
                }
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Point;
            tex.name = "KillBloodSmear";
            tex.SetPixels32(px);
            tex.Apply();
            return tex;
        }

        // A quadratic bend from a to b through bend, with a slow shiver keyed on time so it doesn't change when a frame rebuilds twice.
        public static void Curve(List<Vector3> pts, Vector3 a, Vector3 bend, Vector3 b, int n, float wriggle, float seed, bool clear = true)
        {
            if (clear) pts.Clear();
            var line = b - a; float ll = line.magnitude;
            var out_ = Vector3.Cross(line.normalized, Vector3.up);
            if (out_.sqrMagnitude < 1e-4f) out_ = Vector3.right;
            out_.Normalize();
            var up = Vector3.Cross(out_, line.normalized);
            // E.g. a 0.1 m line moves the bend only 40% of the way from the midpoint towards the
            // given point. From 0.25 m up, the bend point is used in full.
            bend = Vector3.Lerp((a + b) * 0.5f, bend, Mathf.Clamp01(ll / 0.25f));   // a short line bends less
            float time = Time.time;
            for (int i = 0; i <= n; i++)
            {
                float u = i / (float)n;
                var p = (1 - u) * (1 - u) * a + 2 * (1 - u) * u * bend + u * u * b;
                // sin(u·π) is 0 at both ends, so the first and last points stay on a and b. The
                // shiver is widest in the middle and scales with the line's length.
                float amt = Mathf.Sin(u * Mathf.PI) * wriggle * ll;
                p += out_ * (Mathf.Sin(u * 4.5f - time * 2.4f + seed) * amt * 0.045f)
                   + up   * (Mathf.Sin(u * 4f   - time * 2f   + seed * 1.7f) * amt * 0.035f);
                pts.Add(p);
            }
        }

        // ----- the kill

        // The torso: a thick tube down from below the eyes, flattened front to back, with a rounded cap over the shoulders.
        public void Torso(Transform player, float eye)
        {
            // There is one torso per kill; later calls do nothing.
            if (torso) return;
            var go = new GameObject("KillTorso");
            go.transform.SetParent(player, false);
            torso = go.transform;     // identity under the player: local space is the torso's

            torsoMesh = new Mesh { name = "KillTorso" };
            var t = new Tentacle {
                mesh = torsoMesh, r0 = 0.17f, r1 = 0.15f, skinUV = false,     // its cloth is plaid, not the skin
            };
            // This gives seven rings 0.11 m apart, starting 0.27 m below the eye. The eighth point
            // sits 1 cm under the seventh. Rebuild closes the last ring to radius 0, so the bottom
            // ends in a near-flat cap.
            for (int i = 0; i <= 6; i++) t.pts.Add(new Vector3(0, eye - 0.27f - i * 0.11f, -0.12f));
            t.pts.Add(new Vector3(0, eye - 0.27f - 0.67f, -0.12f));
            Rebuild(t);

            var vs = new List<Vector3>();
            torsoMesh.GetVertices(vs);
            for (int i = 0; i < vs.Count; i++)
                vs[i] = new Vector3(vs[i].x, vs[i].y, -0.12f + (vs[i].z + 0.12f) * 0.62f);   // flatter front to back
            var ns = new List<Vector3>();
            torsoMesh.GetNormals(ns);
            var uvs = new List<Vector2>();
            torsoMesh.GetUVs(0, uvs);
            var tris = new List<int>();
            torsoMesh.GetTriangles(tris, 0);

            // the cap: three rings over the top one, rising and closing in to a point
            var centre = Vector3.zero;
            // The tube's first ring is its top, since the points run downward. Its ten distinct
            // vertices give the centre; the eleventh repeats the first.
            for (int i = 0; i < 10; i++) centre += vs[i];
            centre /= 10f;
            var lift = new[] { 0.04f, 0.07f, 0.085f };
            var shrink = new[] { 0.8f, 0.45f, 0f };
            var start = new int[4];
            for (int c = 0; c < 3; c++)
            {
                // The cap rings are filled from the outside in. Ring c 0, the widest and lowest,
                // goes to start[2], and the closing point (shrink 0) goes to start[0].
                start[2 - c] = vs.Count;
                for (int k = 0; k < 11; k++)
                {
                    var p = centre + (vs[k] - centre) * shrink[c] + Vector3.up * lift[c];
                    vs.Add(p);
                    // Normals point away from a spot 5 cm below the centre, so the cap shades as a
                    // dome.
                    ns.Add((p - (centre + Vector3.down * 0.05f)).normalized);
                    uvs.Add(new Vector2(uvs[k].x, uvs[k].y - 0.13f * (c + 1)));
                }
            }
            start[3] = 0;   // the tube's own top ring
            // This joins the point to the inner ring, the inner ring to the middle, and the middle
            // to the tube's top ring, with the same winding as the tube's quads.
            for (int c = 0; c < 3; c++)
                for (int k = 0; k < 10; k++)
                {
                    int a = start[c] + k, b = start[c + 1] + k;
                    tris.Add(a);     tris.Add(b);     tris.Add(a + 1);
                    tris.Add(a + 1); tris.Add(b);     tris.Add(b + 1);
                }
            torsoMesh.SetVertices(vs);
            torsoMesh.SetNormals(ns);
            torsoMesh.SetUVs(0, uvs);
            torsoMesh.SetTriangles(tris, 0);
            torsoMesh.RecalculateBounds();

            go.AddComponent<MeshFilter>().sharedMesh = torsoMesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = plaidMat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            torsoR = mr;
        }

        // a stain on the shirt, cast from in front of the torso back onto it
        bool ShirtStain(Vector3 at, Vector3 travel, float diameter)
        {
            if (torsoR == null || stains == null) return false;
            var n = torso.forward;
            return stains.StainOn(torsoR, at + n * 0.3f, -n, 0.6f, travel, diameter);
        }

        // a spurt near the chest: a big wet patch, a spatter of drops around it and a few runs downward
        void SplashShirt(Vector3 at, int n)
        {
            if (torsoR == null) return;
            var local = torso.InverseTransformPoint(at);
            // Only spurts in front of the chest mark the shirt: no more than 6 cm behind the
            // torso's axis, and within 0.2 m to either side.
            if (local.z < -0.06f || Mathf.Abs(local.x) > 0.2f) return;
            var fwd = torso.forward;
            var right = torso.right;
            var run = (Vector3.down * 0.9f - fwd * 0.25f).normalized;
            // The main patch grows with the count: 100 drops give 0.11, capped at 0.13.
            ShirtStain(at, -fwd, Mathf.Clamp(0.08f + n * 0.0003f, 0.08f, 0.13f));
            ShirtStain(at + right * Random.Range(-0.04f, 0.04f) + Vector3.down * Random.Range(0.04f, 0.08f), -fwd, Random.Range(0.07f, 0.11f));
            int drops = Mathf.Clamp(n / 10, 4, 20);
            for (int i = 0; i < drops; i++)
            {
                // Sqrt of a uniform value pushes drops out towards the sides instead of bunching
                // them at the centre. Three in four land below the point.
                var off = right * (Random.Range(-0.14f, 0.14f) * Mathf.Sqrt(Random.value))
                        + Vector3.up * (Random.value < 0.75f ? Random.Range(-0.18f, 0f) : Random.Range(0f, 0.04f));
                ShirtStain(at + off, (-fwd + Random.insideUnitSphere * 0.3f).normalized, Random.Range(0.016f, 0.05f));
            }
            for (int i = 0; i < 3; i++)
                ShirtStain(at + right * Random.Range(-0.05f, 0.05f) + Vector3.down * Random.Range(0.02f, 0.07f), run, Random.Range(0.035f, 0.05f));
        }

        // while the wound streams, the shirt keeps soaking below it, further down the longer it goes on
        void BleedShirt(float dt)
        {
            // Only a real stream soaks the shirt, meaning a rate above 1.
            if (torsoR == null || streamRate <= 1f) return;
            shirtWet += dt;
            shirtNext -= dt;
            if (shirtNext > 0f) return;
            shirtNext = Random.Range(0.12f, 0.22f);
            var fwd = torso.forward;
            var right = torso.right;
            var run = (Vector3.down * 0.9f - fwd * 0.25f).normalized;
            // Reach starts at 4 cm and grows 7 cm a second, topping out at 24 cm after about 2.9
            // s. shirtWet is never reset within a kill.
            float reach = Mathf.Min(0.24f, 0.04f + shirtWet * 0.07f);
            ShirtStain(woundAt + right * Random.Range(-0.07f, 0.07f) + Vector3.down * Random.Range(0f, reach), run, Random.Range(0.03f, 0.05f));
            if (Random.value < 0.5f)
                ShirtStain(woundAt + right * Random.Range(-0.05f, 0.05f) + Vector3.down * Random.Range(0f, reach * 0.6f), -fwd, Random.Range(0.07f, 0.12f));
        }

        public void ColdLight(Vector3 at, float intensity)
        {
            coldLight.transform.position = at;
            coldLight.intensity = intensity;
        }

        public void Spurt(Vector3 at, Vector3 dir, int n, float speed, float cone = 30f)
        {
            var st = spray.transform;
            st.position = at;
            st.rotation = Quaternion.LookRotation(dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.up);
            var main = spray.main;
            // These settings stay on the spray for any later emits until the next Spurt.
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.45f, speed * 1.15f);
            var shape = spray.shape;
            shape.angle = cone;
            spray.Emit(n);
            SplashShirt(at, n);
        }

        public void Bleed(Vector3 wound, Vector3 dir, float rate, Vector3 dripAt, float dripPerSecond)
        {
            // The emission rates only take effect in Update, which copies them every frame.
            stream.transform.position = wound;
            stream.transform.rotation = Quaternion.LookRotation(dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.down);
            streamRate = rate;
            woundAt = wound;
            drip.transform.position = dripAt;
            drip.transform.rotation = Quaternion.LookRotation(Vector3.down);
            dripRate = dripPerSecond;
        }

        // fallback for the red edge image: clear in the middle, red towards the borders
        static Texture2D EdgeRed()
        {
            const int size = 128;
            var px = new Color32[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float dx = Mathf.Abs((x + 0.5f) * 2f / size - 1f);
                    float dy = Mathf.Abs((y + 0.5f) * 2f / size - 1f);
                    // The larger of the two distances makes the fade a square frame. It starts 48%
                    // of the way out and peaks at the border at alpha 0.32, about 82 of 255.
                    float e = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.48f, 1f, Mathf.Max(dx, dy)));
                    px[y * size + x] = new Color32(250, 28, 18, (byte)Mathf.RoundToInt(e * 0.32f * 255f));
                }
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.SetPixels32(px);
            tex.Apply();
            return tex;
        }

        public void RedFlash(float peak, float holdAfter)
        {
            flashPeak = peak;
            flashT = 0f;
            // A flash never shortens a hold already set. RedHold below overwrites the hold,
            // including down to 0.
            hold = Mathf.Max(hold, holdAfter);
        }
        public void RedHold(float a)
        {
            hold = a;
        }

        void Update()
        {
            float dt = Time.deltaTime;
            // While the game is paused (a zero time step), everything is left as it is.
            if (dt <= 0f) return;
            var se = stream.emission;
            se.rateOverTime = streamRate;
            var de = drip.emission;
            de.rateOverTime = dripRate;
            // the flash: a quick rise, a short hold and a cubic fade
            flashT += dt;
            // The flash rises to its peak over 75 ms and holds to 110 ms, then fades over 380 ms
            // to nothing at 490 ms. flashT starts at 99, so nothing shows before the first flash.
            float flash = flashT < 0.075f ? Mathf.Lerp(0f, flashPeak, flashT / 0.075f)
                        : flashT < 0.11f ? flashPeak
                        : flashT < 0.49f ? flashPeak * Mathf.Pow(1f - (flashT - 0.11f) / 0.38f, 3f)
                        : 0f;
            red.color = new Color(1f, 1f, 1f, Mathf.Clamp01(Mathf.Max(flash, hold)));
            BleedShirt(dt);
        }

        void LateUpdate()
        {
            if (stains == null || Time.deltaTime <= 0f) return;
            stains.Track(spray);
            stains.Track(stream);
            stains.Track(drip);
            stains.Work(2.5f);
            stains.Flush();
        }

        public static string Stains(string args)
        {
            // Once the kill is gone, this returns the report taken in OnDestroy.
            if (I == null || I.stains == null) return lastStains;
            return I.stains.Report();
        }
    }
}
