/*
 * Builds a television rig once: a screen quad with its own material copy, a glow light, a looping
 * 3D audio source, a feed camera rendering into a 320x240 texture and a reflection camera
 * rendering into a 96x72 texture. Show picks a channel by posing the feed camera, setting its
 * culling mask and writing shader floats on the screen material. SetScreen returns the set to the
 * dark-glass state, which samples the reflection texture. Each frame, Update switches the set off
 * when a timer expires or the power is down (unless haunted), flickers the light, and runs the
 * reflection camera only while the player is near and facing the screen.
 */
using UnityEngine;

namespace Waterline
{
// A cathode-ray set in the living room. One camera renders live feeds into a
// RenderTexture that the screen shader throws back as old broadcast. When the
// set is off, the dark glass shows a dim reflection of the room.
public class TV : MonoBehaviour
{
    /// <summary>
    /// Set in Awake, so a later TV waking up replaces the reference.
    /// </summary>
    public static TV I;

    /// <summary>
    /// Only Off counts as dark for IsOn; Static is on but has the feed camera disabled.
    /// </summary>
    public enum Channel { Off, News, Static, TestCard, Stairs, Room, Choir }

    /// <summary>
    /// Layer shared by the subtitle overlay, the studio card and any phantom; TestCard and Choir
    /// narrow the feed camera to this layer alone.
    /// </summary>
    public const int Layer = 29;

    /// <summary>
    /// World-space centre of the picture: the fallback cabinet, glow, sounds, reflection camera and
    /// the mirror maths in Update are all placed from it.
    /// </summary>
    public static readonly Vector3 ScreenPos = new Vector3(-3.835f, 0.735f, 3.5f);

    Transform root;
    Transform screen;
    Material  screenMat;
    Light     glow;
    AudioSource hum;

    Camera cam;
    Camera reflCam;
    RenderTexture rt;
    RenderTexture reflRT;
    TextMesh overlay;

    Transform studio;
    TextMesh  cardText;
    GameObject phantom;

    public Channel Current { get; private set; }
    public bool IsOn => Current != Channel.Off;
    /// <summary>
    /// Forced false whenever the channel is Off; while true, Update ignores Atmos reporting the
    /// power down.
    /// </summary>
    public bool Haunted { get; private set; }

    void Awake() { I = this; }

    void Start()
    {
        Build();
        SetScreen(false);
    }

    bool built;

    public void Build()
    {
        // Start and every Show call Build, so this flag makes the rig get built exactly once,
        // whichever runs first.
        if (built) return; built = true;
        root = new GameObject("TVRig").transform;

        // Uses the scene object returned by World.G when there is one; otherwise it places a cube
        // 0.24 further along +Z, behind the picture.
        var set = World.G("TV");
        if (!set)
        {
            set = GameObject.CreatePrimitive(PrimitiveType.Cube);
            set.name = "TVFallback";
            set.transform.SetParent(root, false);
            set.transform.position   = ScreenPos + new Vector3(0, 0, 0.24f);
            set.transform.localScale = new Vector3(0.58f, 0.45f, 0.46f);
            var cab = Library.Mat("WL_Plastic") ?? Library.Mat("WL_WoodDark");
            set.GetComponent<Renderer>().sharedMaterial = cab;
        }
        // Found or made, the set ends up with a Spot whose id is "TV" and a collider.
        var sp = set.GetComponent<Spot>();
        if (!sp) sp = set.AddComponent<Spot>();
        sp.id = "TV";
        if (!set.GetComponent<Collider>()) set.AddComponent<BoxCollider>();

        // The picture.
        var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
        Object.Destroy(quad.GetComponent<Collider>());
        quad.name = "TVScreen";
        screen = quad.transform;
        screen.SetParent(root, false);
        screen.position   = ScreenPos;
        screen.rotation   = Quaternion.identity;         // normal on -Z, faces the living room
        screen.localScale = new Vector3(0.41f, 0.35f, 1);
        var shared = Library.Mat("WL_TVScreen");
        // A separate Material instance, so the per-channel SetFloat and SetTexture calls never
        // touch the shared library asset.
        screenMat = shared ? new Material(shared) : new Material(Shader.Find("Waterline/TVScreen"));
        quad.GetComponent<Renderer>().sharedMaterial = screenMat;
        quad.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

        glow = new GameObject("TVGlow").AddComponent<Light>();
        glow.transform.SetParent(root, false);
        // Sits 0.08 above the picture and 0.5 toward -Z, into the room, at zero intensity and
        // disabled; Show enables it and Update drives its flicker.
        glow.transform.position = ScreenPos + new Vector3(0, 0.08f, -0.5f);
        glow.type = LightType.Point;
        glow.range = 4f; glow.intensity = 0f;
        glow.shadows = LightShadows.None;
        glow.enabled = false;

        // Silent until Show sets a clip and a volume; linear rolloff fades it out by 14 units.
        hum = set.AddComponent<AudioSource>();
        hum.loop = true; hum.spatialBlend = 1f;
        hum.minDistance = 1f; hum.maxDistance = 14f;
        hum.rolloffMode = AudioRolloffMode.Linear;
        hum.volume = 0f; hum.playOnAwake = false;
        Sfx.Route(hum, "tv_static");

        // The render machinery.
        rt = new RenderTexture(320, 240, 16) { filterMode = FilterMode.Point, name = "TVRT" };
        // For the dark screen: the room seen in its own glass, barely.
        reflRT = new RenderTexture(96, 72, 16) { filterMode = FilterMode.Bilinear, name = "TVReflRT" };

        // Sets bits 0 to 29, so both cameras draw layers 0 through 29, including Layer, and never
        // layers 30 or 31.
        int mask = (1 << 30) - 1;   // layers 0-29

        var c = new GameObject("TVCam");
        cam = c.AddComponent<Camera>();
        cam.targetTexture = rt;
        cam.cullingMask   = mask;
        cam.enabled       = false;           // rendered on demand
        cam.clearFlags    = CameraClearFlags.SolidColor;
        cam.backgroundColor = new Color(0.02f, 0.02f, 0.03f);
        cam.nearClipPlane = 0.05f;
        cam.farClipPlane  = 900f;

        var rc = new GameObject("TVReflCam");
        reflCam = rc.AddComponent<Camera>();
        // Initial pose facing -Z, out into the room; while the reflection is live, Update
        // overwrites this pose every frame.
        rc.transform.position = ScreenPos + Vector3.back * 0.02f;
        rc.transform.rotation = Quaternion.Euler(0, 180, 0);
        reflCam.fieldOfView = 70;
        reflCam.nearClipPlane = 0.05f; reflCam.farClipPlane = 12f;
        reflCam.targetTexture = reflRT;
        reflCam.cullingMask   = mask;
        reflCam.enabled       = false;
        reflCam.clearFlags    = CameraClearFlags.SolidColor;
        reflCam.backgroundColor = Color.black;

        // Subtitles burned into the picture so they roll with everything else.
        var go = new GameObject("TVOverlay");
        go.layer = Layer;
        // A child of the feed camera, 0.5 in front and lower left, so the subtitles follow every
        // channel's camera pose.
        go.transform.SetParent(cam.transform, false);
        go.transform.localPosition = new Vector3(-0.27f, -0.17f, 0.5f);
        overlay = go.AddComponent<TextMesh>();
        // Hud.I and its pixel font must exist before Build runs; BuildStudio relies on them too.
        overlay.font = Hud.I.pixel;
        overlay.fontSize = 16;
        overlay.characterSize = 0.03f;
        overlay.anchor = TextAnchor.LowerLeft;
        overlay.color  = new Color(0.95f, 0.95f, 0.9f);
        go.GetComponent<MeshRenderer>().sharedMaterial = Hud.I.pixel.material;

        BuildStudio();
        SetScreen(false);
    }

    // ---- the playback studio: a test card -----------------------------------
    void BuildStudio()
    {
        studio = new GameObject("TVStudio").transform;
        // The card lives 500 units below the origin; the card channels park the feed camera here.
        studio.position = new Vector3(0, -500, 0);

        var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
        Object.Destroy(quad.GetComponent<Collider>());
        quad.layer = Layer;
        quad.transform.SetParent(studio, false);
        // One unit along +Z, exactly where a camera at the studio position with identity rotation
        // is looking.
        quad.transform.localPosition = new Vector3(0, 0, 1f);
        quad.transform.localScale    = new Vector3(1.4f, 1.05f, 1);
        // Its own material with the bar texture, no roll, no noise, no darkening.
        var m = new Material(Library.Mat("WL_TVScreen") ?? new Material(Shader.Find("Waterline/TVScreen")));
        m.SetTexture("_MainTex", Bars());
        m.SetFloat("_Roll", 0f); m.SetFloat("_Noise", 0f);
        m.SetFloat("_Dark", 0f); m.SetFloat("_Bright", 0.9f);
        quad.GetComponent<Renderer>().sharedMaterial = m;

        var go = new GameObject("CardText");
        go.layer = Layer;
        go.transform.SetParent(studio, false);
        go.transform.localPosition = new Vector3(0, -0.28f, 0.95f);
        cardText = go.AddComponent<TextMesh>();
        cardText.font = Hud.I.pixel;
        cardText.fontSize = 16;
        cardText.characterSize = 0.045f;
        cardText.anchor = TextAnchor.MiddleCenter;
        cardText.alignment = TextAlignment.Center;
        cardText.color = Color.white;
        go.GetComponent<MeshRenderer>().sharedMaterial = Hud.I.pixel.material;
    }

    /// <summary>
    /// Makes a 56x42 bar pattern: x / 8 picks one of seven colours (56 / 8 = 7, so x = 55 gives
    /// index 6), and rows with y below 12 form the dark strip. Apply(false, true) uploads the
    /// texture and frees its CPU-side copy.
    /// </summary>
    static Texture2D Bars()
    {
        var c = new[] { new Color(.75f,.75f,.75f), new Color(.75f,.75f,0), new Color(0,.75f,.75f),
                        new Color(0,.75f,0), new Color(.75f,0,.75f), new Color(.75f,0,0), new Color(0,0,.75f) };
        var t = new Texture2D(56, 42, TextureFormat.RGB24, false) { name = "TVBars", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
        for (int y = 0; y < 42; y++)
            for (int x = 0; x < 56; x++)
                // Dark strip under the bars, where the card text sits.
                t.SetPixel(x, y, y < 12 ? new Color(.06f, .06f, .08f) : c[x / 8]);
        t.Apply(false, true);
        return t;
    }

    // ---- public channel surface --------------------------------------------
    public void Show(Channel c, bool haunted = false, float seconds = -1, string text = null)
    {
        Build();
        // Re-tuning an already-live channel clicks once.
        bool wasOn = IsOn;
        Current  = c;
        Haunted  = haunted && c != Channel.Off;
        // A non-positive seconds means no auto-off; for example, seconds 5 at Time.time 100 gives
        // offAt 105, and Update calls Off once time passes it.
        offAt    = seconds > 0 ? Time.time + seconds : -1f;

        // Off skips everything below; the off sound plays only if the set had been on.
        if (c == Channel.Off) { SetScreen(false); if (wasOn) Sfx.At("tv_off", ScreenPos, 0.5f, 1f); return; }

        if (!wasOn) Sfx.At("tv_on", ScreenPos, 0.55f);

        // A common baseline each channel starts from before the switch overrides it: overlay
        // cleared, full colour, roll 0.3, the feed texture on the screen.
        overlay.text = "";
        screenMat.SetFloat("_Noise", 0); screenMat.SetFloat("_Gray", 0);
        screenMat.SetFloat("_Dark", 0);  screenMat.SetFloat("_Mirror", 0);
        screenMat.SetFloat("_Bright", 1.25f);
        screenMat.SetFloat("_Roll", 0.3f);
        screenMat.SetTexture("_MainTex", rt);
        cam.enabled = true;
        // Resets the mask, because an earlier card channel may have narrowed it to Layer only.
        cam.cullingMask = (1 << 30) - 1;
        cam.fieldOfView = 55;

        var glowCol = new Color(.55f, .65f, .9f);
        AudioClip loop = null;

        switch (c)
        {
            case Channel.News:
                cam.transform.position = new Vector3(55f, 30, 70);
                cam.transform.LookAt(new Vector3(-30, -22, 170));
                overlay.text = Loc.T(text ?? "WGHV  LIVE\nFLASH FLOOD WARNING");
                loop = Sfx.Clip("tv_hiss");
                break;

            case Channel.Stairs:
                cam.transform.position = new Vector3(-6.45f, 2.6f, -4.45f);
                cam.transform.LookAt(new Vector3(0.2f, 0.8f, -5.3f));
                cam.fieldOfView = 62;
                // Grey, brighter picture; adds Layer to the mask so a phantom placed on it shows
                // in the feed.
                cam.cullingMask |= 1 << Layer;
                screenMat.SetFloat("_Gray", 1); screenMat.SetFloat("_Bright", 1.6f);
                overlay.text = Loc.T(text ?? "CAM 2   STAIRS   10F");
                glowCol = new Color(.7f, .72f, .75f);
                loop = Sfx.Clip("tv_hiss");
                break;

            case Channel.Room:
                cam.transform.position = new Vector3(1.3f, 2.5f, 0.75f);
                cam.transform.LookAt(new Vector3(-3.4f, 0.6f, 1.8f));
                cam.fieldOfView = 70;
                cam.cullingMask |= 1 << Layer;
                screenMat.SetFloat("_Gray", 0.85f); screenMat.SetFloat("_Bright", 1.9f);
                overlay.text = Loc.T(text ?? "CAM 4   10C");
                glowCol = new Color(.7f, .72f, .75f);
                loop = Sfx.Clip("tv_hiss");
                break;

            case Channel.TestCard:
            case Channel.Choir:
                // With identity rotation, the camera looks along +Z at the card quad, and the mask
                // of Layer alone leaves only the card and its text. Choir gets its own caption and
                // the song_hum loop, TestCard the tv_tone loop.
                cam.transform.position = studio.position;
                cam.transform.rotation = Quaternion.identity;
                cam.cullingMask = 1 << Layer;
                cardText.text = Loc.T(text ?? (c == Channel.Choir ? "PLEASE STAND BY" : "THE TIDE IS KIND"));
                glowCol = new Color(.8f, .75f, .7f);
                loop = Sfx.Clip(c == Channel.Choir ? "song_hum" : "tv_tone");
                break;

            // Any channel not listed above also falls here; the feed camera stops and the shader's
            // noise takes over.
            default:   // Static: snow, nothing rendered
                cam.enabled = false;
                screenMat.SetFloat("_Noise", 1);
                glowCol = new Color(.75f, .78f, .85f);
                loop = Sfx.Clip("tv_static");
                break;
        }

        glow.color = glowCol; glow.enabled = true;
        // The clip restarts only when it changes or has stopped, so moving between channels that
        // share tv_hiss keeps the loop running. A null clip is assigned but never played.
        if (hum.clip != loop || !hum.isPlaying)
        {
            hum.clip = loop;
            if (loop) hum.Play();
        }
        // Static plays at 0.45, other channels at 0.3, scaled by the gain Sfx.ClipGain returns for
        // the clip's name, or for "tv_static" when there is no clip.
        hum.volume = (c == Channel.Static ? 0.45f : 0.3f) * Sfx.ClipGain(loop ? loop.name : "tv_static");
    }

    public void Off() { Show(Channel.Off); }

    // A figure placed on the camera layer so only the TV feeds see it.
    public void Phantom(bool on, Vector3 at = default, float yaw = 0f, string model = "Char_Drowned", string baseName = "Drowned", int stage = 2)
    {
        // Any earlier figure is destroyed first, so at most one phantom exists; Phantom(false)
        // only clears.
        if (phantom) Destroy(phantom);
        phantom = null;
        if (!on) return;
        phantom = Library.Spawn(model);
        phantom.name = "TVPhantom";
        phantom.transform.position = at;
        phantom.transform.rotation = Quaternion.Euler(0, yaw, 0);
        Mutation.Apply(phantom, baseName, stage, 0.8f);
        // The figure loses its colliders, and every child, including inactive ones, moves onto
        // Layer.
        foreach (var c in phantom.GetComponentsInChildren<Collider>(true)) Destroy(c);
        foreach (var t in phantom.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = Layer;
    }

    void SetScreen(bool on)
    {
        // Does nothing before Build, because the cameras, light and material don't exist yet.
        if (!built) return;
        cam.enabled = false;
        glow.enabled = false;
        if (hum) { hum.Stop(); hum.volume = 0; }

        // Off: the dark glass shows the room's reflection.
        screenMat.SetTexture("_MainTex", reflRT);
        screenMat.SetFloat("_Dark", 1f);
        screenMat.SetFloat("_Mirror", 1f);
        screenMat.SetFloat("_Noise", 0);
        screenMat.SetFloat("_Gray", 0.4f);
        screenMat.SetFloat("_Bright", 1.0f);
        screenMat.SetFloat("_Roll", 0);
    }

    /// <summary>
    /// Stays -1 when no timer is running; Show sets it.
    /// </summary>
    float offAt = -1f;

    void Update()
    {
        if (!built) return;
        // A timed channel ends here; a power cut turns off any channel that is not haunted, and is
        // skipped when Atmos.I is absent.
        if (IsOn && offAt > 0 && Time.time > offAt) Off();
        if (IsOn && !Haunted && Atmos.I && !Atmos.I.PowerOn) Off();

        // Base intensity 0.9 for Static, 0.7 otherwise, times 0.75 to 1.0 from Perlin noise; a
        // noise of 0.5 on News gives 0.7 * 0.875 = 0.6125.
        if (IsOn && glow.enabled)
            glow.intensity = (Current == Channel.Static ? .9f : .7f) *
                             (0.75f + 0.25f * Mathf.PerlinNoise(Time.time * 7f, .4f));

        // The reflection only renders while the player is close and looking at
        // the dark screen.
        var pc = PlayerController.I;
        // The player must be within 3.6 units and looking at the screen: a dot product above 0.55
        // means the screen lies within about 57 degrees of view centre.
        bool looking = !IsOn && pc != null &&
                       Vector3.Distance(pc.cam.transform.position, ScreenPos) < 3.6f &&
                       Vector3.Dot(pc.cam.transform.forward, (ScreenPos - pc.cam.transform.position).normalized) > 0.55f;
        // Writes enabled only when the state changes.
        if (reflCam.enabled != looking) reflCam.enabled = looking;
        if (looking)
        {
            var p = pc.cam.transform.position;
            // Mirrors the player across the glass plane z = ScreenPos.z; with the screen at z 3.5
            // and the player at z 1, the reflection camera stands at z 6.
            var mp = new Vector3(p.x, p.y, 2f * ScreenPos.z - p.z);
            reflCam.transform.position = mp;
            // Aims from the mirrored point through the screen centre; the factor 4 pushes the
            // target further out along that same line.
            reflCam.transform.LookAt(ScreenPos + (ScreenPos - mp) * 4f);
            // Push the near plane past the mirror line.
            reflCam.nearClipPlane = Mathf.Max(0.05f, Mathf.Abs(mp.z - ScreenPos.z) + 0.03f);
            reflCam.cullingMask = (1 << 30) - 1;
        }
    }
}
}
