/*
 * Runs the game's flow as a chain of coroutines: a pause menu, the seven-night loop with its save
 * checkpoints, demo cutoff, intro cards, a full reset, death or restart from a checkpoint, each
 * day-dusk-night cycle and the morning tally. It also builds the notebook text and the current
 * objective, and records learned facts as flags. GameLoop saves a clone of state at the start of
 * every night; DeathRoutine rebuilds the game from that clone. StopEverything must run before any
 * new flow starts, because it halts every coroutine on this component. Objective and JournalText
 * only read state, phase and the day/night flags that RunDay and the night beats set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Waterline
{
    // Owns the game loop: nights, intro, death, the end, and save checkpoints.
    public partial class GameDirector : MonoBehaviour
    {
        /// <summary>
        /// Freezes time and audio, then loops the menu until a choice leaves it. The language entry
        /// and the controls card return to the menu, and every other entry ends the loop. Menu
        /// indices map to actions as 0 resume, 3 restart night, 4 title and 5 quit.
        /// </summary>
        IEnumerator PauseMenu()
        {
            paused = true;
            InMenu = true;
            // The old scale is kept so that a game running at a debug speed returns to that speed
            // on resume.
            float oldScale = Time.timeScale;
            Time.timeScale = 0f;
            AudioListener.pause = true;

            int c = 0;
            float prevFade = Hud.I.FadeAlpha;
            // Darkens the screen to at least 0.75 without lightening a screen that was already
            // darker; the previous value is restored on exit.
            Hud.I.SetFadeAlpha(Mathf.Max(prevFade, 0.75f));
            string[] opts = { "RESUME", "CONTROLS", Loc.MenuLabel, "RESTART NIGHT", "QUIT TO TITLE", "QUIT GAME" };
            int start = 0;
            while (true)
            {
                // Refreshed on every pass because Loc.Next changes the label after the language
                // entry is chosen.
                opts[2] = Loc.MenuLabel; // injects live
                yield return Hud.I.Menu("Paused", "", opts, (r) => c = r, true, start);
                // The cursor stays on the language entry, so repeated presses cycle through the
                // languages.
                if (c == 2) { Loc.Next(); start = 2; UpdateHud(); continue; }
                start = 1;
                if (c != 1) break;
                Hud.I.SetCardText("CONTROLS",
                    "MOUSE  LOOK          W A S D  MOVE          SHIFT  RUN\n\n" +
                    "E  USE / ANSWER / HOLD THE DOOR          R  PEEPHOLE\n\n" +
                    "TAB  NOTEBOOK          F  FLASHLIGHT          Q  LISTEN\n\n" +
                    "1-6  CHOOSE          ESC  PAUSE          F11  WINDOW / FULLSCREEN");
                // Waits one frame so the key or click that opened the controls card is not also
                // read as the press that closes it.
                yield return null;
                // Polls raw key and mouse state with plain frame yields, which still advance while
                // timeScale is 0; a missing device counts as no press.
                while ((Dev.Kb == null || !Dev.Kb.anyKey.wasPressedThisFrame) &&
                       (Dev.Ms == null || !Dev.Ms.leftButton.wasPressedThisFrame)) yield return null;
                Hud.I.SetCardText("", "");
            }
            // Shifts the last three indices onto 1..3: RESTART 3 becomes 1, TITLE 4 becomes 2 and
            // QUIT 5 becomes 3. Resume stays 0, and the language and controls entries can't reach
            // here.
            if (c > 0) c -= 2; // RESTART/TITLE/QUIT slots
            Hud.I.SetFadeAlpha(prevFade);

            // If the menu opened while time was already stopped (old scale 0), it resumes at the
            // debug override or at 1, so the game is never left frozen.
            Time.timeScale = oldScale <= 0f ? (DebugHooks.ScaleOverride > 0f ? DebugHooks.ScaleOverride : 1f) : oldScale;
            AudioListener.pause = false;
            InMenu = false; paused = false;
            Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;
            // The actions run only after time, audio and the cursor are restored, because each of
            // them starts fresh flow that expects a running clock.
            if (c == 1) RestartNight("", "");
            if (c == 2) { StopEverything(); StartCoroutine(TitleScreen()); }
            if (c == 3) Application.Quit();
        }

        /// <summary>
        /// Each pass is one night: checkpoint, day and night, then morning. Night 7 has no morning,
        /// and after it night becomes 8 and the loop ends in the epilogue.
        /// </summary>
        IEnumerator GameLoop(GameState start, bool intro)
        {
            state = start;
            InGame = true;
            InMenu = false;
            // Only a fresh start plays the arrival; DeathRoutine passes false, so a restart of
            // night 1 skips it.
            arrivalPending = intro;
            while (state.night <= 7)
            {
                // The checkpoint is a clone, so later changes to state during the night don't
                // alter it; DeathRoutine restarts from it.
                snapshot = state.Clone();
                PlayerPrefs.SetString(SaveKey, JsonUtility.ToJson(snapshot));
                PlayerPrefs.Save();

                // With Demo.On the loop stops at the checkpoint for night 3. That checkpoint has
                // already been saved, which is the progress the demo card says will carry over.
                if (Demo.On && state.night > 2) { StopEverything(); StartCoroutine(DemoEnd()); yield break; }
                yield return RunDay();
                if (state.night < 7) yield return Morning();
                state.night++;
            }
            // Stores the finished run. Night is already 8 at this point.
            PlayerPrefs.SetString(SaveKey, JsonUtility.ToJson(state));
            yield return Epilogue();
        }

        /// <summary>
        /// Shows the demo ending over a reset Dusk world. The first menu entry reopens the same
        /// menu with the cursor on it, entry 1 goes to the title and entry 2 quits.
        /// </summary>
        IEnumerator DemoEnd()
        {
            InGame = false;
            InMenu = true;
            Hud.I.SetCrosshair(false);
            Hud.I.SetFadeAlpha(1f);
            Sfx.I.SetRain(1.6f);
            yield return new WaitForSeconds(0.6f);
            yield return Hud.I.Card("THE WATER KEEPS RISING.", "YOUR PROGRESS CARRIES OVER TO THE FULL GAME.", 5f);
            // A fresh GameState replaces the played one so the backdrop is built from default
            // values; the saved checkpoint is left as it is.
            state = new GameState();
            ApplyWorld(Phase.Dusk);
            WindowView.I.SetWater(-29.4f);
            PlayerController.I.Teleport(new Vector3(-1.75f, 0.05f, 3.2f), 10f, 12f);
            Sfx.I.SetRain(1.6f);
            yield return Hud.I.Fade(0.55f, 2f);
            var demoOpts = new List<string> { "GET THE FULL GAME", "QUIT TO TITLE", "QUIT" };
            int dc = 0;
            while (true)
            {
                yield return Hud.I.Menu("End of the demo", "Five more nights in the full game.", demoOpts, (r) => dc = r, true, dc);
                // Any entry other than the first ends the loop; dc then tells the title choice (1)
                // from quitting (2).
                if (dc != 0) break;
                Application.OpenURL("https://games.example/waterline");
            }
            if (dc == 2) { Application.Quit(); yield break; }
            yield return Hud.I.Fade(1f, 1f);
            StartCoroutine(TitleScreen());
        }

        /// <summary>
        /// Three timed title cards on a black screen.
        /// </summary>
        IEnumerator Intro()
        {
            Hud.I.SetFadeAlpha(1f);
            yield return Hud.I.Card(
                "GRAYHAVEN, NEW ENGLAND",
                "1010 RIVER STREET. THE WAKEFIELD.\nAPARTMENT 10C, TOP FLOOR.", 4.5f);
            yield return Hud.I.Card(
                "THEO BRENNAN, 41",
                "HIS DAUGHTER AVA LIVES ACROSS THE RIVER, WITH HER MOTHER.", 4.5f);
            yield return Hud.I.Card("IT STARTED RAINING AT 6:40 PM.", "", 3f);
        }

        // ---------- flow ----------

        public void StopEverything()
        {
            // Stops only the coroutines on this component, so every coroutine that another
            // component runs, such as Atmos, is stopped or reset through its own call below.
            // Components that may not exist are null-checked.
            StopAllCoroutines();
            if (Visitor.I) Visitor.I.Clear();
            if (WindowView.I) WindowView.I.StopEvents();
            if (Atmos.I) Atmos.I.StopAllCoroutines();
            if (Sfx.I) { Sfx.I.StopTransient(); Sfx.I.SetEndingFade(1f); }
            if (Peephole.I) Peephole.I.Force(false);
            if (Journal.I) Journal.I.SetOpen(false);
            InDoorTalk = false;
            busyUses = 0;
            visitorWaiting = false;
            InputBlocked = false;
            phoneRinging = false;
            if (PhoneHandset.I) PhoneHandset.I.ResetNow();
            if (TV.I) { TV.I.Phantom(false); if (TV.I.IsOn) TV.I.Off(); }
            sleepReady = false; sleepRequested = false;
            RadioOff(false);
            tvBusy = false; watchingTV = false;
            ArrivalReset();
            if (Peephole.I) Peephole.I.Close();
            nightCall = false;
            if (RescueBoat.I) { RescueBoat.I.FixLine(false); RescueBoat.I.Steady = false; RescueBoat.I.SetMode(RescueBoat.Mode.Hidden); }
            // Clears every finale and evacuation flag so that a restart mid-finale can't carry a
            // half-finished rope, signal or boat state into the next night.
            finaleActive = false; evacActive = false; evacTask = false; onRope = false; signalOpen = false; followSeat = false; climbRequested = false;
            Tutorial.Sticky = null;
            if (PlayerController.I)
            {
                PlayerController.I.frozen = false;
                PlayerController.I.lookFrozen = false;
                // Same standing eye height that RunDay restores after the window scene.
                PlayerController.I.EyeHeight = 1.58f;
                PlayerController.I.headOffset = Vector3.zero;
                PlayerController.I.headRoll = 0f;
            }
            tideCam = false;
            WorldSetup.Outdoors(false);
            TideFx.End();
            KillFx.End();
            if (StateVisuals.I) StateVisuals.I.RestoreWindowCross();
            Debris.ClearAll();
            if (Hud.I) { Hud.I.ClearAll(); Hud.I.SetCrosshair(true); }
            // Sets the normal speed, or the debug override, and undoes any slow motion or pause
            // scale left behind.
            Time.timeScale = DebugHooks.ScaleOverride > 0f ? DebugHooks.ScaleOverride : 1f;
        }

        public void Die(string title, string sub)
        {
            // StopEverything has to come first; called after StartCoroutine, its StopAllCoroutines
            // would also kill the new DeathRoutine.
            StopEverything();
            StartCoroutine(DeathRoutine(title, sub));
        }

        public void RestartNight(string title, string sub)
        {
            StopEverything();
            // A non-violent restart just goes to black without a card, so the empty title and
            // subtitle are never shown, and the death count stays the same.
            StartCoroutine(DeathRoutine(title, sub, false));
        }

        /// <summary>
        /// Plays one of three death presentations, then restarts the current night from the
        /// checkpoint. afterScene is for a death whose scene has already darkened the screen.
        /// </summary>
        IEnumerator DeathRoutine(string title, string sub, bool violent = true, bool afterScene = false)
        {
            InputBlocked = true;
            if (violent && afterScene)
            {
                // The screen is already dark after the scene: no flash, the tinnitus carries it.
                Hud.I.SetFadeAlpha(1f);
                Sfx.Play("death_sting", 0.8f);
                Sfx.I.SetTinnitus(0.5f);
                yield return new WaitForSeconds(0.8f);
                // The card names the checkpoint's night, which is the night being replayed.
                yield return Hud.I.Card(title, Loc.T(sub) + "\n\n" + Loc.F("NIGHT {0} BEGINS AGAIN.", snapshot.night), 5f);
                Sfx.I.SetTinnitus(0f);
            }
            else if (violent)
            {
                Sfx.Play("death_sting", 1.0f);
                Sfx.Play("groan", 0.9f, 0.8f);
                PlayerController.I.Shake(2.5f, 0.8f);
                Atmos.I.Flash(0.6f);
                yield return new WaitForSeconds(0.35f);
                Hud.I.SetFadeAlpha(1f);
                Sfx.I.SetTinnitus(0.5f);           // ears ring a bit
                yield return new WaitForSeconds(1.2f);
                yield return Hud.I.Card(title, Loc.T(sub) + "\n\n" + Loc.F("NIGHT {0} BEGINS AGAIN.", snapshot.night), 5f);
                Sfx.I.SetTinnitus(0f);
            }
            else
            {
                Hud.I.SetFadeAlpha(1f);
            }
            // restart FROM THE CHECKPOINT: the night that was in progress, with what the game
            // had established by then. The nights played before it are NOT run again.
            GameState st = snapshot.Clone();
            // Only the death count is carried forward from the live state. Example: the checkpoint
            // and state both have deaths 2; a violent death gives 3, a pause-menu restart keeps 2.
            st.deaths = state.deaths + (violent ? 1 : 0);
            // Started from inside this routine; GameLoop takes a new checkpoint from st and saves
            // it again.
            StartCoroutine(GameLoop(st, false));
        }

        /// <summary>
        /// One day in three stages: free daytime play until the window is requested, a scripted
        /// dusk at the window, and the night beats. Input is blocked during every transition
        /// between them.
        /// </summary>
        IEnumerator RunDay()
        {
            int n = state.night;
            InputBlocked = true;
            // Clears per-day talk counters so conversations restart for the new day.
            talkCount.Clear();
            state.actionsLeft = 3;
            // A floor night costs one action: the next day gets 2 instead of 3, and removing the
            // flag limits the penalty to that one day.
            if (state.Has("sleptFloor")) { state.actionsLeft = 2; state.flags.Remove("sleptFloor"); }
            state.flashUsedTonight = false;
            darkHinted = false;
            windowRequested = false;
            PlayerController.I.SetFlash(false);
            PlayerController.I.EyeHeight = 1.58f;
            ApplyWorld(Phase.Day);

            // Night 1 starts in dusk lighting on top of the Day world.
            if (n == 1) Atmos.I.Apply(Phase.Dusk, state);

            Hud.I.SetFadeAlpha(1f);
            if (n == 1 && arrivalPending) ArrivalSetup();
            else if (n == 1) PlayerController.I.Teleport(new Vector3(-1.4f, 0.05f, 2.3f), 15f, 4f);
            else PlayerController.I.Teleport(new Vector3(-0.9f, 0.05f, 1.3f), 300f, 0f);

            // Arrival is its own story: the title card IS night 1; NIGHT 1 on top never introduced anything.
            if (n == 1 && arrivalPending)
            {
                yield return new WaitForSeconds(1.4f);
                // Started rather than yielded, so control continues while the fade runs and input
                // is freed during it.
                StartCoroutine(Hud.I.Fade(0f, 2.4f));
            }
            else
            {
                yield return Hud.I.Card(Loc.F("NIGHT {0}", n), Loc.F("IT HAS BEEN RAINING: {0}", GameState.RainLabel(n)), 3.2f);
                StartCoroutine(Hud.I.Fade(0f, 1.6f));
            }
            UpdateHud();
            if (!(n == 1 && arrivalPending)) Hud.I.ShowStatusFor(9f);
            InputBlocked = false;
            // The day script runs in parallel; this routine only polls windowRequested, which ends
            // the daytime whatever the script is doing.
            StartCoroutine(n == 1 ? DayOne() : DayIntro(n));
            while (!windowRequested)
            {
                // From night 2, once every action is used, a hint is shown once a day, and only
                // when no input block or choice would hide it.
                if (n >= 2 && state.actionsLeft <= 0 && !darkHinted && !InputBlocked && !Hud.I.Choosing)
                {
                    darkHinted = true;
                    // The hint stays up until the window is requested.
                    StartCoroutine(Hud.I.Bark("THEO", "It's getting dark. I should look outside while I still can. {(the window)}", null, 1f, null, false,
                        () => !windowRequested));
                }
                yield return null;
            }
            InputBlocked = true;   // window / phone click / death: nothing else completes
            phoneRinging = false;
            Tutorial.ClearRequest();
            if (Journal.I) Journal.I.SetOpen(false);
            Hud.I.SetPrompt("");
            Hud.I.SetTutorial("");

            phase = Phase.Dusk;
            Atmos.I.Apply(Phase.Dusk, state);
            if (NightLife.I) NightLife.I.Apply(state, Phase.Dusk);
            UpdateHud();
            // With boards on an unbroken window the player is placed at a board-height peek spot;
            // otherwise at a taller, wider view of the open or broken window.
            bool doBoard = state.window > 0 && !state.windowBroken;
            float look = doBoard ? StateVisuals.I.WindowPeekHeight(state.window) : 1.6f;
            PlayerController.I.EyeHeight = look;
            float standZ = doBoard ? 3.6f : 4.05f;   // squeezed to the side so the desk chair doesn't block
            float standX = doBoard ? -1.3f : -2.45f;
            float pitch = doBoard ? 14f : 18f;
            yield return PlayerController.I.MoveTo(new Vector3(standX, 0.05f, standZ), 0f, pitch, 1.4f, true);
            yield return WindowView.I.PlayEvent(state, this);
            yield return new WaitForSeconds(1f);
            yield return Hud.I.Fade(1f, 1.6f);
            PlayerController.I.EyeHeight = 1.58f;

            phase = Phase.Night;
            Atmos.I.Apply(Phase.Night, state);
            Atmos.I.SetPower(state.power);
            if (NightLife.I) NightLife.I.Apply(state, Phase.Night);
            BathBodySync(Phase.Night);   // whether this is a new night or a restart from a checkpoint taken after recovering it
            Sfx.I.SetClock(0.05f);
            // The drone grows with the nights: silent on 1–3, 0.18 on 4–5, 0.35 from 6.
            Sfx.I.SetDrone(n >= 6 ? 0.35f : (n >= 4 ? 0.18f : 0f));
            UpdateHud();
            PlayerController.I.Teleport(new Vector3(0.3f, 0.05f, 1.1f), 182f, 0f);
            yield return new WaitForSeconds(0.6f);
            yield return Hud.I.Fade(0f, 1.4f);
            InputBlocked = false;

            // The night's own events run here; this routine continues only when Night returns.
            yield return Night(n);

            InputBlocked = true;
            // Give you a beat to take in the night before the curtain.
            yield return new WaitForSeconds(1.5f);
            yield return Hud.I.Fade(1f, 2f);
            // Removes any visitor left over before the morning card.
            Visitor.I.Clear();
        }

        /// <summary>
        /// Applies the overnight costs in order (bathroom, one guest getting worse, food, darkness,
        /// flagged notes) and collects a line for each, then shows them all on one card.
        /// </summary>
        IEnumerator Morning()
        {
            InputBlocked = true;
            phase = Phase.Day;
            var lines = new List<string>();
            int n = state.night;
            MorningBath(lines, n);

            // Dez gets worse
            Guest dez = state.GetGuest("Dez");
            // A guest spared tonight, or already at the last stage (3), doesn't get worse here.
            if (dez != null && dez.stage < 3 && !SparedTonight(dez))
            {
                dez.stage++;
                lines.Add(GuestTurnLine("Dez", dez.stage));
            }

            // eat
            int need = 1 + state.guests.Count;
            if (state.supplies >= need)
            {
                state.supplies -= need;
                lines.Add(need == 1 ? "YOU ATE. (-1 SUPPLY)" : Loc.F("EVERYONE ATE. (-{0} SUPPLIES)", need));
            }
            else
            {
                // Example: 2 guests and 1 supply give need 3 and shortBy 2, and supplies go to 0.
                // The first two guests not spared each take one unit of rainwater and get worse if
                // below stage 3. Any remainder falls on Theo.
                int shortBy = need - state.supplies;
                state.supplies = 0;
                lines.Add("NOT ENOUGH FOOD AND CLEAN WATER FOR EVERYONE.");
                foreach (var g in state.guests)
                {
                    // A guest already at stage 3 still takes up a unit of shortfall, without any
                    // change.
                    if (shortBy <= 0) break;
                    if (SparedTonight(g)) continue;
                    shortBy--;
                    if (g.stage < 3) { g.stage++; lines.Add(Loc.F("{0} DRANK THE {RAINWATER}.", g.id.ToUpper())); lines.Add(GuestTurnLine(g.id, g.stage)); }
                }
                // Covers shortfall no guest took: with no guests and 0 supplies, need 1 leaves
                // shortBy 1 and theoTaint goes up.
                if (shortBy > 0)
                {
                    state.theoTaint++;
                    lines.Add("YOU DRANK THE {RAINWATER}. IT TASTED LIKE THE SEA.");
                }
            }

            MorningDark(lines, n);

            if (state.Has("sleptFloor")) lines.Add("YOU SLEPT ON THE FLOOR. EVERYTHING ACHES. (2 THINGS TODAY)");
            if (n == 1 && state.edith == Fate.Refused) lines.Add("NO MORE KNOCKING FROM EDITH. NO SOUND FROM HER APARTMENT.");
            if (n == 1 && state.edith == Fate.Helped) lines.Add("YOU CAN HEAR EDITH'S RADIO THROUGH THE WALL.");
            if (n == 2 && state.walt == Fate.Refused) lines.Add("WET FOOTSTEPS WENT DOWN THE STAIRS. YOU DIDN'T HEAR THEM COME BACK.");
            if (n == 3 && state.dez == Fate.Refused) lines.Add("SOMEONE COUGHED ON THE STAIRS UNTIL DAWN.");
            if (n == 6 && state.Has("heardWrongKnock6")) lines.Add("KNOCKING IN THE RADIATOR. {NOT THREE AND THREE.}");
            // The one-off morning note is cleared after it is shown, so it appears on one morning
            // only.
            if (!string.IsNullOrEmpty(state.morningNote)) { lines.Add(state.morningNote); state.morningNote = ""; }

            lines.Add("");
            lines.Add(Loc.F("LEFT: {0} {0|SUPPLY|SUPPLIES}, {1} {1|PLANK|PLANKS}", state.supplies, state.planks));
            lines.Add(Loc.F("BATTERIES: {0} SPARE + {1}% IN THE FLASHLIGHT", state.batteries, state.ChargePercent));

            Hud.I.SetFadeAlpha(1f);
            Sfx.I.SetRain(state.night <= 4 ? 1.5f : 2.5f);
            // Each line is localised on display; the card stays 4 seconds plus 1.2 per line, so 10
            // lines stay 16 seconds.
            yield return Hud.I.Card("MORNING", string.Join("\n", lines.ConvertAll(Loc.T)), 4f + lines.Count * 1.2f);
        }

        // The three stages of being sick.
        static string GuestTurnLine(string id, int stage)
        {
            // Stage 0 and any stage above 3 give an empty line; stages 2 and 3 pick the pronoun
            // from the id.
            string who = id.ToUpper();
            switch (stage)
            {
                case 1: return Loc.F("{0} LOOKS PALE. COUGHING UP SOMETHING SALTY.", who);
                case 2: return Loc.F(id == "Edith" ? "{0}'S NECK HAS {SLITS} NOW. SHE SAYS IT'S EASIER TO BREATHE." : "{0}'S NECK HAS {SLITS} NOW. HE SAYS IT'S EASIER TO BREATHE.", who);
                case 3: return Loc.F(id == "Edith" ? "{0} WON'T ANSWER. SOMETHING MOVES UNDER HER SLEEVES." : "{0} WON'T ANSWER. SOMETHING MOVES UNDER HIS SLEEVES.", who);
                default: return "";
            }
        }

        /// <summary>
        /// Builds the notebook page from the live state: stock, door and window, everyone's
        /// condition, mirror checks, the last three notes and today's objective.
        /// </summary>
        public string JournalText()
        {
            GameState s = state;
            StringBuilder b = new StringBuilder();
            b.AppendLine(Loc.T("WHAT WE HAVE"));
            b.AppendLine(Loc.F("SUPPLIES {0}   PLANKS {1}", s.supplies, s.planks));
            b.AppendLine(Loc.F("BATTERIES {0} + {1}%", s.batteries, s.ChargePercent));
            b.AppendLine(s.windowBroken ? Loc.F("DOOR {0}/{1}   WINDOW GONE", s.door, GameState.DoorMax) : Loc.F("DOOR {0}/{1}   WINDOW {2}/{3}", s.door, GameState.DoorMax, s.window, GameState.WindowMax));
            b.AppendLine();
            // A taint of 1 reads as thirst; 2 or more gives the stronger line.
            if (s.theoTaint > 0) b.AppendLine(Loc.T(s.theoTaint == 1 ? "ME - THIRSTY" : "ME - SALT IN MY MOUTH"));
            if (s.guests.Count == 0) b.AppendLine(Loc.T("JUST ME."));
            foreach (var g in s.guests)
            {
                // Stages 0–2 get plain labels, and any stage of 3 or more is shown as turned in
                // red.
                string condition = g.stage == 0 ? Loc.T("OK") : g.stage == 1 ? Loc.T("PALE") : g.stage == 2 ? Loc.T("GILLS") : "<color=#9a1d14>" + Loc.T("TURNED") + "</color>";
                b.AppendLine(Loc.T(g.id.ToUpper()) + " - " + condition);
            }
            string bodyWho = FlagValue("bathBodyWho:");
            // A body recorded as "Stranger" is left off the list of people.
            if (bodyWho != null && bodyWho != "Stranger")
                b.AppendLine(Loc.T(bodyWho.ToUpper()) + " - <color=#9a1d14>" + Loc.T("DROWNED") + "</color>");
            b.AppendLine(Loc.F("WE EAT {0} A NIGHT", 1 + s.guests.Count));
            if (s.Has("mirrorRig"))
            {
                // The mirror flags are checked from the highest down, so only the furthest step
                // reached is shown.
                if (s.Has("mirror7")) b.AppendLine(Loc.T("9C - WINDOW OPEN"));
                else if (s.Has("mirror6")) b.AppendLine(Loc.T("HOLLIS, 9C") + " - <color=#9a1d14>?</color>");
                else if (s.Has("mirror5")) b.AppendLine(Loc.T("HOLLIS, 9C - SICK"));
                else if (s.Has("mirror4")) b.AppendLine(Loc.T("HOLLIS, 9C - SEEN OK"));
                else b.AppendLine(Loc.T("HOLLIS, 9C - UNCHECKED"));
            }
            var notes = Notes(3);
            if (notes.Count > 0)
            {
                b.AppendLine(Loc.T("NOTES:"));
                foreach (string t in notes) b.AppendLine(Loc.T(t));
            }
            b.AppendLine();
            b.AppendLine(Loc.T("TODAY:"));
            // Objective(true) drops the actions-left counter from some objectives, since the count
            // gets its own line below.
            b.AppendLine(Wrap(Loc.T(Objective(true) ?? "JUST A QUIET EVENING"), 22));
            // Shown only during the day from night 2, which matches the days on which actions are
            // counted.
            if (phase == Phase.Day && state.night >= 2 && s.actionsLeft > 0)
                b.AppendLine(Loc.F("{0} {0|THING|THINGS} BEFORE DARK", s.actionsLeft));
            return b.ToString();
        }

        /// <summary>
        /// Greedy word wrap on single spaces. Example: "CHECK THE BATHROOM" at width 10 gives
        /// "CHECK THE" (9 characters) and then "BATHROOM", since 9+1+8 is over 10. A word longer
        /// than width gets its own line and is not split.
        /// </summary>
        static string Wrap(string text, int width)
        {
            StringBuilder o = new StringBuilder();
            int lineLen = 0;
            foreach (string w in text.Split(' '))
            {
                if (lineLen > 0 && lineLen + 1 + w.Length > width) { o.Append('\n'); lineLen = 0; }
                else if (lineLen > 0) { o.Append(' '); lineLen++; }
                o.Append(w);
                lineLen += w.Length;
            }
            return o.ToString();
        }

        /// <summary>
        /// Returns the first objective that applies, in priority order: at night the visitor, rope,
        /// bed, signal, evacuation or holding on; in the day the bathroom, a turned guest, the
        /// mirror, the night-1 arrival and tutorial steps, then a task per night.
        /// </summary>
        public string Objective(bool notebook = false)
        {
            int n = state.night;
            if (phase == Phase.Night)
            {
                if (visitorWaiting) return "SOMEONE IS AT THE FRONT DOOR";
                if (onRope) return "JUMP DOWN INTO THE BOAT";
                if (sleepReady)
                {
                    // The first prompt is used until the "dis:Bed" use is recorded.
                    if (!state.IsUsed("dis:Bed")) return "GO TO BED (THE BEDROOM)";
                    return "GO TO SLEEP (THE MATTRESS IN THE BEDROOM)";
                }
                if (followSeat) return "";
                if (CanSignal) return state.HasLight ? "SIGNAL THE BOAT FROM THE WINDOW (FLASHLIGHT)" : "SIGNAL THE BOAT FROM THE WINDOW";
                if (evacActive) return EvacObjective();
                if (n == 7) return "HOLD THE DOOR";
                return "STAY UP. LISTEN TO THE CORRIDOR.";
            }
            // day: things left to do before tonight
            if (bathBody != null && !state.Has("bathBodySeen")) return "CHECK THE BATHROOM";
            foreach (var g in state.guests)
                if (g.stage >= 3) return "<color=#9a1d14>" + Loc.F("SEND {0} AWAY", g.id.ToUpper()) + "</color>";
            if (MirrorAvailable) return "CHECK ON HOLLIS IN 9C (THE MIRROR, AT THE WINDOW)";
            if (n == 1 && phase == Phase.Day && arrivalStep == 1) return "GOING HOME: 10C, TOP FLOOR";
            if (n == 1 && phase == Phase.Day && arrivalStep >= 2) return "GO HOME: 10C, ACROSS FROM THE LIFT";
            if (n == 1 && phase == Phase.Day)
            {
                switch (dayOneStep)
                {
                    case 0: return "LOOK AROUND THE APARTMENT";
                    case 1: return "THE PHONE IS RINGING: ANSWER IT (HALLWAY)";
                    case 2:
                        if (!state.Has("bucketTaken")) return "GET THE BUCKET FROM THE BATHROOM";
                        return "PUT THE BUCKET UNDER THE LEAK (LIVING ROOM)";
                    case 3: return "TURN ON THE RADIO (LIVING ROOM)";
                    case 4: return "WRITE DOWN WHAT YOU HAVE: NOTEBOOK (TAB)";
                    case 5:
                        if (Atmos.I == null || Atmos.I.PowerOn) return "LOOK OUT OF THE WINDOW";
                        return "THE POWER IS OUT: FLASHLIGHT (F)";
                    default: return "LOOK OUT OF THE WINDOW";
                }
            }
            // Once actions are used up, going to the window is the only thing left, ahead of the
            // per-night tasks.
            if (state.actionsLeft <= 0) return "IT'S GETTING DARK. GO TO THE WINDOW";

            // day 2+: what is left before night
            switch (n)
            {
                case 2: return notebook ? "SEARCH THE CABINETS FOR FOOD AND BATTERIES"
                    : Loc.F("SEARCH THE CABINETS FOR FOOD AND BATTERIES ({0} LEFT BEFORE DARK)", state.actionsLeft);
                case 3:
                    // On night 3 the drain task appears only when plugging is possible and the
                    // door already has at least two boards.
                    return !CanPlugDrain || state.door < 2
                        ? (notebook ? "BREAK UP FURNITURE, BOARD UP THE DOOR" : Loc.F("BREAK UP FURNITURE, BOARD UP THE DOOR ({0} LEFT BEFORE DARK)", state.actionsLeft))
                        : Loc.F("PLUG THE BATH DRAIN BEFORE DARK ({0} LEFT)", state.actionsLeft);
                case 4: return Loc.F("REINFORCE THE FRONT DOOR ({0} BOARDS IN PLACE)", state.door);
                case 5:
                    if (SickDecisionOpen)
                    {
                        Guest s = SickGuest();
                        return Loc.F(s.id == "Edith" ? "{0} IS GETTING WORSE: DECIDE WHAT TO DO (TALK TO HER)" : "{0} IS GETTING WORSE: DECIDE WHAT TO DO (TALK TO HIM)", s.id.ToUpper());
                    }
                    return "MAKE SURE THERE'S ENOUGH FOOD";
                case 6:
                    if (state.window >= 2 || state.windowBroken) return Loc.F("REINFORCE THE DOOR (DOOR: {0}, WINDOW: {1})", state.door, state.window);
                    return Loc.F("BOARD UP THE WINDOW BEFORE THE WATERSPOUT ({0}/2 BOARDS)", state.window);
                case 7:
                    if (!Signaled) return Loc.F("USE THE REMAINING BOARDS ON THE DOOR ({0} IN PLACE)", state.door);
                    return Loc.F("THE BOAT COMES TONIGHT: BOARD UP THE DOOR, KEEP THE WINDOW CLEAR (DOOR: {0})", state.door);
                default: return "";
            }
        }

        // Facts learned are kept as state flags.
        public void Learn(string fact) { if (state != null) state.Set("fact:" + fact); }
        /// <summary>
        /// Facts share the state flag set under the "fact:" prefix, so they are saved and restored
        /// with the checkpoint.
        /// </summary>
        public bool Knows(string fact) => state != null && state.Has("fact:" + fact);

        // journal text -> fact flags, matched on the English source words.
        public void NoteFacts(string text)
        {
            // Matches on English source substrings, so a text must still contain these exact words
            // for the fact to be learned. One fact is only learned up to night 2.
            if (string.IsNullOrEmpty(text) || state == null) return;
            if (text.Contains("Biscuit")) Learn("biscuit");
            if (text.Contains("Forty years")) Learn("walt40");
            if (text.Contains("roof. Three days")) Learn("edith57");
            if (text.Contains("KD1-WTR")) Learn("dezcall");
            if (text.Contains("Ava-bean") && state.night <= 2) Learn("avabean");
            if (text.Contains("Soaked through means")) Learn("wetbelow");
        }

        // The newest noted facts, at most max of them.
        public List<string> Notes(int max)
        {
            // Keeps fact flags that have a matching NoteTexts entry, in the order state.flags
            // yields them, and then drops from the front. Example: 5 matches with max 3 remove the
            // first 2.
            var o = new List<string>();
            if (state == null) return o;
            foreach (string f in state.flags)
            {
                if (!f.StartsWith("fact:")) continue;
                string key = f.Substring(5);
                foreach (var ft in NoteTexts) if (ft.id == key) { o.Add(ft.text); break; }
            }
            if (o.Count > max) o.RemoveRange(0, o.Count - max);
            return o;
        }

        // Theo reacts to eyes shining in the light.
        public void OnEyeShineSeen(EyeShine e)
        {
            // && binds tighter than ||, so this ignores a null state, and during the day any eye
            // that isn't a cat's; cat eyes are handled at any time.
            if (state == null || phase == Phase.Day && !e.isCat) return;  // cats day and night
            if (e.isCat)
            {
                // The cat line is spoken once ever, because the learned flag stays in the saved
                // state.
                if (!Knows("cateyes"))
                {
                    Learn("cateyes");
                    StartCoroutine(Hud.I.Bark("THEO", "Biscuit's eyes catch the light. Cats' eyes do that. ...Don't they.", null, 1f));
                }
                return;
            }
            if (!Knows("eyes"))
            {
                Learn("eyes");
                // The first sighting also starts the 40-second cooldown for the repeat line below.
                lastShineLine = Time.time;
                StartCoroutine(Hud.I.Bark("THEO", "The eyes. They {shine} in the light. Like an animal's.", null, 1f));
                return;
            }
            // Repeats at most every 40 seconds, and never for eyes at the door.
            if (Time.time - lastShineLine > 40f && !e.atDoor)
            {
                lastShineLine = Time.time;
                StartCoroutine(Hud.I.Bark("THEO", "Their eyes caught the light. {It's started.}", null, 1f));
            }
        }

        // ---------- per-night beats ----------

        IEnumerator NightBefore(int n)
        {
            // Beats that run before the night's main events, by night number; the night-3 beat
            // needs a decided fate and runs once.
            if (n == 3 && state.edith != Fate.Unknown && !state.Has("biscuitAsked")) yield return NightBiscuit();
            if (n == 4) yield return NightDouble();
            if (n == 5) yield return FalseAlarm();
        }

        IEnumerator NightAfter(int n)
        {
            // Skips everything once the phase has left Night, so a beat that led to a death isn't
            // followed by more beats.
            if (phase != Phase.Night) yield break;  // a death coroutine inside must not run twice
            switch (n)
            {
                case 1: yield return TVWhisper(); break;
                case 2: yield return RoofSteps(); break;
                case 3: yield return TVStairsStare(); break;
                case 5: yield return DeadLineCall(); break;
                // Night 6 plays two beats in a row.
                case 6: yield return TVRoomAndReflection(); yield return WallKnocking(); break;
            }
        }
    }
}
