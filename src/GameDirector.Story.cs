/*
 * Runs the scripted tide scene, in which the player's camera, the arm effects and the tide figures
 * are driven through timed beats, and it runs the radio and television controls. TideTakesHim only
 * sets target fields (tYaw, tPitch, tEye, tLean, tRoll, tHeave, tEase). The TideCamera loop eases
 * the player's view toward those targets every frame, so StartTideCamera has to be running for any
 * of the camera beats to show. The radio and TV paths share the busy flags, the current station
 * and channel indices, and per-night flags in state, which decide whether a broadcast or the news
 * has already played.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Waterline
{
    /// <summary>The live story: it watches your state and performs each
    /// night's set pieces as small theatre.</summary>
    public partial class GameDirector : MonoBehaviour
    {
        /// <summary>
        /// Targets read by the TideCamera loop. tEase is the per-second rate of its exponential
        /// smoothing, and 1.58 is also the eye height that WatchTV restores when you stand up.
        /// </summary>
        float tEye = 1.58f, tEase = 2.5f;
        /// <summary>
        /// Order matters: entry 0 is the lead that the camera and the voice aim at, and only the
        /// first three figures get walking paths in the door branch.
        /// </summary>
        readonly List<Transform> tideFigures = new List<Transform>();
        /// <summary>
        /// Index into RadioFreqs, wrapped by TuneRadio and compared with StationWGHV to pick the
        /// live broadcast.
        /// </summary>
        int radioStation = StationWGHV;
        /// <summary>
        /// Index into TVChannels, not the channel number shown on screen, which is
        /// TVChannels[tvChannel].
        /// </summary>
        int tvChannel = ChannelNews;

        float lastShineLine = -99f;
        float lastGuestRemark = -999f;
        readonly List<string> evacQueue = new List<string>();
        readonly List<string> evacuated = new List<string>();
        readonly Dictionary<string, Transform> seatOf = new Dictionary<string, Transform>();
        readonly Dictionary<string, int> talkCount = new Dictionary<string, int>();

        /// <summary>
        /// The boards and glass flags are independent, but the window state is cleared whatever
        /// they are.
        /// </summary>
        void BurstWindow(bool boards, bool glass)
        {
            if (glass)
            {
                // Sixteen shards spawn in a fixed box (x from -3.1 to -0.4, y from 0.95 to 2.15, z
                // 3.98) and are thrown with a negative z velocity and a random spin.
                var mat = Library.Mat("WL_Glass");
                for (int i = 0; i < 16; i++)
                    Debris.Shard(new Vector3(UnityEngine.Random.Range(-3.1f, -0.4f),
                        UnityEngine.Random.Range(0.95f, 2.15f), 3.98f), mat)
                        .Throw(new Vector3(UnityEngine.Random.Range(-1.2f, 1.2f),
                            UnityEngine.Random.Range(0.2f, 1.6f),
                            -UnityEngine.Random.Range(2.5f, 5.5f)),
                        UnityEngine.Random.insideUnitSphere * 700f);
            }
            if (boards)
            {
                // The bound is capped at WindowMax, so a window count above the maximum cannot ask
                // for planks that do not exist.
                for (int i = 0; i < Mathf.Min(state.window, GameState.WindowMax); i++)
                {
                    var plank = StateVisuals.I.Plank(true, i);
                    // Planks that are missing or already hidden are skipped, so only boards still
                    // on the window break, each into two or three pieces.
                    if (plank == null || !plank.activeSelf) continue;
                    foreach (var d in Debris.Broken(plank,
                        UnityEngine.Random.value < 0.5f ? 2 : 3))
                        d.Throw(new Vector3(UnityEngine.Random.Range(-1.4f, 1.4f),
                            UnityEngine.Random.Range(0.6f, 2.2f),
                            -UnityEngine.Random.Range(3f, 5.2f)),
                        new Vector3(UnityEngine.Random.Range(-380f, 380f),
                            UnityEngine.Random.Range(-260f, 260f),
                            UnityEngine.Random.Range(-420f, 420f)));
                }
            }
            // The planks are read above before this reset. Apply then redraws the visuals from the
            // emptied state.
            state.window = 0;
            state.windowBroken = true;
            StateVisuals.I.Apply(state);
        }

        // ================= the tide set piece ==================

        IEnumerator TideTakesHim(TideFx fx, bool promised, bool viaWindow)
        {
            // This coroutine only moves camera targets and effect values on a timeline. The view
            // follows them only while the TideCamera loop runs.
            var pc = PlayerController.I;

            // 1. The warning, then the heaves.
            yield return Hud.I.Say("THEO", "It's warm. {It's so warm.}");
            fx.sick = 0.35f;
            Sfx.Play("theo_cough", 0.95f, 1f, true);

            // tHeave is an extra pitch that TideCamera decays toward zero at a fixed rate of 4 per
            // second, so each heave shows as a brief nod rather than a lasting tilt.
            void Heave(float v) { tHeave += v; tLean += 0.03f; pc.Shake(0.35f, 0.18f); }
            float prev = 0;
            // The times are measured from the start, and Quiet(t - prev) turns them into gaps:
            // 0.10, 0.71, 0.31 and 0.33 seconds.
            foreach (float t in new float[] { 0.10f, 0.81f, 1.12f, 1.45f })
            {
                yield return Quiet(t - prev);
                prev = t;
                Heave(9f);
            }
            yield return Quiet(0.75f);

            // 2. It hits. The head jerks back and up.
            tEase = 3.2f;
            tPitch = 58f;
            tEye = 1.02f;
            tLean = 0.24f;
            tRoll = -4f;
            fx.sick = 0.6f;
            if (pc.flashOn) { pc.SetFlash(false); Sfx.Play("water_splash", 0.45f, 1.5f, false); }

            // 3. Three retches, one right after another.
            yield return Quiet(1.0f);
            // In each beat, ping is when a small heave lands, gush is when the spew starts, and
            // len is split 60/40 between a heavy spew and a lighter one. For the first beat: a
            // heave at 0.12 s, spew at 0.47 s, then 0.18 s and 0.12 s.
            var beats = new (string clip, float ping, float gush, float len)[]
            {
                ("theo_retch_0", 0.12f, 0.47f, 0.30f),
                ("theo_retch_1", 0.10f, 0.35f, 0.50f),
                ("theo_retch",   0.02f, 0.12f, 1.10f)
            };
            for (int bi = 0; bi < beats.Length; bi++)
            {
                var (clip, ping, gush, len) = beats[bi];
                // Only the first retch passes true as the last argument.
                Sfx.Play(clip, 0.9f, 1f, bi == 0);
                yield return Quiet(ping);
                tHeave += 5f;
                pc.Shake(0.3f, 0.15f);
                yield return Quiet(gush - ping);
                fx.Spew(170f);
                fx.Jolt(0.45f);
                tHeave += 13f;
                tLean += 0.05f;
                pc.Shake(0.7f, 0.45f);
                yield return Quiet(len * 0.6f);
                fx.Spew(70f);
                yield return Quiet(len * 0.4f);
                // Only the last beat leaves a small trickle running, which is then shut off after
                // the loop.
                fx.Spew(bi == beats.Length - 1 ? 15f : 0f);
                tLean = 0.24f;
                yield return Quiet(bi == beats.Length - 1 ? 0.5f : 0.55f);
            }
            fx.Spew(0f);
            Sfx.Play("theo_gasp", 0.8f, 1f, true);
            tHeave -= 6f;
            yield return Quiet(1f);
            yield return Hud.I.Say("THEO", "...It doesn't hurt. {Why doesn't it hurt?}");

            // 4. The arms come up, and the ringing starts.
            var arms = fx.arms;
            Sfx.I.SetTinnitus(0.25f);
            tEase = 2f;
            tPitch = 30f;
            tEye = 1.12f;
            tLean = 0.12f;
            tRoll = 0;
            // The arms are checked with Unity's implicit bool on every use, so the scene still
            // plays without them. Raise reaches 1 at 1.2 s and holds until 1.4 s.
            if (arms)
                for (float t = 0; t < 1.4f; t += Time.deltaTime)
                { arms.raise = Mathf.Clamp01(t / 1.2f); yield return null; }
            // Snaps raise to exactly 1, because the frame loop can stop just short of the target.
            if (arms) arms.raise = 1;
            Sfx.Play("heartbeat", 0.6f, 1f, false);
            for (float t = 0; t < 2.8f; t += Time.deltaTime)
            {
                if (arms)
                {
                    // Paling runs over 2.4 s. Twitching starts at 0.8 s and reaches 1 at 2.4 s.
                    arms.pale = Mathf.Clamp01(t / 2.4f);
                    arms.twitch = Mathf.Clamp01((t - 0.8f) / 1.6f);
                }
                yield return null;
            }

            // 5. Something snaps; the arms turn and grow.
            Sfx.Play("flesh_squelch", 1f, 0.95f, true);
            Sfx.Play("wood_crack", 0.5f, 1.8f, false);
            Sfx.Play("heartbeat", 0.8f, 1.1f, false);
            fx.Jolt(1f);
            fx.sick = 0.85f;
            pc.Shake(1.1f, 0.45f);
            tHeave += 10f;
            if (arms) { arms.turned = true; arms.twitch = 1; }

            // Started rather than awaited, so the line plays while the arms grow.
            StartCoroutine(Hud.I.Say("THEO", "No - {no, no, no-}"));
            Sfx.I.SetSong(1f);
            Sfx.I.SetTinnitus(0.45f);
            for (float t = 0; t < 4.6f; t += Time.deltaTime)
            {
                if (arms)
                {
                    arms.grow = Mathf.SmoothStep(0, 1, t / 4.2f);
                    arms.twitch = Mathf.Lerp(1f, 0.3f, t / 4.6f);
                }
                // Compares this frame's t with t minus one frame's delta, so the second squelch
                // and jolt land once, near 1.6 s into the growth.
                if (t > 1.6f && t - Time.deltaTime <= 1.6f)
                {
                    Sfx.Play("flesh_squelch", 0.8f, 0.8f, false);
                    fx.Jolt(0.5f);
                }
                yield return null;
            }

            // 6. The figures come for him, through the door or at the window.
            if (!viaWindow)
            {
                // Each figure first walks to the door line at z -4.25, with x clamped to ±0.25,
                // and then to its own mark. The starts are staggered by 0.9 s. For example, the
                // mark at x 0.85 passes through (0.25, 0, -4.25) first.
                var marks = new[]
                {
                    new Vector3(0.15f, 0f, -3.3f),
                    new Vector3(0.85f, 0f, -3.55f),
                    new Vector3(-0.2f, 0f, -3.95f)
                };
                // Figures beyond the three marks stay where they are, and fewer figures simply
                // fill fewer marks.
                for (int h = 0; h < tideFigures.Count && h < marks.Length; h++)
                    StartCoroutine(Seq(new IEnumerator[]
                    {
                        Quiet(h * 0.9f),
                        FigureTo(tideFigures[h], new Vector3(Mathf.Clamp(marks[h].x, -0.25f, 0.25f), 0f, -4.25f), 0.5f, true),
                        FigureTo(tideFigures[h], marks[h], 0.5f, true)
                    }));
                // Null when there are no figures. The voice is then spoken with no position.
                var lead = tideFigures.Count > 0 ? tideFigures[0] : null;
                tPitch = 6f;
                if (lead)
                {
                    yield return Quiet(1.4f);
                    LookAtPoint(lead.position + Vector3.up * 1.5f);
                }
                yield return Hud.I.Say("VOICE", "Welcome home, Theo.", "voice_wrong", 0.95f,
                    lead ? lead.position + Vector3.up * 1.5f : (Vector3?)null);
            }
            else
            {
                var lead = tideFigures.Count > 0 ? tideFigures[0] : null;
                if (lead) LookAtPoint(lead.position + Vector3.up * 1.4f);
                if (arms) StartCoroutine(ArmsTo(arms, 0.55f, 1.2f));
                yield return Quiet(1.2f);
                // The promised flag picks the speaker, the line, the clip and the volume together.
                yield return Hud.I.Say(promised ? "SISTER MAREN" : "VOICE",
                    promised ? "Hush now. {Let it carry you.}" : "Welcome home, Theo.",
                    promised ? "voice_maren" : "voice_wrong",
                    promised ? 1f : 0.95f,
                    lead ? lead.position + Vector3.up * 1.5f : (Vector3?)null);
            }

            // 7. The water takes him.
            tEase = 1.2f;
            tEye = 0.42f;
            tLean = 0.1f;
            tRoll = 9f;
            tPitch = -4f;
            if (arms)
            {
                arms.reach = 0.3f;
                StartCoroutine(ArmsTo(arms, 1f, 1.5f));
            }
            fx.Flood(1f, 2.3f, 7.5f);
            Sfx.Play("wave_tail", 0.5f, 0.8f, false);
            yield return Quiet(1.6f);
            StartCoroutine(Hud.I.Say("THEO", "...Ava."));
            // Over 4.5 s the reach grows from 0.3 to 1 while the pitch target drifts from -4 to
            // -22.
            for (float t = 0; t < 4.5f; t += Time.deltaTime)
            {
                if (arms) arms.reach = Mathf.Lerp(0.3f, 1f, t / 4.5f);
                tPitch = Mathf.Lerp(-4f, -22f, t / 4.5f);
                yield return null;
            }
            // Only the ringing is cleared here. The camera keeps its last targets for as long as
            // tideCam stays set.
            Sfx.I.SetTinnitus(0f);
        }

        IEnumerator ArmsTo(TideArms arms, float raise, float dur)
        {
            // Starts from the current raise so there is no jump. The loop ends early if the arms
            // are destroyed mid-move.
            float r0 = arms ? arms.raise : 0;
            for (float t = 0; t < dur && arms; t += Time.deltaTime)
            {
                arms.raise = Mathf.Lerp(r0, raise, Mathf.SmoothStep(0f, 1f, t / dur));
                yield return null;
            }
            if (arms) arms.raise = raise;
        }

        // ================= the camera while the house is against you ==================

        void StartTideCamera(float yaw, float pitch)
        {
            // Resets every target so the takeover starts from a neutral pose, with the eye at the
            // player's current height.
            tYaw = yaw;
            tPitch = pitch;
            tEye = PlayerController.I.EyeHeight;
            tLean = 0;
            tRoll = 0;
            tHeave = 0;
            tEase = 2.5f;
            // The tideCam guard keeps a single TideCamera loop. A second call while it runs only
            // changes the targets.
            if (!tideCam) { tideCam = true; StartCoroutine(TideCamera()); }
        }

        void LookAtPoint(Vector3 p)
        {
            var pc = PlayerController.I;
            var d = p - pc.head.position;
            // Yaw 0 faces +z. The pitch is negated, so a point above the head gives a negative
            // pitch: a point 1 m up and 1 m ahead gives -45.
            tYaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            tPitch = -Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg;
        }

        IEnumerator TideCamera()
        {
            var pc = PlayerController.I;
            // Starts from the player's current look, so control passes to the camera without a
            // snap.
            float yaw = pc.Yaw, pitch = pc.Pitch, eye = pc.EyeHeight, lean = 0, roll = 0;
            while (tideCam)
            {
                float dt = Time.deltaTime;
                // Frame-rate independent smoothing. With tEase 2.5 at 60 fps, k is about 0.041, so
                // each frame closes roughly 4% of the gap.
                float k = 1f - Mathf.Exp(-tEase * dt);
                yaw = Mathf.LerpAngle(yaw, tYaw, k);
                pitch = Mathf.Lerp(pitch, tPitch, k);
                eye = Mathf.Lerp(eye, tEye, k);
                lean = Mathf.Lerp(lean, tLean, k);
                roll = Mathf.Lerp(roll, tRoll, k);
                // The heave decays at its own fixed rate, whatever tEase is.
                tHeave = Mathf.Lerp(tHeave, 0, 1 - Mathf.Exp(-4f * dt));

                // Sickness makes the whole room swim.
                float sick = TideFx.I ? TideFx.I.sick : 0f;
                float t = Time.time;
                // The sway scales with sick. At 0.85 the roll swings about ±3 degrees and the yaw
                // about ±1.9.
                float rollNow = roll + sick * 3.5f * Mathf.Sin(t * 0.9f);
                float yawNow = yaw + sick * 2.2f * Mathf.Sin(t * 0.63f + 1f);

                // Heave is added before clamping, so a large heave cannot push the pitch past -85
                // or 88.
                pc.SetLook(yawNow, Mathf.Clamp(pitch + tHeave, -85, 88));
                pc.EyeHeight = eye;
                pc.headOffset = new Vector3(0, 0, lean);
                pc.headRoll = rollNow;
                yield return null;
            }
        }

        IEnumerator TideStep(Vector3 to, float dur)
        {
            // Moves the player's transform directly on a smoothstep curve and snaps it to the end
            // point on the last step.
            var tr = PlayerController.I.transform;
            var from = tr.position;
            for (float t = 0; t < dur; t += Time.deltaTime)
            {
                tr.position = Vector3.Lerp(from, to, Mathf.SmoothStep(0f, 1f, t / dur));
                yield return null;
            }
            tr.position = to;
        }

        IEnumerator FigureTo(Transform f, Vector3 to, float speed, bool steps,
            Vector3? face = null)
        {
            // A missing figure ends the move at once.
            if (f == null) yield break;
            var from = f.position;
            // When the distance is zero the loop never runs and the figure is just placed at the
            // target.
            float len = Vector3.Distance(from, to);
            float acc = 0; int n = 0;
            // d advances at speed metres per second, and the loop stops if the figure is destroyed
            // mid-walk.
            for (float d = 0; d < len && f != null; d += speed * Time.deltaTime)
            {
                var p = Vector3.Lerp(from, to, d / len);
                // A wet step plays every 0.55 m travelled, cycling through the suffixes 0 to 3. At
                // speed 0.5 that is about one step every 1.1 s.
                if (steps) { acc += speed * Time.deltaTime; if (acc > 0.55f) { acc = 0; Sfx.At("step_wet_" + (n++ % 4), p, 0.6f, 0.85f, false, 12f); } }
                f.position = p;
                // Faces the given point, or the player when none is given, flattened to the
                // horizontal. The length check avoids LookRotation on a zero vector.
                var dir = (face ?? PlayerController.I.transform.position) - p;
                dir.y = 0;
                if (dir.sqrMagnitude > 0.001f)
                    f.rotation = Quaternion.Slerp(f.rotation, Quaternion.LookRotation(dir),
                        1f - Mathf.Exp(-3f * Time.deltaTime));
                yield return null;
            }
            if (f) f.position = to;
        }

        // ================= controls ==================

        public bool CanTune(Spot s)
        {
            // Tuning is refused while input is blocked, during a door talk, in the epilogue, or
            // for an unknown spot.
            if (s == null || InputBlocked || InDoorTalk || phase == Phase.Epilogue) return false;
            // The busy flags block tuning during the station-change hiss, a broadcast, or the news
            // lines.
            if (s.id == "Radio") return radioOn && !radioBusy;
            if (s.id == "TV") return TV.I != null && TV.I.IsOn && !tvBusy;
            return false;
        }

        /// <summary>The prompt shown for tuning this spot.</summary>
        public string TuneHint(Spot s) => s?.id == "Radio" ? "NEXT STATION" : "NEXT CHANNEL";

        public void Tune(Spot s, int dir)
        {
            if (!CanTune(s)) return;
            // Unscaled time throttles tuning to one step per 0.25 s, even when the time scale
            // changes.
            if (Time.unscaledTime < nextTune) return;
            nextTune = Time.unscaledTime + 0.25f;
            Tutorial.CountTune();
            // Any spot other than the radio goes to the TV, since CanTune has already limited this
            // to those two.
            if (s.id == "Radio") StartCoroutine(TuneRadio(dir));
            else StartCoroutine(TuneTV(dir));
        }

        // ----- the radio -----

        /// <summary>Where the hidden song comes in: nights five to seven on
        /// one station, and from night six on a second one too.</summary>
        bool SongOn(int station, int n) => n is >= 5 and <= 7 && (station == 4 || (n >= 6 && station == 6));

        void RadioNoise(float vol)
        {
            // Builds the looping 3D source lazily at RadioPos. It is parented to the radio while
            // keeping its world position, and falls back to a second clip name.
            if (radioLoop == null)
            {
                var go = new GameObject("RadioNoise");
                go.transform.position = RadioPos;
                var rt = World.T("Radio");
                if (rt) go.transform.SetParent(rt, true);
                radioLoop = go.AddComponent<AudioSource>();
                radioLoop.loop = true;
                radioLoop.playOnAwake = false;
                radioLoop.spatialBlend = 1;
                radioLoop.minDistance = 0.8f;
                radioLoop.maxDistance = 12;
                radioLoop.rolloffMode = AudioRolloffMode.Linear;
                radioLoop.clip = Sfx.Clip("radio_noise") ?? Sfx.Clip("radio_static");
                Sfx.Route(radioLoop, "radio_static");
            }
            // With no clip found, every call is a silent no-op.
            if (radioLoop.clip == null) return;
            radioLoop.volume = vol;
            if (vol > 0 && !radioLoop.isPlaying)
            {
                // Starts at a random point within the first 90% of the clip, so each switch-on
                // sounds different.
                radioLoop.time = UnityEngine.Random.Range(0f, radioLoop.clip.length * 0.9f);
                radioLoop.Play();
            }
            else if (vol <= 0 && radioLoop.isPlaying) radioLoop.Stop();
        }

        void RadioSong(bool on)
        {
            // Acts only on a change, so repeated calls do not reset the song volume.
            if (radioSong == on) return;
            radioSong = on;
            if (Sfx.I) Sfx.I.SetSong(on ? 0.22f : 0f);
        }

        public void RadioOff(bool click)
        {
            // The busy flag is cleared even when the radio is already off.
            radioBusy = false;
            if (!radioOn) return;
            radioOn = false;
            RadioNoise(0f);
            RadioSong(false);
            if (click) Sfx.At("flashlight_click", RadioPos, 0.35f, 0.8f, false, 8f);
        }

        IEnumerator RadioUse()
        {
            // Pressing the radio toggles it: if it is on, this switches it off instead.
            if (radioOn) { RadioOff(true); yield break; }
            radioOn = true;
            Sfx.At("radio_tune", RadioPos, 0.6f, 1f, false, 10f);
            yield return new WaitForSeconds(0.6f);
            // Checked again after the wait, because the radio may have been switched off during
            // it.
            if (!radioOn) yield break;
            yield return RadioStation(true);
        }

        IEnumerator TuneRadio(int dir)
        {
            radioBusy = true;
            // Adding Length keeps the result non-negative, so index 0 with dir -1 wraps to Length
            // - 1.
            radioStation = (radioStation + dir + RadioFreqs.Length) % RadioFreqs.Length;
            RadioSong(false);
            RadioNoise(0.1f);
            Sfx.At("radio_tune", RadioPos, 0.4f, UnityEngine.Random.Range(0.9f, 1.2f), false, 10f);
            // The radio stays busy during the 0.35 s hiss, so holding a key cannot skip ahead.
            yield return new WaitForSeconds(0.35f);
            radioBusy = false;
            if (!radioOn) yield break;
            yield return RadioStation(false);
        }

        IEnumerator RadioStation(bool justOn)
        {
            int n = state.night;
            string freq = RadioFreqs[radioStation] + " FM";
            // Off WGHV there is only static, which is quieter (0.2 rather than 0.3) when the song
            // plays under it.
            if (radioStation != StationWGHV)
            {
                bool song = SongOn(radioStation, n);
                Hud.I.Caption(freq + (song ? ": SINGING, UNDER THE STATIC" : ": STATIC"), 2.2f);
                RadioNoise(song ? 0.2f : 0.3f);
                RadioSong(song);
                yield break;
            }
            Hud.I.Caption(freq + ": WGHV", 2.2f);
            // Once this night's radio flag is set, WGHV gives only static, with a remark from Theo
            // only when the radio has just been switched on.
            if (state.Has("radio" + n))
            {
                RadioNoise(0.3f);
                if (justOn) yield return Hud.I.Bark("THEO",
                    n is >= 5 and <= 7 ? "WGHV. Static, and that singing under it."
                                          : "Static. Same news, over and over.");
                yield break;
            }
            // Busy for the whole broadcast so tuning cannot cut it off. Noise is restored
            // afterwards only if the radio is still on.
            radioBusy = true;
            RadioNoise(0.08f);
            yield return RadioBroadcast();
            radioBusy = false;
            if (radioOn) RadioNoise(0.3f);
        }

        // ----- the television -----

        /// <summary>Sit down in front of the set and stay there until you
        /// stand up, it goes off, or something else needs you.</summary>
        IEnumerator WatchTV()
        {
            // The guard against re-entry stops a second sit-down from starting while one is
            // running.
            if (watchingTV) yield break;
            var pc = PlayerController.I;
            watchingTV = true;
            // Input is blocked only while the player walks to the seat, with the eye lowering in
            // parallel. It is then re-enabled so looking and the channel keys work while frozen in
            // place.
            InputBlocked = true;
            float eyeWas = pc.EyeHeight;
            StartCoroutine(EyeTo(eyeWas, WatchEye, 0.55f));
            yield return pc.MoveTo(WatchSpot, 0, 2f, 0.55f);
            pc.frozen = true;
            InputBlocked = false;

            Tutorial.Request("watchtv",
                "[<- ->]  CHANNEL        [E]  TURN OFF        [W A S D]  STAND UP");
            while (watchingTV)
            {
                // WASD only: mouse movement is how you LOOK around the room
                var k0 = Dev.Kb;
                // Any WASD press stands you up, but not while a choice is open or input is
                // blocked.
                if (k0 != null && !Hud.I.Choosing && !InputBlocked &&
                    (k0.wKey.wasPressedThisFrame || k0.sKey.wasPressedThisFrame ||
                        k0.aKey.wasPressedThisFrame || k0.dKey.wasPressedThisFrame)) break;
                if (TV.I == null || !TV.I.IsOn || visitorWaiting || InDoorTalk || evacActive
                    || phase == Phase.Epilogue) break;
                // 0.09 is 0.3 m squared: if the player has been moved that far off the seat,
                // watching ends.
                if ((pc.transform.position - WatchSpot).sqrMagnitude > 0.09f) break;
                yield return null;
            }
            Tutorial.Mark("watchtv");

            watchingTV = false;
            // When the player has already been moved off the seat, the step back below is skipped.
            bool walking = (pc.transform.position - WatchSpot).sqrMagnitude > 0.09f;
            pc.frozen = false;
            StartCoroutine(EyeTo(pc.EyeHeight, 1.58f, 0.45f));
            if (!walking && !InputBlocked)
            {
                InputBlocked = true;
                // Steps back 0.45 m along -z, keeping the current yaw.
                yield return pc.MoveTo(new Vector3(WatchSpot.x, WatchSpot.y, WatchSpot.z - 0.45f),
                    pc.Yaw, 0, 0.45f);
                InputBlocked = false;
            }
        }

        IEnumerator EyeTo(float a, float b, float dur)
        {
            var pc = PlayerController.I;
            // Eases the eye height on a smoothstep curve and then snaps it to the end value.
            for (float t = 0; t < dur; t += Time.deltaTime)
            {
                pc.EyeHeight = Mathf.Lerp(a, b, Mathf.SmoothStep(0f, 1f, t / dur));
                yield return null;
            }
            pc.EyeHeight = b;
        }

        IEnumerator TuneTV(int dir)
        {
            var tv = TV.I;
            if (tv == null) yield break;
            // The click plays even when the set is haunted.
            Sfx.At("flashlight_click", TV.ScreenPos, 0.4f, 0.65f, false, 8f);
            // BROKEN, it says so: THE KNOB TURNS, THE PICTURE DOESN'T
            if (tv.Haunted)
            {
                // knobSaid limits the haunted remark to one time. The channel index is not changed
                // in this case.
                if (!knobSaid)
                {
                    knobSaid = true;
                    yield return Hud.I.Bark("THEO", "The knob turns. {The picture doesn't change.}");
                }
                yield break;
            }
            tvChannel = (tvChannel + dir + TVChannels.Length) % TVChannels.Length;
            yield return TVChannelShow();
        }

        IEnumerator TVChannelShow()
        {
            var tv = TV.I;
            int n = state.night;
            int ch = TVChannels[tvChannel];
            // tvChannel is compared as an index, while ch is the number shown in captions.
            if (tvChannel == ChannelNews)
            {
                tv.Show(TV.Channel.News, false, -1f, NewsText(n));
                Hud.I.Caption("CHANNEL " + ch, 2f);
                // The flag is set before the lines play, so tuning back during them does not
                // restart the news. tvBusy blocks tuning until they finish.
                if (!state.Has("tvnews" + n))
                {
                    state.Set("tvnews" + n);
                    tvBusy = true;
                    yield return NewsLines(n);
                    tvBusy = false;
                }
                yield break;
            }
            if (tvChannel == ChannelAlert)
            {
                tv.Show(TV.Channel.TestCard, false, -1f, "EMERGENCY ALERT\nSTAY INDOORS");
                Hud.I.Caption("CHANNEL " + ch + ": A LONG TONE", 2.2f);
                yield break;
            }
            // Every channel other than news and the alert shows static.
            tv.Show(TV.Channel.Static, false);
            Hud.I.Caption("CHANNEL " + ch + ": STATIC", 2f);
        }
    }
}
