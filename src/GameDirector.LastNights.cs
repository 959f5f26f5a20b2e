/*
 * Runs the last scripted nights and the ending as coroutines. Each night waits, brings a visitor
 * up the stairs and describes it in a VisitSpec. The player can ignore it through WaitAtDoor or
 * talk through DoorTalk's option list, and the night then branches on the outcome string that the
 * callback writes back. In both nights, picking "open" leads to MonsterKill and a yield break, so
 * nothing after it runs. Story state (fates, state.Has, Knows) decides who comes and which
 * questions appear, and EndCard tears the session down and returns to the title screen.
 */
using System.Collections;
using UnityEngine;

namespace Waterline
{
    public partial class GameDirector
    {
        /// <summary>
        /// The results of WaitAtDoor and DoorTalk reach this coroutine only through their
        /// callbacks, which write into the locals engaged and outcome.
        /// </summary>
        private IEnumerator NightCaller()
        {
            yield return Quiet(10f);
            yield return Visitor.I.Arrive("Char_Girl", "Girl", 3, 1f, Visitor.Stairs, true, 1.3f, 0.6f);
            var visit = new VisitSpec
            {
                speaker = "AVA?", voice = "voice_wrong_girl", pitch = 1f,
                knockLines = { "Dad? Dad, it's me!", "Daddy, please. It's cold out here." },
                peepLine = "Ava's raincoat. Ava's height. Why is it {dripping}? Why are its arms so long?",
                peepDark = "Too dark. Something small in a raincoat. Dripping. {(F: flashlight)}",
                edithHint = "Theo. Your girl is across the river, and the bridge is gone. {How would she get here?}",
                fake = true, knock = "knock_polite", knockPitch = 1.4f, knockVol = 0.8f, knockEvery = 6f
            };
            var engaged = false;
            yield return WaitAtDoor(visit, e => engaged = e);
            // outcome starts as "silent", so a player who never engages at the door gets the same
            // ending as one who picks Stay silent.
            var outcome = "silent";
            if (engaged)
            {
                // The show predicates hide every option after the first until visit.identified is
                // true. The two test questions split on Knows("avabean"), so exactly one of them
                // appears, and both call Remember("callerTested") for the closing thought.
                var opts = new System.Collections.Generic.List<Opt>
                {
                    new Opt { label = "\"Who's there?\"", run = () => Seq(Ident(visit), V(visit, "Dad, it's me. Ava. Open the door.", 1f), V(visit, "I swam across, Dad. The water's {warm}. It's so warm.", 1f)) },
                    new Opt { label = "\"What do I call you? When it's just us?\"",
                        show = () => visit.identified && Knows("avabean"),
                        run = () => Seq(V(visit, "...Your little girl. Your {princess}, Daddy."), Hud.I.Say("THEO","Never princess. {Ava-bean}. She hates it. She'd have said it with her eyes rolled."), Remember("callerTested")) },
                    new Opt { label = "\"Tell me something only Ava would know.\"",
                        show = () => visit.identified && !Knows("avabean"),
                        run = () => Seq(V(visit, "...I love you, Daddy. Isn't that enough? {Open the door.}"), Remember("callerTested")) },
                    new Opt { label = "\"Where's your mom?\"", show = () => visit.identified, run = () => V(visit, "Mom's sleeping. Under the water. It's {nice} there. Open the door.") },
                    new Opt { label = "Open the door.", outcome = "open" },
                    new Opt { label = "\"You're not my daughter.\"", outcome = "reject", show = () => visit.identified },
                    new Opt { label = "Stay silent.", outcome = "silent", once = false },
                };
                yield return DoorTalk(visit, opts, o => outcome = o);
            }
            // Input stays blocked through the outcome and the visitor's exit, and is cleared again
            // only after Leave returns on the reject and silent paths.
            InputBlocked = true;
            if (outcome == "open")
            {
                yield return OpenDoor(-70f, 0.6f);
                Sfx.Play("voice_wrong_girl", 1f, 0.92f, true);
                yield return Quiet(0.4f);
                yield return MonsterKill("Girl", false, "IT WASN'T HER.", "IT SOUNDED LIKE AVA THROUGH THE DOOR.");
                yield break;
            }
            // Any outcome other than open or reject, including the default silent, takes the else
            // branch and gets the parting line instead of the creaking.
            if (outcome == "reject")
            {
                Sfx.At("voice_wrong_girl", Visitor.I.VoicePos, 1f, 0.85f, true, 18f);
                yield return Hud.I.Say("AVA?", "D a a a d . . .");
                // Four creaks half a second apart, about two seconds of the door being tested.
                for (int i = 0; i < 4; i++) { Sfx.At("wood_creak", Visitor.DoorPoint, 0.8f, 1.6f, true, 18f); yield return Quiet(0.5f); }
            }
            else
            {
                yield return V(visit, "Daddy?... I'll wait. I'm good at waiting now.");
            }
            yield return Visitor.I.Leave(Visitor.Stairs, true, 1.4f);
            InputBlocked = false;
            yield return Quiet(5f);
            // callerTested is set only by the two test-question options, so this line reflects
            // whether the player questioned the caller.
            yield return Hud.I.Say("THEO", state.Has("callerTested") ? "It knew her voice. It didn't know her." : "It sounded so much like her. I couldn't risk it.");
            yield return Quiet(2f);
        }

        /// <summary>
        /// Picks the neighbour who comes back turned, and the first match wins in the order Walt,
        /// Edith, Dez, Hollis. Walt counts only if Refused or Expelled, while Edith and Dez also
        /// count when Helped. For example, Walt Helped and Edith Refused gives "Edith". With no
        /// match the visitor is the nameless Drowned.
        /// </summary>
        private string TurnedCandidate()
        {
            if (state.walt == Fate.Refused || state.walt == Fate.Expelled) return "Walt";
            if (state.edith == Fate.Refused || state.edith == Fate.Helped || state.edith == Fate.Expelled) return "Edith";
            if (state.dez == Fate.Refused || state.dez == Fate.Helped || state.dez == Fate.Expelled) return "Dez";
            if (state.Has("mirror4")) return "Hollis";
            return "Drowned";
        }

        private IEnumerator NightTurned()
        {
            // Started, not yielded, so the stair ambience runs alongside the rest of this night.
            StartCoroutine(AmbientStairs(3, true));
            yield return Quiet(10f);
            var who = TurnedCandidate();
            // human shapes most of the spec: speaker name, knock lines, peep text and
            // recognizeOnSight. lightRage is set only for the Drowned.
            var human = who != "Drowned";
            // Hollis shares Walt's voice, and the Drowned falls back to voice_wrong.
            var voice = who == "Edith" ? "voice_old_woman" : (who == "Walt" || who == "Hollis") ? "voice_man" : who == "Dez" ? "voice_young_man" : "voice_wrong";
            yield return Visitor.I.Arrive("Char_" + who, who, human ? 3 : 2, 1f, Visitor.Stairs, true, 0.5f, 1.4f);
            // edithHint is null when the visitor is Edith herself.
            var visit = new VisitSpec
            {
                speaker = human ? who.ToUpper() + "?" : "VOICE", voice = voice, recognizeOnSight = human,
                knockLines = human ? new System.Collections.Generic.List<string> { "Theo... it's " + who + ". Let me in.", "Theo. Open. Up." }
                                   : new System.Collections.Generic.List<string> { "...Theo...", "...open..." },
                peepLine = human ? "That looks like " + who + ". But the arms... {what happened to the arms?}" : "Bloated. Grey. I can't make out its eyes.",
                peepDark = "Too dark. Something tall and wet, breathing through its neck. {(F: flashlight)}",
                edithHint = who == "Edith" ? null : "That voice is all wrong, Theo. {Keep that door shut.}",
                fake = true, pitch = 0.82f, lightRage = !human,
                knock = "knock_insist", knockPitch = 0.8f, knockEvery = 9f
            };
            bool engaged = false;
            yield return WaitAtDoor(visit, e => engaged = e);
            var outcome = "silent";
            if (engaged)
            {
                string questionLabel = null, answerLine = null;
                // Knowledge-based questions replace the defaults only for Walt and Edith. When
                // questionLabel and answerLine are set, they win over the ?? fallbacks below. For
                // Dez, knowing dezcall changes only the answer, not the question.
                if (who == "Walt" && Knows("walt40")) { questionLabel = "\"Walt. How long did you have the shop?\""; answerLine = "The shop... Forty. Forty {fathoms}, Theo. It's all down there now."; }
                if (who == "Edith" && Knows("edith57")) { questionLabel = "\"Edith, where did your family go in '57?\""; answerLine = "In '57? ...Into the water, dear. We all went into the {water}."; }
                var question = questionLabel ?? (who == "Walt" ? "\"Walt, what happened to your shop?\"" : who == "Edith" ? "\"Edith, why aren't you in your apartment?\"" : who == "Dez" ? "\"Dez, what's happened to your voice?\"" : who == "Hollis" ? "\"Hollis, what's our knock?\"" : "\"Who are you?\"");
                var answer = answerLine ?? (who == "Walt" ? "Shop? ...There's no shop. There's only the {Tide}." : who == "Edith" ? "It's full of water, dear. You can come and see. The water takes {everything}." : who == "Dez" ? (Knows("dezcall") ? "Call sign? ...We don't need the radio now, man. {We just sing.}" : "I can sing now, man. You should hear it. The {Song}.") : who == "Hollis" ? "Knock...? We don't knock anymore, Theo. We {come up}." : "...we are the ones who drank...");
                var opts = new System.Collections.Generic.List<Opt>
                {
                    new Opt { label = "\"Who's there?\"", run = () => Seq(Ident(visit), V(visit, human ? "Theo. It's me. " + who + "." : "...neighbour...", 1f), V(visit, "I brought the water. It's good water. It's {warm}.")) },
                    new Opt { label = question, show = () => visit.identified, run = () => V(visit, answer) },
                    new Opt { label = "Open the door.", outcome = "open" },
                    new Opt { label = "\"Go away.\"", outcome = "refuse" },
                    new Opt { label = "Stay silent.", outcome = "silent", once = false },
                };
                yield return DoorTalk(visit, opts, o => outcome = o);
            }
            // Refuse and silent are not told apart here. Both fall through to the threat, the
            // extra drowned figure and the door test.
            if (outcome == "open")
            {
                InputBlocked = true;
                yield return OpenDoor(-70f, 0.6f);
                Sfx.Play("groan", 1f, 0.7f, true);
                yield return Quiet(0.4f);
                yield return MonsterKill(who, false, human ? "IT WASN'T " + who.ToUpper() + " ANYMORE." : "IT CAME UP FROM THE WATER.", "YOU OPENED THE DOOR TO IT.");
                yield break;
            }
            yield return V(visit, "Then we'll come in {anyway}.");
            yield return Quiet(1.5f);
            // The extra Drowned spawns at a fixed spot, whoever the main visitor is.
            Visitor.I.SpawnExtra("Char_Drowned", "Drowned", 2, new Vector3(-1.2f, 0f, -5.5f), 40f);
            yield return DoorTest(3, who);
            yield return Quiet(4f);
        }

        /// <summary>
        /// Loss path for the finale. It clears the finale flag and countdown before the kill, and
        /// names the current visitor's baseName as the killer when a visitor model exists,
        /// otherwise Drowned.
        /// </summary>
        private IEnumerator FinaleBreach(int effective)
        {
            finaleActive = false;
            Hud.I.SetCountdown("");
            yield return MonsterKill(Visitor.I.model ? Visitor.I.baseName : "Drowned", true, "THE DOOR GAVE WAY.", "THE BARRICADE COULDN'T HOLD THEM. REINFORCE IT, AND BRACE THE DOOR.");
        }

        private IEnumerator Epilogue()
        {
            yield return BoatEpilogueFromJump();
        }

        /// <summary>
        /// All waits here use real (unscaled) time, so the sequence advances whatever the time
        /// scale is.
        /// </summary>
        private IEnumerator EndCard()
        {
            // Every input and UI mode is locked first, so nothing the player presses can interrupt
            // the ending.
            InputBlocked = true; InMenu = true; InGame = false; InDoorTalk = false;
            PlayerController.I.frozen = true; PlayerController.I.lookFrozen = true;
            PlayerController.I.SetFlash(false);
            if (Journal.I) Journal.I.SetOpen(false);
            Tutorial.Sticky = null; Tutorial.ClearRequest();
            Hud.I.ClearAll();
            Hud.I.SetCrosshair(false);
            if (Atmos.I) Atmos.I.storm = false;
            // Stand up there for a few breaths before the screen goes black.
            yield return new WaitForSecondsRealtime(5f);
            // The tentacle moves first, and only then does the black come.
            if (TideFx.I && TideFx.I.arms) StartCoroutine(ArmsTo(TideFx.I.arms, 0f, 2.4f));
            // Yielded, so the audio fade below starts only once the screen is black.
            yield return Hud.I.Fade(1f, 3f);
            followSeat = false;
            // A smooth audio fade over 1.8 seconds: at t = 0.9 the ratio is 0.5, SmoothStep gives
            // 0.5, and the ending fade is 0.5. The loop stops just short of 1.8, so the next line
            // pins the fade to exactly 0.
            for (float t = 0f; t < 1.8f; t += Time.unscaledDeltaTime) { Sfx.I.SetEndingFade(1f - Mathf.SmoothStep(0f, 1f, t / 1.8f)); yield return null; }
            Sfx.I.SetEndingFade(0f);
            TideFx.End();
            yield return new WaitForSecondsRealtime(0.7f);
            // The entry under SaveKey is deleted and flushed before the ending screen, so no save
            // is left to continue from.
            PlayerPrefs.DeleteKey(SaveKey); PlayerPrefs.Save();
            yield return Hud.I.EndingScreen();
            // StopEverything runs before TitleScreen is started, so the title coroutine begins
            // after the teardown rather than during it.
            StopEverything();
            StartCoroutine(TitleScreen());
        }
    }
}
