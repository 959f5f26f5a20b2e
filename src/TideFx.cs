/*
 * Runs a flood effect over a fixed floor rectangle. Begin creates a single instance, and its Build
 * makes every mesh, generated texture, material, light, post-processing override, overlay and
 * particle system up front, then records the scene's fog, camera background and two global ambient
 * colours. Callers steer the effect through Flood, Pour, Jolt, Spew and the public glow, sick and
 * outside fields; each Update eases the shown values and redraws the water, lights, flying drops
 * and screen effects from them. LevelAt answers water height for other code and also decides when
 * the head counts as under. Destroying the object puts the recorded scene settings back and frees
 * what it generated.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace Waterline
{
    /// <summary>
    /// Rising water. All procedural: one vertex buffer, flat bands of quads, one
    /// moving surface. This draws over the floor and <see cref="LevelAt"/> hands the rest
    /// of the game the waterline. Destroying it puts the room's fog, sky and sound back.
    /// </summary>
    public class TideFx : MonoBehaviour
    {
        /// <summary>
        /// The single live instance. Begin sets it, and End or OnDestroy clears it.
        /// </summary>
        public static TideFx I;
        /// <summary>
        /// Cached shader property IDs for the two global ambient colours. Build reads them before
        /// any change, UpdateLights tints them, and OnDestroy writes the recorded values back.
        /// </summary>
        static readonly int idSky = Shader.PropertyToID("_WL_AmbientSky");
        static readonly int idGround = Shader.PropertyToID("_WL_AmbientGround");
        /// <summary>
        /// Shared tint used by the main glow materials and as the default colour of every light
        /// made by NewLight.
        /// </summary>
        public static readonly Color Teal = new Color(0.30f, 0.84f, 0.92f);

        // Floor footprint the water can cover.
        const float X0 = -7f, X1 = 7f, Z0 = -6.2f, Z1 = 4f;

        /// <summary>
        /// True when the water enters from the Z1 side (the window) and spreads toward Z0. False
        /// means it enters at Z0 and spreads toward Z1. Span, the leading-edge strip, the pour, the
        /// outside glow and the window calls all branch on it.
        /// </summary>
        bool fromWindow;
        /// <summary>
        /// Transform used as the eyes for the submersion test, the near light and the spew origin.
        /// It falls back to the main camera when there is no player.
        /// </summary>
        Transform head;

        /// <summary>
        /// floodMesh is rebuilt every frame and shared by the water and both caustic layers.
        /// frontMesh is the leading-edge strip.
        /// </summary>
        Mesh floodMesh, frontMesh;
        Transform floodT, glowT, glow2T, frontT;
        Transform sheetT, sheetGlowT, poolT, outGlowT;
        Material floodMat, glowMat, glow2Mat, frontMat, sheetMat, sheetGlowMat, poolMat, dropGlowMat, outGlowMat, pourMat, foamMat, rippleMat;

        // How much of the span is water, and how high its face sits.
        float level, levelTarget, levelRate = 0.1f;
        /// <summary>
        /// cover is the fraction of the 10.2-unit depth that is flooded, kept in 0..1 by Flood's
        /// clamp. The rates are units per second, set by Flood.
        /// </summary>
        float cover, coverTarget, coverRate = 0.2f;
        /// <summary>
        /// Target brightness for the glow. glowShown follows it at 0.5 per second, so a jump from 0
        /// to 1 takes two seconds to show.
        /// </summary>
        public float glow;
        float glowShown;

        // The pour.
        bool pouring;
        /// <summary>
        /// Eases toward 1 or 0 at 1.5 per second depending on pouring. It scales pour and mist
        /// emission and gates the sill films and ripples.
        /// </summary>
        float pourShown;
        ParticleSystem pour, mist;
        Transform pourFloor, sillFilmT, frameFilmT, foamT;
        /// <summary>
        /// One quad per ripple. Each has its own material copy so its drip rate differs, and
        /// OnDestroy frees those copies one by one.
        /// </summary>
        readonly List<Transform> ripples = new List<Transform>();

        // Figure lit by its own water.
        Transform figure;
        Light figLight;

        /// <summary>
        /// inLight lights the water body, nearLight lights the area ahead of the eyes, and
        /// poolLight sits over the spew pool. All start at intensity 0.
        /// </summary>
        Light inLight, nearLight, poolLight;
        GameObject volGo;
        VolumeProfile prof;
        ColorAdjustments ca;
        Vignette vig;
        LensDistortion lens;
        ChromaticAberration chroma;

        // 0..1; drives vignette, lens wobble and fringing.
        public float sick;
        /// <summary>
        /// Short shock set by Jolt. It decays to zero at 1.4 per second, so a Jolt(1) fades in
        /// about 0.7 seconds.
        /// </summary>
        float spike;
        /// <summary>
        /// 0 when the eyes are dry, 1 when fully under. It moves at 2.5 per second, so a full
        /// transition takes 0.4 seconds, and it drives the overlay, muffle, fog and part of the
        /// grading.
        /// </summary>
        float under;
        Canvas canvas;
        Image overlay;
        AudioLowPassFilter muffle;

        /// <summary>
        /// Scene values recorded in Build before any change. UpdateView blends away from them and
        /// OnDestroy restores them.
        /// </summary>
        Color fog0, bg0, sky0, ground0;
        float fogStart0, fogEnd0;
        bool fogOn0;

        // The mess left behind.
        readonly List<Drop> drops = new List<Drop>();
        Mesh dropMesh;
        /// <summary>
        /// spewRate is drops per second. spewAcc carries the fractional remainder between frames so
        /// low rates still emit.
        /// </summary>
        float spewRate, spewAcc;
        /// <summary>
        /// Spew puddle size in 0..1, grown only by drops larger than 0.02. poolAt is where it sits.
        /// </summary>
        float pool;
        Vector3 poolAt;

        // Forearms on screen while it is happening.
        public TideArms arms;
        // Water height outside the window.
        public float outside = -0.15f;
        public float Level { get { return level; } }

        /// <summary>
        /// Calls End first so at most one instance exists. Because End uses DestroyImmediate, the
        /// old instance's OnDestroy restores fog, background and ambient before the new Build
        /// records them, so the new instance records the room's own values rather than flooded
        /// ones.
        /// </summary>
        public static TideFx Begin(bool window)
        {
            End();
            var go = new GameObject("TideFx");
            I = go.AddComponent<TideFx>();
            I.fromWindow = window;
            I.Build();
            return I;
        }

        public static void End()
        {
            // DestroyImmediate rather than Destroy, so the old instance's cleanup has run by the
            // time Begin builds its successor.
            if (I) DestroyImmediate(I.gameObject);
            I = null;
        }

        /// <summary>Waterline height at a point, 0 where there is none. The player asks this.</summary>
        public float LevelAt(Vector3 p)
        {
            // The x test uses the full footprint width. Only the z range depends on cover, so
            // anything beyond X0..X1 is dry at any cover.
            if (p.x < X0 || p.x > X1) return 0f;
            float a, b;
            Span(out a, out b);
            if (p.z < a || p.z > b) return 0f;
            // Inside the covered area the height is the same everywhere, because the surface is a
            // single flat plane.
            return level;
        }

        /// <summary>
        /// Converts cover into a z interval. Z1 minus Z0 is 10.2, so cover 1 spans the whole
        /// footprint. At cover 0.5, len is 5.1, giving -1.1..4 from the window or -6.2..-1.1 from
        /// Z0. At cover 0 both ends meet at the entry side.
        /// </summary>
        void Span(out float a, out float b)
        {
            float len = 10.2f * cover;
            if (fromWindow) { a = Z1 - len; b = Z1; }
            else { a = Z0; b = Z0 + len; }
        }

        /// <summary>
        /// Sets targets and per-second rates so cover and level both arrive together after the
        /// given time. For example, cover 0 to 0.6 and level 0 to 0.3 over 3 seconds gives rates of
        /// 0.2 and 0.1. Any time under 0.05 is raised to 0.05, so zero or negative seconds means
        /// near-instant, and calling again mid-flood restarts from the current values.
        /// </summary>
        public void Flood(float toCover, float toLevel, float seconds)
        {
            coverTarget = Mathf.Clamp01(toCover);
            levelTarget = toLevel;
            float s = Mathf.Max(0.05f, seconds);
            coverRate = Mathf.Abs(coverTarget - cover) / s;
            levelRate = Mathf.Abs(levelTarget - level) / s;
        }

        public void Pour(bool on) { pouring = on; }
        /// <summary>
        /// Takes the larger of the current and new spike, so a small jolt never shortens a bigger
        /// one still decaying.
        /// </summary>
        public void Jolt(float amount) { spike = Mathf.Max(spike, amount); }
        public void Spew(float rate) { spewRate = rate; }

        /// <summary>
        /// Runs once from Begin, before any Update. It builds everything with lights, glows and
        /// emission at zero, records scene settings near the end, and then calls UpdateWater once
        /// so the first frame is correct.
        /// </summary>
        void Build()
        {
            var pc = PlayerController.I;
            head = pc ? pc.head : Camera.main.transform;

            // Library.Mat is called twice. When it yields a material a copy is made, so the tints
            // below do not alter the shared asset.
            floodMat = Library.Mat("WL_WaterIndoor")
                ? new Material(Library.Mat("WL_WaterIndoor"))
                : new Material(Shader.Find("Universal Render Pipeline/Unlit"));
            floodMat.name = "WL_TideWater";
            // Dark green-teal water. Faint on its own — the glow is what reads it.
            floodMat.SetColor("_BodyColor", new Color(0.04f, 0.15f, 0.14f, 0.84f));
            floodMat.SetFloat("_Ripple", 0.65f);
            floodMat.SetFloat("_Glint", 1.6f);

            floodMesh = new Mesh { name = "TideFlood" };
            floodMesh.MarkDynamic();
            floodT = Part("TideWater", floodMesh, floodMat);

            glowMat = GlowMat(CausticTex(17), Teal, 0.6f);
            glow2Mat = GlowMat(CausticTex(41), new Color(0.50f, 1f, 0.90f), 0.35f);
            glowT = Part("TideGlow", floodMesh, glowMat);
            glow2T = Part("TideGlow2", floodMesh, glow2Mat);

            // Width 14 matches X1 minus X0, so the edge strip spans the whole footprint width.
            frontMesh = Quad(14f, 0.4f);   // width x depth, lies flat
            frontMat = GlowMat(EdgeTex(), new Color(0.75f, 1f, 0.95f), 1.2f);
            frontT = Part("TideFront", frontMesh, frontMat);

            // The sheet coming over the sill: a standing quad through the rain material going green.
            sheetMat = Library.Mat("WL_Rain") ? new Material(Library.Mat("WL_Rain")) : null;
            if (sheetMat)
            {
                sheetMat.SetColor("_Color", new Color(0.70f, 0.95f, 1f, 1f));
                sheetMat.SetFloat("_Density", 44f);
                sheetMat.SetFloat("_Speed", 3.4f);
                sheetMat.SetFloat("_Length", 0.3f);
                sheetMat.SetFloat("_Amount", 1f);
            }
            // Vertical quad, so its u runs 0..3 across the width and the rain texture repeats
            // three times instead of stretching. The glow copy sits 0.01 further along z to stay
            // off the same plane.
            var sheet = Quad(3f, 0.86f, true);
            sheetT = Part("TideSheet", sheet, sheetMat);
            sheetT.position = new Vector3(-1.75f, 0.41f, 3.84f);
            sheetGlowMat = GlowMat(SheetTex(), Teal, 0.5f);
            sheetGlowT = Part("TideSheetGlow", sheet, sheetGlowMat);
            sheetGlowT.position = new Vector3(-1.75f, 0.41f, 3.85f);

            // Built but kept off.
            sheetT.gameObject.SetActive(false);
            sheetGlowT.gameObject.SetActive(false);
            if (fromWindow) BuildPour();
            // Pulls WindowView's near edge to 4.2. OnDestroy sets it to 5.
            if (fromWindow && WindowView.I) WindowView.I.SetNearEdge(4.2f);
            // Glow on the water outside the window.
            if (fromWindow)
            {
                outGlowMat = GlowMat(SoftTex(), Teal, 0f);
                // 26 by 16 flat quad at z 12.2 (set in UpdateWater). Its v=0 edge, where SoftTex
                // is brightest, lands at z 4.2, nearest the window.
                outGlowT = Part("TideOutsideGlow", Quad(26f, 16f), outGlowMat);
            }

            poolMat = GlowMat(BlobTex(), new Color(0.60f, 1f, 0.92f), 0f);
            poolT = Part("TidePool", Quad(1f, 1f), poolMat);

            dropGlowMat = GlowMat(Texture2D.whiteTexture, new Color(0.55f, 0.95f, 1f), 0.75f);
            dropMesh = Octahedron();

            // Lights start dark; Update drives them.
            inLight = NewLight("TideLight", fromWindow ? new Vector3(-1.75f, 0.9f, 5f) : new Vector3(0f, 0.35f, -5.1f), 9.5f);
            nearLight = NewLight("TideNear", Vector3.zero, 3.4f);
            poolLight = NewLight("TidePoolLight", Vector3.zero, 1.8f);

            volGo = new GameObject("TideVolume");
            volGo.transform.SetParent(transform, false);
            var vol = volGo.AddComponent<Volume>();
            // Global, priority 20 and full weight, so these overrides apply everywhere and win
            // over lower-priority volumes. The profile is created at runtime and destroyed in
            // OnDestroy.
            vol.isGlobal = true; vol.priority = 20f; vol.weight = 1f;
            prof = ScriptableObject.CreateInstance<VolumeProfile>();
            ca = prof.Add<ColorAdjustments>(true);
            // Only the overrides set here are driven. UpdateView rewrites colour filter, exposure,
            // saturation, vignette, lens and chroma values every frame.
            ca.contrast.Override(8f);
            ca.saturation.Override(-6f);
            ca.postExposure.Override(0f);
            ca.colorFilter.Override(Color.white);
            vig = prof.Add<Vignette>(true);
            vig.intensity.Override(0.34f);
            vig.smoothness.Override(0.45f);
            vig.color.Override(Color.black);
            lens = prof.Add<LensDistortion>(true);
            lens.intensity.Override(0f);
            lens.scale.Override(1f);
            chroma = prof.Add<ChromaticAberration>(true);
            chroma.intensity.Override(0f);
            vol.sharedProfile = prof;

            // Screen-space overlay tint for being under.
            var cgo = new GameObject("TideOverlay");
            cgo.transform.SetParent(transform, false);
            canvas = cgo.AddComponent<Canvas>();
            // Screen-space overlay with anchors stretched to the full screen. Alpha starts at 0
            // and UpdateView raises it to 0.38 when fully under. raycastTarget is off so it never
            // takes UI input.
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 5;
            var gi = new GameObject("Tint");
            gi.transform.SetParent(cgo.transform, false);
            overlay = gi.AddComponent<Image>();
            overlay.raycastTarget = false;
            var ort = overlay.rectTransform;
            ort.anchorMin = Vector2.zero; ort.anchorMax = Vector2.one;
            ort.offsetMin = ort.offsetMax = Vector2.zero;
            overlay.color = new Color(0.02f, 0.16f, 0.14f, 0f);

            // Muffle the listener while under.
            var audio = Object.FindFirstObjectByType<AudioListener>();
            if (audio)
            {
                // The filter goes on the listener's own object. A cutoff of 22000 leaves audio
                // nearly untouched until under lowers it toward 520.
                muffle = audio.gameObject.AddComponent<AudioLowPassFilter>();
                muffle.cutoffFrequency = 22000f;
            }

            // Recorded after all objects exist but before any Update, so these hold the scene's
            // values. UpdateView blends from them and OnDestroy writes them back.
            fogOn0 = RenderSettings.fog; fog0 = RenderSettings.fogColor;
            fogStart0 = RenderSettings.fogStartDistance; fogEnd0 = RenderSettings.fogEndDistance;
            Camera cam = pc ? pc.cam : Camera.main;
            if (cam) bg0 = cam.backgroundColor;
            sky0 = Shader.GetGlobalColor(idSky);
            ground0 = Shader.GetGlobalColor(idGround);

            if (pc) arms = TideArms.Create(pc.head);

            UpdateWater();
        }

        /// <summary>
        /// Undoes Build in order: scene state first, then generated assets. Each material made by
        /// GlowMat owns a texture in _BaseMap, so that texture is destroyed before the material.
        /// Ripple materials and meshes are per-ripple copies and are freed separately. sheetGlowT
        /// shares the sheet mesh, so only sheetT's mesh is freed.
        /// </summary>
        void OnDestroy()
        {
            // Clears the static only when it still points here, so destroying a stale instance
            // cannot clear a newer one.
            if (I == this) I = null;
            if (muffle) Destroy(muffle);
            RenderSettings.fog = fogOn0;
            RenderSettings.fogColor = fog0;
            RenderSettings.fogStartDistance = fogStart0;
            RenderSettings.fogEndDistance = fogEnd0;
            var pc = PlayerController.I;
            if (pc && pc.cam) pc.cam.backgroundColor = bg0;
            Shader.SetGlobalColor(idSky, sky0);
            Shader.SetGlobalColor(idGround, ground0);
            if (arms) Destroy(arms.gameObject);
            if (prof) Destroy(prof);
            foreach (var m in new[] { glowMat, glow2Mat, frontMat, sheetGlowMat, poolMat, outGlowMat, pourMat, foamMat })
                if (m) Destroy(m.GetTexture("_BaseMap"));
            foreach (var m in new[] { floodMat, glowMat, glow2Mat, frontMat, sheetMat, sheetGlowMat, poolMat, dropGlowMat, outGlowMat, pourMat, foamMat, rippleMat })
                if (m) Destroy(m);
            foreach (var t in ripples)
                if (t)
                {
                    var r = t.GetComponent<Renderer>();
                    if (r && r.sharedMaterial) Destroy(r.sharedMaterial);
                    Destroy(t.GetComponent<MeshFilter>().sharedMesh);
                }
            foreach (var t in new[] { sheetT, poolT, outGlowT, sillFilmT, frameFilmT, foamT })
                if (t) Destroy(t.GetComponent<MeshFilter>().sharedMesh);
            foreach (var m in new[] { floodMesh, frontMesh, dropMesh })
                if (m) Destroy(m);
            // Hands the outside water back at -0.15 or lower and restores the near edge that Build
            // moved to 4.2.
            if (WindowView.I && fromWindow) { WindowView.I.SetWater(Mathf.Min(outside, -0.15f)); WindowView.I.SetNearEdge(5f); }
        }

        /// <summary>
        /// Only built from the window. It creates the two sill films, the falling jet with its
        /// collision splash, seven ripple quads, the mist and the foam crest, and leaves the films,
        /// ripples and foam hidden until UpdateWater turns them on.
        /// </summary>
        void BuildPour()
        {
            // Two coat-thickness rectangles flat on the sill and the frame bottom.
            sillFilmT = Part("TideSillFilm", Quad(3.04f, 0.22f), floodMat);
            sillFilmT.position = new Vector3(-1.75f, 0.826f, 3.91f);
            frameFilmT = Part("TideFrameFilm", Quad(3.04f, 0.2f), floodMat);
            frameFilmT.position = new Vector3(-1.75f, 0.866f, 4.1f);

            pourMat = Library.Mat("WL_Blood") ? new Material(Library.Mat("WL_Blood")) : new Material(Shader.Find("Universal Render Pipeline/Particles/Unlit"));
            pourMat.SetTexture("_BaseMap", StreakTex());

            // Empty transform used as the jet's collision plane. UpdateWater keeps it 0.005 above
            // the water (or floor), so particles stop on the surface.
            pourFloor = new GameObject("TidePourFloor").transform;
            pourFloor.SetParent(transform, false);

            var go = new GameObject("TidePour");
            go.transform.SetParent(transform, false);
            go.transform.position = new Vector3(-1.75f, 0.835f, 3.785f);
            // Faces back into the room.
            go.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
            pour = go.AddComponent<ParticleSystem>();
            // Stopped and cleared right after AddComponent, because Unity will not change the main
            // module's duration while a system is playing.
            pour.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var m = pour.main;
            m.playOnAwake = false;
            m.loop = true;
            m.duration = 1f;
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.1f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(0.35f, 0.85f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.012f, 0.030f);
            m.startColor = new ParticleSystem.MinMaxGradient(new Color(0.78f, 0.97f, 1f, 0.6f), new Color(0.45f, 0.85f, 0.95f, 0.3f));
            m.gravityModifier = 1f;
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            // At the peak of 1400 per second with lifetimes up to 1.1 seconds, about 1540
            // particles are alive, well under this cap.
            m.maxParticles = 5000;

            var em = pour.emission;
            em.enabled = true;
            // Starts at zero. UpdateWater sets the rate to 1400 times pourShown, so nothing flows
            // until Pour(true).
            em.rateOverTime = 0f;
            // Edge-long and a hair thick — a jet spilling over, not a fan.
            var shape = pour.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            // The box's 2.95 width is close to the 3.04 sill film. Its 0.01 and 0.02 thicknesses
            // keep the emission a thin sheet along the edge.
            shape.scale = new Vector3(2.95f, 0.01f, 0.02f);
            shape.randomDirectionAmount = 0.06f;

            // Turbulence so the falling particles weave.
            var noise = pour.noise;
            noise.enabled = true;
            noise.strength = 0.15f;
            noise.frequency = 3f;
            noise.scrollSpeed = 1f;

            var coll = pour.collision;
            coll.enabled = true;
            coll.type = ParticleSystemCollisionType.Planes;
            coll.SetPlane(0, pourFloor);
            // With no bounce and full lifetime loss, each particle dies on its first contact with
            // the plane. That contact is what fires the splash sub-emitter.
            coll.dampen = 1f;
            coll.bounce = 0f;
            coll.lifetimeLoss = 1f;
            coll.radiusScale = 0.3f;

            // Landing splash: a handful of small droplets.
            var go2 = new GameObject("TideSplash");
            go2.transform.SetParent(go.transform, false);
            var splash = go2.AddComponent<ParticleSystem>();
            splash.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var sm = splash.main;
            sm.playOnAwake = false; sm.loop = false; sm.duration = 0.2f;
            sm.startLifetime = new ParticleSystem.MinMaxCurve(0.18f, 0.42f);
            sm.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 1.3f);
            sm.startSize = new ParticleSystem.MinMaxCurve(0.010f, 0.024f);
            sm.startColor = new ParticleSystem.MinMaxGradient(new Color(0.85f, 1f, 1f, 0.6f), new Color(0.50f, 0.9f, 0.95f, 0.35f));
            sm.gravityModifier = 1f; sm.simulationSpace = ParticleSystemSimulationSpace.World;
            var sem = splash.emission;
            sem.enabled = true; sem.rateOverTime = 0f;
            sem.SetBursts(new[] { new ParticleSystem.Burst(0f, 2, 4) });
            var ssh = splash.shape;
            ssh.enabled = true;
            ssh.shapeType = ParticleSystemShapeType.Hemisphere;
            ssh.radius = 0.01f;
            var sr = go2.GetComponent<ParticleSystemRenderer>();
            sr.renderMode = ParticleSystemRenderMode.Stretch;
            sr.velocityScale = 0.04f; sr.lengthScale = 1f;
            sr.sharedMaterial = pourMat; sr.shadowCastingMode = ShadowCastingMode.Off;
            var sub = pour.subEmitters;
            sub.enabled = true;
            // On a collision, 25% of the time, the splash fires a burst of 2 to 4 droplets from
            // that point. It inherits nothing, so it keeps its own colours and speeds.
            sub.AddSubEmitter(splash, ParticleSystemSubEmitterType.Collision, ParticleSystemSubEmitterProperties.InheritNothing, 0.25f);

            var rend = go.GetComponent<ParticleSystemRenderer>();
            rend.renderMode = ParticleSystemRenderMode.Stretch;
            rend.velocityScale = 0.07f; rend.lengthScale = 1.2f;
            rend.sharedMaterial = pourMat; rend.shadowCastingMode = ShadowCastingMode.Off;
            rend.receiveShadows = false;
            rend.maxParticleSize = 0.10f;
            // Plays at rate 0. Visible flow is controlled only through the emission rate, not by
            // starting or stopping the system.
            pour.Play();

            // Rings on the water below the sill.
            var rm = Library.Mat("WL_WaterIndoor");
            // When the water material is missing, rippleMat stays null, each ripple gets a null
            // material, and the seven quads are still created.
            rippleMat = rm ? new Material(rm) : null;
            if (rippleMat)
            {
                rippleMat.SetColor("_BodyColor", new Color(0.3f, 0.5f, 0.5f, 0.05f));
                rippleMat.SetFloat("_EdgeAlpha", 0.12f);
                rippleMat.SetFloat("_Ripple", 0f);
                rippleMat.SetFloat("_Drip", 1f);
                rippleMat.SetFloat("_Glint", 2f);
            }
            // Each with its own drip rate so they do not pulse together.
            for (int i = 0; i < 7; i++)
            {
                Material rm2 = rippleMat ? new Material(rippleMat) : null;
                if (rm2) rm2.SetFloat("_DripRate", Random.Range(2.2f, 3.4f));
                var t = Part("TideRipple" + i, Quad(0.62f, 0.62f), rm2);
                ripples.Add(t);
                t.gameObject.SetActive(false);
            }

            // go.transform.parent is this object's transform, so the mist is a sibling of the jet
            // rather than its child.
            mist = Mist(go.transform.parent);

            // Bright crest where the jet strikes the sill.
            foamMat = GlowMat(FoamTex(), new Color(0.75f, 1f, 1f), 0f);
            foamT = Part("TideFoam", Quad(2.95f, 0.42f), foamMat);
            // Start hidden; the films are shown while pouring.
            sillFilmT.gameObject.SetActive(false);
            frameFilmT.gameObject.SetActive(false);
            foamT.gameObject.SetActive(false);
        }

        ParticleSystem Mist(Transform parent)
        {
            var go = new GameObject("TideMist");
            go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var m = ps.main;
            m.playOnAwake = false; m.loop = true; m.duration = 1f;
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.6f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.25f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.30f);
            m.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            m.startColor = new ParticleSystem.MinMaxGradient(new Color(0.8f, 1f, 1f, 0.16f), new Color(0.6f, 0.9f, 0.95f, 0.08f));
            // Lifts slowly instead of settling.
            m.gravityModifier = -0.02f;
            m.simulationSpace = ParticleSystemSimulationSpace.World;

            var em = ps.emission;
            em.enabled = true; em.rateOverTime = 0f;
            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(2.9f, 0.18f, 0.02f);

            // Grows and fades in, then out.
            go.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);
            var grow = ps.sizeOverLifetime;
            grow.enabled = true;
            // Size runs from 0.6 times the start size at birth to 1.6 times at death.
            grow.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.6f), new Keyframe(1f, 1.6f)));
            var fade = ps.colorOverLifetime;
            fade.enabled = true;
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f), new GradientAlphaKey(0f, 1f) });
            fade.color = new ParticleSystem.MinMaxGradient(g);

            var rend = go.GetComponent<ParticleSystemRenderer>();
            rend.renderMode = ParticleSystemRenderMode.Billboard;
            rend.sharedMaterial = pourMat;
            rend.shadowCastingMode = ShadowCastingMode.Off;
            rend.maxParticleSize = 0.5f;
            ps.Play();
            return ps;
        }

        // A soft round dot, brightest at the centre, for the stretched particles.
        static Texture2D StreakTex()
        {
            // Colour is all white. The round shape is carried only in alpha, which the stretched
            // renderers draw along the velocity.
            var t = new Texture2D(32, 32, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp
            };
            var px = new Color32[1024];
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    // Maps pixel centres into -1..1, so distance 0 is the texture centre and 1
                    // reaches the mid-edge.
                    float u = (x + 0.5f) / 32f * 2f - 1f;
                    float v = (y + 0.5f) / 32f * 2f - 1f;
                    float a = Mathf.Clamp01(1f - Mathf.Sqrt(u * u + v * v));
                    // Smoothstep of the linear falloff softens both the rim and the centre. For
                    // example, a=0.5 stays 0.5 and a=0.2 becomes 0.104.
                    a = a * a * (3f - 2f * a);
                    px[y * 32 + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            t.SetPixels32(px);
            t.Apply();
            return t;
        }

        // White crest band, full along the middle and thinning to the edges.
        static Texture2D FoamTex()
        {
            return NewTex(64, 16, (u, v) =>
            {
                // Band is 1 on the mid-line and reaches 0 once v is more than about 0.45 from it,
                // so the crest fades before the texture's edges.
                float band = Mathf.Clamp01(1f - Mathf.Abs(v - 0.5f) * 2.2f);
                float core = band * band;                       // clings to the mid-line
                // Whole cycles across u (9 and 4), so the pattern tiles cleanly when the texture
                // repeats.
                float breakup = 0.5f + 0.5f * Mathf.Sin(u * 2f * Mathf.PI * 9f) * Mathf.Sin(u * 2f * Mathf.PI * 4f + v * 2f * Mathf.PI);
                return core * (0.35f + 0.65f * breakup);        // patchy froth along the crest
            });
        }

        /// <summary>
        /// Creates a child with the given mesh and material and no shadows. The caller keeps
        /// ownership of both, which OnDestroy frees.
        /// </summary>
        Transform Part(string n, Mesh m, Material mat)
        {
            var go = new GameObject(n);
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = m;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            return go.transform;
        }

        /// <summary>
        /// Point light, child of this object, teal, no shadows, starting at intensity 0, so nothing
        /// shows until Update drives it.
        /// </summary>
        Light NewLight(string n, Vector3 at, float range)
        {
            var go = new GameObject(n);
            go.transform.SetParent(transform, false);
            go.transform.position = at;
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.range = range;
            l.intensity = 0f;
            l.color = Teal;
            l.shadows = LightShadows.None;
            return l;
        }

        // Glow material, falling back to URP Unlit.
        static Material GlowMat(Texture tex, Color c, float intensity)
        {
            var src = Library.Mat("WL_Glow");
            var m = src ? new Material(src) : new Material(Shader.Find("Universal Render Pipeline/Unlit"));
            m.SetTexture("_BaseMap", tex);
            m.SetColor("_Color", c);
            m.SetFloat("_Intensity", intensity);
            m.SetFloat("_EmissionGroup", 0f);
            return m;
        }

        /// <summary>
        /// Flat quads lie in XZ and face +Y. Vertical ones lie in XY and face -Z, toward the room
        /// side, since the room extends to negative z. For vertical quads the u range is the width
        /// in units, so repeating textures tile once per unit.
        /// </summary>
        static Mesh Quad(float w, float h, bool vertical = false)
        {
            var m = new Mesh { name = "TideQuad" };
            float hw = w * 0.5f, hh = h * 0.5f;
            m.SetVertices(vertical
                ? new List<Vector3> { new Vector3(-hw, -hh, 0), new Vector3(hw, -hh, 0), new Vector3(-hw, hh, 0), new Vector3(hw, hh, 0) }
                : new List<Vector3> { new Vector3(-hw, 0, -hh), new Vector3(hw, 0, -hh), new Vector3(-hw, 0, hh), new Vector3(hw, 0, hh) });
            m.SetUVs(0, new List<Vector2> { new Vector2(0, 0), new Vector2(vertical ? w : 1f, 0), new Vector2(0, 1), new Vector2(vertical ? w : 1f, 1) });
            m.SetTriangles(new[] { 0, 2, 1, 1, 2, 3 }, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Six vertices at plus or minus 0.5 on each axis and eight faces. All UVs point at one
        /// texel, so the drop shows a single flat colour from its texture.
        /// </summary>
        static Mesh Octahedron()
        {
            var m = new Mesh { name = "TideDrop" };
            m.SetVertices(new List<Vector3> { Vector3.right * 0.5f, Vector3.left * 0.5f, Vector3.up * 0.5f, Vector3.down * 0.5f, Vector3.forward * 0.5f, Vector3.back * 0.5f });
            m.SetTriangles(new[] { 0, 2, 4, 2, 1, 4, 1, 3, 4, 3, 0, 4, 2, 0, 5, 1, 2, 5, 3, 1, 5, 0, 3, 5 }, 0);
            m.SetUVs(0, new List<Vector2> { Vector2.one, Vector2.one, Vector2.one, Vector2.one, Vector2.one, Vector2.one });
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// f takes u and v in 0..1 and returns brightness. The result is clamped and written to RGB
        /// at full alpha. Point filtering keeps texels crisp, and repeat or clamp is chosen by the
        /// caller.
        /// </summary>
        static Texture2D NewTex(int w, int h, System.Func<float, float, float> f, bool repeat = true)
        {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = repeat ? TextureWrapMode.Repeat : TextureWrapMode.Clamp
            };
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    byte v = (byte)(Mathf.Clamp01(f(x / (float)w, y / (float)h)) * 255f);
                    px[y * w + x] = new Color32(v, v, v, 255);
                }
            t.SetPixels32(px);
            t.Apply();
            return t;
        }

        // The bright weave under the water. Three out-of-phase sines folded together.
        static Texture2D CausticTex(int seed)
        {
            // Seeding makes each texture repeatable, while seeds 17 and 41 give the two layers
            // different phases so they do not line up.
            var rng = new System.Random(seed);
            float p1 = (float)rng.NextDouble() * 6f, p2 = (float)rng.NextDouble() * 6f, p3 = (float)rng.NextDouble() * 6f;
            return NewTex(64, 64, (u, v) =>
            {
                float a = Mathf.Sin(2f * Mathf.PI * (u * 2f + v) + p1 + 1.3f * Mathf.Sin(2f * Mathf.PI * v * 2f + p2));
                float b = Mathf.Sin(2f * Mathf.PI * (v * 3f - u) + p2 + 1.1f * Mathf.Sin(2f * Mathf.PI * u * 3f + p3));
                float c = Mathf.Sin(2f * Mathf.PI * (u - v * 2f) + p3);
                // k is 1 where the three waves cancel and falls as they add up. Raising it to the
                // 6th power leaves thin bright lines. Sum 0 gives 1.0, while sum 1.5 gives k 0.5
                // and a value of about 0.19, just over the 0.18 floor. Integer cycle counts in u
                // and v let it tile.
                float k = 1f - Mathf.Abs(a + b + c) / 3f;
                return 0.18f + 0.82f * Mathf.Pow(k, 6f);
            });
        }

        static Texture2D EdgeTex()
        {
            return NewTex(64, 16, (u, v) =>
            {
                // Bright at v=1 and dark at v=0. With the strip centred 0.2 inside the edge, its
                // bright side lands on the leading edge of the water.
                float fade = Mathf.Pow(v, 3f);
                float flick = 0.55f + 0.45f * Mathf.Sin(u * 61f) * Mathf.Sin(u * 23f + 1f);
                return fade * flick + 0.15f * v;
            }, false);
        }

        static Texture2D SheetTex()
        {
            return NewTex(64, 32, (u, v) =>
            {
                // Weave runs across the width. The second factor goes from 0.4 at the bottom to 1
                // at the top of the vertical sheet.
                float weave = 0.35f + 0.65f * Mathf.Abs(Mathf.Sin(u * 40f) * Mathf.Sin(u * 13f + 2f));
                return weave * (0.4f + 0.6f * v);
            });
        }

        /// <summary>
        /// Hand it a figure and it hangs a light just in front of it at head height.
        /// </summary>
        public void LightFigure(Transform f)
        {
            figure = f;
            if (figLight == null)
            {
                figLight = NewLight("TideFigureLight", Vector3.zero, 2.6f);
                figLight.color = new Color(0.45f, 0.9f, 0.95f);
            }
        }

        static Texture2D SoftTex()
        {
            return NewTex(64, 64, (u, v) =>
            {
                // Distance is measured from the middle of the v=0 edge, so the glow fans out from
                // one side as a half-disc.
                float uu = (u - 0.5f) * 2f, vv = v;
                float d = Mathf.Sqrt(uu * uu + vv * vv);
                float g = Mathf.Clamp01(1f - d);
                return g * g * (0.75f + 0.25f * Mathf.Sin(u * 37f) * Mathf.Sin(v * 29f + 1f));
            }, false);
        }

        static Texture2D BlobTex()
        {
            return NewTex(32, 32, (u, v) =>
            {
                float x = u - 0.5f, y = v - 0.5f;
                float a = Mathf.Atan2(y, x);
                // The radius is modulated by 5- and 9-lobe waves, so the blob's rim wobbles. The
                // 1.6 gain makes everything within about 0.375 of the rim radius saturate after
                // clamping.
                float rr = Mathf.Sqrt(x * x + y * y) / (0.42f + 0.06f * Mathf.Sin(a * 5f) + 0.03f * Mathf.Sin(a * 9f + 1f));
                return Mathf.Clamp01(1f - rr) * 1.6f;
            }, false);
        }

        void Update()
        {
            float dt = Time.deltaTime;
            // Zero time (for example, a paused game) leaves every value and every scene setting
            // untouched.
            if (dt <= 0f) return;

            cover = Mathf.MoveTowards(cover, coverTarget, coverRate * dt);
            level = Mathf.MoveTowards(level, levelTarget, levelRate * dt);
            glowShown = Mathf.MoveTowards(glowShown, glow, dt * 0.5f);
            pourShown = Mathf.MoveTowards(pourShown, pouring ? 1f : 0f, dt * 1.5f);
            // Jolt's spike decays here. sick has no decay and stays as callers set it.
            spike = Mathf.MoveTowards(spike, 0f, dt * 1.4f);

            // UpdateLights reads under before UpdateView updates it, so the lights lag the view by
            // one frame.
            UpdateWater();
            UpdateLights();
            UpdateDrops(dt);
            UpdateView(dt);
        }

        void UpdateWater()
        {
            float a, b;
            Span(out a, out b);
            bool any = cover > 0.001f;
            // Holds the surface at least 0.012 above the floor, so a zero or negative level still
            // draws above the floor.
            float yy = Mathf.Max(level, 0.012f);

            floodT.gameObject.SetActive(any);
            glowT.gameObject.SetActive(any);
            glow2T.gameObject.SetActive(any);
            if (any)
            {
                // The four corners span the full width and the current z interval, with the same
                // triangles and winding as a flat Quad.
                floodMesh.SetVertices(new List<Vector3>
                {
                    new Vector3(X0, 0f, a), new Vector3(X1, 0f, a), new Vector3(X0, 0f, b), new Vector3(X1, 0f, b)
                });
                // UVs come from world x and z times 0.75, so the texture stays fixed in the world
                // as the span grows. The full 14-unit width covers 10.5 repeats.
                floodMesh.SetUVs(0, new List<Vector2>
                {
                    new Vector2(X0, a) * 0.75f, new Vector2(X1, a) * 0.75f, new Vector2(X0, b) * 0.75f, new Vector2(X1, b) * 0.75f
                });
                floodMesh.SetTriangles(new[] { 0, 2, 1, 1, 2, 3 }, 0);
                floodMesh.RecalculateNormals();
                floodMesh.RecalculateBounds();
                floodT.position = new Vector3(0f, yy, 0f);
                // The caustic layers sit 0.002 and 0.003 above the water so the three coplanar
                // meshes do not fight for depth.
                glowT.position = new Vector3(0f, yy + 0.002f, 0f);
                glow2T.position = new Vector3(0f, yy + 0.003f, 0f);
            }

            // Two layers of caustic drifting at different rates.
            float t = Time.time;
            glowMat.SetTextureOffset("_BaseMap", new Vector2(t * 0.031f, t * 0.017f));
            glow2Mat.SetTextureScale("_BaseMap", new Vector2(1.45f, 1.45f));
            glow2Mat.SetTextureOffset("_BaseMap", new Vector2(-t * 0.022f, t * 0.027f));
            // Perlin noise adds up to a 15% flicker on top of glowShown.
            float lit = glowShown * (0.85f + 0.15f * Mathf.PerlinNoise(t * 0.7f, 3f));
            glowMat.SetFloat("_Intensity", 0.30f * lit);
            glow2Mat.SetFloat("_Intensity", 0.16f * lit);

            // A strip of glow on the leading edge that reads as bright water coming over
            // rather than a hole in the floor.
            bool showFace = any && cover < 0.999f;
            frontT.gameObject.SetActive(showFace);
            if (showFace)
            {
                float fz = fromWindow ? a + 0.2f : b - 0.2f;
                frontT.position = new Vector3(0f, yy + 0.004f, fz);
                // The 180 degree turn flips the strip's bright +z side to face -z when water
                // advances from the window toward lower z.
                frontT.rotation = Quaternion.Euler(0, fromWindow ? 180f : 0f, 0);
                // Never falls below 0.3 of its strength, so the edge shows even before the glow
                // comes up.
                frontMat.SetFloat("_Intensity", 1.1f * Mathf.Max(0.3f, glowShown));
            }

            if (pour)
            {
                // Films on the sill and the frame bottom while pouring.
                bool onFilm = pourShown > 0.01f;
                sillFilmT.gameObject.SetActive(onFilm);
                frameFilmT.gameObject.SetActive(onFilm);
                var em = pour.emission;
                // Emission and mist follow pourShown, so flow ramps in over about 0.67 seconds
                // rather than switching.
                em.rateOverTime = 1400f * pourShown;
                pourFloor.position = new Vector3(0f, Mathf.Max(level, 0f) + 0.005f, 0f);
                // Ripples need both a pour and real water. A level of 0.02 or less would put them
                // on the bare floor.
                bool on = pourShown > 0.01f && level > 0.02f;
                for (int i = 0; i < ripples.Count; i++)
                {
                    ripples[i].gameObject.SetActive(on);
                    // x runs from -3.05 in steps of 0.433, so the middle ripple (i=3) sits at
                    // -1.75, under the sill centre. The sine adds up to 0.05 of z scatter.
                    ripples[i].position = new Vector3(-3.05f + i * 0.433f, yy + 0.004f, 3.58f + 0.05f * Mathf.Sin(i * 2.1f));
                }
                var mem = mist.emission;
                mem.rateOverTime = 70f * pourShown;
                mist.transform.position = new Vector3(-1.75f, yy + 0.04f, 3.6f);
            }

            if (fromWindow && WindowView.I) WindowView.I.SetWater(outside);
            if (outGlowT)
            {
                outGlowT.position = new Vector3(-1.75f, outside + 0.02f, 12.2f);
                outGlowMat.SetFloat("_Intensity", 0.5f * glowShown * (0.85f + 0.15f * Mathf.PerlinNoise(t * 0.5f, 1f)));
            }
            if (figLight && figure)
            {
                // Head height, just in front of the figure.
                figLight.transform.position = figure.position + figure.forward * 0.55f + Vector3.up * 1.2f;
                figLight.intensity = 2.2f * glowShown;
            }

            poolT.gameObject.SetActive(pool > 0.01f);
            if (pool > 0.01f)
            {
                float ps = 0.15f + 0.55f * pool;
                poolT.localScale = new Vector3(ps, 1f, ps);
                // Rests on the water where there is water, or just above the floor where there is
                // none.
                poolT.position = new Vector3(poolAt.x, Mathf.Max(Surface(poolAt), 0.006f) + 0.006f, poolAt.z);
                poolT.rotation = Quaternion.Euler(0f, t * 6f, 0f);
                // Reaches full brightness at pool 0.5, with a slight pulse. The quad grows from
                // 0.15 to 0.7 units as pool goes to 1.
                poolMat.SetFloat("_Intensity", 0.5f * Mathf.Clamp01(pool * 2f) * (0.85f + 0.15f * Mathf.Sin(t * 3f)));
            }
        }

        /// <summary>
        /// Like LevelAt, but a negative level inside the span reads as floor height 0.
        /// </summary>
        float Surface(Vector3 p) { float l = LevelAt(p); return l > 0f ? l : 0f; }

        void UpdateLights()
        {
            float t = Time.time;
            float lit = glowShown;
            // One noise value is shared by the in-room and near lights, so they flicker together.
            float jit = 0.82f + 0.18f * Mathf.PerlinNoise(t * 1.3f, 7f);
            inLight.intensity = 2.4f * lit * jit;
            // From the window the light rides 0.4 above the water (never below 0.9) and 0.7 beyond
            // Z1.
            if (fromWindow) inLight.transform.position = new Vector3(-1.75f, Mathf.Max(0.5f, level) + 0.4f, Z1 + 0.7f);

            // Forearm height, just ahead of the eyes — and dimmed when the player is not
            // in the water.
            if (head)
            {
                Vector3 fwd = head.forward; fwd.y = 0f;
                // Horizontal facing. Looking straight up or down falls back to +Z so normalising
                // never divides by near zero.
                fwd = fwd.sqrMagnitude > 0.0001f ? fwd.normalized : Vector3.forward;
                Vector3 at = head.position + fwd * 0.55f;
                bool wet = LevelAt(at) > 0f || under > 0.5f;
                // Keeps the light below the eyes and close above the water. For example, head 1.6
                // and level 0.3 give min(1.35, 0.75) = 0.75.
                at.y = Mathf.Min(head.position.y - 0.25f, Mathf.Max(level, 0f) + 0.45f);
                if (under > 0.5f) at = head.position + Vector3.up * 1.4f + fwd * 0.6f;
                nearLight.transform.position = at;
                // Standing dry cuts the light to a quarter. Submerged, it moves above the head and
                // drops to 0.55.
                nearLight.intensity = (under > 0.5f ? 0.55f : 0.85f) * lit * (wet ? 1f : 0.25f) * jit;
            }

            poolLight.transform.position = poolAt + Vector3.up * 0.25f;
            poolLight.intensity = 1.0f * Mathf.Clamp01(pool * 2f) * (0.9f + 0.1f * Mathf.Sin(t * 5f));

            // Lift the ambient toward teal as the water glows.
            Color up = new Color(0.05f, 0.13f, 0.12f);
            // At full glow, sky gains (0.05, 0.13, 0.12) and ground gains 0.6 of that. Both are
            // lerped from the recorded values, never accumulated.
            Shader.SetGlobalColor(idSky, Color.Lerp(sky0, sky0 + up, lit));
            Shader.SetGlobalColor(idGround, Color.Lerp(ground0, ground0 + up * 0.6f, lit));
        }

        void UpdateView(float dt)
        {
            float t = Time.time;
            // Eyes below the surface = you are in it. Not the level at your feet.
            bool inWater = head && head.position.y < level - 0.02f && LevelAt(head.position) > 0f;
            float was = under;
            under = Mathf.MoveTowards(under, inWater ? 1f : 0f, dt * 2.5f);

            ca.colorFilter.value = Color.Lerp(Color.white, new Color(0.78f, 0.96f, 1f), Mathf.Clamp01(glowShown * 0.55f + under * 0.45f));
            ca.postExposure.value = 0.4f * glowShown - 0.35f * under;
            ca.saturation.value = -6f - 14f * under;
            vig.intensity.value = 0.34f + 0.14f * sick + 0.22f * under;
            vig.color.value = Color.Lerp(Color.black, new Color(0f, 0.09f, 0.08f), Mathf.Max(glowShown, under));
            // Three wobble sources add up negatively and are clamped to -0.6..0.6. A full spike
            // alone contributes -0.32.
            lens.intensity.value = Mathf.Clamp(-0.18f * sick * (0.5f + 0.5f * Mathf.Sin(t * 1.3f))
                - 0.32f * spike - 0.20f * under * (0.5f + 0.5f * Mathf.Sin(t * 0.8f)), -0.6f, 0.6f);
            chroma.intensity.value = Mathf.Clamp01(0.12f * sick + 0.9f * spike + 0.35f * under);

            overlay.color = new Color(0.02f, 0.14f, 0.16f, 0.38f * under);
            if (muffle) muffle.cutoffFrequency = Mathf.Lerp(22000f, 520f, under);

            // Head under the surface: close the fog in to a dark teal; back out, the room's own fog.
            if (under > 0.001f || was > 0f)
            {
                RenderSettings.fog = fogOn0 || under > 0f;
                RenderSettings.fogColor = Color.Lerp(fog0, new Color(0.03f, 0.15f, 0.17f), under);
                RenderSettings.fogStartDistance = Mathf.Lerp(fogStart0, 0f, under);
                RenderSettings.fogEndDistance = Mathf.Lerp(fogEnd0, 4.5f, under);
                var pc = PlayerController.I;
                if (pc && pc.cam) pc.cam.backgroundColor = Color.Lerp(bg0, new Color(0.03f, 0.15f, 0.17f), under);
            }
        }

        /// <summary>
        /// Spews drops from just below and ahead of the head, moves every live drop ballistically,
        /// and retires each one that reaches the floor or water surface. Large drops grow the
        /// puddle and may throw a small splash drop.
        /// </summary>
        void UpdateDrops(float dt)
        {
            if (head && spewRate > 0f)
            {
                // At 30 per second and a 0.016 second frame this adds 0.48, so a drop leaves about
                // every other frame and the remainder carries over.
                spewAcc += spewRate * dt;
                Vector3 fwd3 = head.forward; fwd3.y = 0f;
                fwd3 = fwd3.sqrMagnitude > 0.0001f ? fwd3.normalized : Vector3.forward;
                Vector3 mouth = head.position + Vector3.down * 0.13f + fwd3 * 0.10f;
                while (spewAcc >= 1f)
                {
                    spewAcc -= 1f;
                    var d = Get();
                    d.t.position = mouth + Random.insideUnitSphere * 0.012f;
                    // Pulsing speed so the stream comes in surges.
                    float stretch = 0.75f + 0.25f * Mathf.Sin(Time.time * 17f);
                    // The forward speed pulses with the 17-radian-per-second sine, between 0.5 and
                    // 1 of the random base, plus a downward push and scatter.
                    d.v = fwd3 * Random.Range(1.0f, 1.6f) * stretch + Vector3.down * 0.5f + Random.insideUnitSphere * 0.22f;
                    d.size = Random.Range(0.016f, 0.036f);
                }
            }

            foreach (var d in drops)
            {
                if (!d.live) continue;
                d.v += Vector3.down * 9.8f * dt;
                d.t.position += d.v * dt;
                // Streaked in the direction of travel.
                float sp = d.v.magnitude;
                if (sp > 0.001f) d.t.rotation = Quaternion.LookRotation(d.v / sp);
                // Stretches along travel in proportion to speed. At speed 2 the drop is 1.9 times
                // as long as it is wide.
                d.t.localScale = new Vector3(d.size, d.size, d.size * (1f + sp * 0.45f));

                float surf = Surface(d.t.position);
                if (d.t.position.y <= surf + 0.005f)
                {
                    d.live = false;
                    d.t.gameObject.SetActive(false);
                    // Splash drops are at most 0.018, so they never grow the puddle or spawn
                    // further splashes, and the chain ends after one bounce.
                    if (d.size > 0.02f)
                    {
                        var hit = d.t.position;
                        // The first hit on an empty puddle places it there. Later hits nudge it 4%
                        // toward themselves. Each big drop adds 0.0035, so about 286 reach a full
                        // puddle.
                        poolAt = pool < 0.02f ? hit : Vector3.Lerp(poolAt, hit, 0.04f);
                        pool = Mathf.Min(1f, pool + 0.0035f);
                        if (Random.value < 0.35f)
                        {
                            var s = Get();
                            s.t.position = new Vector3(hit.x, surf + 0.01f, hit.z);
                            s.v = new Vector3(Random.Range(-0.5f, 0.5f), Random.Range(0.7f, 1.5f), Random.Range(-0.5f, 0.5f));
                            s.size = Random.Range(0.012f, 0.018f);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reuses the first retired drop before creating a new object, so the pool only grows to
        /// the largest number alive at once.
        /// </summary>
        Drop Get()
        {
            foreach (var d in drops)
                if (!d.live) { d.live = true; d.t.gameObject.SetActive(true); return d; }
            var go = new GameObject("TideDrop");
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = dropMesh;
            var r = go.AddComponent<MeshRenderer>();
            // New drops alternate materials by creation order: even indices get the glow material,
            // odd ones get StateVisuals.DropWater.
            r.sharedMaterial = (drops.Count % 2 == 1) ? StateVisuals.DropWater() : dropGlowMat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            var d2 = new Drop { t = go.transform, live = true };
            drops.Add(d2);
            return d2;
        }

        /// <summary>
        /// Pooled flying drop. live false means it is hidden and free for Get to reuse.
        /// </summary>
        class Drop { public Transform t; public Vector3 v; public float size; public bool live; }
    }
}
