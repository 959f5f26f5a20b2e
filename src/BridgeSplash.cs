/*
 * Animates up to three independent splash effects beside a bridge into two shared dynamic meshes:
 * water sheets with drops, and foam rings. Each effect owns a fixed slice of the vertex arrays and
 * a slot in patches. Impact arms a slot and shows the root. Tick ages each active slot, re-poses
 * its slice or zeroes it once it expires, and uploads positions. When no slot is active, Tick
 * hides the root. Triangles and UVs are built once, so only positions change per frame.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Waterline
{
    // Water impact beside a bridge:
    // falling water sheets, flying drops and spreading surface foam rings.
    public sealed class BridgeSplash : IDisposable
    {
        const int Patches = 3;
        const int Sheets = 12;
        const int Drops = 64;
        const int Rings = 2;
        const int Segments = 28;
        /// <summary>
        /// Vertices per patch: 12 sheet quads of 4 plus 64 drops of 6 gives 48 + 384 = 432; foam
        /// gives 2 * 28 * 4 = 224.
        /// </summary>
        const int WaterStride = Sheets * 4 + Drops * 6;
        const int FoamStride = Rings * Segments * 4;
        const float Duration = 5.6f;
        const float Gravity = 9.81f;

        readonly GameObject root;
        readonly Mesh waterMesh, foamMesh;
        readonly Material water, foam;
        readonly Vector3[] waterVertices = new Vector3[Patches * WaterStride];
        readonly Vector3[] foamVertices = new Vector3[Patches * FoamStride];
        /// <summary>
        /// One slot per patch; Impact's index must be 0 to 2, or the array access throws.
        /// </summary>
        readonly Patch[] patches = { new Patch(), new Patch(), new Patch() };
        bool disposed;

        public BridgeSplash(Transform parent)
        {
            root = new GameObject("BridgeWaterImpact");
            root.transform.SetParent(parent, true);

            water = new Material(Library.Mat("WL_Spout"))
            { name = "BridgeSplash_Water" };
            water.SetColor("_BaseColor", new Color(.84f, .91f, .93f));
            water.SetFloat("_Wet", .3f); water.SetFloat("_Gloss", .1f);
            water.SetFloat("_Ambient", 1.25f); water.SetFloat("_Unlit", .18f);
            water.SetVector("_Scroll", new Vector4(.05f, .45f, 0, 0));

            foam = new Material(water) { name = "BridgeSplash_Foam" };
            foam.SetColor("_BaseColor", new Color(.87f, .94f, .92f));
            foam.SetFloat("_Gloss", .02f); foam.SetFloat("_Wet", .05f);
            foam.SetVector("_Scroll", Vector4.zero);

            // Both meshes start with all-zero vertices, so every triangle is degenerate until the
            // first Tick poses them.
            waterMesh = MakeWaterMesh(); foamMesh = MakeFoamMesh();
            MakeRenderer("WaterSheetsAndDrops", waterMesh, water);
            MakeRenderer("SurfaceFoam", foamMesh, foam);
            root.SetActive(false);
        }

        void MakeRenderer(string name, Mesh mesh, Material mat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(root.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
        }

        Mesh MakeWaterMesh()
        {
            var mesh = new Mesh { name = "BridgeSplash_Water" };
            mesh.MarkDynamic();
            var uv = new Vector2[waterVertices.Length];
            // Each sheet is 2 triangles (6 indices) and each drop is an 8-face octahedron (24
            // indices), so each patch needs 72 + 1536 = 1608 indices.
            var tris = new int[Patches * (Sheets * 6 + Drops * 24)];
            int t = 0;
            // Octahedron faces over 6 drop vertices: 0 and 1 are the upper and lower tips and 2 to
            // 5 the equator, matching the order PoseWater writes.
            int[] faces = { 0,2,4, 0,4,3, 0,3,5, 0,5,2, 1,4,2, 1,3,4, 1,5,3, 1,2,5 };
            for (int patch = 0; patch < Patches; patch++)
            {
                int b = patch * WaterStride;
                for (int s = 0; s < Sheets; s++)
                {
                    int v = b + s * 4;
                    // Vertices v and v+1 form the sheet's rim edge and v+2 and v+3 its lower edge,
                    // matching PoseWater's side and +2 offsets.
                    uv[v] = Vector2.zero; uv[v+1] = Vector2.right;
                    uv[v+2] = Vector2.up; uv[v+3] = Vector2.one;
                    tris[t++] = v; tris[t++] = v+2; tris[t++] = v+1;
                    tris[t++] = v+1; tris[t++] = v+2; tris[t++] = v+3;
                }
                for (int d = 0; d < Drops; d++)
                {
                    int v = b + Sheets * 4 + d * 6;
                    for (int c = 0; c < 6; c++)
                        uv[v + c] = new Vector2((c % 3) * .5f, (c / 3) * .5f);
                    foreach (int i in faces) tris[t++] = v + i;
                }
            }
            mesh.vertices = waterVertices; mesh.uv = uv; mesh.triangles = tris;
            return mesh;
        }

        Mesh MakeFoamMesh()
        {
            var mesh = new Mesh { name = "BridgeSplash_Foam" };
            mesh.MarkDynamic();
            var uv = new Vector2[foamVertices.Length];
            var normals = new Vector3[foamVertices.Length];
            var tris = new int[Patches * Rings * Segments * 6];
            int t = 0;
            // Strips run patch by patch, then ring, then segment, which matches PoseFoam's index *
            // FoamStride + (ring * Segments + s) * 4.
            for (int strip = 0; strip < Patches * Rings * Segments; strip++)
            {
                int v = strip * 4;
                uv[v] = Vector2.zero; uv[v+1] = Vector2.up;
                uv[v+2] = Vector2.right; uv[v+3] = Vector2.one;
                // Foam normals stay fixed as up because Tick never recalculates them for the foam
                // mesh.
                for (int c = 0; c < 4; c++) normals[v+c] = Vector3.up;
                tris[t++] = v; tris[t++] = v+2; tris[t++] = v+1;
                tris[t++] = v+1; tris[t++] = v+2; tris[t++] = v+3;
            }
            mesh.vertices = foamVertices; mesh.uv = uv; mesh.normals = normals;
            mesh.triangles = tris;
            return mesh;
        }

        static float Noise(int i)
        {
            // Deterministic hash in [0,1): the same i gives the same value every frame, so
            // per-sheet and per-drop variation stays stable over time.
            return Mathf.Repeat(Mathf.Sin(i * 127.1f + 31.7f) * 43758.5453f, 1f);
        }

        public void Impact(int index, Vector3 centre, Vector3 across,
            float halfWidth)
        {
            if (disposed) return;
            var p = patches[index];
            // Impacting a slot that is already running restarts it from age zero.
            p.active = true; p.age = 0f; p.centre = centre;
            p.halfWidth = Mathf.Max(2f, halfWidth);
            // Only the horizontal part of across is kept; if that part is near zero, normalized
            // gives a zero vector and the patch collapses to its centre.
            across.y = 0f; p.right = across.normalized;
            p.forward = Vector3.Cross(p.right, Vector3.up).normalized;
            root.SetActive(true);
        }

        /// <summary>
        /// Expects the root to be active, which Impact arranges; after Hide or expiry it returns at
        /// once.
        /// </summary>
        public void Tick(float dt, float waterY)
        {
            if (disposed || !root.activeSelf) return;
            bool any = false;
            for (int i = 0; i < patches.Length; i++)
            {
                var p = patches[i];
                if (p.active)
                {
                    p.age += dt;
                    // A slot expires once its accumulated age reaches 5.6 s.
                    p.active = p.age < Duration;
                }
                if (!p.active)
                {
                    // Zeroing an expired slot's slice makes its triangles degenerate while other
                    // slots keep animating.
                    Array.Clear(waterVertices, i * WaterStride, WaterStride);
                    Array.Clear(foamVertices, i * FoamStride, FoamStride);
                    continue;
                }
                any = true;
                // The centre height follows the supplied water level on every tick, so the splash
                // tracks a moving surface.
                p.centre.y = waterY;
                PoseWater(p, i);
                PoseFoam(p, i);
            }
            if (!any) { root.SetActive(false); return; }
            waterMesh.vertices = waterVertices;
            // Water normals are recomputed because the sheets deform; foam keeps its fixed normals
            // and only needs fresh bounds.
            waterMesh.RecalculateNormals(); waterMesh.RecalculateBounds();
            foamMesh.vertices = foamVertices; foamMesh.RecalculateBounds();
        }

        void PoseWater(Patch p, int index)
        {
            float age = p.age;
            // sheetAge goes 0 to 1 over 1.65 s, so drop peaks at 8.5 at 0.825 s and returns to 0;
            // outward widens from 1 to 1.45.
            float sheetAge = Mathf.Clamp01(age / 1.65f);
            float drop = Mathf.Sin(sheetAge * Mathf.PI) * 8.5f;
            float settle = Mathf.Sin(sheetAge * Mathf.PI);
            float outward = 1f + sheetAge * 0.45f;
            int b = index * WaterStride;
            const float drift = Mathf.PI / 6f;
            for (int s = 0; s < Sheets; s++)
            {
                // Sheet s starts at s * 30 degrees; its second rim vertex sits 16.5 degrees
                // further round.
                float a = s * Mathf.PI * 2f / Sheets, b2 = a + drift * 0.55f;
                // Scales the lift to 35% to 100% of drop, seeded per sheet and per patch.
                float dip = drop * (0.35f + Noise(s + index * 43) * 0.65f);
                for (int side = 0; side < 2; side++)
                {
                    float va = side == 0 ? a : b2;
                    Vector3 rim = p.right * (Mathf.Cos(va) * p.halfWidth) +
                                  p.forward * (Mathf.Sin(va) * 2.3f);
                    // Side 0 writes v and v+2, side 1 writes v+1 and v+3.
                    int v = b + s * 4 + side;
                    waterVertices[v] = p.centre + rim * outward + Vector3.up * .035f;
                    float vb = a + drift * (side == 0 ? .20f : .36f);
                    Vector3 bottom = p.right * (Mathf.Cos(vb) * p.halfWidth) +
                                     p.forward * (Mathf.Sin(vb) * 2.3f);
                    // The side 1 lower vertex gets 68% to 92% of the lift, giving each sheet a
                    // slanted edge.
                    float local = dip * (side == 0 ? 1f : .68f + Noise(s + 51) * .24f);
                    // Lower vertices are pushed out by a further 0.45 to 0.75 of settle and raised
                    // by local above the water.
                    waterVertices[v + 2] = p.centre + bottom * (outward + settle * (.45f + Noise(s + 13) * .3f)) +
                        Vector3.up * (.035f + local);
                }
            }
            for (int d = 0; d < Drops; d++)
            {
                float n = Noise(d + index * 97), angle = d * 2.399963f + index;
                // Each drop launches up to 0.24 s after the impact.
                float bornOffset = n * .24f;
                float dropAge = age - bornOffset;
                Vector3 v = p.right * (Mathf.Cos(angle) * (4f + n * 10f)) +
                            p.forward * (Mathf.Sin(angle) * (4f + n * 6f)) +
                            Vector3.up * (11f + n * 7f);
                // Ballistic path: start + v * t - g t² / 2; with n = 0 at t = 1 the drop is 11 -
                // 4.905 = 6.095 above the centre.
                Vector3 q = p.centre + p.right * ((Noise(d+18) * 2f - 1f) * p.halfWidth * .8f) + v * dropAge +
                    Vector3.down * (.5f * Gravity * dropAge * dropAge);
                // A drop not yet launched or already below the water gets size zero and is
                // collapsed onto the centre.
                float size = dropAge > 0 && q.y > p.centre.y ? .4f + n * .35f : 0f;
                if (size == 0f) q = p.centre;
                // Stretches drops along their vertical speed; with v.y = 11 at t = 1, |11 - 9.81|
                // * .065 + 1 gives about 1.077.
                float elongate = 1f + Mathf.Abs(v.y - Gravity * dropAge) * .065f;
                int o = b + Sheets * 4 + d * 6;
                waterVertices[o] = q + Vector3.up * size * elongate;
                waterVertices[o+1] = q - Vector3.up * size * elongate;
                waterVertices[o+2] = q + p.right * size;
                waterVertices[o+3] = q - p.right * size;
                waterVertices[o+4] = q + p.forward * size;
                waterVertices[o+5] = q - p.forward * size;
            }
        }

        void PoseFoam(Patch p, int index)
        {
            for (int ring = 0; ring < Rings; ring++)
            {
                // The second ring starts 0.45 s after the first.
                float age = p.age - ring * .45f;
                // Over 5.15 s the ring grows from halfWidth to halfWidth + 20 across and from 3 to
                // 20 forward.
                float t = Mathf.Clamp01(age / 5.15f);
                // Band width rises to 1.25 at mid-life and shrinks back to zero.
                float h = age > 0 ? 1.25f * Mathf.Sin(t * Mathf.PI) : 0f;
                for (int s = 0; s < Segments; s++)
                {
                    int strip = index * FoamStride + (ring * Segments + s) * 4;
                    for (int side = 0; side < 2; side++)
                    {
                        // Each segment covers 72% of its 360/28 degree slot, leaving a short gap
                        // before the next.
                        float angle = (s + side * .72f) * Mathf.PI * 2f / Segments;
                        Vector3 normal = p.right * Mathf.Cos(angle) + p.forward * Mathf.Sin(angle);
                        Vector3 rim = p.right * (Mathf.Cos(angle) * (p.halfWidth + t * 20f)) +
                                      p.forward * (Mathf.Sin(angle) * (3f + t * 17f));
                        // Segments where s + ring + index is a multiple of 5 get only 15% width,
                        // breaking up the ring.
                        float gap = (s + ring + index) % 5 == 0 ? .15f : 1f;
                        foamVertices[strip + side*2] = p.centre + rim + Vector3.up * (.06f + ring * .015f);
                        // The second vertex is pushed along the horizontal radial direction, so
                        // the foam band lies flat on the water and widens outward.
                        foamVertices[strip + side*2 + 1] = foamVertices[strip + side*2] + normal * (h * gap);
                    }
                }
            }
        }

        public void Hide()
        {
            if (disposed) return;
            foreach (var p in patches) p.active = false;
            Array.Clear(waterVertices, 0, waterVertices.Length);
            Array.Clear(foamVertices, 0, foamVertices.Length);
            // Uploads the cleared vertices here, because Tick returns early once the root is
            // inactive.
            waterMesh.vertices = waterVertices; waterMesh.RecalculateBounds();
            foamMesh.vertices = foamVertices; foamMesh.RecalculateBounds();
            root.SetActive(false);
        }

        public void Dispose()
        {
            if (disposed) return;
            // Hide runs before disposed is set, since Hide returns early once disposed is true.
            Hide();
            disposed = true;
            UnityEngine.Object.Destroy(root);
            UnityEngine.Object.Destroy(waterMesh);
            UnityEngine.Object.Destroy(foamMesh);
            UnityEngine.Object.Destroy(water);
            UnityEngine.Object.Destroy(foam);
        }

        sealed class Patch
        {
            public bool active;
            public float age, halfWidth;
            public Vector3 centre, right, forward;
        }
    }
}
