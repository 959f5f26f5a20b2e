/*
 * Runs the night-time scares for a night number. NightWatch polls every frame for as long as that
 * night lasts, checking the player's position, flashlight and view direction, and fires one-shot
 * events (a thud on the window, a hand in the bath, the drain gurgle, a guest who has moved) by
 * starting helper coroutines. The other coroutines are scripted scenes: they wait with Quiet, play
 * sounds through Sfx, drive the TV and speak through Hud. Many of them re-check phase ==
 * Phase.Night after a wait so they end quietly once night is over. Flags written with state.Set
 * record what happened in the shared state.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Waterline
{
    public partial class GameDirector
    {
        /// <summary>
        /// Loops once per frame while the phase is Night and state.night still equals n. Each
        /// one-shot event has its own bool latch, so it fires at most once per call.
        /// </summary>
        IEnumerator NightWatch(int n)
        {
            // exposed counts seconds spent showing a lit window. unseen counts seconds the mover's
            // head has been out of view.
            float exposed = 0f;
            bool sawLight = false;
            bool handDone = false;
            bool gurgleDone = false;
            bool movedDone = false;
            float unseen = 0f;
            string mover = null;
            // Takes the first stage-2 guest who is not quarantined. If there is none, mover stays
            // null and the moved-guest event never runs.
            foreach (var g in state.guests)
                if (g.stage == 2 && !state.Has("quarantine:" + g.id)) { mover = g.id; break; }
            // The drain is open from night 3 unless it has been plugged. An open drain flags the
            // next night number, so n = 3 sets "trailDay4".
            bool drainOpen = n >= 3 && !state.Has("drainPlugged");
            if (drainOpen) state.Set("trailDay" + (n + 1));

            bool bathNight = state.Has("bathBodyDay" + n);
            // Runs alongside this loop. bathEmptySaid, which the hand event below checks, gates
            // the hand on these nights.
            if (bathNight) StartCoroutine(BathEmptyAtNight(n));

            while (phase == Phase.Night && state.night == n)
            {
                var pc = PlayerController.I;
                var pos = pc.transform.position;
                // Needs both the flashlight switched on and state.HasLight. Either one alone
                // counts as dark.
                bool lit = pc.flashOn && state.HasLight;

                // From N4 something is out there. It hates people's windows when they're lit up.
                if (n >= 4 && n <= 6 && !sawLight && lit && !CanSignal && !evacActive && !InNightMirror
                    && !evacTask && state.window < GameState.WindowMax
                    && pos.z > 2.2f && pos.x > -3.8f && pos.x < 0.3f
                    && Mathf.Abs(Mathf.DeltaAngle(pc.Yaw, 0f)) < 60f && pc.Pitch < 45f)
                    exposed += Time.deltaTime;
                else exposed = Mathf.Max(0f, exposed - Time.deltaTime * 0.5f);
                // Exposure grows by deltaTime while standing in the window box, yaw within 60° of
                // 0 and pitch below 45°. Otherwise it decays at half rate, floored at 0: 4 s
                // exposed then 2 s away leaves 3 s. Past 5 s the latch also stops further
                // accumulation, because the condition includes !sawLight.
                if (exposed > 5f && !sawLight) { sawLight = true; StartCoroutine(SomethingSawTheLight()); }

                // On a bath night the hand waits until bathEmptySaid is true, so the two bath
                // scenes don't overlap.
                if (n >= 4 && drainOpen && !handDone && lit && pos.x > 1.5f && pos.z < 0.5f
                    && (!bathNight || bathEmptySaid))
                {
                    // Fires when the flashlight is within 3.6 units of the bath water and the beam
                    // points within 16° of it.
                    var to = NightLife.BathWater - pc.flash.transform.position;
                    if (to.magnitude < 3.6f && Vector3.Angle(pc.flash.transform.forward, to) < 16f)
                    {
                        handDone = true;
                        StartCoroutine(NightLife.I.HandInBath());
                        StartCoroutine(SayAfter(1.6f, "THEO", "Something in the bath. ...There {was} something in the bath."));
                    }
                }

                if (drainOpen && !gurgleDone && pos.x > 1.6f && pos.z < 0.3f && pos.z > -4f)
                {
                    gurgleDone = true;
                    Sfx.At("drain_gurgle", NightLife.Drain, 0.8f);
                    StartCoroutine(PlayAfter(1.7f, "whisper_theo", NightLife.Drain, 0.45f));
                    StartCoroutine(SayAfter(3.6f, "THEO", "The drain. It said— no. It's the pipes. {It's just the pipes.}"));
                }

                // The one who's been out of bed. Don't keep it in view
                // — and when your back's turned, it's standing somewhere else.
                if (mover != null && !movedDone && !InDoorTalk && !visitorWaiting)
                {
                    // A head position of Vector3.zero is treated as no head and counts as unseen.
                    // "Seen" means the camera's forward is within about 60° of the head (dot >
                    // 0.5).
                    var head = StateVisuals.I.GuestHead(mover);
                    bool seen = head != Vector3.zero
                                && Vector3.Dot(pc.cam.transform.forward, (head - pc.cam.transform.position).normalized) > 0.5f;
                    // Any glimpse resets the timer, so 18 unbroken seconds unseen are needed. The
                    // player must also be more than 3 units from the spot the guest will be moved
                    // to.
                    unseen = seen ? 0f : unseen + Time.deltaTime;
                    if (unseen > 18f && Vector3.Distance(pos, new Vector3(-2.6f, 0f, 3.4f)) > 3f)
                    {
                        movedDone = true;
                        // Poses the guest just beside the checked point, at (-2.6, 0, 3.45) versus
                        // (-2.6, 0, 3.4).
                        StateVisuals.I.PoseGuest(mover, "Char_" + mover, new Vector3(-2.6f, 0f, 3.45f), 0f);
                        StartCoroutine(MovedGuestNoticed(mover));
                    }
                }
                yield return null;
            }
            // After the night loop ends, the moved guest is put back and visuals are reapplied
            // from state. StateVisuals.I is tested with Unity's object truthiness first.
            if (movedDone && mover != null && StateVisuals.I)
            {
                StateVisuals.I.ResetGuest(mover);
                StateVisuals.I.Apply(state);
            }
        }

        /// <summary>
        /// Waits s seconds, then hands the line to Muse with a fixed 1f and the optional voice and
        /// position.
        /// </summary>
        IEnumerator SayAfter(float s, string who, string text, string voice = null, Vector3? pos = null)
        {
            yield return Quiet(s);
            yield return Muse(who, text, voice, 1f, pos);
        }

        /// <summary>
        /// Delays a positional sound by s seconds without holding up the caller.
        /// </summary>
        IEnumerator PlayAfter(float s, string clip, Vector3 at, float vol)
        {
            yield return Quiet(s);
            Sfx.At(clip, at, vol);
        }

        /// <summary>
        /// Thud, shake, then the handprint flag. Apply runs after the Set so the handprint shows
        /// before Theo speaks.
        /// </summary>
        IEnumerator SomethingSawTheLight()
        {
            yield return Quiet(1.2f);
            Sfx.At("glass_thud", new Vector3(-1.75f, 1.5f, 4.1f), 1f, 0.8f, false, 14f);
            PlayerController.I.Shake(0.6f, 0.3f);
            state.Set("handprint");
            StateVisuals.I.Apply(state);
            Learn("lightwin");
            yield return Hud.I.Say("THEO", "Something hit the glass. From outside. ...It saw the {light}.");
        }

        /// <summary>
        /// Waits until the player looks almost straight at the guest (dot &gt; 0.8, about 37°) from
        /// under 6 units away. If night ends first, no line is spoken.
        /// </summary>
        IEnumerator MovedGuestNoticed(string id)
        {
            var pc = PlayerController.I;
            while (phase == Phase.Night)
            {
                var head = StateVisuals.I.GuestHead(id);
                if (head != Vector3.zero
                    && Vector3.Dot(pc.cam.transform.forward, (head - pc.cam.transform.position).normalized) > 0.8f
                    && Vector3.Distance(head, pc.cam.transform.position) < 6f) break;
                yield return null;
            }
            if (phase != Phase.Night) yield break;
            yield return Hud.I.Say("THEO", id + "? ...When did you get up?");
            // The guest id, uppercased, is the speaker name, and the line is placed at the guest's
            // current head.
            yield return Hud.I.Say(id.ToUpper(), "The water's so close now, Theo. I can hear it {calling}.",
                GuestVoice(id), 0.92f, StateVisuals.I.GuestHead(id));
        }

        /// <summary>
        /// The screen comes on to static for 4.5 s, the whisper comes 1.6 s in, and Theo's line
        /// follows after the static ends.
        /// </summary>
        IEnumerator TVWhisper()
        {
            yield return Quiet(7f);
            // Checked after the 7 s wait, since the TV may be gone by then.
            if (TV.I == null) yield break;
            TV.I.Show(TV.Channel.Static, true, 4.5f);
            yield return Quiet(1.6f);
            Sfx.At("whisper_theo", TV.ScreenPos, 0.7f, 1f, false, 12f);
            yield return Quiet(3.4f);
            yield return Hud.I.Say("THEO", "...The TV just came on. By itself. {And said my name.}");
            yield return Quiet(2f);
        }

        IEnumerator RoofSteps()
        {
            yield return Quiet(6f);
            // Plays above the ceiling (y = 3) with a 22-unit audible range, then 5 s pass before
            // Theo reacts.
            Sfx.At("roof_steps", new Vector3(-1.2f, 3f, 1.6f), 1f, 1f, false, 22f);
            yield return Quiet(5f);
            yield return Hud.I.Say("THEO", "Footsteps. On the {roof}. ...We're the top floor. There's nothing up there.");
            yield return Quiet(3f);
        }

        /// <summary>
        /// Places the phantom on the stairs, shows the stairs channel for up to 60 s, and lets
        /// WatchTV decide whether the player saw it. The TV is switched off and the phantom removed
        /// whether or not it was seen.
        /// </summary>
        IEnumerator TVStairsStare()
        {
            yield return Quiet(6f);
            if (TV.I == null) yield break;
            TV.I.Phantom(true, new Vector3(-4.6f, 0f, -5.35f), -66f,
                "Char_Drowned", "Drowned", 2);
            TV.I.Show(TV.Channel.Stairs, true, 60f, "CAM 2   STAIRS   10F   03:12");
            bool seen = false;
            yield return WatchTV(TV.Channel.Stairs, ok => seen = ok);
            if (seen)
            {
                yield return Hud.I.Say("THEO", "The TV. On its own again. That's the {stairwell camera}.");
                yield return Hud.I.Say("THEO", "Someone's standing out there. Not moving. {Looking right up at the camera.}");
                yield return Quiet(3f);
            }
            // Turns the TV off only if it is still on.
            if (TV.I.IsOn) TV.I.Off();
            TV.I.Phantom(false);
            yield return Quiet(2f);
        }

        /// <summary>
        /// True only when the TV is on and the screen is within 6.5 units and inside about 44° of
        /// the camera's forward (dot 0.72). No collider named "Walls" or containing "Door" may lie
        /// between camera and screen.
        /// </summary>
        bool SeesTV()
        {
            var pc = PlayerController.I;
            if (pc == null || pc.cam == null || TV.I == null || !TV.I.IsOn) return false;
            var origin = pc.cam.transform.position;
            var to = TV.ScreenPos - origin;
            float d = to.magnitude;
            // The d < 0.01 check also guards the divisions by d that follow.
            if (d < 0.01f || d > 6.5f || Vector3.Dot(pc.cam.transform.forward, to / d) < 0.72f) return false;
            // The ray stops 0.3 units short of the screen, so hits in that last stretch don't
            // count. Trigger colliders are ignored.
            foreach (var h in Physics.RaycastAll(origin, to / d, d - 0.3f, int.MaxValue, QueryTriggerInteraction.Ignore))
            {
                string n = h.collider.name;
                if (n == "Walls" || n.Contains("Door")) return false;
            }
            return true;
        }

        /// <summary>
        /// Coroutines can't return values, so the result comes back through the seen callback.
        /// </summary>
        IEnumerator WatchTV(TV.Channel channel, System.Action<bool> seen)
        {
            // If the player is already watching, no call is made and the result is reported at
            // once.
            if (!SeesTV())
            {
                Guest guest = null;
                // Walt, Dez, Edith and Hollis are tried in that order. The guest == null test
                // keeps the earliest match.
                foreach (var id in new[] { "Walt", "Dez", "Edith", "Hollis" })
                    foreach (var g in TalkingGuests())
                        if (g.id == id && guest == null) guest = g;
                if (guest == null)
                {
                    var all = TalkingGuests();
                    if (all.Count > 0) guest = all[0];
                }
                // Guests at stage 2 or later speak at 0.88 instead of 1. A condition that holds
                // while the screen is out of view goes to Say.
                if (guest != null)
                    yield return Hud.I.Say(guest.id.ToUpper(), TVCallLine(guest.id, channel),
                        GuestVoice(guest.id), guest.stage >= 2 ? 0.88f : 1f,
                        StateVisuals.I.GuestHead(guest.id), false, -1f, false, () => !SeesTV());
                else
                    yield return Hud.I.Say("THEO", "...The TV just came on. By itself.", null, 1f, null, false, -1f, false,
                        () => !SeesTV());
                float wt = 0;
                // Waits up to 40 s for the player to come and look. It stops early if the TV goes
                // off or the night ends.
                while (wt < 40f && phase == Phase.Night && TV.I.IsOn && !SeesTV()) { wt += Time.deltaTime; yield return null; }
            }
            // Reports the final SeesTV, so a timeout or the TV switching off gives false.
            seen(SeesTV());
        }

        /// <summary>
        /// The Room channel gets the indoor line and any other channel gets the stairwell line. Ids
        /// not listed fall through to the generic pair.
        /// </summary>
        static string TVCallLine(string id, TV.Channel c)
        {
            bool indoors = c == TV.Channel.Room;
            if (id == "Walt") return indoors
                ? "Theo. Your TV's come on by itself. ...That's this room on it. {Come and look.}"
                : "Theo! The TV's on by itself. It's the stairwell camera. {Someone's out there.}";
            if (id == "Dez") return indoors
                ? "Dude. Your TV just turned itself on. Is that... your living room on there? {Come look.}"
                : "Theo, the TV! That's the stair cam, man. {There's somebody on the stairs.}";
            if (id == "Edith") return indoors
                ? "Theo, dear? The television's come on by itself. Isn't that your sitting room on it? {Come and see.}"
                : "Theo, dear, the television... it's the stairs. {Someone's standing there.}";
            if (id == "Hollis") return indoors
                ? "Brennan. Your television's on. It's showing this room. {Come here.}"
                : "Brennan. Your television. The stairwell. {Somebody's on it.}";
            return indoors
                ? "Theo! The TV - {that's your room on it.}"
                : "Theo! The TV - it's the stairs. {Someone's out there.}";
        }

        /// <summary>
        /// Runs for up to 30 s. The breathing cue plays once after 5 s. look resets to 0 whenever
        /// the peephole is inactive, so 1.6 unbroken seconds at the peephole are needed: 1 s, a
        /// glance away, then 1 s does not count.
        /// </summary>
        IEnumerator PeepEyeWatch(string model, string baseName, int stage)
        {
            // Stands on the far side of the peephole. Counts how long you look into it.
            float t = 0f, look = 0f;
            bool breathed = false;
            while (t < 30f && phase == Phase.Night)
            {
                t += Time.deltaTime;
                if (!breathed && t > 5f)
                {
                    breathed = true;
                    Sfx.At("breath_wet", new Vector3(0, 1.5f, -4.4f), 0.45f, 0.9f, true, 10f);
                    Hud.I.Caption("BREATHING, RIGHT OUTSIDE THE DOOR", 2.6f);
                }
                look = Peephole.I.Active ? look + Time.deltaTime : 0f;
                if (look > 1.6f) break;
                yield return null;
            }
            // Ends silently if time ran out without a long enough look, or night ended.
            if (look <= 1.6f || phase != Phase.Night) yield break;

            var g = Library.Spawn(model);
            g.transform.position = new Vector3(0.02f, -0.02f, -4.55f);
            g.transform.rotation = Quaternion.identity;
            Mutation.Apply(g, baseName, stage, 1f);
            var face = Mutation.Find(g.transform, "_SockFace");
            // Lifts the model so its "_SockFace" sits at height 1.53, the peephole's level. A face
            // at 1.40 moves the model up 0.13.
            if (face) g.transform.position += new Vector3(0, 1.53f - face.position.y, 0);
            // A temporary point light lights the face. The model and light are destroyed after 0.9
            // s, before the peephole closes.
            var lamp = new GameObject("EyeLamp").AddComponent<Light>();
            lamp.type = LightType.Point; lamp.range = 2.2f; lamp.intensity = 1.4f;
            lamp.color = new Color(0.75f, 0.85f, 0.8f);
            lamp.transform.position = new Vector3(0.1f, 2f, -4.9f);
            Sfx.Play("sting_mirror", 0.9f, 0.8f, true);
            PlayerController.I.Shake(0.4f, 0.3f);
            yield return Quiet(0.9f);
            Object.Destroy(g); Object.Destroy(lamp.gameObject);
            Peephole.I.Close();
            yield return Hud.I.Say("THEO", "She was {right there}. Pressed against the door. ...Waiting for me to look.");
        }

        /// <summary>
        /// Sets phoneRinging and nightCall, then replays the ring every 3.4 s. t only advances
        /// inside the inner wait, so the 30 s cap counts ringing time. If phoneRinging turns false,
        /// both loops end at once.
        /// </summary>
        IEnumerator DeadLineCall()
        {
            yield return Quiet(8f);
            if (phase != Phase.Night) yield break;
            phoneRinging = true;
            nightCall = true;
            var phone = World.T("Phone");
            var ringPos = phone ? phone.position : new Vector3(1.4f, 1.4f, -2.6f);
            // Rings until you've heard it enough or it stops on its own.
            float t = 0f;
            bool said = false;
            while (phoneRinging && t < 30f && phase == Phase.Night)
            {
                // Keeps the handle Sfx.At returns in the ringing field.
                ringing = Sfx.At("phone_ring", ringPos, 0.9f, 0.96f, false, 16f);
                if (!said) { said = true; StartCoroutine(BarkAfter(1.3f, "THEO", "The phone. The line's been {dead} for two months.")); }
                float w = 0f; while (w < 3.4f && phoneRinging) { w += Time.deltaTime; t += Time.deltaTime; yield return null; }
            }
            // Still ringing here means the 30 s ran out or night ended. The flag is cleared and
            // Theo remarks.
            if (phoneRinging) { phoneRinging = false; yield return Hud.I.Say("THEO", "It stopped. ...Good."); }
            while (InputBlocked) yield return null;
            nightCall = false;
            yield return Quiet(3f);
        }

        IEnumerator NightCallAva()
        {
            // A faint gurgle leads into the voice, and the dead-line sound follows her line.
            Sfx.Play("drain_gurgle", 0.35f, 0.8f, true);
            yield return Quiet(1.2f);
            yield return Hud.I.Say("AVA?", "Daddy? I'm in the water now. It's {warm}. Come down to me.", "voice_wrong_girl", 0.95f);
            Sfx.Play("phone_dead", 0.8f, 1f, true);
            yield return Quiet(0.8f);
            yield return Hud.I.Say("THEO", "There's no line. There hasn't been a line since the dam.");
        }

        /// <summary>
        /// Same pattern as TVStairsStare, with the phantom by the sofa and the Room channel.
        /// Afterwards it starts DarkScreenReflection as its own coroutine.
        /// </summary>
        IEnumerator TVRoomAndReflection()
        {
            yield return Quiet(6f);
            if (TV.I == null || phase != Phase.Night) yield break;
            TV.I.Phantom(true, new Vector3(-4.55f, 0f, 1.7f), 100f,
                "Char_Drowned", "Drowned", 2);
            TV.I.Show(TV.Channel.Room, true, 60f);
            bool seen = false;
            yield return WatchTV(TV.Channel.Room, ok => seen = ok);
            if (seen)
            {
                yield return Hud.I.Say("THEO", "That's... my living room. From up in the corner. There's no camera there.");
                yield return Hud.I.Say("THEO", "Someone's standing in the corner. {By the sofa.}");
                yield return Quiet(3f);
            }
            if (TV.I.IsOn) TV.I.Off();
            TV.I.Phantom(false);
            StartCoroutine(DarkScreenReflection());
            yield return Quiet(3f);
        }

        // Once the TV's off: the still screen picks up a figure behind you, and looking
        // at it no longer shows anything when you look over your shoulder.
        IEnumerator DarkScreenReflection()
        {
            // Watches for up to 60 s. It triggers once the camera is within 2.6 units of the
            // screen and facing it (dot > 0.8), while no input block, door talk or sleep request
            // is active.
            float t = 0f;
            var pc = PlayerController.I;
            while (t < 60f && phase == Phase.Night)
            {
                t += Time.deltaTime;
                var pos = pc.cam.transform.position;
                if (!InputBlocked && !InDoorTalk && !sleepRequested
                    && Vector3.Distance(pos, TV.ScreenPos) < 2.6f)
                {
                    var dir = pc.cam.transform.forward;
                    var to = TV.ScreenPos - pos;
                    if (Vector3.Dot(dir, to.normalized) > 0.8f)
                    {
                        // Puts the phantom 1.1 units behind the player's body, on the floor,
                        // facing the same yaw.
                        var behind = pc.transform.position - pc.transform.forward * 1.1f;
                        behind.y = 0f;
                        TV.I.Phantom(true, behind, pc.Yaw, "Char_Drowned", "Drowned", 2);
                        yield return Quiet(1.4f);
                        Sfx.Play("sting_mirror", 0.8f, 0.7f, true);
                        yield return Quiet(0.5f);
                        // The phantom is removed before Theo speaks, so turning round shows
                        // nothing.
                        TV.I.Phantom(false);
                        yield return Hud.I.Say("THEO", "In the screen. {Behind me.} ...There's nobody behind me.");
                        break;
                    }
                }
                yield return null;
            }
        }

        /// <summary>
        /// Three knocks 1.4 s apart from the 10B side of the wall, then Theo's line.
        /// </summary>
        IEnumerator WallKnocking()
        {
            yield return Quiet(5f);
            if (phase != Phase.Night) yield break;
            for (int i = 0; i < 3; i++)
            {
                Sfx.At("knock_insist", new Vector3(4.95f, 1f, 2.4f), 0.6f, 0.75f, true, 14f);
                yield return Quiet(1.4f);
            }
            yield return Hud.I.Say("THEO", "Knocking. From 10B's side. ...From {inside} the wall.");
        }

        IEnumerator FalseAlarm()
        {
            yield return Quiet(9f);
            Sfx.At("knock_polite", Visitor.DoorPoint, 0.55f, 0.9f, true, 14f);
            yield return Quiet(7f);
            // If the "dis:BathroomDoor" interaction has not been used, the door slams. Otherwise a
            // creak plays, and Theo's line matches the sound.
            bool bathDoor = !state.IsUsed("dis:BathroomDoor");
            Sfx.At(bathDoor ? "door_slam" : "wood_creak",
                new Vector3(1.5f, 1.1f, -0.1f), 0.35f, 1.3f, false, 12f);
            yield return Quiet(1f);
            yield return Hud.I.Say("THEO", bathDoor
                ? "...The bathroom door. The draft. {Just the draft.}"
                : "...The pipes. Just the building settling.");
            yield return Quiet(4f);
        }

        /// <summary>
        /// Does nothing unless it is night and state exists. The cat reaction needs stage 2 or
        /// later, or a Drowned or Maren visitor. The TV part runs for any visitor.
        /// </summary>
        public void OnVisitorArriving(string baseName, int stage)
        {
            if (phase != Phase.Night || state == null) return;
            if (stage >= 2 || baseName == "Drowned" || baseName == "Maren")
            {
                // The cat hisses only if Biscuit was let in and is present. "catWarned" limits
                // Theo's remark to the first time.
                if (state.Has("biscuit") && NightLife.I != null && NightLife.I.Cat != null)
                {
                    StartCoroutine(NightLife.I.CatHiss());
                    if (!state.Has("catWarned"))
                    {
                        state.Set("catWarned");
                        StartCoroutine(SayAfter(1.4f, "THEO", "Biscuit's hissing at the door. Back arched. {He knows what's coming up the stairs.}"));
                    }
                }
            }
            // TV wake-up: at night the screen comes on by itself, showing the stairs.
            if (state.night >= 3 && TV.I != null && !TV.I.IsOn)
            {
                TV.I.Show(TV.Channel.Stairs, true, 15f, "CAM 2   STAIRS   10F");
                if (!state.Has("tvWakes"))
                {
                    state.Set("tvWakes");
                    StartCoroutine(Hud.I.Bark("THEO", "The TV's on. There's no power... It's the {stairwell camera}. Someone's coming up."));
                }
            }
        }

        IEnumerator NightBiscuit()
        {
            // "biscuitAsked" is set before any wait, so it stays set even if the scene is cut
            // short.
            state.Set("biscuitAsked");
            yield return Quiet(6f);
            for (int i = 0; i < 2; i++)
            {
                Sfx.At("cat_scratch", new Vector3(0, 0.3f, -4.2f), 0.8f, 1f, true, 14f);
                yield return Quiet(1.3f);
            }
            Sfx.At("cat_meow", new Vector3(0, 0.3f, -4.4f), 0.8f, 1f, true, 14f);
            GameObject cat = null;
            // Edith speaks if she is a guest; otherwise Theo guesses.
            bool edithIn = state.IsGuest("Edith");
            if (edithIn)
                yield return Hud.I.Say("EDITH", "That's... Theo, that's {Biscuit}! That's my Biscuit, I know that voice!", "voice_old_woman", 1f, StateVisuals.I.GuestHead("Edith"));
            else
                yield return Hud.I.Say("THEO", "Was that a meow? Out there, in this? ...Edith's cat. {Biscuit}?");
            Learn("biscuit");
            var v = new VisitSpec
            {
                speaker = "BISCUIT", identified = true, voice = "cat_meow", knock = "cat_scratch",
                knockEvery = 8f, patience = 50f,
                peepLine = "Nobody. An empty hall. ...But the scratching's right {under} the door. Too low to see from up here.",
                peepDark = "Nothing at eye level. The scratching's down low, {under} the peephole. {(F: flashlight)}"
            };
            v.knockLines.Add("Mrrraow.");
            v.knockLines.Add("Mew.");
            bool engaged = false;
            // Reports whether the player answered the door. Only then is the choice offered.
            yield return WaitAtDoor(v, e => engaged = e);
            // If the player never engaged, outcome stays "silent", which takes the same branch as
            // "out".
            string outcome = "silent";
            if (engaged)
            {
                var opts = new List<Opt> {
                    new Opt { label = "Open the door a crack. \"Come on, puss.\"", outcome = "in" },
                    new Opt { label = "Leave it out there.", outcome = "out" }
                };
                yield return DoorTalk(v, opts, o => outcome = o);
            }
            // Input stays blocked through either branch and is released after it.
            InputBlocked = true;
            if (outcome == "in")
            {
                yield return OpenDoor(-18f, 0.4f);
                cat = Library.Spawn("Prop_Cat");
                cat.name = "Visitor_Biscuit";
                cat.transform.rotation = Quaternion.identity;
                cat.transform.position = new Vector3(0.05f, 0f, -4.55f);
                if (!edithIn)
                    StartCoroutine(Hud.I.Bark("THEO", "There you are. Flat against the door. No wonder I couldn't {see} you."));
                float t = 0f;
                var from = cat.transform.position;
                var to = new Vector3(0.05f, 0f, -3.6f);
                // Slides the cat from the door to z = -3.6 over 0.8 s. At t = 0.4 it is halfway,
                // at z = -4.075.
                while (t < 0.8f) { t += Time.deltaTime; cat.transform.position = Vector3.Lerp(from, to, t / 0.8f); yield return null; }
                yield return CloseDoor(0.6f);
                // The spawned cat is removed once the door closes. Setting "biscuit" and
                // reapplying NightLife then shows the cat inside.
                Object.Destroy(cat);
                state.Set("biscuit");
                NightLife.I.Apply(state, Phase.Night);
                Sfx.At("cat_purr", NightLife.CatSofa, 0.6f, 1f, false, 8f);
                if (edithIn)
                    yield return Hud.I.Say("EDITH", "Oh, you silly thing. You silly, clever thing. Where have you {been}?", "voice_old_woman", 1f, StateVisuals.I.GuestHead("Edith"));
                else
                    yield return Hud.I.Say("THEO", "Okay. You can stay. Edith would want that.");
            }
            else
            {
                yield return Quiet(2f);
                Sfx.At("cat_scratch", new Vector3(0, 0.3f, -4.2f), 0.6f, 0.9f, true, 14f);
                yield return Quiet(2.5f);
                Sfx.At("breath_wet", new Vector3(-2f, 1f, -5.2f), 0.5f, 0.8f, true, 14f);
                yield return Quiet(1.5f);
                // Leaving him out sets the morning note, and Edith reproaches Theo if she is
                // present.
                state.morningNote = "THE SCRATCHING STOPPED SOMETIME AFTER MIDNIGHT.";
                if (edithIn)
                    yield return Hud.I.Say("EDITH", "...You left him out there. You left him {out there}, Theo.", "voice_old_woman", 0.95f, StateVisuals.I.GuestHead("Edith"));
            }
            InputBlocked = false;
            yield return Quiet(5f);
        }
    }
}
