/*
 * Central audio mixer, reached through the static instance set in Awake. Clips are loaded by name
 * from Resources/Audio and cached. Awake builds the looping ambience beds, and each Update eases
 * their volumes toward targets recorded by the setters, scaled by acoustics derived from the
 * player's position and the window state. One-shots from Play and At are routed to mixer buses by
 * clip name, captioned through the Hud and tracked for StopTransient. TickMix ducks some buses in
 * dB while dialogue focus is held, and master times the ending fade drives the listener volume.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace Waterline
{
    /// Loads clips from Resources/Audio by name and mixes the ambience beds,
    /// one-shot effects and voice lines.
    public partial class Sfx : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy; most static play and stop calls return early
        /// while it is null.
        /// </summary>
        public static Sfx I;
        /// 0 = normal, 1 = the player is listening closely and the ambience dips.
        public static float Listen = 0f;

        /// <summary>
        /// Missing clips are cached as null, so each name warns at most once and is never loaded
        /// again.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();

        // Looping ambience beds
        private AudioSource rainLight, rainHeavy, rainStorm, rainGlass, drone, song, clock, waterFlow, tinnitus;
        private readonly List<AudioLowPassFilter> rainFilters = new List<AudioLowPassFilter>();
        /// <summary>
        /// Share of the outdoor rain heard in the current room, eased by TickAcoustics.
        /// </summary>
        private float roomRain = 1f;
        /// <summary>
        /// One-shots and voice lines that StopTransient destroys; entries whose objects were
        /// destroyed are pruned each Update.
        /// </summary>
        private readonly List<AudioSource> transient = new List<AudioSource>();

        public static AudioClip Clip(string n)
        {
            if (string.IsNullOrEmpty(n)) return null;
            if (clips.TryGetValue(n, out var c)) return c;
            c = Resources.Load<AudioClip>("Audio/" + n);
            if (c == null) Debug.LogWarning("[Sfx] missing clip " + n);
            clips[n] = c;
            return c;
        }

        private void Awake()
        {
            I = this;
            // InitMix runs first so the Route calls inside Loop can find the mixer buses.
            InitMix();
            rainLight = Loop("rain_light"); rainHeavy = Loop("rain_heavy"); rainStorm = Loop("rain_storm");
            rainGlass = Loop("rain_glass");
            // The three rain layers get their own low-pass filters; the 22 kHz starting cutoff is
            // replaced by exteriorCutoff in InitAcoustics.
            foreach (var src in new[] { rainLight, rainHeavy, rainStorm })
                if (src)
                {
                    var filter = src.gameObject.AddComponent<AudioLowPassFilter>();
                    filter.cutoffFrequency = 22000f;
                    rainFilters.Add(filter);
                }
            drone = Loop("drone_low"); song = Loop("song_hum"); clock = Loop("clock_tick");
            waterFlow = Loop("water_flow"); tinnitus = Loop("tinnitus");
            // The clock is not eased in Update; SetClock writes its volume directly.
            clock.volume = 0;
            // Uses rainGlass and song, so it has to come after the loops are created.
            InitAcoustics();
        }

        AudioSource Loop(string clip)
        {
            var go = new GameObject("loop_" + clip);
            go.transform.SetParent(transform, false);
            var src = go.AddComponent<AudioSource>();
            // Beds start silent and begin playing at once; a clip that fails to load leaves a
            // silent, stopped source rather than null.
            src.clip = Clip(clip); src.loop = true; src.playOnAwake = false; src.volume = 0; src.spatialBlend = 0;
            Route(src, clip);
            if (src.clip != null) src.Play();
            return src;
        }

        // Targets, eased in Update
        float rainTarget, droneTarget, songTarget, streetSongTarget, flowTarget, glassTarget, tinnitusTarget;

        public void SetRain(float level) { rainTarget = level; }
        public void SetDrone(float v) { droneTarget = v; }
        public void SetSong(float v) { songTarget = v; }
        /// <summary>
        /// Only the street song is clamped to 0-1; the other targets are stored as given.
        /// </summary>
        public void SetStreetSong(float v) { streetSongTarget = Mathf.Clamp01(v); }
        public void SetFlow(float v) { flowTarget = v; }
        public void SetGlass(float v) { glassTarget = v; }
        public void SetTinnitus(float v) { tinnitusTarget = v; }
        public void SetClock(float v) { if (clock) clock.volume = v; }

        public void SilenceAll()
        {
            // rainLevel is zeroed too, so the rain does not ease out over several seconds.
            rainTarget = droneTarget = songTarget = streetSongTarget = flowTarget = glassTarget = tinnitusTarget = 0; rainLevel = 0;
            dialogueFocus = false; StopWave();
            foreach (var s in new[] { rainLight, rainHeavy, rainStorm, rainGlass, drone, song, clock, waterFlow, tinnitus })
                if (s) s.volume = 0;
            StopTransient();
        }
        public void StopTransient()
        {
            // Destroys every tracked one-shot and voice outright, without the fade StopVoice uses,
            // and invalidates any dialogue focus token.
            foreach (var s in transient) if (s) Destroy(s.gameObject);
            transient.Clear();
            activeVoice = null;
            dialogueFocus = false;
            focusSerial++;
        }

        // Rain levels are eased toward their targets so intensity changes are
        // audible as distinct steps rather than snapping.
        float rainLevel;
        /// <summary>
        /// Gain multiplied with endingFade into AudioListener.volume each frame.
        /// </summary>
        public float master = 1f;
        float endingFade = 1f;

        public void SetEndingFade(float gain) { endingFade = Mathf.Clamp01(gain); }

        void Update()
        {
            // Unscaled time keeps the ambience fading while the time scale is changed or zero.
            var dt = Time.unscaledDeltaTime;
            // rainLevel runs from 0 to 3 and moves 0.6 per second, so going from silence to storm
            // takes 5 s.
            rainLevel = Mathf.MoveTowards(rainLevel, rainTarget, dt * .6f);
            TickAcoustics(dt);
            var rainGain = Mathf.Lerp(1f, .55f, Listen) * roomRain;
            var level = rainLevel;
            // Rain crossfades by level: light peaks at 1 and heavy at 2, each falling to zero one
            // step away, while storm grows from 2 to 3. At 1.5, light and heavy both sit at half
            // their peaks (0.275 and 0.3 before rainGain) and storm is silent.
            Set(rainLight, Mathf.Clamp01(1f - Mathf.Abs(level - 1f)) * .55f * rainGain);
            Set(rainHeavy, Mathf.Clamp01(1f - Mathf.Abs(level - 2f)) * .6f * rainGain);
            Set(rainStorm, Mathf.Clamp01(level - 2f) * .7f * rainGain);
            // Fade speeds are per second. The glass bed is heard only with some rain and never
            // outdoors, where GlassTransmission is 0.
            Fade(rainGlass, glassTarget * Mathf.Clamp01(level) * GlassTransmission(), dt * .1f);
            Fade(drone, droneTarget * .65f, dt * .3f);
            // The louder of the two song targets wins, then it is scaled by how much passes
            // through the walls.
            Fade(song, Mathf.Max(songTarget, streetSongTarget) * ChoirTransmission() * Mathf.Lerp(1f, .65f, Listen), dt * .2f);
            Fade(waterFlow, flowTarget * .65f, dt * .5f);
            Fade(tinnitus, tinnitusTarget * .5f, dt * .8f);
            TickMix(dt);
            AudioListener.volume = master * endingFade;
            // Drops entries whose objects were destroyed, including one-shots whose timed destroy
            // has run.
            transient.RemoveAll(s => s == null);
        }

        /// <summary>
        /// Checked in order and the first prefix match wins, so a longer prefix must come before
        /// any shorter prefix it starts with.
        /// </summary>
        static readonly (string prefix, string caption)[] Captions =
        {
            ("phone_ring", "THE PHONE IS RINGING"),
            ("pipe_knock_33", "KNOCKING ON THE RADIATOR: THREE, THEN THREE"),
            ("pipe_knock_wrong", "SLOW, WET KNOCKING ON THE RADIATOR"),
            ("glass_thud", "SOMETHING HITS THE WINDOW"),
            ("glass_shatter", "GLASS SHATTERS"),
            ("scare_scream", "SOMETHING SCREAMS"),
            ("groan", "A LOW GROAN"),
            ("breath_wet", "WET BREATHING"),
            ("wood_crack", "WOOD CRACKS"),
            ("thunder", "THUNDER"),
            ("lightning_crack", "THUNDER CRACKS"),
            ("bridge_fall", "STEEL TEARING ACROSS THE RIVER"),
            ("tower_collapse", "A LONG CRASH OUTSIDE"),
            ("wave_roar", "A ROAR OF WATER"),
            ("waterspout_wind", "HOWLING WIND"),
            ("voice_woman_chant", "SINGING, FAR AWAY"),
            ("song_hum", "SINGING, FAR AWAY"),
            ("radio_static", "RADIO STATIC"),
            ("door_open", "THE DOOR OPENS"),
            ("door_slam", "A DOOR SLAMS"),
            ("voice_wrong_girl", "A CHILD'S VOICE"),
            ("boat_horn", "A BOAT HORN"),
            ("rope_throw", "A LINE SLAPS DOWN"),
            ("boat_engine", "A BOAT ENGINE"),
            ("tv_on", "THE TV CLICKS ON"),
            ("tv_static", "TV STATIC"),
            ("whisper_theo", "A WHISPER: \"THEO...\""),
            ("roof_steps", "HEAVY FOOTSTEPS ON THE ROOF"),
            ("drain_gurgle", "THE BATH DRAIN GURGLES"),
            ("water_splash", "A SPLASH IN THE BATH"),
            ("cat_hiss", "A CAT HISSES"),
            ("cat_meow", "A CAT MEOWS"),
            ("cat_scratch", "SCRATCHING, LOW ON THE DOOR"),
            ("theo_cough", "THEO COUGHS, WET"),
            ("theo_retch", "THEO RETCHES UP WATER"),
            ("flesh_squelch", "SOMETHING WET CRACKS AND STRETCHES"),
            ("theo_gasp", "THEO GASPS FOR AIR"),
            ("theo_scream", "THEO SCREAMS"),
            ("flesh_tear", "FLESH TEARS"),
        };

        static void CaptionFor(string clip, bool corridor)
        {
            if (Hud.I == null || string.IsNullOrEmpty(clip)) return;
            // Footsteps are captioned only in the corridor, for 1.2 s, and never fall through to
            // the table.
            if (clip.StartsWith("step_"))
            {
                if (corridor) Hud.I.Caption(clip.StartsWith("step_wet") ? "WET FOOTSTEPS IN THE CORRIDOR" : "FOOTSTEPS IN THE CORRIDOR", 1.2f);
                return;
            }
            foreach (var (prefix, caption) in Captions)
                if (clip.StartsWith(prefix)) { Hud.I.Caption(caption, 2.6f); return; }
        }

        // ----- Mix bus -------------------------------------------------
        // Every source is routed into a named group; dialogue focus dips the
        // ambience and threats underneath the voices rather than synthesizing
        // anything new.
        AudioMixer mixer;
        AudioLowPassFilter glassFilter, choirFilter;
        bool dialogueFocus;
        int focusSerial;
        float focusBlend;
        float windowNear;   // 0 in the middle of the room, 1 at the window
        bool outdoors, windowOpen;
        const string MixerPath = "AudioMix/WaterlineMix";
        readonly Dictionary<string, AudioMixerGroup> buses = new();
        /// <summary>
        /// BusLevels are base dB per bus in the same order as BusNames; each is written to the
        /// exposed mixer parameter named after the bus plus "Db".
        /// </summary>
        static readonly string[] BusNames = { "Voices", "Outdoor", "Indoor", "Effects", "Threats", "UI" };
        static readonly float[] BusLevels = { 0, -5f, -5f, -3f, -7f, -8f };
        /// <summary>
        /// Current low-pass cutoff for outdoor sound, eased by TickAcoustics and copied by the rain
        /// filters and every ExteriorSound.
        /// </summary>
        float exteriorCutoff = 1600f;
        readonly float[] lastBusLevels = new float[BusNames.Length];

        // Keeps an outdoor one-shot on the current exterior cutoff.
        public class ExteriorSound : MonoBehaviour
        {
            AudioLowPassFilter filter;
            /// <summary>
            /// Starts at the current cutoff so the first frame is already filtered, then tracks it
            /// every frame while the instance exists.
            /// </summary>
            void Awake() { filter = gameObject.AddComponent<AudioLowPassFilter>(); filter.cutoffFrequency = I ? I.exteriorCutoff : 1600f; }
            void Update() { if (I) filter.cutoffFrequency = I.exteriorCutoff; }
        }

        void InitMix()
        {
            mixer = Resources.Load<AudioMixer>(MixerPath);
            // Without the mixer, buses stays empty, Route leaves sources on their default output
            // and TickMix only updates focusBlend.
            if (!mixer) { Debug.LogError("[Sfx] WaterlineMix is missing. Run Waterline/Audio/Create or verify mix."); return; }
            // Groups are indexed by name, and the names Bus returns must match them.
            foreach (var group in mixer.FindMatchingGroups("")) buses[group.name] = group;
            // NaN marks every bus as never written, so the first TickMix sends all levels.
            for (var i = 0; i < lastBusLevels.Length; i++) lastBusLevels[i] = float.NaN;
        }

        static string Bus(string clip)
        {
            // Tests run in order, so voice_ clips reach Voices before any later rule; anything
            // unmatched counts as an effect.
            if (clip.StartsWith("voice_") || clip == "phone_voice") return "Voices";
            if (clip.StartsWith("rain_") || clip == "song_hum" || clip == "waterspout_wind" || clip.StartsWith("thunder") || clip == "lightning_crack") return "Outdoor";
            if (clip.StartsWith("sting_") || clip.StartsWith("scare_") || clip == "whisper_theo" || clip == "tinnitus" || clip == "drone_low") return "Threats";
            if (clip.StartsWith("ui_")) return "UI";
            if (clip.StartsWith("tv_") || clip.StartsWith("radio_") || clip == "lift_hum" || clip == "clock_tick" || clip == "water_flow") return "Indoor";
            return "Effects";
        }
        public static void Route(AudioSource source, string clip)
        {
            // Leaves the output unchanged when there is no instance or no group of that name.
            if (source && I && I.buses.TryGetValue(Bus(clip), out var group)) source.outputAudioMixerGroup = group;
        }
        public static float ClipGain(string clip)
        {
            // Per-clip trims that Play and At multiply into the caller's volume.
            switch (clip)
            {
                case "tv_tone": return 0.65f;
                case "tv_static": case "tv_hiss": return 0.7f;
                case "cat_meow": return 0.85f;
                case "cat_hiss": return 0.7f;
                case "phone_voice": return 0.65f;
                case "radio_static": return 0.5f;
                case "lightning_crack": return 0.65f;
                case "sting_mirror": return 0.72f;
                default: return 1f;
            }
        }

        public static AudioSource Play(string clip, float vol = 1f, float pitch = 1f, bool keep = true)
        {
            if (I == null) return null;
            var c = Clip(clip);
            if (c == null) return null;
            // Only kept one-shots are captioned and tracked; with keep false the clip plays
            // uncaptioned and StopTransient cannot stop it early.
            if (keep) CaptionFor(clip, false);
            var go = new GameObject("sfx_" + clip);
            go.transform.SetParent(I.transform, false);
            var src = go.AddComponent<AudioSource>();
            src.clip = c; src.volume = vol * ClipGain(clip); src.pitch = pitch; src.spatialBlend = 0f;
            Route(src, clip);
            FilterExterior(src, clip);
            src.Play();
            // The object is destroyed 0.2 s after the clip ends at its pitch; the 0.05 floor keeps
            // a zero pitch from dividing by zero.
            Destroy(go, c.length / Mathf.Max(.05f, Mathf.Abs(pitch)) + .2f);
            if (keep) I.transient.Add(src);
            return src;
        }

        public static AudioSource At(string clip, Vector3 pos, float vol = 1f, float pitch = 1f, bool corridor = false, float maxDist = 18f, Transform follow = null)
        {
            if (I == null) return null;
            var c = Clip(clip);
            if (c == null) return null;
            // Voice clips get no caption here, except the child's voice.
            if (!clip.StartsWith("voice_") || clip == "voice_wrong_girl") CaptionFor(clip, corridor);
            var go = new GameObject("sfx3d_" + clip);
            go.transform.position = pos;
            // Parenting keeps the world position, so the sound starts at pos and then moves with
            // follow.
            if (follow != null) go.transform.SetParent(follow, true);
            var src = go.AddComponent<AudioSource>();
            src.clip = c; src.volume = vol * ClipGain(clip); src.pitch = pitch;
            Route(src, clip);
            FilterExterior(src, clip);
            src.spatialBlend = 1f; src.rolloffMode = AudioRolloffMode.Linear; src.minDistance = 1f; src.maxDistance = maxDist;
            src.dopplerLevel = 0f;
            // On the corridor path the trimmed volume is also handed to CorridorSound as its base.
            if (corridor) go.AddComponent<CorridorSound>().baseVolume = vol * ClipGain(clip);
            src.Play();
            Destroy(go, c.length / Mathf.Max(.05f, Mathf.Abs(pitch)) + .2f);
            I.transient.Add(src);
            return src;
        }

        /// Called while a line of dialogue is on screen: the ambient world
        /// dips under the voice.
        public static int FocusDialogue()
        {
            if (!I) return 0;
            I.dialogueFocus = true;
            // Each call returns a new token, and only the latest token can release the focus. An
            // earlier line ending therefore does not lift the duck under a later one.
            return ++I.focusSerial;
        }

        public static void ReleaseDialogue(int token)
        {
            if (I && I.focusSerial == token) I.dialogueFocus = false;
        }

        void TickMix(float dt)
        {
            // Focus ramps in over 0.18 s and out over 0.8 s, and the blend keeps moving even
            // without a mixer.
            focusBlend = Mathf.MoveTowards(focusBlend, dialogueFocus ? 1f : 0f, dt / (dialogueFocus ? .18f : .8f));
            if (!mixer) return;
            // Ducking works with the player's own volume control: the ducking
            // is a separate term, not the slider multiplied down.
            for (var index = 0; index < BusNames.Length; index++)
            {
                // At full focus Outdoor ducks 5 dB, Indoor 3 dB and Effects 2 dB, while Voices,
                // Threats and UI are left alone. Halfway in, Outdoor sits at -5 - 0.5 × 5 = -7.5
                // dB.
                var ducking = index == 1 ? 5f : index == 2 ? 3f : index == 3 ? 2f : 0f;
                var db = BusLevels[index] - focusBlend * ducking;
                // A level is only sent when it moves by more than 0.01 dB.
                if (float.IsNaN(lastBusLevels[index]) || Mathf.Abs(db - lastBusLevels[index]) > .01f)
                { mixer.SetFloat(BusNames[index] + "Db", db); lastBusLevels[index] = db; }
            }
        }

        void InitAcoustics()
        {
            // The glass bed sits at the window, the same x, z point TickAcoustics measures
            // windowNear from, and fades to nothing by 7 m.
            rainGlass.transform.position = new Vector3(-1.75f, 1.7f, 4.15f);
            rainGlass.spatialBlend = 1f;
            rainGlass.rolloffMode = AudioRolloffMode.Linear;
            rainGlass.minDistance = .8f;
            rainGlass.maxDistance = 7f;
            rainGlass.dopplerLevel = 0f;
            glassFilter = rainGlass.gameObject.AddComponent<AudioLowPassFilter>();
            choirFilter = song.gameObject.AddComponent<AudioLowPassFilter>();
            // Starts at a low indoor level, so rain is not heard at full strength before
            // TickAcoustics begins easing it.
            roomRain = .06f;
            foreach (var filter in rainFilters) filter.cutoffFrequency = exteriorCutoff;
            glassFilter.cutoffFrequency = 3600f;
            choirFilter.cutoffFrequency = 1200f;
        }

        void TickAcoustics(float dt)
        {
            var player = PlayerController.I;
            if (!player) return;
            var position = player.transform.position;
            // Outdoors is decided by position alone: beyond z 4.25, or outside the y range -0.6 to
            // 3.2.
            outdoors = position.z > 4.25f || position.y < -.6f || position.y > 3.2f;
            var state = GameDirector.I ? GameDirector.I.state : null;
            // The window counts as open when the state flag is set or the window is broken; with
            // no director it counts as closed.
            windowOpen = state != null && (state.Has("windowOpen") || state.windowBroken);
            var windowDistance = Vector2.Distance(new Vector2(position.x, position.z), new Vector2(-1.75f, 4.15f));
            // windowNear is 1 within 0.6 m of the window point and falls to 0 at 5.2 m; at 2.9 m
            // it is 1 − 2.3 / 4.6 = 0.5.
            windowNear = 1f - Mathf.Clamp01((windowDistance - .6f) / 4.6f);
            // Rooms away from the window hear less of the outdoor rain than
            // the main room does.
            var shower = position.z < -1.6f;
            var kitchen = position.x < -2.8f;
            var hall = position.x > 1.5f;
            // Room tests take priority in the order kitchen, hall, shower; otherwise the main
            // room's rain scales with window distance.
            var targetRain = kitchen ? .028f : hall ? .055f : shower ? .04f : Mathf.Lerp(.075f, .18f, windowNear);
            var targetCutoff = Mathf.Lerp(1150f, 2400f, windowNear);
            // An open window raises both rain and cutoff, and being outdoors overrides both with
            // full rain and an open filter.
            if (windowOpen) { targetRain = kitchen ? .08f : hall ? .15f : shower ? .12f : Mathf.Lerp(.25f, .6f, windowNear); targetCutoff = Mathf.Lerp(2600f, 9000f, windowNear); }
            if (outdoors) { targetRain = 1f; targetCutoff = 22000f; }
            // Frame-rate independent smoothing with a 0.45 s time constant; at 16 ms per frame
            // each step closes about 3.5% of the gap.
            var rate = 1f - Mathf.Exp(-dt / .45f);
            roomRain = Mathf.Lerp(roomRain, targetRain, rate);
            exteriorCutoff = Mathf.Lerp(exteriorCutoff, targetCutoff, rate);
            foreach (var filter in rainFilters) filter.cutoffFrequency = exteriorCutoff;
            glassFilter.cutoffFrequency = Mathf.Lerp(glassFilter.cutoffFrequency, windowOpen ? 7500f : 3600f, rate);
            choirFilter.cutoffFrequency = Mathf.Lerp(choirFilter.cutoffFrequency, outdoors ? 16000f : windowOpen ? 3500f : Mathf.Lerp(900f, 1800f, windowNear), rate);
        }

        /// <summary>
        /// Glass rain is silent outdoors, at 0.1 with the window open and at 0.3 with it shut.
        /// </summary>
        float GlassTransmission() => outdoors ? 0f : windowOpen ? .1f : .3f;
        /// <summary>
        /// The song is fully audible outdoors; indoors it grows toward the window, and more so with
        /// the window open.
        /// </summary>
        float ChoirTransmission() => outdoors ? 1f : windowOpen ? Mathf.Lerp(.35f, .7f, windowNear) : Mathf.Lerp(.23f, .45f, windowNear);

        /// <summary>
        /// Adds an ExteriorSound to wave, thunder and the other listed outdoor clips so they follow
        /// the exterior cutoff; all other clips are left unfiltered.
        /// </summary>
        public static void FilterExterior(AudioSource source, string clip)
        {
            if (!source) return;
            if (clip.StartsWith("wave_") || clip.StartsWith("thunder") || clip == "lightning_crack"
                || clip == "bridge_fall" || clip == "tower_collapse" || clip == "waterspout_wind"
                || clip == "boat_engine" || clip == "boat_horn")
                source.gameObject.AddComponent<ExteriorSound>();
        }

        /// <summary>
        /// Both skip absent sources; the speed passed to Fade is the largest volume change allowed
        /// in this call.
        /// </summary>
        static void Set(AudioSource s, float v) { if (s) s.volume = v; }
        static void Fade(AudioSource s, float target, float speed)
        { if (s) s.volume = Mathf.MoveTowards(s.volume, target, speed); }
    }
}
