/*
 * Scripted camera takes are built here for a capture run. Each take coroutine first poses the
 * scene: it builds a GameState for a chosen night, calls ReelSetup, and places the player and
 * lights. It waits 1.5 s, calls ReelCapture.Begin with the take name, then drops named marks
 * through cap.Mark as each beat lands. It switches cap.view between Mirror, Peep and Black. Cut
 * lambdas rebuild the scene between shots. Parallel motion (zooms, dollies, turns, volume ramps)
 * runs on ReelCapture's coroutine runner. The reelSong AudioSource is shared state: ReelSong
 * creates and places it, ReelSongTo fades it, and ReelRadio stops and destroys it at the end.
 */
using System.Collections;
using UnityEngine;

namespace Waterline
{
    public partial class GameDirector
    {
        /// <summary>
        /// Resolves the phone's world position from the "Phone" object when World.T finds one, else
        /// from a fixed point, so PosePhone, PhoneSpot and ReelPhone still get a usable target
        /// without it.
        /// </summary>
        private Vector3 PhonePos
        {
            get
            {
                Transform t = World.T("Phone");
                return t != null ? t.position : new Vector3(1.4f, 1.4f, -2.6f);
            }
        }

        // --- Take: the knocking code on the pipes, and then nobody answers it ---
        private IEnumerator ReelKnock(string take)
        {
            ReelCapture cap = ReelCapture.I;
            PlayerController pc = PlayerController.I;
            Mirror9C m = Mirror9C.I;
            PoseMirror(4, true);
            m.SetSign("KNOCK IF YOU\nNEED ME\n3 + 3");
            // The mirror capture settings are set before Begin, so the first recorded frame
            // already uses this shake, darkness and gain.
            cap.mirrorShake = 0.30f; cap.mirrorDark = 0f; cap.mirrorGain = 1.35f;
            yield return Quiet(1.5f);
            cap.Begin(take);
            cap.Mark("hollis");
            yield return Quiet(0.6f);
            yield return Say("SIGN", "KNOCK IF YOU NEED ME. THREE AND THREE.", null, 1f, null, false);
            yield return Quiet(2.4f);
            // The first knock sits 0.6 m below the radiator, at 0.85 volume with a 12 m range; it
            // is marked as "knock33" straight after.
            Sfx.At("pipe_knock_33", RadiatorPos + Vector3.down * 0.6f, 0.85f, 1f, false, 12f);
            cap.Mark("knock33");
            yield return Quiet(3.6f);
            // Started on the capture object rather than yielded, so the nod plays while Theo's
            // line runs instead of before it.
            cap.StartCoroutine(m.Nod(1));
            yield return Say("THEO", "Three and three. Got it.", null, 1f, null, false);
            yield return Quiet(2f);
            // The black view hides the repose: rendering stops, PoseMirror rebuilds the window for
            // night 6, and only after 0.9 s does the view return to Mirror.
            cap.view = ReelCapture.View.Black;
            cap.Mark("later");
            m.Rendering = false;
            // Later: the same window, and nobody in it.
            PoseMirror(6, true);
            cap.view = ReelCapture.View.Black;
            cap.mirrorShake = 0.25f; cap.mirrorDark = 0f; cap.mirrorGain = 1.35f;
            yield return Quiet(0.9f);
            cap.view = ReelCapture.View.Mirror;
            cap.Mark("empty");
            // A 12 s zoom to 45 runs unawaited, so the push-in covers the whole empty-window
            // stretch, including both knocks and the silence.
            cap.StartCoroutine(m.Zoom(45f, 12f));
            yield return Quiet(1f);
            yield return Say("THEO", "Hollis?", null, 1f, null, false);
            yield return Quiet(1.8f);
            // Theo's knock comes from the radiator itself; the reply comes 4.2 s later from 0.6 m
            // lower, quieter (0.75) and pitched down (0.92), and is marked "answer".
            Sfx.At("pipe_knock_33", RadiatorPos, 0.9f, 1f, false, 12f);
            cap.Mark("weknock");
            yield return Quiet(4.2f);
            Sfx.At("pipe_knock_33", RadiatorPos + Vector3.down * 0.6f, 0.75f, 0.92f, false, 12f);
            cap.Mark("answer");
            yield return Quiet(3.4f);
            cap.Mark("silence");
            yield return Quiet(3f);
            // The shake climbs in steps as the thing appears: 0.45 as it rises, 0.9 after the
            // sting, then 3 on the lunge, with a player shake on top.
            cap.mirrorShake = 0.45f;
            cap.StartCoroutine(m.Zoom(38f, 2.5f));
            Sfx.Play("breath_wet", 0.4f, 0.8f, true);
            cap.Mark("rises");
            yield return m.ThingRises();
            Sfx.Play("sting_mirror", 0.9f);
            cap.mirrorShake = 0.9f;
            yield return Quiet(0.6f);
            cap.StartCoroutine(m.Zoom(32f, 2.2f));
            yield return m.ThingTilt(1.6f);
            yield return Quiet(0.4f);
            yield return m.ThingLunge();
            Sfx.Play("glass_thud", 1f);
            cap.Mark("lunge");
            cap.mirrorShake = 3f;
            pc.Shake(0.9f, 0.7f);
            yield return Quiet(0.18f);
            cap.view = ReelCapture.View.Black;
            cap.Mark("black");
            Sfx.Play("wood_crack", 0.5f, 1.4f, true);
            yield return Quiet(3.2f);
            // After the black hold, rendering stops and the mirror rig is taken out, so the next
            // take does not start with this mirror still live.
            m.Rendering = false;
            StateVisuals.I.MirrorRigOut(false);
        }

        // --- Take: the food runs out, the offer at the door, and the promise kept ---
        private IEnumerator ReelPromise(string take)
        {
            ReelCapture cap = ReelCapture.I;
            PlayerController pc = PlayerController.I;
            PoseStock();
            // Supplies go 2 and then 1, with StateVisuals.Apply after each change, so the stock on
            // screen visibly shrinks when the eat sound plays.
            state.supplies = 2;
            StateVisuals.I.Apply(state);
            yield return Quiet(1.5f);
            cap.Begin(take);
            cap.Mark("stock");
            yield return Quiet(0.9f);
            Sfx.Play("eat", 0.7f);
            state.supplies = 1;
            StateVisuals.I.Apply(state);
            yield return Quiet(0.6f);
            yield return Say("THEO", "There's not enough food for tonight.", null, 1f, null, false);
            yield return Quiet(2.6f);
            // Night four: someone at the door.
            yield return Cut(() =>
            {
                // Night four: the guests are cleared so only Maren is present, power is off, and
                // the player is set at the door facing 180° with the flashlight on.
                GameState gs = DebugHooks.StateForNight(4);
                gs.guests.Clear();
                ReelSetup(gs, Phase.Night);
                Atmos.I.SetPower(false);
                pc.EyeHeight = 1.58f;
                pc.Teleport(new Vector3(0f, 0.05f, -3.45f), 180f, 0f);
                pc.SetFlash(true);
                Visitor.I.Spawn("Char_Maren", "Maren", 2, 0.8f, Visitor.StandPos, 0f);
            });
            cap.view = ReelCapture.View.Black;
            cap.Mark("night");
            yield return Quiet(0.5f);
            Visitor.I.Knock("knock_polite", 1f, 0.75f);
            cap.Mark("knock");
            yield return Quiet(1.4f);
            // The peephole is forced open for as long as the view is Peep, and released once
            // Maren's last line ends.
            Peephole.I.Force(true);
            cap.view = ReelCapture.View.Peep;
            cap.Mark("peep");
            yield return Quiet(1f);
            yield return Hud.I.Say("SISTER MAREN",
                "We feed the faithful, and the frightened. I have {food} for you.",
                "voice_maren", 1f, Visitor.I.VoicePos, true);
            cap.Mark("choice");
            yield return Quiet(2.3f);
            cap.Mark("ask");
            yield return Hud.I.Say("THEO", "What do you want for it?", null, 1f);
            cap.Mark("terms");
            yield return Hud.I.Say("SISTER MAREN",
                "Only a promise. When the Tide reaches your window, {open it}. Let it in.",
                "voice_maren", 1f, Visitor.I.VoicePos, true);
            yield return Hud.I.Say("SISTER MAREN", "It is so tired of knocking.",
                "voice_maren", 0.95f, Visitor.I.VoicePos, true);
            Peephole.I.Force(false);
            // Night seven: the water at the window, and the deal made.
            yield return Cut(() =>
            {
                // Night seven is built with the window shut and whole and marenDeal set. The water
                // level for night 7 is set only when a WindowView instance exists.
                GameState gs = DebugHooks.StateForNight(7);
                gs.guests.Clear();
                gs.window = 0; gs.windowBroken = false;
                gs.marenDeal = true;
                ReelSetup(gs, Phase.Night);
                Atmos.I.SetPower(false);
                if (WindowView.I) WindowView.I.SetWater(WindowView.Level(7));
                pc.EyeHeight = 1.58f;
                pc.Teleport(new Vector3(-1.75f, 0.05f, 2.55f), 0f, 4f);
                Sfx.I.SetSong(0.7f);
            });
            cap.Mark("window");
            yield return Quiet(1f);
            cap.Mark("choice");
            yield return Quiet(2.7f);
            // The player walks 0.75 m forward in z, from 2.55 to 3.3, onto the window before the
            // deadbolt sound and OpenTheWindow.
            yield return pc.MoveTo(new Vector3(-1.75f, 0.05f, 3.3f), 0f, 14f, 0.7f, true);
            Sfx.Play("deadbolt", 0.5f, 1.4f, true);
            yield return Quiet(0.5f);
            OpenTheWindow();
            cap.Mark("open");
            yield return Quiet(0.9f);
            cap.Mark("tide");
            // The TideFx handle from Begin is passed to both TideWindow and TideTakesHim, so both
            // act on the same effect instance before TideFx.End.
            TideFx fx = TideFx.Begin(true);
            Sfx.I.SetDrone(0.45f);
            yield return TideWindow(fx, true);
            cap.Mark("takes");
            yield return TideTakesHim(fx, true, true);
            tideCam = false;
            cap.view = ReelCapture.View.Black;
            cap.Mark("black");
            yield return Quiet(3f);
            // Every music and ambience layer set during the take is zeroed, and the tide effect
            // and visitor are cleared, so no audio or actor carries into the next take.
            Sfx.I.SetSong(0f);
            Sfx.I.SetStreetSong(0f);
            Sfx.I.SetFlow(0f);
            Sfx.I.SetDrone(0f);
            Sfx.I.SetTinnitus(0f);
            TideFx.End();
            Visitor.I.Clear();
        }

        private void PoseRadio(int day)
        {
            // Builds the given day's state without guests and poses it as daytime with the storm
            // off. From day 3 the power is off, so day 1 keeps whatever ReelSetup set.
            GameState gs = DebugHooks.StateForNight(day);
            gs.guests.Clear();
            ReelSetup(gs, Phase.Day);
            Atmos.I.storm = false;
            if (day >= 3) Atmos.I.SetPower(false);
            // From day 4 the scene switches to dusk: Atmos and, if present, NightLife are
            // re-applied for Dusk. Power is set off again after that Apply, so it ends off, and
            // the flashlight comes on. Example: PoseRadio(6) goes dusk and dark; PoseRadio(1)
            // stays day.
            if (day >= 4)
            {
                phase = Phase.Dusk;
                Atmos.I.Apply(Phase.Dusk, state);
                if (NightLife.I != null) NightLife.I.Apply(state, Phase.Dusk);
                Atmos.I.SetPower(false);
                PlayerController.I.SetFlash(true);
            }
            Vector3 rp = RadioPos;
            // Frames from 0.1 m left of and 0.95 m in front of the radio (in -z), at 1.30 height,
            // aimed 0.02 m below the radio.
            Frame(new Vector3(rp.x - 0.1f, 0.05f, rp.z - 0.95f), 1.30f, rp + Vector3.down * 0.02f);
        }

        private IEnumerator ReelRadio(string take)
        {
            ReelCapture cap = ReelCapture.I;
            PlayerController pc = PlayerController.I;
            PoseRadio(1);
            yield return Quiet(1.5f);
            cap.Begin(take);
            cap.Mark("day1");
            yield return Quiet(0.4f);
            // Day 1 starts with a tune sound and light static (0.08); RadioOff(false) ends it
            // before the cut to day 4.
            Sfx.At("radio_tune", RadioPos, 0.6f);
            radioOn = true; RadioNoise(0.08f);
            yield return Quiet(0.6f);
            yield return Hud.I.Say("RADIO",
                "...WGHV, Grayhaven. Two inches an hour, and the storm drains on River Street are {overwhelmed}.",
                "voice_man", 1.1f, RadioPos, false);
            RadioOff(false);
            yield return Cut(() => PoseRadio(4));
            cap.Mark("day4");
            // Day 4 runs with heavier static (0.12) and a static burst before the emergency line.
            radioOn = true; RadioNoise(0.12f);
            Sfx.At("radio_static", RadioPos, 0.4f, 1.2f, false, 10f);
            yield return Quiet(0.5f);
            yield return Hud.I.Say("RADIO",
                "...emergency broadcast. Water is spilling over the Ashwell Dam. Residents below the {fourth floor}, move to higher ground...",
                "voice_man", 1.1f, RadioPos, false);
            // The song comes up through the static.
            Sfx.At("radio_tune", RadioPos, 0.5f, 1.15f);
            cap.Mark("tune");
            // The song is placed at the radio with outside false, so its low-pass stays open at
            // 22000 Hz. It fades from its current volume to 0.95 over 1.6 s alongside the 6.5 s
            // hold.
            RadioNoise(0.16f);
            ReelSong(RadioPos, false);
            cap.StartCoroutine(ReelSongTo(0.95f, 1.6f));
            yield return Quiet(6.5f);
            RadioNoise(0f);
            yield return Cut(() => PoseRadio(6));
            cap.Mark("day6");
            Sfx.At("radio_tune", RadioPos, 0.6f);
            // Day 6 static sits at 0.14; RadioOff(true) follows the name line.
            radioOn = true; RadioNoise(0.14f);
            yield return Quiet(1.2f);
            cap.Mark("name");
            yield return Hud.I.Say("VOICE", "...{Theo Brennan}...", null, 1f, RadioPos, false, 3.4f);
            yield return Quiet(0.3f);
            RadioOff(true);
            cap.Mark("off");
            // The song again, now from outside.
            ReelSong(new Vector3(-1.75f, 1f, 7.5f), true);
            reelSong.volume = 1f;
            yield return Quiet(1.4f);
            // Yaw and pitch are computed from the camera's current position toward the window,
            // then the view turns there over 2.4 s while the song plays.
            Aim(pc.cam.transform.position, new Vector3(-1.75f, 1.5f, 4.1f), out float ty, out float tp);
            cap.Mark("turn");
            yield return Turn(ty, tp, 2.4f);
            cap.Mark("window");
            yield return Quiet(3f);
            cap.view = ReelCapture.View.Black;
            cap.Mark("black");
            yield return Quiet(3f);
            // reelSong is stopped, destroyed and nulled, so the next ReelSong call builds a fresh
            // source instead of touching a destroyed one.
            if (reelSong) { reelSong.Stop(); Destroy(reelSong.gameObject); reelSong = null; }
        }

        /// <summary>
        /// Creates the song source only on first call; later calls just move it and set its filter.
        /// It starts playing, looped, at volume 0. Nothing is heard until a caller raises the
        /// volume, through ReelSongTo or directly.
        /// </summary>
        private void ReelSong(Vector3 at, bool outside)
        {
            if (reelSong == null)
            {
                GameObject go = new GameObject("ReelSong");
                // Parenting under ReelCapture with worldPositionStays false ties the source's
                // lifetime to the capture object, unless it is destroyed earlier.
                go.transform.SetParent(ReelCapture.I.transform, false);
                reelSong = go.AddComponent<AudioSource>();
                reelSong.clip = Sfx.Clip("song_hum");
                reelSong.loop = true;
                reelSong.playOnAwake = false;
                reelSong.volume = 0f;
                // Fully 3D with linear rolloff: full volume within 1.5 m, fading to silence at 30
                // m.
                reelSong.spatialBlend = 1f;
                reelSong.rolloffMode = AudioRolloffMode.Linear;
                reelSong.minDistance = 1.5f;
                reelSong.maxDistance = 30f;
                Sfx.Route(reelSong, "song_hum");
                go.AddComponent<AudioLowPassFilter>();
                reelSong.Play();
            }
            reelSong.transform.position = at;
            // outside picks a muffled 1900 Hz cutoff; otherwise 22000 Hz leaves the sound
            // effectively unfiltered.
            reelSong.GetComponent<AudioLowPassFilter>().cutoffFrequency = outside ? 1900f : 22000f;
        }

        private IEnumerator ReelSongTo(float vol, float dur)
        {
            // Fades reelSong from its current volume to vol over dur seconds. The start is read
            // once, and 0 is used if the source is missing.
            float v0 = reelSong ? reelSong.volume : 0f;
            // The loop ends early if reelSong is destroyed mid-fade. Example: v0 0 to 0.95 over
            // 1.6 s gives 0.475 at t = 0.8. With dur 0 or less the loop is skipped and the final
            // line sets vol directly.
            for (float t = 0f; t < dur && reelSong; t += Time.deltaTime)
            {
                reelSong.volume = Mathf.Lerp(v0, vol, t / dur);
                yield return null;
            }
            // Snaps to the exact target, since the last frame's t / dur stays below 1.
            if (reelSong) reelSong.volume = vol;
        }

        // --- Take: the blackout (streetlight through the glass, and something in the dark) ---
        private IEnumerator ReelLights(string take)
        {
            ReelCapture cap = ReelCapture.I;
            PlayerController pc = PlayerController.I;

            // Night-1 state with the window shut and whole; the storm is off and power on, so the
            // blackout that follows has lights to kill.
            GameState gs = DebugHooks.StateForNight(1);
            gs.window = 0; gs.windowBroken = false;
            gs.guests.Clear();   // this pose IS an empty house
            ReelSetup(gs, Phase.Night);
            Atmos.I.storm = false;
            Atmos.I.SetPower(true);
            pc.EyeHeight = 1.60f;
            Vector3 standAt = LightsFeet;
            // The player stands at LightsFeet with an eye 1.6 m up, aimed at the window point;
            // teleport sets it at once and the brief MoveTo to the same pose is awaited.
            Aim(standAt + Vector3.up * 1.6f, new Vector3(-2.15f, 1.4f, 4.1f), out float wyaw, out float wpit);
            pc.Teleport(standAt, wyaw, wpit);
            yield return pc.MoveTo(standAt, wyaw, wpit, 0.05f, true);
            yield return Quiet(1.5f);

            cap.Begin(take);
            cap.Mark("window");
            yield return Quiet(2.6f);

            // The power flickers, and the city lights with it, then goes out.
            float baseCity = Atmos.I.cityLights;
            // Five steps with on = odd i: off, on, off, on, off. City lights fall to 20% while
            // off. The waits grow 0.08, 0.14, 0.20, 0.26, 0.32, about 1 s in all, so the flicker
            // slows.
            for (int i = 0; i < 5; i++)
            {
                bool on = i % 2 == 1;
                Atmos.I.SetPower(on);
                Atmos.I.cityLights = on ? baseCity : baseCity * 0.2f;
                Sfx.Play("flashlight_click", 0.25f, 0.5f);
                yield return Quiet(0.08f + 0.06f * i);
            }
            // After the flicker, power stays off and city lights are forced to 0.02, whatever
            // baseCity was.
            Atmos.I.SetPower(false);
            Atmos.I.cityLights = 0.02f;
            cap.Mark("dark");
            yield return Quiet(1.6f);

            // Something is standing in the room, facing her.
            Vector3 spot = LightsThing;
            Vector3 eye = standAt + Vector3.up * 1.6f;
            // The apparition is turned with YawTo to face the player's eye, and a faint light sits
            // near its head, offset 0.35 and 0.45 from its spot.
            GameObject thing = Apparition(spot, YawTo(spot, eye), "Drowned", 2);
            Light glow = FaintLight(spot + new Vector3(0.35f, 1.65f, 0.45f), new Color(0.55f, 0.75f, 0.7f), 2.0f, 0.75f);

            Aim(eye, spot + Vector3.up * 1.35f, out float tyaw, out float tpit);
            cap.Mark("turn");
            yield return Turn(tyaw, tpit, 1.1f);
            Sfx.Play("scare_stab", 0.8f);
            cap.Mark("seen");
            Sfx.At("breath_wet", spot + Vector3.up * 1.5f, 0.5f, 0.85f, false, 8f);
            yield return Quiet(1.0f);

            // The flashlight, and it is gone.
            pc.SetFlash(true);
            Sfx.Play("flashlight_click", 0.7f);
            cap.Mark("flash");
            // Both are removed on the flashlight click. thing is null-checked, but glow is
            // destroyed directly.
            if (thing) Destroy(thing);
            Destroy(glow.gameObject);
            yield return Quiet(0.5f);

            cap.view = ReelCapture.View.Black;
            cap.Mark("black");
            yield return Quiet(3.0f);
        }

        private void PosePhone()
        {
            // Night five with no guests, power off and the storm off. The handset is reset before
            // framing, so PhoneSpot reads its current stand point.
            GameState gs = DebugHooks.StateForNight(5);
            gs.guests.Clear();
            ReelSetup(gs, Phase.Night);
            Atmos.I.SetPower(false);
            Atmos.I.storm = false;
            PlayerController pc = PlayerController.I;
            Vector3 ph = PhonePos;
            if (PhoneHandset.I != null) PhoneHandset.I.ResetNow();
            // Frames from 2.1 m out along the wall's facing, at eye height 1.58, aimed 0.10 m
            // below the phone.
            Frame(PhoneSpot(2.1f), 1.58f, ph + Vector3.down * 0.10f);
            pc.SetFlash(true);
        }

        // A place to stand: a step off the wall where the phone hangs - from the handset's
        // stand point if it has one - along whichever way that wall faces.
        private Vector3 PhoneSpot(float dist)
        {
            Vector3 ph = PhonePos;
            // The default direction is 0.5 m in -z from the phone. It is replaced by the handset's
            // stand point when StandPoint returns true.
            Vector3 wall = new Vector3(ph.x, 0.05f, ph.z - 0.5f);
            if (PhoneHandset.I != null && PhoneHandset.I.StandPoint(0.05f, out Vector3 hook, out float unused))
                wall = hook;
            // The direction is flattened to the floor plane and normalized. Example: phone at
            // (1.4, 1.4, -2.6) with no handset gives direction (0, 0, -1), and dist 2.1 gives
            // (1.4, 0.05, -4.7). If the stand point shares the phone's x and z, normalized yields
            // zero and the phone's floor point is returned.
            Vector3 dir = new Vector3(wall.x - ph.x, 0f, wall.z - ph.z).normalized;
            return new Vector3(ph.x, 0.05f, ph.z) + dir * dist;
        }

        // Night five: the phone rings, it is Ava - sort of - and then there is no line at all.
        private IEnumerator ReelPhone(string take)
        {
            ReelCapture cap = ReelCapture.I;
            PlayerController pc = PlayerController.I;
            PosePhone();
            Transform ring = World.T("Phone");
            // The phone's rest rotation is saved so the ring wobble can be layered on it and
            // undone exactly afterwards.
            Quaternion rest = ring != null ? ring.localRotation : Quaternion.identity;
            Vector3 ph = PhonePos;
            yield return Quiet(1.5f);
            cap.Begin(take);
            cap.Mark("dark");
            yield return Quiet(1.4f);
            // Keeps the last ring's source so it can be cut off at pickup; earlier rings have
            // finished by then.
            AudioSource ringS = null;
            for (int r = 0; r < 3; r++)
            {
                ringS = Sfx.At("phone_ring", ph, 0.9f, 0.96f, false, 16f);
                cap.Mark("ring");
                if (r == 1)
                {
                    // On the second ring the camera pushes in on the phone.
                    Vector3 near = PhoneSpot(0.95f);
                    Aim(near + Vector3.up * 1.58f, ph + Vector3.down * 0.10f, out float ay, out float ap);
                    cap.StartCoroutine(Dolly(near, ay, ap, 1.58f, 3.6f));
                }
                float t = 0f;
                // Rings one and two last 3.4 s and ring three 2.2 s, 9 s in all. Each wobbles
                // ±3.5° about z for its first 1.8 s and then holds still.
                while (t < (r == 2 ? 2.2f : 3.4f))
                {
                    if (ring != null) ring.localRotation = rest * Quaternion.Euler(0f, 0f, t < 1.8f ? Mathf.Sin(t * 70f) * 3.5f : 0f);
                    yield return null; t += Time.deltaTime;
                }
            }
            if (ring != null) ring.localRotation = rest;
            if (ringS) ringS.Stop();
            // She takes it down.
            Sfx.Play("phone_pickup", 0.8f);
            cap.Mark("pickup");
            // Handset and cord are hidden while she holds the phone, and re-enabled and reset
            // after the black hold.
            Transform hs = World.T("Phone_Handset");
            Transform cordT = World.T("Phone_Cord");
            if (hs) hs.gameObject.SetActive(false);
            if (cordT) cordT.gameObject.SetActive(false);
            Aim(pc.cam.transform.position, new Vector3(0.05f, 1.2f, -4.1f), out float ty, out float tp);
            // A 7 s turn toward the door runs unawaited, so the view drifts through the whole
            // call.
            cap.StartCoroutine(Turn(ty, tp, 7f));
            Sfx.Play("drain_gurgle", 0.35f, 0.8f, true);
            yield return Quiet(1.4f);
            cap.Mark("voice");
            yield return Hud.I.Say("AVA?", "Daddy? I'm in the water now. It's {warm}. Come down to me.",
                "voice_wrong_girl", 0.95f);
            Sfx.Play("phone_dead", 0.8f);
            cap.Mark("dead");
            yield return Quiet(0.8f);
            yield return Hud.I.Say("THEO", "There's no line. There hasn't been a line since the dam.", null, 1f);
            yield return Quiet(0.6f);
            cap.view = ReelCapture.View.Black;
            cap.Mark("black");
            yield return Quiet(3f);
            if (hs) hs.gameObject.SetActive(true);
            if (cordT) cordT.gameObject.SetActive(true);
            if (PhoneHandset.I != null) PhoneHandset.I.ResetNow();
        }

        /// <summary>
        /// Waits s seconds, then shows a plain HUD line with no voice clip. Callers start it as a
        /// coroutine to time a line after other beats.
        /// </summary>
        private IEnumerator SayAfter(float s, string who, string text)
        {
            yield return Quiet(s);
            yield return Hud.I.Say(who, text, null, 1f);
        }

        // --- Take: the girl at the door, knocking (night 5) ---
        private void PoseEyeDoor()
        {
            // Night five, dark and calm, framed from 0.05, -2.2 toward the door at 1.3 height,
            // with the girl standing outside.
            GameState gs = DebugHooks.StateForNight(5);
            gs.guests.Clear();
            ReelSetup(gs, Phase.Night);
            Atmos.I.SetPower(false);
            Atmos.I.storm = false;
            Frame(new Vector3(0.05f, 0.05f, -2.2f), 1.58f, new Vector3(0f, 1.3f, -4.1f));
            PlayerController.I.SetFlash(true);
            Visitor.I.Spawn("Char_Girl", "Girl", 3, 1f, Visitor.StandPos, 0f);
        }

        private IEnumerator ReelEye(string take)
        {
            ReelCapture cap = ReelCapture.I;
            PlayerController pc = PlayerController.I;
            PoseEyeDoor();
            yield return Quiet(1.5f);
            cap.Begin(take);
            cap.Mark("door");
            yield return Quiet(0.8f);
            // Three knocks spaced 0.62 s apart, each marked.
            for (int i = 0; i < 3; i++)
            {
                Visitor.I.Knock("knock_polite", 0.8f, 1.4f);
                cap.Mark("knock");
                yield return Quiet(0.62f);
            }
            yield return Quiet(0.5f);
            yield return Hud.I.Say("AVA?",
                "Daddy, please. It's cold out here.", "voice_wrong_girl", 1f, Visitor.I.VoicePos, true);
            yield return Quiet(1.6f);      // ... Theo never answers
            cap.Mark("leaves");
            // The visitor is cleared once her leave walk finishes, so the corridor is empty when
            // the peephole view opens.
            yield return Visitor.I.Leave(Visitor.Stairs, true, 0.9f);
            Visitor.I.Clear();
            yield return Quiet(1.2f);
            cap.Mark("quiet");
            yield return Quiet(2.8f);
            // Something out in the corridor - one breath's worth of it, not on camera.
            Sfx.At("breath_wet", new Vector3(0f, 1.5f, -4.4f), 0.5f, 0.9f, true, 10f);
            cap.Mark("breath");
            yield return Quiet(0.8f);
            // ... and he goes to the door and looks, through the peephole.
            yield return Dolly(new Vector3(0f, 0.05f, -3.45f), 180f, 0f, 1.58f, 1.3f);
            Peephole.I.Force(true);
            cap.view = ReelCapture.View.Peep;
            cap.Mark("peep");
            yield return Quiet(2.2f);
            // THE LAST FRAME: a face right at the glass, lit from above by the corridor.
            // The face is raised to sit at 1.53 m, in the peephole's view.
            GameObject g = Library.Spawn("Char_Girl");
            // The figure is placed straight at the glass, just outside the peephole, facing +z,
            // rather than through Visitor.
            g.transform.position = new Vector3(0.02f, -0.02f, -4.55f);
            g.transform.rotation = Quaternion.identity;
            Mutation.Apply(g, "Girl", 3, 1f);
            Transform faceT = Mutation.Find(g.transform, "_SockFace");   // re-measure: the mutation rebuilt it
            // Raises the whole figure so the face ends at 1.53 m. Example: a face at 1.20 is
            // lifted 0.33. If the face transform isn't found, the figure stays where placed.
            if (faceT != null) g.transform.position += new Vector3(0f, 1.53f - faceT.position.y, 0f);
            Light lamp = new GameObject("EyeLamp").AddComponent<Light>();
            lamp.type = LightType.Point; lamp.range = 2.2f; lamp.intensity = 1.4f;
            lamp.color = new Color(0.75f, 0.85f, 0.8f);
            // The short-range point lamp sits above and behind the face, lighting it from above.
            lamp.transform.position = new Vector3(0.1f, 2.0f, -4.9f);
            Sfx.Play("sting_mirror", 0.9f, 0.8f);
            cap.Mark("face");
            pc.Shake(0.4f, 0.3f);
            yield return Quiet(1f);
            cap.view = ReelCapture.View.Black;
            cap.Mark("black");
            // Peephole, face and lamp are released under the black view, before the 3 s hold ends
            // the take.
            Peephole.I.Force(false);
            Destroy(g);
            Destroy(lamp.gameObject);
            yield return Quiet(3f);
        }

        // --- Take: the handprints in the mirror, the wrong knock, then the print on the glass (night 7) ---
        private IEnumerator ReelHands(string take)
        {
            ReelCapture cap = ReelCapture.I;
            PlayerController pc = PlayerController.I;
            Mirror9C m = Mirror9C.I;
            // Night-seven mirror pose with the same capture settings as the knock take, so both
            // takes share a look.
            PoseMirror(7, true);
            cap.mirrorShake = 0.30f; cap.mirrorDark = 0f; cap.mirrorGain = 1.35f;
            yield return Quiet(1.5f);
            cap.Begin(take);
            cap.Mark("open");
            yield return Quiet(3.2f);
            cap.Mark("prints");
            yield return Quiet(4.0f);
            cap.Mark("pan");
            // The pan is awaited, then held 2.6 s before the wrong knock jolts the shake to 1.2.
            yield return m.PanUp(2.6f);
            yield return Quiet(2.6f);
            Sfx.At("pipe_knock_wrong", RadiatorPos, 1f, 1f, false, 12f);
            cap.Mark("knock");
            cap.mirrorShake = 1.20f;
            yield return Quiet(2.6f);
            m.Rendering = false;
            StateVisuals.I.MirrorRigOut(false);
            // ... the handprint on the window.
            yield return Cut(() =>
            {
                // These set the current state, not a fresh GameState, to a shut and whole window
                // before the handprint is placed.
                state.window = 0; state.windowBroken = false;
                ReelHandprint();
                pc.SetFlash(false);                       // the window's own glow, nothing else
                Frame(RadiatorFeet, 1.5f, HandprintAt + new Vector3(0f, -0.35f, 0f));
            });
            cap.Mark("glass");
            // The shot is framed 0.35 m below the print, then turns up onto it over 1.4 s.
            Aim(RadiatorFeet + Vector3.up * 1.5f, HandprintAt, out float tyaw, out float tpit);
            yield return Turn(tyaw, tpit, 1.4f);
            Sfx.Play("sting_mirror", 0.7f, 0.7f, true);
            yield return Quiet(2.6f);
            cap.view = ReelCapture.View.Black;
            cap.Mark("black");
            yield return Quiet(3f);
        }

        // --- Take: the lie down (night 4) ---
        private void PoseBed()
        {
            // Night four with the power off, the player standing by the bed facing 270° and
            // pitched 25°.
            GameState gs = DebugHooks.StateForNight(4);
            gs.guests.Clear();
            ReelSetup(gs, Phase.Night);
            Atmos.I.SetPower(false);
            PlayerController pc = PlayerController.I;
            // Standing, with the flashlight on.
            pc.EyeHeight = 1.58f;
            pc.Teleport(new Vector3(-2.65f, 0.05f, -2.35f), 270f, 25f);
            pc.SetFlash(true);
        }

        private IEnumerator ReelBed(string take)
        {
            ReelCapture cap = ReelCapture.I;
            PoseBed();
            yield return Quiet(1.5f);
            cap.Begin(take);
            cap.Mark("bed");
            yield return Quiet(1.0f);
            // The flashlight off; then she lies down, slow, looking at the ceiling.
            PlayerController pc = PlayerController.I;
            // The click plays only if the flashlight was actually on, so no stray sound is
            // recorded.
            if (pc.flashOn) { Sfx.Play("flashlight_click", 0.4f, 0.9f); pc.SetFlash(false); }
            Sfx.Play("wood_creak", 0.35f, 0.8f);
            // Eye height drops to 0.72 as she lies down, with the view going 90° and pitched -70°
            // toward the ceiling over 1.3 s.
            pc.EyeHeight = 0.72f;
            yield return pc.MoveTo(new Vector3(-4.5f, 0.05f, -2.3f), 90f, -70f, 1.3f, true);
            cap.Mark("lying");
            yield return Quiet(3.2f);
            yield return BedScare(4);
            cap.view = ReelCapture.View.Black;
            cap.Mark("black");
            // Clear the fade overlay directly rather than through a fade and its sounds.
            Hud.I.SetFadeAlpha(0f);
            yield return Quiet(3.0f);
            // Blocking input after the hold keeps the view on its last frame.
            InputBlocked = true;   // freeze the final frame
        }

        // --- Take: the boat searching outside the window (night 6) ---
        private void PoseBoatWindow()
        {
            // Night six with the window shut and whole, the power off and the storm off.
            GameState gs = DebugHooks.StateForNight(6);
            gs.guests.Clear();
            gs.window = 0; gs.windowBroken = false;
            ReelSetup(gs, Phase.Night);
            Atmos.I.SetPower(false);
            Atmos.I.storm = false;
            PlayerController pc = PlayerController.I;
            pc.EyeHeight = 1.60f;
            Vector3 standAt = new Vector3(-2.45f, 0.05f, 3.95f);
            pc.Teleport(standAt, -20f, 6f);
            // MoveTo runs on ReelCapture because this pose method cannot yield, so it continues
            // after PoseBoatWindow returns.
            ReelCapture.I.StartCoroutine(pc.MoveTo(standAt, -20f, 6f, 0.05f, true));
            RescueBoat rb = RescueBoat.I;
            // The boat is set to Hidden before Search, so the search mode is entered from the
            // hidden mode and not from whatever mode it had.
            rb.SetMode(RescueBoat.Mode.Hidden);
            rb.SetMode(RescueBoat.Mode.Search);
        }
    }
}
