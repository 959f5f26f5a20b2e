/*
 * Builds a fixed set of ageing props for one room and shows each from its own night onward. On the
 * first Apply, Build creates every piece under one root and registers it through Add with a
 * starting night and an optional furniture tag; later Apply calls only toggle those objects from
 * the GameState's night and IsUsed results. The geometry and looks are made in code: decal quads
 * carry stain textures drawn from value noise, bags and peeling wallpaper get a mesh per seed, and
 * the pan, quad and disc meshes are shared statically. OnDestroy releases the per-instance meshes,
 * materials and decal textures; the static meshes stay alive.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Waterline
{
    // Ageing of the room over the nights.
    //
    // Every piece is built once, the first time the state is applied, and tagged
    // with the night it appears from. Applying a state only shows or hides the
    // pieces, so the room only goes one way.
    public class ApartmentDecay : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake to whichever instance woke last.
        /// </summary>
        public static ApartmentDecay I;

        /// <summary>
        /// Parent of every decay piece. It is created in Build at the world origin, so the world
        /// positions passed to the builders keep their values.
        /// </summary>
        Transform root;
        /// <summary>
        /// Guards Build, so each piece is created once per component no matter how many times Apply
        /// runs.
        /// </summary>
        bool built;
        /// <summary>
        /// Every registered piece, in creation order. Apply walks this list to show or hide them.
        /// </summary>
        readonly List<Item> items = new List<Item>();
        /// <summary>
        /// Keyed by kind followed by seed, for example "stain1". Each entry owns its own generated
        /// texture.
        /// </summary>
        readonly Dictionary<string, Material> decalMats = new Dictionary<string, Material>();
        /// <summary>
        /// Keyed by material name plus the tint's six-digit hex RGB, for example white adds
        /// "FFFFFF". Alpha is not part of the key.
        /// </summary>
        readonly Dictionary<string, Material> tinted = new Dictionary<string, Material>();
        /// <summary>
        /// Strip and plaster meshes made per PeelStrip call, kept only so OnDestroy can release
        /// them.
        /// </summary>
        readonly List<Mesh> peelMeshes = new List<Mesh>();
        /// <summary>
        /// One mesh per RubbishBag call, kept for release in OnDestroy.
        /// </summary>
        readonly List<Mesh> bagMeshes = new List<Mesh>();
        /// <summary>
        /// Loaded on the first DecalMat miss. If the library has no such material it stays null and
        /// is looked up again on the next miss.
        /// </summary>
        Material decalBase;
        /// <summary>
        /// The three peel materials are created together on the first PeelStrip. A null peelFace is
        /// the signal that none exist yet.
        /// </summary>
        Material peelFace;
        Material peelBack;
        Material peelPlaster;
        // Shared meshes: one disc per radius/segments/wobble/seed, one quad, one pan.
        static readonly Dictionary<string, Mesh> discs = new Dictionary<string, Mesh>();
        /// <summary>
        /// Unit quad shared by every decal. It is static, so it outlives any instance and is not
        /// released in OnDestroy.
        /// </summary>
        static Mesh quad;
        /// <summary>
        /// Shared pan body mesh, built lazily by PanMesh and never released here.
        /// </summary>
        static Mesh panMesh;

        /// <summary>
        /// One toggled piece: its object, the first night it shows, and an optional furniture
        /// condition.
        /// </summary>
        class Item
        {
            public GameObject go;
            /// <summary>
            /// The first night value at which Apply turns the piece on.
            /// </summary>
            public int from;
            /// <summary>
            /// Either a furniture name or "!" plus a name. Apply checks it against the "dis:" plus
            /// name flag.
            /// </summary>
            public string onFurniture;
        }

        /// <summary>
        /// Points the static accessor at this instance.
        /// </summary>
        void Awake() { I = this; }

        /// <summary>
        /// Reparents with worldPositionStays true, so the world pose set by the builders is kept.
        /// It then removes every collider on the object and its children, inactive ones included.
        /// This is where the colliders that CreatePrimitive adds are stripped. Destroy takes effect
        /// at the end of the frame.
        /// </summary>
        Item Add(GameObject go, int from, string onFurniture = null)
        {
            go.transform.SetParent(root, true);
            foreach (Collider c in go.GetComponentsInChildren<Collider>(true)) Destroy(c);
            Item i = new Item { go = go, from = from, onFurniture = onFurniture };
            items.Add(i);
            return i;
        }

        // A tinted copy of a room material, cached per material and colour.
        Material Tinted(string mat, Color tint)
        {
            // Composite cache key, e.g. "WL_White" plus "FFFFFF" for a white tint.
            string key = mat + ColorUtility.ToHtmlStringRGB(tint);
            // Hits also return a cached null, because a missing source material is stored as null
            // below and not looked up again.
            if (tinted.TryGetValue(key, out Material m)) return m;
            Material src = Library.Mat(mat);
            // Tints a copy so the shared library material keeps its own colour.
            m = src ? new Material(src) : null;
            if (m) m.SetColor("_BaseColor", tint);
            tinted[key] = m;
            return m;
        }

        /// <summary>
        /// Creates a primitive at a world pose with shadows off. It is not registered: callers pass
        /// the result to Add, or parent it, as Pan does with its handle.
        /// </summary>
        GameObject Prim(PrimitiveType t, string name, Vector3 pos, Vector3 scale, Vector3 euler,
            string mat, Color? tint = null)
        {
            GameObject go = GameObject.CreatePrimitive(t);
            go.name = "Decay_" + name;
            go.transform.position = pos;
            go.transform.localScale = scale;
            go.transform.rotation = Quaternion.Euler(euler);
            Renderer r = go.GetComponent<Renderer>();
            // Without a tint the library material is shared as is; with one, the cached tinted
            // copy is used.
            r.sharedMaterial = tint.HasValue ? Tinted(mat, tint.Value) : Library.Mat(mat);
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go;
        }

        /// <summary>
        /// Unknown prefabs are skipped silently, so no Item is created for them. The spawn has no
        /// parent until Add moves it under root.
        /// </summary>
        void Spawn(string prefab, Vector3 pos, Vector3 euler, int from, string on = null)
        {
            if (!Library.Has(prefab)) return;
            GameObject go = Library.Spawn(prefab, null);
            go.name = "Decay_" + prefab;
            go.transform.position = pos;
            go.transform.rotation = Quaternion.Euler(euler);
            Add(go, from, on);
        }

        // A stain as a quad a few millimetres proud of the surface, carrying a
        // generated stain texture.
        void Decal(string kind, Vector3 pos, Vector3 normal, Vector2 size, float spin, int from, int seed)
        {
            GameObject go = new GameObject("Decay_" + kind);
            // Pushed 4 mm out along the normal so the quad does not depth-fight with the surface
            // behind it.
            go.transform.position = pos + normal * 0.004f;
            // LookRotation(-normal) turns the quad's local +z into the surface. spin then turns
            // the decal in its own plane, in degrees.
            go.transform.rotation = Quaternion.LookRotation(-normal) * Quaternion.Euler(0f, 0f, spin);
            // Only x and y matter, because the quad has no thickness.
            go.transform.localScale = new Vector3(size.x, size.y, 1f);
            go.AddComponent<MeshFilter>().sharedMesh = Quad();
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = DecalMat(kind, seed);
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            Add(go, from);
        }

        /// <summary>
        /// Lazily built unit quad in the xy plane, centred on the origin, with uv 0..1 across it.
        /// </summary>
        static Mesh Quad()
        {
            if (quad) return quad;
            quad = new Mesh { name = "DecayQuad" };
            quad.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f),   new Vector3(-0.5f, 0.5f, 0f),
            };
            quad.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
            quad.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            quad.RecalculateNormals();
            quad.RecalculateBounds();
            return quad;
        }

        /// <summary>
        /// One material and one generated texture per kind+seed pair. If WL_Decal is missing, null
        /// is cached and no texture is generated.
        /// </summary>
        Material DecalMat(string kind, int seed)
        {
            string key = kind + seed;
            if (decalMats.TryGetValue(key, out Material m)) return m;
            if (decalBase == null) decalBase = Library.Mat("WL_Decal");
            m = decalBase ? new Material(decalBase) : null;
            if (m)
            {
                m.SetTexture("_BaseMap", MakeStainTexture(kind, seed));
                // Sets the decal shader's _Strength property to 1 on each new copy.
                m.SetFloat("_Strength", 1f);
            }
            decalMats[key] = m;
            return m;
        }

        /// <summary>
        /// Integer hash mapped to 0..1. unchecked lets the multiplications wrap instead of
        /// throwing. The low 16 bits divided by 65535 give both ends inclusive, and the same inputs
        /// always give the same value.
        /// </summary>
        static float Hash(int x, int y, int s)
        {
            unchecked
            {
                int h = x * 374761393 + y * 668265263 + s * 982451653;
                h = (h ^ (h >> 13)) * 1274126177;
                return (((h ^ (h >> 16)) & 0xffff) / 65535f);
            }
        }

        /// <summary>
        /// Value noise: hashes the four integer corners around (x, y) and blends them bilinearly.
        /// The weights use the smoothstep u*u*(3-2u), so x=2.5 gives u=0.5→0.5. The result stays
        /// within 0..1, and FloorToInt keeps negative coordinates in the correct cell.
        /// </summary>
        static float Noise(float x, float y, int s)
        {
            int xi = Mathf.FloorToInt(x), yi = Mathf.FloorToInt(y);
            float u = x - xi, v = y - yi;
            u = u * u * (3f - 2f * u);
            v = v * v * (3f - 2f * v);
            float a = Hash(xi, yi, s), b = Hash(xi + 1, yi, s), c = Hash(xi, yi + 1, s), d = Hash(xi + 1, yi + 1, s);
            return Mathf.Lerp(Mathf.Lerp(a, b, u), Mathf.Lerp(c, d, u), v);
        }

        /// <summary>
        /// Three octaves with weights 0.55+0.3+0.15=1, so the sum stays in 0..1. Each octave shifts
        /// the seed so the layers do not line up.
        /// </summary>
        static float Fbm(float x, float y, int s)
        {
            return Noise(x, y, s) * 0.55f + Noise(x * 2.1f, y * 2.1f, s + 7) * 0.3f
                 + Noise(x * 4.3f, y * 4.3f, s + 13) * 0.15f;
        }

        // The stain as a texture: white where untouched, darker where stained.
        // Built once per kind+seed.
        internal static Texture2D MakeStainTexture(string kind, int seed)
        {
            // 64×64 pixels. Point filtering keeps the pixels crisp, and Clamp stops the edges from
            // wrapping into each other.
            const int n = 64;
            Texture2D t = new Texture2D(n, n, TextureFormat.RGB24, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                name = "Decay_" + kind + seed,
            };
            Color[] px = new Color[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // uv over the quad, -1..1
                    float u = (x + 0.5f) / n * 2f - 1f;
                    // Maps pixel centres to -1..1, for example x=0 gives 0.5/64*2-1≈-0.984.
                    float v = (y + 0.5f) / n * 2f - 1f;
                    // wob is in 0..1, so the distortion below moves d by at most ±0.275.
                    float wob = Fbm(x / 9f, y / 9f, seed);
                    // A circle distorted a little by noise: it reads as a stain, not a disc.
                    float d = Mathf.Sqrt(u * u + v * v) + (wob - 0.5f) * 0.55f;
                    Color c = Color.white;
                    switch (kind)
                    {
                        case "stain":
                            // a ring: a pale pool with a darker band near its edge
                            float rim = Mathf.Clamp01((0.80f - d) * 4f);
                            // wear peaks at d=0.72 and vanishes beyond about 0.071 either side,
                            // giving the darker band at roughly 0.65..0.79.
                            float wear = Mathf.Clamp01(1f - Mathf.Abs(d - 0.72f) * 14f);
                            // The pale pool is laid first and the band over it, so the band wins
                            // where both apply.
                            c = Color.Lerp(Color.white, new Color(0.86f, 0.80f, 0.68f), rim * 0.7f);
                            c = Color.Lerp(c, new Color(0.62f, 0.52f, 0.38f), wear * 0.8f);
                            break;
                        case "mould":
                            // patchy blooms: the hash thins some pixels out
                            float pat = Mathf.Clamp01((0.85f - d) * 3f);
                            // The density threshold rises from 0.35 at the edge to 0.8 in the
                            // centre. Central pixels are therefore more often at full density; the
                            // others drop to 0.35.
                            float dense = Hash(x, y, seed + 3) < 0.35f + pat * 0.45f ? 1f : 0.35f;
                            // A finer noise scales each spot between 0.6 and 1.
                            float spot = pat * dense * (0.6f + 0.4f * Fbm(x / 4f, y / 4f, seed + 9));
                            c = Color.Lerp(Color.white, new Color(0.30f, 0.36f, 0.28f), Mathf.Clamp01(spot));
                            break;
                        case "damp":
                            // a band along the bottom of the quad, feathering out upward,
                            // with a darker tide line at its top
                            float heightV = (v + 1f) * 0.5f + (Fbm(x / 7f, 0f, seed) - 0.5f) * 0.35f;
                            // The wet part is full below heightV≈0.245 and gone above 0.7. The
                            // second factor fades it out over the outer fifth on the left and
                            // right (|u|>0.8).
                            float wetR = Mathf.Clamp01((0.7f - heightV) * 2.2f)
                                       * Mathf.Clamp01((1f - Mathf.Abs(u)) * 5f);
                            // The tide line is centred at heightV=0.7 with a half-width of
                            // 1/18≈0.056, using the same side fade.
                            float drift = Mathf.Clamp01(1f - Mathf.Abs(heightV - 0.7f) * 18f)
                                        * Mathf.Clamp01((1f - Mathf.Abs(u)) * 5f);
                            c = Color.Lerp(Color.white, new Color(0.72f, 0.70f, 0.60f), wetR * 0.8f);
                            c = Color.Lerp(c, new Color(0.55f, 0.50f, 0.40f), drift * 0.7f);
                            break;
                        default:
                            // generic smudge
                            float sm = Mathf.Clamp01((0.75f - d) * 2f) * (0.5f + 0.5f * Fbm(x / 5f, y / 5f, seed + 5));
                            c = Color.Lerp(Color.white, new Color(0.62f, 0.60f, 0.56f), sm);
                            break;
                    }
                    // Row-major order. SetPixels treats row 0 as the bottom of the texture.
                    px[y * n + x] = c;
                }
            t.SetPixels(px);
            // No mipmaps, and makeNoLongerReadable drops the CPU copy once the texture is
            // uploaded.
            t.Apply(false, true);
            return t;
        }

        // -- the room's own ageing, at authored positions --

        void Build()
        {
            if (built) return;
            // Set before anything is created, so the guard above holds from this point on.
            built = true;
            // Not parented to this component. OnDestroy releases assets but does not destroy this
            // root.
            root = new GameObject("ApartmentDecay").transform;
            // Shared tint for the blanket.
            Color couch = new Color(0.80f, 0.78f, 0.72f);

            // The arguments are kind, position, facing normal, size, spin, first night and texture
            // seed. This night-2 stain faces down at height 2.7.
            Decal("stain", new Vector3(-0.55f, 2.7f, 2.75f), Vector3.down, new Vector2(0.9f, 0.8f), 20f, 2, 1);
            Add(Prim(PrimitiveType.Cube, "Blanket", new Vector3(-3.3f, 0.525f, 1.3f), new Vector3(0.8f, 0.05f, 0.24f),
                new Vector3(0, 4f, 0), "WL_FabricRed", couch), 2);
            // The "CoffeeTable" tag hides these cans once "dis:CoffeeTable" is used.
            Spawn("Prop_Can", new Vector3(-3.05f, 0.43f, 1.98f), new Vector3(90, 30, 0), 2, "CoffeeTable");
            Spawn("Prop_Can", new Vector3(-2.62f, 0.43f, 2.16f), new Vector3(0, 70, 0), 2, "CoffeeTable");

            // candles; the low one stands on the coffee table
            foreach (var (cp, ch) in new[] { (new Vector3(1.12f, 0.82f, 3.72f), 0.060f),
                                             (new Vector3(1.20f, 0.82f, 3.80f), 0.100f),
                                             (new Vector3(-2.40f, 0.43f, 1.92f), 0.050f) })
            {
                // cp is the base point. The default cylinder is 2 units tall, so a y scale of
                // ch*0.5 gives height ch, and the centre sits ch/2 above the base.
                GameObject c = Prim(PrimitiveType.Cylinder, "Candle", cp + Vector3.up * ch * 0.5f,
                    new Vector3(0.035f, ch * 0.5f, 0.035f), Vector3.zero, "WL_Candle");
                // Only the candle at y 0.43 is under 0.6, so it alone takes the CoffeeTable tag.
                Add(c, 3, cp.y < 0.6f ? "CoffeeTable" : null);
            }

            Add(Prim(PrimitiveType.Cube, "Pillow", new Vector3(-3.66f, 0.62f, 1.10f), new Vector3(0.16f, 0.30f, 0.34f),
                new Vector3(0, 0, -20), "WL_White", new Color(0.78f, 0.75f, 0.66f)), 3);
            Add(Prim(PrimitiveType.Cube, "Towel", new Vector3(-1.45f, 0.5f, 3.83f),
                    new Vector3(0.48f, 0.4f, 0.03f), new Vector3(4f, 0, 0), "WL_White",
                    new Color(0.60f, 0.68f, 0.72f)),
                3);
            Add(Prim(PrimitiveType.Cube, "Towel2", new Vector3(-2.2f, 0.52f, 3.83f),
                    new Vector3(0.36f, 0.36f, 0.03f), new Vector3(-3f, 0, 2f), "WL_White",
                    new Color(0.82f, 0.74f, 0.60f)),
                4);
            // The arguments are centre (its y is ignored), size, yaw, first night and mesh seed.
            RubbishBag(new Vector3(1.95f, 0.22f, 3.72f), new Vector3(0.42f, 0.46f, 0.38f), 30f, 3, 0);
            // Five cans in rows of three, 0.09 apart across and 0.10 apart in depth, so i=4 lands
            // at x 2.54, z 3.72.
            for (int i = 0; i < 5; i++)
                Spawn("Prop_Can", new Vector3(2.45f + (i % 3) * 0.09f, 0f, 3.82f - (i / 3) * 0.10f),
                    new Vector3(0, i * 47f, 0), 3);

            // "grime" has no case of its own in MakeStainTexture, so it gets the generic smudge.
            Decal("grime", new Vector3(0.8f, 1.15f, -3.995f), Vector3.forward, new Vector2(0.35f, 0.45f), 0f, 3, 2);
            Decal("stain", new Vector3(-3.4f, 2.7f, 3.55f), Vector3.down, new Vector2(1.2f, 0.9f), -30f, 3, 3);
            // Four sheets on the floor. They step 0.23 in x, alternate between z 2.9 and 3.08, and
            // each has yaw i*37-20.
            for (int i = 0; i < 4; i++)
                Add(Prim(PrimitiveType.Cube, "Paper", new Vector3(-2.2f - i * 0.23f, 0.004f, 2.9f + (i % 2) * 0.18f),
                    new Vector3(0.21f, 0.002f, 0.28f), new Vector3(0, i * 37f - 20f, 0), "WL_Paper"), 4);
            RubbishBag(new Vector3(2.38f, 0.2f, 3.78f), new Vector3(0.38f, 0.40f, 0.36f), -20f, 4, 1);
            // The pan's yaw comes from its position, so no angle is passed.
            Pan(new Vector3(0.05f, 0f, 2.95f), 4);

            Decal("mould", new Vector3(-3.55f, 2.35f, 3.995f), Vector3.back, new Vector2(0.5f, 0.55f), 10f, 4, 4);
            Decal("mould", new Vector3(0.05f, 2.40f, 3.995f), Vector3.back, new Vector2(0.45f, 0.50f), -15f, 4, 5);
            // A wide, low damp band, which suits the texture's bottom-weighted shape.
            Decal("damp", new Vector3(-0.6f, 0.25f, 3.995f), Vector3.back, new Vector2(1.6f, 0.5f), 0f, 4, 6);

            // a mattress on the floor, only while the bed is out of use
            Add(Prim(PrimitiveType.Cube, "Mattress", new Vector3(-3.95f, 0.08f, -2.3f), new Vector3(0.95f, 0.16f, 1.9f),
                new Vector3(0, 4f, 0), "WL_Fabric", new Color(0.78f, 0.75f, 0.66f)), 5, "!Bed");
            RubbishBag(new Vector3(1.9f, 0.2f, 3.27f), new Vector3(0.40f, 0.38f, 0.42f), 60f, 5, 2);
            // Cans with even k lie on their side (90° about x); cans with odd k stand upright.
            for (int k = 0; k < 4; k++)
                Spawn("Prop_Can", new Vector3(-4.4f + k * 0.13f, 0f, 0.75f + (k % 2) * 0.08f),
                    new Vector3(k % 2 == 0 ? 90f : 0f, k * 61f, 0), 5);
            Decal("mould", new Vector3(4.95f, 2.3f, -3.6f), Vector3.left, new Vector2(0.8f, 0.7f), 0f, 5, 7);
            Decal("mould", new Vector3(4.5f, 2.7f, -3.7f), Vector3.down, new Vector2(0.9f, 0.7f), 0f, 5, 8);
            Decal("damp", new Vector3(-0.95f, 0.22f, -3.995f), Vector3.forward, new Vector2(0.9f, 0.45f), 0f, 5, 9);
            Decal("damp", new Vector3(1.43f, 0.22f, -2.6f), Vector3.left, new Vector2(1.4f, 0.45f), 0f, 5, 10);
            Pan(new Vector3(-3.6f, 0f, 3.3f), 5);
            // The arguments are the strip's top point, the normal of the wall it hangs from, the
            // first night and the seed.
            PeelStrip(new Vector3(-4.995f, 2.05f, 3.45f), Vector3.right, 5, 11);

            Decal("mould", new Vector3(-3.58f, 1.6f, 3.995f), Vector3.back, new Vector2(0.9f, 0.4f), 90f, 6, 12);
            Decal("mould", new Vector3(0.1f, 1.5f, 3.995f), Vector3.back, new Vector2(1f, 0.35f), 90f, 6, 13);
            Decal("mould", new Vector3(-4.99f, 2.45f, 3.7f), Vector3.right, new Vector2(0.7f, 0.5f), 0f, 6, 14);
            Decal("stain", new Vector3(-2f, 2.7f, 2.1f), Vector3.down, new Vector2(1.6f, 1.3f), 50f, 6, 15);
            Decal("damp", new Vector3(-3f, 0.25f, 3.995f), Vector3.back, new Vector2(1.6f, 0.55f), 0f, 6, 16);
            PeelStrip(new Vector3(-4.995f, 2.1f, 1.4f), Vector3.right, 6, 17);
            PeelStrip(new Vector3(-1.2f, 2.05f, 0.565f), Vector3.forward, 6, 18);
            // Diameter 0.6, placed 4 mm above the floor.
            Puddle(new Vector3(0.45f, 0.004f, -3.05f), 0.6f, 6);
            RubbishBag(new Vector3(2.32f, 0.2f, 3.25f), new Vector3(0.40f, 0.42f, 0.36f), 10f, 6, 3);

            Decal("mould", new Vector3(-4.99f, 0.3f, 2.2f), Vector3.right, new Vector2(1.2f, 0.45f), 0f, 7, 19);
            Decal("mould", new Vector3(1.43f, 0.3f, 1.9f), Vector3.left, new Vector2(1f, 0.45f), 0f, 7, 20);
            Decal("damp", new Vector3(-1.43f, 0.26f, -2.6f), Vector3.right, new Vector2(1.8f, 0.5f), 0f, 7, 21);
            PeelStrip(new Vector3(-1.435f, 1.9f, -0.2f), Vector3.right, 7, 22);
            // Night 7 is the last start night here, so from then on only the furniture tags still
            // hide anything.
            Pan(new Vector3(-1.1f, 0f, 1.6f), 7);
        }

        // A rubbish bag: rings around a noisy centre following a radius/height
        // profile, closed top and bottom, with a knotted tie of two double-sided
        // flaps on top. Seeded, so each bag has its own mesh.
        GameObject RubbishBag(Vector3 centre, Vector3 size, float yaw, int from, int seed)
        {
            // Every bag gets a new GameObject and mesh, even when sizes repeat.
            GameObject go = new GameObject("Decay_RubbishBag" + seed);
            // centre.y is ignored. The base is pinned 6 mm above the floor.
            go.transform.position = new Vector3(centre.x, 0.006f, centre.z);
            go.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            // Scales the unit profile: it reaches height 0.98 and the tie tops out at 1.01, so the
            // bag stands about size.y tall.
            go.transform.localScale = size;
            // 8 rings of 12 points give 96 profile points.
            const int rings = 8, segs = 12;
            // Each entry is (height, radius). The bag bulges to 0.49 at height 0.40, necks to
            // 0.055 at 0.88, then flares a little for the knot.
            Vector2[] rh =
            {
                new Vector2(0.00f, 0.28f), new Vector2(0.12f, 0.43f),
                new Vector2(0.40f, 0.49f), new Vector2(0.67f, 0.43f),
                new Vector2(0.80f, 0.27f), new Vector2(0.88f, 0.055f),
                new Vector2(0.94f, 0.085f), new Vector2(0.98f, 0.025f),
            };
            Vector3[] pts = new Vector3[rings * segs];
            Vector2[] uvs = new Vector2[pts.Length];
            for (int r = 0; r < rings; r++)
                for (int g = 0; g < segs; g++)
                {
                    // Each ring is twisted by 0.35 rad per unit of height, so the creases spiral
                    // slightly.
                    float t = (float)g / segs, a = t * Mathf.PI * 2f + rh[r].x * 0.35f;
                    // Odd segments are pulled in to 0.78 for creases. The hash depends on g only,
                    // not the ring, so each crease runs the full height of the bag.
                    float jitter = (g % 2 == 0 ? 1f : 0.78f) * Mathf.Lerp(0.93f, 1.06f, Hash(g, 0, seed + 81));
                    // outward grows with height squared and shifts the upper rings +x and -z, so
                    // the top leans.
                    float outward = rh[r].x * rh[r].x;
                    pts[r * segs + g] = new Vector3(Mathf.Cos(a) * rh[r].y * jitter + outward * 0.08f, rh[r].x,
                                                   Mathf.Sin(a) * rh[r].y * jitter - outward * 0.05f);
                    // u goes around the bag and v follows height.
                    uvs[r * segs + g] = new Vector2(t, rh[r].x);
                }
            List<Vector3> vertices = new List<Vector3>();
            List<Vector2> texcoords = new List<Vector2>();
            List<int> triangles = new List<int>();
            // Each face gets three new vertices instead of sharing them, so RecalculateNormals
            // produces flat facets with hard creases.
            void Face(int a, int b, int c)
            {
                int first = vertices.Count;
                vertices.Add(pts[a]); vertices.Add(pts[b]); vertices.Add(pts[c]);
                texcoords.Add(uvs[a]); texcoords.Add(uvs[b]); texcoords.Add(uvs[c]);
                triangles.Add(first); triangles.Add(first + 1); triangles.Add(first + 2);
            }
            for (int r = 0; r < rings - 1; r++)
                for (int g = 0; g < segs; g++)
                {
                    // b wraps with % segs, so the last segment joins back to the first.
                    int a = r * segs + g, b = r * segs + (g + 1) % segs;
                    // Two triangles per quad between ring r and ring r+1.
                    Face(a, a + segs, b); Face(b, a + segs, b + segs);
                }
            // Close the bottom and top rings with fans.
            for (int g = 1; g < segs - 1; g++)
            {
                // Bottom cap: a fan from the bottom ring's first point.
                Face(0, g, g + 1);
                // n is the first index of the top ring, 7*12=84. Its fan below uses the opposite
                // winding to the bottom fan.
                int n = (rings - 1) * segs;
                Face(n, n + g + 1, n + g);
            }
            // Two flaps, mirrored by side=-1 and side=+1.
            for (int side = -1; side <= 1; side += 2)
            {
                int first = vertices.Count;
                vertices.Add(new Vector3(0.04f, 0.91f, -0.04f));
                vertices.Add(new Vector3(side * 0.22f + 0.04f, 1.01f, side * 0.055f));
                vertices.Add(new Vector3(side * 0.13f + 0.04f, 0.89f, 0.04f));
                texcoords.Add(new Vector2(0f, 0f)); texcoords.Add(new Vector2(0.2f, 1f)); texcoords.Add(new Vector2(0.4f, 0f));
                // Emit both windings of the flap so it is visible from either side.
                triangles.Add(first); triangles.Add(first + 1); triangles.Add(first + 2);
                // The copy in reversed order gives the flap a second face pointing the other way.
                vertices.Add(vertices[first + 2]); vertices.Add(vertices[first + 1]); vertices.Add(vertices[first]);
                texcoords.Add(texcoords[first + 2]); texcoords.Add(texcoords[first + 1]); texcoords.Add(texcoords[first]);
                triangles.Add(first + 3); triangles.Add(first + 4); triangles.Add(first + 5);
            }
            // Seeded per bag and stored in bagMeshes so OnDestroy can free it.
            Mesh m = new Mesh { name = "CreasedRubbishBag" + seed };
            m.SetVertices(vertices);
            m.SetUVs(0, texcoords);
            m.SetTriangles(triangles, 0);
            m.RecalculateNormals(); m.RecalculateBounds();
            bagMeshes.Add(m);
            go.AddComponent<MeshFilter>().sharedMesh = m;
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            // Tinted caches by name and colour, so every bag shares this one material copy.
            Material bag = Tinted("WL_Plastic", new Color(0.38f, 0.46f, 0.62f));
            // These shader floats are written to that shared copy on each call, so every user of
            // this tint sees them.
            bag.SetFloat("_Wet", 0.20f);
            bag.SetFloat("_Gloss", 0.18f);
            renderer.sharedMaterial = bag;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            Add(go, from);
            return go;
        }

        // A frying pan left on the floor: a turned metal body, a short handle off
        // the rim, and a little water inside it. The yaw comes from the position.
        void Pan(Vector3 at, int from)
        {
            // Yaw is derived from position: (0.05, 0, 2.95) gives 1.85+156.35=158.2°. C# % keeps
            // the sign, so negative angles can occur; Euler accepts them.
            float yaw = (at.x * 37f + at.z * 53f) % 360f;
            GameObject go = new GameObject("Decay_Pan");
            go.transform.position = at;
            go.transform.rotation = Quaternion.Euler(0, yaw, 0);
            go.AddComponent<MeshFilter>().sharedMesh = PanMesh();
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = Library.Mat("WL_Metal");
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            // a short tilted handle off the rim
            GameObject h = Prim(PrimitiveType.Cube, "PanHandle", Vector3.zero,
                                new Vector3(0.16f, 0.012f, 0.024f), Vector3.zero, "WL_Black");
            // Parented with worldPositionStays false, so the local values below replace Prim's
            // world pose. The scale is set again for that reason.
            h.transform.SetParent(go.transform, false);
            // x 0.185 puts the handle beyond the rim radius of 0.113; y 0.100 is near the rim top
            // at 0.111.
            h.transform.localPosition = new Vector3(0.185f, 0.100f, 0f);
            h.transform.localRotation = Quaternion.Euler(0, 0, 9f);
            h.transform.localScale = new Vector3(0.160f, 0.012f, 0.024f);
            // and a small puddle inside the rim
            GameObject pool = new GameObject("Decay_PanWater");
            pool.transform.SetParent(go.transform, false);
            pool.transform.localPosition = new Vector3(0f, 0.062f, 0f);
            // Radius 0.10 sits just inside the inner wall at 0.101. Height 0.062 lies between the
            // pan floor (0.006) and the rim. Zero wobble gives a round disc, and the cache lets
            // all pans share it.
            pool.AddComponent<MeshFilter>().sharedMesh = DiscMesh(0.10f, 28, 0f, 0);
            MeshRenderer wr = pool.AddComponent<MeshRenderer>();
            wr.sharedMaterial = StateVisuals.DripWater();
            wr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Registered only after the children are attached, so Add's collider removal also
            // reaches the handle's primitive collider.
            Add(go, from);
        }

        // Water gathered on the floor: a flat, slightly ragged disc.
        void Puddle(Vector3 at, float size, int from)
        {
            GameObject go = new GameObject("Decay_Puddle");
            go.transform.position = at;
            // Every puddle uses the same fixed 25° yaw.
            go.transform.rotation = Quaternion.Euler(0, 25f, 0);
            // The radius is half the size, the edge varies by up to ±35%, and the fixed seed 7
            // means puddles of the same size share one mesh.
            go.AddComponent<MeshFilter>().sharedMesh = DiscMesh(size * 0.5f, 22, 0.35f, 7);
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = Library.Mat("WL_WaterIndoor");
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            Add(go, from);
        }

        // The pan as a surface of revolution: each pair of profile points
        // (radius, height) is swept around into a band of 28 segments.
        static Mesh PanMesh()
        {
            // Built once and shared by every pan.
            if (panMesh) return panMesh;
            // The profile runs out along the underside, up the outer wall to the lip, back down
            // the inner wall, and across the inside floor at 0.006, so the pan is a thin closed
            // shell.
            Vector2[] profile =
            {
                new Vector2(0f, 0f), new Vector2(0.098f, 0f), new Vector2(0.106f, 0.008f),
                new Vector2(0.108f, 0.098f), new Vector2(0.113f, 0.106f),
                new Vector2(0.110f, 0.111f), new Vector2(0.103f, 0.106f),
                new Vector2(0.101f, 0.012f), new Vector2(0.094f, 0.006f),
                new Vector2(0f, 0.006f),
            };
            const int segs = 28;
            List<Vector3> v = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> tri = new List<int>();
            // Running length along the profile, used for v so the texture flows continuously from
            // band to band.
            float arc = 0f;
            for (int p = 0; p + 1 < profile.Length; p++)
            {
                Vector2 a = profile[p], b = profile[p + 1];
                float len = Vector2.Distance(a, b);
                int first = v.Count;
                // segs+1 columns: the last one repeats the first position so u can reach 1 without
                // wrapping.
                for (int s = 0; s <= segs; s++)
                {
                    float t = s / (float)segs * Mathf.PI * 2f;
                    float cos = Mathf.Cos(t), sin = Mathf.Sin(t);
                    v.Add(new Vector3(cos * a.x, a.y, sin * a.x));
                    // v is the arc length times 4. The matching vertex at the other end of the
                    // segment gets (arc+len)*4.
                    uv.Add(new Vector2(s / (float)segs, arc * 4f));
                    v.Add(new Vector3(cos * b.x, b.y, sin * b.x));
                    uv.Add(new Vector2(s / (float)segs, (arc + len) * 4f));
                }
                for (int s = 0; s < segs; s++)
                {
                    // Vertices alternate a, b per column, so i0+2 and i0+3 belong to the next
                    // column.
                    int i0 = first + s * 2;
                    tri.Add(i0); tri.Add(i0 + 1); tri.Add(i0 + 3);
                    tri.Add(i0); tri.Add(i0 + 3); tri.Add(i0 + 2);
                }
                arc += len;
            }
            panMesh = new Mesh { name = "DecayPan" };
            panMesh.SetVertices(v); panMesh.SetUVs(0, uv); panMesh.SetTriangles(tri, 0);
            panMesh.RecalculateNormals(); panMesh.RecalculateBounds();
            return panMesh;
        }

        static Mesh DiscMesh(float radius, int segs, float wobble, int seed)
        {
            // The key is built from the parameters' string forms, so identical arguments always
            // return the same cached mesh.
            string key = radius + "/" + segs + "/" + wobble + "/" + seed;
            // Also checks that the cached mesh has not been destroyed.
            if (discs.TryGetValue(key, out Mesh cached) && cached) return cached;
            List<Vector3> v = new List<Vector3> { Vector3.zero };
            List<Vector2> uv = new List<Vector2> { new Vector2(0.5f, 0.5f) };
            List<int> tri = new List<int>();
            for (int i = 0; i < segs; i++)
            {
                float a = ((float)i / segs) * Mathf.PI * 2f;
                // y is the integer seed, so the noise varies only with i*0.9. The radius spans
                // radius*(1±wobble); wobble 0 gives an exact circle.
                float r = radius * (1f + wobble * (Noise(i * 0.9f, seed, seed) - 0.5f) * 2f);
                v.Add(new Vector3(Mathf.Cos(a) * r, 0, Mathf.Sin(a) * r));
                uv.Add(new Vector2(0.5f + Mathf.Cos(a) * 0.5f, 0.5f + Mathf.Sin(a) * 0.5f));
            }
            // A fan from the centre vertex 0. The modulo joins the last rim vertex to the first.
            for (int i = 0; i < segs; i++) { tri.Add(0); tri.Add(1 + (i + 1) % segs); tri.Add(1 + i); }
            Mesh m = new Mesh { name = "DecayDisc" };
            m.SetVertices(v); m.SetUVs(0, uv); m.SetTriangles(tri, 0);
            m.RecalculateNormals(); m.RecalculateBounds();
            discs[key] = m;
            return m;
        }

        // A strip of wallpaper peeled off the wall and curling outward: a grid
        // across the strip, the lower rows bending away from the wall. The face
        // takes the wall's own wallpaper uv, the back a plain backing, and the
        // plaster the strip came off shows behind it.
        void PeelStrip(Vector3 top, Vector3 normal, int from, int seed)
        {
            // All three materials are created the first time and shared by every strip.
            if (!peelFace)
            {
                peelFace = new Material(Library.Mat("WL_Wallpaper")) { name = "Decay_WallpaperFace" };
                peelBack = new Material(Library.Mat("WL_Paper")) { name = "Decay_WallpaperBacking" };
                peelBack.SetColor("_BaseColor", new Color(0.76f, 0.70f, 0.55f));
                peelPlaster = new Material(Library.Mat("WL_Concrete")) { name = "Decay_ExposedPlaster" };
                peelPlaster.SetColor("_BaseColor", new Color(0.91f, 0.84f, 0.68f));
                // _Cull 2 matches CullMode.Back, so each submesh renders from one side; the two
                // faces of the strip are separate submeshes. The depth offsets are zeroed.
                foreach (Material material in new[] { peelFace, peelBack, peelPlaster })
                { material.SetFloat("_Cull", 2f); material.SetFloat("_OffsetFactor", 0f);
                  material.SetFloat("_OffsetUnits", 0f); }
            }
            // A horizontal direction along the wall. For normal = right it is cross(up, right) =
            // (0,0,-1).
            Vector3 across = Vector3.Cross(Vector3.up, normal).normalized;
            // Can move top onto the wall surface and returns the wall uv origin and its gradients
            // across and down.
            WallpaperUv(ref top, normal, across, out Vector2 aOrigin, out Vector2 aAlong, out Vector2 aDown);
            GameObject go = new GameObject("Decay_Wallpaper");
            // All strip vertices below are offsets from this point.
            go.transform.position = top;
            // Each row is (distance down, distance out from the wall). The lower rows curl out to
            // 0.2, and the last row tucks back up (0.57 after 0.59).
            Vector2[] step =
            {
                new Vector2(0.00f, 0.004f), new Vector2(0.13f, 0.005f), new Vector2(0.28f, 0.012f),
                new Vector2(0.43f, 0.030f), new Vector2(0.54f, 0.075f), new Vector2(0.59f, 0.130f),
                new Vector2(0.57f, 0.200f),
            };
            const int across_cuts = 5;
            // 7 rows × 5 columns = 35 grid points for each face.
            int per_edge = step.Length * across_cuts;
            // Positions are stored twice, front copy then back copy, so each face gets its own uv
            // and normals.
            Vector3[] pv = new Vector3[per_edge * 2];
            Vector2[] puv = new Vector2[per_edge * 2];
            Vector3[] plasterV = new Vector3[per_edge];
            Vector2[] plasterUv = new Vector2[per_edge];
            List<int> face_front = new List<int>(), face_back = new List<int>();
            for (int i = 0; i < step.Length; i++)
                for (int j = 0; j < across_cuts; j++)
                {
                    int n = i * across_cuts + j;
                    // cut runs 0..1 across the strip and x runs 0..1 down the rows.
                    float cut = j / (float)(across_cuts - 1);
                    float x = (float)i / (step.Length - 1);
                    // Only the last row is dipped, by up to ±0.015, which makes the bottom edge
                    // ragged.
                    float dip = i == step.Length - 1
                        ? (Hash(j, seed, seed + 13) - 0.5f) * 0.03f : 0f;
                    // fold is the strip's depth on the wall: 0.7 of the row fraction plus the dip.
                    // It drives the face uv and the plaster's extent.
                    float fold = x * 0.70f + dip;
                    // Half-widths between 0.135 and 0.16 on each side, hashed per row, so the side
                    // edges are uneven.
                    float span = -(0.135f + Hash(i, 0, seed) * 0.025f);
                    float spanEnd = 0.135f + Hash(i, 1, seed) * 0.025f;
                    float offset = Mathf.Lerp(span, spanEnd, cut);
                    // Lower rows get up to ±10% random variation in how far they stand out.
                    float height = step[i].y * (1f + x * (Hash(j, i, seed + 2) - 0.5f) * 0.2f);
                    pv[n] = across * offset + Vector3.down * (step[i].x + dip) + normal * height;
                    // Follows the wall's uv mapping, so the face continues the wallpaper pattern
                    // where the strip came from.
                    puv[n] = aOrigin + aAlong * offset + aDown * fold;
                    pv[n + per_edge] = pv[n];
                    // The backing uses a plain 0..1 grid.
                    puv[n + per_edge] = new Vector2(cut, fold);
                    // The plaster is 6 mm wider on each side, flat on the wall 1 mm out, and
                    // reaches down to fold.
                    plasterV[n] = across * (offset + Mathf.Lerp(-0.006f, 0.006f, cut))
                        + Vector3.down * fold + normal * 0.001f;
                    plasterUv[n] = new Vector2(cut, fold);
                }
            // the wallpaper's two faces are submeshes of one strip; the plaster
            // beneath it is a separate mesh.
            for (int i = 0; i < step.Length - 1; i++)
                for (int j = 0; j < across_cuts - 1; j++)
                {
                    // m is the same column in the next row.
                    int n = i * across_cuts + j, m = n + across_cuts;
                    face_front.AddRange(new[] { n, m, n + 1, n + 1, m, m + 1 });
                    // The same quads with reversed winding for the backing.
                    face_back.AddRange(new[] { n + per_edge, n + 1 + per_edge, m + per_edge,
                                               n + 1 + per_edge, m + 1 + per_edge, m + per_edge });
                }
            Mesh mesh = new Mesh { name = "DecayWallpaperSheet" };
            mesh.vertices = pv;
            mesh.uv = puv;
            mesh.subMeshCount = 2;
            mesh.SetTriangles(face_front, 0);      // wallpaper face
            mesh.SetTriangles(face_back, 1);       // backing behind it
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            Mesh plaster = new Mesh { name = "DecayRaggedPlaster" };
            plaster.vertices = plasterV; plaster.uv = plasterUv;
            // The plaster grid uses the same 0..34 indexing, so it reuses the front triangle list.
            plaster.triangles = face_front.ToArray();
            plaster.RecalculateNormals(); plaster.RecalculateBounds();
            peelMeshes.Add(mesh); peelMeshes.Add(plaster);
            PeelPart(go.transform, "Decay_Plaster", plaster, new[] { peelPlaster });
            PeelPart(go.transform, "Decay_Peel", mesh, new[] { peelFace, peelBack });
            Add(go, from);
        }

        /// <summary>
        /// Adds a child with the given mesh and one material per submesh, with shadows off.
        /// </summary>
        static void PeelPart(Transform parent, string name, Mesh mesh, Material[] materials)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = materials;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        // The wallpaper uv at the strip's top, taken from the wall mesh when it is
        // readable so the peeled face continues the pattern; the top is moved onto
        // the wall triangle it lies on.
        static void WallpaperUv(ref Vector3 top, Vector3 normal, Vector3 across,
            out Vector2 origin, out Vector2 along, out Vector2 down)
        {
            // Fallback mapping: a planar projection at 0.8 uv per metre, used when no wall
            // triangle matches.
            origin = new Vector2(Vector3.Dot(top, across), top.y) * 0.8f;
            along = new Vector2(0.8f, 0f);
            down = new Vector2(0f, -0.8f);
            Transform walls = World.T("Walls");
            MeshFilter surface = walls ? walls.GetComponent<MeshFilter>() : null;
            // Without a readable wall mesh the fallback above is kept and top is left unmoved.
            if (!surface || !surface.sharedMesh || !surface.sharedMesh.isReadable) return;
            Mesh m = surface.sharedMesh;
            Vector3[] vertex = m.vertices;
            Vector2[] wallUv = m.uv;
            int[] windings = m.triangles;
            // The triangle is chosen at a point 0.3 m below the top.
            Vector3 desired = top + Vector3.down * 0.3f;
            for (int n = 0; n < windings.Length; n += 3)
            {
                int a = windings[n], b = windings[n + 1], c = windings[n + 2];
                Vector3 A = walls.TransformPoint(vertex[a]), B = walls.TransformPoint(vertex[b]), C = walls.TransformPoint(vertex[c]);
                Vector3 triNormal = Vector3.Cross(B - A, C - A).normalized;
                // A triangle is accepted only if its normal is within about 8° of the strip's (cos
                // 0.99) and its plane is within 2.5 cm of the chosen point.
                if (Vector3.Dot(triNormal, normal) < 0.99f ||
                    Mathf.Abs(Vector3.Dot(desired - A, triNormal)) > 0.025f)
                    continue;
                Vector3 weights = Barycentric(desired, A, B, C);
                // The point must fall inside the triangle, with 0.001 of tolerance.
                if (Mathf.Min(weights.x, Mathf.Min(weights.y, weights.z)) < -0.001f) continue;
                // Slides top along the normal onto the triangle's plane.
                top -= normal * Vector3.Dot(top - A, triNormal);
                Vector3 local = Barycentric(top, A, B, C);
                // Barycentric coordinates are affine, so the differences for a 1 m step across and
                // a 1 m step down give the uv gradients even outside the triangle.
                Vector3 acrossWeight = Barycentric(top + across, A, B, C) - local;
                Vector3 downWeight = Barycentric(top + Vector3.down, A, B, C) - local;
                origin = wallUv[a] * local.x + wallUv[b] * local.y + wallUv[c] * local.z;
                along = wallUv[a] * acrossWeight.x + wallUv[b] * acrossWeight.y + wallUv[c] * acrossWeight.z;
                down = wallUv[a] * downWeight.x + wallUv[b] * downWeight.y + wallUv[c] * downWeight.z;
                // The first matching triangle wins.
                break;
            }
        }

        /// <summary>
        /// Returns the weights (a, b, c) of p's projection onto the triangle's plane.
        /// </summary>
        static Vector3 Barycentric(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 v0 = b - a, v1 = c - a, v2 = p - a;
            float dot00 = Vector3.Dot(v0, v0), dot01 = Vector3.Dot(v0, v1), dot11 = Vector3.Dot(v1, v1);
            float dot20 = Vector3.Dot(v2, v0), dot21 = Vector3.Dot(v2, v1);
            float denominator = dot00 * dot11 - dot01 * dot01;
            // A degenerate triangle returns all -1, which the inside test in WallpaperUv rejects.
            if (Mathf.Abs(denominator) < 1e-7f) return new Vector3(-1f, -1f, -1f);
            float w1 = (dot11 * dot20 - dot01 * dot21) / denominator;
            float w2 = (dot00 * dot21 - dot01 * dot20) / denominator;
            return new Vector3(1f - w1 - w2, w1, w2);
        }

        void OnDestroy()
        {
            // Frees only what this instance created; the static quad, pan and disc meshes stay
            // alive.
            foreach (Mesh mesh in peelMeshes) Release(mesh);
            foreach (Mesh mesh in bagMeshes) Release(mesh);
            Release(peelFace); Release(peelBack); Release(peelPlaster);
            // Each decal material's texture is freed along with it. The null check covers cached
            // null materials.
            foreach (Material m in decalMats.Values) { if (m) Release(m.GetTexture("_BaseMap")); Release(m); }
            foreach (Material m in tinted.Values) Release(m);
        }

        static void Release(Object value)
        {
            if (!value) return;
            // Destroy only works in play mode, so edit mode falls back to DestroyImmediate.
            if (Application.isPlaying) Destroy(value); else DestroyImmediate(value);
        }

        public void Apply(GameState s)
        {
            // A null state changes nothing and does not trigger Build.
            if (s == null) return;
            Build();
            int night = s.night;
            foreach (Item i in items)
            {
                // Skips pieces whose objects have been destroyed.
                if (i.go == null) continue;
                // shown from its night on; a furniture tag shows it only while that
                // furniture is not used ("!" inverts: only while it is used).
                bool on = night >= i.from;
                if (!string.IsNullOrEmpty(i.onFurniture))
                {
                    bool absent = i.onFurniture[0] == '!';
                    string furniture = absent ? i.onFurniture.Substring(1) : i.onFurniture;
                    bool dismantled = s.IsUsed("dis:" + furniture);
                    // With "dis:CoffeeTable" used, the "CoffeeTable" cans turn off. With "dis:Bed"
                    // not used, the "!Bed" mattress stays off even on night 5 or later.
                    on &= absent ? dismantled : !dismantled;
                }
                // Calls SetActive only when the state actually changes.
                if (i.go.activeSelf != on) i.go.SetActive(on);
            }
        }
    }
}
