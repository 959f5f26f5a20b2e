using System.Collections.Generic;
using UnityEngine;

namespace Waterline
{
    /// <summary>
    /// Eyeshine: two small glowing quads on a creature's face that light up when the
    /// player's flashlight catches them, fading with angle and distance and hidden when
    /// something blocks the line of sight. Built at runtime, no prefab edit.
    /// </summary>
    public class EyeShine : MonoBehaviour
    {
        /// <summary>
        /// Holds only enabled instances: added in OnEnable, removed in OnDisable.
        /// </summary>
        public static readonly List<EyeShine> All = new List<EyeShine>();
        /// <summary>
        /// Shared by every instance; hits beyond 16 are dropped.
        /// </summary>
        private static readonly RaycastHit[] hits = new RaycastHit[16];

        public Vector3 faceLocal = new Vector3(0f, 1.55f, 0f);   // face position when no _SockFace node exists
        public Color color = new Color(0.78f, 1f, 0.72f);
        public float spacing = 0.032f;                           // half the distance between the eyes
        public float forward = 0.085f;                           // ahead of the face
        public float size = 0.026f;
        public float up = 0f;
        public bool atDoor = false;
        public bool isCat = false;

        private Transform face;
        private Material mat;
        private static Texture2D dot;
        private static Mesh quad;
        /// <summary>
        /// Measured forward offset per eye; −1 means none was found and the fixed offset applies.
        /// </summary>
        private readonly float[] eyeFwd = new float[] { -1f, -1f };
        private readonly Transform[] eyes = new Transform[2];

        public static EyeShine Attach(GameObject go, string baseName, int stage)
        {
            if (go == null) return null;
            // Only these names at stage 1 get the shine.
            bool earns = (baseName == "Edith" || baseName == "Walt" || baseName == "Dez" || baseName == "Hollis" || baseName == "Girl") && stage == 1;
            var existing = go.GetComponent<EyeShine>();
            // A component marked isCat is kept even when the name and stage don't qualify.
            if (!earns) { if (existing != null && !existing.isCat) Destroy(existing); return null; }
            // Reuses an existing component so repeated calls don't stack.
            return existing != null ? existing : go.AddComponent<EyeShine>();
        }

        void OnEnable() { All.Add(this); }
        void OnDisable() { All.Remove(this); SetVisible(false); }
        void OnDestroy()
        {
            // The material is a per-instance copy; the shared dot texture and quad mesh stay
            // alive.
            if (mat) Destroy(mat);
            foreach (var t in eyes) if (t) Destroy(t.gameObject);
        }

        void Build()
        {
            // Called every LateUpdate; a set first eye means it already ran.
            if (eyes[0] != null) return;
            face = Mutation.Find(transform, "_SockFace");
            var g = Library.Mat("WL_Glow");
            // Without WL_Glow the eyes are still built, but LateUpdate returns before placing
            // them.
            mat = g ? new Material(g) { name = "EyeShine" } : null;
            if (mat)
            {
                mat.SetTexture("_BaseMap", Dot());
                mat.SetColor("_Color", color);
                mat.SetFloat("_EmissionGroup", 0f);
                mat.SetFloat("_Intensity", 0f);
            }
            for (int k = 0; k < 2; k++)
            {
                var go = new GameObject("EyeShine" + k);
                go.transform.SetParent(transform, false);
                go.layer = gameObject.layer;
                var mf = go.AddComponent<MeshFilter>(); mf.sharedMesh = Quad();
                var mr = go.AddComponent<MeshRenderer>(); mr.sharedMaterial = mat;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // The quad is one unit across, so size is the eye's width.
                go.transform.localScale = Vector3.one * size;
                eyes[k] = go.transform;
                go.SetActive(false);
            }
        }

        // A soft round blob, so the shine reads as two round points of light rather than
        // two squares.
        static Texture2D Dot()
        {
            if (dot) return dot;
            dot = new Texture2D(16, 16, TextureFormat.RGB24, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Point, name = "EyeDot" };
            for (int y = 0; y < 16; y++) for (int x = 0; x < 16; x++)
            {
                float d = new Vector2(x - 7.5f, y - 7.5f).magnitude / 7.5f;
                // Brightness is (1 − d)² × 1.6 from the centre and zero from 7.5 pixels out,
                // including the corners.
                float v = Mathf.Clamp01(1f - d); v *= v * 1.6f;
                dot.SetPixel(x, y, new Color(v, v, v));
            }
            // Uploaded without mipmaps and with the CPU copy released, so the cached texture can't
            // be written again.
            dot.Apply(false, true);
            return dot;
        }

        // A hand-wound quad of our own, so the winding is known.
        static Mesh Quad()
        {
            if (quad) return quad;
            quad = new Mesh { name = "EyeQuad" };
            quad.vertices = new[] { new Vector3(-.5f, -.5f, 0), new Vector3(.5f, -.5f, 0), new Vector3(.5f, .5f, 0), new Vector3(-.5f, .5f, 0) };
            quad.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
            // Clockwise seen from local −Z, so the front faces −Z; the eyes' rotation points +Z
            // away from the viewer to show it.
            quad.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            quad.RecalculateBounds();
            return quad;
        }

        void SetVisible(bool on)
        {
            foreach (var t in eyes) if (t && t.gameObject.activeSelf != on) t.gameObject.SetActive(on);
        }

        bool Blocked(Vector3 from, Vector3 to)
        {
            Vector3 d = to - from;
            int n = Physics.RaycastNonAlloc(from, d.normalized, hits, d.magnitude,
                ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var c = hits[i].transform;
                // Hits on the creature or the player don't count; any other hit blocks, so hit
                // order doesn't matter.
                if (c == null || c.IsChildOf(transform)) continue;
                if (PlayerController.I != null && c.IsChildOf(PlayerController.I.transform)) continue;
                return true;
            }
            return false;
        }

        float lit;
        public float Lit => lit;

        // The _SockFace node when the body has one, else faceLocal in the creature's frame.
        private UnityEngine.Vector3 Head()
        {
            return face ? face.position : transform.TransformPoint(faceLocal);
        }

        Vector3 Center()
        {
            var f = transform.forward; f.y = 0;
            return Head() + f.normalized * forward + Vector3.up * up;
        }

        // Find the face surface in front of each eye: bake the body if it's a
        // SkinnedMeshRenderer so the posed head counts, read vertices off the shared mesh
        // otherwise, then take the frontmost vertex near each eye. Cached per mesh so a
        // static body measures once.
        Mesh measuredFor;
        Renderer bodyR;
        void Measure()
        {
            if (face == null) return;
            if (bodyR == null) { var b = Mutation.Find(transform, "_Body"); bodyR = b ? b.GetComponent<Renderer>() : null; }
            if (bodyR == null) return;
            var sk = bodyR as SkinnedMeshRenderer;
            var sm = sk ? sk.sharedMesh : (bodyR.TryGetComponent<MeshFilter>(out var mf) ? mf.sharedMesh : null);
            // Measured once per distinct mesh, so a skinned body keeps the pose from its first
            // measurement.
            if (sm == null || sm == measuredFor) return;
            measuredFor = sm;
            Mesh baked = null; Vector3[] vs;
            // The baked mesh already includes scale, so only position and rotation are applied to
            // it below; static vertices go through TransformPoint.
            if (sk) { baked = new Mesh(); sk.BakeMesh(baked, useScale: true); vs = baked.vertices; }
            else if (sm.isReadable) vs = sm.vertices;
            else return;   // unreadable mesh; the fixed offset is used
            var t = bodyR.transform;
            var h = Head();
            var f = transform.forward; f.y = 0; f.Normalize();
            var r = transform.right; r.y = 0; r.Normalize();
            float[] best = { float.MinValue, float.MinValue };
            foreach (var v in vs)
            {
                var w = sk ? t.position + t.rotation * v : t.TransformPoint(v);
                var rel = w - h;
                // Only vertices within 0.018 of eye height, from 0.05 behind to 0.2 ahead of the
                // head, and within 0.014 sideways of an eye count.
                float dy = rel.y - up; if (dy < -0.018f || dy > 0.018f) continue;
                float side = Vector3.Dot(rel, r), fwd = Vector3.Dot(rel, f);
                if (fwd < -0.05f || fwd > 0.2f) continue;
                for (int k = 0; k < 2; k++)
                    if (Mathf.Abs(side - (k == 0 ? -spacing : spacing)) < 0.014f && fwd > best[k]) best[k] = fwd;
            }
            if (baked) Destroy(baked);
            // The 0.004 lifts the quad just off the surface; a frontmost point more than 0.004
            // behind the head gives a negative value, which counts as unmeasured.
            for (int k = 0; k < 2; k++) eyeFwd[k] = best[k] > float.MinValue ? best[k] + 0.004f : -1f;
        }

        void LateUpdate()
        {
            Build();
            var p = PlayerController.I;
            float want = 0f;
            var d = GameDirector.I;
            if (p != null && p.flashOn
                && d != null && d.state != null && d.state.HasLight && p.flash != null)
            {
                var c = Center();
                Vector3 to = c - p.flash.transform.position; float dist = to.magnitude;
                float off = Vector3.Angle(p.flash.transform.forward, to);
                Vector3 ahead = transform.forward; ahead.y = 0;
                // The creature must face the light within about 78° on the ground plane.
                bool faces = Vector3.Dot(ahead.normalized, -new Vector3(to.x, 0, to.z).normalized) > .2f;
                // The distance factor is 1 up to 3.4 m and 0.4 at 8.5 m; at 6° off-axis and 5 m,
                // want ≈ 0.5 × 0.81 ≈ 0.41.
                if (dist < 8.5f && off < 12f && faces && !Blocked(p.flash.transform.position, c))
                    want = Mathf.Clamp01(1 - off / 12f) * Mathf.Clamp01(1.4f - dist / 8.5f);
                // At a door with the peephole in use the shine is fully on.
                if (atDoor && Peephole.I != null && Peephole.I.Active) want = 1f;
            }

            // Fades at 6 per second, so 0 to 1 takes about 0.17 s.
            lit = Mathf.MoveTowards(lit, want, Time.deltaTime * 6f);
            bool on = lit > 0.02f;
            SetVisible(on);
            if (!on || mat == null) return;

            // A fast flicker between 1.95 and 2.45 times lit.
            mat.SetFloat("_Intensity", lit * (2.2f + Mathf.Sin(Time.time * 23f) * 0.25f));
            // Runs only while the shine shows, so the body is first measured when the eyes first
            // light up.
            Measure();
            Vector3 c2 = Center();
            var rt = transform.right; rt.y = 0; rt.Normalize();
            var fw = transform.forward; fw.y = 0; fw.Normalize();
            for (int k = 0; k < 2; k++)
            {
                if (eyes[k] == null) continue;
                eyes[k].position = c2 + rt * (k == 0 ? -spacing : spacing);
                // Snug on the measured surface when one was found, else the fixed offset.
                if (eyeFwd[k] >= 0f) eyes[k].position += fw * (eyeFwd[k] - forward);
                // Face the viewer: the peephole lens when looking through it at a door,
                // otherwise the player's camera.
                Vector3 toP = atDoor && Peephole.I != null && Peephole.I.Active && Peephole.I.peepCam
                    ? Peephole.I.peepCam.transform.position
                    : (p != null ? p.cam.transform.position : eyes[k].position + Vector3.back);
                eyes[k].rotation = Quaternion.LookRotation(eyes[k].position - toP);
            }
            // Reported every frame the shine stays above 0.6.
            if (lit > 0.6f && d != null) d.OnEyeShineSeen(this);
        }

    }
}
