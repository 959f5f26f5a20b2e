/*
 * Tracks blood particles and other hit segments against nearby mesh geometry and turns the hits
 * into decal meshes laid onto those meshes' own triangles. Contact and StainOn raycast a segment
 * through per-renderer triangle trees and queue a Strike for a stainable hit. Work drains that
 * queue under a millisecond budget and calls Stain, which clips the surface triangles to a square
 * and appends them to one Layer per renderer and material. Flush then uploads changed layers and
 * re-skins layers on skinned meshes each call. Candidate renderers come from Scan, and surfaces
 * are read lazily and cached per renderer, failures included.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Waterline
{
    /// Blood physically judges the scene it flies through.
    public sealed class BloodSplatter
    {
        /// <summary>
        /// MaxStains caps the stains made plus those still queued. Depth is a world-space
        /// half-thickness in metres; it is also the smallest tested particle diameter.
        /// </summary>
        const int MaxStains = 900; const float Depth = 0.02f;
        readonly Transform owner; readonly Material splat, drops;
        /// <summary>
        /// candidates is the renderer list that Contact tests against. area and hasArea give the
        /// centre for Scan's distance filter, and rescan forces the next Contact to scan again.
        /// </summary>
        Renderer[] candidates; Vector3 area; bool hasArea, rescan;
        sealed class Surface
        {
            public Renderer renderer; public Mesh source, baked;
            public bool skinned;
            public Vector3[] rest, points;
            public int[] triangles;
            public BoneWeight[] weights;
            public Tree tree;
            int frame = -1;
            /// <summary>
            /// Runs its work at most once per rendered frame, so several strikes on the same
            /// surface in one frame share a single bake and refit.
            /// </summary>
            public void Update()
            {
                if (frame == Time.frameCount) return;
                frame = Time.frameCount;
                if (skinned)
                {
                    // The baked pose mesh is created once and reused, and Dispose destroys it.
                    if (baked == null) baked = new Mesh { name = "BloodSurfacePose" };
                    ((SkinnedMeshRenderer)renderer).BakeMesh(baked, true);
                    points = baked.vertices;
                    // Triangle topology never changes between poses, so after the first build only
                    // the boxes are refit to the new vertex positions.
                    if (tree == null) tree = new Tree(points, triangles); else tree.Refit(points);
                }
                else
                {
                    // A static surface keeps its rest vertices, so its tree is built once and
                    // never refit.
                    points = rest;
                    if (tree == null) tree = new Tree(points, triangles);
                }
            }
        }
        /// A BVH over one triangle soup. Refit keeps every leaf's triangles,
        /// so a posed corpse with shifting vertices costs one pass rather than a rebuild.
        sealed class Tree
        {
            sealed class Node { public Bounds bounds; public int start, count; public Node left, right; }
            readonly int[] triangles, order;
            readonly Node root;
            Vector3[] points;
            public Tree(Vector3[] points, int[] triangles)
            {
                this.points = points; this.triangles = triangles;
                // order holds each triangle's offset into the index array (0, 3, 6, ...). Sorting
                // order regroups triangles without touching the mesh's own index array.
                order = new int[triangles.Length / 3];
                for (int i = 0; i < order.Length; i++) order[i] = i * 3;
                var centres = new float[3][];
                // Centroid arrays are indexed by that triangle offset k, not by the triangle
                // number, so the same key works for lookups in Build.
                for (int axis = 0; axis < 3; axis++) centres[axis] = new float[triangles.Length];
                for (int i = 0; i < order.Length; i++)
                {
                    int k = i * 3;
                    var c = (points[triangles[k]] + points[triangles[k + 1]] + points[triangles[k + 2]]) / 3;
                    centres[0][k] = c.x; centres[1][k] = c.y; centres[2][k] = c.z;
                }
                root = Build(0, order.Length, centres);
                Refit(points);
            }
            Node Build(int start, int count, float[][] centres)
            {
                var node = new Node { start = start, count = count };
                // Leaves hold up to 12 triangles. A range of 30 splits 15/15, then 7/8 and 7/8,
                // and stops there.
                if (count <= 12) return node;
                var lo = Vector3.positiveInfinity; var hi = Vector3.negativeInfinity;
                for (int i = start; i < start + count; i++)
                {
                    int t = order[i];
                    var c = new Vector3(centres[0][t], centres[1][t], centres[2][t]);
                    lo = Vector3.Min(lo, c); hi = Vector3.Max(hi, c);
                }
                var extent = hi - lo;
                // The split axis is the widest spread of triangle centroids. The range is sorted
                // along that axis and cut at the median, so the two halves always differ in size
                // by at most one.
                int axis = extent.x > extent.y ? 0 : 1; if (extent.z > extent[axis]) axis = 2;
                var key = centres[axis];
                System.Array.Sort(order, start, count, System.Collections.Generic.Comparer<int>.Create((a, b) => key[a].CompareTo(key[b])));
                int half = count / 2;
                node.left = Build(start, half, centres); node.right = Build(start + half, count - half, centres);
                return node;
            }
            /// <summary>
            /// Replaces the vertex array the tree reads and recomputes every box bottom-up. Leaves
            /// keep their triangles, so a poorly grouped pose only loosens the boxes.
            /// </summary>
            public void Refit(Vector3[] now) { points = now; Refit(root); }
            Bounds Refit(Node n)
            {
                // An inner node's box is the union of its children's refit boxes.
                if (n.left != null) { n.bounds = Refit(n.left); n.bounds.Encapsulate(Refit(n.right)); return n.bounds; }
                var lo = Vector3.positiveInfinity; var hi = Vector3.negativeInfinity;
                for (int i = n.start; i < n.start + n.count; i++)
                    for (int v = 0; v < 3; v++)
                    {
                        var p = points[triangles[order[i] + v]];
                        lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p);
                    }
                // A triangle in a sheet is zero thick across the sheet. Pad the box so a
                // ray that clips the corner still reaches the triangle's own test.
                n.bounds = new Bounds((lo + hi) * .5f, hi - lo + Vector3.one * .0004f);
                // Returns the box so the parent can encapsulate it.
                return n.bounds;
            }
            /// <summary>
            /// distance is both the search limit on input and the nearest hit on output. triangle
            /// comes back as the hit triangle's index offset, or -1 when nothing lies within the
            /// limit.
            /// </summary>
            public bool Hit(Ray ray, ref float distance, out int triangle)
            {
                triangle = -1;
                Visit(root, ray, ref distance, ref triangle);
                return triangle >= 0;
            }
            void Visit(Node n, Ray ray, ref float distance, ref int triangle)
            {
                // Prunes a node that the ray misses or that starts beyond the closest hit so far.
                // Because distance shrinks as hits are found, later subtrees are cut more often.
                if (!n.bounds.IntersectRay(ray, out float enter) || enter > distance) return;
                if (n.left != null) { Visit(n.left, ray, ref distance, ref triangle); Visit(n.right, ray, ref distance, ref triangle); return; }
                for (int i = n.start; i < n.start + n.count; i++)
                {
                    int t = order[i];
                    // The <= keeps the later of two triangles at exactly equal distance.
                    if (RayTriangle(ray, points[triangles[t]], points[triangles[t + 1]], points[triangles[t + 2]], out float d) && d <= distance)
                    { distance = d; triangle = t; }
                }
            }
            /// <summary>
            /// Adds the offsets of every triangle in leaves whose boxes touch box. This is a coarse
            /// set; Stain's clipping removes triangles that only lie near the box.
            /// </summary>
            public void Overlap(Bounds box, List<int> into) { Overlap(root, box, into); }
            void Overlap(Node n, Bounds box, List<int> into)
            {
                if (!n.bounds.Intersects(box)) return;
                if (n.left != null) { Overlap(n.left, box, into); Overlap(n.right, box, into); return; }
                for (int i = n.start; i < n.start + n.count; i++) into.Add(order[i]);
            }
        }
        /// <summary>
        /// Count is incremented only when a stain adds vertices to a layer. OnFloor counts hits
        /// absorbed as floor without a stain.
        /// </summary>
        public int Count { get; private set; }
        public int OnFloor { get; private set; }
        /// <summary>
        /// Largest times measured in Track and Work; Dispose does not reset them.
        /// </summary>
        float worstTrackMs, worstWorkMs;
        // Record where every particle was at the previous frame and test
        // the segment it swept.
        sealed class Flight
        {
            /// <summary>
            /// Fixed buffer for GetParticles. A system holding more than 3000 live particles has
            /// only the first 3000 read and tested.
            /// </summary>
            public readonly ParticleSystem.Particle[] particles = new ParticleSystem.Particle[3000];
            /// <summary>
            /// Positions keyed by particle randomSeed. previous holds last frame's positions and
            /// next is filled this frame; Track swaps them after each pass.
            /// </summary>
            public Dictionary<uint, Vector3> previous = new Dictionary<uint, Vector3>();
            public Dictionary<uint, Vector3> next = new Dictionary<uint, Vector3>();
        }
        readonly Dictionary<Renderer, Surface> surfaces = new Dictionary<Renderer, Surface>();
        /// <summary>
        /// One stain layer per renderer and material, so drops and splats on one surface become two
        /// meshes.
        /// </summary>
        readonly Dictionary<(Renderer, Material), Layer> layers = new Dictionary<(Renderer, Material), Layer>();
        readonly Dictionary<ParticleSystem, Flight> flights = new Dictionary<ParticleSystem, Flight>();
        sealed class Layer
        {
            public GameObject gameObject;
            public Mesh mesh;
            /// <summary>
            /// points and normals are in the surface's rest-pose mesh space. posed and posedNormals
            /// are rebuilt from them by Pose for skinned layers.
            /// </summary>
            public readonly List<Vector3> points = new List<Vector3>(), normals = new List<Vector3>(),
                posed = new List<Vector3>(), posedNormals = new List<Vector3>();
            public readonly List<Vector2> uv = new List<Vector2>();
            public readonly List<Color> colors = new List<Color>();
            public readonly List<int> triangles = new List<int>();
            public readonly List<BoneWeight> weights = new List<BoneWeight>();
            public bool dirty, skinned;
            public Transform[] bones;
            public Matrix4x4[] bindposes, mats;
        }
        readonly List<int> near = new List<int>();
        readonly Queue<Strike> strikes = new Queue<Strike>();
        readonly Queue<Renderer> unread = new Queue<Renderer>();
        struct Strike { public Surface surface; public Vector3 point, normal, travel; public float diameter; }
        /// <summary>
        /// Optional extra test for things that absorb blood without being stained, given the
        /// segment start and the point where the segment was cut short. Returning true makes
        /// Contact report a hit.
        /// </summary>
        public System.Func<Vector3, Vector3, bool> other;
        public BloodSplatter(Transform owner, Material splat, Material drops) { this.owner = owner; this.splat = splat; this.drops = drops; }
        /// <summary>
        /// Scan radius used until Prepare sets one.
        /// </summary>
        float areaRadius = 4.5f;
        /// Scans the candidates within radius of centre and queues
        /// their surfaces to be read.
        public void Prepare(Vector3 centre, float radius)
        {
            // After this scan, rescan makes the next Contact scan again around the same area.
            area = centre; areaRadius = radius; hasArea = true;
            Scan();
            // Every candidate is queued so Work can read its mesh before particles arrive, instead
            // of reading it during Contact.
            foreach (var r in candidates) unread.Enqueue(r);
            rescan = true;
        }

        /// Surface baking and stain artwork, drained with a clock every frame.
        public void Work(float budgetMs)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // Surface reads stop as soon as the budget is spent; unread renderers stay queued for
            // the next call.
            while (unread.Count > 0 && clock.Elapsed.TotalMilliseconds < budgetMs)
            {
                var r = unread.Dequeue();
                if (r != null) Read(r);
            }
            // The n == 0 test lets every call apply at least one strike even when reads used up
            // the whole budget, so stains keep appearing.
            for (int n = 0; strikes.Count > 0 && (n == 0 || clock.Elapsed.TotalMilliseconds < budgetMs); n++)
            {
                var s = strikes.Dequeue();
                // Strikes whose renderer was destroyed, or that arrive once the cap is reached,
                // are dropped without a stain.
                if (!s.surface.renderer || Count >= MaxStains) continue;
                // A skinned surface is re-baked to this frame's pose before the stain is clipped
                // to it.
                s.surface.Update();
                Stain(s.surface, s.point, s.normal, s.travel, s.diameter);
            }
            // Includes both the read phase and the stain phase.
            worstWorkMs = Mathf.Max(worstWorkMs, (float)clock.Elapsed.TotalMilliseconds);
        }

        void Scan()
        {
            var found = new List<Renderer>();
            var self = PlayerController.I ? PlayerController.I.transform : null;
            // Walks every renderer in the loaded scenes on each call, so its cost grows with scene
            // size.
            foreach (var r in Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            {
                // Only mesh and skinned mesh renderers carry triangles that Read can use.
                if (r is not (MeshRenderer or SkinnedMeshRenderer)) continue;
                // Renderers under the owner's or the player's transform are never candidates, nor
                // are statically batched ones.
                if (r.isPartOfStaticBatch || r.transform.IsChildOf(owner)) continue;
                if (self && r.transform.IsChildOf(self)) continue;
                // Renderers on layer 31 and the stain objects themselves, named BloodStain, are
                // skipped, so stains never land on stains.
                if (r.gameObject.layer == 31 || r.name.StartsWith("BloodStain")) continue;
                // Uses the squared distance from the area centre to the renderer's world bounds,
                // so a large mesh whose box reaches into the radius is kept.
                if (hasArea && r.bounds.SqrDistance(area) > areaRadius * areaRadius) continue;
                // Glass and anything drawn after opaque has no stable
                // surface to sit on.
                bool opaque = false;
                foreach (var m in r.sharedMaterials)
                    if (m && m.renderQueue < 2500) { opaque = true; break; }
                // One opaque material among several is enough.
                if (opaque) found.Add(r);
            }
            candidates = found.ToArray();
        }

        Surface Read(Renderer r)
        {
            // A cached null means the mesh was unusable. It is not retried until Dispose clears
            // the cache.
            if (surfaces.TryGetValue(r, out var known)) { known?.Update(); return known; }
            var skin = r as SkinnedMeshRenderer;
            // A skinned renderer uses its shared mesh; any other renderer needs a MeshFilter.
            var mesh = skin ? skin.sharedMesh : (r.TryGetComponent<MeshFilter>(out var mf) ? mf.sharedMesh : null);
            Surface s = null;
            // Vertex arrays can only be read from meshes marked readable. Others give null and are
            // never stained.
            if (mesh && mesh.isReadable && mesh.vertexCount > 0)
            {
                s = new Surface
                {
                    renderer = r, source = mesh, skinned = skin != null,
                    rest = mesh.vertices, triangles = mesh.triangles, weights = skin ? mesh.boneWeights : null
                };
                // Skinned meshes need one bone weight per vertex and at least one bone, because
                // Stain blends weights per corner and Pose needs bones.
                if (s.skinned && (s.weights == null || s.weights.Length != s.rest.Length || skin.bones.Length == 0)) s = null;
                else if (s.triangles.Length == 0) s = null;
            }
            // Stores the result even when null, so a failed read happens only once per renderer.
            surfaces[r] = s;
            s?.Update();
            return s;
        }

        /// Reads the system's own live particles after its own
        /// simulation, so the travel direction in strike is what was flown.
        public void Track(ParticleSystem system)
        {
            if (!system) return;
            var watch = System.Diagnostics.Stopwatch.StartNew();
            if (!flights.TryGetValue(system, out var flight))
                flights.Add(system, flight = new Flight());
            // Count of particles copied, which is never more than the buffer length.
            int n = system.GetParticles(flight.particles);
            bool ended = false;
            flight.next.Clear();
            // Floored at 1 ms so a zero frame time still gives a usable back-extrapolation.
            float dt = Mathf.Max(Time.deltaTime, .001f);
            for (int i = 0; i < n; i++)
            {
                var p = flight.particles[i];
                var now = p.position; var v = p.totalVelocity;
                // A particle with no entry from last frame, because it is new or its seed changed,
                // gets a start point one frame back along its current velocity.
                if (!flight.previous.TryGetValue(p.randomSeed, out var before)) before = now - v * dt;
                float speed = v.magnitude;
                // The tested diameter grows with the particle's size and speed, clamped
                // between Depth and 14 cm.
                float diameter = Mathf.Clamp(p.GetCurrentSize(system) * (2f + Mathf.Min(speed, 7f) * .35f), Depth, .14f);
                // Particles younger than 0.07 s are not tested against the other colliders.
                bool burst = p.startLifetime - p.remainingLifetime < .07f;
                // A hit kills the particle by setting negative remaining lifetime. It is then left
                // out of next, so its seed is forgotten.
                if (Contact(before, now, v, diameter, !burst)) { p.remainingLifetime = -1f; flight.particles[i] = p; ended = true; }
                else flight.next[p.randomSeed] = now;
            }
            // Particles are written back only when at least one was killed.
            if (ended) system.SetParticles(flight.particles, n);
            (flight.previous, flight.next) = (flight.next, flight.previous);
            worstTrackMs = Mathf.Max(worstTrackMs, (float)watch.Elapsed.TotalMilliseconds);
        }

        /// Whether the segment from..to meets anything that should be
        /// stained or should absorb the impact. The candidate scan runs first if it is
        /// missing or stale.
        public bool Contact(Vector3 from, Vector3 to, Vector3 velocity, float diameter, bool others = true)
        {
            var seg = to - from; float length = seg.magnitude;
            // Segments under 0.01 mm are treated as no movement.
            if (length < 1e-5f) return false;
            if (candidates == null || rescan)
            {
                // Without Prepare, the first segment's start becomes the scan centre for good.
                if (!hasArea) { area = from; hasArea = true; }
                rescan = false;
                Scan();
            }
            var ray = new Ray(from, seg / length);
            // Axis-aligned box around the segment, padded by 1 cm. It is a cheap renderer-bounds
            // reject before the ray test.
            var box = new Bounds((from + to) * .5f, new Vector3(Mathf.Abs(seg.x), Mathf.Abs(seg.y), Mathf.Abs(seg.z)) + Vector3.one * .01f);
            Surface hit = null;
            float reach = length; Vector3 normal = default;
            foreach (var r in candidates)
            {
                if (!r || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                var b = r.bounds;
                // Renderers whose bounds begin beyond the nearest hit so far cannot be closer, so
                // they are skipped.
                if (!b.Intersects(box) || !b.IntersectRay(ray, out float enter) || enter > reach) continue;
                var s = Read(r);
                if (s == null) continue;
                var w2l = r.worldToLocalMatrix;
                var local = w2l.MultiplyVector(ray.direction);
                // With a uniform world scale of 2, the local direction has length 0.5. A 1 m world
                // reach becomes a 0.5 local limit, and a local hit at 0.3 maps back to 0.6 m.
                float scale = local.magnitude;
                if (scale < 1e-6f) continue;
                // A renderer's own scale stretches its mesh's local space. The hit therefore
                // has to come back to world units before it is compared with world lengths.
                var localRay = new Ray(w2l.MultiplyPoint3x4(from), local / scale);
                float limit = reach * scale;
                if (!s.tree.Hit(localRay, ref limit, out int t)) continue;
                // reach shrinks to each closer hit, so after the loop hit and normal describe the
                // nearest surface of all candidates.
                reach = limit / scale; hit = s;
                var l2w = r.localToWorldMatrix;
                var pts = s.points; int[] tris = s.triangles;
                // The normal is taken from the current, possibly posed, points, carried to world
                // space through the renderer's matrix.
                normal = Vector3.Cross(l2w.MultiplyVector(pts[tris[t + 1]] - pts[tris[t]]), l2w.MultiplyVector(pts[tris[t + 2]] - pts[tris[t]])).normalized;
                // The normal is turned to face the incoming ray.
                if (Vector3.Dot(normal, ray.direction) > 0) normal = -normal;
            }
            // The extra test receives the segment up to the nearest stainable hit, or the whole
            // segment when there is none. Its result wins before floor and cap handling.
            if (others && other != null && other(from, ray.GetPoint(reach))) return true;
            if (hit == null) return false;
            // World-space point of the nearest hit.
            var at = ray.GetPoint(reach);
            // A hit on low, upward-facing ground is absorbed and counted, before the
            // budget is checked.
            if (normal.y > .65f && at.y < .12f)
            { OnFloor++; return true; }
            // At the cap the hit still ends the particle, but no stain is queued.
            if (Count + strikes.Count >= MaxStains) return true;
            // Stains on skinned meshes are made smaller.
            if (hit.skinned) diameter *= .7f;
            // Queued here and applied in Work.
            strikes.Enqueue(new Strike { surface = hit, point = at, normal = normal, diameter = diameter, travel = velocity.sqrMagnitude > 1e-6f ? velocity.normalized : ray.direction });
            return true;
        }

        /// Hit a named renderer from a point along dir.
        public bool StainOn(Renderer r, Vector3 from, Vector3 dir, float reach, Vector3 travel, float diameter)
        {
            // Unlike Contact, this needs neither a scan nor candidacy, so any readable renderer
            // can be stained directly. The cap still counts queued strikes.
            if (!r || Count + strikes.Count >= MaxStains || dir.sqrMagnitude < 1e-8f) return false;
            var s = Read(r);
            if (s == null) return false;
            dir.Normalize();
            var w2l = r.worldToLocalMatrix;
            var local = w2l.MultiplyVector(dir);
            float scale = local.magnitude;
            if (scale < 1e-6f) return false;
            var ray = new Ray(w2l.MultiplyPoint3x4(from), local / scale);
            float limit = reach * scale;
            // reach is in world units, and limit comes back as the local distance to the nearest
            // triangle.
            if (!s.tree.Hit(ray, ref limit, out int t)) return false;
            var l2w = r.localToWorldMatrix;
            var pts = s.points; int[] tris = s.triangles;
            Vector3 normal = Vector3.Cross(l2w.MultiplyVector(pts[tris[t + 1]] - pts[tris[t]]), l2w.MultiplyVector(pts[tris[t + 2]] - pts[tris[t]])).normalized;
            if (Vector3.Dot(normal, dir) > 0) normal = -normal;
            // limit / scale converts the local hit distance back to world metres along dir.
            strikes.Enqueue(new Strike { surface = s, point = from + dir * (limit / scale), normal = normal, diameter = diameter, travel = travel.sqrMagnitude > 1e-6f ? travel.normalized : dir });
            return true;
        }

        void Stain(Surface s, Vector3 centre, Vector3 normal, Vector3 travel, float diameter)
        {
            var frame = new Frame { centre = centre, normal = normal };
            // right is the part of travel that lies in the surface plane.
            var right = travel - normal * Vector3.Dot(travel, normal);
            float lead = Mathf.Abs(Vector3.Dot(travel, normal));
            // Only a hit that glances along its surface is elongated along
            // its travel; a square-on hit gets a random roll.
            bool slid = right.sqrMagnitude > .04f && lead < .62f;
            if (right.sqrMagnitude > 1e-4f) right = right.normalized;
            else right = Vector3.Cross(normal, Mathf.Abs(normal.y) < .9f ? Vector3.up : Vector3.right).normalized;
            if (!slid) right = Quaternion.AngleAxis(Random.Range(0, 360f), normal) * right;
            else right = Quaternion.AngleAxis(Random.Range(-8f, 8f), normal) * right;
            var up = Vector3.Cross(normal, right);
            // A random flip of up mirrors the artwork, giving more variety.
            if (Random.value < .5f) up = -up;
            frame.right = right; frame.up = up;
            Material m; float roll; Renderer target = s.renderer;
            // Small drops take a quarter tile of the drops sheet, larger ones the whole splat.
            if (slid)
            {
                m = drops;
                frame.tileMin = Vector2.zero; frame.tileSize = .5f;
                roll = 205f; frame.fit = .7f;
                // The more glancing the hit, the longer the stain.
                float stretch = Mathf.Clamp(1f / Mathf.Max(lead, .3f), 1.6f, 3.2f);
                frame.w = frame.h = diameter * stretch * 1.25f;
                // Blood throws forward: the stain's centre sits ahead of the landing point.
                centre = centre + right * (frame.w * .18f);
                frame.centre = centre;
            }
            else if (diameter < .055f) { m = drops; frame.tileMin = new Vector2(.5f, Random.value < .5f ? 0 : .5f); frame.tileSize = .5f; roll = 0; frame.fit = .7f; frame.w = frame.h = diameter * 1.7f; }
            else { m = splat; frame.tileMin = Vector2.zero; frame.tileSize = 1f; roll = 0; frame.fit = 1f; frame.w = frame.h = diameter * 1.35f; }
            // Rotation applied to texture coordinates in TileUv; only the slid case uses a
            // non-zero roll.
            frame.ca = Mathf.Cos(roll * Mathf.Deg2Rad); frame.sa = Mathf.Sin(roll * Mathf.Deg2Rad);
            frame.toWorld = target.localToWorldMatrix;
            var w2l = target.worldToLocalMatrix;
            var bounds = new Bounds(w2l.MultiplyPoint3x4(centre), Vector3.zero);
            // The 8 corners of the stain's box, ±w/2 by ±h/2 by ±Depth, go into the target's local
            // space. That gives the query box for the triangle tree.
            for (int c = 0; c < 8; c++)
                bounds.Encapsulate(w2l.MultiplyPoint3x4(centre + right * (((c & 1) == 0 ? -.5f : .5f) * frame.w) + up * (((c & 2) == 0 ? -.5f : .5f) * frame.h) + normal * ((c & 4) == 0 ? -Depth : Depth)));
            near.Clear(); s.tree.Overlap(bounds, near);
            // No nearby triangles means no stain, and Count stays unchanged.
            if (near.Count == 0) return;

            if (!layers.TryGetValue((target, m), out var l)) l = null;
            bool created = l == null;
            if (created) l = new Layer();
            // A layer stops taking stains once it holds more than 60000 vertices. The check comes
            // before a stain is added, so one stain can go past it.
            if (l.points.Count > 60000) return;
            int before = l.points.Count;
            float jitter = Random.Range(.7f, 1f);
            // Per-stain tint that darkens by 0–30% and varies green and alpha slightly. It is
            // multiplied in through vertex colours by whatever the material does with them.
            var tint = new Color(jitter, jitter * Random.Range(.92f, 1f), jitter, Random.Range(.85f, 1f));
            var tris = s.triangles; var src = s.points;
            var poly = new List<Cut>(8);
            foreach (int t in near)
            {
                int i = tris[t], j = tris[t + 1], k = tris[t + 2];
                var wa = frame.toWorld.MultiplyVector(src[j] - src[i]); var wc = frame.toWorld.MultiplyVector(src[k] - src[i]);
                // Degenerate triangles with no area are skipped.
                var wn = Vector3.Cross(wa, wc); if (wn.sqrMagnitude < 1e-12f) continue; wn.Normalize();
                // Triangles facing well away from the hit normal are skipped, so a stain
                // does not wrap round a corner.
                float align = Vector3.Dot(wn, normal);
                // |align| < 0.35 means more than about 69.5° off the hit normal. Faces pointing
                // the opposite way still pass and are flipped later.
                if (Mathf.Abs(align) < .35f) continue;
                poly.Clear();
                // Each corner gets a unit barycentric weight, (1,0,0), (0,1,0) and (0,0,1). After
                // clipping, every vertex still knows its place in the source triangle.
                poly.Add(new Cut(ToFrame(src[i], ref frame), Vector3.right)); poly.Add(new Cut(ToFrame(src[j], ref frame), Vector3.up)); poly.Add(new Cut(ToFrame(src[k], ref frame), Vector3.forward));
                // Clipped to the stain's square and to Depth either side of the surface.
                for (int p = 0; p < 3 && poly.Count > 0; p++) { float P = p == 2 ? Depth : .5f; poly = Clip(poly, p, 1, P); poly = Clip(poly, p, -1, P); }
                if (poly.Count < 3) continue;
                int newBase = l.points.Count;
                // The normal comes from the rest pose, turned to agree with the hit side.
                var rp = s.rest[i]; var rq = s.rest[j]; var rr = s.rest[k];
                // Computed from rest-pose corners so the stored normal matches the space the
                // points are stored in.
                var rest = Vector3.Cross(rq - rp, rr - rp).normalized;
                if (align < 0f) rest = -rest;
                for (int n = 0; n < poly.Count; n++)
                {
                    var q = poly[n]; var bary = q.bary;
                    Vector3 lift;
                    // Static lift is 0.15 mm in world space along the face normal, converted into
                    // local space so it survives the transform.
                    if (!s.skinned) lift = w2l.MultiplyVector((align < 0 ? -wn : wn) * .00015f);
                    else
                    {
                        // The lift is scaled so that it measures the same in world space.
                        lift = rest * (.00015f / Mathf.Max(frame.toWorld.MultiplyVector(rest).magnitude, 1e-6f));
                    }
                    // Vertices are rebuilt from rest positions through the barycentric weights.
                    // Skinned stains are thus stored in bind space and follow the mesh only
                    // through Pose.
                    l.points.Add(rp * bary.x + rq * bary.y + rr * bary.z + lift);
                    l.normals.Add(rest);
                    l.uv.Add(TileUv(q.point, ref frame)); l.colors.Add(tint);
                    // One weight set per stain vertex, matching the check in Flush that the two
                    // counts agree.
                    if (s.skinned) l.weights.Add(Blend(s.weights[i], s.weights[j], s.weights[k], bary));
                }
                // Clipping a triangle against planes keeps it convex, so a fan from the first
                // vertex triangulates it.
                for (int n = 1; n < poly.Count - 1; n++)
                {
                    l.triangles.Add(newBase); l.triangles.Add(newBase + n); l.triangles.Add(newBase + n + 1);
                }
            }
            // A stain whose triangles were all rejected or clipped away adds nothing and is not
            // counted.
            if (l.points.Count == before) return;
            Count++; l.dirty = true;
            if (!created) return;
            // 32-bit indices let a layer's vertex count pass the 16-bit limit of 65535.
            l.mesh = new Mesh { name = "BloodStain", indexFormat = IndexFormat.UInt32 };
            l.gameObject = new GameObject("BloodStain");
            // Parented under the surface it stains.
            l.gameObject.transform.SetParent(target.transform, false); l.gameObject.layer = target.gameObject.layer;
            if (s.skinned)
            {
                // The layer is posed from the renderer's bones in Flush.
                var skin = (SkinnedMeshRenderer)target;
                // bones and bindposes come from the stained renderer, so the layer's weights index
                // the same bone list.
                l.skinned = true; l.bones = skin.bones; l.bindposes = s.source.bindposes;
                l.mats = new Matrix4x4[l.bones.Length];
                l.mesh.MarkDynamic();
            }
            l.gameObject.AddComponent<MeshFilter>().sharedMesh = l.mesh;
            var r = l.gameObject.AddComponent<MeshRenderer>(); r.sharedMaterial = m;
            r.shadowCastingMode = ShadowCastingMode.Off; r.receiveShadows = false;
            // Registered only after the first successful stain, so layers that would stay empty
            // are never created.
            layers.Add((target, m), l);
        }

        /// Uploads every changed layer and poses the skinned ones.
        public void Flush()
        {
            foreach (var l in layers.Values)
            {
                // Skips layers whose object or mesh has been destroyed elsewhere.
                if (l.mesh == null || l.gameObject == null) continue;
                if (l.skinned)
                {
                    // The stain is already laid onto the mesh's triangles, which is what
                    // keeps it hugging the surface. Its vertices only need that surface's
                    // current pose on top.
                    if (l.weights.Count != l.points.Count || l.points.Count == 0) continue;
                    Pose(l);
                    l.mesh.SetVertices(l.posed); l.mesh.SetNormals(l.posedNormals);
                }
                else if (!l.dirty) continue;
                else { l.mesh.SetVertices(l.points); l.mesh.SetNormals(l.normals); }
                // Vertices are always set before triangles. Unity rejects triangle indices that
                // point past the current vertex count.
                if (l.dirty)
                { l.dirty = false; l.mesh.SetUVs(0, l.uv); l.mesh.SetColors(l.colors); l.mesh.SetTriangles(l.triangles, 0); }
                l.mesh.RecalculateBounds();
            }
        }

        static void Pose(Layer l)
        {
            // Each bone matrix maps bind-pose mesh space into the stain object's local space:
            // bindpose, then bone to world, then world to the stain object.
            var world = l.gameObject.transform.worldToLocalMatrix;
            for (int b = 0; b < l.bones.Length; b++)
                l.mats[b] = l.bones[b] ? world * l.bones[b].localToWorldMatrix * l.bindposes[b] : Matrix4x4.identity;
            l.posed.Clear(); l.posedNormals.Clear();
            for (int i = 0; i < l.points.Count; i++)
            {
                var bw = l.weights[i]; var p = l.points[i]; var n = l.normals[i];
                Vector3 rp = Vector3.zero, rn = Vector3.zero;
                // Linear blend: up to four bone transforms weighted and summed for both position
                // and normal.
                Add(l.mats, bw.boneIndex0, bw.weight0, p, n, ref rp, ref rn); Add(l.mats, bw.boneIndex1, bw.weight1, p, n, ref rp, ref rn);
                Add(l.mats, bw.boneIndex2, bw.weight2, p, n, ref rp, ref rn); Add(l.mats, bw.boneIndex3, bw.weight3, p, n, ref rp, ref rn);
                // A normal that cancels to zero keeps its unposed value.
                l.posed.Add(rp); l.posedNormals.Add(rn.sqrMagnitude > 1e-12f ? rn.normalized : n);
            }
        }
        static void Add(Matrix4x4[] m, int bone, float weight, Vector3 p, Vector3 n, ref Vector3 rp, ref Vector3 rn)
        {
            // Zero weights and indices outside the bone array contribute nothing.
            if (weight <= 0 || bone < 0 || bone >= m.Length) return;
            rp += m[bone].MultiplyPoint3x4(p) * weight; rn += m[bone].MultiplyVector(n) * weight;
        }

        public string Report()
        {
            var groups = new Dictionary<string, int>();
            foreach (var kv in layers)
            {
                // Triangle counts are summed per renderer name across materials; destroyed
                // renderers are grouped under "?".
                var key = kv.Key.Item1 ? kv.Key.Item1.name : "?";
                groups[key] = groups.TryGetValue(key, out var n) ? n : 0;
                groups[key] += kv.Value.triangles.Count / 3;
            }
            var sb = new System.Text.StringBuilder();
            sb.Append("stains ").Append(Count).Append(" floor ").Append(OnFloor).Append(" candidates ")
              .Append(candidates != null ? candidates.Length : -1).Append(" learnt ").Append(surfaces.Count)
              .Append(" worst track ").Append(worstTrackMs.ToString("F1")).Append("ms worst work ").Append(worstWorkMs.ToString("F1")).Append("ms |");
            foreach (var g in groups) sb.Append(' ').Append(g.Key).Append('=').Append(g.Value);
            return sb.ToString();
        }

        public void Dispose()
        {
            foreach (var l in layers.Values)
            {
                if (l.gameObject)
                {
                    // Unity destroys these at the end of the frame; the references are cleared
                    // right after.
                    Object.Destroy(l.gameObject);
                }
                if (l.mesh) Object.Destroy(l.mesh);
            }
            foreach (var s in surfaces.Values)
                if (s != null && s.baked) Object.Destroy(s.baked);
            layers.Clear(); surfaces.Clear(); flights.Clear(); strikes.Clear(); unread.Clear(); candidates = null;
            Count = 0; OnFloor = 0;
        }

        // Ray against a single triangle (Möller–Trumbore).
        static bool RayTriangle(Ray ray, Vector3 a, Vector3 b, Vector3 c, out float distance)
        {
            distance = 0;
            var e1 = b - a; var e2 = c - a;
            var p = Vector3.Cross(ray.direction, e2);
            float det = Vector3.Dot(e1, p);
            // A near-zero determinant means the ray runs parallel to the triangle's plane. Using
            // the absolute value accepts hits from either face.
            if (Mathf.Abs(det) < 1e-9f) return false;
            float inv = 1 / det;
            var t = ray.origin - a;
            float u = Vector3.Dot(t, p) * inv;
            if (u < 0 || u > 1) return false;
            var q = Vector3.Cross(t, e1);
            float v = Vector3.Dot(ray.direction, q) * inv;
            if (v < 0 || u + v > 1) return false;
            distance = Vector3.Dot(e2, q) * inv;
            // Hits behind the ray origin are rejected.
            return distance >= 0;
        }

        // Clips a polygon against one side of the tile's box; every vertex
        // carries barycentric weights so bone influences follow the cut.
        struct Cut { public Vector3 point, bary; public Cut(Vector3 p, Vector3 b) { point = p; bary = b; } }
        static List<Cut> Clip(List<Cut> src, int axis, float sign, float extent)
        {
            var kept = new List<Cut>(src.Count + 2);
            if (src.Count == 0) return kept;
            // Signed distance to the plane sign·x = extent; positive or zero is inside. Starting
            // from the last vertex closes the polygon.
            var prev = src[src.Count - 1]; float pd = extent - prev.point[axis] * sign;
            foreach (var cur in src)
            {
                float cd = extent - cur.point[axis] * sign;
                if ((pd >= 0) != (cd >= 0))
                {
                    // Example: pd 0.2 and cd −0.3 give t = 0.4, so the new vertex lies 40% of the
                    // way from prev to cur. The barycentric weights are interpolated the same way.
                    float t = pd / (pd - cd);
                    kept.Add(new Cut(
                        Vector3.LerpUnclamped(prev.point, cur.point, t),
                        Vector3.LerpUnclamped(prev.bary, cur.bary, t)));
                }
                // Inside vertices are kept after any crossing point, so the output order still
                // runs round the polygon.
                if (cd >= 0) kept.Add(cur);
                prev = cur; pd = cd;
            }
            return kept;
        }

        // A straddling vertex carries its weights from each original
        // corner; re-normalise and keep the four strongest bones (the skin's own cap).
        static BoneWeight Blend(BoneWeight p, BoneWeight q, BoneWeight r, Vector3 b)
        {
            var sums = new Dictionary<int, float>(12);
            // Weights for the same bone from different corners are summed, each scaled by that
            // corner's barycentric weight.
            void add(int bone, float wt) { if (wt > 0) sums[bone] = sums.TryGetValue(bone, out var v) ? v + wt : wt; }
            void from(BoneWeight w, float over)
            { add(w.boneIndex0, w.weight0 * over); add(w.boneIndex1, w.weight1 * over); add(w.boneIndex2, w.weight2 * over); add(w.boneIndex3, w.weight3 * over); }
            from(p, b.x); from(q, b.y); from(r, b.z);
            var ranked = new List<KeyValuePair<int, float>>(sums);
            // Example: bary (0.5, 0.5, 0), with p all on bone 3 and q split 0.6/0.4 between bones
            // 3 and 7. The sums are bone 3 = 0.8 and bone 7 = 0.2, which already total 1.
            ranked.Sort((x, y) => y.Value.CompareTo(x.Value));
            int n = Mathf.Min(4, ranked.Count); float total = 0;
            for (int i = 0; i < n; i++) total += ranked[i].Value;
            var w2 = new BoneWeight();
            // No positive weight at all gives an all-zero BoneWeight.
            if (total <= 0) return w2;
            for (int i = 0; i < n; i++)
            {
                int bone = ranked[i].Key; float wt = ranked[i].Value / total;
                switch (i)
                {
                    case 0: w2.boneIndex0 = bone; w2.weight0 = wt; break;
                    case 1: w2.boneIndex1 = bone; w2.weight1 = wt; break;
                    case 2: w2.boneIndex2 = bone; w2.weight2 = wt; break;
                    default: w2.boneIndex3 = bone; w2.weight3 = wt; break;
                }
            }
            return w2;
        }

        struct Frame { public Matrix4x4 toWorld; public Vector3 centre, right, up, normal; public float w, h, ca, sa, fit; public Vector2 tileMin; public float tileSize; }
        /// <summary>
        /// Frame coordinates run ±0.5 across the square. They are scaled by fit, rotated by roll,
        /// centred at 0.5 and placed into the chosen tile. With fit 0.7 and no roll, x = 0.5 maps
        /// to 0.85 of the tile.
        /// </summary>
        static Vector2 TileUv(Vector3 q, ref Frame a) { float u = q.x * a.fit, v = q.y * a.fit; return a.tileMin + new Vector2(.5f + a.ca * u - a.sa * v, .5f + a.sa * u + a.ca * v) * a.tileSize; }
        /// <summary>
        /// x and y are divided by w and h, so the stain square spans ±0.5 whatever its size. z
        /// stays in world metres along the normal, which Clip compares to Depth.
        /// </summary>
        static Vector3 ToFrame(Vector3 local, ref Frame a) { var b = a.toWorld.MultiplyPoint3x4(local) - a.centre; return new Vector3(Vector3.Dot(b, a.right) / a.w, Vector3.Dot(b, a.up) / a.h, Vector3.Dot(b, a.normal)); }
    }
}
