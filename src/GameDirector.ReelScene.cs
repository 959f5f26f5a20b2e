/*
 * Debug entry points for recording reels. ReelScene plays a named scripted sequence and ReelPose
 * sets up a single still shot, and both answer bad input with a status string instead of throwing.
 * The poses shown here start from ReelSetup, which resets pause, time scale, HUD, player and
 * capture settings, installs the given GameState and removes lights left by earlier shots. The
 * camera is driven by moving the PlayerController: Aim and Frame turn points into yaw and pitch,
 * while Dolly and Turn ease between poses frame by frame. Sequences run on ReelCapture's coroutine
 * host, and ReelCapture.SceneState reports whether one is running or done.
 */
using System;
using System.Collections;
using UnityEngine;

namespace Waterline
{
    public partial class GameDirector
    {
        /// <summary>
        /// arg is "name" or "name:take", split at the first colon, and the take defaults to the
        /// name. For example, "kill3:close" gives name kill3, take close, and ReelKill("close", 3).
        /// "door:" gives an empty take rather than null, so the default is not used.
        /// </summary>
        public string ReelScene(string arg)
        {
            var name = arg; string take = null;
            var c = arg.IndexOf(':');
            if (c >= 0) { name = arg.Substring(0, c); take = arg.Substring(c + 1); }
            System.Collections.IEnumerator r;
            switch (name)
            {
                case "door": r = ReelDoor(take ?? "door"); break;
                case "ask": r = ReelAsk(take ?? "ask"); break;
                case "tv": r = ReelTV(take ?? "tv"); break;
                case "edith": r = ReelEdith(take ?? "edith"); break;
                // Plain "window" covers windows 1 through 7, while "window2" falls to the default
                // branch and plays only window 2.
                case "window": r = ReelWindow(take ?? "window", 1, 7); break;
                case "rules": r = ReelRules(take ?? "rules"); break;
                case "who": r = ReelWho(take ?? "who"); break;
                case "tide": r = ReelTide(take ?? "tide"); break;
                case "lift": r = ReelLift(take ?? "lift"); break;
                case "cat": r = ReelCat(take ?? "cat"); break;
                case "phone": r = ReelPhone(take ?? "phone"); break;
                case "eye": r = ReelEye(take ?? "eye"); break;
                case "hands": r = ReelHands(take ?? "hands"); break;
                case "bed": r = ReelBed(take ?? "bed"); break;
                case "boat": r = ReelBoat(take ?? "boat"); break;
                case "storm": r = ReelStorm(take ?? "storm"); break;
                case "boards": r = ReelBoards(take ?? "boards"); break;
                case "knock": r = ReelKnock(take ?? "knock"); break;
                case "promise": r = ReelPromise(take ?? "promise"); break;
                case "radio": r = ReelRadio(take ?? "radio"); break;
                case "lights": r = ReelLights(take ?? "lights"); break;
                default:
                    // Numbered names are parsed from the suffix. A bare "kill" leaves an empty
                    // suffix that fails TryParse, so it is reported as unknown and nothing is
                    // started.
                    if (name.StartsWith("kill") && int.TryParse(name.Substring(4), out var k)) r = ReelKill(take ?? name, k);
                    else if (name.StartsWith("window") && int.TryParse(name.Substring(6), out var wn)) r = ReelWindow(take ?? "window", wn, wn);
                    else return "unknown reel " + name;
                    break;
            }
            // Reached only once a reel was chosen. SceneState then reads "running" until ReelRun
            // marks it "done".
            ReelCapture.SceneState = name + " running";
            ReelCapture.I.StartCoroutine(ReelRun(r, name));
            return "started " + name;
        }

        // A wrapper, so the reel calls `done` only after the whole sequence ends, not when it starts.
        IEnumerator ReelRun(IEnumerator r, string name) { yield return r; ReelCapture.I.End(); ReelCapture.SceneState = name + " done"; }

        /// <summary>
        /// Sets up one still shot and returns a label for it, or "unknown shot ..." when nothing
        /// matches. Exact cases are tried before the numbered prefixes in default, so
        /// "windowboards" is handled by its own case and never reaches the window&lt;N&gt; parsing.
        /// </summary>
        public string ReelPose(string shot)
        {
            var rc = ReelCapture.I;
            switch (shot)
            {
                case "door": PoseDoor(); return "door (the hall side)";
                // Peep shots force the peephole on and then switch the capture to the peephole
                // view.
                case "peep": PoseDoor(); Peephole.I.Force(true); rc.view = ReelCapture.View.Peep; return "peep";
                case "peeplit": PoseDoor(); PlayerController.I.SetFlash(true); Peephole.I.Force(true); rc.view = ReelCapture.View.Peep; return "peep lit";
                case "peepclose":
                    PoseDoor(); PlayerController.I.SetFlash(true); Peephole.I.Force(true); rc.view = ReelCapture.View.Peep;
                    Visitor.I.model.transform.position += new Vector3(0, 0, 0.42f);   // her face filling the hole without touching the glass
                    return "peep close";
                case "tv": PoseTV(); return "tv start";
                case "tvon": PoseTV(); TV.I.Show(TV.Channel.Room, true, 60f, null); return "tv on";
                case "tvclose": PoseTV(); PlayerController.I.EyeHeight = TVEye; PlayerController.I.Teleport(TVNear, 0f, TVPitch); TV.I.Show(TV.Channel.Room, true, 60f, null); return "tv close";
                case "tvcorner":
                    PoseTV(); PlayerController.I.EyeHeight = TVEye; PlayerController.I.Teleport(TVNear, 0f, TVPitch); TV.I.Show(TV.Channel.Room, true, 60f, null);
                    Corner(out var ay, out var ap); PlayerController.I.SetLook(ay, ap);
                    return "tv corner";
                case "tvback": case "tvback2":
                    PoseTV(); PlayerController.I.EyeHeight = TVEye; PlayerController.I.Teleport(TVNear, 0f, TVPitch);
                    PlayerController.I.SetFlash(true);
                    // tvback and tvback2 differ only in how far behind TVNear the phantom stands:
                    // TVBehind for one, TVBehindClose for the other.
                    TV.I.Phantom(true, TVNear + Vector3.back * (shot == "tvback" ? TVBehind : TVBehindClose), 0f, "Char_Drowned", "Drowned", 2);
                    TVGlass(0.45f);
                    return shot;
                case "frontdoor": PoseFrontDoor(); return shot;
                case "radiator": PoseRadiator(); return shot;
                case "radiatorup": PoseRadiator(); Frame(RadiatorFeet, 1.50f, HandprintAt); ReelHandprint(); return shot;
                case "who": PoseWho(); Peephole.I.Force(true); rc.view = ReelCapture.View.Peep; return shot;
                case "whoin": PoseWho(); LookAtWho(out var wy, out var wp); PlayerController.I.SetLook(wy, wp); return shot;
                case "windowboards": PoseWindowBoards(); return shot;
                // Supplies are forced to 9 after the pose and then pushed to the visuals with
                // Apply.
                case "stock": PoseStock(); state.supplies = 9; StateVisuals.I.Apply(state); return shot;
                case "cat": PoseCat(); return shot;
                case "mirror4": PoseMirror(4, false); Mirror9C.I.SetSign("KNOCK IF YOU\nNEED ME\n3 + 3"); return shot;
                case "mirror6": PoseMirror(6, true); return shot;
                case "mirror7": PoseMirror(7, true); return shot;
                case "phone": PosePhone(); return shot;
                case "eyedoor": PoseEyeDoor(); return shot;
                case "boat1": PoseBoatWindow(); RescueBoat.I.SetMode(RescueBoat.Mode.Hold); return shot;
                case "bed": PoseBed(); return shot;
                case "maren":
                {
                    // Night 4 state with its guests cleared before setup, then Maren is spawned at
                    // the stand position.
                    var ms = DebugHooks.StateForNight(4);
                    ms.guests.Clear();
                    ReelSetup(ms, Phase.Night);
                    Atmos.I.SetPower(false);
                    PlayerController.I.EyeHeight = 1.58f; PlayerController.I.Teleport(new Vector3(0f, 0.05f, -3.45f), 180f, 0f);
                    PlayerController.I.SetFlash(true);
                    Visitor.I.Spawn("Char_Maren", "Maren", 2, 0.8f, Visitor.StandPos, 0f);
                    Peephole.I.Force(true); rc.view = ReelCapture.View.Peep;
                    return shot;
                }
                case "lights": case "lightsback":
                {
                    // lights frames a fixed point from LightsFeet. lightsback also cuts power,
                    // dims city lights to 0.02, turns the flashlight on, places the figure at
                    // LightsThing and re-aims at a point 1.35 above it.
                    var gone = shot == "lightsback";
                    var ls = DebugHooks.StateForNight(1);
                    ls.window = 0; ls.windowBroken = false;
                    ls.guests.Clear();
                    ReelSetup(ls, Phase.Night);
                    Atmos.I.storm = false;
                    var pc = PlayerController.I; pc.EyeHeight = 1.60f;
                    var eye = LightsFeet + Vector3.up * 1.60f;
                    Aim(eye, new Vector3(-2.15f, 1.40f, 4.1f), out var y, out var p);
                    if (gone)
                    {
                        Atmos.I.SetPower(false); Atmos.I.cityLights = 0.02f; pc.SetFlash(true);
                        Apparition(LightsThing, YawTo(LightsThing, eye), "Drowned", 2);
                        Aim(eye, LightsThing + Vector3.up * 1.35f, out y, out p);
                    }
                    pc.Teleport(LightsFeet, y, p);
                    rc.StartCoroutine(pc.MoveTo(LightsFeet, y, p, 0.05f, true));
                    return shot;
                }
                default:
                    // maw<N> parses its number with the invariant culture, so "maw0.5" reads as
                    // one half whatever the system locale.
                    if (shot.StartsWith("maw") && float.TryParse(shot.Substring(3), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var open))
                    {
                        var gs = DebugHooks.StateForNight(5);
                        gs.guests.Clear();
                        ReelSetup(gs, Phase.Night);
                        Atmos.I.SetPower(false);
                        var girl = Visitor.I.Spawn("Char_Girl", "Girl", 3, 1f, new Vector3(0.05f, 0f, -3.3f), 0f);
                        // The maw is attached only if the girl spawned. If nothing comes back, the
                        // shot is still lit and framed but reports "no maw".
                        var maw = girl ? MawFx.Attach(girl.transform) : null;
                        if (maw) { maw.open = open; maw.teeth = 1f; }
                        var walk = girl ? girl.GetComponent<CharacterWalk>() : null;
                        if (walk) walk.lean = 30f;
                        PlayerController.I.SetFlash(false);
                        // The light is named Apparition, so the next ReelSetup finds and destroys
                        // it.
                        var glow = new GameObject("Apparition").AddComponent<Light>();
                        glow.type = LightType.Point;
                        glow.range = 1.1f;
                        glow.intensity = 1.25f;
                        glow.color = new Color(1f, 0.9f, 0.72f);
                        glow.transform.position = new Vector3(0.05f, 1.85f, -2.95f);
                        // The eye at 0.85 + 1.58 = 2.43 looks down at a point 1.42 high and 0.6
                        // away along -z. Aim gives a yaw of 180 and a pitch of about +59 degrees.
                        Frame(new Vector3(0.05f, 0.85f, -2.62f), 1.58f, new Vector3(0.05f, 1.42f, -3.22f));
                        if (!maw) return "no maw";
                        return "maw " + open;
                    }
                    // These are the remaining numbered shots. A bare prefix such as "window" has
                    // an empty suffix and ends as unknown.
                    if (shot.StartsWith("radio") && int.TryParse(shot.Substring(5), out var ri)) { PoseRadio(ri); return shot; }
                    if (shot.StartsWith("edith") && int.TryParse(shot.Substring(5), out var en)) { PoseEdith(en); return "edith " + en; }
                    if (shot.StartsWith("window") && int.TryParse(shot.Substring(6), out var wn)) { PoseWindow(wn); return "window " + wn; }
                    return "unknown shot " + shot;
            }
        }

        // Everything a reel needs reset, in one place.
        void ReelSetup(GameState s, Phase p)
        {
            // Unpausing and restoring timeScale come first, because ReelFade, Dolly and Turn
            // advance with Time.deltaTime and would stall at a time scale of 0.
            StopEverything(); InMenu = false; paused = false; AudioListener.pause = false; Time.timeScale = 1f; Dev.Ignore = true;
            Hud.I.SetSerif("", ""); Hud.I.SetCrosshair(false); Hud.I.SetFadeAlpha(0f);
            state = s; snapshot = s.Clone(); InGame = true; InputBlocked = true;
            ApplyWorld(p);
            var pc = PlayerController.I;
            pc.frozen = true; pc.lookFrozen = true; pc.SetFlash(false);
            var rc = ReelCapture.I;
            rc.view = ReelCapture.View.Player; rc.fade = 0f; rc.fov = 0f;
            // The reel-only lights are disabled, not destroyed, and PoseDoor turns the rim back
            // on.
            if (reelFill) reelFill.enabled = false; if (reelRim) reelRim.enabled = false;
            // Destroy takes effect only at the end of the frame, so each found object is renamed
            // first. Without the rename, Find would keep returning the same object and the loop
            // would never end.
            for (var stale = GameObject.Find("Apparition"); stale; stale = GameObject.Find("Apparition")) { stale.name = "Apparition (gone)"; UnityEngine.Object.Destroy(stale); }
        }

        /// <summary>
        /// Fades from the current value, so a fade can pick up mid-way. The loop may stop short of
        /// dur, so the target is set afterwards. With dur 0 the loop is skipped and the value jumps
        /// straight there.
        /// </summary>
        static IEnumerator ReelFade(float to, float dur)
        {
            var rc = ReelCapture.I; var f = rc.fade;
            for (float t = 0; t < dur; t += Time.deltaTime) { rc.fade = Mathf.Lerp(f, to, t / dur); yield return null; }
            rc.fade = to;
        }

        // Eases the feet, eye height, yaw and pitch together towards the target over dur.
        static IEnumerator Dolly(Vector3 feet, float yaw, float pitch, float eye, float dur)
        {
            var pc = PlayerController.I;
            var p0 = pc.transform.position; float y0 = pc.Yaw, x0 = pc.Pitch, e0 = pc.EyeHeight;
            for (float t = 0; t < dur; t += Time.deltaTime)
            {
                float a = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / dur));
                pc.EyeHeight = Mathf.Lerp(e0, eye, a);
                // Yaw uses LerpAngle and takes the short way round: from 350 to 10 it passes
                // through 0, 20 degrees in all, rather than back through 180. Pitch uses a plain
                // Lerp.
                pc.Teleport(Vector3.Lerp(p0, feet, a), Mathf.LerpAngle(y0, yaw, a), Mathf.Lerp(x0, pitch, a));
                yield return null;
            }
            // Snaps to the exact target, since the last eased frame ends short of a = 1.
            pc.EyeHeight = eye; pc.Teleport(feet, yaw, pitch);
        }

        // Eases only the look towards yaw/pitch over dur; the feet stay where they are.
        static IEnumerator Turn(float yaw, float pitch, float dur)
        {
            var pc = PlayerController.I;
            float y0 = pc.Yaw, x0 = pc.Pitch;
            for (float t = 0; t < dur; t += Time.deltaTime)
            {
                float a = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / dur));
                pc.SetLook(Mathf.LerpAngle(y0, yaw, a), Mathf.Lerp(x0, pitch, a));
                yield return null;
            }
            pc.SetLook(yaw, pitch);
        }

        /// <summary>
        /// Yaw 0 looks along +z and yaw 90 along +x. Pitch is the negated elevation, so looking up
        /// is negative: d = (0, 1, 1) gives yaw 0 and pitch -45.
        /// </summary>
        static void Aim(Vector3 eye, Vector3 at, out float yaw, out float pitch)
        {
            var d = at - eye;
            yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            pitch = -Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg;
        }

        // Stands at feet with the given eye height, looking at a point.
        static void Frame(Vector3 feet, float eye, Vector3 at)
        {
            var pc = PlayerController.I; pc.EyeHeight = eye;
            // The aim is taken from the eye point, feet plus eye height, not from the feet.
            Aim(feet + Vector3.up * eye, at, out var y, out var p);
            pc.Teleport(feet, y, p);
        }

        /// <summary>
        /// Starts the line on Hud's own coroutine host and ends at once, so a reel that yields this
        /// does not wait for the line to finish.
        /// </summary>
        static IEnumerator Say(string who, string text, string voice = null, float pitch = 1f, Vector3? pos = null, bool corridor = false) { Hud.I.StartCoroutine(Hud.I.Say(who, text, voice, pitch, pos, corridor)); yield break; }

        // Inside at the door on Night 5 with the girl on the landing, lit from behind by a cool rim light.
        void PoseDoor()
        {
            // Night 5 state, with power and flashlight both off.
            ReelSetup(DebugHooks.StateForNight(5), Phase.Night);
            Atmos.I.SetPower(false);
            var pc = PlayerController.I;
            pc.EyeHeight = 1.58f;
            pc.Teleport(new Vector3(0f, 0.05f, -3.45f), 180f, 0f);
            pc.SetFlash(false);
            Visitor.I.Spawn("Char_Girl", "Girl", 3, 1f, Visitor.StandPos, 0f);
            // The rim light is created once and kept in reelRim. Its position, range and intensity
            // are reapplied on every call, and ReelSetup only disables it.
            if (reelRim == null)
            {
                reelRim = new GameObject("ReelRim").AddComponent<Light>();
                reelRim.type = LightType.Point;
                reelRim.shadows = LightShadows.None;
                reelRim.color = new Color(0.62f, 0.68f, 0.82f);
            }
            reelRim.transform.position = new Vector3(0.1f, 2.1f, -5.75f);
            reelRim.range = RimRange;
            reelRim.intensity = RimIntensity;
            reelRim.enabled = true;
        }
    }
}
