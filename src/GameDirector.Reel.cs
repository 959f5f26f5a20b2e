/*
 * Builds scripted reel takes for GameDirector. Each take is a coroutine that poses the scene from
 * a night's state, starts ReelCapture recording with Begin and drops named marks at beats. It
 * switches the capture view between Black and Player to hide setup work, and its timing comes from
 * Quiet waits and the game's own Say, MoveTo and PlayEvent routines. Side coroutines such as
 * TrackBoat, FollowSeat, LiftFigure and Dolly run on the ReelCapture instance. TrackBoat and
 * FollowSeat end when the shared trackBoat and followSeat flags are cleared. The cat takes share
 * CatCentre's framing, and ReelWindow reuses PoseWindow for each night.
 */
using System.Collections;
using UnityEngine;

namespace Waterline
{
    // Reel captures: scripted takes filmed through ReelCapture, built from the
    // game's own scenes, sounds and lines.
    public partial class GameDirector
    {
        // -------------------------------------------------------------------
        // the boat: Theo signals from the window, then the ride away in
        // the boat's seat, looking back at the window.
        // -------------------------------------------------------------------
        IEnumerator ReelBoat(string take)
        {
            var rc = ReelCapture.I;
            var pc = PlayerController.I;
            RescueBoat boat = RescueBoat.I;

            // ----- at the window: Theo's own beats.
            PoseBoatWindow();
            // Begin comes about twelve seconds later, so this pause and the one after it are not
            // recorded.
            yield return Quiet(11f);

            // The flag must be set before TrackBoat starts, because its loop runs only while
            // trackBoat holds at night; clearing it later stops the easing.
            trackBoat = true;
            rc.StartCoroutine(TrackBoat(boat));

            yield return Quiet(1f);
            rc.Begin(take);
            rc.Mark("search");
            yield return Quiet(0.6f);
            yield return Hud.I.Say("THEO", "Light. Down on the water - an engine. A {boat}, going window to window.");
            rc.Mark("flash");
            // This is the same pattern SignalBoat uses: three flashes of 0.45 s on and 0.35 s off,
            // 2.4 s in all, then the light is held on.
            for (int i = 0; i < 3; i++)
            {
                pc.SetFlash(true); Sfx.Play("flashlight_click", 0.6f);
                yield return Quiet(0.45f);
                pc.SetFlash(false); Sfx.Play("flashlight_click", 0.5f, 0.9f);
                yield return Quiet(0.35f);
            }
            pc.SetFlash(true);
            yield return Say("THEO", "Here! Up here! {Top floor!}");
            boat.SetMode(RescueBoat.Mode.Hold);
            boat.Aim(RescueBoat.WindowAim);
            rc.Mark("hold");
            yield return Quiet(1.4f);
            Sfx.At("boat_horn", boat.Position + Vector3.up * 2f, 1f, 1f, false, 160f);
            rc.Mark("horn");
            yield return Quiet(1.6f);
            Sfx.At("radio_static", RadioPos, 0.45f, 1f, false, 10f);
            yield return Hud.I.Say("RADIO", "...top floor, River Street, the one with the light. {We see you.}",
                "voice_man", 1f, RadioPos);
            yield return Quiet(0.6f);
            // Stops TrackBoat before the cut, so it does not keep pulling the view toward the boat
            // while the scene is rebuilt.
            trackBoat = false;

            // ----- in the boat: leaving the window behind, looking back.
            rc.view = ReelCapture.View.Black;
            rc.Mark("cut");
            // A fresh night-seven state with no guests; everything from here to the seated shot
            // happens behind the black view.
            GameState s = DebugHooks.StateForNight(7);
            s.guests.Clear();
            ReelSetup(s, Phase.Night);
            // Set black again after ReelSetup, so the rebuild stays off camera.
            rc.view = ReelCapture.View.Black;
            Atmos.I.SetPower(false);

            // The water level for night seven and an open window with no boards (window 0), pushed
            // to the visuals at once.
            WindowView.I.SetWater(WindowView.Level(7));
            state.Set("windowOpen"); state.window = 0;
            StateVisuals.I.Apply(state);

            // Hidden, then Approach, then snapped to its station, so the
            // crossing starts from the window itself.
            boat.SetMode(RescueBoat.Mode.Hidden);
            boat.SetMode(RescueBoat.Mode.Approach);
            boat.SnapToStation();
            pc.EyeHeight = 0.8f;
            // Works out the yaw and pitch from a point 0.8 above the seat (or the boat itself if
            // there is no seat) toward the window, matching the 0.8 eye height.
            Aim(boat.Seat ? boat.Seat.position + Vector3.up * 0.8f : boat.Position, RescueBoat.WindowAim,
                out float sy, out float sp);
            // The 0.05 duration makes this an almost instant placement, not a walk.
            yield return pc.MoveTo(boat.Seat ? boat.Seat.position : boat.Position,
                sy, sp, 0.05f, true);               // into the seat
            EndEvac();
            // Runs until followSeat is cleared in the teardown below.
            rc.StartCoroutine(FollowSeat());
            boat.FixLine(false);
            boat.Steady = false;
            boat.SetMode(RescueBoat.Mode.Away);
            Sfx.I.SetSong(0.3f);
            Sfx.I.SetFlow(0.25f);
            FiguresInWindow();
            boat.Aim(RescueBoat.WindowAim);
            // One frame passes with the view still black before the seated camera is shown.
            yield return null;
            rc.view = ReelCapture.View.Player;      // the reel camera, seated

            rc.Mark("boat");
            float t = 0f;
            // Time is added after each frame, so the look eases for frames until at least 2.2 s
            // have built up.
            while (t < 2.2f) { pc.EaseLook(RescueBoat.WindowAim, 4f); yield return null; t += Time.deltaTime; }

            rc.Mark("figures");
            yield return Say("THEO", "They're standing in my window. Not moving. {Watching us go.}");
            t = 0f;
            while (t < 5.5f) { pc.EaseLook(RescueBoat.WindowAim, 4f); yield return null; t += Time.deltaTime; }

            rc.view = ReelCapture.View.Black;        // the camera comes off
            rc.Mark("black");
            yield return Quiet(3f);

            // Teardown: it ends FollowSeat, hides the boat, clears visitors and silences the song
            // and flow.
            followSeat = false;
            WorldSetup.Outdoors(false);
            boat.SetMode(RescueBoat.Mode.Hidden);
            Visitor.I.Clear();
            Sfx.I.SetSong(0f); Sfx.I.SetFlow(0f);
        }

        // -------------------------------------------------------------------
        // Kill: plays death k through the debug hook and films it.
        // -------------------------------------------------------------------
        IEnumerator ReelKill(string take, int k)
        {
            var rc = ReelCapture.I;
            Dev.Ignore = true;                               // the death must be able to play
            if (reelFill) reelFill.enabled = false;          // plain, unflashlit dark
            if (reelRim) reelRim.enabled = false;
            // Fade and fov are zeroed and the view goes black before DebugKill, so the death
            // starts unseen.
            rc.fade = 0f;
            rc.fov = 0f;
            rc.view = ReelCapture.View.Black;
            DebugKill(k);
            yield return Quiet(2.2f);
            // Recording begins 2.2 s into the death and runs 16 s, so its first moments are not
            // filmed.
            rc.view = ReelCapture.View.Player;
            rc.Begin(take);
            yield return Quiet(16f);
        }

        // -------------------------------------------------------------------
        // the lift: floor nine, doors closed, then the black
        // -------------------------------------------------------------------
        IEnumerator ReelLift(string take)
        {
            var rc = ReelCapture.I;
            var pc = PlayerController.I;
            // A blank day state, then dusk lighting applied over it.
            ReelSetup(new GameState(), Phase.Day);
            Atmos.I.Apply(Phase.Dusk, state);        // hallway and lift read dim, not flashlit-item-bright
            ArrivalSetup();
            pc.frozen = true;
            pc.lookFrozen = true;                            // nothing animates look off a frozen player
            pc.SetLook(0f, 3f);

            // The Drowned stands across the doors.
            var fig = Visitor.I.Spawn("Char_Drowned", "Drowned", 2, 1f,
                new Vector3(0.05f, 0f, -4.75f), 180f);
            yield return Quiet(1.5f);

            rc.Begin(take);
            yield return Quiet(1.4f);

            SetLiftFloor(9);
            rc.Mark("nine");
            yield return Quiet(0.5f);
            // A failed spawn passes null, and LiftFigure then quits after its wait.
            rc.StartCoroutine(LiftFigure(fig ? fig.transform : null));

            yield return StopsAtNine();                      // the stop at nine, as the game plays it
            rc.Mark("closed");
            Sfx.At("lift_judder", new Vector3(0f, 1.4f, -7.05f), 0.9f, 1f, false, 10f);
            pc.Shake(0.7f, 0.6f);
            if (liftHum) { liftHum.volume = 0.55f; liftHum.pitch = 0.82f; if (!liftHum.isPlaying) liftHum.Play(); }
            // A flicker: even steps are 0.08 and odd steps 1. The waits grow 0.05, 0.09 … 0.25,
            // which makes 0.9 s in all.
            for (int i = 0; i < 6; i++)
            {
                if (liftLight) liftLight.intensity = (i % 2 == 0) ? 0.08f : 1f;
                yield return Quiet(0.05f + 0.04f * i);
            }
            // It settles brighter than either flicker value.
            if (liftLight) liftLight.intensity = 1.3f;
            yield return Quiet(1f);

            rc.view = ReelCapture.View.Black;
            rc.Mark("black");
            yield return Quiet(3.2f);                        // hold on black
            if (Visitor.I) Visitor.I.Clear();
        }

        /// <summary>
        /// Started 1.9 s after Begin, so with plain waits the "closer" mark falls about 11.3 s into
        /// the take.
        /// </summary>
        IEnumerator LiftFigure(Transform f)
        {
            yield return Quiet(9.4f);
            if (f == null) yield break;
            ReelCapture.I.Mark("closer");
            // It moves from wherever the figure stands to z -5.45. From its spawn at -4.75 that is
            // 0.7 along -z.
            Vector3 a = f.position, b = new Vector3(0.05f, 0f, -5.45f);
            // The f check ends the glide if the figure is destroyed. SmoothStep eases both ends,
            // so at t 0.8 it is exactly halfway.
            for (float t = 0f; t < 1.6f && f; t += Time.deltaTime)
            {
                f.position = Vector3.Lerp(a, b, Mathf.SmoothStep(0f, 1f, t / 1.6f));
                yield return null;
            }
        }

        // -------------------------------------------------------------------
        // the cat: sofa, daylight
        // -------------------------------------------------------------------
        void PoseCat()
        {
            var s = DebugHooks.StateForNight(4);
            s.guests.Clear(); s.supplies = 0; s.Set("biscuit");
            ReelSetup(s, Phase.Day);
            Atmos.I.storm = false;
            CatFrame(0.95f);
        }

        // Frame the cat for the camera: dist in front of him, the eye a little
        // above his centre, turned toward him.
        static void CatFrame(float dist)
        {
            // Example: with the centre at (0,0.5,0), forward +z and dist 0.95, the camera sits at
            // (0,0.05,0.95) and 0.78 is passed as the eye height.
            Transform cat = NightLife.I ? NightLife.I.Cat : null;
            Vector3 c = CatCentre(cat);
            Vector3 fwd = cat ? cat.forward : Vector3.forward; fwd.y = 0f; fwd.Normalize();
            Vector3 cam = c + fwd * dist;
            cam.y = 0.05f;
            Frame(cam, c.y + 0.28f, c);
        }

        static Vector3 CatCentre(Transform cat)
        {
            // With no cat, it falls back to the sofa spot 0.2 up.
            if (cat == null) return NightLife.CatSofa + Vector3.up * 0.2f;
            var rs = cat.GetComponentsInChildren<Renderer>();
            if (rs.Length == 0) return cat.position + Vector3.up * 0.2f;
            // The bounds start from the first renderer and grow to hold every renderer under the
            // cat.
            Bounds b = rs[0].bounds;
            foreach (var r in rs) b.Encapsulate(r.bounds);
            // It is lifted by 35% of the half-height: extents.y 0.2 gives +0.07.
            return b.center + Vector3.up * b.extents.y * 0.35f;
        }

        IEnumerator ReelCat(string take)
        {
            var rc = ReelCapture.I;
            PoseCat();

            // The centre is read again after PoseCat so the dolly aims where the cat now is.
            var cat = NightLife.I ? NightLife.I.Cat : null;
            var c = CatCentre(cat);
            yield return Quiet(1.5f);
            rc.Begin(take);
            // Sit just in front of him, a touch above him, and turn toward him.
            Vector3 fwd = cat ? cat.forward : Vector3.forward; fwd.y = 0f; fwd.Normalize();
            Vector3 cam = c + fwd * 0.6f; cam.y = 0.05f;
            // cam.y is 0.05, so the aim point sits at c.y+0.25. Dolly is given c.y+0.2 as its
            // height, and the take lasts 11 s.
            Aim(cam + Vector3.up * (c.y + 0.2f), c, out float yaw, out float pitch);
            rc.StartCoroutine(Dolly(cam, yaw, pitch, c.y + 0.2f, 11f));
            Sfx.At("cat_purr", c, 0.6f, 1f, false, 6f);
            rc.Mark("purr");
            yield return Quiet(0.9f);
            yield return Hud.I.Say("THEO", "There's not enough food for tonight.");
            yield return Hud.I.Say("THEO", "...He's warm. He trusts me.");
            Sfx.At("cat_purr", c, 0.6f, 1f, false, 6f);
            rc.Mark("choice");
            yield return Quiet(5.5f);
        }

        // -------------------------------------------------------------------
        // the window: each night's window event, posed at the window and run
        // for real.
        // -------------------------------------------------------------------
        void PoseWindow(int n)
        {
            var s = DebugHooks.StateForNight(n);
            // No boards and an unbroken window, so the night's event is seen clear.
            s.window = 0; s.windowBroken = false;
            s.guests.Clear();
            ReelSetup(s, Phase.Day);
            // Day setup first, then phase and lighting are switched to dusk.
            phase = Phase.Dusk;                              // lit the way the game does at dusk
            Atmos.I.Apply(Phase.Dusk, state);
            if (NightLife.I) NightLife.I.Apply(state, Phase.Dusk);
            PlayerController pc = PlayerController.I;
            pc.EyeHeight = 1.6f;
            pc.Teleport(WindowSpot, 0f, 18f);                // face the street
            // Teleport places the player, and a near-instant MoveTo runs alongside on ReelCapture
            // at the same pose.
            ReelCapture.I.StartCoroutine(pc.MoveTo(WindowSpot, 0f, 18f, 0.05f, true));
            // A 42 field of view on nights 2, 4, 5 and 6; 0 on the others.
            ReelCapture.I.fov = n == 2 || n == 4 || n == 5 || n == 6 ? 42f : 0f;
        }
        IEnumerator ReelWindow(string take, int from, int to)
        {
            var rc = ReelCapture.I;
            // The range is inclusive. Each night is its own take, so take "w" with n 3 records as
            // "w3" and ends before the next pose.
            for (int n = from; n <= to; n++)
            {
                PoseWindow(n);
                rc.MuteVoices = true;
                yield return Quiet(1.5f);
                // The player is placed again after the settle pause, just before recording.
                yield return PlayerController.I.MoveTo(WindowSpot, 0f, 18f, 0.05f, true);
                rc.Begin(take + n);
                rc.Mark("day" + n);
                yield return WindowView.I.PlayEvent(state, this);
                rc.Mark("event done");
                yield return Quiet(1.5f);
                rc.End();
            }
            // Voices stay muted for the whole range and are restored only after the last night.
            rc.MuteVoices = false;
        }
    }
}
