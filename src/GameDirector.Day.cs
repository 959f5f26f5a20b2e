/*
 * Runs the daytime half of each night cycle: the scripted intro for day n, the phone ring and
 * Ava's calls, the radio broadcasts, talking to or throwing out guests, guests' passing remarks,
 * and debug entry points. DayIntro records baselines, plays reminder lines whose repeat conditions
 * compare against those baselines, waits for DayProblems, then starts the ring, guest chatter and
 * neighbour coroutines to run alongside play. PhoneRing and PhoneUse share the phoneRinging and
 * ringing fields: the ring loop sets them and answering clears them. Progress is kept as string
 * flags through state.Set and state.Has, such as "call"+n, "missed"+n, "radio"+n and "linedead".
 * Guest remarks go from GuestReact to ReactLater, which waits for a QuietMoment before speaking.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Waterline
{
    /// <summary>
    /// The whole game in one place. Owns the state machine, the days, the call, the radio, the guests.
    /// Everything is coroutines because this game is mostly people talking to each other.
    /// </summary>
    public partial class GameDirector : MonoBehaviour
    {
        // ---------- The day -------------------------------------------------------------
        IEnumerator DayIntro(int n)
        {
            // Baselines taken before any prompt, so the reminder conditions below can tell whether
            // the player has acted since the day began. For example, on day 3 boarding the door
            // once makes state.door differ from door0, and the reminder stops.
            int door0 = state.door, window0 = state.window;
            // Search count baseline for the day-2 cabinet reminder.
            int searched = Searches();
            yield return new WaitForSeconds(2.5f);

            // The mirrorN3 branch is reached only when mirrorRig is already set, because a missing
            // rig sends day 4 to MirrorIntro first.
            if (n == 4 && !state.Has("mirrorRig"))
                yield return MirrorIntro();
            else if (n == 4 && state.Has("mirrorN3"))
            {
                // The knock comes from the radiator position and is followed by a pause, so the
                // line that explains it lands after the sound.
                Sfx.At("pipe_knock_33", RadiatorPos, 0.9f, 1f, false, 14f);
                yield return Pause(3.4f);
                yield return Muse("THEO", "Three and three. Hollis is up. The {mirror} is still taped to the broom handle.");
            }

            // the player can do these in any order. the muse repeats until they do
            if (n == 2)
                yield return Muse("THEO", "A whole day of rain. River Street's still flooded.");
            // The reminder condition stays true while nothing new has been searched and actions
            // remain. When actionsLeft reaches 0 it ends even if the cabinets were never opened.
            if (n == 2)
                yield return Muse("THEO", "If this keeps up, I need to know what we've got. The {cabinets}, before it gets dark.", null, 1f, null,
                    () => Searches() == searched && state.actionsLeft > 0);
            // Same pattern, keyed on the door value. Any change to state.door since the start of
            // the day ends it.
            if (n == 3)
                yield return Muse("THEO", "I kept hearing footsteps on the stairs. I need {boards} across that door.", null, 1f, null,
                    () => state.door == door0 && state.actionsLeft > 0);
            // Day 4 repeats the door prompt against its own door0 baseline, so boards added on day
            // 3 do not count.
            if (n == 4)
                yield return Muse("THEO", "I don't trust the lock anymore. More {boards} on the door while there's light.", null, 1f, null,
                    () => state.door == door0 && state.actionsLeft > 0);
            if (n == 5)
                yield return Muse("THEO", "Three months. I keep picking up the phone. Still nothing.");
            // The day-6 condition only watches the window. The spoken mention of the door has no
            // condition of its own.
            if (n == 6)
                yield return Muse("THEO", "Waterspouts over the river all week. Better {board up the window}, and reinforce the door.", null, 1f, null,
                    () => state.window == window0 && state.actionsLeft > 0);
            if (n == 7)
            {
                // This line is added only if the player signalled the rescue boat earlier.
                if (Signaled) yield return Muse("THEO", "They said they'd be back {tonight}.");
                yield return Muse("THEO", "The water is one floor below us.");
                // Unlike the other days, this reminder holds until planks reach 0 or actions run
                // out, so it asks for every board, not just one.
                yield return Muse("THEO", "There's nowhere higher to go. Every {board} I have goes on that door.", null, 1f, null,
                    () => state.planks > 0 && state.actionsLeft > 0);
            }
            // Only the first guest at stage 3 or higher gets the warning. The break keeps it to
            // one prompt even if several have turned.
            foreach (var g in state.guests)
                if (g.stage >= 3)
                {
                    // The prompt's condition is IsGuest, so it keeps repeating until that guest is
                    // no longer in the flat.
                    yield return Muse("THEO", g.id + " is standing at the window again. {I have to make " + (g.id == "Edith" ? "her" : "him") + " leave.}", null, 1f, null,
                        () => state.IsGuest(g.id));
                    break;
                }

            // DayProblems is awaited, so the phone, chatter and neighbours below start only after
            // it finishes.
            yield return DayProblems(n);

            // The phone rings only on days 1 to 4, and only if that day's call has not been
            // answered, since PhoneUse sets "call"+n on answer. These coroutines are started
            // rather than awaited, so play continues while they run.
            if (n <= 4 && !state.Has("call" + n))
                StartCoroutine(PhoneRing(n));
            StartCoroutine(GuestDayChatter(n));
            // Neighbour visits happen only on days 2 and 4.
            if (n == 2 || n == 4)
                StartCoroutine(Neighbours(n));
        }

        /// <summary>
        /// Fades out the ring clip currently playing. Clearing the reference stops a second call
        /// from fading the same clip again.
        /// </summary>
        void StopRing()
        {
            if (ringing) StartCoroutine(FadeOutLoop(ringing, 0.05f));
            ringing = null;
        }

        IEnumerator PhoneRing(int n)
        {
            // Day 1 rings sooner, 1.5 s against 3 s on other days.
            yield return new WaitForSeconds(n == 1 ? 1.5f : 3f);
            // Ava is already on the line: don't buzz over the call
            while (PhoneHandset.I != null && PhoneHandset.I.OffHook && phase == Phase.Day)
                yield return null;
            // Rechecked after the waits: the call flag may have been set, or the phase left Day,
            // while this coroutine was waiting.
            if (state.Has("call" + n) || phase != Phase.Day) yield break;
            // While phoneRinging is true, using the phone answers it. PhoneUse clears the flag,
            // and that ends both loops below.
            phoneRinging = true;
            var phone = World.T("Phone");
            // Fallback position used when no "Phone" transform is found.
            Vector3 pos = phone ? phone.position : new Vector3(1.4f, 1.4f, -2.6f);
            // On days 2 and 3 the phone stops after 60 s of accumulated time. Each cycle lasts 3.4
            // s and the limit is checked only at the start of a cycle, so after 17 cycles t is
            // 57.8, an 18th cycle runs, and ringing stops at about 61.2 s.
            float t = 0f, limit = (n == 4 || n == 1) ? 9999f : 60f;  // n.1 and n.4 ring until you answer
            Quaternion rest = phone ? phone.localRotation : Quaternion.identity;
            while (phoneRinging && t < limit && phase == Phase.Day)
            {
                // A new clip is played each cycle and kept in ringing, so StopRing can fade
                // whichever cycle is playing.
                ringing = Sfx.At("phone_ring", pos, 0.9f, 1f, false, 16f);
                float w = 0f;
                // The inner loop ends early the moment phoneRinging is cleared, so answering cuts
                // the cycle short.
                while (w < 3.4f && phoneRinging)    // ring-ring-pause
                {
                    w += Time.deltaTime; t += Time.deltaTime;
                    // the receiver jiggles on its cradle while it rings
                    if (phone) phone.localRotation = rest * Quaternion.Euler(0, 0, w < 1.8f ? Mathf.Sin(w * 70f) * 3.5f : 0f);
                    yield return null;
                }
            }
            // Restores the resting rotation, whichever way the loop ended.
            if (phone) phone.localRotation = rest;
            // If the flag is still set here, the ring ran out or the phase changed without an
            // answer, so that day is recorded as missed.
            if (phoneRinging) { phoneRinging = false; state.Set("missed" + n); }
        }

        /// <summary>The whole call, end to end. E on the set after the ring.</summary>
        IEnumerator PhoneUse()
        {
            int n = state.night;
            // A dead call happens when the phone is answered while nightCall is set. It does not
            // set "call"+n, so it does not count as the day's call.
            bool answer = phoneRinging, dead = answer && nightCall;
            if (answer) { phoneRinging = false; StopRing(); if (!dead) state.Set("call" + n); }
            // Input stays blocked from pickup through hang-up, across every branch.
            InputBlocked = true;
            // Lifting the handset plays louder when answering a ring than when just picking up.
            yield return PickUpPhone(answer ? 0.8f : 0.6f);

            // Branch order matters: the night call wins over a normal answer. Unanswered use on
            // night 5 or later, or after the line died, gives silence; before that it gives a busy
            // line.
            if (dead) yield return NightCallAva();
            else if (answer) { yield return Call(n); if (phase == Phase.Day) GuestReact("phone"); }
            else if (n >= 5 || state.Has("linedead"))
            {
                Sfx.Play("phone_dead", 0.6f);
                yield return Hud.I.Say("THEO", "No dial tone. Nothing.");
            }
            else
            {
                Sfx.Play("phone_dead", 0.4f, 1.3f);
                yield return Hud.I.Say("THEO", "Busy again. I can't get through.");
            }
            yield return HangUpPhone();
            InputBlocked = false;
        }

        IEnumerator PickUpPhone(float vol)
        {
            var pc = PlayerController.I;
            var p = PhoneHandset.I;
            // The player is moved only when a stand point exists and they are more than 0.2 m away
            // horizontally, turned more than 10 degrees off, or pitched more than 10 degrees from
            // 6.
            if (pc != null && p != null && p.StandPoint(pc.transform.position.y, out var sp, out float yaw))
            {
                // Height is zeroed so a vertical offset alone does not trigger the walk.
                Vector3 d = pc.transform.position - sp; d.y = 0;
                float turn = Mathf.Abs(Mathf.DeltaAngle(pc.Yaw, yaw));
                if (d.magnitude > 0.2f || turn > 10f || Mathf.Abs(pc.Pitch - 6f) > 10f)
                    yield return pc.MoveTo(sp, yaw, 6f, Mathf.Clamp(0.25f + d.magnitude * 0.35f, 0.3f, 0.8f));
            }
            Sfx.Play("phone_pickup", vol);
            // Without a handset object, a fixed half-second wait stands in for the lift animation.
            if (p != null) yield return p.Lift(0.7f);
            else yield return new WaitForSeconds(0.5f);
        }

        IEnumerator HangUpPhone()
        {
            var p = PhoneHandset.I;
            // The hang-up sound is played here directly only when there is no handset to animate.
            if (p != null) yield return p.HangUp(0.6f);
            else Sfx.Play("phone_hangup", 0.6f);
        }

        /// <summary>
        /// Short helpers giving Ava and Theo their fixed speaker names and voices.
        /// </summary>
        IEnumerator Ava(string text, float pitch = 1f) => Hud.I.Say("AVA", text, "voice_girl", pitch);
        IEnumerator Theo(string text) => Hud.I.Say("THEO", text);

        IEnumerator Call(int n)
        {
            // Only nights 1 to 4 have a call. Any other n plays nothing.
            switch (n)
            {
                case 1:
                    yield return Ava("Dad? It's pouring here too. Mom says the basement's taking water.");
                    yield return Theo("Stay upstairs, okay? It'll pass. It's just rain, {Ava-bean}.");
                    yield return Ava("Don't call me that. I'm fourteen.");
                    yield return Ava("Call me tomorrow?");
                    yield return Theo("Every day. Promise.");
                    break;
                case 2:
                    yield return Ava("Dad, our street is a river. Mom's carrying everything upstairs.");
                    yield return Theo("Good. Help her. Stay high.");
                    yield return Ava("When this is over, can I stay at yours for a while? You've got the view.");
                    yield return Theo("Deal. You can watch the boats.");
                    break;
                case 3:
                    yield return Ava("Dad? The {bridge} is gone. I saw it on the news. How are you gonna get here?");
                    yield return Theo("There are other bridges, Ava-bean. I'll figure it out.");
                    yield return Ava("...You called me Ava-bean again.");
                    yield return Hud.I.Say("JEN", "Theo, it's Jen. Don't make her promises you can't keep. We're okay on the third floor.", "voice_woman");
                    yield return Hud.I.Say("JEN", "There are people in boats outside. They're {singing}. Don't open your door to anyone.", "voice_woman");
                    break;
                case 4:
                    yield return Ava("Dad? The water's on our stairs now. Mom says we have to go up to the roof.");
                    yield return Ava("Are you coming? Tell me you're coming.");
                    // c defaults to 0, so the promise is the outcome unless the choice callback
                    // reports the second option.
                    int c = 0;
                    yield return Hud.I.Choose(new[] { "\"I'll come for you. I promise.\"",
                                                      "\"Stay with your mom. Stay safe.\"" },
                                              r => c = r);
                    if (c == 0)
                    {
                        // promisedAva is the flag that EndingRun case 1 also sets directly, so it
                        // feeds the ending.
                        state.promisedAva = true;
                        yield return Theo("I'll come for you, Ava-bean. The second the water goes down. I promise.");
                        yield return Ava("Okay. Okay. I'll wait for you.");
                    }
                    else
                    {
                        yield return Theo("Stay with your mom. Stay high. Stay safe.");
                        yield return Ava("...That's not what I asked, Dad.");
                    }
                    yield return Ava("Dad? I can't hear you, the line's—");
                    Sfx.Play("phone_dead", 0.8f);   // the cut is the line dying: her voice stays clean
                    // "linedead" makes every later unanswered use of the phone play the
                    // no-dial-tone branch in PhoneUse.
                    state.Set("linedead");
                    yield return new WaitForSeconds(1f);
                    yield return Theo("Ava? {Ava!}");
                    break;
            }
        }

        // ---------- The radio ------------------------------------------------------------
        IEnumerator RadioBroadcast()
        {
            int n = state.night;
            var t = World.T("Radio");
            // The radio's voices are placed 0.2 m above the set, or at the world origin if no
            // "Radio" transform exists.
            Vector3 pos = t ? t.position + Vector3.up * 0.2f : Vector3.zero;
            // Input is blocked for the whole broadcast and released only after the last line.
            InputBlocked = true;
            // The flag is set before any line plays, so the broadcast counts as heard even if the
            // coroutine is stopped partway.
            state.Set("radio" + n);
            Sfx.At("radio_static", pos, 0.35f, 1f, false, 10f);

            switch (n)
            {
                case 1:
                    yield return Hud.I.Say("RADIO", "...WGHV, Grayhaven. Two inches an hour, and the storm drains on River Street are {overwhelmed}.", "voice_man", 1.1f, pos);
                    yield return Hud.I.Say("RADIO", "Flash flood warning until midnight. Stay off the roads, and expect {power outages} on the east side.", "voice_man", 1.1f, pos);
                    break;
                case 2:
                    yield return Hud.I.Say("RADIO", "...City Hall asks residents to stay home. Check your supplies of {bottled water and canned food}...", "voice_man", 1.1f, pos);
                    yield return Hud.I.Say("RADIO", "...the Ashwell is at a record height. The Weather Service says the rain will {not} let up this week...", "voice_man", 1.1f, pos);
                    yield return Hud.I.Say("RADIO", "...residents report the floodwater is... salty? We're... we're checking that...", "voice_man", 1.1f, pos);
                    break;
                case 3:
                    yield return Hud.I.Say("DEZ", "This is KD1-WTR, Dez, eighth floor of the Wakefield. If anyone's hearing this...", "voice_young_man", 1f, pos);
                    yield return Hud.I.Say("DEZ", "There's something walking on the stairs below seven. {Wet steps}. Lots of them. Don't open your doors.", "voice_young_man", 1f, pos);
                    break;
                case 4:
                    yield return Hud.I.Say("RADIO", "...emergency broadcast. Water is spilling over the Ashwell Dam. Residents below the {fourth floor}, move to higher ground...", "voice_man", 1.1f, pos);
                    // Dez's follow-up broadcast is skipped when Dez is living in the flat as a
                    // guest. The same check applies on night 5.
                    if (state.dez != Fate.Guest)
                        yield return Hud.I.Say("DEZ", "Dez again. The robe people are on the stairs, door to door, handing out food. {Don't take it.}", "voice_young_man", 1f, pos);
                    Sfx.At("radio_static", pos, 0.4f, 1.2f, false, 10f);
                    yield return Hud.I.Say("RADIO", "...Rescue Four, river unit... working the blocks north of the Ashwell after dark... survivors, {show a light}...", "voice_man", 0.95f, pos);
                    yield return Hud.I.Say("THEO", "Rescue. Someone's still out there. {With boats.}");
                    break;
                case 5:
                    // The song level is raised only for the chanting line and set back to 0
                    // straight after it.
                    Sfx.I.SetSong(0.35f);
                    yield return Hud.I.Say("VOICE", "...the Tide is kind... open your windows... let it in...", "voice_woman_chant", 0.8f, pos);
                    if (state.dez != Fate.Guest)
                        yield return Hud.I.Say("DEZ", "They're on every frequency now. The {Song}. It's kind of... warm. Isn't it warm?", "voice_young_man", 0.92f, pos);
                    Sfx.I.SetSong(0f);
                    Sfx.At("radio_static", pos, 0.45f, 1.2f, false, 10f);
                    yield return Hud.I.Say("RADIO", "...Rescue Four... seven pulled off the Mercer Street roofs... we answer {every light} we see...", "voice_man", 0.95f, pos);
                    break;
                case 6:
                    yield return Hud.I.Say("RADIO", "...Rescue Four. Tonight we work River Street, the top floors. {Show us a light} from your window...", "voice_man", 0.95f, pos);
                    Sfx.I.SetSong(0.45f);
                    yield return Hud.I.Say("VOICE", "...{Theo Brennan}...", "voice_wrong", 0.8f, pos);
                    yield return Hud.I.Say("THEO", "It said my name. I'm turning it off.");
                    Sfx.I.SetSong(0f);
                    break;
                case 7:
                    if (Signaled)
                    {
                        yield return Hud.I.Say("RADIO", "Rescue Four to the top floor on River Street, the one with the light. Tonight, after dark, {as close as the current lets us}.", "voice_man", 0.95f, pos);
                        yield return Hud.I.Say("RADIO", "Be at that window. Have it clear. We'll throw you a line.", "voice_man", 0.95f, pos);
                    }
                    else
                        yield return Hud.I.Say("RADIO", "...Rescue Four, last sweep of River Street tonight... anyone up there, {show us a light}...", "voice_man", 0.95f, pos);
                    Sfx.I.SetSong(0.5f);
                    yield return Hud.I.Say("VOICE", "...the last floor... the last floor... we are on the last floor...", "voice_wrong", 0.85f, pos);
                    Sfx.I.SetSong(0f);
                    break;
                // Any night outside 1 to 7 falls here, not only night 8.
                default:  // night 8
                    yield return Hud.I.Say("RADIO", "...Coast Guard cutter Halvorsen. If anyone can hear this... the water is {going down}...", "voice_man", 1f, pos);
                    yield return Hud.I.Say("RADIO", "...survivors, signal from your windows. We are coming...", "voice_man", 1f, pos);
                    break;
            }
            InputBlocked = false;
            // Guest reactions to the radio happen only during the Day phase.
            if (phase == Phase.Day) GuestReact("radio");
        }

        // ---------- People at the windows -------------------------------------------------
        IEnumerator GuestTalk(string id)
        {
            var g = state.GetGuest(id);
            // An id that is not a current guest does nothing.
            if (g == null) yield break;
            string sp = id.ToUpper();
            // Edith gets the old woman's voice, Walt the man's, and every other guest the young
            // man's.
            string voice = id == "Edith" ? "voice_old_woman" : id == "Walt" ? "voice_man" : "voice_young_man";
            Vector3 head = StateVisuals.I.GuestHead(id);

            // A guest at stage 3 or higher cannot be talked to. By day the player may expel them,
            // passing turned as true; at night this only shows the narration.
            if (g.stage >= 3)
            {
                Sfx.At("breath_wet", head, 0.8f, 1f, false, 18f);
                yield return Hud.I.Say("", id + " doesn't answer. Something moves under " + (id == "Edith" ? "her" : "his") + " sleeves.");
                if (phase == Phase.Day)
                {
                    int c = 0;
                    yield return Hud.I.Choose(new[] { "Make " + (id == "Edith" ? "her" : "him") + " leave", "Leave it" }, r => c = r);
                    if (c == 0) yield return Expel(id, true);
                }
                yield break;
            }
            // The menu is built to match the situation. With everything offered it reads: sick
            // decision, Talk, sweet, Ask to leave, Never mind.
            var opts = new List<string> { "Talk" };
            // Index 1 puts the sweet option straight after Talk. If the sick option is then
            // inserted at 0, the sweet option shifts to index 2.
            if (CanGiveSweet(g)) opts.Insert(1, "Give her something sweet (1 supply)");
            if (SickDecisionOpen && SickGuest() == g) opts.Insert(0, "\"You're getting worse, " + id + ".\" (decide what to do)");
            if (phase == Phase.Day) opts.Add("Ask " + id + " to leave");
            opts.Add("Never mind");
            int c2 = 0;
            yield return Hud.I.Choose(opts, r => c2 = r);
            // The choice is matched by its text, not its index, because the inserts move positions
            // around.
            string pick = opts[c2];
            if (pick.StartsWith("\"You're getting worse")) { yield return SickDecision(g); yield break; }
            if (pick.StartsWith("Give her something sweet")) { yield return GiveSweet(g); yield break; }
            if (pick == "Talk")
            {
                string line = NextTalk(g);
                // From stage 2 the guest's voice pitch drops to 0.85.
                yield return Hud.I.Say(sp, line, voice, g.stage >= 2 ? 0.85f : 1f, head);
                // Called after the line is spoken, so the line can be checked as a request for
                // something sweet.
                NoteSweetAsk(id, line);
            }
            else if (pick.StartsWith("Ask"))
                yield return Expel(id, false);
        }

        IEnumerator Expel(string id, bool turned)
        {
            InputBlocked = true;
            string voice = id == "Edith" ? "voice_old_woman" : id == "Walt" ? "voice_man" : "voice_young_man";
            // A guest who has turned leaves without the protest line.
            if (!turned)
                yield return Hud.I.Say(id.ToUpper(), "You're throwing me out? Into {that}?", voice, 1f, StateVisuals.I.GuestHead(id));
            // The removal and visual refresh happen while the screen is faded out, so the guest
            // vanishes off-screen.
            yield return Hud.I.Fade(1f, 0.8f);
            Sfx.Play("deadbolt", 0.8f);
            Sfx.Play("door_open", 0.8f);
            yield return new WaitForSeconds(1.4f);
            Sfx.Play("door_slam", 0.6f);
            // The guest is recorded as Expelled, then StateVisuals is reapplied from the updated
            // state.
            state.RemoveGuest(id, Fate.Expelled);
            StateVisuals.I.Apply(state);
            yield return new WaitForSeconds(0.6f);
            yield return Hud.I.Fade(0f, 0.8f);
            yield return Hud.I.Say("THEO", turned
                ? id + " went down the stairs. I could hear those wet footsteps long after I shut the door."
                : id + " is gone. I locked the door behind " + (id == "Edith" ? "her" : "him") + ".");
            InputBlocked = false;
        }

        // debug hooks for testing the end of a night
        public void DebugEngage() { if (visitorWaiting) doorEngaged = true; else if (finaleActive) finaleDoorUsed = true; else if (state != null && state.night >= 8) epilogueDoor = true; }
        /// <summary>
        /// Debug: sets the window request flag directly.
        /// </summary>
        public void DebugWindow() { windowRequested = true; }
        public void DebugJump(int night)
        {
            // Stops all running sequences and starts a fresh GameLoop from a state built for the
            // given night.
            StopEverything();
            InMenu = false;
            Hud.I.SetCrosshair(true);
            StartCoroutine(GameLoop(DebugHooks.StateForNight(night), false));
        }

        public void DebugEnding(int k)
        {
            // k must be in the range 1 to EndingTests. Anything else is ignored without stopping
            // anything.
            if (k < 1 || k > EndingTests) return;
            StopEverything();
            InMenu = false; paused = false;
            // Clears any pause: the audio listener and time scale are reset so the ending runs at
            // normal speed.
            AudioListener.pause = false; Time.timeScale = 1f;
            Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;
            Hud.I.SetSerif("", ""); Hud.I.SetCrosshair(true);
            StartCoroutine(EndingRun(k));
        }

        IEnumerator EndingRun(int k)
        {
            // Every ending starts from a night-7 state with no guests, everyone alive and no
            // promises. Each case then adds only what that ending needs; 4 and 5 keep this
            // baseline.
            var s = DebugHooks.StateForNight(7);
            s.guests.Clear();
            s.edith = s.walt = s.dez = Fate.Alive;
            s.marenDeal = s.promisedAva = false;
            switch (k)
            {
                case 1: s.promisedAva = true; break;
                case 2: s.AddGuest("Edith", 0); s.AddGuest("Walt", 1); s.Set("call2"); s.Set("call4"); break;
                case 3: s.AddGuest("Dez", 1); s.Set("call2"); break;
                case 6: s.marenDeal = true; break;
            }
            state = s;
            // snapshot is a copy of the state as this test run begins.
            snapshot = s.Clone();
            InGame = true;
            InputBlocked = true;
            Hud.I.SetFadeAlpha(1f);
            yield return Hud.I.Card("ENDING " + k, EndingNames[k], 2.2f);

            // Endings 1 to 4 play the boat epilogue. Endings 5 and above play the flooded room on
            // night 7.
            if (k <= 4)
            {
                // the boat run
                yield return BoatEpilogueFromJump();
                yield break;
            }

            s.night = 7;
            ApplyWorld(Phase.Night);
            Atmos.I.SetPower(false);
            if (WindowView.I) WindowView.I.SetWater(WindowView.Level(7));
            var pc = PlayerController.I;
            pc.frozen = false;
            pc.EyeHeight = 1.58f;
            // Ending 5 starts the player at a different spot and facing than the others, and it is
            // the only one that passes false to TideEnding.
            if (k == 5) pc.Teleport(new Vector3(0f, .05f, -2.9f), 180f, 0f);
            else pc.Teleport(new Vector3(-1.75f, .05f, 2.4f), 0f, 0f);

            yield return Hud.I.Fade(0f, 1f);
            yield return Quiet(0.8f);
            yield return TideEnding(k != 5);
        }

        /// <summary>
        /// Maps a speaker id to a voice clip set. Any id not listed gets the young man's voice.
        /// </summary>
        static string GuestVoice(string id)
            => id == "Edith" ? "voice_old_woman"
             : id == "Walt" || id == "Hollis" ? "voice_man"
             : id == "Maren" ? "voice_maren"
             : id == "Girl" ? "voice_wrong_girl"
             : id == "Ava" ? "voice_girl"
             : "voice_young_man";

        /// <summary>
        /// Guests who can still speak, meaning stage below 3. Empty when there is no state.
        /// </summary>
        List<Guest> TalkingGuests()
        {
            var list = new List<Guest>();
            if (state == null) return list;
            foreach (var g in state.guests)
                if (g.stage < 3) list.Add(g);
            return list;
        }

        /// <summary>
        /// True only by day, with no input block, menu, choice, dialogue or open journal, so a
        /// remark never talks over anything else.
        /// </summary>
        bool QuietMoment => phase == Phase.Day && !InputBlocked && !InMenu && !Hud.I.Choosing
                            && !Hud.I.DialogueShowing && (Journal.I == null || !Journal.I.Open);

        IEnumerator GuestLine(Guest g, string text)
        {
            yield return Hud.I.Say(g.id.ToUpper(), text, GuestVoice(g.id),
                g.stage >= 2 ? 0.88f : 1f, StateVisuals.I.GuestHead(g.id));
            NoteSweetAsk(g.id, text);
        }

        /// <summary>Something just happened to the flat. Maybe one of them says something.</summary>
        public void GuestReact(string action)
        {
            // Phone remarks are limited to one per night through this flag key. Other actions pass
            // null and have no such limit.
            string once = action == "phone" && state != null ? "guestPhoneRemark" + state.night : null;
            // Phone remarks need nights 1 to 4, that night's call answered, and no remark already
            // made that night.
            if (action == "phone" && (state == null || state.night < 1 || state.night > 4 || !state.Has("call" + state.night) || state.Has(once)))
                return;
            var talking = TalkingGuests();
            // There is a 20 s cooldown between remarks, counted from when the last one was
            // scheduled.
            if (talking.Count == 0 || Time.time - lastGuestRemark < 20f) return;
            // Random.value above 0.7 returns early, so roughly 30% of eligible reactions are
            // skipped.
            if (Random.value > 0.7f) return;
            var g = talking[Random.Range(0, talking.Count)];
            string line = ReactionLine(g, action);
            if (line == null) return;
            // The cooldown is stamped now, when the remark is scheduled, even if ReactLater later
            // drops it.
            lastGuestRemark = Time.time;
            StartCoroutine(ReactLater(g, line, once, state.night));
        }

        IEnumerator ReactLater(Guest g, string line, string once = null, int callNight = 0)
        {
            float t = 0f;
            // Waits up to 8 s for a quiet moment. If none comes, the remark is dropped.
            while (!QuietMoment && t < 8f) { t += Time.deltaTime; yield return null; }
            if (!QuietMoment || state.GetGuest(g.id) == null) yield break;
            // The short pause keeps the remark from starting in the same instant a dialogue
            // closes. Quiet is checked again after it.
            yield return new WaitForSeconds(0.4f);
            if (!QuietMoment) yield break;
            // The guest is fetched again because they may have been expelled or turned while
            // waiting. The fresh entry's stage is used for the voice.
            var live = state.GetGuest(g.id);
            if (live == null || live.stage >= 3) yield break;
            if (once != null)
            {
                if (state.night != callNight || state.Has(once)) yield break;  // a late call: nobody comments on a day-old call
                // The once flag is set before speaking, so a second scheduled phone remark that
                // night finds it and stops.
                state.Set(once);
            }
            yield return GuestLine(live, line);
        }

        string ReactionLine(Guest g, string action)
        {
            // Picks one entry from the array uniformly at random.
            string Pick(string[] d) => d[Random.Range(0, d.Length)];
            // Stage 1 or higher counts as sick, stage 2 or higher as sicker.
            bool sick = g.stage >= 1, sicker = g.stage >= 2;
            string id = g.id;

            switch (action)
            {
                case "board-door":
                    // For a sicker guest, board-door, board-window and radio lines ignore who they
                    // are. Search, break and mirror lines still go by identity.
                    if (sicker) return Pick(new[] { "You're nailing us in, Theo. They'll wait.", "Boards. As if the water ever knocked." });
                    if (id == "Edith") return Pick(new[] { "Mind your thumb, dear. My Frank lost a nail doing that in '57.", "That's better. I'll sleep tonight. Well. I'll lie down." });
                    if (id == "Walt") return Pick(new[] { "Stagger them. Two across, one diagonal. Learned that at the shop.",
                        state.night >= 5 ? "That'll hold a man. Not sure what it does against the other thing." : "That'll hold a man. Let's hope that's all that comes up those stairs." });
                    // Any guest other than Edith and Walt falls through to these lines, split by
                    // whether they are sick.
                    return sick ? Pick(new[] { "Good. Keep them out. Keep me... never mind.", "Hammering makes my teeth hurt. Weird." })
                         : Pick(new[] { "Nice. Now we're a fort.", "My uncle would've used screws. Just saying." });
                case "board-window":
                    if (sicker) return "You'll miss the view. It's beautiful at night now.";
                    if (id == "Edith") return Pick(new[] { "I'll miss the view. But I won't miss what's in it.", "There. Now nothing can look in." });
                    if (id == "Walt") return state.night >= 6 ? "Good. Something was watching from the water last night. I'd swear it."
                        : "Good. One good gust and that glass is in your lap.";
                    // From night 6 on, the window remark changes to mention the waterspouts.
                    return state.night >= 6 ? "Shame. The waterspouts were kind of epic." : "Shame. Best seat in the building for the end of the world.";
                case "search":
                    if (id == "Edith") return Pick(new[] { "Anything with sugar in it, dear? My hands shake without it.", "Tea. If you find tea, I'll love you forever." });
                    if (id == "Walt") return Pick(new[] { "Check behind things. People hide the good stuff behind things.", "Count it. Twice. Then we ration." });
                    return sick ? "Not hungry. Just thirsty. All the time." : "If there's batteries, I can get the radio rig going.";
                case "break":
                    if (id == "Edith") return Pick(new[] { "Oh, that was a nice piece. Never mind. Never mind.", "My mother had one just like it." });
                    if (id == "Walt") return Pick(new[] { "Good wood. Shame. Better on the door than under a dead man.", "Pull the nails, don't bend them. We'll need them." });
                    return "Smashing furniture at the end of the world. Honestly? Therapeutic.";
                case "radio":
                    if (sicker) return Pick(new[] { "Turn it up. That's the Song. Listen.", "They're singing for us, Theo." });
                    if (id == "Edith") return state.night <= 2 ? "Turn it down a little, dear. I don't need to hear it twice." : "Turn it down a little, dear. Those voices give me the shivers.";
                    if (id == "Walt") return state.night == 3 ? "That's no station. That's some kid with a ham set. Still. Lock up tonight." : "Same tape, over and over. Nobody's at that station anymore.";
                    return !sick ? "That's not a broadcast. That's a loop. I'd know." : "That hum under the music... you hear it too, right?";
                case "phone":
                    // Phone lines come from PhoneReactionLine, using the current night.
                    return PhoneReactionLine(g, state.night);
                case "mirror":
                    if (id == "Edith") return "Hollis? He fixed my radiator once. Wouldn't take a penny.";
                    if (id == "Walt") return "The old man in 9C? Tough bird. Navy, I think.";
                    // This is the reply from every guest other than Edith and Walt.
                    return "Dude has a better comms setup than me. Cardboard. Respect.";
            }
            // An unknown action returns null, and GuestReact then drops the remark.
            return null;
        }
    }
}
