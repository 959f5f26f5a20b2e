/*
 * Drives scripted scenes as coroutines: the daytime and night mirror scenes that look down into
 * flat 9C, the night's radiator knocks, and a visitor's wait and talk at the front door. Each
 * mirror scene blocks input, moves the player into place, stages and shows the mirror view, and
 * hands off to a per-night sub-scene before putting everything back. The sub-scenes read and set
 * flags on `state` that later scenes branch on, such as "mirror4", "mirrorN3", "hollisTrade" and
 * "hollisTurned". The flags InputBlocked, InDoorTalk, InNightMirror and visitorWaiting are shared,
 * and RadiatorNight and WaitAtDoor hold or pause while a scene that sets them is running.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Waterline
{
    public partial class GameDirector : MonoBehaviour
    {
        /// <summary>
        /// Turns the flashlight back on after a scene, but only if it was on when the scene began,
        /// is not already on, and the player still has a light source.
        /// </summary>
        void UnpocketFlash(bool was)
        {
            var p = PlayerController.I;
            // `was` is the value PocketFlash returned at the start of the scene, so a flashlight
            // that was off stays off.
            if (!was || p.flashOn || !state.HasLight) return;
            p.SetFlash(true); Sfx.Play("flashlight_click", 0.45f);
        }

        /// <summary>
        /// Daytime mirror scene for the current night; only nights 4 to 7 have content, and any
        /// other night goes straight from setup to teardown.
        /// </summary>
        IEnumerator MirrorScene()
        {
            // On night 4 this sets "mirror4", which RadiatorNight and NightMirror4 check later.
            int n = state.night; state.Set("mirror" + n);
            // Blocked for the whole scene; RadiatorNight keeps polling while this is true, so no
            // knock lands mid-scene.
            InputBlocked = true;
            Tutorial.ClearRequest();
            if (Journal.I) Journal.I.SetOpen(false);
            Hud.I.SetPrompt("");
            Hud.I.SetTutorial("");
            var p = PlayerController.I;
            // The flashlight state is captured before the move so UnpocketFlash can restore it at
            // the end.
            bool flashWas = PocketFlash();
            // Lowered for the scene and set back to 1.58 before the step back.
            p.EyeHeight = 1.5f;
            yield return p.MoveTo(MirrorFeet, 0f, 38f, 0.9f, true);

            // Bring the mirror out into view
            StateVisuals.I.MirrorRigOut(true);
            Sfx.Play("wood_creak", 0.35f, 1.4f);
            Sfx.Play("rain_glass", 0.5f);
            yield return Pause(0.4f);
            // The mirror is staged for this night before rendering is switched on and before the
            // HUD is handed its render texture.
            Mirror9C.I.Stage(n, state);
            Mirror9C.I.Rendering = true;
            Hud.I.ShowMirror(Mirror9C.I.rt, 0f, 0.25f);
            yield return Pause(0.8f);

            switch (n)
            {
                case 4: yield return Mirror4(); break;
                case 5: yield return Mirror5(); break;
                case 6: yield return Mirror6(); break;
                case 7: yield return Mirror7(); break;
            }

            // Teardown runs in the reverse order of setup: hide the HUD view, stop rendering, pull
            // the rig in.
            Hud.I.ShowMirror(null, 0f, 0.25f);
            Mirror9C.I.Rendering = false;
            StateVisuals.I.MirrorRigOut(false);
            // Re-applies visuals so flags set during the sub-scene, such as "hollisTurned", show
            // up in the room.
            StateVisuals.I.Apply(state);

            p.EyeHeight = 1.58f;
            yield return p.MoveTo(new Vector3(-2.3f, 0.05f, 3.2f), 0f, 8f, 0.7f);   // a step back, and it's mine again

            // Flashlight, HUD and input are restored only after the step back has finished.
            UnpocketFlash(flashWas);
            UpdateHud();
            InputBlocked = false;
            // On night 6 the follow-up lines play after input is already unblocked, so the player
            // can move while Theo speaks.
            if (n == 6) yield return AfterThing();
        }

        IEnumerator Mirror4()
        {
            var m = Mirror9C.I;
            // Holds the index of the last choice; the same variable is reused for each prompt
            // below.
            int c = 0;
            // "mirrorN3" is set by NightMirror on night 3, so the player has already met Hollis
            // through the mirror that night.
            if (state.Has("mirrorN3"))
            {
                // Already met through the mirror at night: no need to explain the knocks again.
                m.SetSign("MORNING 10C\nSTILL HERE?");
                yield return Hud.I.Say("THEO", "Hollis. In daylight this time.");
                yield return Sign("MORNING, 10C. STILL HERE?");
                // With a single option the callback can only give 0, so the "VERY FUNNY" branch
                // below is skipped on this path.
                yield return Hud.I.Choose(new[] { "Knock once. (yes)" }, r => c = r);   // it's the only line
                yield return Knock(1);
            }
            else
            {
                m.SetSign("THEO? 10C?\nKNOCK 1 = YES\n2 = NO");
                yield return Hud.I.Say("THEO", "There he is. Hollis. He's been waiting at the window.");
                yield return Sign("THEO? 10C? KNOCK ONCE FOR YES, TWICE FOR NO.");
                yield return Hud.I.Say("THEO", "He wrote it backwards, so it reads right in the mirror. Clever old man.");
                yield return Hud.I.Choose(new[] { "Knock once on the radiator. (yes)", "Knock twice. (no)" }, r => c = r);
                yield return Knock(c == 0 ? 1 : 2);
            }
            // Only reachable from the first-meeting branch when "Knock twice" was picked; Theo
            // then knocks once anyway.
            if (c == 1)   // VERY FUNNY, then yes anyway
            {
                yield return m.NextSign("VERY\nFUNNY");
                yield return Sign("VERY FUNNY.");
                yield return Hud.I.Say("THEO", "...Sorry, Hollis. It's me.");
                yield return Knock(1);
            }
            yield return m.Nod(2);
            yield return m.NextSign("WATER RISING\nPHONE DEAD\nI'M OK");
            yield return Sign("WATER RISING. PHONE DEAD. I'M OK.");
            yield return m.NextSign("HEARING AID\nDEAD. BATTERY\nFOR FOOD?");
            yield return Sign("HEARING AID DEAD. BATTERY FOR FOOD?");
            // The trade option appears only when there is a battery, so "Knock twice" is index 1
            // with batteries and index 0 without.
            var opts = new List<string>();
            if (state.batteries > 0) opts.Add("Lower a battery in the bucket. (-1 battery)");
            opts.Add("Knock twice. (no)");
            yield return Hud.I.Choose(opts, r => c = r);
            // The choice is tested by its label, not its index, because the index of each option
            // shifts with the list above.
            if (opts[c].StartsWith("Lower"))
            {
                // Trades one battery for three supplies and sets "hollisTrade", which Mirror5 and
                // NightMirror4 branch on.
                state.batteries--;
                m.OpenWindow(true);
                yield return m.Bucket(true, 2.2f);
                yield return Pause(1.4f);
                yield return m.Bucket(false, 2f);
                m.OpenWindow(false);
                state.supplies += 3;
                state.Set("hollisTrade");
                yield return Hud.I.Say("THEO", "Three cans of peaches. And a note, the right way round this time: {THANK YOU, 10C}.");
                yield return m.NextSign("THANK YOU\nTHEO");
            }
            else
            {
                yield return Knock(2);
                yield return m.NextSign("UNDERSTOOD");
                yield return Sign("UNDERSTOOD.");
            }
            yield return m.NextSign("KNOCK IF YOU\nNEED ME\n3 + 3");
            // The "three and three" knock is recorded here, before the sign is read out.
            Learn("hollis33");
            yield return Sign("KNOCK IF YOU NEED ME. THREE AND THREE.");
            yield return Hud.I.Say("THEO", "Three and three. Got it.");
        }

        IEnumerator Mirror5()
        {
            var m = Mirror9C.I;
            m.SetSign("SORRY ABOUT\nTHE KNOCKING\nCAN'T SLEEP");
            yield return Hud.I.Say("THEO", "Hollis looks grey. Like he hasn't slept in days.");
            Sfx.Play("breath_wet", 0.25f, 1.3f);
            yield return m.Cough(1.4f);
            yield return Sign("SORRY ABOUT THE KNOCKING. I CAN'T SLEEP.");
            yield return m.NextSign("DRANK FROM\nTHE TAP\nTASTES LIKE SEA");
            yield return Sign("I DRANK FROM THE TAP. IT TASTES LIKE THE SEA.");
            yield return Hud.I.Say("THEO", "Oh, Hollis. No.");
            yield return m.NextSign("ROBES AT MY\nDOOR. THEY\nKNEW MY NAME");
            yield return Sign("ROBES AT MY DOOR. THEY KNEW MY NAME.");
            yield return Hud.I.Say("THEO", "Keep your door shut, Hollis.");
            // The battery from the night-4 trade is what lets Hollis hear the song.
            if (state.Has("hollisTrade"))
            {
                // The battery brought his hearing aid back: now he hears the song
                yield return m.NextSign("THE BATTERY\nWORKS. I HEAR\nTHE SONG NOW");
                yield return Sign("THE BATTERY WORKS. I HEAR THE SONG NOW.");
                // The line changes if the player also heard the night-5 radio ("radio5").
                yield return Hud.I.Say("THEO", state.Has("radio5")
                    ? "The singing on the radio? He can hear it from down there?"
                    : "A song? Where's it coming from?");
            }
            else
            {
                yield return m.NextSign("CAN'T HEAR\nA THING\nA MERCY");
                yield return Sign("CAN'T HEAR A THING. MAYBE THAT'S A MERCY.");
            }
            yield return m.NextSign("TOOK MY DOORS\nOFF. PLANKS\nFOR FOOD?");
            yield return Sign("I TOOK MY DOORS OFF THE HINGES. PLANKS FOR SOME FOOD?");
            // Same shifting-list pattern as the battery trade: the "Send" option exists only when
            // supplies are above zero.
            var opts = new List<string>();
            if (state.supplies > 0) opts.Add("Send down a can. (-1 supply, +2 planks)");
            opts.Add("Knock twice. (no)");
            int c = 0;
            yield return Hud.I.Choose(opts, r => c = r);
            if (opts[c].StartsWith("Send"))
            {
                // One supply becomes two planks, and "hollisFed" is set.
                state.supplies--;
                m.OpenWindow(true);
                yield return m.Bucket(true, 2.2f);
                yield return Pause(1.6f);
                yield return m.Bucket(false, 2.2f);
                m.OpenWindow(false);
                state.planks += 2;
                state.Set("hollisFed");
                yield return Hud.I.Say("THEO", "Two planks. Rough edges, but they'll do.");
                yield return m.NextSign("GOD BLESS\nYOU THEO");
            }
            else
            {
                yield return Knock(2);
                yield return m.NextSign("OK\nSTAY SAFE");
                yield return Sign("OK. STAY SAFE.");
            }
            yield return m.Cough(1.8f);
            yield return Hud.I.Say("THEO", "Get some sleep, Hollis.");
        }

        // 9C n6: the flat is dark, and what knocks back from under the window isn't Hollis.
        IEnumerator Mirror6()
        {
            var m = Mirror9C.I;
            yield return Hud.I.Say("THEO", "Hollis?");
            yield return Pause(0.8f);
            yield return Hud.I.Say("THEO", "Dark in there. Water all over the floor. The chair's knocked over.");
            yield return Hud.I.Say("THEO", "And his sign. Face up, by the window.");
            int c = 0;
            yield return Hud.I.Choose(new[] { "Knock three and three.", "Keep watching." }, r => c = r);
            // Knocking first adds a longer wait (4.2 s against 2.5 s) before the answer comes.
            if (c == 0) { Sfx.At("pipe_knock_33", RadiatorPos, 0.9f); yield return Pause(4.2f); }
            else yield return Pause(2.5f);
            // and it answers from lower down the pipe
            Sfx.At("pipe_knock_33", RadiatorPos + Vector3.down * 0.6f, 0.75f, 0.92f);
            yield return Pause(3.4f);
            // Theo's reading of the reply depends on whether he knocked first.
            yield return Hud.I.Say("THEO", c == 0
                ? "He's knocking back. Three and three. He's there."
                : "Three and three. From right under the window.");
            Hud.I.MirrorShake(0.45f);
            // The zoom runs alongside ThingRises rather than before it, because it is started and
            // not awaited.
            StartCoroutine(m.Zoom(40f, 2.5f));
            Sfx.Play("breath_wet", 0.4f, 0.8f);
            yield return m.ThingRises();
            Sfx.Play("sting_mirror", 0.9f);
            Hud.I.MirrorShake(0.9f);
            yield return Pause(0.6f);
            // Started without waiting, so Theo's line overlaps the tilt and the lunge.
            StartCoroutine(Hud.I.Say("THEO", "...Hollis?"));
            StartCoroutine(m.Zoom(34f, 2.2f));
            yield return m.ThingTilt(1.6f);
            yield return Pause(0.5f);
            yield return m.ThingLunge();
            Sfx.Play("glass_thud");
            Hud.I.MirrorShake(3f);
            PlayerController.I.Shake(0.9f, 0.7f);
            yield return Pause(0.18f);
            Sfx.Play("wood_crack", 0.5f, 1.4f);
            // Set only after the lunge, sound and shake have all played.
            state.Set("hollisTurned");
        }

        /// <summary>
        /// Closing lines for night 6, run by MirrorScene after the mirror is pulled in and input is
        /// back.
        /// </summary>
        IEnumerator AfterThing()
        {
            yield return Pause(0.6f);
            yield return Hud.I.Say("THEO", "That wasn't Hollis.");
            yield return Hud.I.Say("THEO", "It was looking straight at the mirror. It {knew where I was}.");
        }

        // 9C n7: wet handprints on the outside of the wall, leading up.
        IEnumerator Mirror7()
        {
            var m = Mirror9C.I;
            yield return Hud.I.Say("THEO", "His window's open.");
            yield return Hud.I.Say("THEO", "Handprints. Wet ones. On the {outside} of the wall.");
            // The view pans up before Theo says where the prints lead.
            yield return m.PanUp(2.4f);
            yield return Hud.I.Say("THEO", "They go up. All the way to {my window}.");
            Sfx.At("pipe_knock_wrong", RadiatorPos, 1f, 1f);
            Hud.I.MirrorShake(1.2f);
            yield return Pause(1.4f);
            yield return Hud.I.Say("THEO", "...I'm pulling the mirror in. Now.");
        }

        // Night mirror: works after the radiator knocks, when you can SEE Hollis
        IEnumerator NightMirror()
        {
            // Night mirror scene, reached after the radiator knocks.
            int n = state.night;
            // On night 3 this sets "mirrorN3", which changes how Mirror4 opens.
            state.Set("mirrorN" + n);
            // While this is true, WaitAtDoor stops counting a visitor's patience, and the
            // radiator's spoken lines are conditioned on it being false.
            InNightMirror = true;
            InputBlocked = true;
            Tutorial.ClearRequest();
            if (Journal.I) Journal.I.SetOpen(false);
            Hud.I.SetPrompt("");
            Hud.I.SetTutorial("");
            var p = PlayerController.I;

            // The first time out: where the mirror came from
            if (!state.Has("mirrorRig"))
            {
                yield return Hud.I.Say("THEO", "Three and three, from right under me. 9C. Old Hollis.");
                yield return Hud.I.Say("THEO", "The pipe runs straight down to his flat. And his " +
                    "window's right under mine.");
                yield return Hud.I.Say("THEO", "The {shaving mirror}, taped to the broom handle. Held " +
                    "out over the sill, I'd see straight into his window.");
                state.Set("mirrorRig"); StateVisuals.I.Apply(state);
            }

            bool flashWas = PocketFlash();
            p.EyeHeight = 1.5f;
            yield return p.MoveTo(MirrorFeet, 0f, 38f, 0.9f, true);
            StateVisuals.I.MirrorRigOut(true);
            Sfx.Play("wood_creak", 0.35f, 1.4f);
            Sfx.Play("rain_glass", 0.5f);
            yield return Pause(0.4f);
            Mirror9C.I.StageNight(n, state);
            Mirror9C.I.Rendering = true;
            Hud.I.ShowMirror(Mirror9C.I.rt, 0.1f, 0.3f);
            yield return Pause(0.8f);

            // Night 3 and night 4 have their own scenes; every other night falls through to
            // NightMirror5.
            switch (n)
            {
                case 3: yield return NightMirror3(); break;
                case 4: yield return NightMirror4(); break;
                default: yield return NightMirror5(); break;
            }

            Hud.I.ShowMirror(null, 0f, 0.25f);
            Mirror9C.I.Rendering = false;
            StateVisuals.I.MirrorRigOut(false);
            StateVisuals.I.Apply(state);
            p.EyeHeight = 1.58f;
            yield return p.MoveTo(new Vector3(-2.3f, 0.05f, 3.2f), 0f, 8f, 0.7f);   // a step back, and it's mine again
            UnpocketFlash(flashWas);
            UpdateHud();
            InputBlocked = false;
            // Cleared last, after the move back and input restore, so a waiting visitor's clock
            // stays paused until then.
            InNightMirror = false;
        }

        IEnumerator NightMirror3()
        {
            var m = Mirror9C.I;
            m.SetSign("THEO? 10C?\nKNOCK 1 = YES\n2 = NO");
            yield return Hud.I.Say("THEO", "There he is. Hollis, with a candle in the window. He's " +
                "been waiting for someone to look.");
            yield return Sign("THEO? 10C? KNOCK ONCE FOR YES, TWICE FOR NO.");
            yield return Hud.I.Say("THEO", "Written backwards, so it reads right in a mirror. He knew " +
                "somebody would try this.");
            int c = 0;
            yield return Hud.I.Choose(new[] { "Knock once on the radiator. (yes)", "Knock twice. (no)" }, r => c = r);
            yield return Knock(c == 0 ? 1 : 2);
            // Picking "no" draws a "VERY FUNNY" and a forced "yes" knock.
            if (c == 1)
            {
                yield return m.NextSign("VERY\nFUNNY");
                yield return Sign("VERY FUNNY.");
                yield return Knock(1);
            }
            yield return m.Nod(1);
            yield return m.NextSign("SOMETHING ON\nTHE STAIRS\nAT YOUR DOOR?");
            yield return Sign("SOMETHING CAME UP THE STAIRS. WAS IT AT YOUR DOOR?");
            // `c` is reused for the second question.
            yield return Hud.I.Choose(new[] { "Knock once. (yes)", "Knock twice. (no)" }, r => c = r);
            yield return Knock(c == 0 ? 1 : 2);
            // A "yes" records the "nowet" rule.
            if (c == 0)
            {
                yield return m.NextSign("DON'T OPEN\nFOR ANYTHING\nWET");
                Learn("nowet");
                yield return Sign("DON'T OPEN FOR ANYTHING WET.");
                yield return Hud.I.Say("THEO", "Anything wet. Everything out there is wet, Hollis.");
            }
            else
            {
                yield return m.NextSign("IT WENT UP.\nLOCK UP\nTHEO");
                yield return Sign("IT WENT UP. LOCK UP, THEO.");
            }
            yield return m.NextSign("KNOCK IF YOU\nNEED ME\n3 + 3");
            Learn("hollis33");
            yield return Sign("KNOCK IF YOU NEED ME. THREE AND THREE.");
            yield return Hud.I.Say("THEO", "Three and three. Goodnight, Hollis.");
            Sfx.At("pipe_knock_33", RadiatorPos, 0.9f);
            yield return Pause(3.6f);
        }

        IEnumerator NightMirror4()
        {
            var m = Mirror9C.I;
            m.SetSign("CAN'T SLEEP\nYOU?");
            yield return Hud.I.Say("THEO", "Hollis, by candlelight again.");
            yield return Sign("CAN'T SLEEP. YOU?");
            int c = 0;
            yield return Hud.I.Choose(new[] { "Knock once. (yes, can't sleep)", "Knock twice. (no)" }, r => c = r);
            yield return Knock(c == 0 ? 1 : 2);
            yield return m.NextSign("SOMEONE IS\nSINGING\nUNDER WATER");
            yield return Sign("SOMEONE IS SINGING. UNDER THE WATER.");
            // The checks run in order: the battery trade first, then a day-4 visit without a
            // trade, then neither.
            yield return Hud.I.Say("THEO", state.Has("hollisTrade") ? "He hears it too. So the battery works."
                : state.Has("mirror4") ? "He hears it too. With his hearing aid dead."
                : "He hears it too? Down there?");
            yield return m.NextSign("GOODNIGHT\n10C");
            yield return Sign("GOODNIGHT, 10C.");
            Sfx.At("pipe_knock_33", RadiatorPos, 0.9f);
            yield return Pause(3.6f);
        }

        IEnumerator NightMirror5()
        {
            var m = Mirror9C.I;
            m.SetSign("");
            yield return Hud.I.Say("THEO", "He's sitting in the dark. Just the candle. He doesn't " +
                "look up for a long time.");
            yield return m.Cough(1.6f);
            yield return m.NextSign("IT'S WARM\nIN THE WATER\nTHEO");
            yield return Sign("IT'S WARM IN THE WATER, THEO.");
            yield return Hud.I.Say("THEO", "No. No it isn't, Hollis.");
            int c = 0;
            // Only the knocking choice brings the sign back; pulling the mirror in just ends after
            // a short pause.
            yield return Hud.I.Choose(new[] { "Knock three and three.", "Pull the mirror in." }, r => c = r);
            if (c == 0)
            {
                Sfx.At("pipe_knock_33", RadiatorPos, 0.9f);
                yield return Pause(3.8f);
                yield return m.NextSign("SORRY\nGOODNIGHT");
                yield return Sign("SORRY. GOODNIGHT.");
            }
            else yield return Pause(0.6f);
        }

        // The radiator beat comes some seconds into the night, and holds while a visitor,
        // a choice or a scene is still going on.
        IEnumerator RadiatorNight(int n)
        {
            // Waits 24 s on night 3 and 18 s on later nights, then polls every second until no
            // door talk, blocked input, open choice or waiting visitor remains.
            yield return Pause(n == 3 ? 24f : 18f);
            while (InDoorTalk || InputBlocked || Hud.I.Choosing || visitorWaiting) yield return Pause(1f);
            // Ends quietly if the night phase ended or the night number changed during the wait.
            if (phase != Phase.Night || state.night != n) yield break;
            // Night 6 after the day-4 mirror scene plays the wrong knock and a hit on the window
            // instead of Hollis's knock.
            if (n == 6 && state.Has("mirror4"))
            {
                // 9C n4 taught him the knock was for help. Not any more.
                Sfx.At("pipe_knock_wrong", RadiatorPos, 1f, 1f, false, 14f);
                state.Set("heardWrongKnock6");
                yield return Pause(5.2f);
                yield return Hud.I.Say("THEO", "That's not three and three.");
                // A second 22 s wait and the same hold, then the window event is skipped if the
                // window is already broken.
                yield return Pause(22f);
                while (InDoorTalk || InputBlocked || Hud.I.Choosing || visitorWaiting) yield return Pause(1f);
                if (phase != Phase.Night || state.night != 6 || state.windowBroken) yield break;
                Sfx.At("glass_thud", new Vector3(-2.3f, 1.4f, 4.1f), 1f, 0.9f, false, 14f);
                // "handprint" is applied to visuals before Theo reacts to the thud.
                state.Set("handprint");
                StateVisuals.I.Apply(state);
                yield return Pause(1.2f);
                yield return Hud.I.Say("THEO", "Something hit the window. From {outside}. We're on the " +
                    "tenth floor.");
            }
            else
            {
                // Night 5 plays the knock slightly lower in pitch (0.9).
                Sfx.At("pipe_knock_33", RadiatorPos, 0.8f, n == 5 ? 0.9f : 1f, false, 14f);
                yield return Pause(3.4f);
                // Nights 3 to 5 count as Hollis knocking; on night 7, or night 6 without
                // "mirror4", this is false.
                hollisKnocked = n <= 5;
                // Night 3's line, and the next one when the night mirror is available, carry a
                // condition that turns false once the night mirror opens.
                if (n == 3) yield return Hud.I.Say("THEO", "Someone's knocking on the radiator pipe. Three, " +
                    "then three. From downstairs? {(the window)}", null, 1f, default, false, -1f, false,
                    () => !InNightMirror);
                else if (NightMirrorAvailable) yield return Hud.I.Say("THEO", "Three and three. Hollis is " +
                    "awake. {(the window)}", null, 1f, default, false, -1f, false, () => !InNightMirror);
                else if (n == 4 && state.Has("mirror4")) yield return Hud.I.Say("THEO", "Three and three. Goodnight, Hollis.");
                else if (n == 5 && state.Has("mirror4")) yield return Hud.I.Say("THEO", "Three and three. Slower than last night.");
            }
        }

        /// <summary>
        /// Read-only view of whether a visitor is knocking and not yet engaged.
        /// </summary>
        public bool VisitorWaiting => visitorWaiting;

        /// <summary>
        /// Visitor speech: the speaker shows as "VOICE" until the visit is identified, and the
        /// visit's pitch is scaled by `pitchMul`.
        /// </summary>
        IEnumerator V(VisitSpec v, string text, float pitchMul = 1f, bool bark = false, System.Func<bool> still = null)
        {
            yield return Hud.I.Say(v.identified ? v.speaker : "VOICE", text, v.voice, v.pitch * pitchMul,
                Visitor.I.VoicePos, true, -1f, bark, still);
        }

        // The visitor knocks on and off until the door is engaged or their patience runs out.
        IEnumerator WaitAtDoor(VisitSpec v, System.Action<bool> engaged)
        {
            // The visit is stored for use elsewhere, and the tutorial prompt is cleared before
            // knocking starts.
            currentVisit = v;
            Tutorial.ClearRequest();
            // Resetting the look timer restarts the peephole commentary thresholds for this
            // visitor.
            if (Peephole.I) Peephole.I.lookedTime = 0f;
            visitorWaiting = true;
            doorEngaged = false;
            float t = 0f, next = 0f;
            int k = 0;
            // The very first visitor waits until the player has learnt to answer.
            float patience = state.night == 1 && !Tutorial.Done("answer") ? float.MaxValue : v.patience;
            bool nudged = false;
            while (!doorEngaged && t < patience)
            {
                // While the night mirror is open, `t` does not advance and no knocks play, so the
                // visitor waits without losing patience.
                if (InNightMirror) { yield return null; continue; }
                // The night-1 nudge plays once, after 28 s, and only if the player is not near the
                // door or there is no peephole.
                if (!nudged && t > 28f && state.night == 1 && (!Peephole.I || !Peephole.I.NearDoor()))
                {
                    nudged = true;
                    StartCoroutine(Hud.I.Bark("THEO", "Still knocking. I'd better answer. {(the front door)}",
                        null, 1f, default, false, () => visitorWaiting && !doorEngaged));
                }
                // The first knock plays at once. Each later gap is knockEvery plus a random
                // offset: with knockEvery 6 at t = 10, the next knock falls between 14.5 and 18.
                if (t >= next)
                {
                    Visitor.I.Knock(v.knock, v.knockVol, v.knockPitch);
                    // Each knock speaks the next knock line until the list runs out; after that
                    // the knocks carry on silently.
                    if (k < v.knockLines.Count)
                        StartCoroutine(V(v, v.knockLines[k], 1f, true, () => visitorWaiting && !doorEngaged));
                    k++;
                    next = t + v.knockEvery + Random.Range(-1.5f, 2f);
                }
                PeepCommentary(v);
                // Patience counts real frame time.
                t += Time.deltaTime;
                yield return null;
            }
            // The callback gets true if the door was engaged, false if patience ran out.
            visitorWaiting = false;
            engaged(doorEngaged);
        }

        // Whatever is quoted in a choice label is what Theo says out loud; pull it out for the screen.
        static string SpokenPart(string label)
        {
            // Returns null for an empty label, and for a label with no quoted part, so DoorTalk
            // says nothing extra.
            if (string.IsNullOrEmpty(label)) return null;
            // The label is localised first, so the quotes are found in the translated text.
            label = Loc.T(label);
            var parts = new List<string>();
            // Straight quotes at each end — English — or «guillemets» in Russian.
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(
                label, "[\"“«]([^\"”»]+)[\"”»]"))
                parts.Add(m.Groups[1].Value.Trim());
            return parts.Count > 0 ? string.Join(" ", parts) : null;
        }

        // When the corridor light is out, the peephole shows nothing unless your own
        // flashlight is on.
        bool CorridorDark => !Atmos.I.CorridorLitNow && !(PlayerController.I.flashOn && state.HasLight);

        // Peephole commentary: while the person's standing outside and you're watching,
        // Theo notices more the longer you look.
        void PeepCommentary(VisitSpec v)
        {
            // Does nothing unless a peephole exists and is active.
            if (!Peephole.I || !Peephole.I.Active) return;
            // Once per visit, after 0.7 s of looking with a working flashlight on and a visitor
            // model present, the light-seen reaction starts.
            if (!v.lightSeen && Peephole.I.lookedTime > 0.7f
                && PlayerController.I.flashOn && state.HasLight && Visitor.I.model != null)
            {
                v.lightSeen = true;
                StartCoroutine(LightSeen(v));
            }
            // After 1.1 s of looking, the visit's peephole line plays once.
            if (!v.peepSaid && Peephole.I.lookedTime > 1.1f && !string.IsNullOrEmpty(v.peepLine))
            {
                v.peepSaid = true;
                bool dark = CorridorDark;
                // In a dark corridor a fallback line is used instead; if the visit gives none, a
                // generic one with the flashlight hint plays.
                string line = dark ? (v.peepDark ?? "I can't make out a face. {(F: flashlight)}") : v.peepLine;
                // Seeing a face in the light can identify the visitor, after which V shows the
                // real speaker instead of "VOICE".
                if (!dark && v.recognizeOnSight) v.identified = true;
                StartCoroutine(Hud.I.Say("THEO", line, null, 1f, default, false, -1f, false,
                    dark ? new System.Func<bool>(() => visitorWaiting && CorridorDark)
                         : new System.Func<bool>(() => visitorWaiting)));
                // In the dark the flag is reset, so the real line can still play once there is
                // light.
                if (dark) v.peepSaid = false;   // say the real line once there's light to see by
                // The timer has to climb from -4 back past 1.1 before the line is tried again.
                if (dark) Peephole.I.lookedTime = -4f;   // hold it off for a while
            }
            // Edith's hint, only in a lit corridor and only while she's still early on.
            if (!CorridorDark && !v.hintSaid && Peephole.I.lookedTime > 3.5f && !string.IsNullOrEmpty(v.edithHint))
            {
                // Edith's hint needs her guest record to exist with a stage below 2; otherwise
                // `hintSaid` stays false and this is checked again on the next call.
                var e = state.GetGuest("Edith");
                if (e != null && e.stage < 2)
                {
                    v.hintSaid = true;
                    StartCoroutine(Hud.I.Say("EDITH", v.edithHint, "voice_old_woman", 1f,
                        StateVisuals.I.GuestHead("Edith"), false, -1f, false,
                        () => visitorWaiting && !doorEngaged));
                }
            }
        }

        IEnumerator DoorTalk(VisitSpec v, List<Opt> opts, System.Action<string> result)
        {
            // InDoorTalk holds RadiatorNight's knocks until the talk ends.
            InDoorTalk = true;
            InputBlocked = true;
            if (Journal.I) Journal.I.SetOpen(false);
            // The player is walked to the door and turned to 180 degrees before the options
            // appear.
            yield return PlayerController.I.MoveTo(new Vector3(0f, 0.05f, -2.95f), 180f, 2f, 0.8f);
            // Movement is frozen, but input is unblocked so the choice menu can be used.
            PlayerController.I.frozen = true;
            InputBlocked = false;
            Tutorial.Mark("answer");
            // A positive look timer drops to 0, so peephole lines restart their timing; a negative
            // hold-off is kept.
            Peephole.I.lookedTime = Mathf.Min(Peephole.I.lookedTime, 0f);

            string outcome = null;
            while (outcome == null)
            {
                // Options are filtered again each round, so a `show` check can react to what an
                // earlier pick changed.
                var visible = opts.Where(o => o.show == null || o.show()).ToList();
                int c = 0; bool choosing = true;
                // 75s to read the options; if time runs out, the last one is taken.
                StartCoroutine(Hud.I.Choose(visible.Select(o => o.label).ToList(), r => { c = r; choosing = false; },
                    null, 75f, visible.Count - 1, false));
                while (choosing) { PeepCommentary(v); yield return null; }
                Tutorial.Mark("choose");
                // `once` options are removed from the caller's own list, so they stay gone for
                // later rounds.
                var pick = visible[c];
                if (pick.once) opts.Remove(pick);
                // Whatever Theo says out loud goes on the screen too.
                string quoted = SpokenPart(pick.label);
                // The quoted words are spoken first, then the option's own action runs.
                if (quoted != null) yield return Hud.I.Say("THEO", quoted);
                if (pick.run != null) yield return pick.run();
                // Picks without an outcome return to the menu; the loop ends only on a pick that
                // has one.
                if (pick.outcome != null) outcome = pick.outcome;
            }
            // The peephole is forced closed and the player unfrozen before the outcome is
            // reported.
            Peephole.I.Force(false);
            PlayerController.I.frozen = false;
            InDoorTalk = false;
            result(outcome);
        }
    }
}
