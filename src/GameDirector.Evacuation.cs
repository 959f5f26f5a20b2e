/*
 * Runs the flood finale as one long coroutine. It first waits, if needed, for the player to signal
 * the rescue boat. Then, every frame, it raises water and sound, spawns visitors and drains a door
 * health value that bracing and a guest door holder slow down, while the boat throws lines. Helper
 * guests clear the window, tie the line and jump down in queue order. Many small coroutines run
 * alongside the main loop and coordinate through shared fields such as evacTask, lineTied,
 * guestDescending, doorHolder, exitHelper and evacQueue. The loop ends in a tide ending, a door
 * breach, or the player's climb, which leads to the jump and the epilogue.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Waterline
{
    public partial class GameDirector : MonoBehaviour
    {
        // ---------- evacuation finale ----------

        IEnumerator Evacuation()
        {
            // Cached once. The null checks below let the finale run without a boat, with fixed
            // fallbacks in its place.
            var boat = RescueBoat.I;
            // Every flag, queue and seat map is reset here so a repeated finale starts fresh. A
            // stale lineTied or seatOf entry would otherwise skip steps or reuse seats from an
            // earlier run.
            finaleActive = true; bracing = false; finaleDoorUsed = false; windowOpened = false;
            evacActive = false; evacTask = false; onRope = false; climbRequested = false;
            lineTied = false; guestDescending = false; tideChoiceDone = false; ropeThrown = false;
            benchesUsed = 0; seatOf.Clear(); holderAtDoor = false;
            evacQueue.Clear(); evacuated.Clear();
            doorHolder = exitHelper = null;
            Tutorial.ClearRequest(); Tutorial.Sticky = null;

            // Captured before the signal beat, because Signaled becomes true during it. The radio
            // call further down should play only when the signal was sent earlier, not just now.
            bool signaledBefore = Signaled;
            if (!Signaled && boat != null)
            {
                yield return Quiet(4f);
                boat.SetMode(RescueBoat.Mode.Search);
                signalOpen = true;
                // Hold the beat until she actually fires it - a stray key before that must not skip the lesson.
                yield return Hud.I.Say("THEO", "The boat. It came back. {Signal it}, now, while it's still here.",
                    null, 1, null, false, -1, false, () => !Signaled);
                while (!Signaled) yield return null;
                while (evacTask) yield return null;     // the signal settles first
                // signalOpen covers only the wait for the signal, so signaling is offered just
                // during this beat.
                signalOpen = false;
            }
            else yield return Quiet(3f);

            // Set only after the signal has settled, so evacuation tasks cannot start while the
            // signal beat is still running.
            evacActive = true;
            if (boat != null) { boat.Aim(null); boat.SetMode(RescueBoat.Mode.Approach); }
            // Without a boat, the horn plays from a fixed point out over the water.
            Sfx.At("boat_horn", boat ? boat.Position + Vector3.up * 2f : new Vector3(0, 0, 20), 1, 0.95f, false, 160);

            if (signaledBefore)
            {
                // Already signaled: the boat is on its way, and the radio asks for the window.
                Sfx.At("radio_static", RadioPos, 0.45f, 1, false, 10);
                StartCoroutine(Hud.I.Say("RADIO", "Top floor, River Street. We're coming in. {Clear that window} and stand by for a line.", "voice_man", 1, RadioPos));
            }

            SetupHelpers();
            // Tougher barricades give more health: state.door = 2 gives 16 + 10 = 26 for both
            // current and max.
            doorHPMax = doorHP = 16f + 5 * state.door;
            // All timers are seconds since the loop began. nextThrow stays at -1 until the boat
            // first arrives.
            float t = 0, nextSlam = 14, nextVoice = 16, helperNext = 6, nextThrow = -1;
            int crack = 0, throws = 0;
            bool crowd = false, marenCalled = false, helpersSaid = false;
            var voices = new List<(string speaker, string voice, string line)>
            {
                ("EDITH?", "voice_old_woman", "Theo, dear... the water's lovely..."),
                ("WALT?", "voice_man", "Open up, Brennan. It's warm down here."),
                ("AVA?", "voice_wrong_girl", "Daddy. I'm right outside."),
                ("DEZ?", "voice_young_man", "Can you hear the Song, man? Sing with us."),
                ("VOICE", "voice_wrong", "We're on your floor now."),
                ("VOICE", "voice_wrong", "Don't go out on the water, Theo. {We're in the water.}"),
            };
            // Index of the next taunt. Each voice line plays at most once, in list order.
            int vi = 0;
            Sfx.I.SetDrone(0.6f);

            while (true)
            {
                float dt = Time.deltaTime;
                t += dt;
                // Each effect ramps on its own clock. The window rise is full at 110 s. Seepage
                // starts at 12 s and is full at 72 s. Flow starts at 10 s and reaches 0.6 at 50 s.
                // The song reaches 0.4 at 90 s.
                WindowView.I.SetFinalRise(Mathf.Clamp01(t / 110f));
                StateVisuals.I.SetSeep(Mathf.Clamp01((t - 12) / 60f));
                PlayerController.I.wetFloor = t > 40;
                Sfx.I.SetFlow(Mathf.Clamp01((t - 10) / 40f) * 0.6f);
                Sfx.I.SetSong(Mathf.Clamp01(t / 90f) * 0.4f);

                // The crowd arrives once, 7 s in: two drowned figures, plus up to two more.
                if (!crowd && t > 7)
                {
                    crowd = true;
                    StartCoroutine(Hud.I.Bark("THEO", "Footsteps. The whole building is full of {footsteps}."));
                    Visitor.I.Spawn("Char_Drowned", "Drowned", 2, 1, new Vector3(0.3f, 0, -5), 0);
                    Visitor.I.SpawnExtra("Char_Drowned", "Drowned", 2, new Vector3(-1.1f, 0, -5.6f), 30);
                    var turned = TurnedCandidate();
                    // A turned figure is added only when the candidate is not another "Drowned",
                    // since two are already placed.
                    if (turned != "Drowned") Visitor.I.SpawnExtra("Char_" + turned, turned, 3, new Vector3(1.0f, 0, -5.4f), -30);
                    // Edith appears outside only if she is not sheltering as a guest and her fate
                    // is neither Alive nor Drowned.
                    if (!state.IsGuest("Edith") && state.edith != Fate.Alive && state.edith != Fate.Drowned)
                        Visitor.I.SpawnExtra("Char_Edith", "Edith", 3, new Vector3(-2.2f, 0, -5.3f), 60);
                }
                // Before 14 s the door takes no damage and the HUD shows the boat countdown
                // instead.
                bool pounding = t > 14f;

                if (pounding && !helpersSaid)
                {
                    helpersSaid = true;
                    StartCoroutine(HelpersSpeak());
                    Tutorial.Request("brace", "[E]  AT THE DOOR: HOLD E TO BRACE IT");
                }
                // Taunts start at 16 s and come every 8 s. The six lines run out after roughly 56
                // s.
                if (pounding && t > nextVoice && vi < voices.Count)
                {
                    var v = voices[vi++];
                    StartCoroutine(Hud.I.Bark(v.speaker, v.line, v.voice, 0.85f, Visitor.I.VoicePos, true));
                    nextVoice = t + 8f;
                }
                // Maren's demand comes once, at 22 s, and only if the deal was made earlier.
                if (state.marenDeal && !marenCalled && t > 22f)
                {
                    marenCalled = true;
                    StartCoroutine(Hud.I.Say("SISTER MAREN", "Theo Brennan. You {promised}. Open the window to the Tide.", "voice_maren", 1, new Vector3(-1.75f, 0.5f, 6f)));
                }

                // The player cannot brace while busy with a task or on the rope, even if standing
                // at the door.
                bool nearDoor = Peephole.I.NearDoor() && !evacTask && !onRope;
                var kb = Dev.Kb;
                bracing = nearDoor && ((kb != null && kb.eKey.isPressed) || DebugHooks.ForceBrace);
                if (bracing) Tutorial.Mark("brace");

                // The door asks once: hold it, or let the water in.
                if (finaleDoorUsed)
                {
                    // The door-use event is consumed here. The save flag tideDoorAsked then limits
                    // the choice to one offer ever.
                    finaleDoorUsed = false;
                    if (!state.Has("tideDoorAsked"))
                    {
                        state.Set("tideDoorAsked");
                        int pick = 0; bool waiting = true;
                        StartCoroutine(Hud.I.Choose(new[] { "Hold the door.", "Open the door. Let the water in." }, r => { pick = r; waiting = false; }));
                        // The main loop is paused at this point, so t is advanced here by hand.
                        // The door keeps taking unbraced damage. The breach check only runs after
                        // a choice is made, so doorHP can fall below zero while the player is
                        // choosing.
                        while (waiting)
                        {
                            t += Time.deltaTime;
                            doorHP -= DoorDamage(t, 14f, false) * Time.deltaTime;   // keeps coming while they choose
                            yield return null;
                        }
                        // Option 1 is opening the door. The finale is torn down before the tide
                        // ending takes over.
                        if (pick == 1) { EndEvac(); yield return TideEnding(false); yield break; }
                    }
                }
                // Opening the window to the Tide also ends the evacuation.
                if (windowOpened) { EndEvac(); yield return TideEnding(true); yield break; }

                if (pounding)
                {
                    // Damage is per second, scaled by how hard the door is being held (see
                    // DoorDamage).
                    doorHP -= DoorDamage(t, 14f, bracing) * dt;
                    if (t > nextSlam)
                    {
                        Visitor.I.Knock(UnityEngine.Random.value < 0.5f ? "door_slam" : "door_slam_2", 1f, UnityEngine.Random.Range(0.8f, 1.05f));
                        PlayerController.I.Shake(bracing ? 0.25f : 0.5f, 0.35f);
                        nextSlam = t + UnityEngine.Random.Range(1.3f, 2.3f);
                    }
                    // Warnings fire once each as health falls below two thirds and one third. With
                    // a max of 26, that is below about 17.2 and below about 8.6.
                    float frac = doorHP / doorHPMax;
                    if (crack < 1 && frac < 0.66f) { crack = 1; Sfx.At("wood_crack", Visitor.DoorPoint, 1, 1, false, 18); StartCoroutine(DoorWarn(1)); }
                    if (crack < 2 && frac < 0.33f) { crack = 2; Sfx.At("wood_crack", Visitor.DoorPoint, 1, 1, false, 18); PlayerController.I.Shake(0.8f, 0.4f); StartCoroutine(DoorWarn(2)); }
                    if (doorHP <= 0) { EndEvac(); yield return FinaleBreach(0); yield break; }
                    // Rounding up keeps the display at 1% until health actually reaches zero.
                    int pct = Mathf.CeilToInt(Mathf.Clamp01(frac) * 100);
                    Hud.I.SetCountdown(frac < 0.33f ? $"<color=#d0503a>THE DOOR: {pct}%</color>" : $"THE DOOR: {pct}%");
                }
                else Hud.I.SetCountdown("THE BOAT IS COMING");

                // Once the boat has arrived, the crew throws a line every few seconds. The first throw always falls
                // short; later ones reach the sill only through a clear, open window.
                if (boat != null && boat.Arrived && !boat.LineAtSill && !boat.Throwing && !ropeThrown)
                {
                    // The first throw comes 2.5 s after the boat's arrival is seen, and later
                    // throws every 9 s.
                    if (nextThrow < 0) nextThrow = t + 2.5f;
                    if (t > nextThrow)
                    {
                        // The window counts as clear only when it is open and its boards are gone
                        // or broken.
                        bool clear = WindowOpen && (state.window <= 0 || state.windowBroken);
                        // Because of throws > 0, the first throw never reaches, however clear the
                        // window is.
                        bool reaches = throws > 0 && clear;
                        throws++;
                        StartCoroutine(boat.ThrowLine(reaches));
                        StartCoroutine(ThrowComment(throws, reaches, clear));
                        nextThrow = t + 9f;
                    }
                }

                // An exit helper takes one window step every 5.5 s, and only while the player has
                // no task running.
                if (exitHelper != null && t > helperNext && !evacTask)
                {
                    helperNext = t + 5.5f;
                    StartCoroutine(HelperWindowStep());
                }
                // GuestsDown sets guestDescending before its first yield, so StartCoroutine
                // returns with the flag already set and the next frame does not start a second
                // descent.
                if (lineTied && !guestDescending && evacQueue.Count > 0)
                    StartCoroutine(GuestsDown());

                // The player's climb request is the only way out of the loop that leads to the
                // jump and the epilogue.
                if (climbRequested) break;
                yield return null;
            }
            yield return JumpOut();
            yield return BoatEpilogue();
        }

        /// <summary>
        /// Damage per second is a growing wave times a hold factor. The wave is 1 until `from` and
        /// then grows by 1 every 70 s: at t = 84 with from = 14, the wave is 2. The factor is 0.1
        /// with Theo and a holder, 0.2 with Theo alone, 0.45 with the holder alone and 1 with
        /// nobody. The holder only counts once holderAtDoor is set.
        /// </summary>
        float DoorDamage(float t, float from, bool theoBracing)
        {
            float wave = 1f + Mathf.Max(0, t - from) / 70f;
            bool helping = doorHolder != null && holderAtDoor;
            float brace = theoBracing ? (helping ? 0.1f : 0.2f) : helping ? 0.45f : 1f;
            return wave * brace;
        }

        /// <summary>
        /// Called before every ending coroutine. It clears the finale flags, HUD countdown and
        /// tutorial prompts so nothing from the evacuation carries over.
        /// </summary>
        void EndEvac()
        {
            finaleActive = false; evacActive = false; bracing = false; signalOpen = false;
            Hud.I.SetCountdown("");
            Tutorial.Sticky = null; Tutorial.ClearRequest();
        }

        /// <summary>
        /// Level 1 is the first crack and level 2 the second. If a guest holds the door, they shout
        /// in their own voice; otherwise Theo speaks. For Theo's level-1 line, the condition passed
        /// to Bark is true only while the player is not bracing, and it is always true at level 2.
        /// </summary>
        IEnumerator DoorWarn(int level)
        {
            if (doorHolder != null)
            {
                string line = doorHolder == "Walt"
                    ? (level == 1 ? "It's splitting, Theo! I can't hold it alone forever!" : "Theo! {The door!}")
                    : doorHolder == "Dez"
                    ? (level == 1 ? "Dude, it's cracking! Hurry!" : "Theo! It's {coming apart}!")
                    : (level == 1 ? "It's cracking, dear!" : "Theo! {The door!}");
                yield return Hud.I.Bark(doorHolder.ToUpper(), line, GuestVoice(doorHolder), 1f, StateVisuals.I.GuestHead(doorHolder));
            }
            else
                yield return Hud.I.Bark("THEO", level == 1 ? "The barricade's cracking. {Brace the door.}" : "It's coming apart! {The door!}",
                    null, 1, null, false, () => level != 1 || !bracing);
        }

        /// <summary>
        /// Branch order matters: a reaching throw is announced first, then the always-short first
        /// throw, then a blocked window, and otherwise a retry call. Waits 0.9 s so the comment
        /// follows the throw.
        /// </summary>
        IEnumerator ThrowComment(int n, bool reaches, bool clear)
        {
            yield return Quiet(0.9f);
            if (reaches)
                yield return Hud.I.Say("RESCUER", "Line's on your sill! {Make it fast} and we'll hold her against the wall!",
                    "voice_man", 0.9f, RescueBoat.I.BowPoint + Vector3.up);
            else if (n == 1)
                yield return Hud.I.Say("THEO", "Short! The current's pushing them off.");
            else if (!clear)
                yield return Hud.I.Say("THEO", "It hit the window - {the window has to be clear!}");
            else
                yield return Hud.I.Say("RESCUER", "Again! Stand by!", "voice_man", 0.9f, RescueBoat.I.BowPoint + Vector3.up);
        }

        // ---------- helpers ----------

        void SetupHelpers()
        {
            // Guests at stage 1 or below count as adults and stage-2 guests as kids. Guests at any
            // other stage take no part in the evacuation.
            var adults = new List<string>();
            var kids = new List<string>();
            foreach (var g in state.guests)
            {
                if (g.stage <= 1) adults.Add(g.id);
                else if (g.stage == 2) kids.Add(g.id);
            }
            doorHolder = exitHelper = null;
            // Edith is preferred at the window, otherwise the second adult; the first other adult
            // holds the door. With adults [Walt, Dez], Dez goes to the window and Walt to the
            // door. With [Walt, Edith], Edith goes to the window and Walt to the door.
            if (adults.Count >= 2)
            {
                exitHelper = adults.Contains("Edith") ? "Edith" : adults[1];
                doorHolder = adults.Find(id => id != exitHelper);
            }
            else if (adults.Count == 1)
            {
                // A lone Edith goes to the window. Any other lone adult holds the door.
                if (adults[0] == "Edith") exitHelper = "Edith";
                else doorHolder = adults[0];
            }
            // Queue order is kids first, then the other adults, and the door holder last, so the
            // door stays held until everyone else is down.
            evacQueue.Clear();
            evacQueue.AddRange(kids);
            foreach (var a in adults) if (a != doorHolder) evacQueue.Add(a);
            if (doorHolder != null) evacQueue.Add(doorHolder);
            holderAtDoor = false;
            // Both helpers walk at the same time. The door holder only starts cutting damage once
            // ToTheDoor finishes.
            if (doorHolder != null) StartCoroutine(ToTheDoor(doorHolder));
            if (exitHelper != null)
                StartCoroutine(WalkGuest(exitHelper, new Vector3(-2.55f, 0, 3.4f), 10f));
        }

        /// <summary>
        /// Walks to the door and takes a bracing pose before holderAtDoor is set.
        /// </summary>
        IEnumerator ToTheDoor(string id)
        {
            yield return WalkGuest(id, new Vector3(0.32f, 0, -3.72f), 185f);
            // GuestsDown may clear doorHolder during the walk. In that case the guest must not set
            // holderAtDoor.
            if (doorHolder != id) yield break;        // no longer the one holding the door - just stop
            ArmsUp(StateVisuals.I.GuestModel(id), -80f);
            holderAtDoor = true;
        }

        /// <summary>
        /// Compares squared distances in the horizontal plane only. Returns 0 if FlatPath is empty.
        /// </summary>
        static int NearestNode(Vector3 p)
        {
            int best = 0; float bd = float.MaxValue;
            for (int i = 0; i < FlatPath.Length; i++)
            {
                Vector3 d = FlatPath[i] - p; d.y = 0;
                if (d.sqrMagnitude < bd) { bd = d.sqrMagnitude; best = i; }
            }
            return best;
        }

        /// <summary>
        /// Moves a guest along the shared FlatPath, ends at `to`, then turns to endYaw. If the
        /// guest has no model, they are posed at the destination at once.
        /// </summary>
        IEnumerator WalkGuest(string id, Vector3 to, float endYaw, float speed = 1.15f)
        {
            var S = StateVisuals.I;
            var go = S.GuestModel(id);
            if (go == null) { S.PoseGuest(id, "Char_" + id, to, endYaw, null); yield break; }
            // When the guest is shown with another model, such as a sitting variant, it is swapped
            // for the standing "Char_" model 0.48 m ahead of its facing, with a creak and a short
            // pause.
            if ((S.GuestModelName(id) ?? "") != "Char_" + id)
            {
                Vector3 f = go.transform.forward; f.y = 0;
                var step = go.transform.position + (f.sqrMagnitude > 1e-4f ? f.normalized : Vector3.forward) * 0.48f;
                step.y = 0;
                go = S.PoseGuest(id, "Char_" + id, step, go.transform.eulerAngles.y);
                Sfx.At("wood_creak", step + Vector3.up * 0.5f, 0.3f, 1.3f, false, 8);
                yield return Quiet(0.4f);
                if (go == null) yield break;
            }

            Vector3 start = go.transform.position; start.y = 0;
            var path = new List<Vector3> { start };
            int a = NearestNode(start), b = NearestNode(to);
            // Nodes are taken in ascending or descending index order, so the walk follows the path
            // in either direction between the two nearest nodes.
            if (a <= b) for (int i = a; i <= b; i++) path.Add(FlatPath[i]);
            else for (int i = a; i >= b; i--) path.Add(FlatPath[i]);
            path.Add(to);

            float acc = 0; int footstep = 0;
            for (int p = 1; p < path.Count; p++)
            {
                Vector3 p0 = path[p - 1], p1 = path[p];
                float len = Vector3.Distance(p0, p1);
                // Skips near-zero segments, which also keeps the division in LookRotation from
                // blowing up.
                if (len < 0.05f) continue;
                Quaternion want = Quaternion.LookRotation((p1 - p0) / len);
                float d = 0f;
                while (d < len)
                {
                    if (go == null) yield break;
                    // Distance per frame is speed × frame time. The Clamp01 below stops any
                    // overshoot on a segment's last frame.
                    float step = speed * Time.deltaTime;
                    d += step; acc += step;
                    var pos = Vector3.Lerp(p0, p1, Mathf.Clamp01(d / len));
                    // The path's height is replaced by a bob of at most 0.02 m for the walking
                    // look.
                    pos.y = Mathf.Abs(Mathf.Sin(d * 5.2f)) * 0.02f;
                    go.transform.position = pos;
                    // Frame-rate-scaled smoothing eases the heading toward the segment direction
                    // instead of snapping it.
                    go.transform.rotation = Quaternion.Slerp(go.transform.rotation, want, Time.deltaTime * 8f);
                    // One footstep every 0.6 m of travel, cycling through four sounds.
                    if (acc > 0.6f)
                    {
                        acc = 0;
                        Sfx.At("step_dry_" + (footstep++ % 4), pos + Vector3.up * 0.1f, 0.45f, UnityEngine.Random.Range(0.95f, 1.1f), false, 12);
                    }
                    yield return null;
                }
            }
            if (go == null) yield break;
            // Snaps to the exact target, which also covers paths whose segments were all skipped.
            // A 0.3 s turn to endYaw follows.
            go.transform.position = to;
            var q0 = go.transform.rotation;
            var q1 = Quaternion.Euler(0, endYaw, 0);
            float tt = 0f;
            while (tt < 0.3f)
            {
                tt += Time.deltaTime;
                if (go) go.transform.rotation = Quaternion.Slerp(q0, q1, tt / 0.3f);
                yield return null;
            }
        }

        /// <summary>
        /// Sets the X rotation, in degrees, of each arm child found by name. Children whose name
        /// contains "Sock" are left alone. An angle of 0 resets the pose.
        /// </summary>
        static void ArmsUp(GameObject go, float angle)
        {
            if (go == null) return;
            foreach (var arm in new[] { "_ArmL", "_ArmR" })
            {
                var t = Mutation.Find(go.transform, arm);
                if (t != null && !t.name.Contains("Sock")) t.localRotation = Quaternion.Euler(angle, 0, 0);
            }
        }

        /// <summary>
        /// The door holder speaks first and the exit helper after, one line each, each waiting for
        /// the other to finish.
        /// </summary>
        IEnumerator HelpersSpeak()
        {
            if (doorHolder != null)
            {
                string line = doorHolder == "Walt" ? "I've got the door. Do what you have to, Theo!"
                    : doorHolder == "Dez" ? "I got the door, man. {Go!}"
                    : "I'll lean on it, dear. Go!";
                yield return Hud.I.Say(doorHolder.ToUpper(), line, GuestVoice(doorHolder), 1, StateVisuals.I.GuestHead(doorHolder));
            }
            if (exitHelper != null)
            {
                string line = exitHelper == "Edith" ? "I'll see to the window, dear. You keep them out."
                    : exitHelper == "Walt" ? "I'll get those boards off. Hold them, Theo!"
                    : "I'm on the window!";
                yield return Hud.I.Say(exitHelper.ToUpper(), line, GuestVoice(exitHelper), 1, StateVisuals.I.GuestHead(exitHelper));
            }
        }

        /// <summary>
        /// Each call does at most one window step: pry one board, or open the window, or tie a line
        /// that has reached the sill. The step is skipped when there is no helper or when the queue
        /// is empty during a descent.
        /// </summary>
        IEnumerator HelperWindowStep()
        {
            string id = exitHelper;
            if (id == null || (evacQueue.Count == 0 && guestDescending)) yield break;
            var boat = RescueBoat.I;
            if (state.window > 0 && !state.windowBroken)
            {
                Sfx.At("wood_crack", new Vector3(-1.75f, 1.5f, 3.75f), 0.7f, 1.2f, false, 18);
                yield return Quiet(0.4f);
                // One board per step. With state.window = 3, three steps pass before the window
                // can open.
                state.window--;
                Sfx.At("plank_drop", new Vector3(-2.2f, 0.2f, 3.5f), 0.6f, 1.1f, false, 18);
                StateVisuals.I.Apply(state);
            }
            else if (!WindowOpen)
            {
                OpenTheWindow();
                StartCoroutine(Hud.I.Say(id.ToUpper(), "Window's open!", GuestVoice(id), 1, StateVisuals.I.GuestHead(id)));
            }
            else if (boat != null && boat.LineAtSill && !lineTied)
            {
                // After the pause, lineTied is checked again, since the player may have tied the
                // line in the meantime.
                yield return Quiet(1.5f);
                if (!lineTied)
                {
                    TieLine();
                    StartCoroutine(Hud.I.Say(id.ToUpper(), "It's tied! Round the radiator, twice! They're right under us!", GuestVoice(id), 1, StateVisuals.I.GuestHead(id)));
                }
            }
        }

        /// <summary>
        /// Does nothing if the window is already open, so the helper and the player can both call
        /// it.
        /// </summary>
        void OpenTheWindow()
        {
            if (WindowOpen) return;
            state.Set("windowOpen");
            Sfx.At("door_open", new Vector3(-1.75f, 1.5f, 4f), 0.6f, 1.5f, false, 18);
            Sfx.I.SetRain(2.8f);
            StateVisuals.I.Apply(state);
        }

        /// <summary>
        /// The guard makes repeated calls harmless. Only the first tie fixes the boat's line.
        /// </summary>
        void TieLine()
        {
            if (lineTied) return;
            lineTied = true;
            Sfx.At("rope_bucket", RescueBoat.Radiator, 0.7f, 0.9f, false, 18);
            if (RescueBoat.I) RescueBoat.I.FixLine(true);
        }

        /// <summary>
        /// Empties the queue front to back. An entry is removed only after its jump, so
        /// evacQueue.Count stays above zero and the objective keeps saying to hold the door
        /// mid-jump.
        /// </summary>
        IEnumerator GuestsDown()
        {
            guestDescending = true;
            yield return Quiet(1f);
            while (evacQueue.Count > 0)
            {
                string id = evacQueue[0];
                bool isHolder = id == doorHolder;
                // The holder's line waits until it finishes. Clearing doorHolder then removes
                // their share of the door hold, and Theo must hold the door alone.
                if (isHolder)
                {
                    string line = id == "Walt" ? "Your turn after me, Theo. {Hold it!}"
                        : id == "Dez" ? "Take the door, man - I'm going!"
                        : "Your turn at the door, dear!";
                    yield return Hud.I.Say(id.ToUpper(), line, GuestVoice(id), 1, StateVisuals.I.GuestHead(id));
                    doorHolder = null;
                }
                else
                {
                    string line = id == "Edith" ? "Oh, my knees. Don't you dare watch, Theo."
                        : id == "Walt" ? "Here goes nothing."
                        : "Okay. Okay. Don't look down, Dez.";
                    // Other guests talk while they start moving, so this line is not awaited.
                    StartCoroutine(Hud.I.Say(id.ToUpper(), line, GuestVoice(id), 1, StateVisuals.I.GuestHead(id)));
                }
                // Clearing exitHelper stops further HelperWindowStep calls once that guest is
                // leaving.
                if (id == exitHelper) exitHelper = null;
                yield return GuestJump(id);
                evacQueue.RemoveAt(0);
                evacuated.Add(id);
                yield return Quiet(1.2f);
            }
            guestDescending = false;
            if (evacuated.Count > 0)
                StartCoroutine(Hud.I.Say("RESCUER", "Got them! {You're last - come on!}", "voice_man", 0.9f, RescueBoat.I.BowPoint + Vector3.up));
        }

        /// <summary>
        /// Walks the guest to the window, lifts them to the sill over 0.8 s with a 0.15 m arc,
        /// pauses, then leaps to the boat over 0.6 s. Finally it slides them into their seat over
        /// 1.1 s and swaps to a seated model. Without a model or a boat, the guest is seated
        /// directly.
        /// </summary>
        IEnumerator GuestJump(string id)
        {
            var boat = RescueBoat.I;
            yield return WalkGuest(id, new Vector3(-1.75f, 0, 3.42f), 0, 1.3f);
            var go = StateVisuals.I.GuestModel(id);
            if (go == null || boat == null) { SeatInBoat(id); yield break; }
            ArmsUp(go, -55f);

            Vector3 a = go.transform.position, b = new Vector3(-1.75f, 0.9f, 4.08f);
            Sfx.At("wood_creak", b, 0.45f, 1.2f, false, 8);
            float t = 0;
            while (t < 0.8f)
            {
                t += Time.deltaTime;
                float q = Mathf.SmoothStep(0, 1, t / 0.8f);
                if (go) go.transform.position = Vector3.Lerp(a, b, q) + Vector3.up * (Mathf.Sin(q * Mathf.PI) * 0.15f);
                yield return null;
            }
            yield return Quiet(0.45f);
            if (go == null) yield break;
            ArmsUp(go, -140f);

            Vector3 c = go.transform.position;
            t = 0;
            while (t < 0.6f)
            {
                t += Time.deltaTime;
                float q = Mathf.Clamp01(t / 0.6f);
                // The term 4q(1−q) peaks at q = 0.5, giving a 0.5 m arc at mid-leap.
                if (go) go.transform.position = Vector3.Lerp(c, boat.LandingPoint, q) + Vector3.up * (0.5f * 4 * q * (1 - q));
                yield return null;
            }
            Sfx.At("plank_drop", boat.LandingPoint, 0.8f, 0.7f, false, 16);
            Sfx.At("water_splash", boat.LandingPoint + Vector3.forward * 0.8f, 0.35f, 1.2f, false, 16);
            if (go == null) yield break;
            ArmsUp(go, 0f);

            var seat = SeatFor(id);
            // Parenting with world position kept lets the guest ride the moving boat while easing
            // toward the seat in the boat's local space.
            go.transform.SetParent(seat.parent, true);
            // The seat target height is fixed at 0.16 m local.
            Vector3 l0 = go.transform.localPosition, l1 = seat.localPosition; l1.y = 0.16f;
            Quaternion r0 = go.transform.localRotation, r1 = seat.localRotation;
            t = 0;
            while (t < 1.1f)
            {
                t += Time.deltaTime;
                float q = Mathf.SmoothStep(0, 1, t / 1.1f);
                if (go)
                {
                    go.transform.localPosition = Vector3.Lerp(l0, l1, q) + Vector3.up * (Mathf.Abs(Mathf.Sin(q * 9f)) * 0.02f);
                    go.transform.localRotation = Quaternion.Slerp(r0, r1, q);
                }
                yield return null;
            }
            SeatInBoat(id);
        }

        /// <summary>
        /// Each guest keeps one seat for the run. Dez always takes spot 2, and the others alternate
        /// between spots 0 and 1. The cached seat is reused only while its Transform still exists,
        /// and the hull is the fallback.
        /// </summary>
        Transform SeatFor(string id)
        {
            var boat = RescueBoat.I;
            if (seatOf.TryGetValue(id, out var t) && t) return t;
            t = id == "Dez" ? boat.GuestSpot(2) : boat.GuestSpot(benchesUsed++ % 2);
            if (t == null) t = boat.Hull;
            seatOf[id] = t;
            return t;
        }

        /// <summary>
        /// Replaces the guest with a seated model parented to the seat and zeroes its local pose.
        /// Dez keeps the standard model.
        /// </summary>
        void SeatInBoat(string id)
        {
            if (RescueBoat.I == null) return;
            var seat = SeatFor(id);
            string model = id == "Edith" ? "Char_EdithSit" : id == "Walt" ? "Char_WaltSit" : "Char_Dez";
            var go = StateVisuals.I.PoseGuest(id, model, seat.position, 0, seat);
            if (go)
            {
                go.transform.localPosition = Vector3.zero;
                go.transform.localRotation = Quaternion.identity;
            }
        }

        // ---------- status ----------

        public string EvacDebug() =>
            $"evac={evacActive} task={evacTask} rope={onRope} brace={bracing} hp={doorHP:F1}/{doorHPMax:F0} " +
            $"tied={lineTied} desc={guestDescending} queue=[{string.Join(",", evacQueue)}] door={doorHolder} exit={exitHelper} " +
            (RescueBoat.I ? $"boat={RescueBoat.I.CurrentMode} arrived={RescueBoat.I.Arrived} atSill={RescueBoat.I.LineAtSill} pos={RescueBoat.I.Position}" : "") +
            " models=" + string.Join(",", state.guests.ConvertAll(g => g.id + ":" + StateVisuals.I.GuestModelName(g.id)));

        /// <summary>
        /// Checks run in progression order and return the first unmet step. With two boards left
        /// and the window not broken, it returns "PRY THE BOARDS OFF THE WINDOW (2 LEFT)".
        /// </summary>
        string EvacObjective()
        {
            var boat = RescueBoat.I;
            if (climbRequested) return "ONTO THE SILL";
            if (state.window > 0 && !state.windowBroken) return $"PRY THE BOARDS OFF THE WINDOW ({state.window} LEFT)";
            if (!WindowOpen) return "OPEN THE WINDOW";
            if (boat != null && !boat.LineAtSill)
            {
                // The rope is offered only once the boat has arrived and no rope has been thrown
                // yet.
                if (HasRope && boat.Arrived && !ropeThrown) return "THROW HOLLIS'S ROPE DOWN TO THE BOAT (WINDOW)";
                if (!boat.Arrived) return "HOLD THE DOOR TILL THE BOAT IS UNDER THE WINDOW";
                return "HOLD THE DOOR. THEY'RE THROWING A LINE";
            }
            if (!lineTied) return "TIE THE LINE TO THE RADIATOR: IT HOLDS THE BOAT UNDER THE WINDOW";
            // Holds while a guest is mid-jump or any remain in the queue. The last line appears
            // only once both are done.
            if (guestDescending || evacQueue.Count > 0) return "HOLD THE DOOR WHILE THEY JUMP DOWN INTO THE BOAT";
            return "OUT OF THE WINDOW AND DOWN INTO THE BOAT. YOU GO LAST";
        }
    }
}
