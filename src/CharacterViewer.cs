/*
 * Spawns copies of the game's characters in front of the player and keeps them in a list, so the
 * public methods can change what is shown: Press, CycleStage, ToggleWet, Clear and CycleView. Each
 * Entry stores a character index, pose, stage, wetness, and a placement that Place computes once.
 * Every change rebuilds that entry's object through Respawn, which picks the prefab, applies the
 * pose and Mutation, and posts a status line. Stage and wetness edits act on the most recently
 * added entry, and OnGUI draws the status and key help only when Allowed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Waterline
{
    // Dev-only. Press a character key and that character's body is spawned one step ahead of the
    // player, so every head/stage/pose can be inspected without replaying a night. It reuses
    // Library and Mutation, so the viewer shows what the game itself renders.
    public class CharacterViewer : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake to the last instance that woke.
        /// </summary>
        public static CharacterViewer I;
        /// <summary>
        /// True in the editor or in a development build; OnGUI draws nothing otherwise.
        /// </summary>
        public static bool Allowed => Application.isEditor || UnityEngine.Debug.isDebugBuild;

        /// <summary>
        /// Indexed by Entry.who, in the same order as Titles and StoryStage; Names builds the
        /// prefab and head names, while Titles is the displayed name.
        /// </summary>
        static readonly string[] Names = { "Edith", "Walt", "Dez", "Maren", "Girl", "Hollis", "Drowned" };
        static readonly string[] Titles = { "Edith", "Walt", "Dez", "Maren", "Ava", "Hollis", "Drowned" };
        // The stage each character starts at when spawned.
        static readonly int[] StoryStage = { 0, 0, 1, 2, 3, 0, 2 };
        /// <summary>
        /// Pose index into this array: 0 keeps the yaw from Place, 1 turns 90 degrees, 2 turns 180,
        /// 3 reaches, 4 hunches, 5 is seated (Edith and Walt only) and 6 stands in the window row;
        /// see Respawn.
        /// </summary>
        static readonly string[] PoseNames = { "лицом к вам", "в профиль", "спиной", "тянет руки", "сгорбился", "сидит", "у окна" };

        /// <summary>
        /// One spawned figure, with placement and facing fixed on its first press, so pose, stage
        /// or wetness changes redraw it in the same spot.
        /// </summary>
        class Entry
        {
            public GameObject go;
            public int who, pose, stage;
            public bool wet;
            public Vector3 at;
            public float yaw;
        }

        /// <summary>
        /// Order matters: the last entry is the one Press, CycleStage and ToggleWet edit, and an
        /// entry's index sets its sideways offset and its window-row slot.
        /// </summary>
        readonly List<Entry> spawned = new List<Entry>();
        string status = "";
        /// <summary>
        /// Unscaled time after which the status line expires.
        /// </summary>
        float statusUntil;

        // Global shader debug view, cycled through ViewNames.
        int debugView;
        static readonly string[] ViewNames = { "обычный вид", "albedo без света", "нормали", "сетка текселей", "свет без мокроты и дизеринга" };

        void Awake() { I = this; }

        /// <summary>
        /// Wraps through 0 to 4 and pushes the index to every shader reading _WL_DebugView.
        /// </summary>
        public void CycleView() { debugView = (debugView + 1) % ViewNames.Length; Shader.SetGlobalFloat("_WL_DebugView", debugView); Say("отладочный вид: " + ViewNames[debugView]); }

        void OnDisable()
        {
            // Puts shaders back to the normal view so the debug view does not outlive the viewer.
            if (debugView != 0) Shader.SetGlobalFloat("_WL_DebugView", 0);
        }

        /// <summary>
        /// With add false, repeating the last character cycles its pose, and any other character
        /// replaces the whole group with one new figure; with add true a new figure always joins,
        /// even for the same character.
        /// </summary>
        public void Press(int who, bool add)
        {
            Entry last = spawned.Count > 0 ? spawned[spawned.Count - 1] : null;
            if (!add && last != null && last.who == who)
            {
                // Pressing the same character again cycles its pose.
                last.pose = NextPose(who, last.pose);
                Respawn(last);
                return;
            }
            // Cleared silently so the status shows the new figure instead.
            if (!add) Clear(false);
            var e = new Entry { who = who, pose = 0, stage = StoryStage[who] };
            // The index is taken before Add, so the first figure gets offset 0, the second 0.75 to
            // the side, and so on.
            Place(e, spawned.Count);
            spawned.Add(e);
            Respawn(e);
        }

        public void CycleStage()
        {
            if (spawned.Count == 0) return;
            var e = spawned[spawned.Count - 1];
            // Stages run 0 to 3, wrapping from 3 back to 0.
            e.stage = (e.stage + 1) % 4;
            Respawn(e);
        }

        public void ToggleWet()
        {
            if (spawned.Count == 0) return;
            var e = spawned[spawned.Count - 1];
            e.wet = !e.wet;
            Respawn(e);
        }

        public void Clear() => Clear(true);
        void Clear(bool say)
        {
            foreach (var e in spawned)
                if (e.go) Destroy(e.go);
            spawned.Clear();
            if (say) Say("персонажи убраны");
        }

        static int NextPose(int who, int pose)
        {
            // From pose 4 the next is 5, but characters without a seated prefab jump to 6, and 6
            // wraps to 0; for example, Dez at pose 4 goes to 6, while Edith goes to 5.
            int n = (pose + 1) % PoseNames.Length;
            if (n == 5 && !HasSit(who)) n = 6;
            return n;
        }

        /// <summary>
        /// Only these two have a seated variant, so only they can reach pose 5.
        /// </summary>
        static bool HasSit(int who) => Names[who] == "Edith" || Names[who] == "Walt";

        void Place(Entry e, int index)
        {
            var pc = PlayerController.I;
            Vector3 origin = pc.head.position;
            // Flattened onto the ground plane so a tilted view does not move the figure; looking
            // straight up or down leaves almost nothing, and world forward is used instead.
            Vector3 flat = pc.head.forward;
            flat.y = 0f;
            if (flat.sqrMagnitude < 0.0001f) flat = Vector3.forward;
            flat.Normalize();
            // With Unity's left-handed axes this points to the player's right, so added figures
            // line up to the right.
            Vector3 side = Vector3.Cross(Vector3.up, flat);
            // Anything solid in that direction pulls the figure in, so it never lands inside a wall.
            float dist = 1.75f;
            // Hits on objects with a CharacterController are ignored; a wall 1.5 ahead gives 1.05,
            // and a wall 1.0 ahead gives 0.55, raised to the 0.9 minimum.
            if (Physics.Raycast(origin, flat, out var hit, 2.4f, ~0, QueryTriggerInteraction.Ignore) &&
                hit.collider.GetComponent<CharacterController>() == null)
                dist = Mathf.Max(0.9f, hit.distance - 0.45f);

            Vector3 at = origin + flat * dist + side * (index * 0.75f);
            // Feet go just below the player's base height, never under y 0.
            at.y = pc.transform.position.y - 0.05f;
            if (at.y < 0f) at.y = 0f;
            e.at = at;
            // Yaw faces back along -flat, toward the player.
            e.yaw = Quaternion.LookRotation(-flat).eulerAngles.y;
        }

        void Respawn(Entry e)
        {
            // Each respawn replaces the previous object, so an entry owns at most one figure.
            if (e.go) Destroy(e.go);
            string who = Names[e.who];
            string kind = "Char_" + who;
            Vector3 at = e.at;
            float yaw = e.yaw, pitch = 0f;
            switch (e.pose)
            {
                case 1: yaw += 90f; break;
                case 2: yaw += 180f; break;
                case 4: pitch = 11f; break;
                case 5: // seated variant, placed on its seat
                    kind = "Char_" + who + "Sit";
                    // Seats are fixed world positions; the else branch is Walt, since NextPose
                    // gives pose 5 only to these two.
                    if (who == "Edith") { at = new Vector3(0.45f, 0.05f, 1.62f); yaw = 0f; }
                    else { at = new Vector3(-2.3f, 0.05f, 0.97f); yaw = 0f; }
                    break;
                case 6: // in a row by the window
                    // The window row slot comes from the entry's list index: 0.75 apart, starting
                    // at x -2.6.
                    at = new Vector3(-2.6f + 0.75f * spawned.IndexOf(e), 0f, 3.45f);
                    yaw = 0f;
                    break;
            }
            var go = Library.Spawn(kind);
            go.name = "Debug_" + kind;
            go.transform.position = at;
            go.transform.rotation = Quaternion.Euler(pitch, yaw, 0f);
            // Wet figures pass 0.8 as the last argument, dry ones 0.
            Mutation.Apply(go, who, e.stage, e.wet ? 0.8f : 0f);
            // Reaching and hunched poses raise the arms, and the tentacles from stage 3 on.
            if (e.pose == 3 || e.pose == 4)
            {
                // Reaching lifts the arms by 72 degrees about local x and hunching by 22;
                // transforms whose names contain Sock are left alone.
                float raise = e.pose == 3 ? -72f : -22f;
                foreach (string arm in new[] { "_ArmL", "_ArmR" })
                {
                    var t = Mutation.Find(go.transform, arm);
                    if (t != null && !t.name.Contains("Sock")) t.localRotation = Quaternion.Euler(raise, 0f, 0f);
                }
                if (e.stage >= 3)
                {
                    // Includes inactive children, so tentacles that are not active still get the
                    // pose.
                    foreach (var t in go.GetComponentsInChildren<Transform>(true))
                        if (t.name == "MUT_Mut_Tentacle") t.localRotation = Quaternion.Euler(raise, 0f, 0f);
                }
            }
            e.go = go;
            string seat = e.pose == 5 ? (who == "Edith" ? " (кресло)" : " (диван)") : (e.pose == 6 ? " (у окна)" : "");
            // Shows only the head variant by stripping the WL_Head_<name>_ prefix.
            string head = Mutation.HeadOf(go).Replace("WL_Head_" + who + "_", "");
            string note = who == "Drowned" && e.stage < 2 ? " (существо: всегда Eyeless)" : "";
            Say(Titles[e.who] + " · " + PoseNames[e.pose] + seat + " · стадия " + e.stage +
                (e.wet ? " · мокрый" : "") + " · голова " + head + note);
        }

        void Say(string s)
        {
            status = s;
            // Unscaled, so the message lasts four seconds even while time is paused or slowed.
            statusUntil = Time.unscaledTime + 4f;
        }

        void OnGUI()
        {
            // Stays visible while any figure exists or a debug view is on; otherwise only until
            // the last message expires.
            if (!Allowed || (spawned.Count == 0 && debugView == 0 && Time.unscaledTime > statusUntil)) return;
            var s = new GUIStyle(GUI.skin.label) { fontSize = 14 };
            s.normal.textColor = new Color(1f, 0.92f, 0.7f);
            float w = 560f;
            // Anchored near the top-right corner: 560 wide with a 10-pixel margin.
            GUI.Label(new Rect(Screen.width - w - 10f, 30f, w, 22f), "DEBUG " + status, s);
            s.fontSize = 12;
            s.normal.textColor = new Color(0.85f, 0.85f, 0.8f, 0.8f);
            GUI.Label(new Rect(Screen.width - w - 10f, 50f, w, 40f), "1–7 персонаж (повтор — поза), Shift — добавить ещё, 8 стадия, 9 мокрый, 0 убрать, − отладочный вид", s);
        }
    }
}
