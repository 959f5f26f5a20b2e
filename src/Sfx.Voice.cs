/*
 * Plays spoken dialogue and the wave set-piece on the shared Sfx instance. Voice first tries to
 * build a mumble phrase from cached mono grains, sized from the line's text and hold time and then
 * loudness-normalized. If that fails it picks a recorded take from a per-key bank. Either way the
 * new line replaces the active one, the previous line fades out over 0.06 s, and an envelope
 * coroutine owns the new source until it ends or is replaced. WaveProgress and WaveImpact only
 * take effect after BeginWave, and the impact's release coroutine ends in StopWave.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Waterline
{
    public partial class Sfx : MonoBehaviour
    {
        /// Short voice grains, pitch-shifted and arranged to an estimated
        /// speech cadence.
        const int MumbleRate = 22050;
        /// <summary>
        /// Appended to each generated clip name so every phrase clip is named distinctly.
        /// </summary>
        static int mumbleSerial;
        /// <summary>
        /// Grains are raw mono PCM at MumbleRate; previous holds the last grain index drawn, so the
        /// next draw, even in a later phrase, can step past it.
        /// </summary>
        sealed class MumbleBank { public readonly List<float[]> grains = new(); public int previous = -1; }
        /// <summary>
        /// Keyed by profile; a profile whose folder yields no usable grains is still cached as an
        /// empty bank, so its folder is scanned only once.
        /// </summary>
        static readonly Dictionary<string, MumbleBank> mumbleBanks = new();
        static readonly System.Random mumbleRandom = new();

        /// <summary>
        /// Uniform float in [min, max); every mumble choice draws from this one shared generator.
        /// </summary>
        static float MumbleRandom(float min, float max) => min + (float)mumbleRandom.NextDouble() * (max - min);

        /// Voice beds keyed by character and situation. Resources.Load returns
        /// the same AudioClip for every caller, so each cue picks a different
        /// take from the bank.
        static readonly Dictionary<string, AudioClip[]> voiceBanks = new();
        /// <summary>
        /// Index of the take chosen last per bank key, or -1 when the clip named by the key itself
        /// was used.
        /// </summary>
        static readonly Dictionary<string, int> lastTake = new();
        /// <summary>
        /// Time.time of the last accepted request per bank key, used to drop repeats that arrive in
        /// quick succession.
        /// </summary>
        static readonly Dictionary<string, float> lastVoiceAt = new();
        /// <summary>
        /// The one line currently speaking; the envelope, StopVoice and CancelDialogue compare
        /// against it to decide who owns a source.
        /// </summary>
        AudioSource activeVoice;

        // A generic male key is narrowed to a character profile by speaker.
        static string MumbleProfile(string key, string speaker)
        {
            // The chant shares the plain woman's grain set.
            if (key == "voice_woman_chant") return "voice_woman";
            if (key != "voice_man") return key;
            // Speaker names are matched ignoring surrounding spaces, trailing question marks and
            // case, so " walt? " selects voice_walt; a null speaker falls through to the default.
            switch ((speaker ?? "").Trim().TrimEnd('?').ToUpperInvariant())
            {
                case "WALT": return "voice_walt";
                case "HOLLIS": return "voice_hollis";
                case "RESCUER": return "voice_rescuer";
                case "RADIO": return "phone_voice";
                default: return key;
            }
        }

        static float MumbleCadence(string profile)
        {
            // Grains per second of phrase for each profile; BuildMumble scales this by a random
            // 0.8 to 0.88.
            switch (profile)
            {
                case "voice_girl": return 5.5f;
                case "voice_young_man": return 5.3f;
                case "voice_old_woman": case "voice_hollis": return 3.8f;
                case "voice_walt": return 4.1f;
                case "voice_wrong": return 3.6f;
                case "voice_wrong_girl": return 4.2f;
                case "voice_maren": return 3.3f;
                case "voice_woman": case "voice_rescuer": return 4.8f;
                case "phone_voice": return 4.5f;
                default: return 4.7f;
            }
        }

        static MumbleBank MumbleGrains(string profile)
        {
            // An empty profile yields null, which BuildMumble treats the same as having no grains.
            if (string.IsNullOrEmpty(profile)) return null;
            if (mumbleBanks.TryGetValue(profile, out var cached)) return cached;
            var bank = new MumbleBank();
            foreach (var clip in Resources.LoadAll<AudioClip>("Audio/Mumble/" + profile))
            {
                // Only mono clips at MumbleRate are accepted, because the placement and resampling
                // math below assumes one channel at that rate.
                if (!clip || clip.channels != 1 || clip.frequency != MumbleRate) continue;
                // Sample data is requested before GetData reads it; a clip whose GetData returns
                // false is left out of the bank.
                if (clip.loadState == AudioDataLoadState.Unloaded) clip.LoadAudioData();
                var pcm = new float[clip.samples];
                if (clip.GetData(pcm, 0)) bank.grains.Add(pcm);
            }
            mumbleBanks[profile] = bank;
            return bank;
        }

        /// <summary>
        /// Returns false, leaving phrase null, when the profile has no grains or the computed
        /// length is under 0.12 s; Voice then falls back to a recorded take. budget caps the phrase
        /// length in clip seconds.
        /// </summary>
        static bool BuildMumble(string key, string speaker, string text, float budget, out AudioClip phrase)
        {
            phrase = null;
            var profile = MumbleProfile(key, speaker);
            var bank = MumbleGrains(profile);
            if (bank == null || bank.grains.Count == 0) return false;
            var letters = 0;
            var pauses = 0;
            if (text != null)
                foreach (var character in text)
                {
                    // Letters and digits set the spoken length; each period, question mark,
                    // exclamation mark or comma adds a pause.
                    if (char.IsLetterOrDigit(character)) { letters++; continue; }
                    if (character == '.' || character == '?' || character == '!' || character == ',') pauses++;
                }
            // Length is 0.36 s, plus 45 ms per letter, plus 80 ms per pause (counting at most
            // five), clamped to 0.58-6.5 s and then capped by budget; lines with no text take up
            // to 2.8 s. For "Hello there." 10 letters and one pause give 0.36 + 0.45 + 0.08 = 0.89
            // s.
            var length = text == null
                ? Mathf.Min(budget, 2.8f)
                : Mathf.Min(budget, Mathf.Clamp(.36f + letters * .045f + Mathf.Min(pauses, 5) * .08f, .58f, 6.5f));
            if (length < .12f) return false;
            // Grain count follows the profile's cadence: 0.89 s at the default 4.7 per second,
            // times a draw of about 0.84, is 3.51, which rounds to 4. The count is held to 1 to
            // 28.
            var targetGrains = Mathf.Clamp(Mathf.RoundToInt(length * MumbleCadence(profile) * MumbleRandom(.8f, .88f)), 1, 28);
            var pieces = new List<float[]>(targetGrains);
            var rates = new List<float>(targetGrains);
            var pauseAfter = new List<float>(targetGrains);
            var soundLength = 0f;
            var variableGaps = 0f;
            // Grains are grouped into runs, the first 2 to 4 grains long and later ones 3 to 5.
            // Each run ends with a gap widened by 2.3 to 3.6.
            var groupLength = mumbleRandom.Next(2, 5);
            for (var i = 0; i < targetGrains; i++)
            {
                var choice = mumbleRandom.Next(bank.grains.Count);
                // With more than one grain, an immediate repeat of the previous grain is bumped to
                // the next index, wrapping at the end.
                if (bank.grains.Count > 1 && choice == bank.previous) choice = (choice + 1) % bank.grains.Count;
                bank.previous = choice;
                // Playback rate jitters by -3% to +4% and drifts from 1.025 down to 0.965 across
                // the phrase, so later grains come out slightly lower and longer.
                var rate = MumbleRandom(.97f, 1.04f) * Mathf.Lerp(1.025f, .965f, i / (float)Mathf.Max(1, targetGrains - 1));
                var grain = bank.grains[choice];
                // Stops adding grains once the next would push sounded time past length minus 50
                // ms; the first grain is kept even if it alone overruns.
                if (soundLength + grain.Length / (MumbleRate * rate) > length - .05f && pieces.Count > 0) break;
                pieces.Add(grain); rates.Add(rate);
                soundLength += grain.Length / (MumbleRate * rate);
                // Gap weights are relative; they are scaled later to fill whatever time the grains
                // leave over.
                var gap = MumbleRandom(.6f, 1.15f);
                if (--groupLength == 0) { gap += MumbleRandom(2.3f, 3.6f); groupLength = mumbleRandom.Next(3, 6); }
                pauseAfter.Add(gap);
            }
            // From here the count is the number of grains actually placed, which can be fewer than
            // planned.
            targetGrains = pieces.Count;
            var mappedPauses = 0;
            // Punctuation is mapped onto grain boundaries by its letter position in the text.
            // Sentence ends weigh 5; commas, semicolons, colons and em dashes weigh 3.
            if (text != null && letters > 0)
            {
                foreach (var character in text)
                {
                    if (char.IsLetterOrDigit(character)) { mappedPauses++; continue; }
                    var pauseSize = character == '.' || character == '?' || character == '!' ? 5f
                        : character == ',' || character == ';' || character == ':' || character == '\u2014' ? 3f
                        : 0f;
                    // Punctuation before the first letter or after the last is ignored, as is any
                    // in a single-grain phrase, since then there is no inner boundary to widen.
                    if (pauseSize == 0f || mappedPauses <= 0 || mappedPauses >= letters || targetGrains < 2) continue;
                    // For "Wait, no." with 6 letters and 4 grains, the comma follows 4 letters:
                    // round(4/6 × 4) − 1 = 2, so the gap after grain 2 becomes at least 3. The
                    // final period sits after all 6 letters and is skipped.
                    var boundary = Mathf.Clamp(Mathf.RoundToInt(mappedPauses / (float)letters * targetGrains) - 1, 0, targetGrains - 2);
                    pauseAfter[boundary] = Mathf.Max(pauseAfter[boundary], pauseSize);
                }
            }
            // Only gaps between grains are summed, because the last grain's entry is never placed;
            // gapScale then stretches these weights to fill length minus sounded time minus 50 ms.
            for (var index = 0; index < targetGrains - 1; index++) variableGaps += pauseAfter[index];
            // The run ends with the final grain's own length, not a trailing gap.
            var gapScale = Mathf.Max(0, length - soundLength - .05f) / Mathf.Max(variableGaps, .001f);
            // The buffer spans the whole target length, except that a single grain gets its own
            // sounded time plus 50 ms; at least one sample is always allocated.
            var scratch = new float[Mathf.Max(Mathf.CeilToInt((targetGrains == 1 ? soundLength + .05f : length) * MumbleRate), 1)];
            // Grains start 25 ms in, leaving a short silent lead-in.
            var position = .025f;
            for (var index = 0; index < targetGrains; index++)
            {
                var grain = pieces[index];
                var rate = rates[index];
                var start = Mathf.RoundToInt(position * MumbleRate);
                // Output sample count for this grain at its rate, chosen so every read of a and a
                // + 1 stays inside the grain.
                var resampled = Mathf.FloorToInt((grain.Length - 1) / rate);
                // Each grain gets a random level from 0.78 to 1, and the last one is lowered a
                // further 18% so the phrase tails off.
                var level = MumbleRandom(.78f, 1f) * (index == targetGrains - 1 ? .82f : 1f);
                // Samples that would pass the end of the buffer are dropped rather than growing
                // it.
                for (var j = 0; j < resampled && start + j < scratch.Length; j++)
                {
                    var source = j * rate;
                    var a = (int)source;
                    // Linear interpolation between neighbouring source samples performs the
                    // resampling.
                    scratch[start + j] = Mathf.Lerp(grain[a], grain[Mathf.Min(a + 1, grain.Length - 1)], source - a) * level;
                }
                position += grain.Length / (MumbleRate * rate);
                // The scaled gap follows every grain but the last; with no gap weight at all,
                // grains run back to back.
                if (index < targetGrains - 1) position += variableGaps > 0 ? gapScale * pauseAfter[index] : 0;
            }
            double sum = 0; float peak = 0;
            foreach (var value in scratch) { sum += value * value; peak = Mathf.Max(peak, Mathf.Abs(value)); }
            // The three unsettling profiles are normalized to a lower RMS target than the others.
            var target = profile == "voice_wrong" || profile == "voice_wrong_girl" || profile == "voice_maren" ? .0531f : .0596f;
            // Gain is the smaller of the factor that reaches the RMS target and the factor that
            // keeps the peak at 0.35. With RMS 0.02 and peak 0.2 that is 2.98 against 1.75, so
            // 1.75 is applied. The 1e-5 floors stop a silent buffer from dividing by zero.
            var gain = Mathf.Min(target / Mathf.Max(1e-5f, Mathf.Sqrt((float)(sum / scratch.Length))), .35f / Mathf.Max(1e-5f, peak));
            for (var index = 0; index < scratch.Length; index++) scratch[index] *= gain;
            // A new non-streamed mono clip at MumbleRate receives the normalized samples.
            phrase = AudioClip.Create("mumble_" + profile + "_" + ++mumbleSerial, scratch.Length, 1, MumbleRate, false);
            phrase.SetData(scratch, 0);
            return true;
        }

        /// Plays a spoken line. `duration` is the dialogue line's on-screen
        /// hold; when the recording is longer the envelope fades it exactly
        /// there, and a line interrupted sooner fades quickly. Only one spoken
        /// line plays at a time. `volume` is the caller's gain; on the corridor
        /// path it is handed to CorridorSound so a door still attenuates it.
        public static AudioSource Voice(string key, float duration, float pitch = 1f,
            Vector3? pos = null, bool corridor = false, float volume = 0.7f, string text = null, string speaker = null)
        {
            // Without the instance, or with no hold time, nothing plays and null is returned.
            if (!I || duration <= 0) return null;
            var wrongVoice = key == "voice_wrong" || key == "voice_wrong_girl" || key == "voice_maren";
            // Pitch is clamped to 0.96-1.04, or to 0.82-1.04 for the three unsettling voices.
            var mumblePitch = Mathf.Clamp(pitch, wrongVoice ? .82f : .96f, 1.04f);
            // The budget is duration × pitch because a clip of that length, played at that pitch,
            // lasts exactly duration seconds.
            var synthesized = BuildMumble(key, speaker, text, duration * mumblePitch, out var c);
            if (!synthesized)
            {
                // The chant reuses the woman's recordings.
                var bankKey = key == "voice_woman_chant" ? "voice_woman" : key;
                if (!voiceBanks.TryGetValue(bankKey, out var bank))
                {
                    // Loaded once per bank key and cached, even when the folder is empty.
                    bank = Resources.LoadAll<AudioClip>("Audio/Voices/" + bankKey);
                    voiceBanks[bankKey] = bank;
                }
                // A repeat request for the same bank is dropped: single-take
                // beds wait out their own take, multi-take banks keep a short
                // variety window.
                if (lastVoiceAt.TryGetValue(bankKey, out var heard) && Time.time - heard < (bank.Length == 1 ? 4.5f : .4f)) return null;
                lastVoiceAt[bankKey] = Time.time;
                // Prefer a recording that fits the line and avoid repeating
                // the last take.
                var take = -1;
                lastTake.TryGetValue(bankKey, out var previousTake);
                // Scanning starts at a random take and wraps, so the chosen take varies among
                // those that fit.
                var offset = UnityEngine.Random.Range(0, Mathf.Max(1, bank.Length));
                for (var attempt = 0; attempt < bank.Length; attempt++)
                {
                    var index = (offset + attempt) % bank.Length;
                    // The previous take is skipped whenever the bank has an alternative.
                    if (bank.Length > 1 && index == previousTake) continue;
                    if (bank[index].length <= duration) { take = index; c = bank[index]; break; }
                }
                // If no take fits within duration, the random starting take is used anyway, and
                // the envelope cuts it off at duration.
                if (!c && bank.Length > 0) { take = offset; c = bank[offset]; }
                // An empty bank falls back to the single clip named by the key.
                if (!c) c = Clip(key);
                if (!c) return null;
                lastTake[bankKey] = take;
            }
            // The previous line fades out before this one takes over activeVoice.
            StopVoice(I.activeVoice);
            var go = new GameObject("voice_line_" + key);
            go.transform.SetParent(I.transform, false);
            var src = go.AddComponent<AudioSource>();
            src.clip = c;
            // A generated clip is released together with its source.
            if (synthesized) go.AddComponent<MumblePhraseLifetime>().clip = c;
            src.pitch = mumblePitch;
            src.playOnAwake = false; src.dopplerLevel = 0;
            // Starts muted; the envelope below fades it in and out.
            src.volume = 0f;
            Route(src, "voice_line");
            CorridorSound cs = null;
            // Positioned lines are 3D with linear rolloff from 1.4 m to 18 m. On the corridor path
            // the envelope is written to CorridorSound.envelope instead of the source volume,
            // starting at 0.
            if (pos.HasValue)
            {
                go.transform.position = pos.Value;
                src.spatialBlend = 1f; src.rolloffMode = AudioRolloffMode.Linear; src.minDistance = 1.4f; src.maxDistance = 18f;
                if (corridor)
                {
                    cs = go.AddComponent<CorridorSound>();
                    cs.baseVolume = volume;
                    cs.envelope = 0f;
                }
            }
            I.activeVoice = src;
            // Tracking it as transient lets StopTransient destroy it along with the one-shots.
            I.transient.Add(src);
            src.Play();
            // The envelope runs for the hold time or the clip's pitched playback time, whichever
            // is shorter.
            var length = Mathf.Min(duration, c.length / src.pitch);
            I.StartCoroutine(I.VoiceEnvelope(src, cs, volume, length));
            return src;
        }

        IEnumerator VoiceEnvelope(AudioSource source, CorridorSound door, float gain, float length)
        {
            var elapsed = 0f;
            // Runs until the hold ends, the source is destroyed, or another line becomes active;
            // in that last case StopVoice has already started the fade-out.
            while (source && source == activeVoice && elapsed < length)
            {
                // A 25 ms linear attack and a 90 ms release ending at length; the level is the
                // smaller of the two, so 50 ms before the end it is 0.05 / 0.09 ≈ 0.56.
                var attack = Mathf.Clamp01(elapsed / .025f);
                var release = Mathf.Clamp01((length - elapsed) / .09f);
                var level = Mathf.Min(attack, release);
                if (door) door.envelope = level;
                else source.volume = gain * level;
                elapsed += Time.deltaTime;
                yield return null;
            }
            // Release only if this is still the active line: a replacement may
            // already own activeVoice and its source.
            if (source && source == activeVoice)
            {
                activeVoice = null;
                Destroy(source.gameObject);
            }
        }

        /// Stop the owner's current line. `owner` is the AudioSource Voice()
        /// returned; a source that is not the active voice is ignored.
        public static void StopVoice(AudioSource owner)
        {
            // Stale handles are ignored, so stopping a line that has already been replaced cannot
            // cut off the newer one.
            if (!I || !owner || I.activeVoice != owner) return;
            // Clearing activeVoice first makes the running envelope loop exit on its next frame
            // without destroying the source.
            I.activeVoice = null;
            I.StartCoroutine(I.ReleaseVoice(owner));
        }

        /// Stop whatever voice is playing and release the dialogue focus.
        public static void CancelDialogue()
        {
            if (!I) return;
            // Bumping focusSerial makes any outstanding FocusDialogue token stale, so a later
            // ReleaseDialogue with it does nothing.
            StopVoice(I.activeVoice);
            I.dialogueFocus = false;
            I.focusSerial++;
        }

        IEnumerator ReleaseVoice(AudioSource source)
        {
            // Fades linearly from the current level to zero over 60 ms, on the corridor envelope
            // if there is one and otherwise on the volume, then destroys the object.
            var initial = source.volume;
            var door = source.GetComponent<CorridorSound>();
            var initialEnvelope = door ? door.envelope : 0f;
            for (var t = 0f; source && t < .06f; t += Time.deltaTime)
            {
                if (door) door.envelope = initialEnvelope * (1f - t / .06f);
                else source.volume = initial * (1f - t / .06f);
                yield return null;
            }
            if (source) Destroy(source.gameObject);
        }

        // ----- Wave set-piece ----------------------------------------
        // Far water, the approach and the window rattle are separate loops;
        // the impact fades them out under a long tail.
        AudioSource waveDistant, waveApproach, waveRattle, waveTail, waveImpactSource;
        Coroutine waveRelease;
        bool waveHit;

        public static void BeginWave()
        {
            if (!I) return;
            // Any earlier wave and its release are torn down first. All three loops start silent
            // except the far water, which starts at 0.12.
            StopWave();
            I.waveHit = false;
            I.waveDistant = I.WaveLoop("wave_distant");
            I.waveApproach = I.WaveLoop("wave_approach");
            I.waveRattle = I.WaveLoop("window_rattle");
            I.waveDistant.volume = .12f;
            CaptionFor("wave_roar", false);
        }

        /// <summary>
        /// Wave loops go through FilterExterior, so the wave_ clips get an ExteriorSound that
        /// follows the exterior cutoff.
        /// </summary>
        AudioSource WaveLoop(string name)
        {
            var source = Loop(name);
            FilterExterior(source, name);
            return source;
        }

        public static void WaveProgress(float progress)
        {
            // Ignored before BeginWave and after the impact.
            if (!I || !I.waveDistant || I.waveHit) return;
            var strain = Mathf.Clamp01(progress);
            I.waveDistant.volume = Mathf.Lerp(.12f, .36f, strain);
            I.waveApproach.volume = Mathf.SmoothStep(0f, .68f, strain);
            // The rattle stays silent until progress 0.55. At 0.775 it is halfway through its
            // range, giving SmoothStep(0, 0.28, 0.5) = 0.14.
            I.waveRattle.volume = Mathf.SmoothStep(0f, .28f, Mathf.InverseLerp(.55f, 1f, strain));
        }

        public static void WaveImpact()
        {
            if (!I || !I.waveDistant || I.waveHit) return;
            // waveHit freezes WaveProgress, so from here on only the release coroutine changes the
            // loops.
            I.waveHit = true;
            I.waveImpactSource = Play("wave_impact", .85f, 1f, true);
            I.waveTail = I.WaveLoop("wave_tail");
            I.waveTail.volume = .5f;
            // The handle lets StopWave cancel the release before destroying the sources it fades.
            I.waveRelease = I.StartCoroutine(I.ReleaseWave());
        }

        IEnumerator ReleaseWave()
        {
            // Starting levels are captured so each fade scales down from wherever progress left
            // it.
            var distant = waveDistant.volume;
            var approach = waveApproach.volume;
            var rattle = waveRattle.volume;
            // Far water and approach fade out over 2.5 s, the rattle over 3.5 s, and the tail
            // eases from 0.5 to 0 over the full 9 s.
            for (var t = 0f; t < 9f; t += Time.deltaTime)
            {
                var strain = 1f - Mathf.Clamp01(t / 2.5f);
                Set(waveDistant, distant * strain);
                Set(waveApproach, approach * strain);
                Set(waveRattle, rattle * (1f - Mathf.Clamp01(t / 3.5f)));
                Set(waveTail, .5f * (1f - Mathf.SmoothStep(0f, 1f, t / 9f)));
                yield return null;
            }
            // Cleared before StopWave so that StopWave does not try to stop the coroutine that is
            // calling it.
            waveRelease = null;
            StopWave();
        }

        public static void StopWave()
        {
            if (!I) return;
            if (I.waveRelease != null) { I.StopCoroutine(I.waveRelease); I.waveRelease = null; }
            if (I.waveDistant) Destroy(I.waveDistant.gameObject);
            if (I.waveApproach) Destroy(I.waveApproach.gameObject);
            if (I.waveRattle) Destroy(I.waveRattle.gameObject);
            if (I.waveTail) Destroy(I.waveTail.gameObject);
            if (I.waveImpactSource) Destroy(I.waveImpactSource.gameObject);
            // Nulling the fields makes WaveProgress and WaveImpact return early until the next
            // BeginWave.
            I.waveDistant = I.waveApproach = I.waveRattle = I.waveTail = I.waveImpactSource = null;
            I.waveHit = false;
        }

        void OnDisable()
        {
            // Only the registered instance tears down the wave.
            if (I == this) StopWave();
        }

        void OnDestroy()
        {
            // Clears the static handle only if it still points here, leaving any newer instance in
            // place.
            if (I == this) I = null;
        }
    }
}
