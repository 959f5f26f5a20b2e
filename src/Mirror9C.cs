using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Waterline
{
    /// A small room built 600 metres under the map's floor, so nobody can walk into it.
    /// Its own camera renders it into a RenderTexture that is shown on a monitor.
    /// The room is one fixed set; each day re-dresses it.
    public class Mirror9C : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so the last instance to wake wins.
        /// </summary>
        public static Mirror9C I;

        /// <summary>
        /// The mirror camera and its lights only see this layer. Anything added to the room must be
        /// put on it or it will not show.
        /// </summary>
        public const int Layer = 30;

        static readonly Vector3 O = new Vector3(0, -600, 0);

        // Floor height of the room, in true metres.
        const float FloorY = -3f;

        // The camera sits outside the front window, looking in.
        static readonly Vector3 CamPos = new Vector3(-2.35f, -0.6f, 4.95f);
        static readonly Vector3 CamLook = new Vector3(-2.45f, -1.7f, 3.55f);

        public RenderTexture rt;
        Camera cam;
        Transform root, dayRoot;
        Transform signT, bucketT, ropeT;
        TextMesh signText;
        GameObject hollis, thing;
        GameObject glassLeft, glassRight, radiator;
        Light inside, outside, face;
        bool built;

        const float PaneX = -2.55f;   // the face behind the glass, as the camera sees it

        GameObject signArms;

        readonly List<Material> mats = new List<Material>();

        void Awake() { I = this; }

        /// <summary>
        /// True-metre room coordinates are turned into world positions by adding O.
        /// </summary>
        static Vector3 P(float x, float y, float z) => new Vector3(x, y, z) + O;

        Material Mat(string name, Vector2 tiling)
        {
            var src = Library.Mat(name);
            if (!src) return null;
            // Each box gets its own copy of the library material, so tiling and the glass tint
            // below never reach the shared one.
            var m = new Material(src);
            if (m.HasProperty("_BaseMap")) m.SetTextureScale("_BaseMap", tiling);
            mats.Add(m);
            return m;
        }

        // true-metre min/max.
        GameObject Box(string name, Vector3 min, Vector3 max, string mat, float rep = 1, Transform parent = null)
        {
            var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Destroy(g.GetComponent<Collider>());
            g.name = name;
            g.transform.SetParent(parent ? parent : root, false);
            var sz = max - min;
            g.transform.position = P(0, 0, 0) + (min + max) * 0.5f;
            // Size goes straight into localScale, so this holds only while the parent sits at the
            // origin with unit scale, as root and dayRoot do.
            g.transform.localScale = sz;
            var dims = new List<float> { sz.x, sz.y, sz.z };
            dims.Sort();
            // Tiling repeats the texture every `rep` metres along the box's two longest sides and
            // ignores its thickness. For the floor (6.5 x 0.1 x 3.5, rep 1.6) the sorted sizes are
            // 0.1, 3.5, 6.5, so tiling is (4.06, 2.19).
            g.GetComponent<Renderer>().sharedMaterial = Mat(mat, new Vector2(dims[2] / rep, dims[1] / rep));
            g.layer = Layer;
            return g;
        }

        static void SetLayer(GameObject g)
        {
            foreach (var t in g.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = Layer;
        }

        // Clone the world's prefab under O and move it to its true-metre place.
        GameObject CloneFurniture(string name, Vector3 truePos, float yaw, Transform parent)
        {
            var src = World.G(name);
            if (!src) return null;
            var f = Instantiate(src, parent);
            f.name = "9C_" + name;
            // Only the look is wanted under O. The copy's Spot and Collider components are
            // removed.
            foreach (var sp in f.GetComponentsInChildren<Spot>(true)) Destroy(sp);
            foreach (var c in f.GetComponentsInChildren<Collider>(true)) Destroy(c);
            f.transform.position = truePos + O;
            // Sets a world rotation, so any rotation on the prefab is replaced by the yaw alone.
            f.transform.rotation = Quaternion.Euler(0, yaw, 0);
            // Activates the copy even when the source prefab is inactive.
            f.SetActive(true);
            SetLayer(f);
            return f;
        }

        Light MakeLight(string name, Vector3 truePos, float range, Color c, float intensity)
        {
            var l = new GameObject(name).AddComponent<Light>();
            l.transform.SetParent(root, false);
            l.transform.position = truePos + O;
            l.type = LightType.Point;
            l.range = range;
            l.color = c;
            l.intensity = intensity;
            l.shadows = LightShadows.None;
            l.cullingMask = 1 << Layer;   // the room is lit, the world is not
            return l;
        }

        // The empty room. Built once; every day clears the copies inside it.
        public void Build()
        {
            // Safe to call again. Stage and Rendering both call it before touching the camera or
            // lights.
            if (built) return;
            built = true;
            root = new GameObject("Mirror9C").transform;

            // The room, in true metres.
            // x runs -5.0 to +1.5, z from the back wall (0.5) to the window (4.0), y is up; the floor is at -3.
            Box("Floor",   new Vector3(-5.0f, -3.1f, 0.5f), new Vector3(1.5f, FloorY, 4f),       "WL_FloorWood", 1.6f);
            Box("Ceiling", new Vector3(-5.0f, -0.3f, 0.5f), new Vector3(1.5f, -0.2f, 4f), "WL_Ceiling", 2f);
            Box("BackWall", new Vector3(-5.0f, FloorY, 0.4f), new Vector3(1.5f, -0.3f, 0.5f), "WL_Wallpaper", 1.25f);
            Box("WallL",    new Vector3(-5.1f, FloorY, 0.5f), new Vector3(-5f, -0.3f, 4f),   "WL_Wallpaper", 1.25f);
            Box("WallR",    new Vector3(1.5f, FloorY, 0.5f),  new Vector3(1.6f, -0.3f, 4f),  "WL_Wallpaper", 1.25f);

            // The front wall, with the window in it. z 4.0 is the plane of the window panes.
            Box("FacadeL",     new Vector3(-5.2f, -3.6f, 4.0f), new Vector3(-3.35f, 0.4f, 4.2f), "WL_Exterior", 4f);
            Box("FacadeR",     new Vector3(-0.15f, -3.6f, 4.0f), new Vector3(1.7f, 0.4f, 4.2f),  "WL_Exterior", 4f);
            Box("FacadeBelow", new Vector3(-3.35f, -3.6f, 4.0f), new Vector3(-0.15f, -2.2f, 4.2f), "WL_Exterior", 4f);
            Box("FacadeAbove", new Vector3(-3.35f, -0.7f, 4.0f), new Vector3(-0.15f, 0.4f, 4.2f), "WL_Exterior", 4f);
            Box("SillOut",     new Vector3(-3.40f, -2.24f, 4.2f), new Vector3(-0.10f, -2.2f, 4.32f), "WL_Concrete");

            // The window: two panes in one frame, split by a centre mullion.
            // The glass sits in the middle of the frame's depth.
            foreach (var f in new[] {
                (new Vector3(-3.35f, -2.20f, 4.00f), new Vector3(-3.27f, -0.70f, 4.2f)),
                (new Vector3(-0.23f, -2.20f, 4.00f), new Vector3(-0.15f, -0.70f, 4.2f)),
                (new Vector3(-3.35f, -0.78f, 4.00f), new Vector3(-0.15f, -0.70f, 4.2f)),
                (new Vector3(-3.35f, -2.20f, 4.00f), new Vector3(-0.15f, -2.14f, 4.2f)),
                (new Vector3(-1.78f, -2.20f, 4.06f), new Vector3(-1.72f, -0.70f, 4.14f))
            })
                Box("Frame", f.Item1, f.Item2, "WL_White", 0.5f);
            // They stand in for the real room's glass, which is in world space and
            // has no business being in the mirror too.
            glassLeft = Box("GlassL", new Vector3(-3.27f, -2.14f, 4.098f), new Vector3(-1.78f, -0.78f, 4.102f), "WL_Glass_Out");
            // Each pane fills the space between an outer frame and the mullion at x -1.78 / -1.72.
            // Moving the frame means moving the glass too.
            glassRight = Box("GlassR", new Vector3(-1.72f, -2.14f, 4.098f), new Vector3(-0.23f, -0.78f, 4.102f), "WL_Glass_Out");
            foreach (var g in new[] { glassLeft, glassRight })
            {
                // This is the per-box copy made by Mat, so the tint applies to these two panes
                // only.
                var gm = g.GetComponent<Renderer>().sharedMaterial;
                gm.SetColor("_BaseColor", new Color(0.32f, 0.38f, 0.45f, 0.08f));
                gm.SetFloat("_Streaks", 0.5f);   // rain on them
            }
            // Inside ledge.
            Box("SillIn", new Vector3(-3.43f, -2.24f, 3.82f), new Vector3(-0.07f, -2.18f, 4.02f), "WL_White", 0.5f);

            // The radiator under the window. Hidden on day 06.
            radiator = Box("Radiator", new Vector3(-2.6f, -2.85f, 3.86f), new Vector3(-0.9f, -2.3f, 3.98f), "WL_Radiator", 0.5f);

            // Furniture, cloned from the real room.
            var furn = new GameObject("Furniture").transform;
            furn.SetParent(root, false);
            CloneFurniture("Armchair",    new Vector3(-3.0f, FloorY, 2.4f), 35, furn);
            CloneFurniture("FloorLamp",   new Vector3(-0.5f, FloorY, 3.55f), 0, furn);
            CloneFurniture("Bookshelf",   new Vector3(-4.83f, FloorY, 2.0f), 0, furn);
            // Flat layers are stacked a few millimetres apart to keep them from flickering into
            // each other: floor -3, rug -2.994, puddles -2.988, floor signs -2.98.
            CloneFurniture("Rug",         new Vector3(-2.2f, -2.994f, 2.3f), 0, furn);
            CloneFurniture("CoffeeTable", new Vector3(-2.4f, FloorY, 2.9f), 10, furn);

            outside = MakeLight("Daylight", new Vector3(-2.4f, -0.3f, 5.3f), 5.5f, new Color(0.74f, 0.80f, 0.88f), 2.2f);
            inside  = MakeLight("Inside",   new Vector3(-2.2f, -1f, 2.8f),   5f,   new Color(1f, 0.82f, 0.62f), 1.4f);
            face    = MakeLight("FaceLight", new Vector3(-2.5f, -1.05f, 4.35f), 1.5f, new Color(0.66f, 0.80f, 0.78f), 1f);
            // Only day 06 turns this on.
            face.enabled = false;

            var rainMat = Library.Mat("WL_Rain");

            // 480x360 with point filtering keeps the monitor image blocky. 16 is the depth
            // buffer's bit count.
            rt = new RenderTexture(480, 360, 16) { filterMode = FilterMode.Point, name = "MirrorRT" };
            var camGo = new GameObject("MirrorCam");
            camGo.transform.SetParent(root, false);
            cam = camGo.AddComponent<Camera>();
            SetCam(CamPos, CamLook, 55);
            cam.nearClipPlane = 0.05f;
            cam.farClipPlane = 30f;
            cam.cullingMask = 1 << Layer;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.16f, 0.17f, 0.20f);
            cam.targetTexture = rt;
            // Stays off until Rendering is set, so the room costs nothing while it is not shown.
            cam.enabled = false;
            // Catches everything created above that was not layered yet.
            SetLayer(root.gameObject);
        }

        public bool Rendering
        {
            set { Build(); cam.enabled = value; }
        }

        public void SetCam(Vector3 truePos, Vector3 trueTarget, float fov)
        {
            cam.transform.position = truePos + O;
            cam.transform.LookAt(trueTarget + O);
            cam.fieldOfView = fov;
        }

        // Over `dur` seconds, move the field of view to `toFov`.
        public IEnumerator Zoom(float toFov, float dur)
        {
            var f0 = cam.fieldOfView;
            // When dur <= 0 the loop is skipped and the final line sets toFov at once.
            for (float t = 0; t < dur; t += Time.deltaTime)
            {
                cam.fieldOfView = Mathf.Lerp(f0, toFov, Mathf.SmoothStep(0, 1, t / dur));
                yield return null;
            }
            cam.fieldOfView = toFov;
        }

        void ClearDay()
        {
            if (dayRoot) Destroy(dayRoot.gameObject);
            dayRoot = new GameObject("Day").transform;
            dayRoot.SetParent(root, false);
            // Cleared at once, because Destroy only takes effect at the end of the frame.
            // Coroutines and the next Bucket call then see no objects from the old day.
            hollis = null; thing = null; signT = null; signText = null;
            bucketT = null; ropeT = null; signArms = null;
            // Everything a day changes on the fixed set must be put back here. Lights are reset in
            // Stage instead.
            glassLeft.SetActive(true);   // day 07 and OpenWindow hide the left pane
            glassRight.SetActive(true);
            radiator.SetActive(true);    // hidden on day 06
            var arm = root.Find("Furniture/9C_Armchair");   // day 06 tips this over
            // Must match the yaw the armchair is cloned with in Build.
            if (arm) arm.rotation = Quaternion.Euler(0, 35f, 0);
        }

        // Hollis with the day's mutation on it, optionally with another head material.
        GameObject Hollis(int stage, string face, Vector3 truePos, float yaw, float lean)
        {
            var g = Library.Spawn("Char_Hollis", dayRoot);
            if (!g) return null;
            g.transform.position = truePos + O;
            g.transform.rotation = Quaternion.Euler(lean, yaw, 0);
            Mutation.Apply(g, "Hollis", stage, stage >= 2 ? 0.8f : 0f);
            if (face != null)
            {
                var m = Library.Mat(face);
                foreach (var r in g.GetComponentsInChildren<Renderer>(true))
                {
                    var m2 = r.sharedMaterials;
                    // sharedMaterials hands back a copy of the array, so it has to be assigned
                    // back.
                    for (int i = 0; i < m2.Length; i++) if (m2[i] && m2[i].name.StartsWith("WL_Head_")) m2[i] = m;
                    r.sharedMaterials = m2;
                }
            }
            SetLayer(g);
            return g;
        }

        // A card of text in his hand.
        void HoldSign(GameObject who, string text)
        {
            // Raise the arm before parenting to it - the sign lives in its local frame.
            foreach (var arm in new[] { "_ArmL", "_ArmR" })
            {
                var t = Mutation.Find(who.transform, arm);
                if (!t || t.name.Contains("Sock")) continue;
                // Transforms whose name contains "Sock" are skipped, here and in SetArms, so both
                // pose the same arms.
                t.localRotation = Quaternion.Euler(ArmsUp, 0, 0);
            }
            var s = new GameObject("Sign").transform;
            s.SetParent(who.transform, false);
            // Held out in front of him, tilted up.
            s.localPosition = new Vector3(0, 1.05f, 0.40f);
            s.localRotation = Quaternion.Euler(-48f, 0, 0);
            var board = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Destroy(board.GetComponent<Collider>());
            board.transform.SetParent(s, false);
            // Board is 0.78 x 0.54 m and 1 cm thick. Text at ±0.0065 sits 1.5 mm off either face.
            board.transform.localScale = new Vector3(0.78f, 0.54f, 0.01f);
            board.GetComponent<Renderer>().sharedMaterial = SignMat();
            MakeSignText(s, text, 0.0065f);
            var wrist = Mutation.Find(who.transform, "_ArmR");
            // The world pose is kept while moving onto the wrist. The sign was placed with the arm
            // already raised, and from here on it follows the arm.
            if (wrist && !wrist.name.Contains("Sock")) s.SetParent(wrist, true);
            signArms = who;
            signT = s;
            // Layers the new board and text too.
            SetLayer(who);
        }

        Material signMat;

        // --- the sign arm --------------------------------------------------
        const float ArmsUp = -78f;   // holding the sign up
        const float ArmsDown = -8f;  // lowered to change it

        // Pose the arm(s) a rig is holding the sign with.
        void SetArms(GameObject who, float angle)
        {
            if (!who) return;
            foreach (var arm in new[] { "_ArmL", "_ArmR" })
            {
                var t = Mutation.Find(who.transform, arm);
                if (t && !t.name.Contains("Sock")) t.localRotation = Quaternion.Euler(angle, 0, 0);
            }
        }

        // The sign's text, `z` off the board's centre.
        void MakeSignText(Transform sign, string text, float z)
        {
            var tgo = new GameObject("Text");
            tgo.transform.SetParent(sign, false);
            tgo.transform.localPosition = new Vector3(0, 0, z);
            tgo.transform.localScale = Vector3.one;
            // signText always points at the text made last. FloorSign clears it afterwards, so a
            // held sign made before a floor sign on the same day would lose its link.
            signText = tgo.AddComponent<TextMesh>();
            signText.font = Hud.I.pixel;
            signText.fontSize = 64;
            signText.characterSize = 0.014f;
            signText.anchor = TextAnchor.MiddleCenter;
            signText.alignment = TextAlignment.Center;
            signText.lineSpacing = 0.9f;
            signText.color = new Color(0.02f, 0.02f, 0.02f);
            signText.text = Loc.T(text);
            tgo.GetComponent<MeshRenderer>().sharedMaterial = Hud.I.pixel.material;
            tgo.layer = Layer;
        }

        Material SignMat()
        {
            // One cardboard material is shared by every sign on every day. It is not in `mats`.
            if (signMat) return signMat;
            signMat = new Material(Library.Mat("WL_Cardboard"));
            signMat.SetFloat("_Unlit", 0.45f);   // dim lit, made to carry words
            return signMat;
        }

        public void SetSign(string text)
        {
            if (signText) signText.text = Loc.T(text);
        }

        // Night version of day 04/05: dim daylight, a warm lamp moved toward the window.
        public void StageNight(int night, GameState s)
        {
            // A night of 5 or more uses day 05's set. Anything lower, including 0, uses day 04's.
            Stage(night >= 5 ? 5 : 4, s);
            // These overrides must come after Stage, which resets the lights.
            outside.intensity = 0.35f;
            outside.color = new Color(0.42f, 0.5f, 0.62f);
            inside.intensity = night >= 5 ? 0.75f : 1f;
            inside.color = new Color(1f, 0.68f, 0.38f);
            inside.range = 3.6f;
            inside.transform.position = P(-2.2f, -1.85f, 3.25f);   // out by the window
            SetSign("");
        }

        public void Stage(int day, GameState s)
        {
            Build();
            ClearDay();
            // Undo what StageNight and day 06 change on the lights before the day applies its own
            // values.
            inside.enabled = true;
            outside.intensity = 2.2f;
            face.enabled = false;
            inside.range = 5f;
            inside.transform.position = P(-2.2f, -1, 2.8f);

            outside.color = new Color(0.74f, 0.80f, 0.88f);

            switch (day)
            {
                case 4: // lit room, Hollis at the window with a sign
                    SetCam(CamPos, CamLook, 55);
                    inside.intensity = 1.4f;
                    inside.color = new Color(1f, 0.82f, 0.62f);
                    hollis = Hollis(0, null, new Vector3(PaneX, FloorY, 3.55f), 0, -10);   // he stands behind the left pane
                    HoldSign(hollis, "");
                    break;

                case 5: // dimmer, and a puddle on the floor
                    SetCam(CamPos, CamLook, 55);
                    inside.intensity = 0.9f;
                    inside.color = new Color(0.9f, 0.8f, 0.66f);
                    hollis = Hollis(1, null, new Vector3(PaneX, FloorY, 3.55f), 0, -10);
                    HoldSign(hollis, "");
                    Puddle(new Vector3(-2.6f, -2.988f, 2.4f), 1.6f);
                    break;

                case 6: // close on the window, lamp off, a sign on the floor
                    SetCam(new Vector3(-2.5f, -0.9f, 4.35f), new Vector3(-2.5f, -1.6f, 3.55f), 54);
                    face.enabled = true;
                    radiator.SetActive(false);
                    inside.enabled = false;
                    outside.intensity = 0.9f;
                    Puddle(new Vector3(-2f, -2.988f, 3f), 2.4f);
                    FloorSign("KNOCK IF YOU\nNEED ME\n3 + 3", new Vector3(-1.2f, -2.98f, 3.3f), 20);
                    // the armchair is knocked over
                    var arm = root.Find("Furniture/9C_Armchair");
                    // Keeps the clone's 35° yaw and rolls it 82° onto its side. ClearDay stands it
                    // up again.
                    if (arm) arm.rotation = Quaternion.Euler(0, 35f, 82f);
                    // Bigger, under the floor until it rises.
                    thing = Hollis(3, null, new Vector3(-2.5f, -4.25f, 4f), 0, -15);
                    if (thing) thing.transform.localScale = Vector3.one * 1.08f;
                    break;

                case 7: // the left pane caved in, the room is open to the rain
                    // high outside, looking down
                    SetCam(new Vector3(-2.45f, 0.1f, 5.1f), new Vector3(-2.45f, -1.5f, 4f), 56);
                    inside.intensity = 0.2f;
                    inside.color = new Color(0.5f, 0.62f, 0.66f);
                    outside.intensity = 1.2f;
                    // The left pane is gone.
                    glassLeft.SetActive(false);
                    Puddle(new Vector3(-2f, -2.988f, 2.6f), 3.6f);
                    FloorSign("KNOCK IF YOU\nNEED ME\n3 + 3", new Vector3(-2.4f, -2.98f, 2.9f), -35);
                    // handprints up the outside wall
                    var prints = new float[,] { { -2.6f, -0.62f }, { -2.15f, -0.42f }, { -2.5f, -0.18f }, { -2.05f, 0.05f }, { -2.4f, 0.28f }, { -2f, 0.5f }, { -2.35f, 0.72f } };
                    for (int i = 0; i < prints.GetLength(0); i++)
                        Handprint(new Vector3(prints[i, 0], prints[i, 1], 4.204f), i * 23 - 20);
                    Box("Flood", new Vector3(-8f, -3.5f, 4.2f), new Vector3(6f, -3.4f, 12f), "WL_FloodWater", 6f, dayRoot).layer = Layer;
                    break;
            }
            SetLayer(dayRoot.gameObject);
        }

        void Puddle(Vector3 truePos, float size)
        {
            var g = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Destroy(g.GetComponent<Collider>());
            g.name = "Puddle";
            g.transform.SetParent(dayRoot, false);
            g.transform.position = truePos + O;
            // Laid flat facing up. A size of 1.6 gives a 1.6 x 1.12 m puddle.
            g.transform.rotation = Quaternion.Euler(90, 0, 0);
            g.transform.localScale = new Vector3(size, size * 0.7f, 1);
            g.GetComponent<Renderer>().sharedMaterial = Library.Mat("WL_WaterIndoor");
            g.layer = Layer;
        }

        void FloorSign(string text, Vector3 truePos, float yaw)
        {
            var s = new GameObject("FloorSign").transform;
            s.SetParent(dayRoot, false);
            s.position = truePos + O;
            s.rotation = Quaternion.Euler(90, yaw, 0);
            var board = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Destroy(board.GetComponent<Collider>());
            board.transform.SetParent(s, false);
            board.transform.localScale = new Vector3(0.78f, 0.54f, 0.01f);
            board.GetComponent<Renderer>().sharedMaterial = SignMat();
            // The text goes on the board's -z face. The 90° tilt in `s` turns that face upward.
            MakeSignText(s, text, -0.0065f);
            signText.transform.localRotation = Quaternion.Euler(0, 180, 0);   // a floor card is read from above
            signText = null;              // not the sign that NextSign changes
        }

        // A handprint pressed on the outside of the window wall.
        void Handprint(Vector3 truePos, float rot)
        {
            var g = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Destroy(g.GetComponent<Collider>());
            g.name = "Handprint";
            g.transform.SetParent(dayRoot, false);
            g.transform.position = truePos + O;
            // A quad faces -z. The 180° yaw turns it outward, toward a camera outside the wall.
            g.transform.rotation = Quaternion.Euler(0, 180, rot);
            g.transform.localScale = new Vector3(0.26f, 0.26f, 1);
            g.GetComponent<Renderer>().sharedMaterial = Library.Mat("WL_Decal");
            g.layer = Layer;
        }

        /// <summary>
        /// Lower or raise a bucket on a rope outside the window. The bucket and rope
        /// are spawned once per day and reused.
        /// </summary>
        public IEnumerator Bucket(bool down, float dur)
        {
            // Made once per day. ClearDay clears bucketT, so the next day spawns a fresh one.
            if (bucketT == null)
            {
                var b = Library.Spawn("Prop_Bucket", dayRoot);
                // Three shades of dark grey on one object reads as baked shading.
                // One shade: the rubber tread and the scoop are the same.
                foreach (var r in b.GetComponentsInChildren<Renderer>())
                {
                    var ms = r.sharedMaterials;
                    for (int i = 0; i < ms.Length; i++)
                        if (ms[i] && ms[i].name.StartsWith("WL_MetalDark")) ms[i] = Library.Mat("WL_Metal");
                    r.sharedMaterials = ms;
                }
                bucketT = b.transform;
                var rope = GameObject.CreatePrimitive(PrimitiveType.Cube);   // the rope, stretched
                Destroy(rope.GetComponent<Collider>());
                rope.transform.SetParent(dayRoot, false);
                rope.GetComponent<Renderer>().sharedMaterial = Library.Mat("WL_Paper");
                ropeT = rope.transform;
                // Re-layers dayRoot so the new bucket and rope reach the mirror camera.
                SetLayer(dayRoot.gameObject);
            }
            Sfx.Play("rope_bucket", 0.55f, 1f, true);
            float yTop = 0.4f, yLow = -1.95f;
            float t = 0;
            while (t < dur)
            {
                t += Time.deltaTime;
                float k = Mathf.SmoothStep(0, 1, t / dur);
                float y = down ? Mathf.Lerp(yTop, yLow, k) : Mathf.Lerp(yLow, yTop, k);
                // The swing is a pitch of up to ±6° with half as much roll.
                PlaceBucket(y, Mathf.Sin(t * 3.1f) * 6);
                yield return null;
            }
            // Ends at rest with no swing. A dur of 0 or less jumps straight here.
            PlaceBucket(down ? yLow : yTop, 0);
        }

        // Open the left pane by hiding its glass.
        public void OpenWindow(bool open)
        {
            if (glassLeft) glassLeft.SetActive(!open);
        }

        // Tilt the camera up to above the window. No cut.
        public IEnumerator PanUp(float dur)
        {
            var from = cam.transform.rotation;
            // Aims above the facade top, which is at y 0.4.
            var to = Quaternion.LookRotation(P(-2.35f, 0.7f, 4.2f) - cam.transform.position);
            for (float t = 0; t < dur; t += Time.deltaTime)
            {
                cam.transform.rotation = Quaternion.Slerp(from, to, Mathf.SmoothStep(0, 1, t / dur));
                yield return null;
            }
            cam.transform.rotation = to;
        }

        // --- the bucket ----------------------------------------------------
        // The bucket hangs outside the window at height y; the rope runs from
        // its handle up to a fixed top.
        void PlaceBucket(float y, float swing)
        {
            bucketT.position = P(-2.95f, y, 4.42f);
            bucketT.rotation = Quaternion.Euler(swing, 20, swing * 0.5f);
            const float top = 0.6f;
            ropeT.position = P(-2.95f, (y + 0.32f + top) / 2, 4.42f);
            // The rope runs from the handle, 0.32 above the bucket's origin, up to `top`. At y =
            // -1.95 it is 2.23 long with its centre at -0.515. At y = 0.4 the length would be
            // -0.12, so it is clamped to 0.01 and never turns inside out.
            ropeT.localScale = new Vector3(0.012f, Mathf.Max(0.01f, top - y - 0.32f), 0.012f);
        }

        // Writes the next message: lowers the sign, swaps the text, holds it up again.
        public IEnumerator NextSign(string text)
        {
            // With no held sign the text swaps at once with no arm motion, and SetSign does
            // nothing if there is no text either.
            if (signT == null) { SetSign(text); yield break; }
            if (signT.parent == null || signArms == null) { SetSign(text); yield break; }   // nobody holds it - no arm to lower
            // The sign is parented under his arm, so lowering the arm lowers it.
            for (float t = 0; t < 0.5f; t += Time.deltaTime)
            {
                SetArms(signArms, Mathf.Lerp(ArmsUp, ArmsDown, Mathf.SmoothStep(0, 1, t / 0.5f)));
                yield return null;
            }
            SetArms(signArms, ArmsDown);
            yield return new WaitForSeconds(0.25f);
            // Swapped while the arm is down. The whole change takes about 0.5 + 0.25 + 0.55 = 1.3
            // s.
            SetSign(text);
            for (float t = 0; t < 0.55f; t += Time.deltaTime)
            {
                SetArms(signArms, Mathf.Lerp(ArmsDown, ArmsUp, Mathf.SmoothStep(0, 1, t / 0.55f)));
                yield return null;
            }
            SetArms(signArms, ArmsUp);
        }

        // --- the nods ------------------------------------------------------
        public IEnumerator Nod(int times)
        {
            if (!hollis) yield break;
            var r0 = hollis.transform.rotation;
            for (int i = 0; i < times; i++)
            {
                for (float t = 0; t < 0.5f; t += Time.deltaTime)
                {
                    // One nod lasts 0.5 s and peaks at 9° at 0.25 s. A count of 0 or less leaves
                    // him still.
                    hollis.transform.rotation = r0 * Quaternion.Euler(Mathf.Sin(t / 0.5f * Mathf.PI) * 9, 0, 0);
                    yield return null;
                }
            }
            hollis.transform.rotation = r0;
        }

        // He coughs, head and shoulders moving.
        public IEnumerator Cough(float dur)
        {
            if (!hollis) yield break;
            var r0 = hollis.transform.rotation;
            var p0 = hollis.transform.position;
            for (float t = 0; t < dur; t += Time.deltaTime)
            {
                // Jerks peak about every 0.22 s (π / 14) and fade linearly to nothing by `dur`.
                // The most is 12° forward and 3 cm down.
                float k = Mathf.Abs(Mathf.Sin(t * 14)) * Mathf.Clamp01(1 - t / dur);
                hollis.transform.rotation = r0 * Quaternion.Euler(k * 12, 0, 0);
                hollis.transform.position = p0 + Vector3.down * k * 0.03f;
                yield return null;
            }
            hollis.transform.rotation = r0;
            hollis.transform.position = p0;
        }

        // --- day 06: something rises under the floor -----------------------
        // The thing rises to the window while the camera follows it, then the
        // camera turns onto its face.
        public IEnumerator ThingRises()
        {
            if (!thing) yield break;   // a later day may not have built it
            var tr = thing.transform;
            var low = tr.position;
            var high = P(-2.5f, -2.98f, 4f);
            for (float t = 0; t < 1.7f; t += Time.deltaTime)
            {
                tr.position = Vector3.Lerp(low, high, Mathf.SmoothStep(0, 1, t / 1.7f));
                // Chases a point 1.45 above and 0.3 behind the thing. Slerping by deltaTime * 3
                // each frame makes the lag depend on frame rate.
                cam.transform.rotation = Quaternion.Slerp(cam.transform.rotation, Quaternion.LookRotation((tr.position + Vector3.up * 1.45f + Vector3.back * 0.3f) - cam.transform.position), Time.deltaTime * 3);
                yield return null;
            }
            tr.position = high;
            // Then turn onto its face.
            var face = Mutation.Find(tr, "_SockFace");
            var plane = face ? face.position : tr.position + Vector3.up * 1.5f;
            var r0 = cam.transform.rotation;
            var r1 = Quaternion.LookRotation(plane - cam.transform.position);
            for (float t2 = 0; t2 < 0.35f; t2 += Time.deltaTime)
            {
                cam.transform.rotation = Quaternion.Slerp(r0, r1, t2 / 0.35f);
                yield return null;
            }
            cam.transform.rotation = r1;
        }

        public IEnumerator ThingTilt(float dur)
        {
            if (!thing) yield break;
            var tr = thing.transform;
            var r0 = tr.rotation;
            var p0 = tr.position;
            for (float t = 0; t < dur; t += Time.deltaTime)
            {
                float k = Mathf.SmoothStep(0, 1, t / dur);
                // The pose is not restored. It ends near full tilt: pitch -6°, a ±2.5° roll sway,
                // 6 cm up and 5 cm toward the window.
                tr.rotation = r0 * Quaternion.Euler(-6 * k, 0, 2.5f * Mathf.Sin(t * 2.3f));
                tr.position = p0 + new Vector3(0, 0.06f, 0.05f) * k;
                yield return null;
            }
        }

        public IEnumerator ThingLunge()
        {
            if (!thing) yield break;
            var tr = thing.transform;
            var p0 = tr.position;
            var r0 = tr.rotation;
            for (float t = 0; t < 0.14f; t += Time.deltaTime)
            {
                // There is no final snap, so it stops at the last frame's pose, just short of 22
                // cm up, 10 cm forward and -18° pitch.
                tr.position = p0 + new Vector3(0, 0.22f, 0.1f) * (t / 0.14f);
                tr.rotation = r0 * Quaternion.Euler(-18 * (t / 0.14f), 0, 0);
                yield return null;
            }
            // Held here.
        }
    }
}
