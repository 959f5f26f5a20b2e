/*
 * builds, once and on first need, the stateful scene props (door, window and stock planks, shelf
 * supplies, the floor seep, the leak with its puddle, falling drop and bucket, the mirror rig and
 * the window handprint) and then only shows, hides and moves them when Apply is handed a
 * GameState. Update animates the leak from the flags the last Apply left in leakOn and
 * bucketUnder, and pushes a shared drip age to the puddle and bucket water. Guest models live in
 * three dictionaries keyed by guest id; SyncGuests, PoseGuest and ResetGuest keep them in step,
 * and the "id:stage" key decides when a model is rebuilt. The window frame mesh can be cut and
 * restored, and two queries measure the openings left between the stacked window planks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Waterline
{
    /// <summary>
    /// scene half of the state: the planks on the door and window, the stock,
    /// the seep, the leak and its bucket, the mirror rig, the handprint and the
    /// guests, all set again from the game state on every Apply.
    /// </summary>
    public class StateVisuals : MonoBehaviour
    {
        /// <summary>
        /// set in Awake, so it points at whichever instance woke last.
        /// </summary>
        public static StateVisuals I;

        /// <summary>
        /// one drop per 1.35 seconds; it falls for the first 0.55 of each period and is hidden for
        /// the rest.
        /// </summary>
        const float DripPeriod = 1.35f;
        const float DropFallSeconds = 0.55f;

        /// <summary>
        /// each list is in build order, and Apply shows entry i only while i is below the matching
        /// count in the state, so planks appear from the first one up.
        /// </summary>
        readonly List<GameObject> doorPlanks = new List<GameObject>();
        readonly List<GameObject> windowPlanks = new List<GameObject>();
        readonly List<GameObject> stockPlanks = new List<GameObject>();
        readonly List<GameObject> stockSupplies = new List<GameObject>();
        /// <summary>
        /// the live model per guest id. guestKey holds the "id:stage" it was built for, and
        /// guestModelName the model name it was last spawned from.
        /// </summary>
        readonly Dictionary<string, GameObject> guestModels = new Dictionary<string, GameObject>();
        readonly Dictionary<string, string> guestKey = new Dictionary<string, string>();
        readonly Dictionary<string, string> guestModelName = new Dictionary<string, string>();

        /// <summary>
        /// x is the plank's world height, y its tilt in degrees about z; the sixth plank, at 34
        /// degrees, lies across the other five.
        /// </summary>
        static readonly Vector2[] DoorLayout = new Vector2[]
        {
            new Vector2(0.45f, 8f), new Vector2(0.85f, -10f), new Vector2(1.25f, 6f),
            new Vector2(1.62f, -7f), new Vector2(1.95f, 4f), new Vector2(1.05f, 34f)
        };

        static readonly Vector2[] WindowLayout = new Vector2[]
        {
            new Vector2(1.05f, 3f), new Vector2(1.45f, -2.5f), new Vector2(1.85f, 2f), new Vector2(2.2f, -1.5f)
        };

        public static readonly string[] DismantleNames =
        {
            "Bookshelf", "KitchenTable", "Bed", "Wardrobe", "BedroomDoor",
            "BathroomDoor", "Chair1", "Chair2", "CoffeeTable", "Desk"
        };

        /// <summary>
        /// world spot of the leak root; Apply moves the bucket here while it is under the drip.
        /// </summary>
        public static readonly Vector3 LeakPos = new Vector3(-0.55f, 0f, 2.75f);
        static readonly Vector3 BucketHome = new Vector3(2.55f, 0f, -2.25f);

        /// <summary>
        /// the property id is looked up once, so SetDripAge does not hash the name each frame.
        /// </summary>
        static readonly int DripAgeId = Shader.PropertyToID("_DripAge");

        GameObject seep, handprint, mirrorRig;
        Transform leakRoot;
        GameObject puddle, drop;
        GameObject bucket, bucketWater;
        Renderer puddleRenderer, bucketWaterRenderer;
        MaterialPropertyBlock dripProperties;
        /// <summary>
        /// built guards Build. rigOwned and rigOut together decide whether the rig is visible.
        /// leakOn and bucketUnder are what the last Apply decided, and Update reads them.
        /// </summary>
        bool built, rigOut, rigOwned, bucketUnder, leakOn;
        /// <summary>
        /// the local height of the water disc inside the bucket, which also sets its radius; 0.035
        /// is the reset value used whenever the bucket is not under the leak.
        /// </summary>
        float bucketFill = 0.035f;
        /// <summary>
        /// dropT counts seconds since the leak last turned on; a drip age of 99 stands for a long
        /// time since the last impact.
        /// </summary>
        float dropT, dripAge = 99f;
        /// <summary>
        /// starts at -1 because the impact index before the first landing is also -1, so the first
        /// impact is index 0.
        /// </summary>
        int lastDropImpact = -1;
        /// <summary>
        /// the frame's own mesh, kept while a cut copy is shown; while it is set, BreakWindowCross
        /// refuses to run again.
        /// </summary>
        Mesh frameMesh;
        MeshFilter frameFilter;

        public GameObject GuestModel(string id)
        {
            // a stored model destroyed elsewhere compares equal to null in Unity, so it is
            // reported as missing too.
            if (!guestModels.TryGetValue(id, out GameObject go) || go == null) return null;
            return go;
        }

        public string GuestModelName(string id)
        {
            return guestModelName.TryGetValue(id, out string name) ? name : null;
        }

        void Awake() { I = this; }

        /// <summary>
        /// lazy and run at most once. Apply, SetSeep and Plank all call it first, so callers never
        /// see the lists empty or the fields null. Everything hangs under one "StateVisuals" root,
        /// and the seep, leak, rig and handprint start hidden until Apply shows them.
        /// </summary>
        void Build()
        {
            if (built) return;
            built = true;
            Transform parent = new GameObject("StateVisuals").transform;

            for (int i = 0; i < DoorLayout.Length; i++)
            {
                GameObject pl = Library.Spawn("Prop_Plank", parent);
                // neighbouring door planks sit 0.02 to either side and each one 0.004 further out
                // in z (-3.93 for the first, -3.95 for the sixth), so overlapping boards do not
                // flicker through each other.
                pl.transform.position = new Vector3(0f + (i % 2 == 0 ? 0.02f : -0.02f), DoorLayout[i].x, -3.93f - i * 0.004f);
                // the plank is first laid flat by 90 degrees about x, then tilted about world z by
                // the layout angle.
                pl.transform.rotation = Quaternion.Euler(0f, 0f, DoorLayout[i].y) * Quaternion.Euler(90f, 0f, 0f);
                doorPlanks.Add(pl);
            }
            for (int i = 0; i < WindowLayout.Length; i++)
            {
                GameObject pl = Library.Spawn("Prop_Plank", parent);
                pl.transform.position = new Vector3(-1.75f, WindowLayout[i].x, 3.72f - i * 0.004f);
                pl.transform.rotation = Quaternion.Euler(0f, 0f, WindowLayout[i].y) * Quaternion.Euler(90f, 0f, 0f);
                // window planks are stretched to 3.05 along their length to span the window
                // opening.
                pl.transform.localScale = new Vector3(3.05f, 1.3f, 1.3f);
                windowPlanks.Add(pl);
            }
            for (int i = 0; i < 12; i++)
            {
                GameObject pl = Library.Spawn("Prop_Plank", parent);
                // two columns of six: i % 2 picks the column 0.17 apart and i / 2 the layer 0.026
                // high, so i = 5 lands in column 1 at x -1.01 and layer 2 at y 0.066.
                pl.transform.position = new Vector3(-1.18f + (i % 2) * 0.17f, 0.014f + (i / 2) * 0.026f, -1.55f);
                // (i * 7) % 5 is an integer from 0 to 4, so yaw varies from 88 to 92 degrees; i =
                // 1 gives 90, i = 3 gives 89.
                pl.transform.rotation = Quaternion.Euler(0f, 90 + (i * 7) % 5 - 2f, 0f);
                stockPlanks.Add(pl);
            }

            // the supplies: two blocks of spots, every third one a bottle.
            List<Vector2> spots = new List<Vector2>();
            // nine spots in the first block and six in the second make fifteen; i % 3 == 1 selects
            // i = 1, 4, 7, 10 and 13, so five bottles and ten cans.
            foreach (float z in new float[] { 3.64f, 3.76f, 3.88f })
                foreach (float x in new float[] { 4.8f, 4.66f, 4.52f })
                    spots.Add(new Vector2(x, z));
            foreach (float z in new float[] { 2.9f, 2.77f, 2.64f })
                foreach (float x in new float[] { 4.62f, 4.48f })
                    spots.Add(new Vector2(x, z));
            for (int i = 0; i < spots.Count; i++)
            {
                float x = spots[i].x, z = spots[i].y;
                float y = 0.915f;
                GameObject s = Library.Spawn(i % 3 == 1 ? "Prop_Bottle" : "Prop_Can", parent);
                s.transform.position = new Vector3(x, y, z);
                // 37 degrees per item keeps neighbours from facing the same way.
                s.transform.rotation = Quaternion.Euler(0f, i * 37f, 0f);
                stockSupplies.Add(s);
            }

            // the seep, low on the floor.
            seep = new GameObject("Seep");
            seep.transform.SetParent(parent, false);
            seep.AddComponent<MeshFilter>().sharedMesh = WorldSetup.Plane(2.6f, 3.6f, 4, 6);
            seep.AddComponent<MeshRenderer>().sharedMaterial = Library.Mat("WL_WaterIndoor");
            // SetSeep raises it from this base height and stretches it in z as the level grows.
            seep.transform.position = new Vector3(0f, -0.02f, -2.2f);
            seep.SetActive(false);

            // the rug and the doormat sit just above the seep.
            foreach (string n in new string[] { "Rug", "Doormat" })
            {
                Transform t = World.T(n);
                // Build runs once, so the 0.006 lift is applied only once.
                if (t) t.position += Vector3.up * 0.006f;
            }

            // the leak: a small pool that grows, a spot to stop with the
            // bucket, and the bucket.
            var leakObj = new GameObject("Leak");
            leakRoot = leakObj.transform;
            leakRoot.SetParent(parent, false);
            leakRoot.position = LeakPos;

            puddle = new GameObject("Puddle");
            puddle.transform.SetParent(leakRoot, false);
            puddle.transform.localPosition = new Vector3(0f, 0.008f, 0f);
            puddle.AddComponent<MeshFilter>().sharedMesh = PuddleMesh();
            puddleRenderer = puddle.AddComponent<MeshRenderer>();
            puddleRenderer.sharedMaterial = DripWater();

            // the drop is a thin cube with its collider removed, so it never blocks anything or
            // gets hit by raycasts.
            drop = GameObject.CreatePrimitive(PrimitiveType.Cube);
            UnityEngine.Object.Destroy(drop.GetComponent<Collider>());
            drop.name = "Drop";
            drop.transform.SetParent(leakRoot, false);
            drop.transform.localScale = new Vector3(0.018f, 0.06f, 0.018f);
            drop.GetComponent<Renderer>().sharedMaterial = DropWater();

            var actSpot = new GameObject("LeakSpot");
            actSpot.transform.SetParent(leakRoot, false);
            var actCol = actSpot.AddComponent<BoxCollider>();
            actCol.isTrigger = true;
            // the trigger box is raised half its height so it sits on the floor around the leak.
            actCol.size = new Vector3(0.8f, 0.6f, 0.8f);
            actCol.center = new Vector3(0f, 0.3f, 0f);
            actSpot.AddComponent<Spot>().id = "Leak";

            bucket = Library.Spawn("Prop_Bucket", parent);
            bucket.name = "Bucket";
            var bc = bucket.AddComponent<BoxCollider>();
            bc.center = new Vector3(0f, 0.17f, 0f);
            // a 0.36 cube collider whose centre is lifted 0.17, so it rests on the floor.
            bc.size = new Vector3(0.36f, 0.36f, 0.36f);
            bucket.AddComponent<Spot>().id = "Bucket";
            // the shared dark metal reads as a hole on the floor, so this
            // bucket takes the light one.
            foreach (Renderer rend in bucket.GetComponentsInChildren<Renderer>())
            {
                // sharedMaterials hands back a copy of the array, so the edited array has to be
                // assigned back below.
                Material[] mats = rend.sharedMaterials;
                for (int m = 0; m < mats.Length; m++)
                    if (mats[m] && mats[m].name.StartsWith("WL_MetalDark")) mats[m] = Library.Mat("WL_Metal");
                rend.sharedMaterials = mats;
            }
            bucketWater = new GameObject("BucketWater");
            bucketWater.transform.SetParent(bucket.transform, false);
            // the disc mesh has a radius of one; SetBucketWater scales it to the bucket and sets
            // its height.
            bucketWater.AddComponent<MeshFilter>().sharedMesh = DiscMesh();
            bucketWaterRenderer = bucketWater.AddComponent<MeshRenderer>();
            bucketWaterRenderer.sharedMaterial = Library.Mat("WL_WaterIndoor");
            bucketWater.SetActive(false);
            // called only after both renderers exist, so the reset age reaches the puddle and the
            // bucket water alike.
            SetDripAge(99f);
            leakRoot.gameObject.SetActive(false);

            // the mirror rig: a stick with a small mirror and a paper tag.
            mirrorRig = new GameObject("MirrorRig");
            mirrorRig.transform.SetParent(parent, false);
            mirrorRig.transform.position = new Vector3(-0.95f, 0.834f, 3.93f);
            // turned 90 degrees about z, so the rig's local y axis, along which the parts are
            // stacked, lies flat.
            mirrorRig.transform.rotation = Quaternion.Euler(0f, 0f, 90f);
            // Unity's cylinder is two units tall, so a y scale of 0.75 at y 0.75 runs the stick
            // from 0 to 1.5; the mirror disc sits at 1.62, just past its end, with the tag at
            // 1.47.
            Part(mirrorRig.transform, PrimitiveType.Cylinder, new Vector3(0f, 0.75f, 0f), Vector3.zero, new Vector3(0.026f, 0.75f, 0.026f), "WL_Wood");
            Part(mirrorRig.transform, PrimitiveType.Cylinder, new Vector3(0.002f, 1.62f, 0f), new Vector3(0f, 0f, 90f), new Vector3(0.2f, 0.004f, 0.2f), "WL_Plastic");
            Part(mirrorRig.transform, PrimitiveType.Cylinder, new Vector3(0.006f, 1.62f, 0f), new Vector3(0f, 0f, 90f), new Vector3(0.18f, 0.003f, 0.18f), "WL_Mirror");
            Part(mirrorRig.transform, PrimitiveType.Cube, new Vector3(0.004f, 1.47f, 0f), Vector3.zero, new Vector3(0.034f, 0.07f, 0.05f), "WL_Paper");
            mirrorRig.SetActive(false);

            handprint = GameObject.CreatePrimitive(PrimitiveType.Quad);
            UnityEngine.Object.Destroy(handprint.GetComponent<Collider>());
            handprint.name = "WindowHandprint";
            handprint.transform.SetParent(parent, false);
            handprint.transform.position = new Vector3(-2.6f, 2.02f, 4.108f);
            // turned 180 degrees about y to face the other way, and tilted 14 degrees.
            handprint.transform.rotation = Quaternion.Euler(0f, 180f, -14f);
            handprint.transform.localScale = new Vector3(0.3f, 0.3f, 1f);
            handprint.GetComponent<Renderer>().sharedMaterial = Library.Mat("WL_Decal");
            handprint.SetActive(false);
        }

        /// <summary>
        /// builds one rig part, a collider-free primitive placed in its parent's local space with a
        /// library material.
        /// </summary>
        static void Part(Transform parent, PrimitiveType type, Vector3 pos, Vector3 euler, Vector3 scale, string mat)
        {
            GameObject g = GameObject.CreatePrimitive(type);
            UnityEngine.Object.Destroy(g.GetComponent<Collider>());
            g.transform.SetParent(parent, false);
            g.transform.localPosition = pos;
            g.transform.localRotation = Quaternion.Euler(euler);
            g.transform.localScale = scale;
            g.GetComponent<Renderer>().sharedMaterial = Library.Mat(mat);
        }

        // the rig in hand, or back in its place.
        public void MirrorRigOut(bool isOut)
        {
            rigOut = isOut;
            // rigOwned is the value from the last Apply, so the rig stays hidden until the state
            // has granted it.
            if (mirrorRig) mirrorRig.SetActive(rigOwned && !rigOut);
        }

        static Mesh DiscMesh()
        {
            // vertex 0 is the centre, left at the origin, and vertices 1 to 10 form a unit circle;
            // each triangle joins the centre, the next rim vertex and the current one, wrapping 10
            // back to 1.
            Vector3[] v = new Vector3[11];
            Vector2[] uv = new Vector2[11];
            int[] t = new int[3 * 10];
            for (int i = 0; i < 10; i++)
            {
                float a = i * Mathf.PI * 2f / 10;
                v[i + 1] = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                uv[i + 1] = new Vector2(Mathf.Cos(a) * 0.5f + 0.5f, Mathf.Sin(a) * 0.5f + 0.5f);
                t[i * 3] = 0; t[i * 3 + 1] = (i + 1) % 10 + 1; t[i * 3 + 2] = i + 1;
            }
            uv[0] = new Vector2(0.5f, 0.5f);
            Mesh m = new Mesh { name = "Disc", vertices = v, uv = uv, triangles = t };
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        // a lopsided pool: a fan whose rim wobbles with two sine waves.
        static Mesh PuddleMesh()
        {
            Vector3[] v = new Vector3[15];
            Vector2[] uv = new Vector2[15];
            int[] t = new int[3 * 14];
            v[0] = Vector3.zero;
            uv[0] = new Vector2(0.5f, 0.5f);
            for (int i = 0; i < 14; i++)
            {
                float a = i * Mathf.PI * 2f / 14;
                // the radius moves between 0.3 × 0.54 and 0.3 × 1.10; at angle 0 it comes to about
                // 0.307, and the 1.25 stretch on x puts that rim vertex at x 0.38.
                float r = 0.3f * (0.82f + 0.18f * Mathf.Sin(a * 3f + 0.7f) + 0.1f * Mathf.Sin(a * 5f + 2.1f));
                v[i + 1] = new Vector3(Mathf.Cos(a) * r * 1.25f, 0f, Mathf.Sin(a) * r);
                // the uv is the position shifted by 0.5, so the widest reach of about 0.41 on x
                // still falls inside 0 to 1.
                uv[i + 1] = new Vector2(v[i + 1].x + 0.5f, v[i + 1].z + 0.5f);
                t[i * 3] = 0; t[i * 3 + 1] = (i + 1) % 14 + 1; t[i * 3 + 2] = i + 1;
            }
            Mesh m = new Mesh { name = "Puddle", vertices = v, uv = uv, triangles = t };
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// level 0.5 raises the seep to y 0.005 and scales z to 0.5; any level up to 0.001 hides
        /// it; 0.05 shows it at z scale 0.15, the clamp floor; a level of 2 lifts it to 0.08 with z
        /// capped at 1.
        /// </summary>
        public void SetSeep(float level)
        {
            Build();
            seep.SetActive(level > 0.001f);
            seep.transform.position = new Vector3(0f, -0.02f + level * 0.05f, -2.2f);
            var s = seep.transform.localScale;
            s.z = Mathf.Clamp(level, 0.15f, 1f);
            seep.transform.localScale = s;
        }

        /// <summary>
        /// re-derives every visual from the state on each call, so calling it twice with the same
        /// state changes nothing. Build must run first because the lists and fields are filled
        /// there.
        /// </summary>
        public void Apply(GameState s)
        {
            Build();

            // dismantled furniture is hidden where it stood; the mattress
            // stays behind when the bed goes.
            foreach (string n in DismantleNames)
            {
                bool gone = s.IsUsed("dis:" + n);
                var o = World.G(n);
                // only touched when its shown state is wrong; activeSelf equal to gone means it
                // needs to flip.
                if (o != null && o.activeSelf == gone) o.SetActive(!gone);
            }
            var mt = World.G("Mattress");
            // the mattress is active exactly when the bed has been dismantled.
            if (mt != null && mt.activeSelf != s.IsUsed("dis:Bed")) mt.SetActive(s.IsUsed("dis:Bed"));

            // a count of zero or less hides every plank, and a count above the list size shows
            // them all.
            for (int i = 0; i < doorPlanks.Count; i++) doorPlanks[i].SetActive(i < s.door);
            for (int i = 0; i < windowPlanks.Count; i++) windowPlanks[i].SetActive(i < s.window);
            for (int i = 0; i < stockPlanks.Count; i++) stockPlanks[i].SetActive(i < s.planks);
            for (int i = 0; i < stockSupplies.Count; i++) stockSupplies[i].SetActive(i < s.supplies);

            // the leak and the bucket under it exist only while night is 1 or less; on later
            // nights both flags fall false.
            bool dark = s.night <= 1;
            bool wasLeak = leakOn, wasBucket = bucketUnder;
            leakOn = s.Has("leak") && dark;
            bucketUnder = s.Has("bucket") && dark;
            // when the leak switches, the drop goes back to the top, 2.66 above the root, and the
            // impact counter and drip age restart. Moving the bucket only restarts the age.
            if (wasLeak != leakOn)
            {
                dropT = 0f;
                lastDropImpact = -1;
                drop.SetActive(leakOn);
                drop.transform.localPosition = Vector3.up * 2.66f;
                SetDripAge(99f);
            }
            else if (wasBucket != bucketUnder)
            {
                SetDripAge(99f);
            }
            leakRoot.gameObject.SetActive(leakOn);
            // the puddle is hidden while the bucket catches the drip.
            puddle.SetActive(leakOn && !bucketUnder);
            // the bucket shows if it was never taken, if it sits under the leak, or on any night
            // past 1; it is hidden only when taken and away from the leak on a dark night.
            bucket.SetActive(!s.Has("bucketTaken") || bucketUnder || !dark);

            rigOwned = s.Has("mirrorRig");
            handprint.SetActive(s.Has("handprint") && !s.windowBroken);
            mirrorRig.SetActive(rigOwned && !rigOut);

            bucket.transform.position = bucketUnder
                ? LeakPos
                : BucketHome;
            if (bucketWaterRenderer)
                bucketWaterRenderer.sharedMaterial = bucketUnder ? DripWater() : Library.Mat("WL_WaterIndoor");
            if (!bucketUnder)
                bucketFill = 0.035f;
            else if (s.night >= 2)
                bucketFill = Mathf.Max(bucketFill, 0.2f);
            SetBucketWater();
            var glass = World.G("WindowGlass");
            if (glass)
            {
                var gr = glass.GetComponent<Renderer>();
                // only the renderer is switched off, so the glass object stays active.
                if (gr) gr.enabled = !s.windowBroken && !s.Has("windowOpen");
            }

            SyncGuests(s);
            // guests are synced before ApartmentDecay, when one exists, is given the same state.
            if (ApartmentDecay.I) ApartmentDecay.I.Apply(s);
        }

        /// <summary>the nth planks are a stack; the top of the pile is the last one.</summary>
        public GameObject Plank(bool window, int i)
        {
            Build();
            var list = window ? windowPlanks : doorPlanks;
            // an index outside the list returns null rather than throwing.
            return i < 0 || i >= list.Count ? null : list[i];
        }

        /// <summary>throw a copy of a plank. the real one is left to the
        /// apartment state; the copy is the motion.</summary>
        public Debris DropPlank(bool window, int i, Vector3 velocity, Vector3 spin)
        {
            GameObject pl = Plank(window, i);
            // only a plank that is currently shown can be thrown; the original is left for Apply
            // to hide once the state drops it.
            if (pl == null || !pl.activeSelf) return null;
            Debris d = Debris.CopyOf(pl, 1f);
            d.Throw(velocity, spin);
            return d;
        }

        /// <summary>cut the cross out of the window frame and throw its pieces.</summary>
        public void BreakWindowCross(Vector3 push)
        {
            // runs once until RestoreWindowCross clears frameMesh, and needs a readable mesh
            // because the vertices are read on the CPU.
            var frame = World.T("WindowFrame");
            var mf = frame ? frame.GetComponent<MeshFilter>() : null;
            if (mf == null || mf.sharedMesh == null || frameMesh != null) return;
            Mesh src = mf.sharedMesh;
            if (!src.isReadable) return;

            // the cross sits in a thin band of world z.
            Mesh m = UnityEngine.Object.Instantiate(src);
            m.name = src.name + "_NoCross";
            // the vertex array is fetched once, since each read of vertices returns a fresh copy.
            Vector3[] vs = src.vertices;
            Transform tr = mf.transform;
            System.Func<int, bool> inBar = (i) =>
            {
                float wz = tr.TransformPoint(vs[i]).z;  // the bar crossing the glass
                return wz > 4.05f && wz < 4.15f;
            };
            for (int sub = 0; sub < src.subMeshCount; sub++)
            {
                var tris = src.GetTriangles(sub);
                var kept = new List<int>(tris.Length);
                for (int t = 0; t < tris.Length; t += 3)
                {
                    // a triangle is dropped only when all three of its vertices fall inside the
                    // band; a triangle that only touches the band is kept.
                    if (inBar(tris[t]) && inBar(tris[t + 1]) && inBar(tris[t + 2])) continue;
                    kept.Add(tris[t]); kept.Add(tris[t + 1]); kept.Add(tris[t + 2]);
                }
                m.SetTriangles(kept, sub);
            }
            // the original and its filter are remembered, which is what RestoreWindowCross swaps
            // back.
            frameMesh = src;
            frameFilter = mf;
            mf.sharedMesh = m;

            // the cross falls out in four pieces.
            Material timber = frame.GetComponent<Renderer>() ? frame.GetComponent<Renderer>().sharedMaterial : null;
            // two vertical pieces at x -1.75, below and above the bar at y 1.89, and two
            // horizontal pieces on either side of x -1.75.
            foreach (var pc in new (Vector3 p, Vector3 sz)[]
            {
                (new Vector3(-1.75f, 1.20f, 4.1f), new Vector3(0.06f, 0.68f, 0.08f)),
                (new Vector3(-1.75f, 1.90f, 4.1f), new Vector3(0.06f, 0.62f, 0.08f)),
                (new Vector3(-2.55f, 1.89f, 4.1f), new Vector3(1.5f, 0.06f, 0.08f)),
                (new Vector3(-0.95f, 1.89f, 4.1f), new Vector3(1.5f, 0.06f, 0.08f)),
            })
            {
                var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
                g.name = "WindowCrossPiece";
                g.transform.position = pc.p;
                g.transform.localScale = pc.sz;
                g.transform.rotation = Quaternion.Euler(UnityEngine.Random.Range(-8f, 8f), UnityEngine.Random.Range(-8f, 8f), UnityEngine.Random.Range(-8f, 8f));
                if (timber) g.GetComponent<Renderer>().sharedMaterial = timber;
                // each piece gets the push plus a random side drift of up to 1, an upward kick of
                // 0.3 to 1.5, and 0.5 to 1.8 toward negative z, along with a random spin.
                Debris.Adopt(g).Throw(
                    push + new Vector3(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(0.3f, 1.5f), -UnityEngine.Random.Range(0.5f, 1.8f)),
                    new Vector3(UnityEngine.Random.Range(-300f, 300f), UnityEngine.Random.Range(-200f, 200f), UnityEngine.Random.Range(-300f, 300f)));
            }
        }

        public void RestoreWindowCross()
        {
            // the cut copy came from Instantiate, so it is destroyed here once the original is
            // back. Pieces already thrown are left as they are.
            if (frameFilter != null && frameMesh != null)
            {
                Mesh cut = frameFilter.sharedMesh;
                frameFilter.sharedMesh = frameMesh;
                if (cut != null && cut != frameMesh) UnityEngine.Object.Destroy(cut);
            }
            frameMesh = null;
            frameFilter = null;
        }

        /// <summary>The largest clear opening between the boards actually stacked,
        /// with the middle of that opening in y. An opening that starts above 1.9
        /// counts half a unit less.</summary>
        public float WindowGap(int boards, out float y)
        {
            var spans = new List<Vector2>();
            for (int i = 0; i < windowPlanks.Count && i < boards; i++)
            {
                var r = windowPlanks[i].GetComponentInChildren<Renderer>();
                if (r != null) spans.Add(new Vector2(r.bounds.min.y, r.bounds.max.y));
            }
            y = 1.6f;
            if (spans.Count == 0) return 1.4f;
            // sorting by each plank's lowest point puts the runs in order from the sill up.
            spans.Sort((a, b) => a.x.CompareTo(b.x));

            var runs = new List<Vector2>();
            runs.Add(new Vector2(0.95f, spans[0].x));           // sill to first board
            for (int i = 0; i + 1 < spans.Count; i++) runs.Add(new Vector2(spans[i].y, spans[i + 1].x));
            // the last run goes from the top board up to 2.3.
            runs.Add(new Vector2(spans[spans.Count - 1].y, 2.3f));
            float best = -1f;
            foreach (var r in runs)
            {
                // a run starting at 2.0 and ending at 2.3 counts as -0.2, so a high opening rarely
                // wins.
                float gap = r.y - r.x - (r.x > 1.9f ? 0.5f : 0f);
                if (gap > best) { best = gap; y = (r.x + r.y) * 0.5f; }
            }
            return Mathf.Max(0f, best);
        }

        // the height to peek at: the middle of the open gap nearest eye
        // level, clamped to the window, or eye level when no gap is open.
        public float WindowPeekHeight(int boards)
        {
            var spans = new List<Vector2>();
            for (int i = 0; i < windowPlanks.Count && i < boards; i++)
            {
                Renderer r = windowPlanks[i].GetComponentInChildren<Renderer>();
                if (r == null) continue;
                Bounds b = r.bounds;
                spans.Add(new Vector2(b.min.y, b.max.y));
            }
            if (spans.Count == 0) return 1.6f;
            spans.Sort((a, b) => a.x.CompareTo(b.x));

            var runs = new List<Vector2> { new Vector2(0.95f, spans[0].x) };
            for (int i = 0; i + 1 < spans.Count; i++) runs.Add(new Vector2(spans[i].y, spans[i + 1].x));
            runs.Add(new Vector2(spans[spans.Count - 1].y, 2.3f));
            float fallback = 1.6f, best = 999f;
            foreach (Vector2 r in runs)
            {
                if (r.y - r.x < 0.08f) continue;
                float y = Mathf.Clamp((r.x + r.y) * 0.5f, 1.15f, 1.9f);
                float distance = Mathf.Abs(y - 1.6f);
                if (distance < best) { best = distance; fallback = y; }
            }
            return fallback;
        }

        /// <summary>
        /// one copy of each is shared by every caller; when the library has no WL_WaterIndoor the
        /// result stays null, and the next call tries again.
        /// </summary>
        static Material dripWater, dropWater;

        public static Material DripWater()
        {
            if (dripWater) return dripWater;
            Material src = Library.Mat("WL_WaterIndoor");
            // a new material copied from the library one, so setting its floats leaves the shared
            // WL_WaterIndoor unchanged.
            dripWater = src ? new Material(src) { name = "WL_WaterIndoor_Drip" } : null;
            if (dripWater)
            {
                dripWater.SetFloat("_Drip", 1f);
                dripWater.SetFloat("_DripRate", 0.75f);
            }
            return dripWater;
        }

        public static Material DropWater()
        {
            if (dropWater) return dropWater;
            Material src = Library.Mat("WL_WaterIndoor");
            dropWater = src ? new Material(src) { name = "WL_WaterIndoor_Drop" } : null;
            if (dropWater)
            {
                dropWater.SetColor("_BodyColor", new Color(0.55f, 0.62f, 0.64f, 0.85f));
                dropWater.SetFloat("_Ripple", 0f);
            }
            return dropWater;
        }

        /// <summary>
        /// one property block serves both renderers, so the puddle and the bucket water always show
        /// the same drip age without per-renderer material copies.
        /// </summary>
        void SetDripAge(float age)
        {
            dripAge = age;
            if (dripProperties == null) dripProperties = new MaterialPropertyBlock();
            dripProperties.SetFloat(DripAgeId, age);
            if (puddleRenderer != null) puddleRenderer.SetPropertyBlock(dripProperties);
            if (bucketWaterRenderer != null) bucketWaterRenderer.SetPropertyBlock(dripProperties);
        }

        void SetBucketWater()
        {
            if (bucketWater == null) return;
            bucketWater.SetActive(bucketUnder);
            // the radius goes from 0.11 at a fill of 0.03 to 0.14 at 0.30, less 0.004; a fill of
            // 0.035 gives about 0.107 and 0.24 about 0.129. Lerp clamps its fraction, so fills
            // outside that range hold the end values.
            float radius = Mathf.Lerp(0.11f, 0.14f, (bucketFill - 0.03f) / 0.27f) - 0.004f;
            bucketWater.transform.localPosition = new Vector3(0f, bucketFill, 0f);
            bucketWater.transform.localScale = new Vector3(radius, 1f, radius);
        }

        // one drop per period; each impact is counted off the clock, so it
        // lands at a fixed moment.
        void Update()
        {
            // a paused game, with deltaTime at zero, freezes the drop where it is.
            if (!leakOn || drop == null || Time.deltaTime <= 0f) return;
            dropT += Time.deltaTime;

            if (bucketUnder && bucketFill < 0.24f)
            {
                // at 0.0025 per second, filling from 0.035 to the 0.24 cap takes about 82 seconds.
                bucketFill += Time.deltaTime * 0.0025f;
                SetBucketWater();
            }

            // at dropT 1.6 the phase is 0.25 and the fall fraction about 0.45; it is squared to
            // about 0.21, so the drop speeds up as it falls. At dropT 2.0 the fraction passes 1
            // and the drop is hidden.
            float phase = dropT % DripPeriod;
            float fall = phase / DropFallSeconds;
            float bottom = bucketUnder ? bucketFill + 0.01f : 0.01f;
            drop.SetActive(fall < 1f);
            drop.transform.localPosition = new Vector3(
                0f,
                Mathf.Lerp(2.66f, bottom, fall * fall),
                0f);

            // impacts come at dropT 0.55, 1.9, 3.25 and so on, when the drop reaches the bottom.
            // Before 0.55 the index floors to -1, which matches the reset value, so nothing fires
            // early. A long frame that skips several periods sounds only once.
            int impact = Mathf.FloorToInt((dropT - DropFallSeconds) / DripPeriod);
            if (impact > lastDropImpact)
            {
                lastDropImpact = impact;
                SetDripAge(0f);
                // the sound is placed just above wherever the drop lands, and takes different
                // values when the bucket is under the drip.
                Sfx.At("water_drip", LeakPos + Vector3.up * (bottom + 0.05f),
                    bucketUnder ? 0.45f : 0.55f,
                    bucketUnder ? 1.55f : 1f, false, 9f, null);
            }
            else
            {
                SetDripAge(dripAge + Time.deltaTime);
            }
        }

        // the height of whatever is under (x, z), or the fallback.
        static float SurfaceY(float x, float z, float fallback)
        {
            if (Physics.Raycast(new Vector3(x, 2.2f, z), Vector3.down, out RaycastHit h, 3f, int.MaxValue, QueryTriggerInteraction.Ignore))
                return h.point.y;
            return fallback;
        }

        // one model per guest, rebuilt when the stage changes, and removed
        // when the guest is gone from the state.
        void SyncGuests(GameState s)
        {
            var present = new HashSet<string>();
            foreach (Guest g in s.guests)
            {
                present.Add(g.id);
                string key = g.id + ":" + g.stage;
                // the || short-circuits, so guestKey is indexed only once guestModels holds a live
                // model for the id, and the two dictionaries are always written together.
                if (!guestModels.TryGetValue(g.id, out GameObject had) || had == null || guestKey[g.id] != key)
                {
                    if (had != null) UnityEngine.Object.Destroy(had);
                    guestModels[g.id] = SpawnGuest(g.id, g.stage);
                    guestKey[g.id] = key;
                }
            }
            // the keys are copied first because removing from a dictionary while enumerating it
            // throws.
            foreach (string id in new List<string>(guestModels.Keys))
            {
                if (present.Contains(id)) continue;
                if (guestModels[id]) UnityEngine.Object.Destroy(guestModels[id]);
                guestModels.Remove(id);
                guestKey.Remove(id);
            }
        }

        /// <summary>Put a guest's model where the caller wants it, replacing
        /// the one that stood there. It is recorded under the guest's current
        /// stage, so the next Apply leaves it be until the stage changes.</summary>
        public GameObject PoseGuest(string id, string model, Vector3 pos, float yaw, Transform parent = null)
        {
            // the stage comes from the director's state, and is 0 when there is no state or no
            // such guest.
            GameState st = GameDirector.I != null ? GameDirector.I.state : null;
            Guest g = st != null ? st.GetGuest(id) : null;
            int stage = g != null ? g.stage : 0;

            if (guestModels.TryGetValue(id, out GameObject had) && had)
                UnityEngine.Object.Destroy(had);

            GameObject go = Library.Spawn(model);
            // the old model is already destroyed by this point, so a failed spawn leaves a dead
            // entry that GuestModel reports as null and the next Apply rebuilds.
            if (go == null) return null;
            go.name = "Guest_" + id;
            // SetParent with false keeps local values, and the world position and rotation set
            // below then override them. Unlike SpawnGuest, no collider or Spot is added.
            if (parent) go.transform.SetParent(parent, false);
            go.transform.position = pos;
            go.transform.rotation = Quaternion.Euler(0f, yaw, 0f);

            // the same mutation and eye shine a spawn gets.
            Mutation.Apply(go, id, stage, stage >= 1 ? 0.30f : 0f);
            EyeShine.Attach(go, id, stage);

            guestModelName[id] = model;
            guestModels[id] = go;
            // the key matches what SyncGuests would build, so the posed model survives Apply until
            // the stage changes.
            guestKey[id] = id + ":" + stage;
            return go;
        }

        /// <summary>Forget this guest's model, so the next Apply rebuilds it.
        /// For when something else has moved one along (a guest sent to
        /// quarantine).</summary>
        public void ResetGuest(string id)
        {
            // dropping both entries makes SyncGuests treat the guest as new on the next Apply.
            if (guestModels.TryGetValue(id, out GameObject go) && go)
                UnityEngine.Object.Destroy(go);
            guestModels.Remove(id);
            guestKey.Remove(id);
        }

        /// <summary>Where this guest's head is, when a model is loaded: the
        /// sock face if it has one, else a point above the model. Zero when
        /// no model is loaded.</summary>
        public Vector3 GuestHead(string id)
        {
            if (guestModels.TryGetValue(id, out GameObject go) && go)
            {
                // looks for a part named _SockFace through Mutation.Find; otherwise it uses a
                // point 1.3 above the model's root.
                Transform head = Mutation.Find(go.transform, "_SockFace");
                if (!head) return go.transform.position + Vector3.up * 1.3f;
                return head.position;
            }
            return Vector3.zero;
        }

        // the model and place for a guest: standing by the window at stage 3,
        // at the quarantine spot when sent there, otherwise in their seat.
        GameObject SpawnGuest(string id, int stage)
        {
            string model;
            Vector3 pos;
            float yaw;
            // stage 3 is checked before quarantine, so a stage-3 guest stands at the window even
            // when quarantined. Any id other than Edith or Walt falls through to the Dez model.
            if (stage >= 3)
            {
                model = "Char_" + id;
                pos = id == "Edith" ? new Vector3(-2.7f, 0f, 3.45f)
                    : id == "Walt" ? new Vector3(-1.1f, 0f, 3.4f)
                    : new Vector3(-1.9f, 0f, 3.5f);
                yaw = 0f;
            }
            else if (GameDirector.I != null && GameDirector.I.state != null && GameDirector.I.state.Has("quarantine:" + id))
            {
                model = "Char_" + id;
                pos = new Vector3(-4.55f, 0f, -0.35f);
                yaw = -60f;
            }
            else if (id == "Edith")
            {
                model = "Char_EdithSit";
                pos = new Vector3(0.45f, 0.05f, 1.62f);
                yaw = 0f;
            }
            else if (id == "Walt")
            {
                model = "Char_WaltSit";
                pos = new Vector3(-2.3f, 0.05f, 0.97f);
                yaw = 0f;
            }
            else
            {
                model = "Char_Dez";
                pos = new Vector3(2.45f, 0f, 1.05f);
                yaw = -115f;
            }
            GameObject go = Library.Spawn(model);
            go.name = "Guest_" + id;
            go.transform.position = pos;
            go.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            // the models ship neutral; Mutation puts the sickness on them.
            Mutation.Apply(go, id, stage, stage >= 1 ? 0.3f : 0f);
            var col = go.AddComponent<CapsuleCollider>();
            // standing models (stage 3 and up, or Dez) get a 1.8 capsule centred at 0.9; the
            // others get 1.3 at 0.65.
            col.center = new Vector3(0f, (stage >= 3 || id == "Dez") ? 0.9f : 0.65f, 0.1f);
            col.height = (stage >= 3 || id == "Dez") ? 1.8f : 1.3f;
            col.radius = 0.32f;
            go.AddComponent<Spot>().id = "guest:" + id;
            // the eye shine for this guest and stage.
            EyeShine.Attach(go, id, stage);
            guestModelName[id] = model;
            return go;
        }
    }
}
