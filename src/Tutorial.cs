/*
 * Tracks which one-time hints the player has seen, stored in PlayerPrefs, and assembles the single
 * prompt line shown on screen. Completed prompt keys live in one comma-joined string loaded lazily
 * on first use; the dialogue and tune counters are separate integers cached after their first
 * read. Request queues a teaching text that Current shows until Mark records its key, and ResetAll
 * wipes all three stores.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Waterline
{
    // Each tutorial prompt is shown until it is marked done, then never again.
    public static class Tutorial
    {
        const string Key = "wl_tutorial_v2";
        static HashSet<string> done;
        public static string Sticky;

        static void Load()
        {
            // Loaded once per process; the stored string is split on commas and empty pieces are
            // skipped, so an unset key gives an empty set.
            if (done != null) return;
            done = new HashSet<string>();
            foreach (var s in PlayerPrefs.GetString(Key, "").Split(','))
                if (!string.IsNullOrEmpty(s)) done.Add(s);
        }

        public static bool Done(string k) { Load(); return done.Contains(k); }

        public static void Mark(string k)
        {
            Load();
            // Marking the pending request's key also withdraws its text.
            if (requestKey == k) { requestKey = null; requestText = null; }
            // Saves only when the key is new, so repeated marks skip the write.
            if (done.Add(k))
            {
                PlayerPrefs.SetString(Key, string.Join(",", done));
                PlayerPrefs.Save();
            }
        }

        static string requestKey, requestText;
        /// <summary>
        /// Completed keys are ignored, and a new request replaces any earlier one.
        /// </summary>
        public static void Request(string k, string text) { if (!Done(k)) { requestKey = k; requestText = text; } }
        public static void ClearRequest() { requestKey = null; requestText = null; }

        const string DlgKey = "wl_dialogues_seen";
        public const int DialogueHintCount = 3;
        static int dialogues = -1;
        public static int DialoguesSeen { get { if (dialogues < 0) dialogues = PlayerPrefs.GetInt(DlgKey, 0); return dialogues; } }

        /// <summary>
        /// True while the count is 0 to 3; the fourth counted dialogue turns it off.
        /// </summary>
        public static bool DialogueHints => DialoguesSeen <= DialogueHintCount;

        public static void CountDialogue()
        {
            int n = DialoguesSeen + 1;
            dialogues = n;
            // Saving stops at 4, the first value that disables hints, so later counts stay in
            // memory only.
            if (n <= DialogueHintCount + 1)
            {
                PlayerPrefs.SetInt(DlgKey, n);
                PlayerPrefs.Save();
            }
        }

        const string TuneKey = "wl_tunes";
        static int tunes = -1;
        static int Tunes { get { if (tunes < 0) tunes = PlayerPrefs.GetInt(TuneKey, 0); return tunes; } }
        // Show the tune hint only until it has been used twice.
        public static bool TuneHints => Tunes < 2;
        public static void CountTune()
        {
            // The counter stops at 2 and is no longer saved.
            if (!TuneHints) return;
            tunes = Tunes + 1;
            PlayerPrefs.SetInt(TuneKey, tunes);
            PlayerPrefs.Save();
        }

        public static void ResetAll()
        {
            tunes = 0;
            PlayerPrefs.DeleteKey(TuneKey);
            dialogues = 0;
            PlayerPrefs.DeleteKey(DlgKey);
            done = new HashSet<string>();
            // Restarts the look-around timer too, so the nudge can show again.
            lookSince = -1f;
            PlayerPrefs.DeleteKey(Key);
        }

        static float lookSince = -1f;

        // The single prompt line: sticky hint, pending request, dialogue replies, door prompts,
        // the one-time "look around" nudge, then the focused spot's prompt.
        public static string Current(GameDirector gd, Spot focus)
        {
            if (gd == null || !gd.InGame || gd.InMenu) return null;
            // Game-state hints outrank pending teaching text.
            if (!string.IsNullOrEmpty(Sticky)) return Sticky;
            bool peep = Peephole.I != null && Peephole.I.Active;
            // A pending listen request is held back here so it can join the door prompt or be
            // returned after it.
            bool holdListen = requestKey == "listen" && !Done("listen");
            if (requestKey != null && !Done(requestKey) && !holdListen) return requestText;
            if (gd.InDoorTalk)
            {
                string tail = Loc.T(peep ? "[E]  CLOSE THE PEEPHOLE" : "[E]  PEEPHOLE");
                // While replying, the prompt shows the number of choices, or 1 when the option
                // list is null.
                return Hud.I && Hud.I.Choosing
                    ? Loc.F("[1] - [{0}]  REPLY", Hud.I.CurrentOptions?.Count ?? 1) + "        " + tail
                    : tail;
            }
            if (Hud.I && Hud.I.Choosing)
            {
                return string.Format("[1] - [{0}]  CHOOSE", Hud.I.CurrentOptions?.Count ?? 1);
            }
            if (gd.InputBlocked)
                return null;

            // Near the door, show the interaction and the peephole together.
            if (Peephole.I != null && Peephole.I.NearDoor() && (peep || focus == null || focus.id == "FrontDoor"))
            {
                string p = focus != null ? gd.PromptFor(focus) : null;
                string g = !string.IsNullOrEmpty(p) ? "[E]  " + Loc.T(p).ToUpperInvariant() : "";
                // The R peephole hint is dropped when the spot's own untranslated prompt already
                // mentions the peephole.
                string h = p != null && p.ToUpperInvariant().Contains("PEEPHOLE") ? "" : Loc.T(peep ? "[R]  CLOSE THE PEEPHOLE" : "[R]  PEEPHOLE");
                // Joined with spacing only when both parts are present.
                string both = g.Length > 0 && h.Length > 0 ? g + "        " + h : g + h;
                return both + (holdListen ? "        " + Loc.T("[Q]  HOLD TO LISTEN") : "");
            }

            if (holdListen) return requestText;
            if (!Done("look") && gd.state != null && gd.state.night == 1 && gd.phase == Phase.Day)
            {
                // The timer starts on the first call that reaches here on day one; after 25 s of
                // scaled time the nudge marks itself done and falls through to the focus prompt.
                if (lookSince < 0f) lookSince = Time.time;
                if (Time.time - lookSince > 25f) Mark("look");
                else return "[MOUSE]  LOOK        [W A S D]  MOVE";
            }
            if (focus != null)
            {
                string p = gd.PromptFor(focus);
                if (!string.IsNullOrEmpty(p))
                    return "[E]  " + Loc.T(p).ToUpperInvariant()
                         + (gd.CanTune(focus) && TuneHints ? "        [<- ->]  " + Loc.T(gd.TuneHint(focus)) : "");
            }
            return null;
        }
    }
}
