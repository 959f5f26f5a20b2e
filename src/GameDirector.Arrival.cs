/*
 * Runs the night-0 arrival and the shared rules that keep timed lines from talking over each
 * other. ArrivalSetup must run before Arrival: it puts the player in the lift car, records the
 * shut positions of the two lift leaves, and builds or reuses the lift light, hum and floor
 * numbers that Arrival uses. Arrival then plays the ride in a single coroutine: it calls
 * StopsAtNine inline, opens the doors at ten, starts EdithLooksOut alongside, waits until
 * arrivalUnlock turns true, and ends with GoInside. The two arrival coroutines coordinate through
 * arrivalStep, liftOpen and edithSpoke. Separately, TalkBusy, WhenFree and Muse delay a line until
 * the screen is clear, and UseRoutine counts running uses in busyUses.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Waterline
{
    // The arrival on night 0: the lift ride, the stop at nine, the neighbour's door and the walk inside.
    public partial class GameDirector : MonoBehaviour
    {
        public static GameDirector I;
        public GameState state;
        /// <summary>
        /// NonSerialized keeps Unity from serializing this public field, so it is not shown in the
        /// inspector or saved with the scene.
        /// </summary>
        [System.NonSerialized]
        public CorridorDecay corridor;
        GameState snapshot;
        public Phase phase;
        /// <summary>
        /// InMenu, InputBlocked and InDoorTalk each make TalkBusy true on their own.
        /// </summary>
        public bool InMenu;
        public bool InputBlocked;
        public bool InDoorTalk;
        public bool InGame;
        bool windowRequested;
        bool paused;
        const string SaveKey = "waterline_save_v1";
        int lastScreenH;
        public int dayOneStep;
        bool phoneRinging;
        bool darkHinted;
        bool nightCall;
        bool sleepReady;
        bool sleepRequested;
        AudioSource ringing;
        public const int EndingTests = 7;
        public const int KillTests = 4;
        const float DoorFlung = -105f;

        // How many uses are running right now; while any is, the talk counts as busy.
        int busyUses;

        // Whether a line, choice, menu or the journal is in the way right now. Timed lines go
        // through Muse(), which waits instead of clobbering a line that's still on screen.
        public bool TalkBusy
        {
            get
            {
                // busyUses is above zero while any UseRoutine body is running, because UseRoutine
                // increments it on entry and decrements it in its finally block.
                if (busyUses > 0)
                    return true;
                if (InDoorTalk || InNightMirror || InputBlocked || InMenu)
                    return true;
                // Hud.I and Journal.I are null-checked, so when neither exists the property reads
                // false instead of throwing.
                if (Hud.I != null && Hud.I.Choosing)
                    return true;
                return Journal.I != null && Journal.I.Open;
            }
        }

        // Wait until lines and choices are gone for a moment.
        IEnumerator WhenFree()
        {
            // Requires 0.6 seconds of continuous free time, and any busy frame resets the count.
            // For example, 0.5 s free followed by one busy frame drops clear to 0, so a full 0.6 s
            // has to pass again.
            float clear = 0f;
            while (clear < 0.6f)
            {
                // On top of TalkBusy, a dialogue line that is still showing also counts as in the
                // way.
                clear = TalkBusy || (Hud.I != null && Hud.I.DialogueShowing)
                    ? 0f : clear + Time.deltaTime;
                yield return null;
            }
        }

        // Play a line when nothing else is in the way; nothing happens if the phase or the night
        // changed while it waited, or if still() says the moment has passed.
        IEnumerator Muse(string who, string text, string voice = null, float pitch = 1f,
            Vector3? pos = null, System.Func<bool> still = null)
        {
            // Phase and night are captured before waiting so the line can be dropped if either
            // changed during the wait. The night reads 0 when there is no state.
            Phase was = phase;
            int night = state != null ? state.night : 0;
            yield return WhenFree();
            // Also stops if state became null while waiting.
            if (phase != was || state == null || state.night != night) yield break;
            if (still != null && !still()) yield break;
            // The same phase and still() test is handed to Say as a callback, so the check is not
            // made only once before the line starts.
            yield return Hud.I.Say(who, text, voice, pitch, pos, false, -1f, false,
                () => this.phase == was && (still == null || still()));
        }

        // A character pacing back and forth for fourteen seconds, to check a model and its
        // mutation. The argument is "role" or "role:roll".
        IEnumerator DebugWalkTest(string arg)
        {
            // Only the first two parts of the split are used. A roll that is not a number makes
            // int.Parse throw before anything is spawned.
            string[] bits = arg.Split(':');
            string role = bits[0];
            int roll = bits.Length > 1 ? int.Parse(bits[1]) : 0;
            GameObject go = Library.Spawn("Char_" + role);
            if (go == null) yield break;
            go.name = "WalkTest";
            Mutation.Apply(go, role, roll, 0.3f);
            // The true argument includes inactive children, so no collider on the walker can block
            // the player.
            foreach (var col in go.GetComponentsInChildren<Collider>(true)) col.enabled = false;
            Vector3 from = new Vector3(-3.6f, 0f, 2.6f), to = new Vector3(-0.6f, 0f, 2.6f);
            // This local phase shadows the phase field; here it is the 0..1 position between from
            // and to.
            float t = 0f, phase = 0f, dir = 1f;
            while (t < 14 && go)
            {
                t += Time.deltaTime;
                // The rate is 0.85 / 3 ≈ 0.283 of the path per second. Over the 3 m between x =
                // -3.6 and x = -0.6 that is 0.85 m/s, so one leg takes about 3.5 s and the 14 s
                // run covers about four legs.
                phase += dir * 0.85f / 3.0f * Time.deltaTime;
                // At each end the position is clamped and the direction reversed, so the walker
                // paces instead of leaving the path.
                if (phase > 1f) { phase = 1f; dir = -1f; } else if (phase < 0f) { phase = 0f; dir = 1; }
                go.transform.position = Vector3.Lerp(from, to, phase);
                // Faces yaw 90 while heading toward to and yaw 270 on the way back.
                go.transform.rotation = Quaternion.Euler(0, dir > 0 ? 90 : 270, 0);
                yield return null;
            }
            // The walker may already have been destroyed elsewhere, so it is checked before
            // Destroy.
            if (go) Destroy(go);
        }

        /// <summary>
        /// Waits for Quiet(s) to finish, then plays the bark.
        /// </summary>
        IEnumerator BarkAfter(float s, string who, string text)
        {
            yield return Quiet(s);
            yield return Hud.I.Bark(who, text);
        }

        /// <summary>
        /// The finally block runs when the body ends or throws. Mathf.Max keeps the count from
        /// dropping below zero.
        /// </summary>
        IEnumerator UseRoutine(Spot s)
        {
            busyUses++;
            try
            {
                yield return UseRoutineBody(s);
            }
            finally
            {
                busyUses = Mathf.Max(0, busyUses - 1);
            }
        }

        bool hollisKnocked;
        bool visitorWaiting;
        bool doorEngaged;
        bool finaleActive;
        bool bracing;
        bool finaleDoorUsed;
        bool windowOpened;
        bool epilogueDoor;
        VisitSpec currentVisit;

        const float TVEye = 0.9f;
        const float TVBehind = 1.05f;
        const float TVBehindClose = 0.55f;

        static Light reelFill, reelRim;
        AudioSource reelSong;

        bool signalOpen;
        bool evacActive;
        bool evacTask;
        bool onRope;
        bool climbRequested;
        bool lineTied;
        bool guestDescending;
        bool tideChoiceDone;
        const float OutsideAtSill = 0.79f;

        bool ropeThrown;
        bool followSeat;
        float doorHP;
        float doorHPMax;
        string doorHolder;
        string exitHelper;
        int benchesUsed;
        bool trackBoat;
        bool holderAtDoor;
        bool debugBed;
        bool tideCam;
        float tYaw, tPitch, tLean, tRoll, tHeave;

        const int StationWGHV = 2;
        const int ChannelNews = 2;
        const int ChannelAlert = 4;
        bool radioOn;
        bool radioBusy;
        bool tvBusy;
        public bool watchingTV;
        bool radioSong;
        bool knobSaid;
        float nextTune;
        AudioSource radioLoop;
        const float WatchEye = 0.7f;

        // ---- the lift ------------------------------------------------------------------------
        bool arrivalPending;
        /// <summary>
        /// Set to 1 in ArrivalSetup, 2 once the doors open at ten, 3 during GoInside and 0 when the
        /// arrival is over. EdithLooksOut only carries on while it is 2.
        /// </summary>
        int arrivalStep;
        bool arrivalUnlock;
        bool edithPeeking;
        bool edithSpoke;
        bool liftOpen;
        Light liftLight;
        Light edithHallLight;
        AudioSource liftHum;
        TextMesh liftInside, liftOutside;
        GameObject edithAtDoor;
        /// <summary>
        /// The leaves' closed world positions, recorded by ArrivalSetup. LiftDoors does nothing
        /// while this is null.
        /// </summary>
        Vector3[] liftDoorShut;

        void ArrivalSetup()
        {
            // Resets the arrival flags, so a repeated setup starts the ride fresh.
            arrivalStep = 1;
            arrivalUnlock = edithPeeking = edithSpoke = liftOpen = false;
            PlayerController.I.Teleport(LiftCar, 0f, 4f);
            Transform l = World.T("LiftDoorL"), r = World.T("LiftDoorR");
            if (l && r)
            {
                // Recorded only the first time, so a leaf left open cannot overwrite the closed
                // positions. Every later call snaps both leaves back to them.
                if (liftDoorShut == null) liftDoorShut = new[] { l.position, r.position };
                l.position = liftDoorShut[0];
                r.position = liftDoorShut[1];
            }
            // The collider keeps the player inside the car until LiftDoors opens it.
            SetLiftCollider(true);
            // The light is built once and reused. Its intensity and enabled state are reset on
            // every call because Arrival flickers it and GoInside switches it off.
            if (liftLight == null)
            {
                liftLight = new GameObject("LiftLight").AddComponent<Light>();
                liftLight.type = LightType.Point;
                liftLight.range = 3.4f;
                liftLight.color = new Color(1f, 0.93f, 0.8f);
                liftLight.shadows = LightShadows.None;
                // The depth works out to -6.2 - 0.85 = -7.05, the same as the judder sound in
                // Arrival.
                liftLight.transform.position = new Vector3(0f, 2.15f, -6.2f - 0.85f);
            }
            liftLight.intensity = 1.3f;
            liftLight.enabled = true;
            if (liftHum == null)
            {
                var go = new GameObject("LiftHum");
                go.transform.position = new Vector3(0f, 1.2f, -6.2f - 0.85f);
                liftHum = go.AddComponent<AudioSource>();
                liftHum.clip = Sfx.Clip("lift_hum");
                liftHum.loop = true; liftHum.playOnAwake = false;
                liftHum.spatialBlend = 1f; liftHum.minDistance = 1.5f; liftHum.maxDistance = 9f;
                liftHum.rolloffMode = AudioRolloffMode.Linear;
                Sfx.Route(liftHum, "lift_hum");
            }
            // Volume and pitch are reset because StopsAtNine and Arrival change the pitch and
            // FadeOutLoop leaves the volume at 0.
            liftHum.volume = 0.55f; liftHum.pitch = 1f;
            // Plays only if the clip loaded; otherwise the ride is silent.
            if (liftHum.clip) liftHum.Play();
            // One floor number OUTSIDE and one INSIDE, each facing the way it reads.
            if (liftInside == null)
                liftInside = Indicator("LiftFloorInside", new Vector3(0f, 2.225f, -6.418f), 0f);
            if (liftOutside == null)
                liftOutside = Indicator("LiftFloorOutside", new Vector3(0f, 2.375f, -6.143f), 180f);
            // The ride starts at 7, and Arrival counts it up to 8, 9 and 10.
            SetLiftFloor(7);
            DoorNumber();
        }

        static Material worldInk;

        // The material for text standing in the world; it follows the font's texture when the font rebuilds.
        static Material WorldInk()
        {
            // The material is static, so it is shared across instances and built at most once
            // while it exists.
            if (worldInk != null) return worldInk;
            Shader shader = Resources.Load<Shader>("Shaders/WorldText");
            // Without the shader it falls back to the font's own material and caches nothing, so
            // the next call tries the load again.
            if (shader == null) return Hud.I.pixel.material;
            var ink = new Material(shader);
            ink.name = "LiftInk";
            ink.mainTexture = Hud.I.pixel.material.mainTexture;
            worldInk = ink;
            // The handler is subscribed only on the call that creates the material. It copies the
            // rebuilt atlas so the world labels keep matching the font's texture.
            Font.textureRebuilt += f =>
            {
                // Only rebuilds of the HUD's pixel font matter; other fonts are ignored.
                if (worldInk && Hud.I && f == Hud.I.pixel)
                    worldInk.mainTexture = f.material.mainTexture;
            };
            return worldInk;
        }

        void DoorNumber()
        {
            Transform door = World.T("FrontDoor");
            // Returns early when the label already exists, so repeated setups never stack labels.
            // StopsAtNine finds it by this same name to hide it.
            if (door == null || door.Find("DoorNumber") != null) return;
            var go = new GameObject("DoorNumber");
            // Parented without keeping world position. The world position is then set directly and
            // the rotation copied from the door, so the number sits on the door and reads in its
            // direction.
            go.transform.SetParent(door, false);
            go.transform.position = new Vector3(0f, 1.73f, -4.144f);
            go.transform.rotation = door.rotation;
            var label = go.AddComponent<TextMesh>();
            label.font = Hud.I.pixel;
            label.fontSize = 48;
            label.characterSize = 0.0075f;
            label.text = "10C";
            label.anchor = TextAnchor.MiddleCenter;
            label.alignment = TextAlignment.Center;
            label.color = new Color(0.16f, 0.12f, 0.07f);
            go.GetComponent<MeshRenderer>().sharedMaterial = WorldInk();
        }

        /// <summary>
        /// Builds a free-standing orange world label at a fixed spot and yaw. Its character size is
        /// 0.009, slightly larger than the 0.0075 of the door number.
        /// </summary>
        TextMesh Indicator(string name, Vector3 at, float yaw)
        {
            var go = new GameObject(name);
            go.transform.position = at;
            go.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            var label = go.AddComponent<TextMesh>();
            label.font = Hud.I.pixel;
            label.fontSize = 48;
            label.characterSize = 0.009f;
            label.anchor = TextAnchor.MiddleCenter;
            label.alignment = TextAlignment.Center;
            label.color = new Color(1f, 0.42f, 0.12f);
            go.GetComponent<MeshRenderer>().sharedMaterial = WorldInk();
            return label;
        }

        void SetLiftFloor(int f)
        {
            // Each label is null-checked because GoInside destroys both while SetLiftFloor is
            // still called.
            if (liftInside) liftInside.text = f.ToString();
            if (liftOutside) liftOutside.text = f.ToString();
        }

        void SetLiftCollider(bool on)
        {
            // Only colliders on the ElevatorDoors object itself are toggled, not those on its
            // children.
            Transform doors = World.T("ElevatorDoors");
            if (doors)
                foreach (var col in doors.GetComponents<Collider>()) col.enabled = on;
        }

        // Slide the two lift leaves apart or shut. "block" keeps the way out closed while they stand open.
        IEnumerator LiftDoors(bool open, float dur = 1.4f, bool block = false)
        {
            Transform l = World.T("LiftDoorL"), r = World.T("LiftDoorR");
            if (l == null || r == null || liftDoorShut == null) yield break;
            // Asking for the state the doors are already in does nothing, not even the sound.
            // liftOpen flips before the slide starts.
            if (open == liftOpen) yield break;
            liftOpen = open;
            Sfx.At("lift_doors", new Vector3(0f, 1.1f, -6.2f), 0.6f, 1f, false, 12f, null);
            // Opening frees the way out at once unless block is set. Closing restores the collider
            // only after the slide ends.
            if (open && !block) SetLiftCollider(false);
            Vector3 la = l.position, ra = r.position;
            // Each leaf travels 0.6 outward from its closed spot, left along -x and right along
            // +x. Because the slide starts from the current positions, a reversal mid-slide begins
            // where the leaves are.
            Vector3 lb = open ? liftDoorShut[0] + Vector3.left * 0.6f : liftDoorShut[0];
            Vector3 rb = open ? liftDoorShut[1] + Vector3.right * 0.6f : liftDoorShut[1];
            float t = 0f;
            while (t < dur)
            {
                t += Time.deltaTime;
                // Mathf.SmoothStep clamps its input, so on the last frame k is 1 and the leaves
                // land exactly on target.
                float k = Mathf.SmoothStep(0f, 1f, t / dur);
                l.position = Vector3.Lerp(la, lb, k);
                r.position = Vector3.Lerp(ra, rb, k);
                yield return null;
            }
            if (!open) SetLiftCollider(true);
        }

        IEnumerator Arrival()
        {
            PlayerController pc = PlayerController.I;
            // Three seconds of silence pass before the first line, with the floor showing 7.
            yield return new WaitForSeconds(3.2f);
            yield return Hud.I.Say("THEO", "Soaked. Ten minutes from the bus stop and I'm wet {to the bone}.");
            SetLiftFloor(8);
            yield return new WaitForSeconds(0.8f);
            yield return Hud.I.Say("THEO", "Came down like somebody pulled a plug. The gutters on River Street gave up in five minutes.");
            SetLiftFloor(9);
            yield return new WaitForSeconds(0.6f);
            // Runs inline, so the ride waits for the whole stop at nine.
            yield return StopsAtNine();
            Sfx.At("lift_judder", new Vector3(0f, 1.4f, -7.05f), 0.9f, 1f, false, 10f, null);
            Hud.I.Caption("THE LIFT JOLTS", 2.6f);
            pc.Shake(0.7f, 0.6f);
            // The hum is restarted because StopsAtNine faded and stopped it; the volume is set
            // back to 0.55 since the fade left it at 0.
            if (liftHum)
            {
                liftHum.volume = 0.55f;
                liftHum.pitch = 0.82f;
                if (!liftHum.isPlaying) liftHum.Play();
            }
            // Six steps alternate between dim and bright, waiting 0.05, 0.09, 0.13, 0.17, 0.21 and
            // 0.25 s, for 0.9 s in total. This assumes ArrivalSetup created liftLight.
            for (int i = 0; i < 6; i++)
            {
                liftLight.intensity = i % 2 == 0 ? 0.08f : 1f;
                yield return new WaitForSeconds(0.05f + 0.04f * i);
            }
            liftLight.intensity = 1.3f;
            if (liftHum) liftHum.pitch = 1f;
            yield return new WaitForSeconds(0.9f);
            yield return Hud.I.Say("THEO", "The river was over the steps at the bridge. If it floods, I'm not getting across to {Ava's} on Saturday.");
            yield return Hud.I.Say("THEO", "Her mother will say I'm making excuses. {Again.}");
            SetLiftFloor(10);
            // Started as its own coroutine so the hum fades while the ding and the doors go ahead.
            if (liftHum) StartCoroutine(FadeOutLoop(liftHum, 0.6f));
            Sfx.At("lift_ding", new Vector3(0f, 2.2f, -6.6f), 0.6f, 1f, false, 12f, null);
            yield return new WaitForSeconds(0.7f);
            // Set before the doors open so EdithLooksOut, started just below, finds step 2.
            arrivalStep = 2;
            // Not awaited, so Theo's next line plays while the leaves slide.
            StartCoroutine(LiftDoors(true));
            yield return Hud.I.Say("THEO", "I'll call her the second I'm in. {Ava-bean.} She hates that.");
            StartCoroutine(EdithLooksOut());
            bool closedBehind = false;
            // closedBehind makes the lift close only once, and only if it is open when the player
            // passes z = -5.75 into the corridor.
            while (!arrivalUnlock)
            {
                // Once the player is out in the corridor, the lift closes behind them.
                if (!closedBehind && liftOpen && pc.transform.position.z > -5.75f)
                {
                    closedBehind = true;
                    StartCoroutine(LiftDoors(false));
                }
                yield return null;
            }
            // Moving off step 2 makes a still-waiting EdithLooksOut give up.
            arrivalStep = 3;
            yield return GoInside();
            arrivalStep = 0;
            arrivalPending = false;
        }

        // The lift stops at nine on its own: the corridor goes dark, the doors open on nothing,
        // and the player is held in place until they close again.
        IEnumerator StopsAtNine()
        {
            PlayerController pc = PlayerController.I;
            if (liftHum)
            {
                liftHum.pitch = 0.7f;
                StartCoroutine(FadeOutLoop(liftHum, 0.8f));
            }
            yield return new WaitForSeconds(0.9f);
            Sfx.At("lift_ding", new Vector3(0f, 2.2f, -6.6f), 0.45f, 0.8f, false, 12f, null);
            // The corridor mode is saved to be restored at the end, and reads 1 when there is no
            // Atmos.
            int mode = Atmos.I ? Atmos.I.corridorMode : 1;
            if (Atmos.I) Atmos.I.corridorMode = 0;
            // The door number is hidden during the stop and shown again at the end.
            Transform number = World.T("FrontDoor") ? World.T("FrontDoor").Find("DoorNumber") : null;
            if (number) number.gameObject.SetActive(false);
            // The original range is saved and restored after the doors close.
            float range = liftLight ? liftLight.range : 3.4f;
            if (liftLight) liftLight.range = 2.9f;
            Light[] rooms = Atmos.I ? Atmos.I.roomLights : null;
            if (rooms != null)
                foreach (var room in rooms)
                    if (room) room.enabled = false;
            // The global ambient colours are set near black so only the narrowed lift light is
            // left.
            Shader.SetGlobalColor("_WL_AmbientSky", new Color(0.012f, 0.012f, 0.016f));
            Shader.SetGlobalColor("_WL_AmbientGround", new Color(0.006f, 0.006f, 0.008f));
            // The player is frozen for the whole stop and released at the last step.
            pc.frozen = true;
            yield return new WaitForSeconds(0.6f);
            // block = true keeps the collider on, so the doors stand open at nine while the way
            // out stays shut.
            yield return LiftDoors(true, 1.4f, true);
            Sfx.At("water_drip", new Vector3(0.4f, 0.2f, -5.4f), 0.7f, 0.9f, false, 10f, null);
            yield return Hud.I.Say("THEO", "Nine? I didn't press nine.");
            Sfx.At("water_drip", new Vector3(-0.6f, 0.2f, -5f), 0.6f, 1.05f, false, 10f, null);
            yield return new WaitForSeconds(1.6f);
            Sfx.At("step_wet_1", new Vector3(-5.8f, 0.1f, -5.2f), 0.45f, 0.85f, false, 14f, null);
            yield return new WaitForSeconds(1.1f);
            Sfx.At("ui_click", new Vector3(0.69f, 1.2f, -6.65f), 0.5f, 1f, false, 6f, null);
            yield return new WaitForSeconds(0.25f);
            Sfx.At("ui_click", new Vector3(0.69f, 1.2f, -6.65f), 0.5f, 1f, false, 6f, null);
            yield return Hud.I.Say("THEO", "Come on. {Close.}");
            // Closing puts the collider back once the slide ends. The saved values are then
            // restored in turn.
            yield return LiftDoors(false, 1.2f);
            if (Atmos.I) Atmos.I.SetPower(Atmos.I.PowerOn);
            if (liftLight) liftLight.range = range;
            if (Atmos.I) Atmos.I.corridorMode = mode;
            if (number) number.gameObject.SetActive(true);
            pc.frozen = false;
        }

        IEnumerator FadeOutLoop(AudioSource s, float dur)
        {
            // Fades linearly from the current volume to 0 over dur, then stops the source.
            // Mathf.Lerp clamps, so a frame past dur gives exactly 0.
            float v0 = s.volume;
            float t = 0f;
            // The source is re-checked every frame in case it is destroyed mid-fade.
            while (s && t < dur)
            {
                t += Time.deltaTime;
                s.volume = Mathf.Lerp(v0, 0f, t / dur);
                yield return null;
            }
            if (s) s.Stop();
        }

        // The neighbour opens her door on the chain once the player steps out of the lift, says
        // her piece, and goes back in.
        IEnumerator EdithLooksOut()
        {
            PlayerController pc = PlayerController.I;
            float wait = 0f;
            // Waits while the player is still in the car (z below -6.05), for at most 12 s, and
            // gives up the wait early if the step changes.
            while (arrivalStep == 2 && pc.transform.position.z < -6.05f && wait < 12f)
            {
                wait += Time.deltaTime;
                yield return null;
            }
            yield return new WaitForSeconds(0.5f);
            // Does nothing if the arrival has already moved past step 2.
            if (arrivalStep != 2) yield break;
            edithPeeking = true;
            Transform leaf = World.T("Door_10A_Leaf");
            Vector3 door = new Vector3(-3f, 1.1f, -6.2f);
            Sfx.At("door_chain", door, 0.7f, 1f, false, 10f, null);
            Sfx.At("door_open", door, 0.35f, 1.15f, false, 10f, null);
            Hud.I.Caption("A DOOR CHAIN RATTLES", 2.6f);
            // The hall light is created once and reused, then switched off at the end of the
            // scene.
            if (edithHallLight == null)
            {
                edithHallLight = new GameObject("EdithHallLight").AddComponent<Light>();
                edithHallLight.type = LightType.Point;
                edithHallLight.range = 3.2f;
                edithHallLight.intensity = 0.9f;
                edithHallLight.color = new Color(1f, 0.78f, 0.5f);
                edithHallLight.shadows = LightShadows.None;
                edithHallLight.transform.position = new Vector3(-3f, 2.1f, -6.95f);
            }
            edithHallLight.enabled = true;
            // If spawning fails, no figure appears but the dialogue still plays.
            edithAtDoor = Library.Spawn("Char_Edith");
            if (edithAtDoor)
            {
                edithAtDoor.name = "EdithAtHerDoor";
                edithAtDoor.transform.position = EdithCrack;
                edithAtDoor.transform.rotation = Quaternion.Euler(0f, 40f, 0f);
                Mutation.Apply(edithAtDoor, "Edith", 0, 0f);
                // Without the true argument only active children's colliders are turned off.
                foreach (var col in edithAtDoor.GetComponentsInChildren<Collider>()) col.enabled = false;
            }
            // Opens the leaf to -45 local yaw over 0.7 s, as far as the chain.
            yield return SwingLeaf(leaf, -45f, 0.7f);
            // Her lines are voiced from 1.5 above her spot.
            Vector3 head = EdithCrack + Vector3.up * 1.5f;
            yield return Hud.I.Say("EDITH", "Theo? Oh— it's you, dear. I heard the lift and thought it was the super.", "voice_old_woman", 1f, head);
            yield return Hud.I.Say("THEO", "Evening, Edith. Just me. Half drowned.");
            yield return Hud.I.Say("EDITH", "My lights have flickered twice already. And {Biscuit}'s been under the bed since the first thunder.", "voice_old_woman", 1f, head);
            yield return Hud.I.Say("THEO", "If the power goes, knock. I've got a flashlight.");
            yield return Hud.I.Say("EDITH", "You're a good boy. And lock your door tonight, dear. {All the way.}", "voice_old_woman", 1f, head);
            // Set only after the whole exchange; GoInside picks Theo's last line from it.
            edithSpoke = true;
            if (edithAtDoor)
            {
                // Over 0.55 s she steps back to (-3.25, 0, -7.2) and turns to yaw 20, and is
                // snapped to the end point afterwards.
                Vector3 from = edithAtDoor.transform.position, to = new Vector3(-3.25f, 0f, -7.2f);
                Quaternion turnFrom = edithAtDoor.transform.rotation, turnTo = Quaternion.Euler(0f, 20f, 0f);
                for (float k = 0f; k < 0.55f; k += Time.deltaTime)
                {
                    float e = Mathf.SmoothStep(0f, 1f, k / 0.55f);
                    edithAtDoor.transform.position = Vector3.Lerp(from, to, e);
                    edithAtDoor.transform.rotation = Quaternion.Slerp(turnFrom, turnTo, e);
                    yield return null;
                }
                edithAtDoor.transform.position = to;
            }
            // The leaf shuts before the figure is destroyed, so she is never seen vanishing.
            yield return SwingLeaf(leaf, 0f, 0.5f);
            Sfx.At("door_slam", door, 0.3f, 1.2f, false, 10f, null);
            Sfx.At("door_chain", door, 0.5f, 1.1f, false, 10f, null);
            if (edithAtDoor) Destroy(edithAtDoor);
            edithAtDoor = null;
            edithHallLight.enabled = false;
            edithPeeking = false;
        }

        IEnumerator SwingLeaf(Transform leaf, float yaw, float dur)
        {
            // A missing leaf skips the swing, so the scene runs without a moving door.
            if (leaf == null) yield break;
            Quaternion from = leaf.localRotation, to = Quaternion.Euler(0f, yaw, 0f);
            float t = 0f;
            while (t < dur)
            {
                t += Time.deltaTime;
                leaf.localRotation = Quaternion.Slerp(from, to, Mathf.SmoothStep(0f, 1f, t / dur));
                yield return null;
            }
            // Snaps to the exact target after the eased swing.
            leaf.localRotation = to;
        }

        // Walk to the flat's door, unlock it, step in and lock up; the lift's lights and numbers go.
        IEnumerator GoInside()
        {
            PlayerController pc = PlayerController.I;
            // Blocks input for the whole scripted walk; this also makes TalkBusy true.
            InputBlocked = true;
            // Closes the lift if it is still open, for example when the player was never far
            // enough out to trigger the close in Arrival.
            if (liftOpen) StartCoroutine(LiftDoors(false));
            yield return pc.MoveTo(new Vector3(0.05f, 0.05f, -4.75f), 0f, 6f, 0.6f);
            Sfx.Play("keys_lock", 0.75f, 1f, true);
            Hud.I.Caption("KEYS", 2.6f);
            yield return new WaitForSeconds(1.3f);
            yield return OpenDoor(-75f, 0.9f);
            yield return pc.MoveTo(new Vector3(0.1f, 0.05f, -3.15f), 0f, 0f, 1.3f);
            yield return pc.MoveTo(new Vector3(0.1f, 0.05f, -3.15f), 180f, 4f, 0.5f);
            yield return CloseDoor(0.6f);
            Hud.I.ShowStatusFor(8f);
            // The reply depends on whether Edith finished her piece.
            yield return Hud.I.Say("THEO", edithSpoke ? "Locked. {All the way}, Edith." : "Home. Locked.");
            yield return pc.MoveTo(new Vector3(0.1f, 0.05f, -3.15f), 0f, 2f, 0.5f);
            SetLiftFloor(10);
            // After this the lift light stays off until ArrivalSetup enables it again.
            if (liftLight) liftLight.enabled = false;
            if (liftInside)
            {
                // Destroyed and set to null, so a later ArrivalSetup builds fresh indicators.
                Destroy(liftInside.gameObject);
                liftInside = null;
            }
            if (liftOutside)
            {
                Destroy(liftOutside.gameObject);
                liftOutside = null;
            }
            InputBlocked = false;
        }

        // From night 6 on, the lift doors are no longer drawn.
        void LiftLeavesForNight(int night)
        {
            // Renderers of inactive children are included; only visibility changes, not colliders.
            // Nights 0 to 5 draw the leaves, and night 6 and later hide them.
            foreach (string key in new[] { "LiftDoorL", "LiftDoorR" })
            {
                Transform leaf = World.T(key);
                if (!leaf) continue;
                foreach (var rend in leaf.GetComponentsInChildren<Renderer>(true))
                    rend.enabled = night < 6;
            }
        }

        GameObject bathBody;
        Coroutine bathWatch;
        int bathLooks;
        bool bathEmptySaid;

        const float BathHeadX = 3.47f;
        const float BathFloorY = 0.155f;
        const float BathTapX = 4.9f;
        Transform bathWaterT;
        Vector3 bathWater0, bathWaterScale0;
        bool bathWaterUp;
    }
}
