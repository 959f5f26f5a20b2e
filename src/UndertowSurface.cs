/*
 * Animates three tapering tube meshes that rise and sink through the water, each with a flat
 * two-strip ribbon mesh drawn just above the surface beside it, over a 21-second window. The
 * constructor builds the materials and the fixed mesh topology once; Sample takes elapsed seconds,
 * slides the root along a path near Focus, and rewrites each blade's vertex buffers in place from
 * a delayed sine-squared envelope. Any time outside the window hides the whole root. Dispose
 * destroys the meshes, materials and root, using DestroyImmediate outside play mode.
 */
using UnityEngine;

namespace Waterline
{
    // Three dorsal blades that rise through the water surface over 21 seconds,
    // each dragging a strip of displaced water beside it.
    public sealed class UndertowSurface : System.IDisposable
    {
        /// <summary>
        /// Sample hides everything at or past this time; the latest blade (delay 4.8) ends its rise
        /// at 19.6 and its wake at 20.8, both inside it.
        /// </summary>
        public const float Duration = 21f;
        const float PassLength = 14.8f;
        /// <summary>
        /// 14 rings of 8 vertices: 112 vertices per blade.
        /// </summary>
        const int Rings = 14, Sides = 8;

        sealed class Blade
        {
            public Transform fin, wake;
            public Mesh mesh, wakeMesh;
            public float x, z, height, width, depth, curl, delay;
            /// <summary>
            /// These buffers are reused on every pose, so their lengths must match the indices
            /// built in MakeBlade.
            /// </summary>
            public Vector3[] vertices = new Vector3[Rings * Sides];
            /// <summary>
            /// Two sides, 23 steps each, two edge vertices per step: 92 vertices.
            /// </summary>
            public Vector3[] wakeVertices = new Vector3[(WakeSteps + 1) * 4];
        }

        const int WakeSteps = 22;

        readonly GameObject root;
        readonly Material skin, foam;
        readonly Blade[] blades;

        public UndertowSurface(Transform parent)
        {
            root = new GameObject("Undertow_Surface");
            root.transform.SetParent(parent, false);
            // Copies of the library materials, so the float and colour changes stay local to this
            // effect.
            skin = new Material(Library.Mat("WL_Undertow")) { name = "Undertow_SurfaceSkin" };
            skin.SetFloat("_Wet", 0.55f); skin.SetFloat("_Gloss", 0.15f);
            foam = new Material(Library.Mat("WL_Spout")) { name = "Undertow_SurfaceWake" };
            foam.SetColor("_BaseColor", new Color(0.32f, 0.38f, 0.37f)); foam.SetFloat("_Wet", 0.1f);
            foam.SetVector("_Scroll", Vector4.zero);
            blades = new[]
            {
                MakeBlade(0, -31f, 8f, 30f, 12f, 2.8f, -16f, 0f),
                MakeBlade(1, 0f, 0f, 23f, 15f, 2.2f, 9f, 2.4f),
                MakeBlade(2, 29f, 6f, 40f, 4f, 1.7f, -11f, 4.8f)
            };
            Hide();
        }

        // Centre of the pass, nearer or farther out across the water.
        public static Vector3 Focus(float water, bool close)
        {
            // Sits 5 above the water; close puts it at z 135, otherwise 205.
            return new Vector3(-17f, water + 5f, close ? 135f : 205f);
        }

        Blade MakeBlade(int index, float x, float z, float height, float width, float depth, float curl, float delay)
        {
            var b = new Blade { x = x, z = z, height = height, width = width, depth = depth, curl = curl, delay = delay,
                                mesh = new Mesh { name = "Undertow_DorsalBlade" + index.ToString() } };
            b.mesh.MarkDynamic();
            var uv = new Vector2[b.vertices.Length];
            // Each ring below the top joins the next with two triangles per side: 13 * 8 * 6 = 624
            // indices. The modulo wraps the last side to the first to close the tube.
            var tri = new int[(Rings - 1) * Sides * 6]; int n = 0;
            for (int r = 0; r < Rings; r++)
                for (int s = 0; s < Sides; s++)
                {
                    int i = r * Sides + s; uv[i] = new Vector2(s / (float)Sides, r / (Rings - 1f) * 1.5f);
                    if (r == Rings - 1) continue;
                    int j = r * Sides + (s + 1) % Sides;
                    tri[n++] = i; tri[n++] = i + Sides; tri[n++] = j; tri[n++] = j; tri[n++] = i + Sides; tri[n++] = j + Sides;
                }
            b.mesh.vertices = b.vertices; b.mesh.uv = uv; b.mesh.triangles = tri;
            b.fin = MakeRenderer("DorsalBlade" + index.ToString(), b.mesh, skin);
            b.wakeMesh = new Mesh { name = "Undertow_DisplacedWater" + index.ToString() }; b.wakeMesh.MarkDynamic();
            // Vertices i and i+1 are the two edges of one step; i+2 and i+3 are the next step. 22
            // quads per side, two sides: 264 indices.
            var wuv = new Vector2[b.wakeVertices.Length]; var wakeTri = new int[WakeSteps * 2 * 6]; n = 0;
            for (int side = 0; side < 2; side++)
                for (int step = 0; step <= WakeSteps; step++)
                {
                    int i = side * (WakeSteps + 1) * 2 + step * 2;
                    wuv[i] = new Vector2(step / 5f, 0f); wuv[i + 1] = new Vector2(step / 5f, 1f);
                    if (step == WakeSteps) continue;
                    wakeTri[n++]=i; wakeTri[n++]=i+1; wakeTri[n++]=i+2; wakeTri[n++]=i+1; wakeTri[n++]=i+3; wakeTri[n++]=i+2;
                }
            b.wakeMesh.vertices = b.wakeVertices; b.wakeMesh.uv = wuv; b.wakeMesh.triangles = wakeTri;
            b.wake = MakeRenderer("DisplacedWater" + index.ToString(), b.wakeMesh, foam);
            return b;
        }

        Transform MakeRenderer(string name, Mesh mesh, Material material)
        {
            var go = new GameObject(name); go.transform.SetParent(root.transform, false);
            var filter = go.AddComponent<MeshFilter>(); filter.sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>(); renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false; return go.transform;
        }

        public void Sample(float seconds, float water, bool close)
        {
            // Negative or expired times hide the root and skip all posing.
            if (seconds < 0 || seconds >= Duration) { Hide(); return; }
            root.SetActive(true);
            float progress = seconds / Duration; var focus = Focus(water, close);
            // Over the window the root drifts from focus.x - 16 to focus.x + 16 and pulls back 10
            // along z; at progress 0.5 it sits at focus.x and focus.z - 5.
            root.transform.localPosition = new Vector3(focus.x - 16f + progress * 32f, water, focus.z - progress * 10f);
            root.transform.localScale = Vector3.one;
            for (int b = 0; b < blades.Length; b++)
            {
                var blade = blades[b];
                var t = seconds - blade.delay;
                // Zero at the start and end of the pass, peaking at 1 halfway; blade 1 at seconds
                // 9.8 has t 7.4 and envelope 1.
                float envelope = Mathf.Sin(Mathf.Clamp01(t / PassLength) * Mathf.PI); envelope *= envelope;
                bool visible = t > 0 && t < PassLength;
                blade.fin.gameObject.SetActive(visible);
                // For height 30 the base goes from -33 to -10, so the tip, about one height above
                // the base, peaks near 20 above the water.
                blade.fin.localPosition = new Vector3(blade.x, -blade.height - 3f + (blade.height - 7f) * envelope, blade.z);
                // Yaws -7, 1 and 9 degrees.
                blade.fin.localRotation = Quaternion.Euler(0, -7f + b * 8f, 0);
                if (visible) PoseBlade(blade, t, b);
                // The wake runs for 16 seconds rather than PassLength and gets the squared value
                // as its width factor.
                var wake = Mathf.Sin(Mathf.Clamp01(t / 16f) * Mathf.PI);
                blade.wake.gameObject.SetActive(t > 0 && t < 16f);
                blade.wake.localPosition = new Vector3(blade.x - 5f, 0.07f, blade.z);
                if (blade.wake.gameObject.activeSelf) PoseWake(blade, wake * wake, t);
            }
        }

        static void PoseBlade(Blade b, float age, int index)
        {
            for (int r = 0; r < Rings; r++)
            {
                // r / 13 runs from 0 at the base ring to 1 at the tip.
                float rise = r / 13f;
                float vortexLift = Mathf.Sin(age * 0.34f - rise * 1.8f + index) * 2.2f * rise * rise;
                float crest = b.curl * rise * rise + vortexLift;
                float lift = b.height * (rise + 0.12f * Mathf.Sin(rise * Mathf.PI));
                // Blade 2 follows cubic Bernstein curves instead: crest control values 0, -18,
                // -22, -2, and lift 0, 0.3, 1.2, 0.78 times height, so its tip stops at 0.78 of
                // its height (31.2 for 40).
                if (index == 2)
                {
                    float fall = 1f - rise; float bow = -18f;
                    crest = 3f*fall*fall*rise*bow+3f*fall*rise*rise*-22f+rise*rise*rise*-2f + vortexLift;
                    lift = b.height * (3f*fall*fall*rise*0.3f+3f*fall*rise*rise*1.2f+rise*rise*rise*0.78f);
                }
                float rotation = Mathf.Sin(rise * 2.5f + index * 0.5f) * rise * rise * 3f;
                // Width and depth taper toward the tip but keep 0.06 and 0.04, so the top ring
                // never collapses to a point.
                float width = b.width * Mathf.Pow(1f - rise, 1.15f) + 0.06f;
                float depth = b.depth * Mathf.Pow(1f - rise, 0.8f) + 0.04f;
                // Each ring is an ellipse in the XZ plane, shifted by crest in x and by rotation
                // in z.
                for(int s=0;s<Sides;s++){float angle=s*Mathf.PI*2f/Sides;b.vertices[r*Sides+s]=new Vector3(crest+Mathf.Cos(angle)*width,lift,rotation+Mathf.Sin(angle)*depth);}
            }
            b.mesh.vertices = b.vertices; b.mesh.RecalculateNormals(); b.mesh.RecalculateBounds();
        }
        static void PoseWake(Blade b, float amount, float age)
        {
            // Each strip spans x from -24 to 17 on one side of the blade, pushed out by up to
            // depth * 1.8 mid-way and rippled; its half-width (0.08 + 0.36 * rise) * amount
            // shrinks to zero as the wake fades.
            for(int side=0;side<2;side++)for(int step=0;step<=WakeSteps;step++){float u=step/(float)WakeSteps,rise=Mathf.Sin(u*Mathf.PI),x=Mathf.Lerp(-24f,17f,u),side_z=(side==0?-1f:1f)*(2f+rise*b.depth*1.8f);side_z+=Mathf.Sin(u*15f+age*0.35f)*0.35f;float half=(0.08f+rise*0.36f)*amount; int i=side*(WakeSteps+1)*2+step*2; b.wakeVertices[i]=new Vector3(x,0,side_z-half); b.wakeVertices[i+1]=new Vector3(x,0,side_z+half);}
            b.wakeMesh.vertices = b.wakeVertices; b.wakeMesh.RecalculateNormals(); b.wakeMesh.RecalculateBounds();
        }

        /// <summary>
        /// The null check also covers a root that Dispose has already destroyed.
        /// </summary>
        public void Hide() { if (root) root.SetActive(false); }

        public void Dispose()
        {
            foreach (var b in blades) { Release(b.mesh); Release(b.wakeMesh); }
            Release(skin); Release(foam); Release(root);
        }

        static void Release(Object obj)
        {
            if (!obj) return;
            // Object.Destroy is not allowed in edit mode, so DestroyImmediate is used there.
            if (Application.isPlaying) Object.Destroy(obj);
            else Object.DestroyImmediate(obj);
        }
    }
}
