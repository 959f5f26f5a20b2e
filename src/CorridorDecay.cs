/*
 * Builds a procedural layer of corridor props, stains, lift parts, footprint trails, flood water
 * and a door lamp, then shows or hides each piece by night number and by facts recorded in a
 * GameState. Initialize snapshots the existing lift renderers and corridor lamp settings. Apply
 * seeds missing history facts, builds the scene once, and then sets object visibility, lift door
 * gap, trail wetness, HUD smudge and lighting for the current stage. The Record methods add facts
 * and call Apply again. SetFlood drives the water and its drifting wrappers. OnDestroy restores
 * the lift renderers and releases every asset created here.
 */
using System.Collections.Generic;
using UnityEngine;
namespace Waterline
{
    public sealed class CorridorDecay : MonoBehaviour
    {
        /// <summary>
        /// Fact keys stored in the GameState. History marks that PrepareHistory has already
        /// backfilled a state, so the backfill runs once per state.
        /// </summary>
        const string Walt = "corridor:walt", Dez = "corridor:dez", Maren = "corridor:maren", Caller = "corridor:caller", Returned = "corridor:returned", Lens = "corridor:lens", History = "corridor:history";
        /// <summary>
        /// Night number clamped to 1..8 by Apply. It reads 1 until the first Apply.
        /// </summary>
        public int Stage { get; private set; } = 1;
        /// <summary>
        /// Water progress in 0..1. SetFlood forces it to 0 on every stage except 7.
        /// </summary>
        public float FloodAmount { get; private set; }
        /// <summary>
        /// True from stage 6 onward once the Lens fact exists. It selects the HUD peep-hole smudge.
        /// </summary>
        public bool LensMarked { get; private set; }
        Transform root;
        /// <summary>
        /// Renderers of the lift passed to Initialize, with their enabled flags in the parallel
        /// array below. Apply hides them from stage 6 onward and OnDestroy restores the captured
        /// flags.
        /// </summary>
        Renderer[] originalLift;
        bool[] originalLiftEnabled;
        Atmos lighting;
        Hud hud;
        Font font;
        Material noticeMaterial;
        /// <summary>
        /// Captured lamp colours and ranges, so the stage 8 tint and range override can be undone
        /// on other stages.
        /// </summary>
        Color[] lampColors;
        float[] lampRanges;
        /// <summary>
        /// Every stage-gated object, each with an inclusive stage window and an optional evidence
        /// fact.
        /// </summary>
        readonly List<Item> items = new List<Item>();
        /// <summary>
        /// Objects that drift toward a washed position as the flood front passes them.
        /// </summary>
        readonly List<Floater> floaters = new List<Floater>();
        /// <summary>
        /// Assets created here, destroyed in OnDestroy.
        /// </summary>
        readonly List<Material> ownedMaterials = new List<Material>();
        readonly List<Mesh> ownedMeshes = new List<Mesh>();
        readonly List<Texture2D> ownedTextures = new List<Texture2D>();
        /// <summary>
        /// Material cache keyed by base material name, RGB hex and wet value, so identical requests
        /// share one instance.
        /// </summary>
        readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();
        /// <summary>
        /// Compared by reference in Apply; a different GameState object resets the flood.
        /// </summary>
        GameState appliedState;
        GameObject water;
        Transform leftLift, rightLift;
        Light edithLight;
        Renderer waltTrail, dezTrail;
        Material freshFootsteps, dryFootsteps;
        /// <summary>
        /// Guards Build so the scene is created only once.
        /// </summary>
        bool built;
        /// <summary>
        /// Shared unit meshes: an irregular heptagon for stains and a square for flaps and
        /// handprints.
        /// </summary>
        Mesh patch, quad;
        TextMesh noticeText;

        /// <summary>
        /// Must run before Apply, which reads originalLift without a null check.
        /// </summary>
        public void Initialize(Transform lift, Atmos atmosphere, Font pixelFont, Hud overlay)
        {
            lighting = atmosphere; font = pixelFont; hud = overlay;
            // The true flag includes renderers on inactive children. A null lift yields an empty
            // array, so Apply and OnDestroy have nothing to toggle.
            originalLift = lift ? lift.GetComponentsInChildren<Renderer>(true) : new Renderer[0];
            originalLiftEnabled = new bool[originalLift.Length];
            for (var i = 0; i < originalLift.Length; i++) originalLiftEnabled[i] = originalLift[i].enabled;
            // Slots whose lamp is null keep default values. ConfigureLighting skips those same
            // slots, so the defaults are never written back.
            if (lighting != null && lighting.corridorLights != null)
            {
                lampColors = new Color[lighting.corridorLights.Length];
                lampRanges = new float[lampColors.Length];
                for (var i = 0; i < lampColors.Length; i++)
                    if (lighting.corridorLights[i]) { lampColors[i] = lighting.corridorLights[i].color; lampRanges[i] = lighting.corridorLights[i].range; }
            }
        }

        /// <summary>
        /// A null or empty fact always passes, so objects without evidence are gated by stage
        /// alone.
        /// </summary>
        static bool Evidence(GameState s, string fact) { return string.IsNullOrEmpty(fact) || s.Has(fact); }
        /// <summary>
        /// Backfills facts when a state is first seen on a later night. Walt and Dez are only
        /// backfilled if they were not refused. Example: night 5 with neither refused sets Walt,
        /// Dez and Maren but not Caller.
        /// </summary>
        static void PrepareHistory(GameState s)
        {
            if (s.Has(History)) return;
            if (s.night > 2 && s.walt != Fate.Refused) s.Set(Walt);
            if (s.night > 3 && s.dez != Fate.Refused) s.Set(Dez);
            if (s.night > 4) s.Set(Maren);
            if (s.night > 5) s.Set(Caller);
            if (s.night > 6) { s.Set(Returned); s.Set(Lens); }
            s.Set(History);
        }

        /// <summary>
        /// Only arrivals with wet steps leave evidence. Names other than Walt, Dez and Girl set no
        /// person fact. stage is the caller's value, not this component's Stage.
        /// </summary>
        public void RecordArrival(GameState s, string who, int stage, bool wetSteps)
        {
            if (s == null || !wetSteps) return;
            // Girl maps to the Caller fact.
            var fact = who == "Walt" ? Walt : who == "Dez" ? Dez : who == "Girl" ? Caller : null;
            if (fact != null) s.Set(fact);
            // Any wet arrival on night 6 at stage 3 or later also marks Returned.
            if (s.night == 6 && stage >= 3) s.Set(Returned);
            Apply(s);
        }

        /// <summary>
        /// Departures record regardless of wetness. Only Maren has her own fact; a night 6
        /// departure at stage 3 or later sets Lens.
        /// </summary>
        public void RecordDeparture(GameState s, string who, int stage)
        {
            if (s == null) return;
            if (who == "Maren") s.Set(Maren);
            if (s.night == 6 && stage >= 3) s.Set(Lens);
            Apply(s);
        }

        /// <summary>
        /// Sets Lens at most once; repeat contacts return early and skip Apply.
        /// </summary>
        public void RecordDoorContact(GameState s, int stage)
        {
            if (s == null || s.night != 6 || stage < 3 || s.Has(Lens)) return;
            s.Set(Lens); Apply(s);
        }

        /// <summary>
        /// Order matters: history facts are seeded before visibility is evaluated, and Build must
        /// create the objects before any of them are touched.
        /// </summary>
        public void Apply(GameState s, bool resetFlood = false)
        {
            if (s == null) return;
            PrepareHistory(s);
            Build();
            var stage = Mathf.Clamp(s.night, 1, 8);
            // Flood progress survives only when the same state is re-applied on the same stage
            // without resetFlood.
            if (resetFlood || appliedState != s || Stage != stage) FloodAmount = 0f;
            appliedState = s; Stage = stage;
            foreach (var item in items)
            {
                // Both bounds are inclusive. For example ClosedBag (3..3) appears only on stage 3,
                // and OpenBag (4..8) replaces it from stage 4.
                var active = Stage >= item.from && Stage <= item.until && Evidence(s, item.evidence);
                if (item.go.activeSelf != active) item.go.SetActive(active);
            }
            // Before stage 6 each renderer goes back to its captured flag. From stage 6 the
            // DamagedLift group, gated from 6, stands in for it.
            for (var i = 0; i < originalLift.Length; i++) if (originalLift[i]) originalLift[i].enabled = Stage < 6 && originalLiftEnabled[i];
            const float doorGap = 0.085f, flooded = 0.04f;
            // The panels are only visible inside DamagedLift (stage 6+). Stage 6 places them at x
            // ±0.34; later stages spread them to ±0.385.
            var gap = Stage == 6 ? flooded : doorGap;
            leftLift.localPosition = new Vector3(-0.3f - gap, 1.05f, -6.15f);
            rightLift.localPosition = new Vector3(0.3f + gap, 1.05f, -6.15f);
            // Walt's prints stay wet through stage 2 and Dez's through stage 3, then both switch
            // to the dry material.
            waltTrail.sharedMaterial = Stage <= 2 ? freshFootsteps : dryFootsteps;
            dezTrail.sharedMaterial = Stage <= 3 ? freshFootsteps : dryFootsteps;
            LensMarked = Stage >= 6 && Evidence(s, Lens);
            // Smudge is full on stages 6 and 7, 0.35 on stage 8, and off otherwise or without
            // Lens.
            if (hud) hud.SetPeepSmudge(LensMarked ? Stage == 8 ? 0.35f : 1f : 0f);
            ConfigureLighting(s);
            // Re-applies the stored progress, so a reset above also hides the water.
            SetFlood(FloodAmount);
        }

        /// <summary>
        /// Lamp weights are full on stage 1 and from stage 5. Stage 2 dims them only when the
        /// bridge is down, and stages 3 and 4 darken the lamps in steps.
        /// </summary>
        void ConfigureLighting(GameState s)
        {
            if (lighting != null)
            {
                lighting.corridorLampWeights = Stage <= 1 ? Vector3.one : Stage == 2 ? s.bridgeDown ? new Vector3(0.6f, 0.8f, 0.4f) : Vector3.one : Stage == 3 ? new Vector3(0, 0.65f, 0.25f) : Stage == 4 ? new Vector3(0, 0.4f, 0) : Vector3.one;
                // Exit light fades from 0.9 on stage 1 to 0.35 on stage 2 and is off from stage 3.
                if (lighting.exitLight) lighting.exitLight.intensity = Stage <= 1 ? 0.9f : Stage == 2 ? 0.35f : 0f;
                if (lampColors != null) for (var i = 0; i < lampColors.Length; i++) if (lighting.corridorLights[i])
                {
                    // Stage 8 turns every lamp green with a longer range; all other stages restore
                    // the captured values.
                    lighting.corridorLights[i].color = Stage == 8 ? new Color(0.75f, 1f, 0.6f) : lampColors[i];
                    lighting.corridorLights[i].range = Stage == 8 ? 9f : lampRanges[i];
                }
            }
            // Lit only on stage 2 when Edith was helped and is not a guest. This relies on Build
            // having created the light, which Apply ensures.
            edithLight.enabled = Stage == 2 && s.edith == Fate.Helped && !s.IsGuest("Edith");
        }

        /// <summary>
        /// Does nothing before Build. Callers outside stage 7 always end up with no water.
        /// </summary>
        public void SetFlood(float progress)
        {
            if (!built) return;
            FloodAmount = Stage == 7 ? Mathf.Clamp01(progress) : 0f;
            var active = FloodAmount > 0.001f;
            water.SetActive(active);
            const float halfLength = 6.9f;
            // The water front sweeps the full corridor over the first quarter of progress; after
            // that only the height rises. Example: progress 0.125 gives width 0, a centre x of
            // -3.5 and an x scale of 7.
            var width = Mathf.Lerp(-halfLength, halfLength, Mathf.Clamp01(FloodAmount * 4f));
            water.transform.localPosition = new Vector3((-7f + width) * 0.5f, 0.012f + FloodAmount * 0.035f, -5.2f);
            // At zero progress the width is -6.9, so the scale is 0.1. The Max keeps the scale
            // positive.
            water.transform.localScale = new Vector3(Mathf.Max(0.01f, width + 7f), 0.012f, 1.86f);
            foreach (var floater in floaters)
            {
                // A floater starts moving when the front is 0.25 short of its rest x and is fully
                // washed 1.1 further on. Example: rest x 0.94 gives mix 0 at width 0.69 and 1 at
                // width 1.79. Stage 8 pins every floater to its washed pose.
                var mix = Stage == 8 ? 1f : active ? Mathf.Clamp01((width - floater.rest.x + 0.25f) / 1.1f) : 0f;
                // Floaters lift by up to 0.045 only while water is visible, and turn by up to 28
                // degrees of yaw.
                floater.transform.localPosition = Vector3.Lerp(floater.rest, floater.washed, mix) + (active ? Vector3.up * (mix * 0.045f) : Vector3.zero);
                floater.transform.localRotation = floater.rotation * Quaternion.Euler(0f, mix * 28f, 0f);
            }
        }

        /// <summary>
        /// until defaults to 8, the final stage, so most objects stay once they appear.
        /// </summary>
        GameObject Add(GameObject go, int from, int until = 8, string evidence = null)
        { items.Add(new Item { go = go, from = from, until = until, evidence = evidence }); return go; }

        /// <summary>
        /// Returns a shared cached copy. Each property is set only if the shader declares it, so
        /// one helper serves concrete, fabric, paper and water shaders.
        /// </summary>
        Material Surface(string name, Color color, float wet = 0)
        {
            var key = name + ColorUtility.ToHtmlStringRGB(color) + wet;
            if (materials.TryGetValue(key, out var cached)) return cached;
            cached = new Material(Library.Mat(name)) { name = "Corridor_" + key };
            if (cached.HasProperty("_BaseColor")) cached.SetColor("_BaseColor", color);
            if (cached.HasProperty("_Wet")) cached.SetFloat("_Wet", wet);
            if (cached.HasProperty("_Gloss")) cached.SetFloat("_Gloss", wet > 0 ? 0.12f : 0f);
            if (cached.HasProperty("_Cull")) cached.SetFloat("_Cull", 0f);
            // Only the water shader path: body colour at 30% of the tint with alpha 0.88, plus
            // fixed glint, ripple and texel settings.
            if (cached.HasProperty("_BodyColor"))
            {
                cached.SetColor("_BodyColor", new Color(color.r * 0.3f, color.g * 0.3f, color.b * 0.3f, 0.88f));
                cached.SetFloat("_Glint", 0.28f); cached.SetFloat("_Ripple", 0.25f); cached.SetFloat("_Texels", 64);
            }
            materials.Add(key, cached); ownedMaterials.Add(cached); return cached;
        }

        /// <summary>
        /// Not cached; every call makes a new texture and material, both owned for release.
        /// </summary>
        Material Stain(string kind, int seed)
        {
            var texture = ApartmentDecay.MakeStainTexture(kind, seed);
            var material = new Material(Library.Mat("WL_Decal")) { name = "Corridor_" + kind + seed };
            material.SetTexture("_BaseMap", texture);
            material.SetFloat("_Strength", 1f);
            ownedMaterials.Add(material); ownedTextures.Add(texture); return material;
        }

        /// <summary>
        /// Places the object in root-local space with shadows off. The mesh and material are
        /// shared, not copied.
        /// </summary>
        GameObject MeshObject(string name, Mesh mesh, Material material, Vector3 position, Quaternion rotation)
        {
            var go = new GameObject(name); go.transform.SetParent(root, false); go.transform.localPosition = position; go.transform.localRotation = rotation;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>(); renderer.sharedMaterial = material; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; return go;
        }

        /// <summary>
        /// The cube's collider is disabled and then destroyed, so props never block movement. Only
        /// yaw rotation is supported.
        /// </summary>
        GameObject Box(string name, Vector3 position, Vector3 size, Material material, float yaw = 0)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube); go.name = name;
            var collider = go.GetComponent<Collider>(); collider.enabled = false; Release(collider);
            go.transform.SetParent(root, false); go.transform.localPosition = position; go.transform.localScale = size; go.transform.localRotation = Quaternion.Euler(0, yaw, 0);
            var r = go.GetComponent<Renderer>(); r.sharedMaterial = material; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; return go;
        }

        /// <summary>
        /// Fan triangulation from vertex 0 with winding (0, i+2, i+1); the outline needs at least
        /// three points. UVs shift the -0.5..0.5 outline into 0..1. Example: the square gives
        /// triangles (0,2,1) and (0,3,2).
        /// </summary>
        Mesh Polygon(Vector2[] outline)
        {
            var mesh = new Mesh { name = "CorridorPatch" };
            var vertices = new Vector3[outline.Length]; var uv = new Vector2[outline.Length]; var triangles = new int[(outline.Length - 2) * 3];
            for (var i = 0; i < outline.Length; i++) { vertices[i] = outline[i]; uv[i] = outline[i] + Vector2.one * 0.5f; }
            for (var i = 0; i < outline.Length - 2; i++) { triangles[i * 3] = 0; triangles[i * 3 + 1] = i + 2; triangles[i * 3 + 2] = i + 1; }
            mesh.vertices = vertices; mesh.uv = uv; mesh.triangles = triangles; mesh.RecalculateNormals(); mesh.RecalculateBounds(); ownedMeshes.Add(mesh); return mesh;
        }

        /// <summary>
        /// The rotation turns the patch's local +Z against the given normal, and size scales the
        /// unit patch. Patches stay through stage 8.
        /// </summary>
        GameObject Patch(string name, Vector3 position, Vector3 normal, Vector2 size, Material material, int from, string evidence = null)
        {
            var go = MeshObject(name, patch, material, position, Quaternion.LookRotation(-normal));
            go.transform.localScale = new Vector3(size.x, size.y, 1);
            return Add(go, from, 8, evidence);
        }

        /// <summary>
        /// Plaster patch centred half the length below top, plus a paint flap tilted 26 degrees and
        /// held 0.055 off the wall at 85% by 75% of the patch size. Both share the same start stage
        /// and have no evidence.
        /// </summary>
        void Peel(string name, Vector3 top, float width, float length, int from, Material paint, Material plaster)
        {
            Patch(name + "_Plaster", top + Vector3.down * length * 0.5f, Vector3.forward, new Vector2(width, length), plaster, from);
            var flap = MeshObject(name + "_Flap", quad, paint, top + Vector3.down * length * 0.45f + Vector3.forward * 0.055f, Quaternion.Euler(26, 180, -7));
            flap.transform.localScale = new Vector3(width * 0.85f, length * 0.75f, 1); Add(flap, from);
        }

        /// <summary>
        /// Uses the library decal material directly, so nothing is added to the owned lists.
        /// </summary>
        void Hand(string name, Vector3 position, Vector2 size, float rotation, int from, string evidence)
        {
            var go = MeshObject(name, quad, Library.Mat("WL_Decal"), position, Quaternion.Euler(0, 180, rotation));
            go.transform.localScale = new Vector3(size.x, size.y, 1); Add(go, from, 8, evidence);
        }

        /// <summary>
        /// Twelve prints 0.39 apart, from x -4.5 to -0.21, alternating ±0.11 in z for left and
        /// right feet. Each sole is a six-point outline fanned into four triangles, with UVs scaled
        /// by 3 about the centre.
        /// </summary>
        Renderer ShoeTrail(string name, float offset, int from, string evidence)
        {
            var vertices = new List<Vector3>(); var uv = new List<Vector2>(); var triangles = new List<int>();
            for (var step = 0; step < 12; step++)
            {
                var x = -4.5f + step * 0.39f;
                var z = -5.65f + (step % 2 == 0 ? -0.11f : 0.11f) + offset;
                var local = new[] { new Vector2(-0.13f, -0.055f), new Vector2(0.035f, -0.065f), new Vector2(0.13f, -0.035f), new Vector2(0.14f, 0.035f), new Vector2(0.035f, 0.065f), new Vector2(-0.13f, 0.055f) };
                var baseIndex = vertices.Count;
                foreach (var point in local) { vertices.Add(new Vector3(x + point.x, 0.007f, z + point.y)); uv.Add(point * 3 + Vector2.one * 0.5f); }
                for (var fan = 0; fan < 4; fan++) { triangles.Add(baseIndex); triangles.Add(baseIndex + fan + 1); triangles.Add(baseIndex + fan + 2); }
            }
            var mesh = new Mesh { name = name }; mesh.SetVertices(vertices); mesh.SetUVs(0, uv); mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals(); mesh.RecalculateBounds(); ownedMeshes.Add(mesh);
            // Starts with the wet material; Apply swaps it by stage.
            return Add(MeshObject(name, mesh, freshFootsteps, Vector3.zero, Quaternion.identity), from, 8, evidence).GetComponent<Renderer>();
        }

        /// <summary>
        /// Three rows of seven strips. Each strip is 0.56 long on a 0.52 step, so neighbours
        /// overlap by 0.04, and strip ends skew alternately by ±0.07 in z. Shown from stage 6 with
        /// the Caller fact.
        /// </summary>
        void DragTrail(Material material)
        {
            var vertices = new List<Vector3>(); var uv = new List<Vector2>(); var triangles = new List<int>();
            for (var row = 0; row < 3; row++) for (var step = 0; step < 7; step++)
            {
                // Rows are 0.13 apart and each strip is 0.035 wide.
                var x = -2.8f + step * 0.52f; var z = -5.67f + row * 0.13f; var yaw = (step % 2 == 0 ? 1 : -1) * 0.07f;
                var index = vertices.Count;
                vertices.Add(new Vector3(x, 0.009f, z)); vertices.Add(new Vector3(x + 0.56f, 0.009f, z + yaw)); vertices.Add(new Vector3(x + 0.56f, 0.009f, z + yaw + 0.035f)); vertices.Add(new Vector3(x, 0.009f, z + 0.035f));
                uv.Add(Vector2.zero); uv.Add(Vector2.right); uv.Add(Vector2.one); uv.Add(Vector2.up);
                triangles.Add(index); triangles.Add(index + 2); triangles.Add(index + 1); triangles.Add(index); triangles.Add(index + 3); triangles.Add(index + 2);
            }
            var mesh = new Mesh { name = "CorridorDragMesh" }; mesh.SetVertices(vertices); mesh.SetUVs(0, uv); mesh.SetTriangles(triangles, 0); mesh.RecalculateNormals(); mesh.RecalculateBounds(); ownedMeshes.Add(mesh);
            Add(MeshObject("DragMarks", mesh, material, Vector3.zero, Quaternion.identity), 6, 8, Caller);
        }

        /// <summary>
        /// Captures rest position and rotation at call time, so the object must already be placed.
        /// </summary>
        void Float(GameObject go, Vector3 washed) { floaters.Add(new Floater { transform = go.transform, rest = go.transform.localPosition, washed = washed, rotation = go.transform.localRotation }); }

        /// <summary>
        /// patch, quad and freshFootsteps must exist before the Patch, Hand and ShoeTrail calls
        /// that use them. Water and the Edith light are not in items; SetFlood and
        /// ConfigureLighting control them.
        /// </summary>
        void Build()
        {
            if (built) return; built = true;
            root = new GameObject("CorridorHistory").transform; root.SetParent(transform, false);
            patch = Polygon(new[] { new Vector2(-0.48f, -0.32f), new Vector2(-0.24f, -0.49f), new Vector2(0.36f, -0.43f), new Vector2(0.49f, -0.06f), new Vector2(0.34f, 0.42f), new Vector2(-0.08f, 0.5f), new Vector2(-0.43f, 0.25f) });
            quad = Polygon(new[] { new Vector2(-0.5f, -0.5f), new Vector2(0.5f, -0.5f), new Vector2(0.5f, 0.5f), new Vector2(-0.5f, 0.5f) });
            var metal = Surface("WL_MetalDark", new Color(0.65f, 0.62f, 0.54f));
            var concrete = Surface("WL_Concrete", new Color(0.76f, 0.71f, 0.57f));
            var white = Surface("WL_White", new Color(0.53f, 0.53f, 0.36f));
            var damp = Stain("stain", 71);
            var mould = Stain("mould", 73);
            var waterMark = Stain("damp", 75);
            var saltRust = Surface("WL_Concrete", new Color(0.44f, 0.27f, 0.13f));
            var algae = Surface("WL_Concrete", new Color(0.27f, 0.29f, 0.19f));
            freshFootsteps = Surface("WL_Concrete", new Color(0.2f, 0.24f, 0.22f), 0.8f);
            dryFootsteps = Surface("WL_Concrete", new Color(0.49f, 0.39f, 0.29f));
            waltTrail = ShoeTrail("WaltFootprints", 0, 2, Walt);
            dezTrail = ShoeTrail("DezFootprints", -0.12f, 3, Dez);
            var fabric = Surface("WL_Fabric", new Color(0.52f, 0.36f, 0.24f));
            // Walt's original packed case: dry but visibly travel-worn, separated from every trail.
            var caseCenter = new Vector3(-1.12f, 0.30f, -5.93f);
            Add(Box("Suitcase", caseCenter, new Vector3(0.48f, 0.60f, 0.27f), fabric, -7), 3);
            foreach (var x in new[] { -0.13f, 0.13f }) Add(Box("SuitcaseStrap", caseCenter + new Vector3(x, 0, 0.145f), new Vector3(0.035f, 0.55f, 0.014f), metal, -7), 3);
            Add(Box("SuitcaseHandle", caseCenter + Vector3.up * 0.335f, new Vector3(0.17f, 0.035f, 0.035f), metal), 3);
            // Maren's neat bag is explicitly openable later; its own zip/floor are still present.
            Add(Box("ClosedBag", new Vector3(1.24f, 0.19f, -5.92f), new Vector3(0.44f, 0.36f, 0.30f), Surface("WL_FabricRed", new Color(0.58f, 0.53f, 0.42f)), 9), 3, 3);
            Add(Box("BagHandle", new Vector3(1.24f, 0.40f, -5.92f), new Vector3(0.16f, 0.025f, 0.04f), metal), 3, 3);
            Add(Box("OpenBag", new Vector3(1.24f, 0.075f, -5.92f), new Vector3(0.46f, 0.14f, 0.32f), fabric, 9), 4);
            Add(Box("BagInterior", new Vector3(1.24f, 0.149f, -5.92f), new Vector3(0.37f, 0.01f, 0.24f), metal, 9), 4);
            Add(Box("BagLid", new Vector3(1.25f, 0.025f, -5.61f), new Vector3(0.45f, 0.03f, 0.30f), fabric, -12), 4);
            var woodStool = Surface("WL_Wood", new Color(0.57f, 0.48f, 0.34f));
            Add(Box("StoolSeat", new Vector3(-1.67f, 0.43f, -5.77f), new Vector3(0.40f, 0.055f, 0.36f), woodStool), 3);
            foreach (var x in new[] { -0.14f, 0.14f }) foreach (var z in new[] { -0.12f, 0.12f})
                Add(Box("StoolLeg", new Vector3(-1.67f + x, 0.21f, -5.77f + z), new Vector3(0.045f, 0.42f, 0.045f), woodStool), 3);

            Add(Box("LiftNotice", new Vector3(0, 1.42f, -6.196f), new Vector3(0.92f, 0.60f, 0.008f), Surface("WL_Paper", new Color(0.80f, 0.76f, 0.58f))), 3);
            // Without a font the notice board still shows but carries no text.
            if (font != null)
            {
                var textObject = new GameObject("LiftNoticeText"); textObject.transform.SetParent(root, false);
                textObject.transform.localPosition = new Vector3(0f, 1.42f, -6.182f);
                textObject.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                var text = textObject.AddComponent<TextMesh>(); text.font = font; text.fontSize = 40; noticeText = text;
                text.characterSize = 0.062f; text.anchor = TextAnchor.MiddleCenter; text.alignment = TextAlignment.Center; text.color = Color.black; text.text = "";
                Notice();
                // A separate material whose main texture is kept pointed at the font atlas. The
                // textureRebuilt subscription re-syncs it whenever the atlas is rebuilt.
                noticeMaterial = new Material(Resources.Load<Shader>("Shaders/WorldText")) { name = "CorridorNoticeInk" };
                RefreshNoticeFont(font);
                Font.textureRebuilt += RefreshNoticeFont;
                ownedMaterials.Add(noticeMaterial);
                textObject.GetComponent<MeshRenderer>().sharedMaterial = noticeMaterial;
                Add(textObject, 3);
            }
            Patch("CeilingDamp", new Vector3(1.03f, 2.35f, -6.185f), Vector3.forward, new Vector2(0.9f, 0.5f), damp, 4);
            Peel("FirstPeel", new Vector3(-1.04f, 1.97f, -6.18f), 0.31f, 0.68f, 4, white, concrete);
            Patch("CeilingLeak", new Vector3(0.9f, 2.592f, -5.65f), Vector3.down, new Vector2(1.1f, 0.7f), damp, 4);
            // Wrappers appear from stage 4. Each one washes 0.7 toward +x and sideways by a
            // smaller amount per index.
            for (var i = 0; i < 3; i++) { var wrapper = Add(Box("EmptyWrapper" + i, new Vector3(0.94f + i * 0.18f, 0.009f, -5.56f + i * 0.08f), new Vector3(0.16f, 0.006f, 0.12f), Surface("WL_Paper", new Color(0.70f, 0.65f, 0.46f)), i * 47), 4); Float(wrapper, wrapper.transform.localPosition + new Vector3(0.7f, 0, 0.3f - i * 0.19f)); }
            Patch("MouldRight", new Vector3(1.25f, 2.14f, -6.168f), Vector3.forward, new Vector2(0.6f, 0.61f), mould, 5);
            Patch("MouldLeft", new Vector3(-1.38f, 0.22f, -6.175f), Vector3.forward, new Vector2(0.84f, 0.4f), mould, 5);
            Patch("RustAtLift", new Vector3(0.52f, 0.14f, -6.112f), Vector3.forward, new Vector2(0.16f, 0.26f), saltRust, 5);
            Patch("SaltBelowLeak", new Vector3(1.57f, 0.39f, -6.17f), Vector3.forward, new Vector2(0.26f, 0.66f), concrete, 5);
            Patch("LeakPuddle", new Vector3(1.61f, 0.01f, -5.83f), Vector3.up, new Vector2(0.42f, 0.32f), freshFootsteps, 5);
            Hand("MarenHandprint", new Vector3(0.96f, 1.7f, -6.174f), new Vector2(0.3f, 0.36f), -12, 4, Maren);

            // Gated from stage 6, so all its children hide with it.
            var lift = new GameObject("DamagedLift"); lift.transform.SetParent(root, false); Add(lift, 6);
            var opening = Surface("WL_MetalDark", Color.black);
            var door = Surface("WL_Metal", new Color(0.48f, 0.47f, 0.36f));
            // The lift group sits at root's origin, so keeping world positions while reparenting
            // leaves local positions unchanged.
            foreach (var go in new[] { Box("LiftGap", new Vector3(0, 1.07f, -6.188f), new Vector3(1.23f, 2.14f, 0.01f), opening), Box("LiftFrameL", new Vector3(-0.68f, 1.12f, -6.135f), new Vector3(0.09f, 2.25f, 0.055f), metal), Box("LiftFrameR", new Vector3(0.68f, 1.12f, -6.135f), new Vector3(0.09f, 2.25f, 0.055f), metal), Box("LiftFrameTop", new Vector3(0, 2.18f, -6.135f), new Vector3(1.45f, 0.12f, 0.055f), metal), Box("LiftIndicator", new Vector3(0, 2.375f, -6.15f), new Vector3(0.30f, 0.15f, 0.02f), opening), Box("LiftCallButton", new Vector3(0.88f, 1.11f, -6.15f), new Vector3(0.12f, 0.22f, 0.02f), door) }) go.transform.SetParent(lift.transform, true);
            // Build places the panels at ±0.34; Apply overrides this with the stage gap.
            leftLift = Box("LiftPanelL", new Vector3(-0.34f, 1.05f, -6.15f), new Vector3(0.6f, 2.1f, 0.035f), door).transform; rightLift = Box("LiftPanelR", new Vector3(0.34f, 1.05f, -6.15f), new Vector3(0.6f, 2.1f, 0.035f), door).transform; leftLift.SetParent(lift.transform, true); rightLift.SetParent(lift.transform, true);
            DragTrail(freshFootsteps);
            Hand("HighHandprint", new Vector3(0.99f, 2.25f, -6.156f), new Vector2(0.28f, 0.48f), 14, 6, Caller);
            Hand("SecondHighHandprint", new Vector3(-0.95f, 2.3f, -6.157f), new Vector2(0.24f, 0.44f), -20, 7, Returned);
            Peel("LongPeel", new Vector3(1.52f, 1.97f, -6.155f), 0.39f, 1.06f, 6, white, concrete);
            Patch("SpreadMould", new Vector3(-1.1f, 2.3f, -6.15f), Vector3.forward, new Vector2(0.8f, 0.43f), mould, 6);

            // Stage 7 adds torn carpet and four plaster chips; stage 8 adds silt, low water marks
            // and algae.
            Patch("TornCarpet", new Vector3(-0.9f, 0.005f, -5.75f), Vector3.up, new Vector2(1.05f, 0.69f), algae, 7);
            for (var i = 0; i < 4; i++) Add(Box("FallenPlaster" + i, new Vector3(-1.31f + i * 0.19f, 0.014f, -5.75f + (i % 2) * 0.11f), new Vector3(0.15f, 0.025f, 0.11f), concrete, i * 38), 7);
            Patch("EpilogueSilt", new Vector3(0, 0.013f, -5.67f), Vector3.up, new Vector2(3.6f, 0.78f), algae, 8);
            Patch("LowWaterMarkL", new Vector3(-1.35f, 0.10f, -6.15f), Vector3.forward, new Vector2(1.25f, 0.17f), waterMark, 8);
            Patch("LowWaterMarkR", new Vector3(1.36f, 0.10f, -6.15f), Vector3.forward, new Vector2(1.25f, 0.17f), waterMark, 8);
            Patch("AlgaeAtLift", new Vector3(-0.38f, 0.22f, -6.105f), Vector3.forward, new Vector2(0.4f, 0.32f), mould, 8);

            var floodSurface = Surface("WL_WaterIndoor", new Color(0.36f, 0.43f, 0.36f), 0.8f);
            // Starts 14 wide and hidden; SetFlood sets the real size and visibility.
            water = Box("CorridorFlood", new Vector3(0, 0.03f, -5.2f), new Vector3(14, 0.012f, 1.86f), floodSurface); water.SetActive(false);
            // Warm point light with no shadows, off until ConfigureLighting enables it.
            var light = new GameObject("EdithDoorLight"); light.transform.SetParent(root, false);
            light.transform.localPosition = new Vector3(-2.95f, 0.12f, -6.02f); edithLight = light.AddComponent<Light>();
            edithLight.type = LightType.Point; edithLight.range = 3.3f; edithLight.intensity = 0.65f; edithLight.color = new Color(1f, 0.65f, 0.3f); edithLight.shadows = LightShadows.None; edithLight.enabled = false;
        }

        /// <summary>
        /// Calls Notice every frame so the text follows language changes. Notice returns early when
        /// nothing has changed.
        /// </summary>
        void LateUpdate()
        {
            if (noticeText != null) Notice();
            // The label can first become visible through an already-bound stage change or return
            // visit, neither of which rebuilds or assigns the shared dynamic source atlas.
            if (noticeText != null && font != null && noticeText.gameObject.activeInHierarchy)
                font.RequestCharactersInTexture(noticeText.text, noticeText.fontSize, noticeText.fontStyle);
        }

        /// <summary>
        /// Scales the text so the longest line fits six full-size characters. Example: a
        /// 12-character line gives a size of 0.031.
        /// </summary>
        void Notice()
        {
            var value = Loc.T("OUT OF\nORDER");
            // The label is an immutable phrase, so set one character scale per language rather
            // than reassigning the same literal every frame.
            if (noticeText.text == value) return;
            var width = 0;
            foreach (var line in value.Split('\n')) width = Mathf.Max(width, line.Length);
            noticeText.characterSize = 0.062f * Mathf.Min(1f, 6f / Mathf.Max(1, width));
            noticeText.text = value;
        }

        /// <summary>
        /// Ignores atlas rebuilds of other fonts.
        /// </summary>
        void RefreshNoticeFont(Font changed)
        {
            if (changed == font && noticeMaterial) noticeMaterial.mainTexture = font.material.mainTexture;
        }

        /// <summary>
        /// The event is static, so the handler is removed here to stop it referencing this
        /// component after destruction.
        /// </summary>
        void OnDestroy()
        {
            Font.textureRebuilt -= RefreshNoticeFont;
            if (originalLift != null) for (var i = 0; i < originalLift.Length; i++) if (originalLift[i]) originalLift[i].enabled = originalLiftEnabled[i];
            foreach (var material in ownedMaterials) Release(material);
            foreach (var mesh in ownedMeshes) Release(mesh);
            foreach (var texture in ownedTextures) Release(texture);
            if (root) Release(root.gameObject);
        }

        /// <summary>
        /// Uses deferred Destroy in play mode and DestroyImmediate in the editor; null or already
        /// destroyed objects are skipped.
        /// </summary>
        static void Release(Object value)
        {
            if (!value) return;
            if (Application.isPlaying) Destroy(value); else DestroyImmediate(value);
        }
        /// <summary>
        /// Stage window (inclusive) and evidence fact for one gated object.
        /// </summary>
        sealed class Item { public GameObject go; public int from, until; public string evidence; }
        /// <summary>
        /// Captured rest pose and washed target for one drifting object.
        /// </summary>
        sealed class Floater { public Transform transform; public Vector3 rest, washed; public Quaternion rotation; }
    }
}
