/*
 * Scripted night and day events, each written as a coroutine that plays sounds, shows HUD lines,
 * and reads or writes the shared state (guests, supplies, door, flags, night number) and the
 * current phase. Many events wait with Quiet and then re-check that phase is still Night, so a
 * phase change during a wait ends them. Player choices come back through Hud.I.Choose or
 * door-dialogue callbacks. Those choices set flags (sickDecided, clean:, quarantine:,
 * drainPlugged, biscuitEaten) that MorningDark, DayProblems and the Can properties read later.
 * DebugDark maps command strings to these events and returns a status string.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Waterline
{
    public partial class GameDirector
    {
        // ---------- THE IDENTICAL VISITOR ------------------------------------
        IEnumerator NightDouble()
        {
            // The first guest who is still well.
            Guest who = null;
            // Only guests with stage at most 1 qualify, and the first one in list order is taken.
            // Later guests are never looked at once one is found.
            foreach (Guest g in state.guests) { if (g.stage <= 1) { who = g; break; } }
            // With no such guest the whole event is skipped: nothing spawns and no door visit
            // happens.
            if (who == null) yield break;
            // The id drives every branch below. The "Edith" and "Walt" ids get their own lines,
            // and any other id falls through to the third set of lines.
            string id = who.id;

            yield return Quiet(8f);
            // The cat hisses at it first.
            if (state.Has("biscuit")) yield return NightLife.I.CatHiss();
            yield return AmbientStairs(2, true);
            // The visitor model is named "Char_" plus the id. An EyeShine with atDoor set is added
            // to whatever Spawn returns.
            Visitor.I.Spawn("Char_" + id, id, 0, 1f, Visitor.Stairs, 0f).AddComponent<EyeShine>().atDoor = true;
            // The visitor walks from the stairs to the standing position, at 0.6 for the "Edith"
            // id and 0.8 for everyone else.
            yield return Visitor.I.Walk(Visitor.Stairs, Visitor.StandPos, true, id == "Edith" ? 0.6f : 0.8f);
            yield return Visitor.I.TurnTo(0f);

            string voice = GuestVoice(id);
            // fake is true here, and LightSeen checks fake together with lightRage before it
            // chooses its knocking branch. The speaker is the upper-cased id, the same name used
            // for the real guest's warning below.
            VisitSpec v = new VisitSpec
            {
                speaker = id.ToUpper(), voice = voice, pitch = 0.97f,
                recognizeOnSight = true,
                fake = true, knock = "knock_polite", knockEvery = 8f,
                knockLines = id == "Edith"
                    ? new List<string> { "Theo, dear? It's Edith. Let me in, I'm cold.",
                                         "Theo? It's so cold out here, dear." }
                    : id == "Walt"
                    ? new List<string> { "Brennan! It's Walt. Open up.", "Come on, Theo. It's me." }
                    : new List<string> { "Yo, Theo. It's Dez. Let me in, man.", "Theo? It's me. Dez." },
                peepLine = "That's " + id + ". ..." + id + " is {sitting behind me}.",
                peepDark = "Too dark. Someone standing very still. {(F: flashlight)}",
            };
            // This is started and not awaited, so the real guest's warning plays 4.5 seconds in
            // while WaitAtDoor is already running, and it can overlap the door dialogue.
            StartCoroutine(SayAfter(4.5f, id.ToUpper(),
                id == "Edith" ? "Theo. ...That's my voice. That's not me. {I'm right here.}"
                              : "Theo... that's my voice out there. {I'm right here.}",
                voice, StateVisuals.I.GuestHead(id)));

            // WaitAtDoor reports through the callback whether the player engaged. If not, outcome
            // stays "silent" and the dialogue is skipped.
            bool engaged = false;
            yield return WaitAtDoor(v, e => engaged = e);

            string outcome = "silent";
            if (engaged)
            {
                // The question depends on the guest. For the "Edith" id it asks the cat's name
                // only if "biscuit" is known, and otherwise the year question. Each answer in a is
                // paired with the question that was asked, so the visitor's answer always matches
                // what was asked.
                string q = id == "Edith" ? (Knows("biscuit") ? "\"What's your cat's name?\"" : "\"Where were you in '57?\"")
                         : id == "Walt" ? "\"How long did you have the shop?\""
                         : "\"What's your call sign?\"";
                string a = id == "Edith" ? (Knows("biscuit") ? "My cat? ...Bisc... He's down there with us, dear. {He swims now.}"
                                                             : "In the water, dear. We were all in the {water}.")
                         : id == "Walt" ? "The shop. ...Forty fathoms, Theo. It's all {down there}."
                         : "Call sign? ...We don't need radios now, man. {We just sing.}";
                // The question option only plays the answer through its run delegate, while the
                // other three set an outcome. "Stay silent" is the only option with once set to
                // false. The callback overwrites outcome with whatever is chosen.
                yield return DoorTalk(v, new List<Opt>
                {
                    new Opt { label = q, run = () => V(v, a, 1f, false) },
                    new Opt { label = "Open the door.", outcome = "open" },
                    new Opt { label = "\"You're not " + id + ".\"", outcome = "reject" },
                    new Opt { label = "Stay silent.", outcome = "silent", once = false },
                }, o => outcome = o);
            }

            // Input is blocked before the outcome plays out. The non-open paths clear it again
            // only after the visitor has left.
            InputBlocked = true;
            if (outcome == "open")
            {
                // Opening the door is fatal: the door swings, a groan plays, there is a short
                // pause, and then Die is called with the two lines before the coroutine ends.
                yield return OpenDoor(-70f);
                Sfx.Play("groan", 1f, 0.75f, true);
                yield return Quiet(0.4f);
                Die("IT WAS WEARING " + id.ToUpper() + "'S FACE.",
                    "THE REAL " + id.ToUpper() + " WAS IN THE ROOM BEHIND YOU.");
                yield break;
            }
            // Rejecting and staying silent both send the visitor away; only the parting line
            // differs.
            yield return V(v, outcome == "reject"
                ? "...Then I'll wait with the others, dear. {Down where it's warm.}"
                : "...I'll come back for you. For both of us.", 0.85f, false);
            yield return Visitor.I.Leave(Visitor.Stairs, true, 0.7f);
            InputBlocked = false;
            yield return Quiet(2f);
            // After the visitor leaves and a two-second pause, the real guest reacts, with a
            // separate line for the "Edith" id.
            yield return Hud.I.Say(id.ToUpper(), id == "Edith"
                ? "It had my voice, Theo. My {voice}."
                : "It had my voice. My face. Theo, what is that?", voice, 0.9f, StateVisuals.I.GuestHead(id));
            yield return Quiet(4f);
        }

        // ---------- NIGHTS 2 AND 4: THE NEIGHBOURS ---------------------------
        // The neighbours, heard only through a wall.
        IEnumerator Neighbours(int n)
        {
            // Night 2 waits 30 seconds and any other n waits 40. If the phase has left Night by
            // then, nothing plays.
            yield return Quiet(n == 2 ? 30f : 40f);
            if (phase != Phase.Night) yield break;
            Vector3 wall = new Vector3(4.95f, 1.4f, -1.6f); // the wall to 10B
            if (n == 2)
            {
                // This plays four voices, man on even i and old woman on odd i, pitched 0.82 or
                // 1.3, spaced 1.6 seconds apart. Each sits 0.3 units further along forward from
                // the wall point, so i=3 plays at the wall plus 0.9 forward.
                for (int i = 0; i < 4; i++)
                {
                    Sfx.At(i % 2 == 0 ? "voice_man" : "voice_old_woman",
                        wall + Vector3.forward * (i * 0.3f), 0.45f, i % 2 == 0 ? 0.82f : 1.3f);
                    yield return Quiet(1.6f);
                }
                Sfx.At("door_slam", wall, 0.3f, 0.9f);
                // The thought line only shows if it is still night after the sounds, since the
                // waits in the loop can outlast the phase.
                if (phase == Phase.Night)
                    yield return Muse("THEO", "The couple in 10B. {Arguing} again. About leaving, it sounds like.");
            }
            else if (n == 4)
            {
                // Three cues of the girl's voice play at the wall, 2.6 seconds apart. An n other
                // than 2 or 4 plays nothing after its wait.
                for (int i = 0; i < 3; i++)
                {
                    Sfx.At("voice_girl", wall, 0.3f, 0.72f);
                    yield return Quiet(2.6f);
                }
                if (phase == Phase.Night)
                    yield return Muse("THEO", "Someone's {crying} in 10B.");
            }
        }

        // ---------- TONIGHT 5: THE SICK GUEST --------------------------------
        Guest SickGuest()
        {
            // Returns the first guest in list order whose stage is 1 or 2, or null if there is
            // none. Stage 3 is where MorningDark removes a quarantined guest.
            foreach (Guest g in state.guests)
                if (g.stage >= 1 && g.stage <= 2) return g;
            return null;
        }

        bool SickDecisionOpen
        {
            get
            {
                // This is true only during the night phase of night 5, before a decision has been
                // recorded, and while some guest is at stage 1 or 2. The null check on state comes
                // first because every later test dereferences it.
                return state != null && phase == Phase.Night && state.night == 5
                    && state.Has("sickDecided") == false && SickGuest() != null;
            }
        }

        IEnumerator SickDecision(Guest g)
        {
            string id = g.id;
            // The pronouns are "her"/"she" only for the "Edith" id, and "him"/"he" for everyone
            // else.
            string her = id == "Edith" ? "her" : "him", she = id == "Edith" ? "she" : "he";
            List<string> opts = new List<string>();
            // The water option is listed only with at least 2 supplies, so opts has 3 or 4 entries
            // and the indices shift. That is why the pick is matched by its text prefix below, not
            // by index.
            if (state.supplies >= 2) opts.Add("Give " + her + " the last clean water. (-2 supplies: " + she + " won't get worse tonight)");
            opts.Add("Move " + her + " into the bedroom, away from everyone.");
            opts.Add("Ask " + her + " to leave.");
            opts.Add("Not now.");
            int choice = 0;
            // Choose reports an index into opts. choice starts at 0, so the first entry is used if
            // the callback never sets it.
            yield return Hud.I.Choose(opts, c => choice = c);
            string pick = opts[choice];
            // "Not now." returns before sickDecided is set, so SickDecisionOpen stays true and the
            // decision can be reopened later.
            if (pick.StartsWith("Not")) yield break;
            // The flag is set ahead of the branches, so any of the three real choices closes the
            // decision for good.
            state.Set("sickDecided");
            if (pick.StartsWith("Give"))
            {
                // This takes the 2 supplies the option promised. The clean: flag plus the id is
                // what SparedTonight checks, together with night 5.
                state.supplies -= 2;
                state.Set("clean:" + id);
                yield return Hud.I.Say(id.ToUpper(), id == "Edith"
                    ? "Clean water. Oh, Theo. You shouldn't have. ...Thank you."
                    : "That's the good stuff. Thanks, Theo. Really.", GuestVoice(id), 1f,
                    StateVisuals.I.GuestHead(id));
            }
            else if (pick.StartsWith("Move"))
            {
                // MorningDark looks for this quarantine flag and removes the guest as Gone once
                // its stage reaches 3.
                state.Set("quarantine:" + id);
                yield return Hud.I.Say(id.ToUpper(), id == "Edith"
                    ? "I understand, dear. Close the door behind me." : "Yeah. Okay. Probably smart.",
                    GuestVoice(id), 0.95f, StateVisuals.I.GuestHead(id));
                // Visuals are reapplied after the flag is set, so the scene reflects the move.
                StateVisuals.I.Apply(state);
            }
            else
            {
                yield return Hud.I.Say(id.ToUpper(), id == "Edith"
                    ? "...I see. I'll get my coat." : "...Right. Sure. I'll go.",
                    GuestVoice(id), 0.9f, StateVisuals.I.GuestHead(id));
                // The guest is removed as Expelled, so SickGuest can no longer return them, and
                // the visuals are refreshed to match.
                state.RemoveGuest(id, Fate.Expelled);
                StateVisuals.I.Apply(state);
            }
        }

        // ---------- THE LIGHT AT THE PEEPHOLE ---------------------------------
        // Flashing your light out is answered: a knock at the door and a board
        // cracking.
        IEnumerator LightSeen(VisitSpec v)
        {
            yield return Quiet(0.5f);
            // This ends early if no visitor model exists any more, for example if it left during
            // the half-second wait.
            if (Visitor.I == null || Visitor.I.model == null) yield break;
            // Only a visitor that is both fake and has lightRage set reaches the slamming branch.
            // All others just speak, or stay silent.
            if (!v.fake || !v.lightRage)
            {
                // Real visitors just call out.
                string said = v.speaker.TrimEnd('?');
                string line = said == "EDITH" ? "Theo? Is that your torch, dear? I can see it under the door."
                    : said == "WALT" ? "I can see your light, Brennan. I know you're in there."
                    : said == "DEZ" ? "Is that a flashlight? Hey. Hey, I see you, man. Please."
                    : said == "AVA" ? "Daddy? I can see your light. {Open the door, Daddy.}"
                    : said == "BISCUIT" ? null : "I can see your light. Please. I know you're there.";
                if (line != null) yield return V(v, line);
                yield break;
            }
            yield return V(v, "...There you are, Theo.", 0.8f);
            // Three knocks alternate between the two slam sounds, each with a random value between
            // 0.85 and 1 and a camera shake. The waits between them are 0.8, 0.8, then 0.5
            // seconds.
            for (int i = 0; i < 3; i++)
            {
                Visitor.I.Knock(i % 2 == 0 ? "door_slam" : "door_slam_2", 1f, Random.Range(0.85f, 1f));
                PlayerController.I.Shake(0.5f, 0.35f);
                yield return Quiet(i < 2 ? 0.8f : 0.5f);
            }
            // The door loses one point only if it has any left. At 0 it does not go negative, no
            // crack plays, and split also suppresses the "(door -1)" note at the end.
            bool split = state.door > 0;
            if (split)
            {
                state.door--;
                Sfx.At("wood_crack", Visitor.DoorPoint, 1f, 1f, false, 18f);
                StateVisuals.I.Apply(state);
            }
            // first is read before Learn records "lightdoor", so the first time gives the
            // discovery line and later times give the shorter one.
            bool first = !Knows("lightdoor");
            Learn("lightdoor");
            yield return Quiet(0.8f);
            yield return Hud.I.Say("THEO", (first ? "It saw the light through the peephole. {It knows I'm here.}"
                : "The light. It went for the door the second it saw the light.")
                + (split ? " A board split. (door -1)" : ""));
        }

        // ---------- THE NEWS ROOM --------------------------------------------
        // The flood alert on the news, worse after the first night.
        string NewsText(int n)
        {
            // Night 1 and earlier give the warning text; night 2 onward gives the record-level
            // text. The \n breaks split the text into screen lines.
            return n <= 1 ? "WGHV  LIVE\nFLASH FLOOD WARNING\nHARLOW VALLEY"
                 : "WGHV  LIVE\nRIVER AT RECORD LEVEL\nBRIDGES CLOSED";
        }

        IEnumerator TVUse()
        {
            TV tv = TV.I;
            if (tv == null) yield break;
            // Using a TV that is already on but not being watched starts WatchTV instead of
            // switching it off.
            if (tv.IsOn && !watchingTV) { StartCoroutine(WatchTV()); yield break; } // already on: watch it
            // Reaching here with the TV on means it is being watched, so using it turns it off.
            // The exception is a haunted TV with the power out, where the switch does nothing.
            if (tv.IsOn)
            {
                if (tv.Haunted && !state.power)
                {
                    Sfx.Play("flashlight_click", 0.4f, 0.6f);
                    yield return Hud.I.Say("THEO", "The switch does nothing. {It isn't even plugged in.}");
                    yield break;
                }
                tv.Off();
                watchingTV = false;
                yield break;
            }
            // A TV that is off cannot start without power. && binds tighter than ||, so the
            // tvWakes flag alone triggers the uneasy line in any phase, and without it the line
            // needs night 3 or later during the night phase.
            if (!state.power)
            {
                Sfx.Play("flashlight_click", 0.35f, 0.7f);
                yield return Hud.I.Say("THEO", (state.Has("tvWakes") || state.night >= 3 && phase == Phase.Night)
                    ? "No power. ...It doesn't need power, does it." : "No power.");
                yield break;
            }
            // WatchTV runs alongside while this coroutine waits for TVChannelShow to finish.
            StartCoroutine(WatchTV());
            yield return TVChannelShow();
        }

        /// <summary>
        /// Returns whether the news is showing, and switches it on when possible. A TV already on
        /// the news counts even without power.
        /// </summary>
        bool NewsOn()
        {
            TV tv = TV.I;
            if (tv == null) return false;
            if (tv.IsOn && tv.Current == TV.Channel.News) return true;
            // With the state's power off, or an Atmos instance reporting power off, the news
            // cannot start. A missing Atmos is not treated as power off.
            if (!state.power || Atmos.I != null && !Atmos.I.PowerOn) return false;
            // Switching to the news also records it in tvChannel and shows the text for the
            // current night.
            tvChannel = ChannelNews;
            tv.Show(TV.Channel.News, false, -1f, NewsText(state.night));
            Sfx.At("flashlight_click", TV.ScreenPos, 0.4f, 0.65f, false, 8f);
            return true;
        }

        /// <summary>
        /// NewsOn is called before every line, so if the TV is switched off or loses power between
        /// lines the broadcast stops there. The first call is also what switches it on.
        /// </summary>
        IEnumerator NewsLines(int n)
        {
            Vector3 at = TV.ScreenPos;
            if (n <= 1)
            {
                if (!NewsOn()) yield break;
                yield return Hud.I.Say("NEWS", "...a flash flood warning for the Harlow valley until further notice. Stay off River Street and the low bridges.",
                    "voice_man", 1.08f, at);
                if (!NewsOn()) yield break;
                yield return Hud.I.Say("NEWS", "Forecasters say the system is {stalling} over the coast. We have never seen numbers like this.",
                    "voice_man", 1.08f, at);
            }
            else
            {
                if (!NewsOn()) yield break;
                yield return Hud.I.Say("NEWS", "...the river is at a record level and still rising. All bridges into the old town are {closed}.",
                    "voice_man", 1.08f, at);
                if (!NewsOn()) yield break;
                yield return Hud.I.Say("NEWS", "Residents above the third floor are asked to stay where they are. Do {not} drink the rainwater. Rescue boats will—",
                    "voice_man", 1.08f, at);
                // Static cuts off the last news line. Theo's reply that follows is not gated by
                // NewsOn.
                Sfx.At("tv_static", at, 0.5f, 1f, false, 10f);
                yield return Hud.I.Say("THEO", "Rescue boats will {what}?");
            }
        }

        // ---------- NIGHT 3: THE DRAIN AND THE FOOD --------------------------
        bool CanPlugDrain { get => phase == Phase.Night && state.night >= 3 && state.night < 8
            && !state.Has("drainPlugged") && state.actionsLeft > 0 && bathBody == null; }

        /// <summary>
        /// The prompt is offered while CanPlugDrain holds: night phase, nights 3 to 7, not yet
        /// plugged, an action left, and no bath body.
        /// </summary>
        IEnumerator PlugDrain()
        {
            int c = 0;
            yield return Hud.I.Choose(new[] { "Plug the drain: rags, a plank, the toilet weight on top (takes time)", "Leave it" },
                x => c = x);
            // Any index other than 0 leaves the drain open. c defaults to 0, so an unset callback
            // counts as plugging.
            if (c != 0) yield break;
            // SpendTime is awaited before the flag is set. Only once drainPlugged exists do
            // MorningDark and DayProblems stop treating the drain as open.
            yield return SpendTime(2.2f, "water_splash", "search", "hammer_nail");
            state.Set("drainPlugged");
            yield return Hud.I.Say("THEO", "Rags down the drain, a plank across it and the heaviest thing I own on top. {Let's see it come up now.}");
        }

        /// <summary>
        /// This is open at night, before night 8, while the cat flag is set and supplies are below
        /// guests plus one. With 3 guests, 3 or fewer supplies qualifies.
        /// </summary>
        bool CanEatBiscuit { get => phase == Phase.Night && state.supplies < 1 + state.guests.Count
            && state.Has("biscuit") && state.night < 8; }

        IEnumerator BiscuitHunger()
        {
            // He clings to you, purring.
            Transform cat = NightLife.I != null ? NightLife.I.Cat : null;
            // Sounds come from the cat's live position. They fall back to the sofa point when
            // there is no NightLife instance or the cat Transform is missing or destroyed, since
            // Unity's bool test covers both cases.
            Vector3 at = cat ? cat.position : NightLife.CatSofa;
            Sfx.At("cat_purr", at, 0.6f, 1f, false, 6f);
            yield return Hud.I.Say("THEO", "There's not enough food for tonight.");
            yield return Hud.I.Say("THEO", "...He's warm. He trusts me.");
            int c = 0;
            // Only index 1 goes ahead. Index 0, which is also the default, refuses and ends the
            // event.
            yield return Hud.I.Choose(new[] { "Scratch him behind the ears.", "Do it. (+2 supplies, takes time)" }, x => c = x);
            if (c != 1) { yield return Hud.I.Say("THEO", "No. Not him. {Not yet.}"); yield break; }

            // Input is blocked and the screen fades out, so the sounds and the state changes
            // happen under cover of the fade.
            InputBlocked = true;
            yield return Hud.I.Fade(1f, 0.6f);
            Sfx.At("cat_meow", at, 0.5f, 0.9f, false, 8f);
            yield return Quiet(1.4f);
            Sfx.At("cat_hiss", at, 0.55f, 1.1f, false, 8f);
            yield return Quiet(2.2f);
            Sfx.Play("search", 0.5f, 0.8f);
            yield return Quiet(1.6f);
            // The cat flag is removed straight from flags. biscuitEaten is set, plus a per-night
            // flag such as biscuitEatenDay4 on night 4, which BiscuitKitchenUse compares with the
            // current night.
            state.flags.Remove("biscuit");
            state.Set("biscuitEaten");
            state.Set("biscuitEatenDay" + state.night.ToString());
            state.supplies += 2;
            // At night the act costs one action, floored at 0, and advances the clock.
            if (phase == Phase.Night)
            {
                state.actionsLeft = Mathf.Max(0, state.actionsLeft - 1);
                AdvanceClock();
            }
            // NightLife (when present), the room visuals and the HUD are refreshed so the cat's
            // absence and the new supplies show before fading back in.
            if (NightLife.I) NightLife.I.Apply(state, phase);
            StateVisuals.I.Apply(state);
            UpdateHud();
            Hud.I.Toast("+2 SUPPLIES", 3f);
            yield return Hud.I.Fade(0f, 1.2f);
            InputBlocked = false;
            yield return Hud.I.Say("THEO", "I'm sorry. {I'm so sorry, Biscuit.}");
            if (state.IsGuest("Edith"))
                yield return Hud.I.Say("THEO", "Edith can't know. {She can never know.}");
        }

        // The stain on the kitchen floor.
        IEnumerator BiscuitKitchenUse()
        {
            // There is nothing to say unless the cat was eaten and it is before night 8. The same
            // night as the act gives the clean-up line; any later night gives the stain line.
            if (!state.Has("biscuitEaten") || state.night >= 8) yield break;
            yield return Hud.I.Say("THEO", state.Has("biscuitEatenDay" + state.night.ToString())
                ? "I should clean this up." : "There's still a stain.");
        }

        // ---------- BISCUIT --------------------------------------------------
        IEnumerator BiscuitUse()
        {
            // While CanEatBiscuit holds, using the cat leads to the hunger choice instead of the
            // normal purr and line.
            if (CanEatBiscuit) { yield return BiscuitHunger(); yield break; }
            Sfx.At("cat_purr", NightLife.CatSofa, 0.6f, 1f, false, 6f);
            // At night, before "cateyes" is known, Theo gives the knowing line. Otherwise the line
            // depends on whether "Edith" is a guest.
            if (phase == Phase.Night && !Knows("cateyes"))
                yield return Hud.I.Say("THEO", "Hey, Biscuit. Good boy. ...You know, don't you. You always know.");
            else
                yield return Hud.I.Say("THEO", state.IsGuest("Edith")
                    ? "Biscuit. Edith hasn't let go of you since you came in. Neither of you has."
                    : "Hey, Biscuit. At least one of us is sleeping.");
        }

        // ---------- THE CANDLES ----------------------------------------------
        IEnumerator CandlesFound()
        {
            // NightLife is applied shortly after the find. After a further 6.5 seconds a bark
            // plays if it is still night, worded by whether the power is on.
            yield return Quiet(0.3f);
            if (NightLife.I) NightLife.I.Apply(state, phase);
            yield return Quiet(6.5f);
            if (phase == Phase.Night)
                yield return Hud.I.Bark("THEO", state.power ? "Candles on the sideboard. For when the power goes."
                    : "Candles on the sideboard. Light that doesn't eat {batteries}.");
        }

        IEnumerator DayProblems(int n)
        {
            // The bath-body morning runs first. Then come the day-specific thoughts: the drain
            // warning on day 3 if it is unplugged, the footprints on day 4 if trailDay4 is set,
            // and the sick-guest prompt on day 5.
            yield return BathBodyMorning();
            if (n == 3 && !state.Has("drainPlugged"))
            {
                Sfx.At("drain_gurgle", NightLife.Drain, 0.6f, 1f, false, 10f);
                // The closing lambda reads the flag each time it is called, rather than capturing
                // its value now.
                yield return Muse("THEO", "The bath's fuller than I left it. Salt water, coming up the {drain}. I should plug it before tonight.",
                    null, 1f, null, () => !state.Has("drainPlugged"));
            }
            if (n == 4 && state.Has("trailDay4"))
                yield return Muse("THEO", "Wet footprints. From the bath... to my bed. {Something came up the drain last night.}");
            if (n == 5)
            {
                // sick is captured by the lambda, so the later check follows this same guest's id
                // even after the guest list changes.
                Guest sick = SickGuest();
                if (sick != null)
                    yield return Muse("THEO", sick.id + " looks worse. Grey. I have to decide what to do about " + (sick.id == "Edith" ? "her" : "him") + ". {(talk to " + sick.id + ")}",
                        null, 1f, null, () => state.IsGuest(sick.id));
            }
        }

        // What the morning can take out of you.
        void MorningDark(List<string> lines, int n)
        {
            // From night 3, an unplugged drain costs one supply each morning and adds a report
            // line. At 0 supplies nothing is lost and no line is added.
            if (n >= 3 && !state.Has("drainPlugged") && state.supplies > 0)
            { state.supplies--; lines.Add("WET FOOTPRINTS FROM THE BATH. A BOX OF FOOD SOAKED THROUGH. (-1 SUPPLY)"); }
            // The loop runs over a copy, so removing guests inside it does not change the list
            // being enumerated.
            foreach (Guest g in new List<Guest>(state.guests))
            {
                // Only guests who are both quarantined and at stage 3 or above are removed, as
                // Gone, each adding one line.
                if (state.Has("quarantine:" + g.id) && g.stage >= 3)
                {
                    state.RemoveGuest(g.id, Fate.Gone);
                    lines.Add("THE BEDROOM WINDOW WAS OPEN THIS MORNING. " + g.id.ToUpper() + " WAS GONE.");
                }
            }
        }

        // Was this guest given clean water on night 5?
        bool SparedTonight(Guest g) { return state.Has("clean:" + g.id) && state.night == 5; }

        // ---------- DEBUG ----------------------------------------------------
        public string DebugDark(string what)
        {
            // Each case either starts a coroutine or changes TV, HUD or state and then falls
            // through to the shared "ok " + what reply. Some cases return their own result
            // instead.
            switch (what)
            {
                case "tvwhisper": StartCoroutine(TVWhisper()); break;
                case "roof": StartCoroutine(RoofSteps()); break;
                case "tvstairs": StartCoroutine(TVStairsStare()); break;
                case "tvroom": StartCoroutine(TVRoomAndReflection()); break;
                case "biscuit": StartCoroutine(NightBiscuit()); break;
                case "double": StartCoroutine(NightDouble()); break;
                case "eye": StartCoroutine(PeepEyeWatch("Char_Maren", "Maren", 2)); break;
                case "deadcall": StartCoroutine(DeadLineCall()); break;
                case "hand": StartCoroutine(NightLife.I.HandInBath()); break;
                case "sawlight": StartCoroutine(SomethingSawTheLight()); break;
                case "wall": StartCoroutine(WallKnocking()); break;
                case "news": TV.I.Show(TV.Channel.News, false, 30f, NewsText(1)); break;
                case "testcard": TV.I.Show(TV.Channel.TestCard, true, 30f); break;
                case "static": TV.I.Show(TV.Channel.Static, true, 30f); break;
                case "stairs": TV.I.Show(TV.Channel.Stairs, true, 30f); break;
                case "tvoff": TV.I.Off(); break;
                case "candles": state.Set("candles"); NightLife.I.Apply(state, phase); break;
                case "trail": state.Set("trailDay" + state.night.ToString()); NightLife.I.Apply(state, phase); break;
                case "cat": state.Set("biscuit"); NightLife.I.Apply(state, phase); break;
                // The bed cases read the fourth character as the night: "bed4"[3] is '4', and
                // subtracting '0' gives 4. debugBed is set first so LieDown skips BedScare.
                case "bed2": case "bed3": case "bed4": case "bed6":
                    debugBed = true;
                    StartCoroutine(DebugBedRun(what[3] - '0')); break;
                case "flickerfig": StartCoroutine(Flicker()); break;
                case "bathbody": return DebugBathBody(false);
                case "bathnight": return DebugBathBody(true);
                case "morning":
                    // Everything running is stopped and the menu is left before the morning run
                    // starts.
                    StopEverything(); InMenu = false;
                    StartCoroutine(DebugMorningRun()); break;
                case "fontstress":
                {
                    // Fill the font atlas with every glyph the game uses, at every size.
                    Font f = Hud.I.pixel;
                    // Sizes run from 18 up to 156 in steps of 6, which is 24 sizes; 162 fails the
                    // test. The reply then reports the atlas texture's width and height.
                    for (int s = 18; s <= 160; s += 6)
                        f.RequestCharactersInTexture(
                            "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789.,:;!?'\"()-+/[]{}<>#%&*", s);
                    return "ok fontstress atlas " + f.material.mainTexture.width + "x" + f.material.mainTexture.height;
                }
                case "keeptext0": Hud.KeepWorldText = false; break;
                // keeptext1 returns right away with the refresh result, instead of the shared ok
                // reply.
                case "keeptext1": Hud.KeepWorldText = true; return "ok keeptext1 refreshed " + Hud.RefreshWorldText();
                case "hiss": StartCoroutine(NightLife.I.CatHiss()); break;
                case "notes":
                    return string.Join(" | ", Notes(12));
                case "shine":
                {
                    var sb = new System.Text.StringBuilder();
                    // Each EyeShine is listed as name:Lit with two decimals, separated by spaces.
                    foreach (EyeShine e in EyeShine.All) sb.Append(e.name + ":" + e.Lit.ToString("0.00") + " ");
                    return sb.ToString();
                }
                default:
                {
                    // These are prefix commands. walktest passes on the text after its 9-character
                    // "walktest:" prefix, and anything left over is reported as unknown.
                    if (what.StartsWith("bathpose:")) return DebugBathPose(what);
                    if (what.StartsWith("walktest:"))
                    { StartCoroutine(DebugWalkTest(what.Substring(9))); return "ok " + what; }
                    return "unknown " + what;
                }
            }
            return "ok " + what;
        }

        // ---------- THE BED --------------------------------------------------
        IEnumerator GoToBed(int n)
        {
            // Any earlier sleep request is cleared, then after 2 seconds the bed routine gives up
            // if the night has already ended.
            sleepRequested = false;
            yield return Quiet(2f);
            if (phase != Phase.Night) yield break;
            // sleepReady is true only while waiting for the player to head to bed, and it is
            // cleared as soon as the loop ends.
            sleepReady = true;
            // floor is true once "dis:Bed" is recorded as used. It picks the mattress wording
            // here, and the sound and eye height in LieDown.
            bool floor = state.IsUsed("dis:Bed");
            // The bark is not awaited. Its lambda tells it to stop once sleep is requested or the
            // night ends, and night 1 has its own line.
            StartCoroutine(Hud.I.Bark("THEO", n == 1 ? "Whatever that was, I'm not staying up for it. {Bed.} (the bedroom)"
                : floor ? "That's it for tonight. The mattress, then. {(the bedroom)}" : "That's it for tonight. {Bed.} (the bedroom)", null, 1f, null, false,
                () => !sleepRequested && phase == Phase.Night));
            float t = 0f;
            bool nudged = false;
            // This polls every frame. After 75 seconds of summed frame time, one nudge bark plays
            // at the first frame when input is not blocked, and never again.
            while (!sleepRequested && phase == Phase.Night)
            {
                t += Time.deltaTime;
                if (!nudged && t > 75f && !InputBlocked)
                {
                    nudged = true;
                    StartCoroutine(Hud.I.Bark("THEO", "I can barely keep my eyes open. {Bed.}", null, 1f, null, false,
                        () => !sleepRequested && phase == Phase.Night));
                }
                yield return null;
            }
            // If the loop ended because the phase changed rather than because sleep was requested,
            // the player does not lie down.
            sleepReady = false;
            if (phase != Phase.Night) yield break;
            yield return LieDown(n, floor);
        }

        IEnumerator LieDown(int n, bool floor)
        {
            PlayerController pc = PlayerController.I;
            // Input is blocked, and the journal and peephole are closed if they exist, before the
            // player is moved.
            InputBlocked = true;
            if (Journal.I) Journal.I.SetOpen(false);
            if (Peephole.I) Peephole.I.Close();
            // There are two moves: first to stand by the bed, then onto it. Between them the
            // flashlight is switched off and the eye height drops to 0.32 on the floor mattress or
            // 0.72 on the bed.
            yield return pc.MoveTo(new Vector3(-2.65f, 0.05f, -2.35f), 270f, 25f, 0.7f); // standing by it
            if (pc.flashOn) { Sfx.Play("flashlight_click", 0.4f, 0.9f); pc.SetFlash(false); }
            Sfx.Play(floor ? "search" : "wood_creak", 0.35f, floor ? 0.7f : 0.8f);
            pc.EyeHeight = floor ? 0.32f : 0.72f;
            yield return pc.MoveTo(new Vector3(-4.5f, 0.05f, -2.3f), 90f, -70f, 1.3f, true);
            // Nights 1 to 5 each have their own line, and night 4's depends on whether a visitor
            // model is still present. Any other night uses the boat line.
            string line = n == 1 ? "Rain on the glass. Ava's fine. Her mom's there. ...Sleep."
                : n == 2 ? "Somebody's still walking around down there. Don't think about it."
                : n == 3 ? "I lie there listening to the stairwell. Sleep doesn't come for hours."
                : n == 4 ? (Visitor.I != null && Visitor.I.model != null ? "It's still out there. Up and down. {Up and down.}"
                    : "Every creak in the building is a foot on the stairs.")
                : n == 5 ? "It had her voice. It wasn't her. {It wasn't her.}"
                : "Tomorrow night, the boat. Just get through this one.";
            if (floor)
                yield return Hud.I.Say("THEO", "The floor's cold right through the mattress.");
            yield return Hud.I.Say("THEO", line);
            yield return Quiet(0.8f);
            // BedScare runs only if it is still night and this is not a debug bed run.
            if (phase == Phase.Night && !debugBed) yield return BedScare(n);
        }

        public bool HintWorthy(Spot s)
        {
            // A missing state means no hint. The window glass gets no hint on night 1 during the
            // night phase until window1 is set.
            if (state == null) return false;
            if (s.id == "WindowGlass" && state.night == 1 && phase == Phase.Night && !state.Has("window1")) return false;
            // The front door gets no hint when no visitor waits, no finale is active and it is
            // before night 8, unless it is night 3 or later during the night phase. For example,
            // night 2 by day with no visitor returns false, while night 4 at night returns true.
            if (s.id == "FrontDoor" && !visitorWaiting && !finaleActive && state.night < 8)
                if (phase != Phase.Night || state.night < 3) return false;
            return true;
        }
    }
}
