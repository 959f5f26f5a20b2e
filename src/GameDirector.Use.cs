using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Waterline
{
    public partial class GameDirector : MonoBehaviour
    {
        // ========================================================================
        // ---------------------- use-spot dispatch ------------------------------
        // ========================================================================
        public string PromptFor(Spot s)
        {
            // A null result means the spot offers no prompt; no game state, not being in a game
            // and being on the rope each give null before any spot is looked at.
            if (state == null || !InGame) return null;
            if (onRope) return null;
            var id = s.id;
            // Night 8 and later counts as the epilogue, which hides or rewords most of the prompts
            // below.
            bool day = phase == Phase.Day, epilogue = state.night >= 8;
            // During the evacuation no guest offers a prompt.
            if (evacActive && id.StartsWith("guest:")) return null;
            if (id.StartsWith("guest:"))
            {
                // Guest ids carry the name after the six-character "guest:" prefix, so
                // "guest:Walt" gives "Walt".
                var who = id.Substring(6);
                var g = state.GetGuest(who);
                if (g == null) return null;
                // Guests below stage 3 can be talked to, and the sick guest's prompt is marked as
                // the decision while that decision is open; from stage 3 up the label only trails
                // off.
                if (g.stage < 3 && SickDecisionOpen && SickGuest() == g)
                    return "Talk to " + who + " (decide)";
                if (g.stage < 3) return "Talk to " + who;
                return Loc.T(who) + "...";
            }
            // Cases that return end the method here; "Bed" reaches break and drops to the generic
            // search and dismantle checks below, as does any id not listed.
            switch (id)
            {
                case "FrontDoor":
                    // The order of checks sets priority: arrival step 2, any other nonzero arrival
                    // step, epilogue, finale, a waiting visitor, a bashing visitor, daytime
                    // boarding, then the peephole at night or the locks by day.
                    if (arrivalStep == 2) return edithPeeking ? null : "Unlock the door";
                    if (arrivalStep != 0) return null;
                    if (epilogue) return "Open the door";
                    if (finaleActive) return bracing ? "Holding the door" : "Brace the door (hold E)";
                    if (visitorWaiting) return "Answer the door";
                    if (Visitor.I != null && Visitor.I.Bashing) return null;
                    // Boarding needs day, night 3 or later, a plank, room under DoorMax and an
                    // action left, the same test UseRoutineBody makes before Barricade(true); the
                    // label shows boards over the cap.
                    if (day && state.night >= 3 && state.planks > 0 && state.door < GameState.DoorMax && state.actionsLeft > 0)
                        return "Board up the door (" + state.door + "/" + GameState.DoorMax + ")";
                    if (!day) return (Peephole.I != null && Peephole.I.Active) ? "Close the peephole" : "Look through the peephole";
                    return "Check the locks";
                case "WindowGlass":
                    if (epilogue) return "Look outside";
                    // Signalling outranks the evacuation and normal window use; having a light
                    // only changes the wording.
                    if (CanSignal) return state.HasLight ? "Signal the boat (flashlight)" : "Signal the boat";
                    if (evacActive) return EvacWindowPrompt();
                    // On night 1 the window shows nothing by day until "window1" is set, which
                    // DayOne does after the flicker.
                    if (day && state.night == 1 && !state.Has("window1")) return null;
                    if (day) return "Go to the window";
                    if (NightMirrorAvailable) return "Lower the shaving mirror to 9C";
                    return null;
                case "Phone":
                    if (phoneRinging) return "Answer the phone";
                    // Before "call1" on night 1 the phone offers a prompt only while it rings.
                    if (state.night == 1 && !state.Has("call1")) return null;
                    if (!epilogue) return "Use the phone";
                    return null;
                case "Radio":
                    if (day && state.night == 1 && !state.Has("call1")) return null;
                    if (radioOn) return "Turn off the radio";
                    // Outside the epilogue the radio can always be turned on; in the epilogue only
                    // until "radio8" is set.
                    if (!epilogue || !state.Has("radio8")) return "Turn on the radio";
                    return null;
                case "PhotoFrame": return "Look at the photo";
                case "WallClock": if (!day || epilogue) return null; return "Check the clock";
                case "Bathtub":
                    if (epilogue) return null;
                    if (BathBodyThere) return BathBodyPrompt();
                    return CanPlugDrain ? "Plug the bath drain (takes time)" : "Look at the bathtub";
                case "Bed":
                case "Mattress":
                    // Sleeping needs night, sleepReady, and no night mirror, waiting visitor or
                    // door talk in progress; when this fails the bed frame falls through, so by
                    // day it can still offer a dismantle prompt.
                    if (!day && sleepReady && !InNightMirror && !visitorWaiting && !InDoorTalk)
                        return id == "Mattress" ? "Lie down on the mattress" : "Go to bed";
                    if (id == "Mattress") return null;
                    break;
                case "TV":
                    if (epilogue) return null;
                    if (TV.I != null && TV.I.IsOn) return watchingTV ? "Turn off the TV" : "Watch the TV";
                    return state.power ? "Turn on the TV" : "Look at the TV";
                case "Biscuit":
                    return epilogue ? null : (CanEatBiscuit ? "Interact with Biscuit" : "Pet Biscuit");
                case "BiscuitKitchen":
                    return (epilogue || !state.Has("biscuitEaten")) ? null : "Look at the cutting board";
                case "Bucket":
                    // The bucket is offered only up to night 1, after the leak has started and
                    // before it has been taken.
                    return (state.night <= 1 && state.Has("leak") && !state.Has("bucketTaken")) ? "Pick up the bucket" : null;
                case "Leak":
                    // Hidden after night 1 or once the bucket is in place; the wording switches
                    // once the bucket has been picked up.
                    if (state.night > 1 || !state.Has("leak") || state.Has("bucket")) return null;
                    return state.Has("bucketTaken") ? "Put the bucket under the leak" : "Look at the leak";
            }
            // Generic prompts need day, night 2 or later, no epilogue and an action left; each
            // spot is one-shot, marked by its "search:" or "dis:" key.
            if (!day || epilogue || state.night < 2) return null;
            if (state.actionsLeft <= 0) return null;
            if (SearchSpots.TryGetValue(id, out var sd) && !state.IsUsed("search:" + id)) return sd.label;
            // Dismantling opens on night 3, and an unused search on the same id is offered first;
            // the label shows the wood gained, such as "(+3)".
            if (state.night >= 3 && DismantleSpots.TryGetValue(id, out var dd) && !state.IsUsed("dis:" + id))
                return Loc.T(dd.label) + " (+" + dd.wood + ")";
            return null;
        }

        /// <summary>The prompt's icon: "search", "dismantle", "barricade", or plain "use".</summary>
        public string SpotKind(Spot s)
        {
            if (state == null) return null;
            var id = s.id;
            // Icons use the same day and night 2 to 7 window as PromptFor, but search and
            // dismantle icons don't depend on actionsLeft; only the barricade icon does, and it
            // also needs no visitor waiting.
            if (phase == Phase.Day && state.night >= 2 && state.night < 8)
            {
                if (SearchSpots.ContainsKey(id) && !state.IsUsed("search:" + id)) return "search";
                if (state.night >= 3 && DismantleSpots.ContainsKey(id) && !state.IsUsed("dis:" + id)) return "dismantle";
                if (state.night >= 3 && id == "FrontDoor" && state.planks > 0 && state.door < GameState.DoorMax && state.actionsLeft > 0 && !visitorWaiting) return "barricade";
            }
            // Night, the epilogue and every other case fall back to the plain icon.
            return "use";
        }

        /// <summary>
        /// Picks the night door line: a bashing visitor first, then a visitor whose model is
        /// present, otherwise nobody.
        /// </summary>
        string DoorCheckLine()
        {
            var v = Visitor.I;
            if (v != null && v.Bashing) return "It's throwing itself at the door. {Stay back from it.}";
            if (v != null && v.model != null) return "Someone's out there. I can hear them breathing.";
            return "Nobody's there. I think.";
        }

        public void UseSpot(Spot s)
        {
            // The tutorial "use" mark is set even when the use is refused for a missing state or
            // the rope, but not while input is blocked or a menu is open.
            if (!InputBlocked && !InMenu) Tutorial.Mark("use");
            if (InputBlocked || InMenu || state == null || onRope) return;
            // With a visitor waiting, the door only sets doorEngaged and starts no routine; during
            // the finale it goes on to the routine so finaleDoorUsed gets set.
            if (s.id == "FrontDoor" && visitorWaiting && !finaleActive) { doorEngaged = true; return; }
            if (s.id == "FrontDoor" && InDoorTalk) return;   // mid-conversation: E is replies
            // Each use runs as its own coroutine, so the dialogue and waits below play out over
            // frames.
            StartCoroutine(UseRoutine(s));
        }

        /// <summary>
        /// Carries out a spot's use, checking the same conditions PromptFor used so the effect
        /// matches the prompt; cases ending in yield break stop here, while cases ending in break
        /// go on to the daytime search and dismantle handling at the bottom.
        /// </summary>
        IEnumerator UseRoutineBody(Spot s)
        {
            var id = s.id;
            bool day = phase == Phase.Day, epilogue = state.night >= 8;
            if (id.StartsWith("guest:"))
            {
                yield return GuestTalk(id.Substring(6));
                yield break;
            }
            switch (id)
            {
                case "FrontDoor":
                    if (arrivalStep == 2)
                    {
                        // At arrival step 2 the door only sets arrivalUnlock, and not while
                        // edithPeeking.
                        if (!edithPeeking) arrivalUnlock = true;
                        yield break;
                    }
                    if (arrivalStep != 0) yield break;
                    // In the epilogue and the finale the door likewise only raises a flag and
                    // returns.
                    if (epilogue) { epilogueDoor = true; yield break; }
                    if (finaleActive) { finaleDoorUsed = true; yield break; }
                    if (day && state.night >= 3 && state.planks > 0 && state.door < GameState.DoorMax && state.actionsLeft > 0)
                    { yield return Barricade(true); yield break; }
                    if (!day)
                    {   // night: locked up, and the peephole
                        // While the visitor bashes, the peephole can't be used; THEO only
                        // comments.
                        if (Visitor.I != null && Visitor.I.Bashing)
                        { yield return Hud.I.Say("THEO", DoorCheckLine()); yield break; }
                        // Using the door with the peephole open closes it, so the door toggles the
                        // view.
                        if (Peephole.I.Active) { Peephole.I.Close(); yield break; }
                        if (!Peephole.I.NearDoor())
                        {   // a beat: he pads to the door first, not pops up in front of it
                            // Input stays blocked during the walk so nothing else can be used
                            // while MoveTo runs, and is released before the view opens.
                            InputBlocked = true;
                            yield return PlayerController.I.MoveTo(new Vector3(0f, 0.05f, -3.55f), 180f, 2f, 0.35f);
                            InputBlocked = false;
                        }
                        Peephole.I.OpenView();
                        yield break;
                    }
                    // Daytime lock check when boarding isn't possible: two sounds 0.3 s apart,
                    // then a line that adds the board count, e.g. " {1 board} across it." or " {3
                    // boards} across it.", and nothing when the door has none.
                    Sfx.Play("deadbolt", 0.6f, 1.05f, keep: true);
                    yield return new WaitForSeconds(0.3f);
                    Sfx.Play("pipe_knock", 0.25f, 1.8f, keep: true);
                    yield return Hud.I.Say("THEO", (state.night <= 2 ? "Deadbolt, chain. Locked up tight." : "Deadbolt, chain. That's all that stands between us and the stairs.")
                        + (state.door > 0 ? " {" + state.door + " board" + (state.door > 1 ? "s" : "") + "} across it." : ""));
                    break;

                case "Bucket":
                    if (!state.Has("leak") || state.Has("bucketTaken")) yield break;
                    // Visuals are reapplied as soon as the flag is set so the scene matches state
                    // before the line plays.
                    state.Set("bucketTaken"); StateVisuals.I.Apply(state);
                    Sfx.Play("plank_drop", 0.4f, 1.6f, keep: true);
                    yield return Hud.I.Say("THEO", "Got it.");
                    break;
                case "Leak":
                    if (state.Has("bucket")) yield break;
                    // The final Say argument is a predicate that stays true only until the bucket
                    // is taken.
                    if (!state.Has("bucketTaken"))
                    { yield return Hud.I.Say("THEO", "I need something to catch it. The {bucket} in the bathroom.", null, 1f, null, false, -1, false, () => !state.Has("bucketTaken")); yield break; }
                    state.Set("bucket"); StateVisuals.I.Apply(state);
                    yield return Hud.I.Say("THEO", "That'll do for tonight.");
                    break;

                case "WindowGlass":
                    if (epilogue) { yield return Hud.I.Say("THEO", "The water's gone. Everything is green. Like the bottom of a fish tank."); yield break; }
                    // On night 1 by day, before "window1", the window only points to what is
                    // pending: a ringing phone before the first call, then an unbucketed leak,
                    // else a plain deferral.
                    if (day && state.night == 1 && !state.Has("window1"))
                    {   // the story's bound up in the phone and the leak first
                        if (!state.Has("call1") && phoneRinging)
                            yield return Hud.I.Say("THEO", "Is that my phone ringing?", null, 1f, null, false, -1, false, () => !state.Has("call1") && phoneRinging);
                        else if (state.Has("leak") && !state.Has("bucket"))
                            yield return Hud.I.Say("THEO", "Later. That leak first.", null, 1f, null, false, -1, false, () => !state.Has("bucket"));
                        else yield return Hud.I.Say("THEO", "In a minute.");
                        yield break;
                    }
                    // Same priority as the prompt: signal, evacuation, night mirror, then the day
                    // menu; at night with none of these it does nothing.
                    if (CanSignal) { yield return SignalBoat(); break; }
                    if (evacActive) { yield return EvacWindowUse(); break; }
                    if (!day && NightMirrorAvailable) { yield return NightMirror(); break; }   // the taped shaving mirror: no need to wait for bedtime to use it
                    if (!day) break;
                    yield return WindowMenu();
                    break;

                case "Phone":
                    yield return PhoneUse();
                    break;

                case "Radio":
                    // Same night-1 gate as the prompt; the line depends on dayOneStep, which
                    // DayOne sets to 1 once the phone starts ringing.
                    if (day && state.night == 1 && !state.Has("call1"))
                    { yield return Hud.I.Say("THEO", dayOneStep >= 1 ? "The {phone} first. That'll be Ava." : "Ava said she'd call any minute. The radio can wait.", null, 1f, null, false, -1, false, () => !state.Has("call1")); break; }
                    yield return RadioUse();
                    break;

                case "PhotoFrame":
                    yield return Hud.I.Say("THEO", "Ava at the lake, last summer. Fourteen. She hates this photo.");
                    // From night 5 a second line follows.
                    if (state.night >= 5) yield return Hud.I.Say("THEO", "{Across the river.} Somewhere.");
                    break;

                case "WallClock":
                    // Night 1 has its own line; otherwise 3 actions left reads as early, 1 or 2
                    // give "Time for 2 more things before dark." and 0 means dark.
                    yield return Hud.I.Say("THEO", state.night == 1 ? "Twenty to eight. Ava said she'd call."
                        : state.actionsLeft == 3 ? "The day's barely started. Three things before dark, maybe."
                        : state.actionsLeft > 0 ? "Time for " + state.actionsLeft + " more thing" + (state.actionsLeft > 1 ? "s" : "") + " before dark."
                        : "It's getting dark. The window.");
                    break;

                case "Bed":
                case "Mattress":
                    // Sleeping only sets sleepRequested; the mattress then stops, while the bed
                    // frame breaks out and by day can reach the dismantle handling.
                    if (!day && sleepReady) { sleepRequested = true; yield break; }
                    if (id == "Mattress") yield break;
                    break;   // the bed's frame (not the mattress) isn't a sleep point

                case "TV":
                    yield return TVUse();
                    // The TV returns here, so it never reaches the search and dismantle checks.
                    yield break;
                case "Biscuit":
                    yield return BiscuitUse();
                    break;
                case "BiscuitKitchen":
                    yield return BiscuitKitchenUse();
                    break;
                case "Bathtub":
                    if (BathBodyThere) { yield return BathBodyUse(); break; }
                    if (CanPlugDrain) { yield return PlugDrain(); break; }
                    // The plugged-drain line waits for night 3; on earlier nights a plugged drain
                    // gets the generic tub lines.
                    if (state.Has("drainPlugged") && state.night >= 3)
                    { yield return Hud.I.Say("THEO", "The drain's plugged. The water in the tub hasn't moved. {Good.}"); break; }
                    yield return Hud.I.Say("THEO", state.night <= 2 ? "I filled the tub. Just in case."
                        : state.Has("dezWarning") ? "Rainwater. Dez told me not to drink it."
                        : "The tub is full of rainwater. It smells like the sea.");
                    break;
            }
            // From here on only daytime, non-epilogue uses continue, and search is tried before
            // dismantle as in the prompt.
            if (!day || epilogue) yield break;

            if (SearchSpots.TryGetValue(id, out var search) && !state.IsUsed("search:" + id))
            {
                // With no actions left the spot is not marked used, so it can be searched on a
                // later day.
                if (state.actionsLeft <= 0) { yield return Hud.I.Say("THEO", "Too dark to find anything now. The window, then bed."); yield break; }
                yield return DoSearch(id, search);
                yield break;
            }
            if (DismantleSpots.TryGetValue(id, out var diss) && !state.IsUsed("dis:" + id))
            {
                if (state.actionsLeft <= 0) { yield return Hud.I.Say("THEO", "Too dark to work. The window, then bed."); yield break; }
                // sel starts at 0 and takes the chosen index, and only 0, the dismantle option,
                // goes on; "Leave it" costs no time.
                int sel = 0;
                yield return Hud.I.Choose(new[] { diss.label + " (+" + diss.wood + " planks, takes time)", "Leave it" }, r => sel = r);
                if (sel != 0) yield break;
                yield return DoDismantle(id, diss.wood);
            }
        }

        /// <summary>
        /// Spends one day action behind a fade: input blocked, screen faded to 0.85, the sounds
        /// spread evenly over dur (2.4 s over four sounds is 0.6 s each), then the clock, visuals
        /// and HUD are updated and the screen fades back before input returns.
        /// </summary>
        IEnumerator SpendTime(float dur, params string[] sounds)
        {
            InputBlocked = true;
            yield return Hud.I.Fade(0.85f, 0.4f);
            for (int i = 0; i < sounds.Length; i++)
            {
                Sfx.Play(sounds[i], 0.8f, UnityEngine.Random.Range(0.92f, 1.06f), keep: true);
                yield return new WaitForSeconds(dur / Mathf.Max(1, sounds.Length));
            }
            // Clamped so that passing time at zero actions can't drive the count negative.
            state.actionsLeft = Mathf.Max(0, state.actionsLeft - 1);
            AdvanceClock();
            StateVisuals.I.Apply(state);
            UpdateHud();
            yield return Hud.I.Fade(0f, 0.5f);
            InputBlocked = false;
        }

        void AdvanceClock()
        {
            var hr = World.T("ClockHandHour"); var mn = World.T("ClockHandMinute");
            // Clock time in hours is 11 plus 2.3 per action spent out of 3: 3 left gives 11.0, 2
            // gives 13.3, 0 gives 17.9.
            float t = 11f + (3 - state.actionsLeft) * 2.3f;
            // The hour hand turns 30 degrees per hour, negated; 13.3 gives -399 degrees, the same
            // as -39, about 1:18 on the dial.
            if (hr) hr.localRotation = Quaternion.Euler(0, 0, -t * 30f);
            // The minute hand uses only the fractional hour: 13.3 gives 0.3 × 360 = 108 degrees,
            // 18 minutes.
            if (mn) mn.localRotation = Quaternion.Euler(0, 0, -(t % 1f) * 360f);
        }

        IEnumerator DoSearch(string id, SearchDef sd)
        {
            int n = sd.amount; string txt = sd.text;
            // From night 3 the fridge gives one item with its own text, whatever its definition
            // says.
            if (id == "Fridge" && state.night >= 3)
            { n = 1; txt = "Most of it spoiled without power. One jar of pickles."; }
            // The candles flag is set before the time passes, so SpendTime's visual update already
            // sees it.
            if (id == "HallCloset") state.Set("candles");
            yield return SpendTime(1.6f, "search", "search");
            // The spot is marked used only after SpendTime has finished.
            state.Use("search:" + id);
            // Any resource other than "supplies" is counted as batteries.
            if (sd.res == "supplies") state.supplies += n; else state.batteries += n;
            // CandlesFound runs separately, so it doesn't hold up the lines that follow.
            if (id == "HallCloset") StartCoroutine(CandlesFound());
            StateVisuals.I.Apply(state);
            Tutorial.Mark("search");
            yield return Hud.I.Say("THEO", txt);
            yield return Hud.I.Say("", "{+" + n + " " + (sd.res == "supplies" ? "SUPPLIES" : "BATTERIES") + "}");
            GuestReact("search");
            // A one-time remark after the first search on night 2, guarded by "searchTalk"; with 1
            // action left it reads "Time for 1 more thing before dark."
            if (state.night == 2 && !state.Has("searchTalk"))
            {
                state.Set("searchTalk");
                yield return Hud.I.Say("THEO", state.actionsLeft > 0
                    ? "That took a while. Time for " + state.actionsLeft + " more thing" + (state.actionsLeft > 1 ? "s" : "") + " before dark."
                    : "That took the rest of the light.");
            }
        }

        IEnumerator DoDismantle(string id, int planks)
        {
            // Four sounds over 2.4 s, so each gets 0.6 s before the action is spent.
            yield return SpendTime(2.4f, "dismantle", "hammer_nail", "wood_crack", "plank_drop");
            state.Use("dis:" + id);
            state.planks += planks;
            if (id == "Bed") state.Set("sleptFloor");   // sleeping on the floor now
            StateVisuals.I.Apply(state);
            Tutorial.Mark("dismantle");
            // Plank count with plural, e.g. "{1 plank}" or "{3 planks}"; "Now the door." is added
            // only while the door has fewer than 2 boards.
            yield return Hud.I.Say("THEO", "{" + planks + " plank" + (planks > 1 ? "s" : "") + "}. " + (state.door < 2 ? "Now the door." : ""));
            if (id == "Bed") yield return Hud.I.Say("THEO", "The floor tonight, then. My back's going to hate me.");
            if (id == "KitchenTable")
            {
                // Only the first guest below stage 2 speaks, since the break ends the loop; Edith
                // and Walt have their own lines and any other guest gets the fallback.
                foreach (var w in state.guests)
                    if (w.stage < 2)
                    {
                        var line = w.id == "Edith" ? "We'll eat off our knees, then. Like in '57."
                                 : w.id == "Walt" ? "Where do we eat now, Theo? ...The floor. Fine."
                                 : "Dinner on the floor. Like a sleepover. A terrible one.";
                        yield return Hud.I.Say(w.id.ToUpper(), line, GuestVoice(w.id), 1f, StateVisuals.I.GuestHead(w.id));
                        break;
                    }
            }
            // From night 3 there is a 40 percent chance of a warning about the noise.
            if (state.night >= 3 && UnityEngine.Random.value < 0.4f)
                yield return Hud.I.Say("THEO", "That'll carry down the stairs. Better be quick.");
            GuestReact("break");
        }

        IEnumerator Barricade(bool door)
        {
            // Shared by door and window: one use nails at most 2 planks, limited by planks held
            // and room under the cap, e.g. 3 planks with one slot left gives min(2, 3, 1) = 1;
            // when nothing fits, no time is spent.
            int cap = door ? GameState.DoorMax : GameState.WindowMax;
            int cur = door ? state.door : state.window;
            int use = Mathf.Min(2, state.planks, cap - cur);
            if (use <= 0) yield break;
            yield return SpendTime(2.2f, "hammer_nail", "hammer_nail", "hammer_nail");
            // Planks are taken and boards added only after the time has passed, in equal numbers.
            state.planks -= use;
            if (door) state.door += use; else state.window += use;
            StateVisuals.I.Apply(state);
            Tutorial.Mark("barricade");
            yield return Hud.I.Say("THEO", door ? "The door has {" + state.door + " board" + (state.door > 1 ? "s" : "") + "} on it now."
                : "The window has {" + state.window + " board" + (state.window > 1 ? "s" : "") + "} on it now.");
            GuestReact(door ? "board-door" : "board-window");
        }

        IEnumerator WindowMenu()
        {
            // The list is built per call and the pick is matched back by its text, so the
            // StartsWith tests below depend on these exact openings.
            var opts = new List<string>();
            if (MirrorAvailable) opts.Add("Lower the mirror and look into 9C");
            // "Look outside" on night 1 and "Watch the city" later both only set windowRequested.
            opts.Add(state.night == 1 ? "Look outside" : "Watch the city (ends the day)");
            // Window boarding also needs an unbroken window; "Not yet" is always last and matches
            // no branch, so picking it does nothing.
            if (state.night >= 3 && state.planks > 0 && state.window < GameState.WindowMax && !state.windowBroken && state.actionsLeft > 0)
                opts.Add("Board up the window (" + state.window + "/" + GameState.WindowMax + ", uses up to 2 planks)");
            opts.Add("Not yet");
            int s = 0;
            yield return Hud.I.Choose(opts, r => s = r);
            var pick = opts[s];
            if (pick.StartsWith("Lower the mirror")) yield return MirrorScene();
            else if (pick.StartsWith("Watch") || pick.StartsWith("Look")) windowRequested = true;
            else if (pick.StartsWith("Board")) yield return Barricade(false);
        }

        IEnumerator DayOne()
        {
            // Scripted first evening: dayOneStep goes from 0 to 6 as each beat ends, and each wait
            // loop polls a state flag once per frame, call1 and radio1 here, plus bucket, which
            // the Leak case sets.
            dayOneStep = 0;
            if (arrivalPending)
            {
                yield return Arrival();
                yield return new WaitForSeconds(2.2f);
            }
            else
            {
                yield return new WaitForSeconds(2.0f);
                yield return Hud.I.Say("THEO", "Twenty to eight and it's already pitch black. That rain came out of nowhere.");
                // let the player look around before the phone rings.
                float seen = 0f;
                // The player gets up to 9 seconds to look around, cut short once the tutorial's
                // "look" step is done.
                while (seen < 9f && !Tutorial.Done("look")) { seen += Time.deltaTime; yield return null; }
                yield return new WaitForSeconds(1.0f);
            }

            StartCoroutine(PhoneRing(1));
            dayOneStep = 1;
            yield return new WaitForSeconds(2.6f);
            if (!state.Has("call1"))
                yield return Hud.I.Say("THEO", "That'll be Ava. {The phone}, in the hall.", null, 1f, null, false, -1f, false, () => !state.Has("call1"));
            while (!state.Has("call1")) yield return null;
            while (InputBlocked) yield return null;
            yield return new WaitForSeconds(2.0f);

            // the ceiling starts leaking
            state.Set("leak"); StateVisuals.I.Apply(state);
            dayOneStep = 2;
            yield return Hud.I.Say("THEO", "...and the ceiling's leaking again. Perfect.");
            yield return Hud.I.Say("THEO", "There's a {bucket} in the bathroom.", null, 1f, null, false, -1f, false,
                () => !state.Has("bucketTaken") && !state.Has("bucket"));
            while (!state.Has("bucket")) yield return null;
            dayOneStep = 3;

            // radio: grid down
            yield return new WaitForSeconds(1.5f);
            if (!state.Has("radio1"))
                yield return Hud.I.Say("THEO", "Let's hear what the {radio} says about this.", null, 1f, null, false, -1f, false, () => !state.Has("radio1"));
            while (!state.Has("radio1")) yield return null;
            while (InputBlocked) yield return null;
            yield return new WaitForSeconds(1.0f);
            yield return Hud.I.Say("THEO", "Outages. Great. Let me write down what's in the house. Just in case.");
            dayOneStep = 4;
            Tutorial.Request("journal", "[TAB]  NOTEBOOK");
            {
                float just = 0f;
                // Waits up to 30 seconds for the journal; notebook1 is set whether or not it was
                // opened, and if it was, the next loop waits for it to close.
                while (!(Journal.I && Journal.I.Open) && just < 30f) { just += Time.deltaTime; yield return null; }
            }
            Tutorial.ClearRequest();
            state.Set("notebook1");
            dayOneStep = 5;
            while (Journal.I && Journal.I.Open) yield return null;
            yield return new WaitForSeconds(1.2f);

            // first flicker: a figure outside the window
            yield return Flicker();
            // "window1" lets the window be used by day on night 1.
            state.Set("window1");
            dayOneStep = 6;
            // The reminder's predicate holds while no window view is requested and it is still
            // day.
            yield return Hud.I.Say("THEO", "I want to see how bad it is out there. {(the window)}", null, 1f, null, false, -1f, false, () => !windowRequested && phase == Phase.Day);
        }

        IEnumerator Flicker()
        {
            // Waits up to 20 seconds for free input, a closed journal and a spot found by
            // FlickerSpot, then flickers the power five times; a figure is placed only on flash 3,
            // retrying FlickerSpot with false and then true.
            Vector3 spot = Vector3.zero; bool have = false;
            for (float t = 0f; t < 20f; t += Time.deltaTime)
            {
                if (!InputBlocked && !(Journal.I && Journal.I.Open) && FlickerSpot(out spot, false))
                { have = true; break; }
                yield return null;
            }
            GameObject seen = null; bool shown = false;
            for (int i = 0; i < 5; i++)
            {
                if (i == 3)
                {
                    if (FlickerSpot(out var sp, false) || FlickerSpot(out sp, true))
                    { spot = sp; have = true; }
                    seen = have ? FlickerFigure(spot) : null;
                    shown = seen != null;
                }
                // Flashes 1 and 3 turn the power on and 0, 2 and 4 off, so any figure appears
                // while the lights are on.
                Atmos.I.SetPower(i % 2 == 1); // odd flashes are the lights coming back on
                if (i == 0) state.Set("flashlightUnlocked");
                Sfx.Play("flashlight_click", 0.25f, 0.5f, keep: true);
                if (i == 3 && shown) Sfx.Play("scare_stab", 0.85f, 1f, keep: true);
                // Flashes last 0.08, 0.14, 0.20, 0.26 and 0.32 s, except that flash 3 holds 0.45 s
                // when a figure is shown.
                yield return new WaitForSeconds((i == 3 && shown) ? 0.45f : 0.08f + 0.06f * i);
                // The figure is removed at the end of the flash it appeared in.
                if (seen) { Destroy(seen); seen = null; }
            }
            // After the flashes the power stays off and city lights sit at 0.4 until they are
            // restored below.
            Atmos.I.SetPower(false);
            Atmos.I.cityLights = 0.4f; // dark comes back
            yield return Hud.I.Say("THEO", shown ? "Come on, come on... {Who's there?}" : "Come on, come on...");
            Tutorial.Request("flash", "[F]  FLASHLIGHT");
            {   // fumbling for the flashlight in the dark before Theo gives up
                float inDark = 0f;
                // The player has up to 12 seconds to turn the flashlight on before the scene moves
                // on.
                while (inDark < 12f && !PlayerController.I.flashOn) { inDark += Time.deltaTime; yield return null; }
            }
            Tutorial.ClearRequest();
            if (shown) yield return Hud.I.Say("THEO", "There was someone. Right there. ...There's nobody. {There's nobody.}");
            yield return new WaitForSeconds(2.5f);
            Atmos.I.SetPower(true);
            Atmos.I.cityLights = 1f;
            yield return Hud.I.Say("THEO", "...and it's back. Batteries. I should save those.");
            // The flashlight is switched off once the power is back.
            PlayerController.I.SetFlash(false);
        }

        /// <summary>
        /// Counts used keys with the "search:" prefix, which is the number of spots searched;
        /// "dis:" keys are not counted.
        /// </summary>
        int Searches()
        {
            int n = 0;
            foreach (var u in state.used)
                if (u.StartsWith("search:")) n++;
            return n;
        }
    }
}
