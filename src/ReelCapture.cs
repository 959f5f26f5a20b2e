/*
 * Drives an offline capture mode: before the first scene loads, a flag file decides whether to
 * lock game time to a fixed frame rate, start Unity's audio renderer and create one persistent
 * capture object. Each LateUpdate pulls that frame's rendered audio. While a take is open, it
 * composites one of several views into a small portrait texture, upscales it, reads it back and
 * passes pixels and samples to encoder delegates assigned from outside. Begin must succeed before
 * anything is sent, and End closes the encoder and writes a JSON cue list of marks and subtitle
 * changes beside the video. Static command methods check reel mode through Need and then act on
 * the single instance I.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Waterline
{
    /// <summary>
    /// Reel mode: renders the game at a fixed frame rate into a portrait frame
    /// and hands the frames and the rendered audio to an encoder. Active once
    /// Automation/reel.flag reads 1.
    /// </summary>
    [DefaultExecutionOrder(30000)]
    public class ReelCapture : MonoBehaviour
    {
        // Portrait 9:16 frame, scaled up for the encoded file.
        public const int W = 360, H = 640;
        public const int Scale = 3; // 1080 x 1920
        /// <summary>
        /// Fps sets captureFramerate, fixedDeltaTime, the encoder's frame rate and cue timestamps,
        /// so all four stay in step.
        /// </summary>
        public const int Fps = 30;

        // Assigned by the editor-side encoder. Unassigned, Begin reports "no encoder".
        public static Func<string, int, int, int, int, int, string> Open;
        /// <summary>
        /// AddFrame always receives the one Texture2D tex, which the next frame overwrites;
        /// AddSamples receives buf, which is reallocated only when the sample count changes.
        /// </summary>
        public static Action<Texture2D> AddFrame;
        public static Action<NativeArray<float>> AddSamples;
        public static Action Close;

        public static ReelCapture I;
        /// <summary>
        /// Active is recomputed in Init; Silent holds the result of AudioRenderer.Start and is
        /// retried each LateUpdate until it is true.
        /// </summary>
        public static bool Active;
        public static bool Silent;

        public enum View { Player, Peep, Black, Mirror }
        /// <summary>
        /// SceneState is cleared in Init and shown by Status.
        /// </summary>
        public static string SceneState = "";
        /// <summary>
        /// Draw falls back to a black frame for Black, and for any view whose source object or
        /// material is missing.
        /// </summary>
        public View view;
        /// <summary>
        /// fade reaches the shader as _Fade only in the final upscale pass, so it does nothing when
        /// the material is missing.
        /// </summary>
        [Range(0, 1)] public float fade;
        public float fov;                    // > 0 overrides the camera for this shot
        /// <summary>
        /// Vertical centre of the square peephole image as a fraction of frame height; Draw clamps
        /// the resulting top edge to 0..280.
        /// </summary>
        public float peepY = .5f;
        /// <summary>
        /// mirrorShake, mirrorDark and mirrorGain feed the mirror pass as _Shake, _Dark and _Gain.
        /// </summary>
        public float mirrorShake = .25f;
        public float mirrorDark = 0;
        public float mirrorGain = 1.35f;
        bool muteVoices;
        /// <summary>
        /// Setting this drives the mixer's VoicesDb to -80 or 0 and, while true, makes LateUpdate
        /// release the focused dialogue each frame; if the mixer asset fails to load, only the flag
        /// changes.
        /// </summary>
        public bool MuteVoices
        {
            get => muteVoices;
            set
            {
                muteVoices = value;
                var mix = Resources.Load<AudioMixer>("AudioMix/WaterlineMix");
                if (mix) mix.SetFloat("VoicesDb", value ? -80 : 0);
            }
        }

        bool recording;
        int frames;
        string path;
        string lastSub;
        /// <summary>
        /// small is the portrait composite with depth for camera renders, big the upscaled copy
        /// read back each frame, and peep a square target for the peephole camera.
        /// </summary>
        RenderTexture small, big, peep;
        Texture2D tex;
        Material mat;
        NativeArray<float> buf;
        /// <summary>
        /// rate is a smoothed real-time frame rate for Status, and lastReal is the previous frame's
        /// real time.
        /// </summary>
        float rate, lastReal;

        // Marks and subtitle changes of the current take, written beside the video.
        readonly StringBuilder cues = new StringBuilder();

        /// <summary>
        /// Folder holding Application.dataPath; the Reels and Automation folders are placed under
        /// it.
        /// </summary>
        public static string Root => Directory.GetParent(Application.dataPath).FullName;
        public static string FlagPath => Path.Combine(Root, "Automation", "reel.flag");

        /// <summary>
        /// Any error while reading the flag leaves Active false, and nothing else is set up.
        /// captureFramerate makes game time advance 1/30 s per frame whatever the real speed, and
        /// fixedDeltaTime matches it, so physics steps once per frame.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Init()
        {
            Active = false;
            SceneState = "";
            try { Active = File.Exists(FlagPath) && File.ReadAllText(FlagPath).Trim() == "1"; }
            catch { }
            if (!Active) return;

            Silent = AudioRenderer.Start();

            Time.captureFramerate = Fps;
            Time.fixedDeltaTime = 1f / Fps;

            var go = new GameObject("ReelCapture");
            DontDestroyOnLoad(go);
            go.AddComponent<ReelCapture>();
        }

        void Awake()
        {
            I = this;
            // small and peep need 24-bit depth because cameras render into them; big is only a
            // blit target, and tex matches its size so Read copies the whole frame.
            small = new RenderTexture(W, H, 24) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, name = "ReelSmall" };
            big = new RenderTexture(W * Scale, H * Scale, 0) { filterMode = FilterMode.Point, name = "ReelBig" };
            peep = new RenderTexture(360, 360, 24) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, name = "ReelPeep" };
            tex = new Texture2D(W * Scale, H * Scale, TextureFormat.RGBA32, false);

            var sh = Shader.Find("Hidden/Waterline/Reel");
            // Without the shader mat stays null, which disables the peep and mirror views and the
            // fade pass.
            if (sh) mat = new Material(sh);
            else Debug.LogWarning("[Reel] Hidden/Waterline/Reel shader not found");
        }

        /// <summary>
        /// Maps the speaker mode to a channel count, defaulting to 2; both the encoder and the
        /// audio buffer size use it, so they agree.
        /// </summary>
        static int Channels => AudioSettings.speakerMode switch
        {
            AudioSpeakerMode.Mono => 1,
            AudioSpeakerMode.Quad => 4,
            AudioSpeakerMode.Surround => 5,
            AudioSpeakerMode.Mode5point1 => 6,
            AudioSpeakerMode.Mode7point1 => 8,
            _ => 2,
        };

        /// <summary>reelstart name — begin a take, ending any take still open.
        /// An existing file of that name is not written over.</summary>
        public string Begin(string name)
        {
            // Ending first finalizes any earlier file and its cue JSON, even when the encoder
            // check below then fails.
            if (recording) End();
            if (Open == null) return "no encoder (Editor/Tools/ReelEncoder)";

            var dir = Path.Combine(Root, "Reels", "raw");
            Directory.CreateDirectory(dir);
            path = Path.Combine(dir, name + ".mp4");
            // Name clashes add a counter starting at 2: take.mp4, take_2.mp4, take_3.mp4.
            int n = 2;
            while (File.Exists(path))
                path = Path.Combine(dir, name + "_" + n++ + ".mp4");

            var err = Open(path, W * Scale, H * Scale, Fps, AudioSettings.outputSampleRate, Channels);
            // A non-null string from Open is an error; recording stays false, so LateUpdate sends
            // nothing.
            if (err != null) return "encoder: " + err;

            recording = true;
            // Resetting frames makes cue times start at 0, and a null lastSub forces the first
            // subtitle to be logged.
            frames = 0;
            lastSub = null;
            cues.Length = 0;
            Cue("mark", "begin");
            return path;
        }

        public void End()
        {
            if (!recording) return;
            Cue("mark", "end");
            // recording is cleared before Close, so no later frame reaches the encoder.
            recording = false;
            Close?.Invoke();

            try
            {
                // The cue file shares the video's base name, as in take_2.json; a write failure is
                // only logged.
                File.WriteAllText(Path.ChangeExtension(path, ".json"),
                    "{\"fps\":" + Fps + ",\"frames\":" + frames + ",\"cues\":[\n" + cues + "\n]}\n");
            }
            catch (Exception e) { Debug.LogWarning("[Reel] cues: " + e.Message); }
        }

        public bool Recording => recording;
        public int Frames => frames;
        public string LastPath => path;

        public void Mark(string what) => Cue("mark", what);

        void Cue(string kind, string value)
        {
            // Each entry stores the current frame count and its time at Fps; frame 45 gives t
            // 1.500, always with a dot as decimal point. The kind is written without escaping.
            if (cues.Length > 0) cues.Append(",\n");
            cues.Append("{\"f\":").Append(frames)
                .Append(",\"t\":").Append((frames / (float)Fps).ToString("0.000", CultureInfo.InvariantCulture))
                .Append(",\"k\":\"").Append(kind).Append("\",\"v\":\"").Append(Esc(value)).Append("\"}");
        }

        static string Esc(string s)
        {
            // Escapes quotes and backslashes, writes newlines as \n and turns other control
            // characters such as tab or carriage return into spaces; null gives an empty value.
            var b = new StringBuilder();
            foreach (var c in s ?? "")
                if (c == '"' || c == '\\') b.Append('\\').Append(c);
                else if (c == '\n') b.Append("\\n");
                else if (c < 32) b.Append(' ');
                else b.Append(c);
            return b.ToString();
        }

        void LateUpdate()
        {
            // The execution order of 30000 runs this after ordinary scripts. Audio is rendered
            // every frame, but samples go out only while recording; at 48000 Hz and 30 fps, 1600
            // samples times 2 channels gives a 3200-float buffer.
            var need = AudioRenderer.GetSampleCountForCaptureFrame();
            if (need > 0)
            {
                int n = need * Channels;
                if (!buf.IsCreated || buf.Length != n)
                {
                    if (buf.IsCreated) buf.Dispose();
                    buf = new NativeArray<float>(n, Allocator.Persistent);
                }
                AudioRenderer.Render(buf);
                if (recording) AddSamples?.Invoke(buf);
            }
            if (!Silent) Silent = AudioRenderer.Start();

            // A captureFramerate changed elsewhere is put back on the next frame.
            if (Time.captureFramerate != Fps) Time.captureFramerate = Fps;
            if (muteVoices) Sfx.ReleaseDialogue(Sfx.FocusDialogue());

            float now = Time.realtimeSinceStartup;
            // The instantaneous rate moves the average 10% of the way; a 0.05 s real gap pulls it
            // toward 20 fps. The .001 floor keeps a zero gap from dividing by zero.
            rate = Mathf.Lerp(rate, 1f / Mathf.Max(.001f, now - lastReal), .1f);
            lastReal = now;

            if (!recording) return;

            // The subtitle cue is logged before frames is incremented, so its f equals the index
            // of the frame just sent.
            Draw();
            Read(big, tex);
            AddFrame?.Invoke(tex);

            // A missing Hud counts as an empty subtitle, so clearing a line is logged as an empty
            // value.
            var sub = Hud.I ? Hud.I.SubtitleText : "";
            if (sub != lastSub) { lastSub = sub; Cue("sub", sub); }

            frames++;
        }

        void Draw()
        {
            var pipeMain = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            // Render scale is forced to 1 so cameras fill the capture texture at full size, and is
            // restored after compositing.
            float prevScale = pipeMain ? pipeMain.renderScale : 1;
            if (pipeMain) pipeMain.renderScale = 1;

            if (view == View.Player && PlayerController.I)
            {
                var cam = PlayerController.I.cam;
                float prevFov = cam.fieldOfView;
                // The fov override applies only to this render and is undone right after.
                if (fov > 0) cam.fieldOfView = fov;
                Render(cam, small);
                cam.fieldOfView = prevFov;
            }
            else if (view == View.Peep && Peephole.I && Peephole.I.peepCam && mat)
            {
                // render the peephole, then place it in the portrait frame
                Render(Peephole.I.peepCam, peep);
                Clear(small);
                // Pass 0 adds distortion and grain while copying the peephole into a W by W
                // square.
                var t = RenderTexture.GetTemporary(W, W, 24, small.format);
                t.filterMode = FilterMode.Point;
                mat.SetFloat("_Distort", .5f);
                mat.SetFloat("_Grain", .1f);
                Graphics.Blit(peep, t, mat, 0);
                // Keeps the 360 square inside the 640 frame; peepY .5 gives 320 - 180 = 140.
                int top = Mathf.Clamp(Mathf.RoundToInt(peepY * H - (W / 2f)), 0, 280);
                Graphics.CopyTexture(t, 0, 0, 0, 0, W, W, small, 0, 0, 0, top);
                RenderTexture.ReleaseTemporary(t);
            }
            else if (view == View.Mirror && Mirror9C.I && Mirror9C.I.rt && mat)
            {
                Clear(small);
                var aspect = (float)Mirror9C.I.rt.width / Mirror9C.I.rt.height;
                var t = RenderTexture.GetTemporary(W, 340, 24, small.format);
                t.filterMode = FilterMode.Point;
                // _CropX is divided by the mirror texture's aspect, so a wider source gets a
                // smaller value; pass 2 applies it with the shake, darkness, grain and gain
                // values.
                mat.SetFloat("_CropX", 1.0588236f / aspect);
                mat.SetFloat("_Shake", mirrorShake);
                mat.SetFloat("_Dark", mirrorDark);
                mat.SetFloat("_Grain", .18f);
                mat.SetFloat("_Gain", mirrorGain);
                Graphics.Blit(Mirror9C.I.rt, t, mat, 2);
                // Centres the 340-high strip: (640 - 340) / 2 = 150.
                int top = (H - t.height) / 2;
                Graphics.CopyTexture(t, 0, 0, 0, 0, W, t.height, small, 0, 0, 0, top);
                RenderTexture.ReleaseTemporary(t);
            }
            else Clear(small);

            if (pipeMain) pipeMain.renderScale = prevScale;

            // Pass 1 upscales with the fade; without the material a plain blit still scales by 3
            // with point filtering from small.
            if (mat)
            {
                mat.SetFloat("_Fade", fade);
                Graphics.Blit(small, big, mat, 1);
            }
            else Graphics.Blit(small, big);
        }

        static void Render(Camera cam, RenderTexture rt)
        {
            // ResetAspect is needed because rendering to a portrait texture changes the camera's
            // aspect.
            var prev = cam.targetTexture;
            cam.targetTexture = rt;
            cam.Render();
            cam.targetTexture = prev;
            cam.ResetAspect();
        }

        static void Clear(RenderTexture rt)
        {
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            GL.Clear(true, true, Color.black);
            RenderTexture.active = prev;
        }

        static void Read(RenderTexture rt, Texture2D into)
        {
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            // ReadPixels reads from the active render texture; Apply(false) uploads without
            // mipmaps, matching tex.
            into.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0, false);
            into.Apply(false);
            RenderTexture.active = prev;
        }

        /// <summary>reelshot name — write the composited frame, for matching a
        /// reference plate.</summary>
        public string Still(string name)
        {
            // Works whether or not a take is open, and neither counts a frame nor feeds the
            // encoder; an existing png of that name is overwritten.
            Draw();
            Read(big, tex);
            var dir = Path.Combine(Root, "Automation", "Screens");
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, name + ".png");
            File.WriteAllBytes(file, tex.EncodeToPNG());
            return file;
        }

        void OnDestroy()
        {
            // Finalizes any open take before the buffers and textures are released.
            End();
            if (buf.IsCreated) buf.Dispose();
            if (small) small.Release();
            if (big) big.Release();
            if (peep) peep.Release();
        }

        // ---------------------------------------------------------------- commands

        static string Need()
        {
            // Returns null when commands may proceed, which lets callers chain with ??.
            if (!Active || I == null) return "not in reel mode (Automation/reel.flag = 1, then play)";
            if (GameDirector.I == null) return "no director";
            return null;
        }

        /// <summary>
        /// Scene and Pose hand the trimmed argument to the director and return its reply.
        /// </summary>
        public static string Scene(string arg) => Need() ?? GameDirector.I.ReelScene(arg.Trim());
        public static string Pose(string arg) => Need() ?? GameDirector.I.ReelPose(arg.Trim());

        /// <summary>reelshot name | flash — write a still; with flash, two flashes
        /// a frame apart come first.</summary>
        public static string Shot(string arg)
        {
            var msg = Need();
            if (msg != null) return msg;
            // The name is trimmed before use, but the reply echoes it untrimmed.
            var p = arg.Split('|');
            if (p.Length > 1 && p[1].Trim() == "flash")
            {
                I.StartCoroutine(I.FlashShot(p[0].Trim()));
                return "flash shot " + p[0];
            }
            return I.Still(p[0].Trim());
        }

        System.Collections.IEnumerator FlashShot(string name)
        {
            // Flashes on two frames, then writes the still on the frame after the second yield.
            Atmos.I.Flash(1);
            yield return null;
            Atmos.I.Flash(1);
            yield return null;
            Still(name);
        }

        /// <summary>reelcam x,y,z,yaw,pitch[,eye][,fov] — metres, degrees.</summary>
        public static string Cam(string a)
        {
            var msg = Need();
            if (msg != null) return msg;
            var p = a.Split(',');
            // Values use invariant culture; with fewer than five values, F throws on a missing
            // index. Eye height is set before the teleport, as in "1,1.6,2,90,0,1.5,40".
            float F(int i) => float.Parse(p[i], CultureInfo.InvariantCulture);
            var pc = PlayerController.I;
            if (p.Length > 5) pc.EyeHeight = F(5);
            pc.Teleport(new Vector3(F(0), F(1), F(2)), F(3), F(4));
            // The fov override persists for later frames until another value replaces it; 0
            // returns to the camera's own fov.
            if (p.Length > 6) I.fov = F(6);
            return "cam " + a;
        }

        public static string View_(string v)
        {
            var msg = Need();
            if (msg != null) return msg;
            // Any unrecognised text falls back to Player.
            I.view = v.Trim() == "peep" ? View.Peep : v.Trim() == "black" ? View.Black
                : v.Trim() == "mirror" ? View.Mirror : View.Player;
            return "view " + I.view;
        }

        public static string Status(string a)
        {
            if (!Active || I == null) return "inactive";
            // Reports recording state and frame count, scene state, path, Silent, the smoothed
            // real rate and the current deltaTime.
            return (I.recording ? "rec " + I.frames : "idle") + " | " + SceneState
                + " | " + I.path + " | silent " + Silent + " | "
                + I.rate.ToString("0.0", CultureInfo.InvariantCulture) + " fps, dt "
                + Time.deltaTime.ToString("0.0000", CultureInfo.InvariantCulture);
        }

        public static string Stop(string a)
        {
            // Needs no reel mode; with no instance it only reports stopped.
            if (I) I.End();
            return "stopped";
        }

        /// <summary>reelrim v[,r] — rim light intensity and, optionally, its range.</summary>
        public static string Rim(string a)
        {
            // Skips the Need check and writes the director's static rim values directly; a
            // non-number throws from float.Parse.
            var p = a.Split(',');
            GameDirector.RimIntensity = float.Parse(p[0], CultureInfo.InvariantCulture);
            if (p.Length > 1) GameDirector.RimRange = float.Parse(p[1], CultureInfo.InvariantCulture);
            return "rim " + a;
        }
    }
}
