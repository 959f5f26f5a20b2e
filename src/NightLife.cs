/*
 * Builds and drives the house's night props: candles with a flickering light, a wet footprint
 * trail, the cat, the bath hand and the kitchen mess. Apply builds everything once under one root,
 * then switches each piece on or off from GameState flags, the night number and the phase. Update
 * animates the candle light and flames, but only after that build. The cat coroutines move her
 * through doorway waypoints from CatPath. CatHiss hands off to CatWatchDoor, and only one watch
 * runs at a time.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Waterline {
public class NightLife : MonoBehaviour {
    /// <summary>
    /// Set in Awake, so the most recently awakened instance wins.
    /// </summary>
    public static NightLife I;
    Transform root, candles, trail;
    Light candleLight;
    readonly List<Transform> flames = new List<Transform>();
    GameObject cat, hand;
    bool built;
    /// <summary>
    /// Either 0 or 1, set by Apply; Update multiplies the flicker target by it.
    /// </summary>
    float candleOn;

    // Key points so a script can walk someone somewhere.
    public static readonly Vector3 BathWater = new Vector3(4.13f, 0.38f, -3.585f);
    public static readonly Vector3 Drain = new Vector3(3.58f, 0.36f, -3.585f);
    public static readonly Vector3 CatSofa = new Vector3(-4.05f, 0, 1.62f);
    public static readonly Vector3 CatHide = new Vector3(-3.6f, 0, -2.5f);
    public static readonly Vector3 CatDoor = new Vector3(0.1f, 0, -2.9f);

    void Awake() { I = this; }

    void Build() {
        if (built) return;
        built = true;
        root = new GameObject("NightLife").transform;

        candles = new GameObject("Candles").transform;
        candles.SetParent(root, false);
        // Two candles, each with a flame 0.13 above its base; the flames are kept so Update can
        // animate them.
        foreach (Vector3 p in new[] { new Vector3(0.17f, 0.82f, 3.66f), new Vector3(0.26f, 0.82f, 3.6f) }) {
            Library.Spawn("Prop_Candle", candles).transform.position = p;
            GameObject f = Library.Spawn("Prop_Flame", candles);
            f.transform.position = p + Vector3.up * 0.13f;
            flames.Add(f.transform);
        }
        candleLight = new GameObject("CandleLight").AddComponent<Light>();
        candleLight.transform.SetParent(candles, false);
        candleLight.transform.position = new Vector3(0.22f, 1.12f, 3.45f);
        candleLight.type = LightType.Point;
        candleLight.color = new Color(1f, 0.7f, 0.42f);
        candleLight.range = 5.5f;
        // Starts dark; Update eases intensity toward its target, so the light fades in rather than
        // popping.
        candleLight.intensity = 0;
        candleLight.shadows = LightShadows.None;
        candles.gameObject.SetActive(false);

        // Dark footprints walk from the back door, across the hall and stop by the wall.
        trail = new GameObject("WetTrail").transform;
        trail.SetParent(root, false);
        Vector2[] path = { new Vector2(3.45f, -2.95f), new Vector2(2.45f, -1.75f),
            new Vector2(1.85f, -1f), new Vector2(1.5f, -0.95f), new Vector2(-1.5f, -0.95f),
            new Vector2(-2.2f, -1.2f), new Vector2(-2.75f, -1.45f) };
        Material wet = StateVisuals.DripWater();
        // acc carries the leftover distance into the next segment, keeping prints 0.34 apart along
        // the whole path. The first segment is about 1.562 long and gets prints at 0, 0.34, 0.68,
        // 1.02 and 1.36. acc ends at 1.70, so the next segment's first print sits at 0.138.
        float stride = 0.34f, acc = 0;
        int n = 0;
        for (int s = 0; s < path.Length - 1; s++) {
            Vector2 a = path[s], b = path[s + 1];
            float len = Vector2.Distance(a, b);
            // side is dir turned a quarter clockwise, so alternate prints sit 0.09 to either side
            // of the line.
            Vector2 dir = (b - a) / len, side = new Vector2(dir.y, -dir.x);
            while (acc < len) {
                // Even prints go to the +side and use the left-foot mesh; odd prints go to the
                // -side and use the right.
                Vector2 c = a + dir * acc + side * ((n & 1) == 0 ? 0.09f : -0.09f);
                GameObject print = new GameObject("WetPrint");
                print.transform.SetParent(trail, false);
                print.transform.position = new Vector3(c.x, 0.012f, c.y);
                // Path y is world z, so Atan2(x, y) in degrees turns the toes along the walking
                // direction.
                print.transform.rotation = Quaternion.Euler(0, Mathf.Atan2(dir.x, dir.y) * 57.29578f, 0);
                print.transform.localScale = Vector3.one * Random.Range(0.95f, 1.08f);
                print.AddComponent<MeshFilter>().sharedMesh = FootMesh((n & 1) == 0);
                MeshRenderer mr = print.AddComponent<MeshRenderer>();
                mr.sharedMaterial = wet;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                acc += stride;
                n++;
            }
            acc -= len;
        }
        trail.gameObject.SetActive(false);
    }

    /// <summary>
    /// Built on first request and then shared by every print of that foot.
    /// </summary>
    static Mesh footL, footR;

    // A bare foot from above: a sole, a heel pad and five toes.
    // One print for both feet, mirrored for the left.
    static Mesh FootMesh(bool left) {
        if (left && footL) return footL;
        if (!left && footR) return footR;
        List<Vector3> v = new List<Vector3>();
        List<int> t = new List<int>();
        // A filled oval blob; -z is the heel, +z the toes.
        void Blob(float cx, float cz, float rx, float rz, int n) {
            int c = v.Count;
            v.Add(new Vector3(cx, 0, cz));
            for (int i = 0; i < n; i++) {
                float a = i * Mathf.PI * 2 / n;
                v.Add(new Vector3(cx + Mathf.Cos(a) * rx, 0, cz + Mathf.Sin(a) * rz));
            }
            for (int i = 0; i < n; i++) {
                t.Add(c); t.Add(c + 1 + (i + 1) % n); t.Add(c + 1 + i);
            }
        }
        // sign mirrors every x offset, so the left foot is the right foot flipped across its long
        // axis.
        float sign = left ? -1 : 1;
        Blob(0, 0.02f, 0.042f, 0.085f, 10);
        Blob(sign * 0.006f, -0.075f, 0.034f, 0.038f, 8);
        float[] tx = { -0.030f, -0.012f, 0.006f, 0.021f, 0.034f };
        float[] tz = { 0.112f, 0.122f, 0.120f, 0.112f, 0.100f };
        float[] tr = { 0.014f, 0.010f, 0.009f, 0.008f, 0.007f };
        // tx is negated before mirroring, so the right foot's biggest toe (radius 0.014) sits at x
        // = +0.030 and the left foot's at -0.030.
        for (int i = 0; i < 5; i++) Blob(sign * -tx[i], tz[i], tr[i], tr[i], 6);
        Mesh m = new Mesh { name = left ? "FootL" : "FootR" };
        m.SetVertices(v);
        m.SetTriangles(t, 0);
        Vector3[] n = new Vector3[v.Count];
        // A flat print, so every normal points straight up and none are recalculated.
        for (int i = 0; i < n.Length; i++) n[i] = Vector3.up;
        m.normals = n;
        m.RecalculateBounds();
        if (left) footL = m; else footR = m;
        return m;
    }

    public void Apply(GameState s, Phase p) {
        Build();
        // Candles appear only with the "candles" flag and before night 8.
        bool c = s.Has("candles") && s.night < 8;
        candles.gameObject.SetActive(c);
        // Lit only with the power off during Night or Dusk; otherwise the candles stand dark.
        candleOn = c && !s.power && (p == Phase.Night || p == Phase.Dusk) ? 1 : 0;

        // Tied to the current night: on night 3, for example, the trail shows only if "trailDay3"
        // is set.
        trail.gameObject.SetActive(s.Has("trailDay" + s.night));

        bool bis = s.Has("biscuit") && s.night < 8;
        // Spawned once and kept while the flag holds; losing the flag destroys her on the same
        // call.
        if (bis && cat == null) {
            cat = Library.Spawn("Prop_Cat", root);
            cat.name = "Biscuit";
            // eyes forward from the head
            EyeShine es = cat.AddComponent<EyeShine>();
            es.isCat = true;
            es.faceLocal = new Vector3(0, 0.322f, 0.110f);
            es.forward = 0.006f;
            es.up = 0;
            es.spacing = 0.026f;
            es.size = 0.020f;
            es.color = new Color(0.6f, 1f, 0.5f);
            BoxCollider bc = cat.AddComponent<BoxCollider>();
            bc.center = new Vector3(0, 0.17f, 0);
            bc.size = new Vector3(0.24f, 0.34f, 0.30f);
            cat.AddComponent<Spot>().id = "Biscuit";
        }
        if (!bis && cat != null) { Destroy(cat); cat = null; }
        // Each Apply puts the cat back on the sofa, facing yaw 65.
        if (cat != null) CatTo(CatSofa, 65);
        ApplyBiscuitKitchen(s, p);
    }

    // The kitchen mess is an authored prefab with a fresh patch and permanent stains,
    // kept as separate children so each can be switched on its own.
    GameObject biscuitKitchen;
    Transform biscuitFresh;
    Renderer biscuitStains;
    MaterialPropertyBlock biscuitStainDensity;

    void ApplyBiscuitKitchen(GameState state, Phase phase) {
        // Hidden in the Epilogue and from night 8 on, even with the flag set.
        bool eaten = state.Has("biscuitEaten") && state.night < 8 && phase != Phase.Epilogue;
        if (eaten && biscuitKitchen == null) {
            GameObject prefab = Resources.Load<GameObject>("Story/BiscuitKitchen");
            // Nothing is cached on failure, so the load is tried again on the next Apply.
            if (prefab == null) { Debug.LogError("[NightLife] missing Story/BiscuitKitchen prefab"); return; }
            biscuitKitchen = Object.Instantiate(prefab, root, false);
            biscuitKitchen.name = "BiscuitKitchen";
            biscuitKitchen.AddComponent<Spot>().id = "BiscuitKitchen";
            // Place the whole authored trace in the kitchen.
            biscuitKitchen.transform.position = new Vector3(4.670f, 0.910f, 2.780f);
            // Includes inactive children, so "Fresh" and "PermanentStains" are found even if the
            // prefab ships them switched off.
            Transform[] children = biscuitKitchen.GetComponentsInChildren<Transform>(true);
            foreach (Transform child in children) {
                if (child.name == "Fresh") biscuitFresh = child;
                else if (child.name == "PermanentStains") biscuitStains = child.GetComponent<Renderer>();
            }
            biscuitStainDensity = new MaterialPropertyBlock();
        }
        if (biscuitKitchen == null) return;
        biscuitKitchen.SetActive(eaten);
        // Keyed to the current night, like the trail: the fresh patch shows, and the stains
        // darken, only on the night it was eaten.
        bool tonight = state.Has("biscuitEatenDay" + state.night);
        if (biscuitFresh) biscuitFresh.gameObject.SetActive(eaten && tonight);
        if (biscuitStains) {
            // The stains show heavier on the night it happened.
            biscuitStainDensity.SetFloat("_Opacity", tonight ? 0.76f : 0.36f);
            biscuitStains.SetPropertyBlock(biscuitStainDensity);
        }
    }

    /// <summary>
    /// Null whenever no cat exists.
    /// </summary>
    public Transform Cat { get { return cat ? cat.transform : null; } }
    public void CatTo(Vector3 p, float yaw) {
        if (!cat) return;
        cat.transform.position = p;
        cat.transform.rotation = Quaternion.Euler(0, yaw, 0);
    }

    // The cat walks to the door, hisses at it and then keeps watch.
    Coroutine catWatch;

    public IEnumerator CatHiss() {
        if (cat == null) yield break;
        // Stops a running watch so two watches never drive the cat at once.
        if (catWatch != null) { StopCoroutine(catWatch); catWatch = null; }
        yield return CatWalk(CatPath(cat.transform.position, CatDoor), 1.7f);
        if (cat == null) yield break;
        CatTo(CatDoor, 180);
        Sfx.At("cat_hiss", cat.transform.position + Vector3.up * 0.3f, 0.9f, 1, false, 16);
        // she crouches on it, back up
        float t = 0;
        // For 1.2 s her height swells to about 1.08 and pulses by ±0.04, then settles at 1.07.
        while (t < 1.2f) {
            t += Time.deltaTime;
            if (cat) cat.transform.localScale = new Vector3(1, 1 + Mathf.Sin(t * 9) * 0.04f + 0.08f, 1);
            yield return null;
        }
        if (cat) cat.transform.localScale = new Vector3(1, 1.07f, 1);
        // and then she stays, watching the door, and only gives up and goes back
        // to the sofa when he has gone.
        catWatch = StartCoroutine(CatWatchDoor());
    }

    /// <summary>
    /// calm restarts at 0 on every frame the visitor's model exists. After 15 unbroken seconds
    /// without it, the cat resets her scale, walks back at 0.75 and sits.
    /// </summary>
    IEnumerator CatWatchDoor() {
        float calm = 0;
        // First possible growl 5–9 s in, then one every 7–12 s while the visitor stands.
        float nextGrowl = Time.time + Random.Range(5f, 9f);
        while (cat != null && calm < 15f) {
            bool visitorStanding = Visitor.I != null && Visitor.I.model != null;
            calm = visitorStanding ? 0 : calm + Time.deltaTime;
            // the odd low warning while he is still there
            if (visitorStanding && Time.time > nextGrowl) {
                nextGrowl = Time.time + Random.Range(7f, 12f);
                Sfx.At("cat_hiss", cat.transform.position + Vector3.up * 0.3f, 0.45f, 0.85f, false, 10);
            }
            yield return null;
        }
        // If the cat was destroyed meanwhile, the handle is cleared so CatHiss can start a new
        // watch.
        if (cat == null) { catWatch = null; yield break; }
        cat.transform.localScale = Vector3.one;
        yield return CatWalk(CatPath(cat.transform.position, CatSofa), 0.75f);
        if (cat) CatTo(CatSofa, 65);
        catWatch = null;
    }

    // Each room has a doorway for the cat to use. Walking in a straight line
    // from one to another cut through the back of the sofa, which reads as
    // broken collision even though nothing ever collided.
    static int CatRoom(Vector3 p) {
        return p.z > 0.5f && p.x < 1.5f ? 1 : (p.x < -1.5f ? 2 : 0);
    }

    /// <summary>
    /// Same room goes straight to the target. Otherwise the route is the exit waypoints of the
    /// start room, then the entry waypoints of the target room; room 0 adds none. Sofa to door
    /// gives (-4.05,1.58), (-1.3,1.58), (-0.3,0.9), (0,0.2), then the door.
    /// </summary>
    static List<Vector3> CatPath(Vector3 from, Vector3 to) {
        var pts = new List<Vector3>();
        int a = CatRoom(from), b = CatRoom(to);
        if (a != b) {
            if (a == 1) {
                if (from.x < -1.3f) pts.Add(new Vector3(from.x, 0, 1.58f));  // step out forward of the box
                pts.Add(new Vector3(-1.3f, 0, 1.58f));                        // through the doorway
                pts.Add(new Vector3(-0.3f, 0, 0.9f));                         // across forward of the sofa
                pts.Add(new Vector3(0f, 0, 0.2f));                            // and back to the foot of the bed
            }
            if (a == 2) {
                pts.Add(new Vector3(-2.1f, 0, -1.0f));   // turn and step back out across the doorway line
                pts.Add(new Vector3(-1.50f, 0, -0.95f)); // the doorway
                pts.Add(new Vector3(-0.8f, 0, -1.2f));   // back along the inside of the wall she sleeps against
            }
            List<Vector3> tail = new List<Vector3>();
            if (b == 1) {
                tail.Add(new Vector3(0, 0, 0.2f));   // stand up from the foot of the bed into the corridor
                tail.Add(new Vector3(-0.3f, 0, 0.9f));
                tail.Add(new Vector3(-1.3f, 0, 1.58f));
                if (to.x < -1.3f) tail.Add(new Vector3(to.x, 0, 1.58f));
            }
            if (b == 2) {
                tail.Add(new Vector3(-0.8f, 0, -1.2f)); // out of the foot of the bed, inside the wall line
                tail.Add(new Vector3(-1.5f, 0, -0.95f));
                tail.Add(new Vector3(-2.1f, 0, -1.0f));
            }
            pts.AddRange(tail);
        }
        pts.Add(to);
        return pts;
    }

    /// <summary>
    /// Height stays at the starting y, apart from a hop of up to 0.015. Each waypoint is reached at
    /// speed units per second and snapped to once within one frame's step. Turning is capped at 540
    /// degrees per second, and the walk ends early if the cat is destroyed.
    /// </summary>
    IEnumerator CatWalk(List<Vector3> pts, float speed) {
        float bob = 0, y0 = cat ? cat.transform.position.y : 0;
        foreach (Vector3 dest in pts) {
            while (cat != null) {
                Vector3 cur = cat.transform.position;
                Vector3 to = new Vector3(dest.x - cur.x, 0, dest.z - cur.z);
                float step = speed * Time.deltaTime;
                if (to.magnitude <= step) { cat.transform.position = new Vector3(dest.x, y0, dest.z); break; }
                Vector3 dir = to.normalized;
                Quaternion want = Quaternion.Euler(0, Mathf.Atan2(dir.x, dir.z) * 57.29578f, 0);
                cat.transform.rotation = Quaternion.RotateTowards(cat.transform.rotation, want, 540 * Time.deltaTime);
                bob += Time.deltaTime * speed * 9;
                cat.transform.position = new Vector3(cur.x + dir.x * step,
                    y0 + Mathf.Abs(Mathf.Sin(bob)) * 0.015f, cur.z + dir.z * step);
                yield return null;
            }
        }
        // Clears any bob left from the last frame so she ends at her starting height.
        if (cat) { Vector3 p = cat.transform.position; cat.transform.position = new Vector3(p.x, y0, p.z); }
    }

    public bool HandShowing { get { return hand != null; } }

    // For the bath-hand night: something pale in the water, just under the surface.
    public IEnumerator HandInBath() {
        if (hand != null) yield break;
        hand = Library.Spawn("Prop_Hand", root);
        hand.name = "BathHand";
        Vector3 rest = BathWater + new Vector3(0.25f, -0.55f, 0.05f), up = BathWater + new Vector3(0.25f, -0.07f, 0.05f);
        hand.transform.rotation = Quaternion.Euler(-12, 200, 8);
        float t = 0;
        while (t < 0.5f) { t += Time.deltaTime; hand.transform.position = Vector3.Lerp(rest, up, Mathf.SmoothStep(0, 1, t / 0.5f)); yield return null; }
        Sfx.At("water_splash", BathWater, 0.8f, 1, false, 12);
        yield return new WaitForSeconds(1.1f);
        t = 0;
        while (t < 0.35f) { t += Time.deltaTime; hand.transform.position = Vector3.Lerp(up, rest, t / 0.35f); yield return null; }
        Destroy(hand); hand = null;
    }

    void Update() {
        if (!built) return;
        if (candleLight) {
            // When lit, the target is 1.25 plus up to 0.25 of slow noise, minus up to 0.1 of fast
            // noise: about 1.15–1.5.
            float flick = candleOn * (1.25f + 0.25f * Mathf.PerlinNoise(Time.time * 5, 0.2f) - 0.1f * Mathf.PerlinNoise(Time.time * 17, 0.7f));
            // Limited to 4 units per second, so a full light-up or fade takes roughly a third of a
            // second.
            candleLight.intensity = Mathf.MoveTowards(candleLight.intensity, flick, Time.deltaTime * 4);
            foreach (Transform f in flames) {
                if (!f) continue;
                f.gameObject.SetActive(candleOn > 0.5f);
                // Flame height varies between 0.9 and 1.1; sampling noise at each flame's own x
                // keeps the two flames out of step.
                f.localScale = new Vector3(1, 0.9f + 0.2f * Mathf.PerlinNoise(Time.time * 9, f.position.x), 1);
            }
        }
    }
}
}
