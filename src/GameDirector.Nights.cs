/*
 * Scripts the night sequence as Unity coroutines. Night(n) starts side routines that depend on the
 * night number, then runs NightBefore and the visit for that night, then NightAfter, an optional
 * wait for Hollis's knock, and bed. Each visit builds a VisitSpec and waits at the door. If the
 * player engages, a list of dialogue options sets an outcome string. The outcome is then resolved
 * with input blocked: the visit changes the shared state, calls StateVisuals.I.Apply so the scene
 * matches, and uses OpenDoor/CloseDoor to animate the front door. The small helpers Quiet, Seq,
 * Both, Ident and Remember let these steps be chained as nested enumerators.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace Waterline
{
    public partial class GameDirector : MonoBehaviour
    {
        // ── door scripting ──

        IEnumerator OpenDoor(float angle = -75f, float dur = 1f)
        {
            var door = World.T("FrontDoor");
            Sfx.Play("deadbolt", 0.8f, 1f, true); yield return new WaitForSeconds(0.35f);
            Sfx.Play("door_open", 0.8f, 1f, true);
            // The deadbolt and open sounds and the 0.35 s pause have already happened by this
            // point, so a missing door still costs that time and makes those sounds.
            if (door == null) yield break;
            // step the player out of the door's swing
            var pc = PlayerController.I;
            if (pc)
            {
                // Horizontal offset from the door to the player. Height is zeroed so that only
                // floor distance decides whether the player stands in the swing.
                Vector3 d = pc.transform.position - door.position; d.y = 0;
                // The player counts as in the swing when within 1.4 units and not behind z = -0.2.
                // For example, standing 1 unit straight along +z gives d = (0,0,1), magnitude 1, z
                // 1, so the player gets moved.
                if (d.magnitude < 1.4f && d.z > -0.2f)
                {
                    // When the player stands almost exactly on the door pivot, forward is used so
                    // a near-zero vector is never normalized.
                    Vector3 nd = d.sqrMagnitude > 1e-4f ? d.normalized : Vector3.forward;
                    // The target sits exactly 1.4 units from the door, which is the edge of the
                    // check radius, at the player's own height. For d = (0,0,1) that is door +
                    // (0,0,1.4).
                    Vector3 spot = door.position + nd * 1.4f; spot.y = pc.transform.position.y;
                    // Started rather than yielded, so the step-aside runs alongside the swing. Its
                    // time is capped at the smaller of 0.6 s and 70% of dur: dur 1 gives 0.6 s,
                    // dur 0.5 gives 0.35 s. The current yaw, pitch and frozen flag are passed back
                    // unchanged.
                    StartCoroutine(pc.MoveTo(spot, pc.Yaw, pc.Pitch, Mathf.Min(0.6f, dur * .7f), pc.frozen));
                }
            }
            // Colliders are turned off for the swing so the moving door cannot push or trap the
            // player. They are restored afterwards, and the null check skips any collider
            // destroyed in the meantime.
            var cols = door.GetComponentsInChildren<Collider>();
            foreach (var c in cols) c.enabled = false;
            // The angle is an absolute local yaw target, not an offset from the current rotation,
            // so calling this twice does not swing the door further.
            Quaternion q0 = door.localRotation, q1 = Quaternion.Euler(0, angle, 0);
            float t = 0;
            // SmoothStep clamps t/dur to 0..1. An overshooting last frame therefore still lands
            // exactly on q1.
            while (t < dur) { t += Time.deltaTime; door.localRotation = Quaternion.Slerp(q0, q1, Mathf.SmoothStep(0, 1, t / dur)); yield return null; }
            foreach (var c in cols) if (c) c.enabled = true;
        }
        IEnumerator CloseDoor(float dur = .6f)
        {
            var door = World.T("FrontDoor");
            if (door != null)
            {
                Quaternion q0 = door.localRotation;
                float t = 0;
                // The close swing is linear, unlike the eased open. The snap on the next line
                // guarantees the door ends fully shut.
                while (t < dur) { t += Time.deltaTime; door.localRotation = Quaternion.Slerp(q0, Quaternion.identity, t / dur); yield return null; }
                door.localRotation = Quaternion.identity;
            }
            // The slam and deadbolt sounds play even when no door was found, so the audio cue
            // always happens.
            Sfx.Play("door_slam", .45f, 1.1f, true);
            yield return new WaitForSeconds(.2f);
            Sfx.Play("deadbolt", .8f, 1f, true);
        }

        /// <summary>
        /// Waits by adding up scaled deltaTime each frame and finishes on the first frame past s. A
        /// value of s at or below zero ends without yielding a frame.
        /// </summary>
        IEnumerator Quiet(float s) { float t = 0; while (t < s) { t += Time.deltaTime; yield return null; } }

        /// <summary>
        /// Runs two enumerators in parallel on host and finishes only once both have completed.
        /// Each one is wrapped in Run, which flips its flag when that enumerator ends.
        /// </summary>
        static IEnumerator Both(MonoBehaviour host, IEnumerator a, IEnumerator b)
        {
            bool da = false, db = false;
            host.StartCoroutine(Run(a, () => da = true));
            host.StartCoroutine(Run(b, () => db = true));
            while (!da || !db) yield return null;
        }
        /// <summary>
        /// Yielding the nested enumerator makes Unity run it to completion before done fires.
        /// </summary>
        static IEnumerator Run(IEnumerator e, Action done) { yield return e; done(); }

        // ════════════════════════════════════════ NIGHT CORE ════════════════════════════════════════

        IEnumerator Night(int n)
        {
            // Reset at the start of every night, so the knock wait below only reacts to a knock
            // from this night.
            hollisKnocked = false;
            // From night 2 on, a guest who has already turned is checked in parallel with the rest
            // of the night.
            if (n >= 2) StartCoroutine(TurnedGuestCheck());
            // The flag is set before NightBefore and the visit, so both can already see it on
            // night 6.
            if (n == 6 && state.Has("mirror4")) state.Set("hollisTurned");
            // These routines are started and never awaited, so they overlap the main visit
            // sequence.
            if (n >= 3 && n <= 6) StartCoroutine(RadiatorNight(n));
            if (n == 4 || n == 5) StartCoroutine(FarBoatNight(n));
            if (n <= 6) StartCoroutine(NightWatch(n));

            yield return NightBefore(n);
            // If NightBefore leaves the Night phase, the visit, NightAfter and bed are all
            // skipped.
            if (phase != Phase.Night) yield break;

            // A value of n outside 1–7 runs no visit but still goes on to NightAfter.
            switch (n)
            {
                case 1:  yield return NightEdith(); break;
                case 2:  yield return NightWalt(); break;
                case 3:  yield return NightDez(); break;
                case 4:  yield return NightMaren(); break;
                case 5:  yield return NightCaller(); break;
                // Night 6 plays its two scenes back to back.
                case 6:  yield return NightSignal(); yield return NightTurned(); break;
                case 7:  yield return Evacuation(); break;
            }
            yield return NightAfter(n);
            // Nights 3–5: wait up to 40 seconds for Hollis's knock before bed.
            if (n >= 3 && n <= 5 && phase == Phase.Night)
            {
                float waited = 0;
                // The wait ends on a knock, after 40 s, or when the phase changes. The second loop
                // then holds bed off while the night mirror is open.
                while (!hollisKnocked && waited < 40f && phase == Phase.Night) { waited += Time.deltaTime; yield return null; }
                while (InNightMirror) yield return null;
            }
            // Night 7, the evacuation, never reaches GoToBed.
            if (n <= 6 && phase == Phase.Night) yield return GoToBed(n);
        }

        // TURNED GUEST (from night 2): a guest that has turned gives itself away, then kills.
        System.Collections.IEnumerator TurnedGuestCheck()
        {
            // Only the first guest at stage 3 or above is checked, and only once at the start of
            // the night. A guest who reaches that stage later the same night is not caught by this
            // check.
            var g = state.guests.Find(x => x.stage >= 3);
            if (g == null) yield break;
            // After a 7 s delay, the guest breathes and groans at its head position, Theo speaks,
            // and the player dies. There is no way out once a turned guest is found.
            yield return Quiet(7f);
            Vector3 head = StateVisuals.I.GuestHead(g.id);
            Sfx.At("breath_wet", head, 1f, 1f, false, 18f);
            yield return Hud.I.Say("THEO", g.id + "? Is that you?");
            Sfx.At("groan", head, 1f, .8f, false, 18f);
            yield return Quiet(.8f);
            // The guest id is uppercased for the death title, so "Dez" reads "IT WASN'T DEZ
            // ANYMORE."
            Die("IT WASN'T " + g.id.ToUpper() + " ANYMORE.", "SOMETHING WAS MOVING UNDER THOSE SLEEVES. YOU LEFT IT INSIDE.");
        }

        /// <summary>
        /// Plays count pairs of footsteps at a fixed stairwell point, with each pair preceded by a
        /// random 5–9 s wait.
        /// </summary>
        IEnumerator AmbientStairs(int count, bool wet)
        {
            for (int i = 0; i < count; i++)
            {
                yield return Quiet(UnityEngine.Random.Range(5f, 9f));
                var p = new Vector3(-6.6f, -2.5f, -5.2f);
                // The index cycles through four clip variants, and the second step uses the next
                // one. For example, i = 3 plays variants 3 and then 0.
                Sfx.At((wet ? "step_wet_" : "step_dry_") + (i % 4), p, .6f, .85f, true, 18);
                yield return Quiet(.6f);
                Sfx.At((wet ? "step_wet_" : "step_dry_") + ((i + 1) % 4), p, .55f, .85f, true, 18);
            }
        }

        // ════════════════════════════════════════ NIGHT 1: EDITH ════════════════════════════════════════

        IEnumerator NightEdith()
        {
            yield return Quiet(7);
            Sfx.At("door_open", new Vector3(-3f, 1f, -6.1f), .6f, 1f, true, 18f);
            // The listen prompt is shown only while Edith arrives and is cleared once Arrive
            // returns.
            Tutorial.Request("listen", "[Q]  HOLD TO LISTEN");
            yield return Visitor.I.Arrive("Char_Edith", "Edith", 0, 0f, Visitor.Door10A, false, 0.55f);
            Tutorial.ClearRequest();
            // Started in parallel so Theo's remark can play while WaitAtDoor is already running.
            StartCoroutine(FirstKnockLine());

            var v = new VisitSpec { speaker = "EDITH", voice = "voice_old_woman", recognizeOnSight = true,
                knock = "knock_polite", knockEvery = 10f,
                peepLine = "Edith from 10A. Cardigan, slippers. Her hair is {dry}." };
            v.knockLines.Add("Theo? Theo, dear?"); v.knockLines.Add("Are you awake? It's only me.");
            bool engaged = false;
            // WaitAtDoor reports through the callback whether the player engaged at the door. The
            // captured local then decides whether the talk happens at all.
            yield return WaitAtDoor(v, e => engaged = e);

            // Silent is the default, so a player who never engages falls into the final else
            // branch.
            string outcome = "silent";
            if (engaged)
            {
                // The show predicates are evaluated later, while talking. The candles option
                // appears only after "Who's there?" has run Remember("edithCandles"), the concern
                // option only after Ident, and taking her in only while fewer than two guests are
                // present.
                var options = new List<Opt>
                {
                    new Opt { label = "\"Who's there?\"", run = () => Seq(Ident(v),
                        V(v, "It's Edith, dear. From 10A."),
                        V(v, "My power's out and I can't find a single {candle}. And Biscuit is hiding under the bed, the coward."),
                        Remember("edithCandles")) },
                    new Opt { label = "\"Are you alright, Edith?\"", show = () => v.identified, run = () => Seq(
                        V(v, "I'm seventy-eight and it's raining, dear. I've seen worse. The flood of '57 took my father's shop."),
                        V(v, "This rain is different, though. It tastes like the {sea}.")) },
                    new Opt { label = "Open the door. \"Stay with me tonight.\"", outcome = "in", show = () => state.guests.Count < 2 },
                    new Opt { label = "\"Hold on, I'll pass you some candles.\"", outcome = "candles", show = () => state.Has("edithCandles") },
                    new Opt { label = "Stay silent.", outcome = "silent", once = false },
                };
                yield return DoorTalk(v, options, o => outcome = o);
            }

            // resolve
            InputBlocked = true;
            // Input stays blocked for the whole resolution and is released only after whichever
            // branch finishes.
            if (outcome == "in")
            {
                yield return OpenDoor(-75f);
                // The line depends on whether Edith was already identified in the talk. Ident runs
                // afterwards so later checks see her as identified either way.
                yield return V(v, v.identified ? "Oh, bless you. Just until the lights come back."
                                             : "It's Edith, Theo. Oh, bless you. Just until the lights come back.");
                yield return Ident(v);
                // The visitor is cleared and the guest added while the screen is black, so the
                // model swap and StateVisuals refresh are hidden before the door closes and the
                // fade returns.
                yield return Hud.I.Fade(1f, .8f); Visitor.I.Clear();
                state.AddGuest("Edith", 0);
                StateVisuals.I.Apply(state);
                yield return CloseDoor();
                yield return Hud.I.Fade(0f, .8f);
            }
            else if (outcome == "candles")
            {
                // A narrow, faster opening (-25°, 0.5 s) used for handing something through.
                yield return OpenDoor(-25f, .5f);
                yield return V(v, "Thank you, Theo. Lock up tight, now.");
                yield return CloseDoor();
                state.edith = Fate.Helped;
                yield return Visitor.I.Leave(Visitor.Door10A, false, 0.55f);
                Sfx.At("door_slam", new Vector3(-3f, 1f, -6.1f), .4f, 1.2f, true, 18f);
            }
            else
            {
                // Covers both choosing silence and never engaging. Either way Edith is marked
                // Refused.
                yield return V(v, "...Theo? Well. Goodnight, then.");
                state.edith = Fate.Refused;
                yield return Visitor.I.Leave(Visitor.Door10A, false, 0.55f);
                Sfx.At("door_slam", new Vector3(-3f, 1f, -6.1f), .4f, 1.2f, true, 18f);
            }
            InputBlocked = false;

            yield return Quiet(4);
            yield return Hud.I.Say("THEO", "Just the rain now. Get some sleep.");
            yield return Quiet(2);
        }

        /// <summary>
        /// Ident and Remember take no frames, so they can sit inside Seq chains. Their effect
        /// happens only when Seq reaches them, not when the option's run lambda builds them.
        /// </summary>
        IEnumerator Ident(VisitSpec v) { v.identified = true; yield break; }

        IEnumerator Remember(string fact) { state.Set(fact); yield break; }

        IEnumerator FirstKnockLine()
        {
            yield return Quiet(1.5f);
            // Theo comments only if the visitor is still waiting after 1.5 s. The still condition
            // is true only while a visitor waits and the door has not been engaged.
            if (visitorWaiting)
                yield return Hud.I.Say("THEO", "Someone's knocking. At this hour? {(the front door)}",
                    still: () => visitorWaiting && !doorEngaged);
        }

        /// <summary>
        /// Runs the parts in order, each to completion. Unity runs every yielded IEnumerator fully
        /// before moving on. An empty list ends immediately.
        /// </summary>
        static IEnumerator Seq(params IEnumerator[] parts) { foreach (var p in parts) yield return p; }

        // ════════════════════════════════════════ NIGHT 2: WALT ════════════════════════════════════════

        IEnumerator NightWalt()
        {
            // Two dry footstep pairs play in the background before Walt appears.
            StartCoroutine(AmbientStairs(2, false));
            yield return Quiet(12);
            yield return Visitor.I.Arrive("Char_Walt", "Walt", 0, .5f, Visitor.Stairs, true, .9f, 1.2f);

            var v = new VisitSpec { speaker = "WALT", voice = "voice_man", recognizeOnSight = true,
                knock = "knock_insist", knockEvery = 8f,
                peepLine = "Walt from the shop. He's soaked right through.",
                peepDark = "Too dark. A big, wet shape by the door. {(F: flashlight)}",
                edithHint = "I can hear Walt out there. Ask him where he's been, Theo." };
            v.knockLines.Add("Theo! Theo Brennan! Open up!"); v.knockLines.Add("Come on, I know you're in there!");
            bool engaged = false;
            yield return WaitAtDoor(v, e => engaged = e);

            string outcome = "silent";
            if (engaged)
            {
                var options = new List<Opt>
                {
                    new Opt { label = "\"Who's there?\"", run = () => Seq(Ident(v),
                        V(v, "Walt Gordon. From the shop downstairs. Nine-B."),
                        V(v, "The shop's gone. I hauled up what I could. Cans, lumber. Let me in and I'll {share}.")) },
                    new Opt { label = "\"You came up from the shop?\"", show = () => v.identified, run = () => Seq(
                        V(v, "Had to get what I could before it went under. Water's over the counter already."),
                        V(v, "And it's salt, Theo. The river doesn't do {salt}.")) },
                    new Opt { label = "Open the door. \"Come in.\"", outcome = "in", show = () => state.guests.Count < 2 },
                    new Opt { label = "\"Sorry. Not tonight.\"", outcome = "refuse" },
                    new Opt { label = "Stay silent.", outcome = "silent", once = false },
                };
                // The outcome stays "silent" unless an option with an outcome is chosen.
                yield return DoorTalk(v, options, o => outcome = o);
            }

            InputBlocked = true;
            if (outcome == "in")
            {
                // Default full swing: -75° over 1 s.
                yield return OpenDoor();
                yield return V(v, v.identified ? "Good man. Where do you want the lumber?" : "Walt, from the shop. I've got cans and lumber. Where can I put them?");
                yield return Ident(v);
                yield return Hud.I.Fade(1f, .8f); Visitor.I.Clear();
                state.AddGuest("Walt", 0);
                // Walt's haul adds 3 to both supplies and planks. The toast waits until the fade
                // has cleared so it can be read.
                state.supplies += 3; state.planks += 3;
                StateVisuals.I.Apply(state);
                yield return CloseDoor();
                yield return Hud.I.Fade(0f, .8f);
                Hud.I.Toast("+3 SUPPLIES  +3 PLANKS", 3f);
            }
            else
            {
                // Refusing and staying silent share this branch and both record Walt as Refused;
                // only his parting line differs. Letting him in records him through AddGuest
                // instead of state.walt.
                yield return V(v, outcome == "refuse" ? "Fine. Enjoy your crackers, Brennan." : "...Suit yourself.");
                state.walt = Fate.Refused;
                yield return Visitor.I.Leave(Visitor.Stairs, true, .9f);
            }
            InputBlocked = false;

            yield return Quiet(5);
            yield return Hud.I.Say("THEO", "Somebody is still walking around down there.");
            yield return Quiet(2);
        }

        // ════════════════════════════════════════ NIGHT 3: DEZ ════════════════════════════════════════

        IEnumerator NightDez()
        {
            // Three wet footstep pairs, one more than Walt's night.
            StartCoroutine(AmbientStairs(3, true));
            yield return Quiet(11);
            yield return Visitor.I.Arrive("Char_Dez", "Dez", 1, .6f, Visitor.Stairs, true, .95f);

            var v = new VisitSpec { speaker = "DEZ", voice = "voice_young_man",
                knock = "knock_polite", knockPitch = 1.15f, knockEvery = 7f,
                peepLine = "A kid in a hoodie. Wet. Grey skin, lips crusted white. {Salt}.",
                peepDark = "Too dark. Someone small, coughing. {(F: flashlight)}",
                edithHint = "That boy is sick, Theo. I saw it in '57. The ones who {drank the river}." };
            v.knockLines.Add("Hey! Anybody in 10C? ...(coughing)"); v.knockLines.Add("Please, man. I'm not one of them.");
            bool engaged = false;
            yield return WaitAtDoor(v, e => engaged = e);

            string outcome = "silent";
            if (engaged)
            {
                // The call-sign option needs both identification and the known "dezcall" fact.
                // Trade requires at least 2 supplies, matching the subtraction below, so this path
                // cannot push supplies negative. The no-room option appears exactly when taking
                // him in is hidden, at two or more guests.
                var options = new List<Opt>
                {
                    new Opt { label = "\"Who's there?\"", run = () => Seq(Ident(v),
                        V(v, "It's Dez. Eighth floor, the radio guy? We met on the stairs once."),
                        V(v, "I need food, man. I've got two spare {batteries}. Trade?")) },
                    new Opt { label = "\"You sound sick.\"", show = () => v.identified, run = () => Seq(
                        V(v, "I drank from the rain barrel on the roof. Tasted like the ocean. Now I keep coughing up {salt}."),
                        V(v, "Don't drink the rainwater, man. Whatever you do."),
                        Remember("dezWarning")) },
                    new Opt { label = "\"Radio guy, huh? What's your call sign?\"", show = () => v.identified && Knows("dezcall"), run = () => Seq(
                        V(v, "KD1-WTR. ...Wait, you heard me? On the radio? Somebody actually {heard} me?"),
                        Hud.I.Say("THEO", "It's him. It's really him.")) },
                    new Opt { label = "Trade 2 supplies for his batteries.", outcome = "trade", show = () => v.identified && state.supplies >= 2 },
                    new Opt { label = "Open the door. \"Come in.\"", outcome = "in", show = () => state.guests.Count < 2 },
                    new Opt { label = "Open the door. (no room: two guests already)", show = () => state.guests.Count >= 2,
                        run = () => Seq(Hud.I.Say("THEO", "I can't. There's two people sleeping on my floor already, and food for {nobody}.")) },
                    new Opt { label = "\"Go away.\"", outcome = "refuse" },
                    new Opt { label = "Stay silent.", outcome = "silent", once = false },
                };
                yield return DoorTalk(v, options, o => outcome = o);
            }

            InputBlocked = true;
            if (outcome == "trade")
            {
                yield return OpenDoor(-22f, .5f);
                // Swaps resources one for one: 5 supplies and 0 batteries become 3 and 2.
                state.supplies -= 2; state.batteries += 2;
                StateVisuals.I.Apply(state);
                Hud.I.Toast("-2 SUPPLIES  +2 BATTERIES", 3f);
                yield return V(v, "You're a lifesaver. Keep your door shut, okay? Whatever they say.");
                yield return CloseDoor();
                state.dez = Fate.Helped;
                yield return Visitor.I.Leave(Visitor.Stairs, true, .9f);
            }
            else if (outcome == "in")
            {
                yield return OpenDoor();
                yield return V(v, v.identified ? "Thanks, man. I'll stay out of the way. I swear I'm fine." : "It's Dez, from eight. Thanks, man. I'll stay out of the way.");
                yield return Ident(v);
                yield return Hud.I.Fade(1f, .8f); Visitor.I.Clear();
                state.AddGuest("Dez", 1);
                StateVisuals.I.Apply(state);
                yield return CloseDoor();
                yield return Hud.I.Fade(0f, .8f);
            }
            else
            {
                // Refusing and silence both mark Dez Refused; only his reply differs.
                yield return V(v, outcome == "refuse" ? "Yeah. Okay. I get it." : "...okay. Okay.");
                state.dez = Fate.Refused;
                yield return Visitor.I.Leave(Visitor.Stairs, true, .9f);
            }
            InputBlocked = false;
            yield return Quiet(6);
        }

        // ════════════════════════════════════════ NIGHT 4: MAREN ════════════════════════════════════════

        IEnumerator NightMaren()
        {
            yield return Quiet(8);
            // Her voice is played low in the stairwell before the arrival, at a point below the
            // footstep position.
            Sfx.At("voice_maren", new Vector3(-6.6f, -1.5f, -5.2f), .5f, 1f, true, 18f);
            yield return Visitor.I.Arrive("Char_Maren", "Maren", 2, .8f, Visitor.Stairs, true, .6f);

            var v = new VisitSpec { speaker = "SISTER MAREN", voice = "voice_maren", pitch = 1f, fake = true, lightRage = true,
                knock = "knock_polite", knockPitch = .75f, knockEvery = 11f,
                peepLine = "A woman in a grey robe. There are {slits} down the sides of her neck.",
                peepDark = "Too dark. Grey cloth. Something glistens. {(F: flashlight)}",
                edithHint = "Slits on her neck? Don't take anything from her, Theo. {Not a crumb}." };
            v.knockLines.Add("Peace to this house."); v.knockLines.Add("We know you are there, {Theo Brennan}.");
            bool engaged = false;
            yield return WaitAtDoor(v, e => engaged = e);

            string outcome = "silent";
            if (engaged)
            {
                var options = new List<Opt>
                {
                    new Opt { label = "\"Who's there?\"", run = () => Seq(Ident(v),
                        V(v, "Sister Maren, of the Children of the Tide. You're Theo Brennan."),
                        V(v, "We feed the faithful, and the frightened. I have {food} for you.")) },
                    new Opt { label = "\"How do you know my name?\"", show = () => v.identified, run = () =>
                        V(v, "The water carries names. It carried yours up the stairs.") },
                    new Opt { label = "\"What do you want for it?\"", show = () => v.identified, run = () => Seq(
                        V(v, "Only a promise. When the Tide reaches your window, {open it}. Let it in."),
                        V(v, "It is so tired of knocking."),
                        Remember("marenTerms")) },
                    new Opt { label = "\"I promise.\" Take the food. (+4 supplies)", outcome = "deal", show = () => state.Has("marenTerms") },
                    new Opt { label = "\"No. Leave.\"", outcome = "refuse" },
                    new Opt { label = "Stay silent.", outcome = "silent", once = false },
                };
                // Agreeing to the deal only becomes possible after asking her terms, which runs
                // Remember("marenTerms").
                yield return DoorTalk(v, options, o => outcome = o);
            }

            InputBlocked = true;
            if (outcome == "deal")
            {
                yield return OpenDoor(-25f, .6f);
                // The promise is stored alongside the 4 supplies.
                state.marenDeal = true;
                state.supplies += 4;
                StateVisuals.I.Apply(state);
                Hud.I.Toast("+4 SUPPLIES", 3f);
                yield return V(v, "The Tide remembers, Theo Brennan.");
                yield return CloseDoor();
                yield return Visitor.I.Leave(Visitor.Stairs, true, .6f);
                yield return Hud.I.Say("THEO", "Those slits in her neck. I should have kept the door shut.");
            }
            else
            {
                // Staying silent gets no reply and records no fate for Maren. Only an outright
                // refusal draws her threat.
                if (outcome == "refuse") yield return V(v, "Then it will come in anyway. Just not {gently}.");
                yield return Visitor.I.Leave(Visitor.Stairs, true, .6f);
            }
            InputBlocked = false;

            // After any outcome, the peephole scene and then a door test needing 2 boards follow,
            // with no fallback attacker name.
            yield return PeepEyeWatch("Char_Maren", "Maren", 2);
            yield return Quiet(3);
            yield return DoorTest(2, null);
        }

        /// <summary>
        /// Brings in a drowned attacker if no visitor model is present, then batters the door. Too
        /// few boards ends in death. Otherwise one board is lost, and on night 4 the attacker stays
        /// pacing while on other nights it leaves.
        /// </summary>
        IEnumerator DoorTest(int requiredBoards, string attackerBase)
        {
            if (Visitor.I.model == null)
            {
                yield return Hud.I.Say("THEO", "Something heavy is coming up the stairs. {Listen}.");
                yield return Visitor.I.Arrive("Char_Drowned", "Drowned", 2, 1f, Visitor.Stairs, true, .55f, 1.6f);
            }
            Sfx.At("breath_wet", Visitor.I.VoicePos, 1f, .8f, true, 18f);
            yield return Quiet(2);
            for (int i = 0; i < 8; i++)
            {
                // Up to 8 slams alternate between two clips with 0.9–1.5 s gaps, and a creak plays
                // on slams i = 2 and 5.
                Visitor.I.Knock(i % 2 == 0 ? "door_slam" : "door_slam_2", 1f, UnityEngine.Random.Range(.85f, 1.05f));
                PlayerController.I.Shake(.5f, .4f);
                if (i % 3 == 2) Sfx.At("wood_creak", Visitor.DoorPoint, .9f, 1f, false, 18f);
                // When the door is too weak, the loop stops right after the fifth slam with no
                // pause. For example, door 1 with 2 required gives slams i = 0–4, then the kill.
                if (i == 4 && state.door < requiredBoards) break;
                yield return Quiet(UnityEngine.Random.Range(.9f, 1.5f));
            }
            if (state.door < requiredBoards)
            {
                // The visitor's own base name is preferred, and attackerBase is used only when it
                // is null.
                yield return MonsterKill(Visitor.I.baseName ?? attackerBase, true, "THE DOOR GAVE WAY.", "THE BARRICADE BROKE. THERE IS STILL WOOD IN THE FURNITURE.");
                yield break;
            }
            Sfx.At("wood_crack", Visitor.DoorPoint, 1f, 1f, false, 18f);
            // Clamped at zero. For example, door 2 becomes 1.
            state.door = Mathf.Max(0, state.door - 1);
            StateVisuals.I.Apply(state);
            yield return Quiet(1.5f);
            Sfx.At("groan", Visitor.I.VoicePos, .8f, .7f, true, 18f);
            // This checks the stored night number, not a parameter, so only night 4 gets the
            // pacing ending.
            if (state.night == 4)
            {
                // Pace is started on the Visitor itself, so it keeps running after this coroutine
                // returns.
                Visitor.I.StartCoroutine(Visitor.I.Pace(true));
                yield return Hud.I.Say("THEO", "It held. One of the boards split. {(door -1)}");
                yield return Quiet(4);
                yield return Hud.I.Say("THEO", "It's not leaving. It's walking up and down out there. {Up and down.}");
                yield return Quiet(2);
                yield break;
            }
            yield return Visitor.I.Leave(Visitor.Stairs, true, .5f);
            yield return Hud.I.Say("THEO", "It held. One of the boards split. {(door -1)}");
            yield return Quiet(2);
        }
    }
}
