using System.Collections;
using UnityEngine;

namespace Waterline
{
    // Signaling the rescue boat: the boat out on the water, the player's
    // torch at the window, and the radio that answers.
    public partial class GameDirector
    {
        public bool Signaled => state != null && state.Has("signaled");
        
        /// <summary>
        /// signalOpen is true only while NightSignal's window is open.
        /// </summary>
        bool CanSignal => phase == Phase.Night && signalOpen && !Signaled
                          && RescueBoat.I != null && !evacTask && !onRope;

        bool HasRope => state.Has("hollisTrade") || state.Has("hollisFed");

        // Open, or broken, counts as open.
        bool WindowOpen => state.Has("windowOpen") || state.windowBroken;
        Vector3 RadioPos { get { var t = World.T("Radio"); return t ? t.position + Vector3.up * 0.2f : new Vector3(0.55f, 1f, 3.7f); } }

        // The boat far out on the water on night n; Theo remarks on it once,
        // the first time he looks out.
        IEnumerator FarBoatNight(int n)
        {
            var boat = RescueBoat.I;
            if (boat == null) yield break;
            yield return Quiet(n == 4 ? 20f : 10f);
            // This is checked again after the wait, because the night may have ended or moved on.
            if (phase != Phase.Night || state.night != n) yield break;
            boat.SetMode(RescueBoat.Mode.Far);
            bool said = false;
            while (phase == Phase.Night && state.night == n)
            {
                // The bark waits for a moment with no blocked input and no choice on screen, then
                // is said once per call.
                if (!said && LookingOut() && !InputBlocked && !Hud.I.Choosing)
                {
                    said = true;
                    StartCoroutine(Hud.I.Bark("THEO", n == 4
                        ? "A searchlight. Way out on the water. Someone's still {out there}."
                        : "That light again, across the water. Going window to window.",
                        null, 1f, null, false));
                }
                yield return null;
            }
        }

        // Standing by the window and looking out toward the water.
        bool LookingOut()
        {
            var pc = PlayerController.I;
            if (pc == null) return false;
            Vector3 p = pc.transform.position;
            // The window area is z of at least 2, with x between -3.8 and 0.3.
            if (p.z < 2f || p.x < -3.8f || p.x > 0.3f) return false;
            // DeltaAngle handles wrap-around, so a yaw of 350 counts as -10 and passes the
            // 55-degree test.
            return Mathf.Abs(Mathf.DeltaAngle(pc.Yaw, 0f)) < 55f;
        }

        // The boat comes searching; the signal stays open until Theo signals,
        // 80 seconds pass, or the night ends. Unanswered, the boat moves on.
        IEnumerator NightSignal()
        {
            var boat = RescueBoat.I;
            if (boat == null || Signaled) yield break;
            yield return Quiet(5f);
            // The phase may have changed during the quiet wait.
            if (phase != Phase.Night) yield break;
            boat.SetMode(RescueBoat.Mode.Search);
            signalOpen = true;
            yield return Hud.I.Say("THEO", "Light. Down on the water - an engine. A {boat}, going window to window.");
            yield return Hud.I.Say("THEO", "They're looking for people. If they don't see me, they'll go right past.");
            float waited = 0f;
            while (!Signaled && waited < 80f && phase == Phase.Night)
            {
                // The timer only advances while no signal is in progress, so time spent in
                // SignalBoat never counts toward the 80 seconds.
                if (!evacTask) waited += Time.deltaTime;
                yield return null;
            }
            while (evacTask) yield return null;                   // let the signal finish
            signalOpen = false;                                   // close it before either path
            if (!Signaled && phase == Phase.Night)                // no signal: the boat moves on
            {
                boat.SetMode(RescueBoat.Mode.Far);
                yield return Hud.I.Say("THEO", "It's moving on. Downriver. ...It'll come back. It has to come back.");
            }
            yield return Quiet(4f);
        }

        // Theo goes to the window, flashes his light at the boat and calls out;
        // the radio answers.
        IEnumerator SignalBoat()
        {
            var pc = PlayerController.I;
            var boat = RescueBoat.I;
            // Setting evacTask first pauses NightSignal's timer and makes CanSignal false, so a
            // second signal cannot start while this one runs.
            evacTask = true;
            InputBlocked = true;
            // ----- to the window ----------------------------------------------------
            Vector3 feet;
            // Only a boarded window that is neither open nor broken needs the gap approach;
            // otherwise Theo uses the desk spot.
            if (state.window > 0 && !WindowOpen)
            {
                float gap = StateVisuals.I.WindowGap(state.window, out float raised);
                if (gap < 0.14f)                       // shut tight: nothing shines through a gap in the boards
                {
                    yield return pc.MoveTo(new Vector3(-1.75f, 0.05f, 3.20f), 0f, 0f, 0.5f, true);
                    Sfx.At("wood_creak", new Vector3(-1.75f, 1.6f, 3.75f), 0.8f, 1.1f, false, 18f);
                    yield return Quiet(0.8f);
                    Sfx.At("wood_crack", new Vector3(-1.75f, 1.6f, 3.75f), 0.9f, 1.2f, false, 18f);
                    state.window -= 1;                 // the board comes away
                    Sfx.Play("plank_drop", 0.6f, 1.1f, true);
                    StateVisuals.I.Apply(state);
                    yield return Hud.I.Say("THEO", "No gap to shine through. {One board has to come off.}");
                    StateVisuals.I.WindowGap(state.window, out raised);  // measure what is left
                }
                Vector3 gapPt = new Vector3(-1.75f, raised, 3.72f);   // the gap Theo is looking through
                // The eye sits on the line from the gap to a point 1.5 above the boat, so the view
                // passes through the gap.
                Vector3 aim = (boat.Position + Vector3.up * 1.5f - gapPt).normalized;
                Vector3 eye = gapPt - aim * 0.42f;                // a step back: you cannot touch it
                pc.EyeHeight = eye.y - 0.05f;
                feet = new Vector3(eye.x, 0.05f, eye.z);          // where he stands
                // Yaw 0 faces +z, so an aim of (0, 0, 1) gives yaw 0. Pitch is the negated
                // arcsine, so aiming upward with aim.y = 0.5 gives pitch -30.
                float yaw = Mathf.Atan2(aim.x, aim.z) * Mathf.Rad2Deg;
                float pitch = -Mathf.Asin(aim.y) * Mathf.Rad2Deg;
                yield return pc.MoveTo(feet, yaw, pitch, 0.8f, true);
            }
            else
            {
                pc.EyeHeight = 1.6f;
                feet = new Vector3(-2.45f, 0.05f, 3.95f);    // the desk spot
                yield return pc.MoveTo(feet, 0f, 18f, 0.7f, true);
                yield return pc.LookAt(boat.Position + Vector3.up * 1.5f, 0.7f);   // on the boat himself first
            }
            // ----- the light --------------------------------------------------------
            if (state.HasLight)
            {
                for (int i = 0; i < 3; i++)
                {
                    pc.SetFlash(true); Sfx.Play("flashlight_click", 0.6f);
                    yield return Quiet(0.45f);
                    pc.SetFlash(false); Sfx.Play("flashlight_click", 0.5f, 0.9f);
                    yield return Quiet(0.35f);
                }
                // The light stays on through the radio exchange and is switched off at the end.
                pc.SetFlash(true);      // held on them from here
            }
            else
            {
                yield return Hud.I.Say("THEO", "No batteries. The sheet, then. Something white, right in their light.");
            }
            // From here the view stays on the boat.
            trackBoat = true;
            StartCoroutine(TrackBoat(boat));
            yield return Hud.I.Say("THEO", "Here! Up here! {Top floor!}");
            boat.SetMode(RescueBoat.Mode.Hold);
            boat.Aim(RescueBoat.WindowAim);
            yield return Quiet(1.2f);
            Sfx.At("boat_horn", boat.Position + Vector3.up * 2f, 1f, 1f, false, 160f);
            yield return Quiet(1.6f);
            Sfx.At("radio_static", RadioPos, 0.45f, 1f, false, 10f);
            // Marked before the radio lines so NightSignal's wait loop ends, though it still waits
            // on evacTask before closing the signal.
            state.Set("signaled");
            if (state.night >= 7)
            {
                // Night seven on: the boat comes in.
                yield return Hud.I.Say("RADIO", "...top floor, River Street, the one with the light. {We see you.}",
                    "voice_man", 1f, RadioPos);
                yield return Hud.I.Say("RADIO", "We're coming in now. Get that window open and stand by for a line.",
                    "voice_man", 1f, RadioPos);
            }
            else
            {
                // Before that the current keeps it off, and it moves on.
                yield return Hud.I.Say("RADIO", "...top floor, River Street, the one with the light. {We see you.}",
                    "voice_man", 1f, RadioPos);
                yield return Hud.I.Say("RADIO", "Current's too strong to get in close tonight. Tomorrow, after dark. {Be ready at that window.}",
                    "voice_man", 1f, RadioPos);
                yield return Hud.I.Say("THEO", "They saw me. Somebody out there {saw me}.");
                // Run separately so Theo gets control back now instead of after the boat's 32
                // seconds of waiting.
                StartCoroutine(BoatMovesOn(boat));
            }
            trackBoat = false;
            pc.SetFlash(false);
            pc.EyeHeight = 1.58f;
            yield return pc.MoveTo(new Vector3(feet.x, 0.05f, 3.10f), pc.Yaw, 0f, 0.5f);
            InputBlocked = false;
            evacTask = false;
        }

        // Eases the player's view onto the boat while trackBoat holds at night.
        IEnumerator TrackBoat(RescueBoat boat)
        {
            var pc = PlayerController.I;
            while (trackBoat && boat != null && phase == Phase.Night)
            {
                pc.EaseLook(boat.Position + Vector3.up * 1.5f, 3.5f);
                yield return null;
            }
            // Also clears the flag when the loop ends because the boat is gone or the night is
            // over.
            trackBoat = false;
        }

        IEnumerator BoatMovesOn(RescueBoat boat)
        {
            yield return Quiet(7f);
            boat.Aim(null);
            boat.SetMode(RescueBoat.Mode.Search);
            yield return Quiet(25f);
            // The boat drops back to Far only on night 6; on any other night it stays in Search.
            if (phase == Phase.Night && state.night == 6) boat.SetMode(RescueBoat.Mode.Far);
        }
    }
}
