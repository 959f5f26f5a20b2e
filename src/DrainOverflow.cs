/*
 * Animates water welling over a drain as procedural geometry: ballistic tubes, a cycle of spray
 * drops, and foam rings spreading on the surface. The constructor builds two materials, fills
 * fixed index buffers for two dynamic meshes, and leaves the root inactive. Sample must then run
 * each frame with a time and an envelope; it shows or hides the root and rewrites every vertex
 * position in place. The envelope scales heights, radii and spread, so lowering it towards zero
 * shrinks everything before the root is switched off. Dispose destroys the root, both meshes and
 * both materials, after which Sample does nothing.
 */
using System;
using UnityEngine;
using Rendering = UnityEngine.Rendering;

namespace Waterline
{
    /// <summary>
    /// An overflowing drain: three arcing water strands, spray drops and foam
    /// ripples spreading over the surface. The strands and drops share one
    /// persistent mesh and the foam another; both are updated in place each frame.
    /// </summary>
    public sealed class DrainOverflow : IDisposable
    {
        /// <summary>
        /// Counts give 3×8×6 = 144 tube vertices plus 28×6 = 168 drop vertices, and 3×18×4 = 216
        /// foam vertices; index buffers and loops all derive from these.
        /// </summary>
        const int Strands = 3, Rings = 8, Sides = 6;
        const int Drops = 28, Ripples = 3, Segments = 18;
        const float Gravity = 9.81f;

        readonly GameObject root;
        readonly Mesh waterMesh, foamMesh;
        readonly Material water, foam;
        /// <summary>
        /// phase offsets each drain's animation by its index; towardRoad is ±1 and signs the z
        /// drift of strands, drops and foam.
        /// </summary>
        readonly float phase, towardRoad;
        bool disposed;

        /// <summary>
        /// Reused every frame so Sample allocates no arrays; tube vertices come first, then drops
        /// starting at Strands·Rings·Sides.
        /// </summary>
        readonly Vector3[] waterVertices = new Vector3[Strands * Rings * Sides + Drops * Sides];
        readonly Vector3[] foamVertices = new Vector3[Ripples * Segments * 4];

        public DrainOverflow(Transform parent, Vector3 position, int index)
        {
            // A fixed step per index keeps neighbouring drains out of step with each other.
            phase = index * 2.399963f;
            // The sign depends on which side of z = 14 the drain sits.
            towardRoad = position.z < 14f ? 1 : -1;
            root = new GameObject("DrainOverflow");
            root.transform.SetParent(parent, false);
            root.transform.position = position;
            // Each drain gets its own copy of the library material, so its settings leave the
            // shared one unchanged; both copies are destroyed in Dispose.
            water = new Material(Library.Mat("WL_Spout")) { name = "DrainOverflow_Water" };
            water.SetColor("_BaseColor", new Color(0.88f, 0.94f, 0.95f));
            water.SetFloat("_Gloss", 0.08f);
            water.SetFloat("_Wet", 0.3f);
            water.SetFloat("_Ambient", 1.5f);
            water.SetFloat("_Unlit", 0.18f);
            water.SetVector("_Scroll", new Vector4(0.1f, 0.7f, 0f, 0f));
            // Foam starts as a copy of the tuned water material and overrides only colour, gloss
            // and wetness.
            foam = new Material(water) { name = "DrainOverflow_Foam" };
            foam.SetColor("_BaseColor", new Color(0.95f, 0.98f, 0.95f));
            foam.SetFloat("_Gloss", 0.04f);
            foam.SetFloat("_Wet", 0.1f);
            waterMesh = MakeWaterMesh();
            foamMesh = MakeFoamMesh();
            MakeRenderer("BrokenWater", waterMesh, water);
            MakeRenderer("SurfaceFoam", foamMesh, foam);
            // Hidden until Sample sees an envelope above its threshold.
            root.SetActive(false);
        }

        void MakeRenderer(string name, Mesh mesh, Material material)
        {
            var go = new GameObject(name);
            go.transform.SetParent(root.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = material;
            r.shadowCastingMode = Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
        }

        Mesh MakeWaterMesh()
        {
            var mesh = new Mesh { name = "DrainOverflow_Water" };
            mesh.MarkDynamic();
            var uv = new Vector2[waterVertices.Length];
            // Per strand 7 ring gaps × 6 sides × 6 indices = 252; each drop is an eight-face
            // octahedron of 24 indices.
            var triangles = new int[Strands * (Rings - 1) * Sides * 6 + Drops * 24];
            int t = 0;
            for (int s = 0; s < Strands; s++)
            for (int ring = 0; ring < Rings; ring++)
            for (int side = 0; side < Sides; side++)
            {
                int v = s * Rings * Sides + ring * Sides + side;
                uv[v] = new Vector2(side / (float)Sides, ring / (float)(Rings - 1));
                // The last ring has no ring above it and only closes the quads from below.
                if (ring == Rings - 1) continue;
                // Wraps side 5 back to side 0 so each tube is closed around its circumference.
                int right = s * Rings * Sides + ring * Sides + (side + 1) % Sides;
                // Two triangles per quad join this ring to the same sides one ring up, at index +
                // Sides.
                triangles[t++] = v; triangles[t++] = right; triangles[t++] = v + Sides;
                triangles[t++] = right; triangles[t++] = right + Sides; triangles[t++] = v + Sides;
            }
            // Octahedron faces over the drop's six points in the order Sample writes them: 0 up, 1
            // down, 2 left, 3 right, 4 forward, 5 back, with four faces meeting at each pole.
            int[] edges = { 0, 2, 4, 0, 4, 3, 0, 3, 5, 0, 5, 2, 1, 4, 2, 1, 3, 4, 1, 5, 3, 1, 2, 5 };
            for (int drop = 0; drop < Drops; drop++)
            {
                int v = Strands * Rings * Sides + drop * Sides;
                // Sides doubles as the drop's vertex count, which is also six; the UVs form a 3×2
                // grid.
                for (int i = 0; i < Sides; i++) uv[v + i] = new Vector2((i % 3) * 0.5f, (i / 3) * 0.5f);
                for (int edge = 0; edge < edges.Length; edge++) triangles[t++] = v + edges[edge];
            }
            // Positions are all zero here; Sample fills them before the root is shown.
            mesh.vertices = waterVertices;
            mesh.uv = uv;
            mesh.triangles = triangles;
            return mesh;
        }

        Mesh MakeFoamMesh()
        {
            var mesh = new Mesh { name = "DrainOverflow_Foam" };
            mesh.MarkDynamic();
            var uv = new Vector2[foamVertices.Length];
            var normals = new Vector3[foamVertices.Length];
            var triangles = new int[Ripples * Segments * 6];
            int t = 0;
            for (int ribbon = 0; ribbon < Ripples * Segments; ribbon++)
            {
                int v = ribbon * 4;
                uv[v] = new Vector2(0f, 0f);
                uv[v + 1] = new Vector2(0f, 1f);
                uv[v + 2] = new Vector2(1f, 0f);
                uv[v + 3] = new Vector2(1f, 1f);
                // Normals stay straight up, so Sample only recalculates foam bounds.
                for (int i = 0; i < 4; i++) normals[v + i] = Vector3.up;
                // Each quad's vertices are outer then inner at edge 0, then outer then inner at
                // edge 1.
                triangles[t++] = v; triangles[t++] = v + 2; triangles[t++] = v + 1;
                triangles[t++] = v + 1; triangles[t++] = v + 2; triangles[t++] = v + 3;
            }
            mesh.vertices = foamVertices;
            mesh.uv = uv;
            mesh.normals = normals;
            mesh.triangles = triangles;
            return mesh;
        }

        public void Sample(float seconds, float envelope)
        {
            // After Dispose, or once the root has been destroyed from outside, nothing is touched.
            if (disposed || !root) return;
            // Envelopes at or below 0.005 hide the root and skip all vertex work.
            bool active = envelope > 0.005f;
            if (root.activeSelf != active) root.SetActive(active);
            if (!active) return;
            // Two sine waves make surge wander between 0.36 and 1.0 times the envelope.
            float surge = envelope * (0.68f + 0.22f * Mathf.Sin(seconds * 2.7f + phase) +
                                      0.10f * Mathf.Sin(seconds * 6.1f + phase * 0.7f));
            // Launch speed to reach height h is √(2gh), with h from 0.45 to 1.4: surge 0.68 at
            // envelope 1 gives h ≈ 1.10 and about 4.6 upward.
            float rise = Mathf.Sqrt(2f * Gravity * (0.45f + surge * 0.95f)) * Mathf.Sqrt(envelope);

            for (int strand = 0; strand < Strands; strand++)
            {
                float bearing = phase + strand * 2.0944f;
                // Strands leave from points on a small ellipse around the drain.
                var lip = new Vector3(Mathf.Cos(bearing) * 0.11f, 0.015f, Mathf.Sin(bearing) * 0.045f);
                // Each later strand rises 9% slower and leans further along towardRoad.
                var velocity = new Vector3(Mathf.Cos(bearing) * 0.55f,
                                           rise * (1f - strand * 0.09f),
                                           towardRoad * (0.35f + strand * 0.2f));
                // Time to fall back to launch height; the rings cover only the first 46% of it,
                // stopping just short of the apex at 50%.
                float flightTime = 2f * velocity.y / Gravity;
                for (int ring = 0; ring < Rings; ring++)
                {
                    float along = ring / (float)(Rings - 1);
                    float d = along * flightTime * 0.46f;
                    // Ballistic position at time d, then a sideways wobble that grows towards the
                    // tip.
                    var center = lip + velocity * d + Vector3.down * (0.5f * Gravity * d * d);
                    center.x += Mathf.Sin(seconds * 9f + along * 6f + bearing) * 0.035f * along * envelope;
                    // Radius tapers to 12% at the tip and to zero with the envelope; rings lie
                    // flat in XZ rather than across the path.
                    float radius = (0.048f + 0.014f * Mathf.Sin(seconds * 12f + ring * 1.8f + bearing))
                                   * (1f - 0.88f * along) * envelope;
                    for (int side = 0; side < Sides; side++)
                    {
                        float angle = side * Mathf.PI * 2f / Sides;
                        waterVertices[strand * Rings * Sides + ring * Sides + side] =
                            center + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                    }
                }
            }

            for (int drop = 0; drop < Drops; drop++)
            {
                float bearing = drop * 2.399963f + phase;
                float period = 1.15f + (drop % 5) * 0.055f;
                // Each drop loops on its own period of 1.15 to 1.37 s; lifetime is the time since
                // its current launch, and birthSeconds is the launch moment.
                float lifetime = Mathf.Repeat(seconds + drop * 0.073f, period);
                float birthSeconds = seconds - lifetime;
                // Evaluates the surge wave at launch time, without the envelope, so a drop keeps
                // one launch speed for its whole flight.
                float secondShot = 0.68f + 0.22f * Mathf.Sin(birthSeconds * 2.7f + phase) +
                                   0.10f * Mathf.Sin(birthSeconds * 6.1f + phase * 0.7f);
                // Apex height runs from 0.55 to 1.35, with a per-drop factor of 0.6 to 1.0 on
                // speed. The fastest drop, √(2·9.81·1.35) ≈ 5.15, lands after ≈ 1.05 s, inside the
                // shortest 1.15 s period, so every drop has a hidden gap before relaunch.
                float dropVelocity = Mathf.Sqrt(2f * Gravity * (0.55f + secondShot * 0.8f)) *
                                     (0.8f + 0.2f * Mathf.Sin(drop * 5.7f + phase));
                float flightTime = 2f * dropVelocity / Gravity;
                var position = new Vector3(Mathf.Cos(bearing) * (0.65f + 0.3f * Mathf.Sin(drop)),
                                           dropVelocity,
                                           towardRoad * 0.65f + Mathf.Sin(bearing) * 0.45f) * lifetime +
                               Vector3.down * (0.5f * Gravity * lifetime * lifetime) + Vector3.up * 0.025f;
                // Once back at launch height, the drop collapses to a zero-size point at the
                // origin until its period wraps.
                float radius = lifetime < flightTime ? (0.04f + (drop % 4) * 0.012f) * envelope : 0f;
                if (lifetime >= flightTime) position = Vector3.zero;
                // |v − g·t| is the drop's current vertical speed, so faster drops are drawn
                // taller, e.g. 1.15 + 5 × 0.09 = 1.6 times at a launch speed of 5.
                float stretch = 1.15f + Mathf.Abs(dropVelocity - Gravity * lifetime) * 0.09f;
                int v = Strands * Rings * Sides + drop * Sides;
                waterVertices[v] = position + Vector3.up * radius * stretch;
                waterVertices[v + 1] = position - Vector3.up * radius * stretch;
                waterVertices[v + 2] = position + Vector3.left * radius;
                waterVertices[v + 3] = position + Vector3.right * radius;
                waterVertices[v + 4] = position + Vector3.forward * radius;
                waterVertices[v + 5] = position + Vector3.back * radius;
            }
            // The whole array is copied back each frame; normals are recomputed because the tube
            // and drop shapes change.
            waterMesh.vertices = waterVertices;
            waterMesh.RecalculateNormals();
            waterMesh.RecalculateBounds();

            for (int ripple = 0; ripple < Ripples; ripple++)
            {
                // Each ripple cycles spread from 0 to 1 every 1/0.75 ≈ 1.33 s, the three offset by
                // a third of a cycle.
                float spread = Mathf.Repeat(seconds * 0.75f + ripple / (float)Ripples + phase * 0.07f, 1f);
                // The ring grows outward by up to 1.15 at full envelope while the band thins to
                // nothing.
                float outer = 0.16f + spread * 1.15f * envelope;
                float inner = 0.038f * (1f - spread) * envelope;
                for (int segment = 0; segment < Segments; segment++)
                {
                    int v = (ripple * Segments + segment) * 4;
                    float start = segment * Mathf.PI * 2f / Segments + phase;
                    // Every fourth segment, staggered per ripple, gets zero width, breaking the
                    // ring.
                    float ringInner = outer + ((segment + ripple) % 4 == 0 ? 0f : inner);
                    for (int edge = 0; edge < 2; edge++)
                    {
                        // The second edge sits 72% of the way to the next segment, leaving small
                        // gaps; z is squashed to 0.63 for an elliptical ring.
                        float angle = start + edge * Mathf.PI * 2f / Segments * 0.72f;
                        var direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle) * 0.63f);
                        // The centre drifts with spread towards the road and slightly along x;
                        // each ripple sits 0.002 higher than the last, so overlapping bands do not
                        // share a plane.
                        var splashCenter = new Vector3(0.06f * spread, 0.028f + ripple * 0.002f,
                                                       towardRoad * spread * 0.2f);
                        foamVertices[v + edge * 2] = splashCenter + direction * outer;
                        foamVertices[v + edge * 2 + 1] = splashCenter + direction * ringInner;
                    }
                }
            }
            foamMesh.vertices = foamVertices;
            // Normals were fixed at creation, so only bounds need updating.
            foamMesh.RecalculateBounds();
        }

        public void Dispose()
        {
            // Repeated calls return here.
            if (disposed) return;
            disposed = true;
            // Deactivating first hides it at once, since Destroy takes effect at frame end; the
            // child renderers go with the root.
            if (root) { root.SetActive(false); UnityEngine.Object.Destroy(root); }
            // Meshes and materials made in the constructor are not freed with the GameObjects, so
            // each is destroyed here.
            UnityEngine.Object.Destroy(waterMesh);
            UnityEngine.Object.Destroy(foamMesh);
            UnityEngine.Object.Destroy(water);
            UnityEngine.Object.Destroy(foam);
        }
    }
}
