/*
 * Builds each guest's dialogue and plays the two endings where the Tide takes the flat. TalkLines
 * returns an ordered list of lines for a guest, chosen by id, by Mood of their stage and by night.
 * NextTalk adds one-off lines in front of that list and then steps through it with a counter kept
 * in talkCount, falling back to TalkedOut once the list is used up. NoteSweetAsk, CanGiveSweet and
 * GiveSweet use the "edithSweet" and "edithSweetGiven" flags to trade one supply for a battery.
 * TideEnding locks input, sends the boat away and runs TideDoor or TideWindow, which fill
 * tideFigures and drive TideFx, before TideTakesHim and EndCard.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Waterline
{
    public partial class GameDirector : MonoBehaviour
    {
        // What a guest has to say on a given night, by how far the water has got into them.
        List<string> TalkLines(string id, int stage, int night)
        {
            // The list is rebuilt on every call, so NextTalk's counter indexes a fresh list each
            // time and the order of Add calls is the order the lines are spoken.
            var lines = new List<string>();
            // Mood splits into three branches per guest: 0, 1, and any other value, which falls
            // into the final else of each block.
            int mood = Mood(stage);

            // After the water has gone: one line each.
            if (night >= 8)
            {
                // Only one line is returned from night 8 on, so the second talk that night already
                // reaches TalkedOut. Edith and Walt switch lines at stage 1, and any other id
                // switches at stage 2.
                if (id == "Edith")
                    lines.Add(stage >= 1
                        ? "The cough's nearly gone. I slept all night, Theo. No dreams about the water."
                        : "A whole month dry. I still put a pot under the ceiling every night. Silly old woman.");
                else if (id == "Walt")
                    lines.Add(stage >= 1
                        ? "Funny. Since it stopped I can't stand the smell of the river. Good. Let it stay down there."
                        : "First thing I do out there - see if the shop's still standing. Then we'll see.");
                else
                    lines.Add(stage >= 2
                        ? "It's so quiet without the Song. I kind of miss it. Don't tell anyone."
                        : "I got the radio half working. Somebody upriver is reading out names of survivors. We should be on that list.");
                return lines;
            }

            // The clamp maps nights 0 and 1 onto the night-2 lines and lets night 7 land in each
            // switch's default. For example, night 1 gives n = 2.
            int n = Mathf.Clamp(night, 2, 7);
            if (id == "Edith")
            {
                if (mood == 0)
                {
                    // Each case adds three lines. On nights 3 to 5 a fourth reminder may follow
                    // the switch, so it is only reached on the fourth talk of that night.
                    switch (n)
                    {
                        case 2:
                            lines.Add("In '57 the river came up to the third floor. Took three weeks to go down. It started just like this.");
                            // This line contains both "sweet" and "sugar", the words NoteSweetAsk
                            // looks for before it sets the "edithSweet" flag.
                            lines.Add("Is there anything {sweet} in the flat, dear? A biscuit, a sugar lump. My hands go shaky without it.");
                            lines.Add(EdithBiscuitLine("Biscuit's still at my place, under the bed. He'll be furious with me. Cats hold grudges, you know."));
                            break;
                        case 3:
                            lines.Add("If anyone else knocks, look at their {clothes} first, dear. Soaked through means they've been down in that water. Ask them where they've been.");
                            lines.Add("Frank would have liked you. He fixed everything with string and a bad temper.");
                            lines.Add("Fifty-one years in this building and I never noticed how the stairs creak. Now I can't stop listening.");
                            break;
                        case 4:
                            lines.Add("The ones who drank the river in '57... they walked down to the water one night. All of them. {Singing}.");
                            lines.Add("Your Ava. What does she like? Tell me something about her. I want to know who we're waiting for.");
                            lines.Add("I've stopped winding my watch. What's the point of the time, when every hour is the same rain?");
                            break;
                        case 5:
                            lines.Add("When someone knocks, ask them a few questions. Don't let them hurry you.");
                            lines.Add("I dreamt I was knitting a scarf that went all the way down the stairs. Into the water. Someone was {pulling}.");
                            lines.Add("If it comes to it, dear, you go out that window first. I've had my turn.");
                            break;
                        case 6:
                            lines.Add("I'm glad you let me in, Theo. I'd be singing with them by now.");
                            lines.Add("The boats on the radio. Rescue Four. Do you think they take old women? I'm very light.");
                            lines.Add("Tell your girl about these nights one day. Not the frightening parts. The part where we were {kind}.");
                            break;
                        default:
                            lines.Add("Hold the door, Theo. Whatever it sounds like.");
                            lines.Add("I've packed my handbag. Pills, Frank's photo, a comb. That's a whole life, apparently.");
                            lines.Add("Whatever happens tonight - thank you for the tea. Even if it was only hot water.");
                            break;
                    }
                    // She asked for something sweet and nothing came.
                    if (n >= 3 && n <= 5 && state.Has("edithSweet") && !state.Has("edithSweetGiven"))
                        lines.Add("You didn't find anything sweet, did you? Never mind, dear. Never mind.");
                }
                else if (mood == 1)
                {
                    // Mood 1 has two lines per night. Nights 2 and 3 share one pair, and night 7
                    // uses the final else.
                    if (n <= 3)
                    {
                        lines.Add("I'm fine, dear. Just a cough. It's only... {salt}.");
                        lines.Add("My mouth tastes like the beach at Revere. Isn't that funny? I haven't been since 1962.");
                    }
                    else if (n == 4)
                    {
                        lines.Add("Could you fetch me some water? No - not from the tap. ...Why did I say that?");
                        lines.Add("My hands are so cold. Hold one? Just for a minute.");
                    }
                    else if (n == 5)
                    {
                        lines.Add("I keep waking up at the window, Theo. I don't remember getting up.");
                        lines.Add("Don't look at me like that. Old women cough. It's what we do.");
                    }
                    else if (n == 6)
                    {
                        lines.Add("The rain sounds like applause tonight. Who's it for?");
                        lines.Add("I'd like a bath. A long one. Isn't that silly?");
                    }
                    else
                    {
                        lines.Add("Whatever I say tonight, dear - don't open the door for me.");
                        lines.Add("I can hear Frank under the water. He's calling me Edie. Nobody's called me that since...");
                    }
                }
                else if (n <= 4)
                {
                    lines.Add("I can hear the water breathing, Theo. Can't you?");
                    lines.Add("It isn't cold down there. Everybody thinks it's cold.");
                }
                else if (n == 5)
                {
                    lines.Add("Biscuit would have loved the water. Cats don't, you know. He would have.");
                    lines.Add("Sit with me. Listen. Under the rain. Somebody's humming my {name}.");
                }
                else if (n == 6)
                {
                    lines.Add("My skin doesn't feel like mine, Theo. It feels like a coat. I could take it off.");
                    lines.Add("Open the window a little. Just a crack. For the air.");
                }
                else
                {
                    lines.Add("We'll all be together tonight. All the floors. Isn't that lovely?");
                    lines.Add("Don't be frightened, dear. It's only water. You're mostly water too.");
                }
            }
            else if (id == "Walt")
            {
                // Night 2 gives Walt only two lines, while the other calm nights give three. The
                // door remark comes back on night 3.
                if (mood == 0)
                {
                    switch (n)
                    {
                        case 2:
                            lines.Add("Board up that door. Half the ground floor's coming up these stairs, and not all of them are asking nicely.");
                            lines.Add("You've got a good door. Steel core? No? Well. It's a good door anyway.");
                            break;
                        case 3:
                            lines.Add("That food won't last. Rationing, Theo. One can a day.");
                            lines.Add("Forty years I ran that shop on the corner. Forty years and the river takes it in a week.");
                            lines.Add("You've got a good door. Steel core? No? Well. It's a good door anyway.");
                            break;
                        case 4:
                            lines.Add("Heard them on the landing this morning. Going door to door, handing out fish. {Raw} fish. You can smell it through the door.");
                            lines.Add("My wife used to say I'd die behind that counter. She meant it as a complaint. Turns out it was a forecast.");
                            lines.Add("Don't waste the flashlight looking at things you already know are there.");
                            break;
                        case 5:
                            lines.Add("Stay back from the glass, Theo. There's debris coming down off the buildings.");
                            lines.Add("Count the planks. If we're smart we've got two more nights of door. If we're not, one.");
                            lines.Add("The kid with the radio set - sharp. Talks too much. Reminds me of my nephew before the army.");
                            break;
                        case 6:
                            lines.Add("If the window goes, we're done. Board it up.");
                            lines.Add("I sold umbrellas half my life. Never thought I'd see rain I didn't want to sell to.");
                            lines.Add("When the boat comes - and it will - you don't look back at this place. Promise me.");
                            break;
                        default:
                            lines.Add("Forty years my shop was on that corner. Forty years. Hold that door.");
                            lines.Add("Last night. Feels like Christmas Eve. Only the presents {bite}.");
                            lines.Add("If I'm slow on the jump, you leave me. Don't argue. That's a deal.");
                            break;
                    }
                }
                else if (mood == 1)
                {
                    // Nights 2 to 4 share this pair of lines.
                    if (n <= 4)
                    {
                        lines.Add("Don't look at me like that. I'm fine. Just thirsty. So {thirsty}.");
                        lines.Add("Pipes are sweating. Smell that? Low tide. Ten floors up.");
                    }
                    else if (n == 5)
                    {
                        lines.Add("Bit of a chill. Don't stand so close, I said I'm fine.");
                        lines.Add("Can't get the taste of salt out of my mouth. Tried chewing coffee grounds. Nothing.");
                    }
                    else if (n == 6)
                    {
                        lines.Add("My hands keep curling. Like I'm holding a rope. I'm not holding anything.");
                        lines.Add("Stop counting cans when I'm in the room. I can hear you counting.");
                    }
                    else
                    {
                        lines.Add("If I go strange tonight, Theo, the hammer's under the sofa. You know what I mean.");
                        lines.Add("I dreamt the shop was open. Customers out the door. All of them {dripping}.");
                    }
                }
                else if (n <= 4)
                {
                    lines.Add("The shop's not gone, Theo. It's just... deeper.");
                    lines.Add("I went swimming in my sleep. Woke up soaked.");
                }
                else if (n == 5)
                {
                    lines.Add("Stop counting cans, Theo. Nobody's hungry down there.");
                    lines.Add("The lights are still on in the shop. I can see them from the window. Underwater. Isn't that funny?");
                }
                else if (n == 6)
                {
                    lines.Add("They've kept my stool for me. Behind the counter. Right where I left it.");
                    lines.Add("Hear that? The bell over the shop door. Someone's come in.");
                }
                else
                {
                    lines.Add("Tonight the whole street comes up to say hello. Be polite.");
                    lines.Add("You'll like it down there. It's quiet. Nobody {knocks}.");
                }
            }
            else
            {
                // This branch covers every id that is neither Edith nor Walt.
                if (mood == 0)
                {
                    switch (n)
                    {
                        // Nights 2, 3 and 4 fall through to the same three lines.
                        case 2:
                        case 3:
                        case 4:
                            lines.Add("This is KD1-WTR, Dez... sorry. Habit. I introduce myself like a radio now.");
                            lines.Add("Thanks for letting me in. Eighth floor's gone quiet. Like, everyone-left quiet. Or everyone-{stayed} quiet.");
                            lines.Add("If I can find a battery, I'll check the ham bands. Somebody out there has to be talking.");
                            break;
                        case 5:
                            lines.Add("Rescue Four. They're real, man. I logged their call sign twice before my set died.");
                            lines.Add("Your kid's across the river? The north bank's higher. Way higher. She's probably dry and {bored}.");
                            lines.Add("I always thought the end of the world would be loud. It's mostly just... dripping.");
                            break;
                        case 6:
                            lines.Add("The robe people knocked on my door on eight, before I came up. Handed me a fish through the gap. It was still {moving}.");
                            lines.Add("If the boat comes, think they'll let me bring the radio? It's literally my whole personality.");
                            lines.Add("My mom's in Worcester. Dry as a cracker. She's gonna be so smug about it.");
                            break;
                        default:
                            lines.Add("Last night. I'm staying up to log everything. Somebody should have a record.");
                            lines.Add("When we jump - feet first, knees soft. I read that. On a forum. Very reliable forum.");
                            lines.Add("Hey. If I don't make it out - tell the ham guys KD1-WTR signed off clean.");
                            break;
                    }
                }
                else if (mood == 1)
                {
                    // For this guest, mood 1 uses one pair of lines for nights 2 through 5.
                    if (n <= 5)
                    {
                        lines.Add("Sorry about the coughing, man. It tastes like the ocean. It's in my throat.");
                        lines.Add("Water's fine though. Water's... really good. Weird thing to say. Forget I said it.");
                    }
                    else if (n == 6)
                    {
                        lines.Add("My skin's peeling, man. Underneath it's... shiny. That's fine. That's probably fine.");
                        lines.Add("I picked up a frequency nobody's using. It's just breathing. Thousands of them.");
                    }
                    else
                    {
                        lines.Add("If I start humming, hit me. I mean it.");
                        lines.Add("Stop staring. I'm still me. {Mostly}.");
                    }
                }
                else if (n <= 5)
                {
                    lines.Add("I keep hearing the radio, even when it's off. The {Song}. It's kinda beautiful?");
                    lines.Add("Breathing's optional, did you know? I'm testing it.");
                }
                else if (n == 6)
                {
                    lines.Add("They broadcast on every band now. I could answer them. I know the frequency in my teeth.");
                    lines.Add("Your window would make such a good antenna. Wide open.");
                }
                else
                {
                    lines.Add("Tonight's the big broadcast. Everybody's tuning in.");
                    lines.Add("Don't worry about the boat, man. We've got a better {ride}.");
                }
            }
            // When mood is 0 the list always has at least two lines. In the other branches it has
            // exactly two.
            return lines;
        }

        // What a guest says once the night's lines have run out.
        static string TalkedOut(string id, int stage)
        {
            // This uses the raw stage rather than Mood, so stage 2 and above get the distracted
            // replies. Ids other than Edith and Walt share the last reply in each group.
            if (stage >= 2)
            {
                if (id == "Edith") return "Shh. Listen.";
                if (id == "Walt") return "Later, Theo. I'm listening to the shop.";
                return "Shh. They're broadcasting.";
            }
            if (id == "Edith") return "Go on, dear. I'm all right. We'll talk tomorrow.";
            if (id == "Walt") return "We've talked enough. Go do something useful.";
            return "Gonna rest my throat, man. Later.";
        }

        /// <summary>
        /// Returns one line per call and advances that guest's counter, except when the one-off
        /// biscuit question fires.
        /// </summary>
        string NextTalk(Guest g)
        {
            // Fires on a night whose "biscuitEatenDay" flag is set. On night 4, for example, that
            // is "biscuitEatenDay4". Once "biscuitKitchenAsked" is set it never fires again in the
            // run.
            if (g.id == "Edith" && g.stage < 3 && state.Has("biscuitEatenDay" + state.night) &&
                !state.Has("biscuitKitchenAsked"))
            {
                state.Set("biscuitKitchenAsked");
                // This returns before talkCount is touched, so the night's regular lines still
                // start from the first one afterwards.
                return "What have you been cooking, Theo? ...Where's Biscuit?";
            }

            List<string> lines = TalkLines(g.id, g.stage, state.night);
            // The bath line is only offered to living guests other than the one named. Putting it
            // at index 0 makes it the first regular line and pushes the rest back by one.
            string dead = BathBodyToday;
            if (dead != null && dead != g.id && g.stage < 3)
                lines.Insert(0, BathTalk(g.id, dead));

            // Each guest goes through the night's lines in order, one per talk.
            string key = g.id + ":" + state.night + ":" + Mood(g.stage);
            int said;
            // TryGetValue leaves said at 0 when the key is missing, so the first talk gets index
            // 0.
            talkCount.TryGetValue(key, out said);
            // The counter keeps rising after the lines run out. Every later call then fails the
            // bounds check and gets TalkedOut.
            talkCount[key] = said + 1;
            if (said >= lines.Count) return TalkedOut(g.id, g.stage);
            return lines[said];
        }

        /// <summary>
        /// The match is case-sensitive and needs a non-null text. Words like "Sweet" with a capital
        /// letter would not set the flag.
        /// </summary>
        void NoteSweetAsk(string id, string text)
        {
            if (id == "Edith" && text != null && (text.Contains("sweet") || text.Contains("sugar")))
                state.Set("edithSweet");
        }

        /// <summary>
        /// Needs Edith at stage below 3, the day phase, an earlier ask, no gift yet and at least
        /// one supply. The supply check keeps the decrement in GiveSweet from going below zero.
        /// </summary>
        bool CanGiveSweet(Guest g)
        {
            return g.id == "Edith" && g.stage < 3 && phase == Phase.Day && state.Has("edithSweet") &&
                   !state.Has("edithSweetGiven") && state.supplies > 0;
        }

        IEnumerator GiveSweet(Guest g)
        {
            // Input stays blocked until one of the two exits below clears it. Both the early
            // stage-2 exit and the normal end reset it.
            InputBlocked = true;
            Vector3 head = StateVisuals.I.GuestHead("Edith");
            // The cost is paid and "edithSweetGiven" is set before any dialogue. That makes
            // CanGiveSweet false while the scene plays.
            state.supplies--;
            state.Set("edithSweetGiven");
            UpdateHud();
            Sfx.Play("search", 0.4f, 1.2f, true);

            // The checks run in order: nightstand searched, then the "peaches" flag, then sugar.
            // This choice only changes Theo's words, since the cost is always one supply.
            string what = state.IsUsed("search:Nightstand") ? "One of Ava's candy bars. Don't tell her."
                : state.Has("peaches") ? "Peaches. Hollis sent them up. They're the sweetest thing we've got."
                : "It's only sugar from the jar. A spoon of it in hot water.";
            yield return Hud.I.Say("THEO", "Here, Edith. " + what, null, 1f);

            // Too far gone to taste it - no battery then.
            if (g.stage >= 2)
            {
                // At stage 2 the supply is still spent and the flag still set, but no battery is
                // handed over.
                yield return Hud.I.Say("EDITH", "...It tastes of salt, dear. Everything does now. But thank you.",
                    "voice_old_woman", 0.88f, head);
                InputBlocked = false;
                yield break;
            }

            yield return Hud.I.Say("EDITH", "Oh, Theo. Look at that. Frank used to bring me something sweet every Friday. Forty-six years of Fridays.",
                "voice_old_woman", 1f, head);
            yield return Hud.I.Say("EDITH", "Here - Frank's old torch is in my handbag. The {batteries} should still be good. Take them, dear. My eyes are no use in the dark.",
                "voice_old_woman", 1f, head);
            // Only stages 0 and 1 reach this line, so the battery reward is given at most once,
            // because of the "edithSweetGiven" flag.
            state.batteries++;
            UpdateHud();
            Hud.I.Caption("+1 BATTERY", 2.6f);
            yield return Hud.I.Say("THEO", "Thank you, Edith.", null, 1f);
            InputBlocked = false;
        }

        // The Tide takes the flat - through the front door, or up to the window.
        IEnumerator TideEnding(bool viaWindow)
        {
            // Freezes both movement and looking, and clears tutorial prompts and the countdown, so
            // nothing from normal play shows during the ending.
            InputBlocked = true;
            PlayerController pc = PlayerController.I;
            pc.frozen = true;
            pc.lookFrozen = true;
            Tutorial.ClearRequest();
            Tutorial.Sticky = null;
            Hud.I.SetCountdown("");

            // The boat is only sent away if it is not already away. The window ending also gives
            // it an AwayBoost of 3.2.
            if (RescueBoat.I && RescueBoat.I.CurrentMode != RescueBoat.Mode.Away)
            {
                RescueBoat.I.FixLine(false);
                RescueBoat.I.SetMode(RescueBoat.Mode.Away);
                if (viaWindow) RescueBoat.I.AwayBoost = 3.2f;
            }

            // Maren's version needs both the deal flag and the window route. The door ending is
            // never "promised".
            bool promised = state.marenDeal && viaWindow;
            TideFx fx = TideFx.Begin(viaWindow);
            Sfx.I.SetDrone(0.45f);

            // The first guest still in the room calls out.
            foreach (Guest g in state.guests)
            {
                if (g.stage < 3 && StateVisuals.I.GuestModel(g.id) != null)
                {
                    string shout = g.id == "Edith" ? "Theo? Theo, dear, {no}-"
                        : g.id == "Walt" ? "Brennan! What are you doing?!"
                        : "Dude. Dude, {don't}-";
                    // The bark runs as its own coroutine, so the ending keeps moving while the
                    // line plays.
                    StartCoroutine(Hud.I.Bark(g.id.ToUpper(), shout, GuestVoice(g.id), 1f,
                        StateVisuals.I.GuestHead(g.id), false, null));
                    break;
                }
            }

            if (viaWindow) yield return TideWindow(fx, promised);
            else yield return TideDoor(fx);

            // Both routes end in TideTakesHim, which gets the promise and route flags.
            yield return TideTakesHim(fx, promised, viaWindow);
            // tideCam is turned off only after TideTakesHim finishes, just before the end card.
            tideCam = false;
            yield return EndCard();
        }

        IEnumerator TideDoor(TideFx fx)
        {
            PlayerController pc = PlayerController.I;
            // The figures are placed before the player walks to the door, so they are already in
            // the corridor when it opens.
            TideCrowdInCorridor();
            if (WindowView.I) WindowView.I.SetFinalRise(1f);

            // Theo walks to a spot just inside the door, facing 180 degrees, before the tide
            // camera takes over at the same yaw.
            yield return pc.MoveTo(new Vector3(0f, 0.05f, -3.42f), 180f, 4f, 0.7f, true);
            StartTideCamera(180f, 4f);
            fx.glow = 0.3f;
            // The flashlight only turns on if there is light in state, the player has a flashlight
            // and it is off, so it is never toggled off.
            if (state.HasLight && pc.FlashlightAvailable && !pc.flashOn)
            {
                pc.SetFlash(true);
                Sfx.Play("flashlight_click", 0.5f, 1f, true);
            }
            Sfx.I.SetSong(0.35f);
            yield return Quiet(0.6f);

            // Theo pries the boards off the door himself, last one first.
            var boards = new List<Debris>();
            // Boards come off from the highest index down. With three boards, for example, i runs
            // 2, 1, 0. The index is capped at DoorMax - 1, even if state.door is higher.
            for (int i = Mathf.Min(state.door, GameState.DoorMax) - 1; i >= 0; i--)
            {
                GameObject plank = StateVisuals.I.Plank(false, i);
                // Planks that are missing or already hidden are skipped without a sound or a wait.
                if (plank == null || !plank.activeSelf) continue;

                Vector3 at = plank.transform.position;
                LookAtPoint(at);
                Sfx.At("wood_creak", at, 0.7f, Random.Range(0.9f, 1.15f), false, 8f, null);
                // A loose Debris copy is animated and thrown while the fixed plank is hidden, so
                // the static door visuals stay as they were.
                Debris board = Debris.CopyOf(plank, 1f, Vector3.zero);
                plank.SetActive(false);
                // Even indices pry from one end and odd indices from the other, so neighbouring
                // boards swing in opposite directions.
                yield return PryOff(board, i % 2 == 0 ? 1f : -1f, 0.32f);
                Sfx.At("wood_crack", at, 0.75f, Random.Range(0.95f, 1.2f), false, 8f, null);
                pc.Shake(0.25f, 0.2f);
                board.Throw(new Vector3(Random.Range(-0.7f, 0.7f), 0.5f, Random.Range(0.4f, 0.9f)),
                    new Vector3(Random.Range(-120f, 120f), Random.Range(-60f, 60f), Random.Range(-200f, 200f)));
                boards.Add(board);
                yield return Quiet(0.18f);
            }
            // state.door is zeroed only after every board is off, and Apply then brings the static
            // visuals in line with that state.
            state.door = 0;
            StateVisuals.I.Apply(state);

            LookAtPoint(new Vector3(0.35f, 1.05f, -4.1f));
            yield return Quiet(0.5f);
            Sfx.Play("door_chain", 0.6f, 1f, true);
            yield return Quiet(0.4f);
            Sfx.Play("deadbolt", 0.8f, 1f, true);
            yield return Quiet(0.5f);

            Transform door = World.T("FrontDoor");
            Sfx.Play("door_open", 0.8f, 0.85f, true);
            // The step forward runs alongside the door swing instead of waiting for it.
            StartCoroutine(TideStep(new Vector3(0.1f, 0.05f, -2.5f), 1.1f));
            if (door)
            {
                // Colliders are turned off before the swing, so the moving door pushes neither the
                // player nor the figures.
                foreach (Collider c in door.GetComponentsInChildren<Collider>())
                    c.enabled = false;
                StartCoroutine(SwingDoor(door, -88f, 1.8f));
            }

            fx.glow = 1f;
            Sfx.At("wave_impact", new Vector3(0f, 0.3f, -4.6f), 0.55f, 0.7f, false, 20f, null);
            Sfx.I.SetFlow(1f);
            Sfx.I.SetSong(0.7f);
            // Only the first figure gets the light. With an empty list, none does.
            if (tideFigures.Count > 0) fx.LightFigure(tideFigures[0]);
            // The flood runs in two stages: a partial one here and a full Flood(1f) after the
            // figures step in.
            fx.Flood(0.4f, 0.05f, 2.8f);
            tPitch = 2f;
            yield return Quiet(1.6f);

            // Figure f goes to CorridorSpot(f), so the first three get their own spots and any
            // later ones share the default.
            for (int f = 0; f < tideFigures.Count; f++)
                StartCoroutine(FigureTo(tideFigures[f], CorridorSpot(f), 0.45f, true, null));
            yield return Quiet(1.4f);

            fx.Flood(1f, 0.22f, 9f);
            tPitch = 48f;
            yield return Quiet(1.4f);
        }

        // Where the figures stand in the corridor once the door is open.
        static Vector3 CorridorSpot(int i)
        {
            switch (i)
            {
                // Indices 0 to 2 have separate positions. Index 3 and above all return the same
                // spot.
                case 0: return new Vector3(0.1f, 0f, -4.55f);
                case 1: return new Vector3(-0.8f, 0f, -4.85f);
                case 2: return new Vector3(0.85f, 0f, -4.8f);
                default: return new Vector3(-1.9f, 0f, -5.1f);
            }
        }

        /// <summary>
        /// The crowd is rebuilt from Visitor on each call, and its list order puts the main model
        /// first.
        /// </summary>
        void TideCrowdInCorridor()
        {
            tideFigures.Clear();
            Visitor visitor = Visitor.I;
            // New figures are only spawned when no visitor model is present. An existing model and
            // its extras are reused as they are.
            if (visitor.model == null)
            {
                visitor.Spawn("Char_Drowned", "Drowned", 2, 1f, new Vector3(0.3f, 0f, -5f), 0f);
                visitor.SpawnExtra("Char_Drowned", "Drowned", 2, new Vector3(-1.1f, 0f, -5.6f), 30f);
                string turned = TurnedCandidate();
                // A third figure appears only when TurnedCandidate names someone other than
                // "Drowned".
                if (turned != "Drowned")
                    visitor.SpawnExtra("Char_" + turned, turned, 3, new Vector3(1f, 0f, -5.4f), -30f);
            }
            if (visitor.model) tideFigures.Add(visitor.model.transform);
            // Only extras further out than z = -4.2 count as corridor figures. All three spawn
            // positions above pass this test.
            foreach (GameObject extra in visitor.Extras)
                if (extra && extra.transform.position.z < -4.2f)
                    tideFigures.Add(extra.transform);
            foreach (Transform f in tideFigures)
                KeepDrawn(f);
        }

        // The camera turns away from them now and then - they must not vanish when it does.
        static void KeepDrawn(Transform f)
        {
            // Null entries are skipped. The true argument also reaches renderers on inactive
            // children.
            if (f == null) return;
            foreach (SkinnedMeshRenderer r in f.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                r.updateWhenOffscreen = true;
        }

        // Swings a board out from one end, about its far edge.
        IEnumerator PryOff(Debris d, float dir, float dur)
        {
            Transform tr = d.transform;
            MeshFilter mf = d.GetComponentInChildren<MeshFilter>();
            // The width is the mesh's x size times the world x scale. It falls back to 1 when
            // there is no mesh filter or mesh.
            float width = mf && mf.sharedMesh ? mf.sharedMesh.bounds.size.x * mf.transform.lossyScale.x : 1f;
            // The pivot is half a width against dir. With dir = 1 the board swings about its end
            // on the -right side.
            Vector3 pivot = tr.position - tr.right * dir * width * 0.5f;
            Vector3 axis = Vector3.Cross(tr.right * dir, Vector3.forward).normalized;
            // The cross product is zero when the board's right axis points along world forward. Up
            // is used then so the rotation stays valid.
            if (axis.sqrMagnitude < 0.0001f) axis = Vector3.up;

            float done = 0f;
            for (float t = 0f; t < dur; t += Time.deltaTime)
            {
                // The angle eases from 0 to 24 degrees. At half the duration SmoothStep gives 0.5,
                // which is 12 degrees.
                float angle = Mathf.SmoothStep(0f, 1f, t / dur) * 24f;
                // Only the change since the last frame is applied, because RotateAround adds to
                // the current pose.
                tr.RotateAround(pivot, axis, angle - done);
                done = angle;
                yield return null;
            }
        }

        IEnumerator SwingDoor(Transform door, float angle, float dur)
        {
            Quaternion q0 = door.localRotation;
            // The target is an absolute local rotation, not an offset from q0, so the door always
            // ends at this yaw.
            Quaternion q1 = Quaternion.Euler(0f, angle, 0f);
            for (float t = 0f; t < dur; t += Time.deltaTime)
            {
                door.localRotation = Quaternion.Slerp(q0, q1, Mathf.SmoothStep(0f, 1f, t / dur));
                yield return null;
            }
            // The loop may stop short of t = dur, so the final assignment makes sure the door
            // reaches q1.
            door.localRotation = q1;
        }

        IEnumerator TideWindow(TideFx fx, bool promised)
        {
            PlayerController pc = PlayerController.I;
            // Theo walks to the window facing 0 degrees, and the camera then takes that yaw.
            yield return pc.MoveTo(new Vector3(-1.75f, 0.05f, 2.55f), 0f, 4f, 1f, true);
            StartTideCamera(0f, 8f);

            // The water starts at WindowView's level for night 7, but never below -0.15. Without a
            // WindowView it starts at -0.15.
            float from = WindowView.I ? Mathf.Max(WindowView.Level(7), -0.15f) : -0.15f;
            fx.outside = from;
            fx.glow = 0.6f;
            Sfx.I.SetFlow(0.7f);
            Sfx.I.SetSong(0.6f);
            Sfx.At("wave_approach", new Vector3(-1.75f, 0.5f, 6f), 0.6f, 0.8f, false, 30f, null);

            // Spawning happens after the move, because TideCrowdOutside clears the visitor first.
            TideCrowdOutside(promised);
            Transform main = tideFigures.Count > 0 ? tideFigures[0] : null;
            if (main) fx.LightFigure(main);

            // The water comes up to the sill, carrying the figures with it.
            var low = new Vector3[tideFigures.Count];
            for (int i = 0; i < tideFigures.Count; i++)
                low[i] = tideFigures[i].position;
            float t = 0f;
            while (t < 3.6f)
            {
                t += Time.deltaTime;
                float k = Mathf.SmoothStep(0f, 1f, t / 3.6f);
                fx.outside = Mathf.Lerp(from, OutsideAtSill, k);
                for (int i = 0; i < tideFigures.Count; i++)
                    tideFigures[i].position = low[i] + Vector3.up * ((i == 0 ? 2.15f : 1.35f) * k);
                if (main) LookAtPoint(main.position + Vector3.up * 1.6f);
                yield return null;
            }

            fx.glow = 1f;
            // Without a main figure the voice gets no position.
            Vector3? voiceAt = main ? main.position + Vector3.up * 1.5f : (Vector3?)null;
            if (promised)
                yield return Hud.I.Say("SISTER MAREN", "The Tide is kind, Theo Brennan. {You kept your promise.}",
                    "voice_maren", 1f, voiceAt);
            else
                yield return Hud.I.Say("VOICE", "There you are, Theo. {Let us in.}", "voice_wrong", 1f, voiceAt);

            // Boards or intact, closed glass both count as a barrier. With no boards and glass
            // already broken or open, the softer else branch runs.
            bool boarded = state.window > 0;
            bool glassUp = !state.windowBroken && !state.Has("windowOpen");
            if (boarded || glassUp)
            {
                Sfx.At("window_rattle", new Vector3(-1.75f, 1.5f, 4.1f), 0.8f, 0.8f, false, 12f, null);
                Sfx.At("wood_creak", new Vector3(-1.75f, 1.3f, 3.9f), 0.8f, 0.9f, false, 12f, null);
                pc.Shake(0.2f, 1.2f);
                yield return Quiet(1.3f);
                Sfx.Play("wave_impact", 0.9f, 0.9f, true);
                if (glassUp) Sfx.Play("glass_shatter", 0.8f, 0.8f, true);
                if (boarded) Sfx.Play("wood_crack", 0.9f, 0.85f, true);
                // BurstWindow gets both flags, so glass and boards break together when both are
                // present.
                BurstWindow(boarded, glassUp);
                StateVisuals.I.BreakWindowCross(new Vector3(0f, 0.5f, -3.2f));
                fx.Jolt(1f);
                pc.Shake(1.4f, 0.6f);
                StartCoroutine(TideStep(new Vector3(-1.6f, 0.05f, 2f), 0.35f));
                tPitch = 12f;
                // tPitch and tHeave are set here only when a barrier bursts. The open-window
                // branch leaves them as they were.
                tHeave = -8f;
            }
            else
            {
                Sfx.Play("wave_impact", 0.6f, 1f, true);
                Sfx.Play("wood_crack", 0.8f, 0.9f, true);
                StateVisuals.I.BreakWindowCross(new Vector3(0f, 0.4f, -2.6f));
                fx.Jolt(0.5f);
                StartCoroutine(TideStep(new Vector3(-1.65f, 0.05f, 2.1f), 0.8f));
            }

            // Water starts pouring in at sill height, and the first partial flood runs before the
            // figure steps through.
            fx.Pour(true);
            fx.outside = OutsideAtSill;
            fx.Flood(0.32f, 0.06f, 2.2f);
            Sfx.I.SetFlow(1f);
            Sfx.I.SetSong(0.75f);
            yield return Quiet(1f);

            if (main)
                StartCoroutine(FigureTo(main, new Vector3(-1.75f, main.position.y + 0.12f, 4.45f), 0.25f, false, null));
            // The full flood and the last tPitch value mirror the end of TideDoor, so TideTakesHim
            // starts from a similar state.
            fx.Flood(1f, 0.22f, 9f);
            yield return Quiet(1.6f);
            tPitch = 50f;
            yield return Quiet(1.2f);
        }

        void TideCrowdOutside(bool promised)
        {
            tideFigures.Clear();
            Visitor visitor = Visitor.I;
            // Unlike the corridor crowd, this one always clears the visitor and spawns again, so
            // figures from the door do not carry over.
            visitor.Clear();
            if (promised)
                visitor.Spawn("Char_Maren", "Maren", 2, 1f, new Vector3(-1.75f, -1.65f, 4.85f), 180f);
            else
                visitor.Spawn("Char_Drowned", "Drowned", 2, 1f, new Vector3(-1.75f, -1.65f, 4.85f), 180f);
            // The main figure is Maren when promised and a Drowned figure otherwise. Both start
            // below the sill at y = -1.65.
            if (visitor.model) tideFigures.Add(visitor.model.transform);

            string turned = TurnedCandidate();
            // The left figure is always Drowned. The right one is the turned guest at level 3, or
            // another Drowned figure at level 2.
            GameObject left = visitor.SpawnExtra("Char_Drowned", "Drowned", 2, new Vector3(-3.6f, -1.95f, 6.6f), 160f);
            GameObject right = visitor.SpawnExtra(turned != "Drowned" ? "Char_" + turned : "Char_Drowned", turned,
                turned != "Drowned" ? 3 : 2, new Vector3(0.3f, -2f, 7.1f), 200f);
            // The list order is main, left, right. If Spawn leaves no model, left becomes index 0
            // and gets the main figure's rise and light in TideWindow.
            tideFigures.Add(left.transform);
            tideFigures.Add(right.transform);
            foreach (Transform f in tideFigures)
                KeepDrawn(f);
        }
    }
}
