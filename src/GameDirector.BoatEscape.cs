/*
 * Runs the flood-escape finale and the bed-night scares. EvacWindowPrompt reads the evac flags in
 * a fixed order to pick the one window step that is available. EvacWindowUse checks that same
 * prompt again and performs the matching step, so the two branch chains must stay in the same
 * order. JumpOut, DoorBreaksBehind and FollowSeat move the player from the sill into the boat,
 * while a door breach runs in parallel. BoatEpilogue, or BoatEpilogueFromJump after it rebuilds
 * the end state, plays the departure dialogue and ends at EndCard. Apparition, FaintLight and
 * Lunge are shared by the bed scares and the flicker helpers, and InputBlocked is set around each
 * scripted stretch.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Waterline
{
    public partial class GameDirector : MonoBehaviour
    {
        /// <summary>
        /// Returns null when the window offers nothing, and the prompt text otherwise. The checks
        /// run in step order: tide choice, boards, opening, rope throw, tying, climbing. Each step
        /// is offered only once every earlier one is finished. evacTask and climbRequested suppress
        /// the prompt while a step is running or after the climb has been asked for.
        /// </summary>
        string EvacWindowPrompt()
        {
            if (evacTask || climbRequested || !evacActive) return null;
            // Before the tide choice is made, the prompt stays generic even if boards remain,
            // because the first use opens the choice menu instead.
            if (!tideChoiceDone) return "The window";
            if (state.window > 0 && !state.windowBroken)
                return $"Pry a board off the window ({state.window} left)";
            if (!WindowOpen) return "Open the window";
            var boat = RescueBoat.I;
            // If no boat exists, this branch is skipped and tying comes next. While the throw
            // conditions are unmet, the method returns null and does not fall through, so tying is
            // never offered before the line reaches the sill.
            if (boat != null && !boat.LineAtSill)
            {
                if (!HasRope || !boat.Arrived || boat.Throwing || ropeThrown) return null;
                return "Throw Hollis's rope down to the boat";
            }
            if (!lineTied) return "Tie the line to the radiator";
            // The player goes last: climbing is offered only when no guest is mid-descent and the
            // queue is empty.
            if (guestDescending || evacQueue.Count > 0) return null;
            return "Climb onto the sill (you go last)";
        }

        /// <summary>
        /// Performs one step per use. evacTask and InputBlocked are set before the first timed step
        /// and cleared at the end.
        /// </summary>
        IEnumerator EvacWindowUse()
        {
            // The prompt is checked again here, so a use that arrives after the state changed does
            // nothing.
            if (EvacWindowPrompt() == null) yield break;
            var pc = PlayerController.I;
            var boat = RescueBoat.I;
            if (!tideChoiceDone)
            {
                tideChoiceDone = true;
                int c = 0;
                yield return Hud.I.Choose(new[] { "Get the window open. The boat is coming.",
                    state.marenDeal ? "Open the window for the Tide. (you promised Maren)" : "Let the water in." },
                    r => c = r, null);
                // The second option records the choice and leaves before evacTask is set.
                // tideChoiceDone is already true, so the menu is not shown again.
                if (c == 1) { windowOpened = true; yield break; }
                if (state.marenDeal) yield return Hud.I.Say("THEO", "Not for you, Maren. {For the boat.}");
                if (EvacWindowPrompt() == null) yield break;        // it may have changed in the menu
            }
            // While evacTask is set, EvacWindowPrompt returns null, which stops a second use from
            // starting mid-step. Every branch below falls through to the reset at the end.
            evacTask = true;
            InputBlocked = true;
            // Walks the player to a fixed spot in front of the window, keeping the current x
            // within -2.9..-0.6. A player at x = -5 stops at -2.9, and z is always 3.35.
            yield return pc.MoveTo(new Vector3(
                Mathf.Clamp(pc.transform.position.x, -2.9f, -0.6f), 0.05f, 3.35f), 0f, 20f, 0.3f);
            Vector3 sill = new(-1.75f, 1.50f, 3.75f);

            // The else-if chain performs exactly one step per use, in the same order as the
            // prompt.
            if (state.window > 0 && !state.windowBroken)
            {
                Sfx.At("wood_creak", sill, 0.8f, 1.1f);
                yield return Quiet(1.0f);
                Sfx.At("wood_crack", sill, 0.9f, 1.2f);
                yield return Quiet(0.5f);
                // Removes one board per use, so three boards take three uses. DropPlank receives
                // the new count.
                state.window--;
                Sfx.Play("plank_drop", 0.6f, 1.1f);
                StateVisuals.I.DropPlank(true, state.window,
                    new Vector3(Random.Range(-0.4f, 0.4f), 0.6f, -1.1f),
                    new Vector3(Random.Range(-90f, 90f), Random.Range(-40f, 40f), Random.Range(-60f, 60f)));
                StateVisuals.I.Apply(state);
                // The line is started rather than awaited, so input is released as soon as the
                // last board falls.
                if (state.window == 0)
                    StartCoroutine(Hud.I.Say("THEO", "Boards are off. Now the window.", null, 1f, null, false, -1f, false, () => !WindowOpen));
            }
            else if (!WindowOpen)
            {
                Sfx.Play("deadbolt", 0.5f, 1.4f);
                yield return Quiet(0.7f);
                OpenTheWindow();
                StartCoroutine(Hud.I.Say("THEO", "Open. The rain's coming in sideways."));
            }
            else if (boat != null && !boat.LineAtSill && HasRope && boat.Arrived)
            {
                // Set before the dialogue and never cleared here, so the throw prompt stays hidden
                // from then on.
                ropeThrown = true;
                yield return Hud.I.Say("THEO", "Hollis's bucket rope. {Catch!}");
                yield return boat.CatchBucketLine();
                StartCoroutine(Hud.I.Say("RESCUER", "Got it! Haul in, we're bending our line on!", "voice_man", 0.9f, boat.BowPoint + Vector3.up));
            }
            else if (!lineTied)
            {
                Sfx.At("rope_bucket", RescueBoat.Radiator, 0.6f, 1.0f);
                yield return Quiet(1.6f);
                TieLine();
                // The follow-up line depends on whether guests are still queued to descend.
                StartCoroutine(Hud.I.Say("THEO", evacQueue.Count > 0 ? "It's fast - she's right under the window. {Jump - one at a time!}" : "It's fast. My turn."));
            }
            else if (!guestDescending && evacQueue.Count == 0)
            {
                // Only records the request. From here on EvacWindowPrompt returns null.
                climbRequested = true;
            }
            InputBlocked = false;
            evacTask = false;
        }

        /// <summary>
        /// Sets onRope and blocks input. It moves the player onto the sill in two stages, lowering
        /// the eye height from 1.30 to 0.95, then starts the door breach in parallel.
        /// </summary>
        IEnumerator JumpOut()
        {
            var pc = PlayerController.I;
            var boat = RescueBoat.I;
            onRope = true;
            InputBlocked = true;
            bracing = false;
            Hud.I.SetCountdown("");
            Tutorial.ClearRequest();
            // Holds the boat steady for the jump. BoatEpilogue clears this flag.
            if (boat) boat.Steady = true;
            pc.SetFlash(false);
            pc.EyeHeight = 1.30f;
            yield return pc.MoveTo(new Vector3(-1.75f, 0.05f, 3.50f), 0, 30f, 0.5f, keepDisabled: true);
            Sfx.Play("wood_creak", 0.45f, 1.2f);
            pc.EyeHeight = 0.95f;
            yield return pc.MoveTo(new Vector3(-1.75f, 0.93f, 4.08f), 0, 40f, 0.7f, keepDisabled: true);
            StartCoroutine(DoorBreaksBehind());
            // The player cannot move while waiting, but can still look around.
            pc.frozen = true;
            pc.lookFrozen = false;
            InputBlocked = false;

            Tutorial.Sticky = "[E]  JUMP INTO THE BOAT";
            // Waits at most 8 seconds. E, Space or DebugHooks.ForceBrace jumps early. Otherwise
            // the jump happens on its own when time runs out. If Dev.Kb is null, only the debug
            // hook can end the wait early.
            const float JumpBy = 8f;
            float seen = 0f;
            while (seen < JumpBy)
            {
                seen += Time.deltaTime;
                Keyboard kb = Dev.Kb;
                if ((kb != null && (kb.eKey.wasPressedThisFrame || kb.spaceKey.wasPressedThisFrame)) || DebugHooks.ForceBrace)
                    break;
                yield return null;
            }
            Tutorial.Sticky = null;
            InputBlocked = true;
            pc.lookFrozen = true;
            Vector3 dive0 = pc.transform.position;
            const float Hop = 0.45f;
            float d = 0;
            float eye0 = pc.EyeHeight;
            // Over 0.55 s the player slides from the sill to LandingPoint, raised by
            // Hop*4*k*(1-k). At k = 0.5 the lift peaks at 0.45; at k = 0.25 it is 0.3375. k is
            // clamped, so the last frame lands exactly at k = 1.
            while (d < 0.55f)
            {
                d += Time.deltaTime;
                float k = Mathf.Clamp01(d / 0.55f);
                pc.EyeHeight = Mathf.Lerp(eye0, 0.80f, k);
                pc.transform.position = Vector3.Lerp(dive0, boat.LandingPoint, k) + Vector3.up * (Hop * 4 * k * (1 - k));
                yield return null;
            }
            Sfx.Play("plank_drop", 0.9f, 0.7f);
            Sfx.Play("water_splash", 0.35f, 1.2f);
            pc.Shake(0.9f, 0.3f);
            pc.EyeHeight = 0.80f;
            var seat = boat.Seat;
            // Settles the player into the seat, or onto the boat position when there is no seat.
            // onRope is cleared only after this.
            yield return pc.MoveTo(seat ? seat.position : boat.Position,
                seat ? seat.eulerAngles.y : 0f, 8f, 0.45f, keepDisabled: true);
            pc.lookFrozen = false;
            onRope = false;
        }

        /// <summary>
        /// Runs alongside JumpOut. It swings the front door open, sets door state to 0, and walks a
        /// Drowned figure from the doorway to just behind the sill.
        /// </summary>
        IEnumerator DoorBreaksBehind()
        {
            Sfx.Play("wood_crack", 1f, 1f);
            Sfx.Play("door_slam", 1f, 0.7f);
            var panel = World.T("FrontDoor");
            if (panel) panel.localRotation = Quaternion.Euler(0, -78f, 0);
            state.door = 0;
            StateVisuals.I.Apply(state);
            PlayerController.I.Shake(0.6f, 0.4f);
            Sfx.I.SetSong(0.7f);
            StartCoroutine(Hud.I.Say("THEO", "The door. {They're in.} Don't look back. Don't look back."));

            var v = Visitor.I;
            v.Spawn("Char_Drowned", "Drowned", 2, 1f, new Vector3(0, 0, -3.6f), 0);
            yield return v.Walk(new Vector3(0, 0, -3.6f), new Vector3(-1.75f, 0, 3.40f), wet: true, 1.2f, 1.3f);
            Sfx.At("groan", v.VoicePos, 0.9f, 0.8f, true);
        }

        /// <summary>
        /// Pins the player to the seat every frame and turns their yaw by the boat's heading
        /// change. DeltaAngle makes a turn from 350 to 10 add +20 instead of -340. The loop runs
        /// until followSeat is cleared or the boat is gone.
        /// </summary>
        IEnumerator FollowSeat()
        {
            var pc = PlayerController.I;
            var boat = RescueBoat.I;
            followSeat = true;
            WorldSetup.Outdoors(true);
            float last = boat != null ? boat.Heading : 0f;
            while (followSeat && boat != null)
            {
                var seat = boat.Seat;
                if (seat) pc.transform.position = seat.position;
                float h = boat.Heading;
                pc.AddYaw(Mathf.DeltaAngle(last, h));
                last = h;
                yield return null;
            }
        }

        IEnumerator BoatEpilogue()
        {
            var pc = PlayerController.I;
            var boat = RescueBoat.I;
            // EndEvac runs first. FollowSeat then starts tracking before the boat switches to
            // Away, so the player is carried from the first frame of departure.
            EndEvac();
            InputBlocked = true;
            pc.frozen = true;
            StartCoroutine(FollowSeat());
            boat.FixLine(false);
            Sfx.At("rope_throw", boat.BowPoint, 0.7f, 0.8f, maxDist: 20f);

            // Speaker position: 1.6 above the deckhand, or above the boat when there is no
            // deckhand.
            Vector3 crew = boat.Deckhand ? boat.Deckhand.position + Vector3.up * 1.6f : boat.Position + Vector3.up * 1.6f;
            yield return Hud.I.Say("RESCUER",
                evacuated.Count > 0 ? "Got him! That's all of them. {Go!}" : "Got him! {Go, go!}",
                "voice_man", 0.9f, crew);
            boat.Steady = false;
            boat.SetMode(RescueBoat.Mode.Away);
            // Marks the departure time. The wait further down fills only whatever remains of the
            // 15 s after all the dialogue in between.
            float awayAt = Time.time;
            Sfx.I.SetSong(0.25f);
            Sfx.I.SetFlow(0.25f);
            Sfx.I.SetDrone(0.2f);
            InputBlocked = false;
            yield return Quiet(1.5f);

            FiguresInWindow();
            boat.Aim(RescueBoat.WindowAim);
            yield return Quiet(1.2f);
            // Input is blocked only while the scripted camera turn runs, then released.
            InputBlocked = true;
            yield return pc.LookAt(RescueBoat.WindowAim, 2.2f);
            InputBlocked = false;
            yield return Hud.I.Say("THEO", "They're standing in my window. Not moving. {Watching us go.}");

            // For each evacuated guest, the camera turns to their head unless GuestHead returns
            // zero, which is treated as having no head point. Edith and Walt have their own lines;
            // any other guest gets the shared line.
            foreach (string id in evacuated)
            {
                Vector3 at = StateVisuals.I.GuestHead(id);
                if (at != Vector3.zero)
                {
                    InputBlocked = true;
                    yield return pc.LookAt(at, 0.9f);
                    InputBlocked = false;
                }
                string line = id == "Edith" ? "I left my good coat in there. Fifty years in that flat, and I'm thinking about a coat."
                    : id == "Walt" ? "Forty years on that corner. ...Let it have it."
                    : "Keep that engine going. I can still hear them.";
                yield return Hud.I.Say(id.ToUpper(), line, GuestVoice(id), 1f, StateVisuals.I.GuestHead(id));
            }

            // If no guests were evacuated, Theo speaks for himself instead of the guest loop.
            if (evacuated.Count == 0)
                yield return Hud.I.Say("THEO", "Nobody else. Just me.");

            boat.Aim(null);
            yield return Quiet(2f);
            while (Time.time - awayAt < 15f) yield return null;

            yield return Hud.I.Say("RESCUER", "You held that door a long time. ...Anyone in the city? {Someone waiting for you?}", "voice_man", 0.9f, crew);

            // opts and keys are parallel lists, and the index from Choose selects both. The first
            // option follows this priority: promisedAva, then call4, then any of call2–4, then
            // none. "None" is always the second option. With promisedAva false, no call4 and call2
            // set, the key is "dead".
            var opts = new List<string>();
            var keys = new List<string>();
            bool heard = state.Has("call2") || state.Has("call3") || state.Has("call4");
            if (state.promisedAva)
            {
                opts.Add("\"My daughter. Ava. Across the river. I promised her I'd come.\"");
                keys.Add("promise");
            }
            else if (state.Has("call4"))
            {
                opts.Add("\"My daughter's across the river. I told her to stay put.\"");
                keys.Add("stay");
            }
            else if (heard)
            {
                opts.Add("\"My daughter. Across the river. The line went dead.\"");
                keys.Add("dead");
            }
            else
            {
                opts.Add("\"My daughter. I... didn't pick up when she called.\"");
                keys.Add("missed");
            }
            opts.Add("\"No. Nobody.\"");
            keys.Add("none");
            int pick = 0;
            yield return Hud.I.Choose(opts, r => pick = r, null);
            string key = keys[pick];
            // If SpokenPart returns null, Theo says nothing before the rescuer replies.
            string resp = SpokenPart(opts[pick]);
            if (resp != null) yield return Hud.I.Say("THEO", resp);
            // The pause is longer after "none" than after any of the daughter answers.
            yield return Quiet(key == "none" ? 1.4f : 0.9f);

            // The rescuer's reply matches the chosen key; "none" falls to the default.
            switch (key)
            {
                case "promise":
                    yield return Hud.I.Say("RESCUER", "Across? ...There's a boat going over at first light. No promises about what's on the other side.", "voice_man", 0.9f, crew);
                    break;
                case "stay":
                    yield return Hud.I.Say("RESCUER", "Then she did what you told her. That's something. There's a boat going over at first light.", "voice_man", 0.9f, crew);
                    break;
                case "dead":
                    yield return Hud.I.Say("RESCUER", "Lines are down all over. Doesn't mean anything. There's a boat going over at first light.", "voice_man", 0.9f, crew);
                    break;
                case "missed":
                    yield return Hud.I.Say("RESCUER", "Then you've got something to tell her. There's a boat going over at first light.", "voice_man", 0.9f, crew);
                    break;
                default:
                    yield return Hud.I.Say("RESCUER", "...Alright. Keep your head down. It's a long way to dry ground.", "voice_man", 0.9f, crew);
                    break;
            }
            InputBlocked = true;
            // Turns the view toward a point far ahead of the boat: 15 across and 250 along z, at
            // height 4.
            yield return pc.LookAt(new Vector3(boat.Position.x + 15f, 4.0f, boat.Position.z + 250f), 3f);
            InputBlocked = false;
            // Theo's closing line also follows the chosen key.
            switch (key)
            {
                case "promise": yield return Hud.I.Say("THEO", "First light, then. {I keep this one.}"); break;
                case "stay":    yield return Hud.I.Say("THEO", "First light. I'm coming, Ava-bean."); break;
                case "dead":    yield return Hud.I.Say("THEO", "Then I'm on it."); break;
                case "missed":  yield return Hud.I.Say("THEO", "...I'll be on it. This time I'll pick up."); break;
                default:        yield return Hud.I.Say("THEO", "...Ava."); break;
            }
            // All music layers are set to zero before the end card.
            Sfx.I.SetSong(0f);
            Sfx.I.SetStreetSong(0f);
            Sfx.I.SetDrone(0f);
            Sfx.I.SetClock(0f);
            yield return EndCard();
        }

        /// <summary>
        /// Places two figures on either side of the sill, at x -2.65 and -0.90. The second is the
        /// TurnedCandidate guest at stage 3. If that returns "Drowned", another Drowned is placed
        /// at stage 2 and 0.05 further out. The main Visitor model is moved to the sill's centre.
        /// </summary>
        void FiguresInWindow()
        {
            var v = Visitor.I;
            v.SpawnExtra("Char_Drowned", "Drowned", 2, new Vector3(-2.65f, 0, 3.55f), 0);
            string id = TurnedCandidate();
            if (id != "Drowned")
                v.SpawnExtra("Char_" + id, id, 3, new Vector3(-0.90f, 0, 3.55f), 0);
            else
                v.SpawnExtra("Char_Drowned", "Drowned", 2, new Vector3(-0.90f, 0, 3.60f), 0);
            if (Visitor.I.model)
            {
                Visitor.I.model.transform.position = new Vector3(-1.75f, 0, 3.50f);
                Visitor.I.model.transform.rotation = Quaternion.identity;
            }
        }

        /// <summary>
        /// Builds the end state directly: night 7, power off, window open, no boards, boat snapped
        /// to its station. benchesUsed and seatOf are cleared first so seating starts fresh. Every
        /// guest at stage 2 or lower counts as evacuated and is seated. The player is then placed
        /// in the seat before BoatEpilogue runs.
        /// </summary>
        IEnumerator BoatEpilogueFromJump()
        {
            InputBlocked = true;
            state.night = 7;
            ApplyWorld(Phase.Night);
            Atmos.I.SetPower(false);
            WindowView.I.SetWater(WindowView.Level(7));
            state.Set("windowOpen");
            state.window = 0;
            StateVisuals.I.Apply(state);

            var boat = RescueBoat.I;
            boat.SetMode(RescueBoat.Mode.Approach);
            boat.SnapToStation();
            benchesUsed = 0;
            seatOf.Clear();
            evacuated.Clear();
            foreach (var q in state.guests)
                if (q.stage <= 2) { evacuated.Add(q.id); SeatInBoat(q.id); }
            Visitor.I.Spawn("Char_Drowned", "Drowned", 2, 1f, new Vector3(-1.75f, 0, 3.40f), 0);
            var pc = PlayerController.I;
            pc.EyeHeight = 0.80f;
            yield return pc.MoveTo(boat.Seat ? boat.Seat.position : boat.Position,
                boat.Seat ? boat.Seat.eulerAngles.y : 0f, 8f, 0.1f, keepDisabled: true);
            yield return Hud.I.Fade(0, 1);
            yield return BoatEpilogue();
        }

        /// <summary>
        /// Spawns Char_&lt;id&gt;, falling back to Char_Drowned, and returns null if both fail.
        /// Colliders, including those on inactive children, are disabled so the figure does not
        /// block movement or raycasts.
        /// </summary>
        GameObject Apparition(Vector3 feet, float yaw, string id = "Drowned", int stage = 2)
        {
            var go = Library.Spawn("Char_" + id) ?? Library.Spawn("Char_Drowned");
            if (go == null) return null;
            go.name = "Apparition";
            go.transform.position = feet;
            go.transform.rotation = Quaternion.Euler(0, yaw, 0);
            Mutation.Apply(go, id, stage, 0.8f);
            foreach (var c in go.GetComponentsInChildren<Collider>(true)) c.enabled = false;
            return go;
        }

        /// <summary>
        /// Creates an unparented, shadowless point light. Callers start it at intensity 0 and ramp
        /// it up; Lunge destroys it.
        /// </summary>
        static Light FaintLight(Vector3 at, Color c, float range, float intensity)
        {
            var l = new GameObject("ApparitionLight").AddComponent<Light>();
            l.type = LightType.Point;
            l.color = c;
            l.range = range;
            l.intensity = intensity;
            l.shadows = LightShadows.None;
            l.transform.position = at;
            return l;
        }

        /// <summary>
        /// Gives the yaw in degrees that faces from one point to the other, with +z as 0 and +x as
        /// 90. From the origin to (1,0,1) the result is 45.
        /// </summary>
        static float YawTo(Vector3 from, Vector3 to)
        {
            return Mathf.Atan2(to.x - from.x, to.z - from.z) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Chooses a HallSpot whose head point, 1.55 up, lies between want and 7.5 from the eye, in
        /// view, with a clear line of sight. bestAngle starts as the minimum dot: 0.5 (about 60°)
        /// when relaxed, 0.72 (about 44°) otherwise. It rises with each accepted spot, so the spot
        /// most directly ahead wins.
        /// </summary>
        bool FlickerSpot(out Vector3 spot, bool relaxed)
        {
            var eye = PlayerController.I.cam.transform;
            Vector3 from = eye.position;
            Vector3 fwd = eye.forward; fwd.y = 0; fwd.Normalize();
            float want = relaxed ? 1.6f : 2.2f;
            spot = Vector3.zero;
            float bestAngle = relaxed ? 0.5f : 0.72f;
            bool found = false;
            foreach (var cand in HallSpots)
            {
                Vector3 head = cand + Vector3.up * 1.55f;
                Vector3 to = head - from;
                float dist = to.magnitude;
                float ang = Vector3.Dot(new Vector3(to.x, 0, to.z).normalized, fwd);
                if (dist < want || dist > 7.5f || ang < bestAngle) continue;
                // The linecast stops 0.3 short of the head point, so a surface at the spot itself
                // does not count as blocking.
                if (Physics.Linecast(from, head - to.normalized * 0.3f, int.MaxValue, QueryTriggerInteraction.Ignore)) continue;
                spot = cand;
                bestAngle = ang;
                found = true;
            }
            if (found) return true;

            // Nothing laid out there fits - put her down the corridor ahead, far enough to be
            // worth looking at.
            float far = 4.5f;
            // The fallback is 4.5 ahead, or 0.7 short of a hit within 6. A wall at 3.0 gives 2.3,
            // which is accepted when relaxed (minimum 1.6) and rejected otherwise (minimum 2.4).
            // The spot is at floor height.
            if (Physics.Raycast(from, fwd, out var hit, 6f, int.MaxValue, QueryTriggerInteraction.Ignore))
                far = hit.distance - 0.7f;
            if (far < (relaxed ? 1.6f : 2.4f)) return false;
            spot = new Vector3(from.x, 0, from.z) + fwd * far;
            return true;
        }

        GameObject FlickerFigure(Vector3 spot)
        {
            // The figure stands at the spot, turned to face the camera.
            return Apparition(spot, YawTo(spot, PlayerController.I.cam.transform.position));
        }

        /// <summary>
        /// Stages 3 and above map to 2; lower values pass through unchanged.
        /// </summary>
        static int Mood(int stage) => stage >= 3 ? 2 : stage;

        /// <summary>
        /// Runs a bed night on its own for testing. After the scare it clears the black screen left
        /// by Lunge, resets the eye height, and teleports the player to a fixed spot facing 270.
        /// </summary>
        IEnumerator DebugBedRun(int n)
        {
            yield return LieDown(n, state.IsUsed("dis:Bed"));
            debugBed = false;
            yield return BedScare(n);
            yield return new WaitForSeconds(1.5f);
            Hud.I.SetFadeAlpha(0);
            PlayerController.I.EyeHeight = 1.58f;
            PlayerController.I.Teleport(new Vector3(-2.65f, 0.05f, -2.35f), 270f, 0f);
            InputBlocked = false;
        }

        /// <summary>
        /// Nights 2, 4 and 6 end in a Lunge. Night 3 is a false alarm. Any other value plays
        /// nothing.
        /// </summary>
        IEnumerator BedScare(int n)
        {
            var pc = PlayerController.I;
            Vector3 feet = pc.transform.position;
            switch (n)
            {
                case 2:
                    yield return Quiet(1.4f);
                    Sfx.At("wood_creak", new Vector3(-1.6f, 0.4f, -0.95f), 0.6f, 0.7f, false, 10f);
                    yield return Quiet(1.0f);
                    // Turns the player in place; the feet position is unchanged.
                    yield return pc.MoveTo(feet, 64f, -14f, 1.1f, keepDisabled: true);
                    {
                        Vector3 at = new Vector3(-2.35f, 0, -1.25f);
                        var fig = Apparition(at, YawTo(at, pc.cam.transform.position), "Drowned", 2);
                        Vector3 eye = at + new Vector3(-0.45f, 1.50f, -0.2f);
                        var l = FaintLight(eye, new Color(0.55f, 0.75f, 0.7f), 1.6f, 0);
                        const float Keep = 2.2f;
                        // The glow rises from 0 to 0.7 over 2.2 s. It is shown even if the figure
                        // failed to spawn.
                        for (float k = 0; k < Keep; k += Time.deltaTime)
                        {
                            l.intensity = Mathf.Lerp(0, 0.7f, k / Keep);
                            yield return null;
                        }
                        Sfx.At("breath_wet", at + Vector3.up * 1.5f, 0.7f, 0.9f, false, 8f);
                        yield return Quiet(1.0f);
                        yield return Lunge(fig, l, 0.55f);
                    }
                    break;
                case 3:
                    yield return Quiet(1.6f);
                    Sfx.At("wood_creak", new Vector3(-1.6f, 0.4f, -0.95f), 0.5f, 0.75f, false, 10f);
                    yield return Quiet(1.2f);
                    yield return pc.MoveTo(feet, 66f, -8f, 1.2f, keepDisabled: true);
                    yield return Quiet(2.2f);
                    yield return Hud.I.Say("THEO", "Nothing. ...Nothing. Go to sleep, Theo.");
                    yield return pc.MoveTo(feet, 90, -70, 1, keepDisabled: true);
                    yield return Quiet(1.0f);
                    break;
                case 4:
                    Sfx.At("water_drip", pc.cam.transform.position + Vector3.up * 0.3f, 0.7f, 1.0f, false, 6f);
                    yield return Quiet(1.3f);
                    Sfx.At("water_drip", pc.cam.transform.position + Vector3.up * 0.3f, 0.8f, 0.95f, false, 6f);
                    {
                        // Projects the camera's forward direction onto the plane y = 2.5, with
                        // forward.y floored at 0.3. With the eye at 0.8 and forward.y 0.5, the
                        // spot is 3.4 along and lands at 2.5. When looking level, the spot stays
                        // at eye height 5.67 ahead.
                        Vector3 eye = pc.cam.transform.position;
                        Vector3 a0 = pc.cam.transform.forward;
                        float down = Mathf.Max(0.3f, a0.y);
                        float plane = 2.5f;
                        Vector3 spot = eye + a0 * ((plane - eye.y) / down);
                        var fig = Apparition(Vector3.zero, 0, "Drowned", 2);
                        if (fig != null)
                        {
                            // Tips the figure flat with a 90° x-rotation, then offsets it so its
                            // head, 1.55 up locally, sits at the spot.
                            fig.transform.rotation = Quaternion.Euler(90, YawTo(spot, new Vector3(-4.5f,0,-2.3f)), 0);
                            fig.transform.position = spot - fig.transform.rotation * (Vector3.up * 1.55f);
                        }
                        var l = FaintLight(spot + Vector3.down * 0.45f, new Color(0.5f, 0.7f, 0.68f), 1.4f, 0);
                        const float Keep = 3.2f;
                        for (float k = 0; k < Keep; k += Time.deltaTime)
                        {
                            l.intensity = Mathf.Lerp(0, 0.55f, k / Keep);
                            yield return null;
                        }
                        yield return Quiet(0.6f);
                        yield return Lunge(fig, l, 0.42f);
                    }
                    break;
                case 6:
                    Sfx.At("wood_creak", feet + new Vector3(1.4f, 0.4f, 0), 0.55f, 0.6f, false, 8f);
                    yield return Quiet(1.4f);
                    yield return pc.MoveTo(feet, 90f, -14f, 1.2f, keepDisabled: true);
                    {
                        string who = "Drowned"; int stage = 2;
                        // The first guest at stage 1 or above appears, shown at stage 2 or higher.
                        // If there is none, a Drowned figure appears and breathes instead of
                        // speaking.
                        foreach (var q in state.guests) if (q.stage >= 1) { who = q.id; stage = Mathf.Max(2, q.stage); break; }
                        Vector3 at = new Vector3(-2.75f, 0, -2.3f);
                        var fig = Apparition(at, YawTo(at, pc.cam.transform.position), who, stage);
                        Vector3 eye = at + new Vector3(-0.5f, 1.4f, 0);
                        var l = FaintLight(eye, new Color(0.55f, 0.72f, 0.7f), 1.5f, 0);
                        for (float k = 0; k < 2f; k += Time.deltaTime) { l.intensity = Mathf.Lerp(0, 0.65f, k / 2f); yield return null; }
                        if (who != "Drowned")
                            yield return Hud.I.Say(who.ToUpper(), "...Theo. Come and see the water.", GuestVoice(who), 0.82f, at + Vector3.up * 1.5f);
                        else
                            Sfx.At("breath_wet", at + Vector3.up * 1.5f, 0.7f, 0.85f, false, 8f);
                        yield return Quiet(0.8f);
                        yield return Lunge(fig, l, 0.5f);
                    }
                    break;
            }
        }

        /// <summary>
        /// Over 0.20 s with SmoothStep, the figure's root moves by the head's offset, so its head
        /// travels to stopAt in front of the camera and 0.05 below. Because only the offset is
        /// applied, tipped figures work too. The scream fires once, when the head comes within 1.2
        /// of the camera, or at the end if it never did. The glow and its intensity are pulled
        /// toward the head.
        /// </summary>
        IEnumerator Lunge(GameObject fig, Light glow, float stopAt)
        {
            var cam = PlayerController.I.cam.transform;
            Sfx.Play("scare_sting", 0.45f, 1f);
            if (fig)
            {
                Vector3 head0 = fig.transform.position + fig.transform.rotation * (Vector3.up * 1.55f);
                Vector3 head1 = cam.position + cam.forward * stopAt + cam.up * -0.05f;
                Vector3 root0 = fig.transform.position;
                bool screamed = false;
                for (float k = 0; k < 0.20f; k += Time.deltaTime)
                {
                    float a = Mathf.SmoothStep(0, 1, k / 0.20f);
                    fig.transform.position = root0 + (head1 - head0) * a;
                    var cur = head0 + (head1 - head0) * a;
                    if (!screamed && Vector3.Distance(cur, cam.position) <= 1.2f)
                    {
                        Sfx.Play("scare_scream", 0.95f);
                        screamed = true;
                    }
                    if (glow)
                    {
                        glow.transform.position = Vector3.Lerp(glow.transform.position, head1 - cam.forward * 0.25f, a);
                        glow.intensity = Mathf.Lerp(glow.intensity, 1.4f, a);
                    }
                    yield return null;
                }
                fig.transform.position = root0 + (head1 - head0);
                if (!screamed) Sfx.Play("scare_scream", 0.95f);
            }
            yield return new WaitForSeconds(0.12f);
            // Leaves the screen fully black. Callers such as DebugBedRun clear it afterwards.
            Hud.I.SetFadeAlpha(1f);
            PlayerController.I.Shake(0.6f, 0.3f);
            if (fig) Object.Destroy(fig);
            if (glow) Object.Destroy(glow.gameObject);
        }
    }
}
