/*
 * Opens a creature's mouth at runtime by rebuilding its body mesh and adding procedural mouth
 * geometry. Attach checks the body renderer and calls Build once. Build finds the mouth ring near
 * the socket floor, duplicates the centre ring vertices for a lower lip, reskins the lower face
 * onto an added jaw bone and swaps in a new skinned renderer. Every LateUpdate poses the jaw from
 * open and tremble, skins the ring vertices on the CPU with the same bones and bind poses,
 * publishes Throat, Mouth, Out and Face, and rebuilds a throat tube with gum ridges and a fang
 * mesh in shared static buffers. OnDestroy removes the added objects and re-enables the original
 * renderer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Waterline
{
    /// <summary>
    /// Opens the monster's mouth. The head mesh is copied with the mouth ring duplicated,
    /// the lower half skinned to a new jaw bone, and drawn by a fresh skinned renderer
    /// while the original one is disabled. Each frame a throat tube, gum ridges and
    /// fangs are built from the skinned mouth ring.
    ///
    /// Reads (world space):
    ///   Throat — socket depth point.
    ///   Mouth  — ring centroid.
    ///   Out    — direction from the throat to the mouth.
    ///   Face   — socket floor center.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public class MawFx : MonoBehaviour
    {
        /// <summary>0 closed, 1 wide.</summary>
        public float open = 0f;
        /// <summary>How much fang to raise.</summary>
        public float teeth = 0f;
        /// <summary>Jaw tremble amplitude.</summary>
        public float tremble;

        /// <summary>
        /// All four are recomputed in LateUpdate and hold Vector3.zero until the first LateUpdate
        /// after Build.
        /// </summary>
        public Vector3 Throat { get; private set; }
        public Vector3 Mouth { get; private set; }
        public Vector3 Out { get; private set; }
        /// <summary>Socket floor center.</summary>
        public Vector3 Face { get; private set; }

        const float MouthY = -0.0637f;   // mouth-ring height relative to the socket floor
        const float LowLipY = -0.0798f;
        const float Jaw0Y = -0.115f;     // jaw rest height relative to the socket floor
        /// <summary>
        /// Neck1Y and Neck2Y end the 0.35 and 0.10 jaw-weight bands below Jaw0Y; vertices lower
        /// than Neck2Y - Tol get no jaw weight.
        /// </summary>
        const float Neck1Y = -0.123f;
        const float Neck2Y = -0.137f;
        /// <summary>
        /// Half-width of the height band around MouthY used for the ring search and the mouth-line
        /// weight, and the slack on each jaw falloff step.
        /// </summary>
        const float Tol = 0.005f;

        /// <summary>
        /// smr is the renderer being drawn, the new one after Build; original is the disabled body
        /// renderer that OnDestroy re-enables.
        /// </summary>
        SkinnedMeshRenderer smr, original;
        Transform root, jaw;
        /// <summary>
        /// Jaw local position under bones[0] with the mouth closed; LateUpdate offsets from it each
        /// frame.
        /// </summary>
        Vector3 jawRest;
        /// <summary>
        /// After Build, bones and bind end with the added jaw, at the index equal to the original
        /// bone count.
        /// </summary>
        Transform[] bones;
        Matrix4x4[] bind;
        /// <summary>
        /// meshV and weights mirror the extended mesh so ring vertices can be skinned on the CPU.
        /// </summary>
        Vector3[] meshV;
        BoneWeight[] weights;
        /// <summary>
        /// Ring vertex indices: left corner, upper centre vertices left to right, right corner,
        /// then the lower copies right to left; upperEnd is the right corner's index.
        /// </summary>
        int[] loop;
        int upperEnd;
        /// <summary>
        /// Both in monster-root space at bind pose: the socket floor and the origin of bones[0].
        /// </summary>
        Vector3 sockRoot;
        Vector3 pelvisRoot;
        /// <summary>
        /// Per-frame skin matrices, bone world matrix times bind pose, one per entry of bones.
        /// </summary>
        Matrix4x4[] skin;
        Mesh throatMesh, teethMesh, mawMesh;
        Material throatMat, teethMat;
        GameObject throatGo, teethGo;
        const int Rings = 10;

        /// <summary>Returns the existing instance, attaching one if needed. Null when the head is unreadable.</summary>
        public static MawFx Attach(Transform monster)
        {
            var body = Mutation.Find(monster, "_Body");
            var shm = body ? body.GetComponent<SkinnedMeshRenderer>() : null;
            // A readable mesh is required because Build reads vertices, triangles and weights on
            // the CPU.
            if (shm == null || shm.sharedMesh == null || !shm.sharedMesh.isReadable || shm.bones == null || shm.bones.Length == 0) return null;
            var fx = monster.GetComponent<MawFx>();
            // An existing instance is returned unchanged, so repeated calls never rebuild.
            if (fx) return fx;
            fx = monster.gameObject.AddComponent<MawFx>();
            // Every check that makes Build return false comes before the original renderer is
            // disabled, so a failed attach leaves the body as it was.
            if (!fx.Build(monster, shm)) { UnityEngine.Object.Destroy(fx); return null; }
            return fx;
        }

        /// <summary>
        /// Works in monster-root space at bind pose. Returns false when bone and bind pose counts
        /// differ, the socket floor is missing, or no ring is found, before any scene object is
        /// created.
        /// </summary>
        bool Build(Transform monster, SkinnedMeshRenderer r)
        {
            root = monster;
            smr = r;
            var mesh0 = r.sharedMesh;
            bones = r.bones;
            var bind0 = mesh0.bindposes;
            if (bind0.Length != bones.Length) return false;
            // Maps body-mesh local points into monster-root local space using the current
            // transforms.
            var bodyToRoot = root.worldToLocalMatrix * r.transform.localToWorldMatrix;
            // The inverse bind pose of bone 0 carries its origin into mesh space, so this is the
            // bind position of bones[0] in root space.
            pelvisRoot = (bodyToRoot * bind0[0].inverse).MultiplyPoint3x4(Vector3.zero);

            // Socket floor; without it there is nothing to open.
            var sockFace = Mutation.Find(root, "_SockFace");
            if (sockFace == null) return false;
            // When the socket floor hangs directly off bones[0], its local position is added to
            // the pelvis bind position; otherwise its current world position is brought into root
            // space.
            sockRoot = sockFace.parent == bones[0] ? pelvisRoot + sockFace.localPosition : root.InverseTransformPoint(sockFace.position);

            var mats = r.sharedMaterials;
            var verts0 = mesh0.vertexCount;
            var verts = new List<Vector3>();
            mesh0.GetVertices(verts);
            // Vertex i in root space relative to the socket floor, the frame every threshold below
            // uses.
            Vector3 LocalWithin(int i) => bodyToRoot.MultiplyPoint3x4(verts[i]) - sockRoot;

            // The ring is found by construction: head vertices on the mouth line,
            // the centre ones plus the frontmost point on each side.
            var onFace = new bool[verts0];
            // onFace covers head and face-cloth submeshes and limits which vertices may be
            // reweighted; onHead, head only, limits the ring search.
            var onHead = new bool[verts0];
            var tris = new List<int[]>();
            for (int m = 0; m < mesh0.subMeshCount; m++)
            {
                var sub = mesh0.GetTriangles(m);
                tris.Add(sub);
                // A submesh without a material gets an empty name and is left unmarked.
                var mn = m < mats.Length && mats[m] ? mats[m].name : "";
                if (mn.StartsWith("WL_Head_") || mn.StartsWith("WL_Cloth_Face_"))
                    foreach (var i in sub) onFace[i] = true;
                if (mn.StartsWith("WL_Head_"))
                    foreach (var i in sub) onHead[i] = true;
            }

            var map = new Dictionary<int, int>();
            var front = new List<int>();
            int cornerL = -1, cornerR = -1;
            // Both trackers start below any tested z, since vertices with z < -0.06 are skipped
            // before this comparison.
            float zL = -9f, zR = -9f;
            for (int i = 0; i < verts0; i++)
            {
                if (!onHead[i]) continue;
                var p = LocalWithin(i);
                // Ring candidates are head vertices within Tol of MouthY and no further back than
                // z = -0.06.
                if (Mathf.Abs(p.y - MouthY) > Tol) continue;
                if (p.z < -0.06f) continue;
                // The centre band |x| < 0.052 gives the ring vertices that get split; map holds -1
                // for them until their copies exist.
                if (Mathf.Abs(p.x) < 0.052f)
                {
                    if (p.z > -0.035f) { map[i] = -1; front.Add(i); }
                    continue;
                }
                // Outside the band only the frontmost vertex on each side is kept; these corners
                // are not split, so both lips share them and the opening closes there.
                if (p.x < 0) { if (p.z > zL) { zL = p.z; cornerL = i; } }
                if (p.x > 0) { if (p.z > zR) { zR = p.z; cornerR = i; } }
            }
            // At least three centre vertices and both corners are needed to form a loop.
            if (front.Count < 3 || cornerL < 0 || cornerR < 0) { Debug.LogWarning("[Maw] no mouth ring found (" + front.Count + ")"); return false; }

            // ---- duplicated vertices for the lower lip: the originals stay on the upper
            // lip, the copies become the hinged lower half. Every attribute is copied.
            var normals = new List<Vector3>();
            mesh0.GetNormals(normals);
            var tangents = new List<Vector4>();
            if (mesh0.HasVertexAttribute(VertexAttribute.Tangent)) mesh0.GetTangents(tangents);
            var hadColor = mesh0.HasVertexAttribute(VertexAttribute.Color);
            // Byte-format colours go through Color32 and other formats through Color; only one of
            // the two lists is filled.
            var colorIsByte = hadColor && mesh0.GetVertexAttributeFormat(VertexAttribute.Color) == VertexAttributeFormat.UNorm8;
            var colors = new List<Color>();
            var colors32 = new List<Color32>();
            if (hadColor)
            {
                if (colorIsByte) mesh0.GetColors(colors32); else mesh0.GetColors(colors);
            }
            var extraUVs = new List<List<Vector4>>();
            var extraDim = new int[8];
            // Each UV channel present is read as Vector4 with its dimension recorded so it is
            // written back at the same width; absent channels stay null so list positions match
            // channel numbers.
            for (int tc = 0; tc < 8; tc++)
            {
                var ch = (VertexAttribute)((int)VertexAttribute.TexCoord0 + tc);
                if (!mesh0.HasVertexAttribute(ch)) { extraUVs.Add(null); continue; }
                extraDim[tc] = mesh0.GetVertexAttributeDimension(ch);
                var u = new List<Vector4>();
                mesh0.GetUVs(tc, u);
                extraUVs.Add(u);
            }
            var bw0 = mesh0.boneWeights;
            // Extended alongside the vertices so weight and vertex indices stay parallel.
            var weights = new List<BoneWeight>(bw0);

            // Each centre ring vertex gets a copy appended at the end with identical attributes
            // and weights, and map now points from the original to its copy.
            foreach (var i in front)
            {
                int j = verts.Count;
                map[i] = j;
                verts.Add(verts[i]);
                normals.Add(normals[i]);
                if (tangents.Count > 0) tangents.Add(tangents[i]);
                if (colors.Count > 0) colors.Add(colors[i]);
                if (colors32.Count > 0) colors32.Add(colors32[i]);
                foreach (var l in extraUVs) if (l != null) l.Add(l[i]);
                weights.Add(bw0[i]);
            }

            // ---- triangles touching the ring that lie below the mouth line move onto
            // the duplicated vertices, so the lower lip can separate.
            int verts1 = verts.Count;
            // Vertices that may take jaw weight: face vertices plus every copy.
            var hinged = new bool[verts1];
            for (int i = 0; i < verts0; i++) hinged[i] = onFace[i];
            for (int i = verts0; i < verts1; i++) hinged[i] = true;

            for (int m = 0; m < tris.Count; m++)
            {
                var t = tris[m];
                for (int k = 0; k + 2 < t.Length; k += 3)
                {
                    // Only triangles using at least one split vertex are considered.
                    if (!(map.ContainsKey(t[k]) || map.ContainsKey(t[k + 1]) || map.ContainsKey(t[k + 2]))) continue;
                    float fy = (LocalWithin(t[k]).y + LocalWithin(t[k + 1]).y + LocalWithin(t[k + 2]).y) / 3f;
                    // A triangle whose average height is more than 0.002 below the mouth line
                    // belongs to the lower lip, so its split vertices are rewired to the copies;
                    // upper triangles keep the originals. The index arrays in tris are edited in
                    // place.
                    if (fy > MouthY - 0.002f) continue;
                    for (int c = 0; c < 3; c++) if (map.TryGetValue(t[k + c], out int n)) t[k + c] = n;
                }
            }

            int nb = bones.Length;
            // Jaw weight is a base w times lateral and midline falloffs; a copy at x = 0.04, z =
            // -0.02 has w = 1, lateral = 1, midline = Lerp(1, 0.6, SmoothStep(0.5)) = 0.8, so 0.8
            // goes to the jaw.
            for (int i = 0; i < verts1; i++)
            {
                if (!hinged[i]) continue;
                var q = LocalWithin(i);
                // Base weight: 1 for copies; stepped 1, 0.35, 0.10, 0 below the mouth line down
                // the neck; 0.6 for non-ring vertices on the mouth line, such as the corners; 0
                // above.
                float w;
                if (i >= verts0) w = 1f;                                           // lower lip
                else if (q.y < MouthY - Tol)
                {
                    // Jaw weight falls off down the neck.
                    w = q.y >= Jaw0Y - Tol ? 1f : q.y >= Neck1Y - Tol ? 0.35f : q.y >= Neck2Y - Tol ? 0.10f : 0f;
                }
                else if (Mathf.Abs(q.y - MouthY) <= Tol && !map.ContainsKey(i)) w = 0.6f;
                else w = 0f;
                // Fades jaw weight to zero for vertices at or behind z = -0.16; full from z =
                // -0.06 forward.
                float lateral = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-0.16f, -0.06f, q.z));
                // Full weight within |x| 0.015 of the centre, easing to 0.6 beyond |x| 0.065.
                float midline = Mathf.Lerp(1f, 0.6f, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.015f, 0.065f, Mathf.Abs(q.x))));
                float wt = w * lateral * midline;
                // Weights of 0.001 or less are skipped, leaving those vertices on their original
                // bones.
                if (wt > 1e-3f) weights[i] = Add(weights[i], nb, wt);
            }

            // Instantiate copies the source mesh, so the shared asset is not edited; its vertex
            // data is then replaced with the extended lists.
            var mesh = mawMesh = UnityEngine.Object.Instantiate(mesh0);
            mesh.name = mesh0.name + "_Maw";
            mesh.SetVertices(verts); mesh.SetNormals(normals);
            if (tangents.Count > 0) mesh.SetTangents(tangents);
            if (colors.Count > 0) mesh.SetColors(colors);
            if (colors32.Count > 0) mesh.SetColors(colors32);
            for (int tc = 0; tc < 8; tc++)
            {
                var u = extraUVs[tc]; if (u == null) continue;
                // Channels are written back at their recorded width of 2, 3 or 4 components.
                if (extraDim[tc] == 2) mesh.SetUVs(tc, u.ConvertAll(v => new Vector2(v.x, v.y)));
                else if (extraDim[tc] == 3) mesh.SetUVs(tc, u.ConvertAll(v => new Vector3(v.x, v.y, v.z)));
                else mesh.SetUVs(tc, u);
            }
            for (int m = 0; m < tris.Count; m++) mesh.SetTriangles(tris[m], m);
            this.weights = weights.ToArray();
            mesh.boneWeights = this.weights;
            // Jaw hinge in root space, 0.05 below and 0.075 behind the socket floor.
            var pivot = sockRoot + new Vector3(0f, -0.05f, -0.075f);
            jaw = new GameObject("MawJaw").transform;
            jaw.SetParent(bones[0], false);
            // Set as an offset from the pelvis bind position under bones[0], which places the jaw
            // at the pivot at rest.
            jaw.localPosition = jawRest = pivot - pelvisRoot;
            jaw.localRotation = Quaternion.identity;

            var nb2 = new Transform[bones.Length + 1];
            bones.CopyTo(nb2, 0); nb2[nb] = jaw;
            bind = new Matrix4x4[bind0.Length + 1];
            bind0.CopyTo(bind, 0);
            // Jaw bind pose: body-local vertex into root space, then into a frame centred on the
            // pivot, so the jaw transform moves its vertices about the hinge.
            bind[nb] = (Matrix4x4.TRS(pivot, Quaternion.identity, Vector3.one).inverse) * bodyToRoot;
            mesh.bindposes = bind;
            mesh.RecalculateBounds();

            // A new renderer object carries the extended mesh; the original renderer is disabled.
            bones = nb2;
            // A sibling of the body object with the same local transform and layer draws the
            // extended mesh, with materials, shadows, bounds and property block copied.
            var go = new GameObject(r.gameObject.name + "Maw") { layer = r.gameObject.layer };
            go.transform.SetParent(r.transform.parent, false);
            go.transform.localPosition = r.transform.localPosition;
            go.transform.localRotation = r.transform.localRotation;
            go.transform.localScale = r.transform.localScale;
            var smrm = go.AddComponent<SkinnedMeshRenderer>();
            smrm.sharedMesh = mesh; smrm.bones = nb2; smrm.rootBone = r.rootBone;
            smrm.sharedMaterials = r.sharedMaterials;
            smrm.shadowCastingMode = r.shadowCastingMode;
            smrm.receiveShadows = r.receiveShadows;
            smrm.localBounds = r.localBounds;
            // Skinning continues even when the copied bounds, which ignore the opened jaw, fall
            // outside the view.
            smrm.updateWhenOffscreen = true;
            var mpbCopy = new MaterialPropertyBlock();
            r.GetPropertyBlock(mpbCopy);
            smrm.SetPropertyBlock(mpbCopy);
            // The original is disabled rather than destroyed so OnDestroy can restore it.
            r.enabled = false;
            original = r;
            smr = smrm;

            meshV = verts.ToArray();
            skin = new Matrix4x4[bones.Length];
            // Order the centre ring vertices left to right.
            front.Sort((a, b) => LocalWithin(a).x.CompareTo(LocalWithin(b).x));
            var loop = new List<int> { cornerL };
            // prev starts far away so the first centre vertex is always added; later ones within
            // 0.001 of the previous sorted vertex, such as seam duplicates, are dropped.
            var prev = Vector3.one * 99f;
            foreach (var u in front)
            {
                var d = LocalWithin(u) - prev;
                if (d.sqrMagnitude > 1e-6f) loop.Add(u);
                prev = LocalWithin(u);
            }
            // The index cornerR takes, and the split between upper and lower lip.
            int e1 = loop.Count;
            loop.Add(cornerR);
            // Lower copies are added right to left so the loop runs once around the opening; with
            // three centre vertices it reads cL, f1, f2, f3, cR, f3', f2', f1', count 8, upperEnd
            // 4.
            for (int i = e1 - 1; i >= 1; i--) loop.Add(map[loop[i]]);
            this.loop = loop.ToArray();
            upperEnd = e1;
            // Creates the throat and fang objects; their meshes stay empty until the first open
            // frame.
            BuildThroat();
            return true;
        }

        /// <summary>
        /// Scales existing weights by 1 - w, adds the bone at w, keeps the four largest and
        /// renormalises; {0: 1} with w = 0.8 becomes jaw 0.8, bone 0 0.2, and with five entries the
        /// smallest is dropped.
        /// </summary>
        static BoneWeight Add(BoneWeight b, int bone, float w)
        {
            var list = new List<(int i, float x)>();
            // Zero-weight slots are dropped so unused indices never take a place in the top four.
            void P(int i, float x) { if (x > 0) list.Add((i, x * (1f - w))); }
            P(b.boneIndex0, b.weight0); P(b.boneIndex1, b.weight1); P(b.boneIndex2, b.weight2); P(b.boneIndex3, b.weight3);
            list.Add((bone, w));
            list.Sort((x, y) => y.x.CompareTo(x.x));
            float s = 0; for (int i = 0; i < list.Count && i < 4; i++) s += list[i].x;
            var o = new BoneWeight();
            if (list.Count > 0) { o.boneIndex0 = list[0].i; o.weight0 = list[0].x / s; }
            if (list.Count > 1) { o.boneIndex1 = list[1].i; o.weight1 = list[1].x / s; }
            if (list.Count > 2) { o.boneIndex2 = list[2].i; o.weight2 = list[2].x / s; }
            if (list.Count > 3) { o.boneIndex3 = list[3].i; o.weight3 = list[3].x / s; }
            return o;
        }

        // ---------------- throat and fang geometry ----------------
        void BuildThroat()
        {
            // Each maw gets its own material copies, destroyed in OnDestroy.
            throatMat = MouthMaterial("WL_MawThroat");
            teethMat = MouthMaterial("WL_MawFangs");
            // Throat and fang objects have no parent because their vertices are written in world
            // space each frame.
            throatGo = new GameObject("MawThroat");
            throatMesh = new Mesh { name = "MawThroat" };
            throatMesh.MarkDynamic();
            throatGo.AddComponent<MeshFilter>().sharedMesh = throatMesh;
            var tr = throatGo.AddComponent<MeshRenderer>();
            tr.sharedMaterial = throatMat;
            tr.shadowCastingMode = ShadowCastingMode.Off;
            teethGo = new GameObject("MawFangs");
            teethMesh = new Mesh { name = "MawFangs" };
            teethMesh.MarkDynamic();
            teethGo.AddComponent<MeshFilter>().sharedMesh = teethMesh;
            var trh = teethGo.AddComponent<MeshRenderer>();
            trh.sharedMaterial = teethMat;
            trh.shadowCastingMode = ShadowCastingMode.Off;
            // Both take the layer of the drawing renderer.
            throatGo.layer = teethGo.layer = smr.gameObject.layer;
        }

        /// <summary>
        /// Scratch buffers shared by every instance: each mesh build clears them, fills them and
        /// copies them into a Mesh before the next build clears them again.
        /// </summary>
        static readonly List<Vector3> V = new List<Vector3>();
        static readonly List<Vector3> N = new List<Vector3>();
        static readonly List<Vector2> UV = new List<Vector2>();
        static readonly List<int> T = new List<int>();

        static Material MouthMaterial(string key)
        {
            // Clone the library material, falling back to the tentacle one and then to the plain shader.
            var src = Library.Mat(key); if (src == null) src = Library.Mat("WL_Tentacle");
            // new Material copies its source, so destroying the clone in OnDestroy leaves the
            // library material intact.
            if (!src) return new Material(Shader.Find("Waterline/PS1Lit"));
            return new Material(src);
        }

        /// <summary>
        /// Tears down what Build and BuildThroat created; if original was never set, the renderer
        /// swap did not happen and there is nothing to restore.
        /// </summary>
        void OnDestroy()
        {
            if (throatGo) UnityEngine.Object.Destroy(throatGo);
            if (teethGo) UnityEngine.Object.Destroy(teethGo);
            foreach (var o in new UnityEngine.Object[] { throatMesh, teethMesh, throatMat, teethMat, mawMesh })
                if (o) Destroy(o);
            // The body goes back to its own renderer.
            if (original) { Destroy(smr.gameObject); Destroy(jaw.gameObject); original.enabled = true; }
        }

        /// <summary>
        /// Skins one vertex by summing its bind-space position through each weighted bone's skin
        /// matrix; those matrices include the bone world transform, so the result is in world
        /// space.
        /// </summary>
        Vector3 Skinned(int i)
        {
            var b = weights[i];
            var p = meshV[i];
            var s = Vector3.zero;
            if (b.weight0 > 0) s += skin[b.boneIndex0].MultiplyPoint3x4(p) * b.weight0;
            if (b.weight1 > 0) s += skin[b.boneIndex1].MultiplyPoint3x4(p) * b.weight1;
            if (b.weight2 > 0) s += skin[b.boneIndex2].MultiplyPoint3x4(p) * b.weight2;
            if (b.weight3 > 0) s += skin[b.boneIndex3].MultiplyPoint3x4(p) * b.weight3;
            return s;
        }

        /// <summary>
        /// Runs with execution order 100, after default-order scripts, so bone poses set in their
        /// LateUpdate are read.
        /// </summary>
        void LateUpdate()
        {
            if (jaw == null || bones == null) return;
            // open is only clamped below; values above 1 open further.
            float o = Mathf.Max(0f, open);
            // Perlin noise recentred to about ±0.5, scaled by tremble and sampled quickly over
            // time, adds a few degrees of pitch and roll.
            float w = tremble > 0f ? (Mathf.PerlinNoise(Time.time * 23f, 0.3f) - 0.5f) * tremble : 0f;
            // At open = 1 with no tremble the jaw pitches 22 degrees and moves 0.075 down and 0.09
            // forward in bones[0] space.
            jaw.localRotation = Quaternion.Euler(22f * o + 7f * w, 0f, 4f * w);
            jaw.localPosition = jawRest + new Vector3(0f, -0.075f * o, 0.09f * o);

            var hips = bones[0];
            // Face and Throat are bind-space offsets carried by the current bones[0] transform;
            // Throat sits at jaw rest height, 0.06 behind the socket floor.
            Face = hips.TransformPoint(sockRoot - pelvisRoot);
            Throat = hips.TransformPoint(sockRoot + new Vector3(0f, Jaw0Y, -0.06f) - pelvisRoot);

            for (int i = 0; i < bones.Length; i++)
                skin[i] = bones[i] ? bones[i].localToWorldMatrix * bind[i] : Matrix4x4.identity;
            int count = loop.Length;
            var lip = new Vector3[count];
            var centroid = Vector3.zero;
            // The ring is skinned even when closed, so Mouth and Out stay current.
            for (int i = 0; i < count; i++) { lip[i] = Skinned(loop[i]); centroid += lip[i]; }
            centroid /= count;
            Mouth = centroid;
            Out = (centroid - Throat).normalized;

            // Below 1% open the throat and fangs are hidden and no geometry is rebuilt.
            bool show = o > 0.01f;
            throatGo.SetActive(show);
            teethGo.SetActive(show);
            if (!show) return;

            // lower ring reversed to run in the same direction as the upper, so both
            // curves share a parameter
            int ue = upperEnd;
            // Runs from left corner to right corner along the upper lip.
            var top = new Vector3[ue + 1];
            for (int i = 0; i <= ue; i++) top[i] = lip[i];
            var bot = new Vector3[count - ue + 1];
            bot[0] = lip[0];
            // With count 8 and upperEnd 4, bot is lip 0, 7, 6, 5, 4: left corner, lower copies
            // left to right, right corner.
            for (int i = 1; i < count - ue; i++) bot[i] = lip[count - i];
            bot[count - ue] = lip[ue];

            // ---------- throat: lofted tube plus one back cap ----------
            V.Clear(); N.Clear(); UV.Clear(); T.Clear();
            var rings = new Vector3[Rings + 1][];
            var backPts = new Vector3[Rings + 1];
            // Rings interpolate from the lip centroid at t = 0 to Throat at t = 1.
            for (int r = 0; r <= Rings; r++)
            {
                float t = r / (float)Rings;
                var center = Vector3.Lerp(centroid, Throat, t);
                backPts[r] = center;
                // tube follows the lip at the front and narrows toward the throat
                float swell = 0.13f + 0.87f * Mathf.Pow(1f - t, 1.5f);
                rings[r] = new Vector3[count];
                // Each ring has count + 1 vertices; the last repeats the first position with u = 1
                // so the texture wraps.
                for (int i = 0; i <= count; i++)
                {
                    int k = i % count;
                    var p = center + (lip[k] - centroid) * swell;
                    if (i < count) rings[r][i] = p;
                    V.Add(p);
                    // Normals point toward the tube axis because the tube is seen from inside.
                    N.Add((center - p).normalized);
                    UV.Add(new Vector2(i / (float)count, t));
                }
            }
            // Quads join matching vertices of neighbouring rings, rw apart.
            int rw = count + 1;
            for (int r = 0; r < Rings; r++)
                for (int i = 0; i < count; i++)
                {
                    int a = r * rw + i, b = a + rw;
                    T.Add(a); T.Add(b); T.Add(a + 1);
                    T.Add(a + 1); T.Add(b); T.Add(b + 1);
                }
            int cap = V.Count;
            // The cap fans the last ring into one vertex at Throat.
            V.Add(backPts[Rings]); N.Add(Out); UV.Add(new Vector2(0.5f, 1f));
            for (int i = 0; i < count; i++)
            {
                T.Add(Rings * rw + i); T.Add(Rings * rw + i + 1); T.Add(cap);
            }
            // Ridges go into the same buffers, so they are part of the throat mesh; uvSpan is each
            // lip's share of the ring.
            GumRidge(top, bot, ue / (float)count, true);
            GumRidge(bot, top, (count - ue) / (float)count, false);
            throatMesh.Clear();
            throatMesh.SetVertices(V); throatMesh.SetNormals(N); throatMesh.SetUVs(0, UV);
            throatMesh.SetTriangles(T, 0);
            throatMesh.RecalculateBounds();

            // ---------- fangs along both lips, grown by teeth ----------
            V.Clear(); N.Clear(); UV.Clear(); T.Clear();
            // Fangs reach full size at teeth = 0.625.
            float grow = Mathf.Clamp01(teeth * 1.6f);
            if (grow > 0.01f)
            {
                LipFangs(top, bot, grow);
                LipFangs(bot, top, grow);
            }
            // Rings of smaller fangs deeper in the throat, appearing as teeth rises.
            var depth = new[] { 0.17f, 0.34f, 0.52f };
            var per = new[] { 14, 12, 10 };
            for (int c = 0; c < depth.Length; c++)
            {
                // Ring c starts once teeth * 1.6 passes 0.25 * (c + 1): ring 0 near teeth 0.16,
                // ring 2 near 0.47.
                float sink = Mathf.Clamp01(teeth * 1.6f - 0.25f * (c + 1));
                if (sink <= 0.01f) continue;
                float s = depth[c] * Rings;
                // Depth 0.17 gives s = 1.7, rr = 1, rf = 0.7, between tube rings 1 and 2; the Min
                // keeps rr + 1 inside the array.
                int rr = Mathf.Min(Rings - 1, Mathf.FloorToInt(s)); float rf = s - rr;
                var gum = Vector3.Lerp(backPts[rr], backPts[rr + 1], rf);
                var curve = new Vector3[count + 1];
                for (int i = 0; i <= count; i++) curve[i] = Vector3.Lerp(rings[rr][i % count], rings[rr + 1][i % count], rf);
                int n = per[c];
                for (int k = 0; k < n; k++)
                {
                    // Odd rings shift by half a spacing so their fangs alternate with the ring in
                    // front.
                    var b = PointAt(curve, (k + c % 2 * 0.5f) / n);
                    var to = gum - b;
                    // Fangs point toward the axis and back down the throat.
                    var dir = (to.normalized * 0.7f - Out * 0.7f).normalized;
                    float len = Mathf.Min(0.03f, to.magnitude * 0.45f) * sink;
                    Fang(b - dir * 0.003f, dir, len, len * 0.15f, -Out);
                }
            }
            teethMesh.Clear();
            // When no fangs were generated the mesh is left empty.
            if (V.Count > 0)
            {
                teethMesh.SetVertices(V); teethMesh.SetNormals(N); teethMesh.SetUVs(0, UV);
                teethMesh.SetTriangles(T, 0);
                teethMesh.RecalculateBounds();
            }
        }

        /// <summary>
        /// Gum ridge along one lip, leaning toward the other lip and faded out at
        /// both corners.
        /// </summary>
        void GumRidge(Vector3[] lip, Vector3[] other, float uvSpan, bool upper)
        {
            // 37 samples along the lip, each with three vertices: a base just behind the lip line,
            // a crest leaning toward the other lip, and an outer edge further across and sunk back
            // along Out.
            const int S = 36;
            int v0 = V.Count;
            for (int s = 0; s <= S; s++)
            {
                float u = s / (float)S;
                var p = PointAt(lip, u);
                var span = PointAt(other, u) - p;
                float m = span.magnitude;
                // Where the lips meet, as at the shared corners, the direction falls back to -Out.
                span = m > 1e-5f ? span / m : -Out;
                // fade to zero toward the corners
                float cut = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.015f, 0.12f, u))
                          * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.985f, 0.88f, u));
                // Ridge size is 18% of the gap, at most 0.009, faded over u 0.015 to 0.12 and 0.88
                // to 0.985.
                float depth = Mathf.Min(0.009f, m * 0.18f) * cut;
                // scalloped ridge profile
                float xi = (u - 0.12f) / 0.76f * 9f - 0.5f;
                float ph = 0.5f + 0.5f * Mathf.Cos(xi * Mathf.PI * 2f);
                float coef = 0.5f + 0.15f * ph;
                // The upper lip's v runs from 0 to uvSpan and the lower's back from 1, so together
                // they share the texture width.
                float uvv = upper ? u * uvSpan : 1f - u * uvSpan;
                V.Add(p - span * (depth * 0.25f) + Out * (depth * 0.06f));
                V.Add(p + span * (depth * coef) + Out * (depth * 0.32f));
                V.Add(p + span * depth - Out * (depth * 0.85f));
                N.Add(Out);
                N.Add((Out + span * 0.35f).normalized);
                N.Add((Out * 0.3f + span).normalized);
                UV.Add(new Vector2(uvv, 0f));
                UV.Add(new Vector2(uvv, 0.055f + 0.015f * ph));
                UV.Add(new Vector2(uvv, 0.17f));
            }
            // the two sides run in opposite directions, so the winding flips
            for (int s = 0; s < S; s++) for (int r = 0; r < 2; r++)
            {
                // Two bands per segment join each sample's three vertices to the next sample's.
                int a = v0 + s * 3 + r, b = a + 3;
                if (upper) { T.Add(a); T.Add(a + 1); T.Add(b); T.Add(a + 1); T.Add(b + 1); T.Add(b); }
                else { T.Add(a); T.Add(b); T.Add(a + 1); T.Add(a + 1); T.Add(b); T.Add(b + 1); }
            }
        }

        /// <summary>
        /// Nine fangs per lip, each pointing across the gap toward the other lip and back along
        /// -Out.
        /// </summary>
        void LipFangs(Vector3[] lip, Vector3[] other, float grow)
        {
            const int L = 9;
            for (int k = 0; k < L; k++)
            {
                // spread over the middle of the lip, away from the corners
                float u = 0.12f + 0.76f * (k + 0.5f) / L;
                var b = PointAt(lip, u);
                var to = PointAt(other, u) - b;
                float reach = to.magnitude;
                // Skipped where the lips touch, since no direction exists there.
                if (reach < 1e-4f) continue;
                to /= reach;
                var dir = (to * 0.85f - Out * 0.4f).normalized;
                // Length is 40% of the gap, at most 0.038, times 0.65 + 0.45 sin(pi u): 1.1
                // mid-lip and about 0.87 at the outermost fangs (u about 0.16), times grow; radius
                // is 13% of length.
                float a = Mathf.Min(0.038f, reach * 0.4f) * (0.65f + 0.45f * Mathf.Sin(Mathf.PI * u)) * grow;
                // base set slightly into the gum
                float inset = Mathf.Min(0.007f, reach * 0.18f);
                // The base is moved slightly toward the other lip and back along Out.
                Fang(b + to * (inset * 0.4f) - Out * inset, dir, a, a * 0.13f, -Out);
            }
        }

        // ---------------- curve / solid primitives ----------------
        static Vector3 PointAt(Vector3[] pts, float u)
        {
            // Arc-length lookup: clamped u is a fraction of the polyline's total length, walked
            // segment by segment; for points at 0, 1, 3 on a line, u = 0.5 gives 1.5.
            float L = 0;
            for (int i = 0; i + 1 < pts.Length; i++) L += Vector3.Distance(pts[i], pts[i + 1]);
            float d = Mathf.Clamp01(u) * L;
            for (int i = 0; i + 1 < pts.Length; i++)
            {
                float s = Vector3.Distance(pts[i], pts[i + 1]);
                // Zero-length segments return their start instead of dividing by zero.
                if (d <= s) return Vector3.Lerp(pts[i], pts[i + 1], s > 1e-6f ? d / s : 0f);
                d -= s;
            }
            // Reached only when rounding leaves d just past the total.
            return pts[pts.Length - 1];
        }

        /// <summary>
        /// Builds a five-sided tapered fang: a base ring of radius rad at b, a half-radius ring 55%
        /// along, and a tip at len, with the upper ring and tip pushed toward bend. Fangs under
        /// 0.0015 long are not drawn.
        /// </summary>
        static void Fang(Vector3 b, Vector3 dir, float len, float rad, Vector3 bend)
        {
            if (len < 0.0015f) return;
            var a = Vector3.Cross(dir, Vector3.up);
            // When dir is near vertical, its cross with up is too short to normalise, so right is
            // used instead.
            if (a.sqrMagnitude < 1e-4f) a = Vector3.Cross(dir, Vector3.right);
            a.Normalize();
            var c = Vector3.Cross(a, dir);
            // bend loses its component along dir; if nothing remains, the side axis c is used.
            var d = bend - dir * Vector3.Dot(bend, dir);
            d = d.sqrMagnitude > 1e-6f ? d.normalized : c;
            int v0 = V.Count;
            var t = b + dir * (len * 0.55f) + d * (len * 0.06f);
            for (int r = 0; r < 2; r++)
            {
                var ctr = r == 0 ? b : t;
                float rr = r == 0 ? rad : rad * 0.5f;
                // Six vertices per ring, the sixth repeating the first, so the UV seam wraps;
                // rings occupy v0 to v0+5 and v0+6 to v0+11.
                for (int i = 0; i <= 5; i++)
                {
                    float th = i / 5f * Mathf.PI * 2f;
                    var dx = a * Mathf.Cos(th) + c * Mathf.Sin(th);
                    V.Add(ctr + dx * rr); N.Add(dx); UV.Add(new Vector2(i / 5f, r * 0.55f));
                }
            }
            V.Add(b + dir * len + d * (len * 0.22f)); N.Add(dir); UV.Add(new Vector2(0.5f, 1f));
            int tip = V.Count - 1;
            for (int i = 0; i < 5; i++)
            {
                int j = i + 1;
                // Each step adds two triangles between the rings and one to the tip; the base
                // stays open.
                T.Add(v0 + i); T.Add(v0 + j); T.Add(v0 + 6 + i);
                T.Add(v0 + j); T.Add(v0 + 6 + j); T.Add(v0 + 6 + i);
                T.Add(v0 + 6 + i); T.Add(v0 + 6 + j); T.Add(tip);
            }
        }
    }
}
