/*
 * Builds the whole playable scene in one call. Build adds the gameplay components to the root and
 * gives the visitor, game director and window view one shared CorridorDecay. It then creates the
 * player rig: a main camera with an overlay camera stacked on it that draws only the in-hand
 * flashlight on layer 31. After that come a global post-processing volume, the room, window,
 * corridor and door-gap lights handed to Atmos, a flood-water plane, two sets of rain arcs and
 * Spot components on named scene objects. Build records the rain objects in static lists so that
 * Outdoors can later swap the window rain for the head-following outdoor rain.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Waterline
{
    public static class WorldSetup
    {
        /// <summary>
        /// Set by Build to the generated flood-water object; a later Build replaces it.
        /// </summary>
        public static GameObject flood;
        // Build the whole interactive scene into the (fresh) `game` root.
        public static void Build(GameObject game)
        {
            // Runs before every World.T and World.G lookup further down.
            World.Index();

            // --------------------------- Core rigs / components -----------------
            var atmos = game.AddComponent<Atmos>();
            game.AddComponent<Sfx>();
            game.AddComponent<Hud>();
            var peep = game.AddComponent<Peephole>();
            var window = game.AddComponent<WindowView>();
            var visitor = game.AddComponent<Visitor>();
            game.AddComponent<StateVisuals>();
            var corridor = game.AddComponent<CorridorDecay>();
            visitor.corridor = corridor;
            // The root must already carry a GameDirector; it is not added here, and a null result
            // from GetComponent would throw on this assignment.
            game.GetComponent<GameDirector>().corridor = corridor;
            window.corridor = corridor;
            game.AddComponent<StreetLife>();
            game.AddComponent<Mirror9C>();
            game.AddComponent<CharacterViewer>();
            game.AddComponent<PhoneHandset>();
            game.AddComponent<ApartmentDecay>();
            game.AddComponent<RescueBoat>();
            game.AddComponent<TV>();
            game.AddComponent<NightLife>();

            // --------------------------- Player ---------------------------------
            var player = new GameObject("Player");
            player.transform.position = new Vector3(-1.2f, 0.05f, 1.6f);
            var cc = player.AddComponent<CharacterController>();
            // With center 0.86 and height 1.7, the capsule spans 0.01 to 1.71 above the player
            // origin, so the head at 1.58 sits inside it.
            cc.height = 1.7f; cc.radius = 0.22f; cc.center = new Vector3(0, 0.86f, 0);
            cc.stepOffset = 0.25f; cc.skinWidth = 0.02f;

            var headT = new GameObject("Head").transform;
            headT.SetParent(player.transform, false);
            headT.localPosition = new Vector3(0, 1.58f, 0);
            var cam = headT.gameObject.AddComponent<Camera>();
            cam.tag = "MainCamera";
            cam.nearClipPlane = 0.04f;
            cam.farClipPlane = 1400f;
            cam.fieldOfView = 62f;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.05f, 0.06f, 0.08f);
            // 7 << 29 sets bits 29, 30 and 31, so the main camera skips those three layers,
            // including layer 31 that the overlay camera draws.
            cam.cullingMask = ~(7 << 29);
            headT.gameObject.AddComponent<AudioListener>();

            var data = cam.GetUniversalAdditionalCameraData();
            data.renderPostProcessing = true;
            data.antialiasing = AntialiasingMode.None;

            // Overlay camera that renders just the flashlight model, drawn over the scene
            // so it never clips into walls.
            var vmRig = new GameObject("ViewModelCam");
            vmRig.transform.SetParent(headT, false);
            var vmCam = vmRig.AddComponent<Camera>();
            // Sees only layer 31, where the flashlight model is placed below.
            vmCam.cullingMask = 1 << 31;
            vmCam.nearClipPlane = 0.01f;
            vmCam.farClipPlane = 3f;
            // Matches the main camera's field of view so the overlay lines up with the scene view.
            vmCam.fieldOfView = 62f;
            var vmData = vmCam.GetUniversalAdditionalCameraData();
            vmData.renderType = CameraRenderType.Overlay;
            vmData.renderPostProcessing = false;
            // Stacking makes this overlay render after the base camera each frame, on top of its
            // image.
            data.cameraStack.Add(vmCam);

            var flashGo = new GameObject("Flashlight");
            flashGo.transform.SetParent(headT, false);
            flashGo.transform.localPosition = new Vector3(0.18f, -0.20f, 0.20f);
            var flash = flashGo.AddComponent<Light>();
            flash.type = LightType.Spot; flash.spotAngle = 52f; flash.innerSpotAngle = 20f;
            flash.range = 13f; flash.color = new Color(1f, 0.93f, 0.8f); flash.intensity = 5.5f;
            // 3 << 30 excludes layers 30 and 31, so the spotlight never lights the in-hand model;
            // HandFill covers that instead.
            flash.shadows = LightShadows.None; flash.cullingMask = ~(3 << 30);
            // Starts off; PlayerController receives it through pc.flash.
            flash.enabled = false;

            var handGo = new GameObject("HandFill");
            handGo.transform.SetParent(headT, false);
            handGo.transform.localPosition = new Vector3(0.05f, 0.05f, 0.15f);
            var handFill = handGo.AddComponent<Light>();
            handFill.type = LightType.Point; handFill.range = 0.9f; handFill.intensity = 0.7f;
            handFill.color = new Color(1f, 0.93f, 0.8f); handFill.shadows = LightShadows.None;
            // Lights only layer 31 and reaches just 0.9 m, so it affects the in-hand model and
            // nothing in the room.
            handFill.cullingMask = 1 << 31;
            handFill.enabled = false;

            var pc = player.AddComponent<PlayerController>();
            pc.cam = cam;
            pc.head = headT;
            pc.flash = flash;
            pc.handFill = handFill;
            player.AddComponent<Interactor>().cam = cam;
            var journal = player.AddComponent<Journal>();
            // the in-hand flashlight model, on the overlay layer, partly unlit so it reads as a
            // solid in-hand object.
            var f = Library.Spawn("VM_Flashlight", headT);
            // Moves the model to layer 31 so the main camera culls it and only the overlay camera
            // draws it.
            Journal.SetLayer(f, 31);
            foreach (var r in f.GetComponentsInChildren<Renderer>(true))
            {
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                    if (mats[i])
                    {
                        // Each slot gets its own copy so the _Unlit and _SnapGrid changes stay off
                        // the shared material; empty slots are left as they are.
                        var mm = new Material(mats[i]);
                        mm.SetFloat("_Unlit", 0.3f);
                        mm.SetFloat("_SnapGrid", 0f);
                        mats[i] = mm;
                    }
                // sharedMaterials hands back an array copy, so the edited array has to be assigned
                // back for the new materials to take effect.
                r.sharedMaterials = mats;
            }
            pc.SetViewModelFlash(f);

            atmos.mainCam = cam;

            // --------------------------- Volume ---------------------------------
            var vol = new GameObject("Volume").AddComponent<Volume>();
            vol.isGlobal = true;
            // As a global volume at priority 10, its overridden settings win over lower-priority
            // volumes.
            vol.priority = 10;
            var profile = ScriptableObject.CreateInstance<VolumeProfile>();
            var vig = profile.Add<Vignette>(true);
            vig.intensity.Override(0.34f); vig.smoothness.Override(0.45f); vig.color.Override(Color.black);
            var grain = profile.Add<FilmGrain>(true);
            grain.type.Override(FilmGrainLookup.Medium3); grain.intensity.Override(0.16f); grain.response.Override(0.7f);
            var colorAdjust = profile.Add<ColorAdjustments>(true);
            colorAdjust.contrast.Override(8f); colorAdjust.saturation.Override(-6f); colorAdjust.postExposure.Override(0f);
            var bloom = profile.Add<Bloom>(true);
            // Bloom at zero intensity and tonemapping set to None are still overridden, so these
            // values replace any from lower-priority volumes.
            bloom.intensity.Override(0.0f);
            var tone = profile.Add<Tonemapping>(true);
            tone.mode.Override(TonemappingMode.None);
            vol.sharedProfile = profile;

            // --------------------------- Lights ---------------------------------
            var group = new GameObject("Lights").transform;

            // room point lights
            var lamps = new System.Collections.Generic.List<Light>();
            // Point arguments after the position are range, intensity and colour.
            lamps.Add(Point(group, "Lamp_Living", new Vector3(-1.9f, 2.3f, 2.2f), 7f, 2.4f, new Color(1f, 0.80f, 0.58f)));
            lamps.Add(Point(group, "Lamp_Kitchen", new Vector3(3.2f, 2.3f, 2.2f), 5.5f, 2.0f, new Color(1f, 0.86f, 0.66f)));
            lamps.Add(Point(group, "Lamp_Hall", new Vector3(0f, 2.3f, -1.9f), 4.5f, 1.6f, new Color(1f, 0.80f, 0.58f)));
            lamps.Add(Point(group, "Lamp_Bed", new Vector3(-3.2f, 2.3f, -1.8f), 5f, 1.8f, new Color(1f, 0.78f, 0.55f)));
            lamps.Add(Point(group, "Lamp_Bath", new Vector3(3.2f, 2.3f, -1.8f), 4.5f, 1.7f, new Color(0.9f, 0.95f, 1f)));
            // Atmos receives the room lights in the order living, kitchen, hall, bed, bath.
            atmos.roomLights = lamps.ToArray();

            var wl = new GameObject("WindowLight").AddComponent<Light>();
            wl.transform.SetParent(group, false);
            wl.type = LightType.Spot;
            wl.transform.position = new Vector3(-1.75f, 2.7f, 5.4f);
            // Hangs above the window and aims down at the floor point (-1.75, 0, 1.2) inside the
            // room.
            wl.transform.rotation = Quaternion.LookRotation(new Vector3(-1.75f, 0f, 1.2f) - wl.transform.position);
            wl.spotAngle = 120f; wl.innerSpotAngle = 60f; wl.range = 11f; wl.shadows = LightShadows.None;
            atmos.windowLight = wl;

            // corridor
            var corLights = new System.Collections.Generic.List<Light>();
            for (int i = 0; i < 3; i++)
            {
                var lamp = World.T("CorridorLamp" + i);
                // If the lamp object exists, the light sits 0.15 m below it; otherwise it falls
                // back to a fixed row, for example i = 2 gives (4.5, 2.45, -5.2).
                Vector3 lp = lamp != null ? lamp.position + Vector3.down * 0.15f : new Vector3(-4.5f + 4.5f * i, 2.45f, -5.2f);
                // Only the middle light is nudged: 0.05 m lower and 0.42 m further along z.
                if (i == 1) lp += new Vector3(0f, -0.05f, 0.42f);
                corLights.Add(Point(group, "CorridorLight" + i, lp, 5.5f, 1.6f, new Color(0.86f, 0.95f, 0.8f)));
            }
            atmos.corridorLights = corLights.ToArray();
            atmos.exitLight = Point(group, "ExitLight", new Vector3(-6.75f, 2.3f, -5.2f), 4.5f, 0.9f, new Color(1f, 0.2f, 0.15f));
            // atmos is passed in with its corridorLights and exitLight already assigned above.
            corridor.Initialize(World.T("ElevatorDoors"), atmos, Hud.I.pixel, Hud.I);

            // key-through-lockhole visibility
            var dgl = new GameObject("DoorGapLight").AddComponent<Light>();
            dgl.transform.SetParent(group, false);
            dgl.type = LightType.Spot;
            dgl.transform.position = new Vector3(0f, 0.12f, -4.3f);
            // Sits 0.12 m above the floor and points up toward (0, 1.45, -5.2); it starts disabled
            // and is handed to Atmos.
            dgl.transform.rotation = Quaternion.LookRotation(new Vector3(0f, 1.45f, -5.2f) - dgl.transform.position);
            dgl.spotAngle = 75f; dgl.range = 4f; dgl.intensity = 3.2f; dgl.color = new Color(1f, 0.92f, 0.78f);
            dgl.enabled = false;
            atmos.doorGapLight = dgl;

            // Swaps the lamp material on each of the three corridor lamp objects; a missing object
            // is skipped inside SwapMat.
            foreach (var n in new[] { "CorridorLamp0", "CorridorLamp1", "CorridorLamp2" })
                SwapMat(n, "WL_Lamp", "WL_LampCorridor");

            // --------------------------- Systems --------------------------------
            peep.Build();
            journal.Build(headT);

            // flood water far below the apartment block
            flood = new GameObject("FloodWater");
            // 30 by 20 cells give 31 × 21 = 651 vertices and 1200 triangles over 1500 m by 950 m.
            flood.AddComponent<MeshFilter>().sharedMesh = Plane(1500f, 950f, 30, 20);
            var fr = flood.AddComponent<MeshRenderer>();
            fr.sharedMaterial = Library.Mat("WL_FloodWater");
            flood.transform.position = new Vector3(0f, -29f, 480f);

            // rain arcs: seen through the window indoors, and around the view outdoors.
            var rainMat = Library.Mat("WL_Rain");
            var windowRainCenter = new Vector3(-1.75f, 0f, 3.72f);
            // Emptied first so a second Build does not keep references to the previous scene's
            // rain objects and materials.
            windowRain.Clear();
            outdoorRain.Clear();
            rainMats.Clear();
            // RainArc arguments are radius, bottom and top height relative to the centre, density,
            // speed and colour; span defaults to 95 degrees.
            windowRain.Add(RainArc(rainMat, "Rain1", windowRainCenter, 8.3f, -15f, 15f, 3.2f, 9f, new Color(0.60f, 0.66f, 0.76f, 0.15f)));
            windowRain.Add(RainArc(rainMat, "Rain2", windowRainCenter, 31.3f, -42f, 40f, 1.2f, 11f, new Color(0.58f, 0.64f, 0.74f, 0.15f)));
            // Outdoor arcs span the full circle and follow the player's head; hidden until outdoors.
            outdoorRain.Add(RainArc(rainMat, "RainNear", Vector3.zero, 5.5f, -8f, 14f, 3.2f, 9f, new Color(0.60f, 0.66f, 0.76f, 0.15f), 180f));
            outdoorRain.Add(RainArc(rainMat, "RainFar", Vector3.zero, 22f, -20f, 30f, 1.4f, 11f, new Color(0.58f, 0.64f, 0.74f, 0.15f), 180f));
            foreach (var g in outdoorRain)
            {
                g.AddComponent<FollowView>();
                // An inactive object runs no LateUpdate, so FollowView does nothing until
                // Outdoors(true) activates the arc.
                g.SetActive(false);
            }

            // --------------------------- Spot manifest --------------------------
            string[] spots = new[]
            {
                "KitchenCabinet", "Fridge", "Sideboard", "HallCloset", "MedicineCabinet",
                "Nightstand", "Desk", "Bookshelf", "KitchenTable", "Bed", "Wardrobe", "Chair1", "Chair2",
                "CoffeeTable", "BedroomDoor", "BathroomDoor", "FrontDoor", "WindowGlass",
                "Phone", "Radio", "PhotoFrame", "WallClock", "Bathtub", "Mattress",
            };
            foreach (var s in spots)
            {
                var go = World.G(s);
                // Missing objects are logged and skipped, so the rest of the list still gets set
                // up.
                if (go == null) { Debug.LogWarning("[Setup] missing spot object " + s); continue; }
                var sp = go.AddComponent<Spot>();
                sp.id = s;
                // An object with no collider of any kind gets a BoxCollider sized by Unity to its
                // renderer bounds.
                if (go.GetComponent<Collider>() == null) go.AddComponent<BoxCollider>();
                if (s == "WallClock") sp.reach = 2.6f;
                if (s == "FrontDoor")
                {
                    // the door frame counts as the front door too
                    var frame = World.G("FrontDoorFrame");
                    // The frame only gets a Spot if it has none yet, and it uses the id
                    // "FrontDoor" so both objects count as the same spot.
                    if (frame != null && frame.GetComponent<Spot>() == null)
                    {
                        var fs = frame.AddComponent<Spot>();
                        fs.id = "FrontDoor";
                    }
                }
                if (s == "Phone" || s == "PhotoFrame")
                {
                    var box = go.GetComponent<BoxCollider>();
                    // Grows the box by 0.12 m on each axis. This happens only when the collider is
                    // a BoxCollider, whether it was there before or added above; other collider
                    // types keep their size.
                    if (box) box.size += new Vector3(0.12f, 0.12f, 0.12f);
                }
            }
        }

        /// <summary>
        /// Places an unshadowed point light at a world position under the given parent and returns
        /// it.
        /// </summary>
        static Light Point(Transform parent, string name, Vector3 pos, float range, float intensity, Color c)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            // The parent is set first without keeping the world position, then the world position
            // is assigned, so pos is world space whatever the parent.
            go.transform.position = pos;
            var l = go.AddComponent<Light>();
            l.type = LightType.Point; l.range = range; l.intensity = intensity; l.color = c; l.shadows = LightShadows.None;
            return l;
        }

        // Repaint every material slot that starts with `from` (e.g. "WL_Lamp") with `to`
        // ("WL_LampCorridor").
        public static void SwapMat(string objName, string from, string to)
        {
            var go = World.G(objName);
            // A missing object or renderer makes this a silent no-op.
            if (go == null) return;
            var r = go.GetComponent<Renderer>();
            if (r == null) return;
            var mats = r.sharedMaterials;
            var next = Library.Mat(to);
            for (int i = 0; i < mats.Length; i++)
                if (mats[i] && mats[i].name.StartsWith(from) && next) mats[i] = next;
            r.sharedMaterials = mats;
        }

        // Switch between the window rain (indoors) and the outdoor rain.
        public static void Outdoors(bool on)
        {
            // The truthiness check skips entries that Unity has already destroyed.
            foreach (var g in windowRain) if (g) g.SetActive(!on);
            foreach (var g in outdoorRain) if (g) g.SetActive(on);
        }

        /// <summary>
        /// Holds every material RainArc creates, window and outdoor, in creation order; Build
        /// clears it before adding new ones.
        /// </summary>
        public static readonly System.Collections.Generic.List<Material> rainMats = new System.Collections.Generic.List<Material>();
        static readonly System.Collections.Generic.List<GameObject> windowRain = new System.Collections.Generic.List<GameObject>();
        static readonly System.Collections.Generic.List<GameObject> outdoorRain = new System.Collections.Generic.List<GameObject>();

        // Rain sheet along an arc (radius r around `center`, spanning -span..span degrees).
        // UVs in metres along the arc.
        static GameObject RainArc(Material baseMat, string name, Vector3 center, float r, float y0, float y1,
                                  float density, float speed, Color c, float span = 95f)
        {
            // Segment count scales with the span to keep about 32 segments per 95 degrees, so 95
            // gives 32 and 180 gives 61.
            int parts = Mathf.CeilToInt(32f * span / 95f);
            var mesh = new Mesh { name = name };
            var v = new System.Collections.Generic.List<Vector3>();
            var u = new System.Collections.Generic.List<Vector2>();
            var t = new System.Collections.Generic.List<int>();
            for (int i = 0; i <= parts; i++)
            {
                // Angles run evenly from -span to +span degrees, so the arc is symmetric about the
                // +z direction from the centre.
                float a = Mathf.Deg2Rad * Mathf.Lerp(-span, span, i / (float)parts);
                var radial = new Vector3(Mathf.Sin(a) * r, 0f, Mathf.Cos(a) * r);
                // Arc length in metres from the middle of the arc, negative on one side; this
                // becomes the horizontal UV.
                float arc = a * r;
                v.Add(new Vector3(radial.x, y0, radial.z)); u.Add(new Vector2(arc, 0f));
                // Each column adds a bottom vertex (v = 0) at y0 and a top vertex (v = 1) at y1,
                // so vertex 2i is bottom and 2i + 1 is top.
                v.Add(new Vector3(radial.x, y1, radial.z)); u.Add(new Vector2(arc, 1f));
                if (i > 0)
                {
                    int k = i * 2;
                    // Joins the previous column (k - 2, k - 1) to the current one (k, k + 1); for
                    // i = 1 this yields 0,1,3 and 0,3,2.
                    t.AddRange(new[] { k - 2, k - 1, k + 1, k - 2, k + 1, k });
                }
            }
            mesh.SetVertices(v); mesh.SetUVs(0, u); mesh.SetTriangles(t, 0);
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            // Vertices are relative to the object, so placing it at center puts the arc around
            // that point with y0 and y1 relative to its height.
            var go = new GameObject(name) { transform = { position = center } };
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            // Each arc gets its own material copy so its density, speed and colour do not change
            // the base material or the other arcs.
            var mat = new Material(baseMat);
            mat.SetFloat("_Density", density); mat.SetFloat("_Speed", speed); mat.SetColor("_Color", c);
            rainMats.Add(mat);
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return go;
        }

        /// <summary>
        /// Builds a w by h quad centred on the origin in the XY plane, with UVs from 0 to 1 and two
        /// triangles.
        /// </summary>
        static Mesh Quad(float w, float h)
        {
            var m = new Mesh();
            m.vertices = new[] { new Vector3(-w / 2, -h / 2, 0), new Vector3(w / 2, -h / 2, 0), new Vector3(w / 2, h / 2, 0), new Vector3(-w / 2, h / 2, 0) };
            m.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
            m.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            m.RecalculateNormals(); m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Grid of (nx + 1) × (nz + 1) vertices at y = 0, centred on the origin, w wide along x and
        /// d deep along z.
        /// </summary>
        public static Mesh Plane(float w, float d, int nx, int nz)
        {
            var m = new Mesh();
            var v = new System.Collections.Generic.List<Vector3>();
            var u = new System.Collections.Generic.List<Vector2>();
            var t = new System.Collections.Generic.List<int>();
            for (int z = 0; z <= nz; z++)
                for (int x = 0; x <= nx; x++)
                {
                    float fx = x / (float)nx, fz = z / (float)nz;
                    v.Add(new Vector3((fx - 0.5f) * w, 0, (fz - 0.5f) * d));
                    // v is scaled by d / w so texels stay square; for 1500 by 950, u runs 0 to 1
                    // and v runs 0 to about 0.633.
                    u.Add(new Vector2(fx, fz * d / w));
                }
            for (int z = 0; z < nz; z++)
                for (int x = 0; x < nx; x++)
                {
                    // Index of the cell's corner at row z and column x; i + nx + 1 is the vertex
                    // one row up.
                    int i = z * (nx + 1) + x;
                    t.Add(i); t.Add(i + nx + 1); t.Add(i + 1);
                    t.Add(i + 1); t.Add(i + nx + 1); t.Add(i + nx + 2);
                }
            // 32-bit indices lift the 65535-vertex limit of the 16-bit default, for large nx and
            // nz.
            m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m.SetVertices(v); m.SetUVs(0, u); m.SetTriangles(t, 0);
            m.RecalculateNormals(); m.RecalculateBounds();
            return m;
        }
    }

    // Keeps the outdoor rain shells centred on the player's head so their radius never changes.
    public class FollowView : MonoBehaviour
    {
        /// <summary>
        /// LateUpdate runs after every Update in the frame, so the head position read here already
        /// reflects any movement made in Update that frame.
        /// </summary>
        void LateUpdate()
        {
            var p = PlayerController.I;
            // Stays put while there is no player instance or head.
            if (p == null || p.head == null) return;
            transform.position = p.head.position;
        }
    }
}
