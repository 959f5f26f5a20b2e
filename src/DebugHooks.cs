/*
 * Static handlers that let debug or automation input drive and inspect the running game. Most take
 * one string argument, split it on '|', ';', ',', ':' or '=', parse numbers with int.Parse or
 * float.Parse, act through singletons such as GameDirector.I, Hud.I and PlayerController.I, and
 * return a short text reply. Two pairs of members share state across calls: Choose stores a choice
 * that TakeChoice hands out once, and Skip sets a frame count that SkipRequested counts down. The
 * capture handlers render a camera into a RenderTexture, read it into a Texture2D, write a PNG
 * into the folder ShotDir creates, and destroy their temporary objects through Kill. Numbers are
 * parsed without guards, so a malformed argument surfaces as an exception from the handler.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace Waterline
{
    /// Static handlers for debug and automation commands.
    public static class DebugHooks
    {
        public static int AutoStartNight;
        /// <summary>
        /// Set by Brace: exactly "1" after trimming turns it on, anything else turns it off. It is
        /// public so other code can read it.
        /// </summary>
        public static bool ForceBrace;
        /// <summary>
        /// Frames still to report as skipped. Skip overwrites it, and SkipRequested decrements it
        /// only while it is positive.
        /// </summary>
        static int skipFrames;
        /// <summary>
        /// Holds the last value passed to TimeScale, alongside Time.timeScale itself. It stays 0
        /// until TimeScale is first called.
        /// </summary>
        public static float ScaleOverride;
        /// <summary>
        /// Hands out the pending zero-based choice and resets it to -1, so each Choose is consumed
        /// by one call. For example, Choose("2") stores 1, the next TakeChoice returns 1, and the
        /// one after returns -1, which means nothing is pending.
        /// </summary>
        public static int TakeChoice() { int c = pendingChoice; pendingChoice = -1; return c; }
        /// <summary>
        /// Returns true once per call while frames remain. After Skip("3") the next three calls
        /// return true and the fourth returns false.
        /// </summary>
        public static bool SkipRequested()
        {
            if (skipFrames > 0) { skipFrames--; return true; }
            return false;
        }

        /// <summary>
        /// Any trimmed value other than "0" sets Dev.Ignore to true, an empty string included. The
        /// reply echoes the resulting value.
        /// </summary>
        public static string NoInput(string on) { Dev.Ignore = on.Trim() != "0"; return "noinput " + Dev.Ignore; }

        /// <summary>
        /// Deletes every PlayerPrefs key, saves at once so the deletion persists, then resets
        /// tutorial progress. The argument is ignored.
        /// </summary>
        public static string ClearPrefs(string a)
        {
            PlayerPrefs.DeleteAll(); PlayerPrefs.Save(); Tutorial.ResetAll();
            return "prefs cleared";
        }

        public static string Ray(string a)
        {
            var cam = Camera.main;
            var sb = new StringBuilder();
            // Casts 4 units along the main camera's forward. Triggers are included because of
            // QueryTriggerInteraction.Collide. The mask int.MaxValue sets bits 0 to 30, so layer
            // 31 is not hit.
            var hits = Physics.RaycastAll(cam.transform.position, cam.transform.forward, 4f, int.MaxValue, QueryTriggerInteraction.Collide);
            // RaycastAll returns hits in no guaranteed order, so they are sorted nearest first.
            Array.Sort(hits, (x, y) => x.distance.CompareTo(y.distance));
            foreach (var h in hits)
            {
                // The Spot may sit on a parent of the collider, so the lookup walks up the
                // hierarchy; "-" marks a hit with no Spot.
                var sp = h.collider.GetComponentInParent<Spot>();
                sb.Append(h.collider.name).Append(" d=").Append(h.distance.ToString("F2"))
                  .Append(" trig=").Append(h.collider.isTrigger).Append(" spot=").Append(sp ? sp.id : "-")
                  .Append(" size=").Append(h.collider.bounds.size.ToString("F2")).Append('\n');
            }
            // The last line shows the id of Interactor.I.Current, or "-" when there is no
            // interactor or nothing is current. This lets the current pick be read against the
            // sorted hit list above.
            sb.Append("picked=").Append(Interactor.I && Interactor.I.Current ? Interactor.I.Current.id : "-");
            return sb.ToString();
        }

        public static string Evac(string a)
        {
            // Returns text instead of throwing when there is no director.
            if (!GameDirector.I) return "no director";
            return GameDirector.I.EvacDebug();
        }

        public static string Mirror(string a) { GameDirector.I.DebugMirror(); return "mirror"; }

        public static string CharView(string a)
        {
            var v = CharacterViewer.I; a = a.Trim();
            if (v == null) return "no viewer";
            // Codes: "8" cycles the stage, "9" toggles wet, "0" clears and "-" cycles the view. A
            // leading "+" passes the one-based number as zero-based together with true, and any
            // other text is parsed the same way and passed with false. For example, "+3" calls
            // Press(2, true) and "3" calls Press(2, false); non-numeric text throws.
            if (a == "8") v.CycleStage();
            else if (a == "9") v.ToggleWet();
            else if (a == "0") v.Clear();
            else if (a == "-") v.CycleView();
            else if (a.StartsWith("+")) v.Press(int.Parse(a.Substring(1)) - 1, true);
            else v.Press(int.Parse(a) - 1, false);
            return "charview " + a;
        }

        /// <summary>
        /// Applies StateVisuals after the state change, as Set and Guest also do, so the scene
        /// matches the new state straight away.
        /// </summary>
        public static string Flag(string f) { GameDirector.I.state.Set(f.Trim()); StateVisuals.I.Apply(GameDirector.I.state); return "flag " + f; }
        public static string TutMark(string k) { Tutorial.Mark(k.Trim()); return "marked " + k; }
        public static string TutReset(string a) { Tutorial.ResetAll(); return "tutorial reset"; }
        /// <summary>
        /// -1 means no choice is pending. This is the value TakeChoice returns and restores.
        /// </summary>
        static int pendingChoice = -1;
        /// <summary>
        /// Converts the one-based input to zero-based: "1" stores 0.
        /// </summary>
        public static string Choose(string i) { pendingChoice = int.Parse(i.Trim()) - 1; return "choice " + i; }
        /// <summary>
        /// A null or empty argument means one frame. Otherwise the parsed count replaces any frames
        /// still remaining rather than adding to them.
        /// </summary>
        public static string Skip(string n) { skipFrames = string.IsNullOrEmpty(n) ? 1 : int.Parse(n); return "skip"; }

        public static string Use(string id)
        {
            // The id is trimmed for the lookup, but the reply echoes it untrimmed.
            return Interactor.UseByName(id.Trim()) ? "used " + id : "no spot " + id;
        }

        public static string Tune(string a)
        {
            // The argument is id|step, with step defaulting to 1: "id|3" tunes the matching Spot
            // by 3 and "id" tunes it by 1.
            var parts = a.Split('|'); string id = parts[0].Trim();
            int step = parts.Length > 1 ? int.Parse(parts[1].Trim()) : 1;
            // Only active Spots are searched, and only the first match is tuned. SortMode.None
            // gives no defined order, so when ids are duplicated, which Spot is tuned is not
            // fixed.
            foreach (var sp in UnityEngine.Object.FindObjectsByType<Spot>(FindObjectsSortMode.None))
                if (sp.id == id) { bool was = GameDirector.I.CanTune(sp); GameDirector.I.Tune(sp, step); return was ? "tuned " + id : "cannot tune " + id; }
            return "no spot " + id;
        }

        public static string Engage(string a)
        {
            // Guards against a missing director before calling into it.
            if (GameDirector.I == null) return "no director"; GameDirector.I.DebugEngage(); return "engaged";
        }
        public static string Window(string a) { GameDirector.I.DebugWindow(); return "window requested"; }
        public static string Arrival(string a) { return GameDirector.I.DebugArrival(); }

        /// <summary>
        /// The trimmed number is passed to DebugJump without range checks.
        /// </summary>
        public static string Night(string n) { GameDirector.I.DebugJump(int.Parse(n.Trim())); return "jump " + n; }
        /// <summary>
        /// The reply reports Demo.On rather than the Force value just set.
        /// </summary>
        public static string DemoMode(string on) { Demo.Force = on.Trim() == "1"; return "demo " + Demo.On; }
        /// <summary>
        /// As in Brace and Flash, only "1" after trimming enables; every other value disables.
        /// </summary>
        public static string Peep(string on) { Peephole.I.Force(on.Trim() == "1"); return "peep " + on; }
        public static string Brace(string on) { ForceBrace = on.Trim() == "1"; return "brace " + on; }
        public static string Flash(string on) { PlayerController.I.SetFlash(on.Trim() == "1"); return "flash " + on; }
        public static string Dark(string what) { return GameDirector.I == null ? "no director" : GameDirector.I.DebugDark(what.Trim()); }
        /// <summary>
        /// The namespace prefix is needed because the simple name Journal inside this class refers
        /// to this method, not the type.
        /// </summary>
        public static string Journal(string on) { Waterline.Journal.I.SetOpen(on.Trim() == "1"); return "journal " + on; }
        public static string TimeScale(string s)
        {
            // Invariant culture makes "0.5" parse the same under any locale. The default number
            // style also accepts surrounding whitespace, and 0 stops scaled time.
            ScaleOverride = float.Parse(s, CultureInfo.InvariantCulture);
            Time.timeScale = ScaleOverride;
            return "timescale " + s;
        }

        public static string Teleport(string a)
        {
            // Format is x,y,z[,yaw[,fifth]]. Yaw defaults to the current yaw and the fifth value
            // to 0, so "1,0,2,90" moves to (1,0,2) at yaw 90. Fewer than three parts throws inside
            // F.
            var p = a.Split(',');
            float F(int i) => float.Parse(p[i], CultureInfo.InvariantCulture);
            PlayerController.I.Teleport(new Vector3(F(0), F(1), F(2)),
                p.Length > 3 ? F(3) : PlayerController.I.Yaw, p.Length > 4 ? F(4) : 0f);
            return "teleported";
        }

        public static string Set(string kv)
        {
            var s = GameDirector.I.state;
            var parts = kv.Split('=');
            // The value is parsed before the key is checked, so an unknown key paired with a
            // non-number throws instead of returning "unknown key".
            string k = parts[0].Trim(); int v = int.Parse(parts[1].Trim());
            switch (k)
            {
                case "supplies": s.supplies = v; break;
                case "planks": s.planks = v; break;
                case "batteries": s.batteries = v; break;
                case "door": s.door = v; break;
                case "window": s.window = v; break;
                case "actions": s.actionsLeft = v; break;
                // The boolean keys "deal" and "promise" treat only 1 as true; any other number
                // clears them.
                case "deal": s.marenDeal = v == 1; break;
                case "promise": s.promisedAva = v == 1; break;
                // An unknown key returns before visuals are reapplied, leaving the state
                // untouched.
                default: return "unknown key " + k;
            }
            StateVisuals.I.Apply(s);
            return "set " + kv;
        }

        public static string Guest(string a)
        {
            // "name:x" removes the guest with Fate.Expelled. "name:N" adds the guest at stage N or
            // sets an existing guest's stage to N, and a bare "name" means stage 0. Parts are not
            // trimmed, so "x" must match exactly.
            var parts = a.Split(':');
            var s = GameDirector.I.state;
            if (parts.Length > 1 && parts[1] == "x") s.RemoveGuest(parts[0], Fate.Expelled);
            else
            {
                var g = s.GetGuest(parts[0]);
                int stage = parts.Length > 1 ? int.Parse(parts[1]) : 0;
                if (g == null) s.AddGuest(parts[0], stage); else g.stage = stage;
            }
            StateVisuals.I.Apply(s);
            // The reply is the guest count after the change.
            return "guests " + s.guests.Count;
        }

        /// <summary>
        /// Returns "none" when there is no HUD or no current options; otherwise the options are
        /// joined with " | ".
        /// </summary>
        public static string Options(string a) { return Hud.I == null || Hud.I.CurrentOptions == null ? "none" : string.Join(" | ", Hud.I.CurrentOptions); }
        public static string Subtitle(string a) { return Hud.I ? Hud.I.SubtitleText : ""; }

        public static string Info(string a)
        {
            // Returns early without a director. Every other source is checked before use, so a
            // missing HUD, player or visitor shows "-" or false.
            var d = GameDirector.I; if (d == null) return "no director";
            var sb = new StringBuilder();
            // One line of status fields followed by the state as JSON. The fps figure is 1 /
            // smoothDeltaTime, with the delta clamped to at least 0.0001 to avoid dividing by
            // zero; a delta of 0.02 gives 50.
            sb.Append("phase=").Append(d.phase)
              .Append(" inGame=").Append(d.InGame)
              .Append(" menu=").Append(d.InMenu)
              .Append(" blocked=").Append(d.InputBlocked)
              .Append(" doorTalk=").Append(d.InDoorTalk)
              .Append(" choosing=").Append(Hud.I && Hud.I.Choosing)
              .Append(" fade=").Append(Hud.I ? Hud.I.FadeAlpha.ToString("F2") : "-")
              .Append(" spot=").Append(Interactor.I && Interactor.I.Current ? Interactor.I.Current.id : "-")
              .Append(" peep=").Append(Peephole.I && Peephole.I.Active)
              .Append(" visitor=").Append(Visitor.I && Visitor.I.model ? Visitor.I.model.name : "-")
              .Append(" pos=").Append(PlayerController.I ? PlayerController.I.transform.position.ToString("F2") : "-")
              .Append(" yaw=").Append(PlayerController.I ? PlayerController.I.Yaw.ToString("F0") : "-")
              .Append(" t=").Append(Time.time.ToString("F2"))
              .Append(" ut=").Append(Time.unscaledTime.ToString("F2"))
              .Append(" frame=").Append(Time.frameCount)
              .Append(" ts=").Append(Time.timeScale)
              .Append(" focus=").Append(Application.isFocused)
              .Append(" bg=").Append(Application.runInBackground)
              .Append(" fps=").Append((1f / Mathf.Max(0.0001f, Time.smoothDeltaTime)).ToString("F0"))
              .Append("\nstate=").Append(JsonUtility.ToJson(d.state));
            return sb.ToString();
        }

        public static string Dump(string name)
        {
            var sb = new StringBuilder();
            // Inactive transforms are included, so hidden objects can be inspected too.
            foreach (var t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                // Only exact, case-sensitive name matches count; the argument is trimmed but the
                // object names are not.
                if (t.name != name.Trim()) continue;
                // Lists the matched transform itself followed by every descendant, active or not.
                foreach (var c in t.GetComponentsInChildren<Transform>(true))
                {
                    sb.Append(c.name)
                      .Append(" act=").Append(c.gameObject.activeInHierarchy)
                      .Append(" layer=").Append(c.gameObject.layer)
                      .Append(" wp=").Append(c.position.ToString("F3"))
                      .Append(" wr=").Append(c.eulerAngles.ToString("F1"))
                      .Append(" lp=").Append(c.localPosition.ToString("F3"))
                      .Append(" ls=").Append(c.lossyScale.ToString("F4"));
                    var txt = c.GetComponent<Text>();
                    // Shows the text's length, not its content, plus the font name or "null" and
                    // the colour.
                    if (txt) sb.Append(" text=").Append(txt.text.Length).Append(" font=")
                        .Append(txt.font ? txt.font.name : "null").Append(" col=").Append(txt.color);
                    var r = c.GetComponent<Renderer>();
                    if (r) sb.Append(" bounds=").Append(r.bounds.center.ToString("F3")).Append("/")
                        .Append(r.bounds.size.ToString("F3"));
                    sb.Append('\n');
                }
                // Stops after the first match, so same-named objects after it are not dumped.
                break;
            }
            // A match always appends at least its own line, so an empty builder means nothing was
            // found.
            return sb.Length > 0 ? sb.ToString() : "not found " + name;
        }

        /// Every renderer currently inside the camera frustum, with its shader: to audit what
        /// would receive PS1Lit.
        public static string Visible(string filter)
        {
            var sb = new StringBuilder();
            // Frustum of Camera.main. Each renderer's world bounding box is tested against these
            // planes.
            var planes = GeometryUtility.CalculateFrustumPlanes(Camera.main);
            foreach (var r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            {
                // Disabled renderers and inactive objects are skipped before the more costly plane
                // test.
                if (!r.enabled || !r.gameObject.activeInHierarchy) continue;
                // The box test is conservative: renderers hidden behind others, or whose box only
                // grazes the frustum, are still listed.
                if (!GeometryUtility.TestPlanesAABB(planes, r.bounds)) continue;
                var mat = r.sharedMaterial;
                string sh = mat ? mat.shader.name : "null";
                // A render queue of 2500 or more counts as transparent; a renderer with no
                // material counts as opaque.
                bool transparent = mat ? mat.renderQueue >= 2500 : false;
                // With "all" every visible renderer is listed. Otherwise only transparent ones, or
                // those whose shader name lacks PS1Lit, are listed; a missing material shows as
                // sh=null and is always listed.
                if (filter == "all" || transparent || !sh.Contains("PS1Lit"))
                    sb.Append(r.name).Append(" mat=").Append(mat ? mat.name : "-")
                      .Append(" sh=").Append(sh).Append(" q=").Append(mat ? mat.renderQueue : 0)
                      .Append(" b=").Append(r.bounds.center.ToString("F1")).Append("/")
                      .Append(r.bounds.size.ToString("F1")).Append('\n');
            }
            return sb.ToString();
        }

        /// sett <transform>;pos;euler - overrides position and rotation of a found transform,
        /// while the game is running, to test item placements without rebuilding.
        public static string SetT(string a)
        {
            // Parses "x,y,z" with invariant culture; fewer than three values throws.
            Vector3 V(string s) { var p = s.Split(','); return new Vector3(float.Parse(p[0], CultureInfo.InvariantCulture), float.Parse(p[1], CultureInfo.InvariantCulture), float.Parse(p[2], CultureInfo.InvariantCulture)); }
            // Fields are name;position;euler;world. An empty position or rotation field leaves
            // that part unchanged, and a fourth field of "1" switches from local to world space.
            // For example, "name;0,1,0;;1" sets only the world position.
            var parts = a.Split(';');
            Transform tr = null;
            // Takes the first exact name match, inactive objects included, in no defined order.
            foreach (var t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (t.name == parts[0].Trim()) { tr = t; break; }
            if (tr == null) return "not found";
            bool world = parts.Length > 3 && parts[3].Trim() == "1";
            if (parts.Length > 1 && parts[1].Length > 0)
            {
                if (world) tr.position = V(parts[1]); else tr.localPosition = V(parts[1]);
            }
            if (parts.Length > 2 && parts[2].Length > 0)
            {
                if (world) tr.eulerAngles = V(parts[2]);
                else tr.localEulerAngles = V(parts[2]);
            }
            return "set " + tr.name;
        }

        /// Sets the layer of a transform and all its descendants, so layer-masked lights
        /// can hit items that live off the shelf layer.
        public static string Layer(string a)
        {
            var parts = a.Split(';');
            foreach (var t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (t.name != parts[0].Trim()) continue;
                // Only the first matching transform and its subtree change, because the return
                // sits inside the loop. The layer number is parsed once per descendant, so a bad
                // or missing value throws before any layer is set.
                foreach (var c in t.GetComponentsInChildren<Transform>(true)) c.gameObject.layer = int.Parse(parts[1]);
                return "layer set";
            }
            return "not found";
        }

        static string ShotDir()
        {
            // One folder above Application.dataPath, then Automation/Screens inside it.
            // CreateDirectory does nothing if the folder already exists.
            string project = Directory.GetParent(Application.dataPath).FullName;
            string dir = Path.Combine(project, "Automation", "Screens");
            Directory.CreateDirectory(dir); return dir;
        }

        /// <summary>
        /// CaptureScreenshot writes the file at the end of the frame, so the returned path may not
        /// exist yet when the reply is read.
        /// </summary>
        public static string Shot(string name) { string p = Path.Combine(ShotDir(), name.Trim() + ".png"); ScreenCapture.CaptureScreenshot(p); return p; }

        /// The 9C monitor's own render target, decoded and saved: what the camera inside the
        /// booth is producing, which a screen capture cannot show (the booth isn't on screen).
        public static string MirrorRT(string name)
        {
            var m = Mirror9C.I;
            if (m == null || m.rt == null) return "no mirror rt";
            // ReadPixels reads from RenderTexture.active, so the mirror's target is made active
            // and the previous one is restored afterwards.
            var prev = RenderTexture.active;
            RenderTexture.active = m.rt;
            // RGB24 drops alpha; the PNG is opaque.
            var tex = new Texture2D(m.rt.width, m.rt.height, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, m.rt.width, m.rt.height), 0, 0);
            tex.Apply();
            RenderTexture.active = prev;
            string p = Path.Combine(ShotDir(), name.Trim() + ".png");
            File.WriteAllBytes(p, tex.EncodeToPNG());
            // Destroys the readback texture so each capture does not leave a Texture2D behind.
            Kill(tex);
            return p;
        }

        /// post 0|1 - disables or enables every post-processing volume in the scene.
        public static string Post(string on)
        {
            // Any value but "0" enables. Inactive volumes are not found, so they are left
            // unchanged.
            foreach (var v in UnityEngine.Object.FindObjectsByType<Volume>(FindObjectsSortMode.None)) v.enabled = on.Trim() != "0";
            return "post " + on;
        }

        /// shotcam - renders the game camera to a file WITHOUT going through the screen
        /// capture path, by rendering to a RenderTexture and reading it back.
        public static string ShotCam(string name)
        {
            // Uses the player's camera when there is a player, and otherwise Camera.main.
            var cam = PlayerController.I ? PlayerController.I.cam : Camera.main;
            if (cam == null) return "no camera";
            // Fixed 1280x720 output, independent of the window size.
            int w = 1280, h = 720;
            var rt = RenderTexture.GetTemporary(w, h, 24);
            // The camera's own target is saved and put back right after Render.
            var prev = cam.targetTexture;
            // A ScreenSpaceOverlay canvas is not drawn by a direct cam.Render(). Promote the UI
            // to ScreenSpaceCamera for the capture and restore it afterwards.
            var cv = Hud.I ? Hud.I.Canvas : null;
            var mode = RenderMode.ScreenSpaceOverlay;
            float refScale = 1f;
            if (cv)
            {
                // The canvas mode and scale factor are saved first so they can be restored after
                // the render.
                mode = cv.renderMode; refScale = Hud.I.Scaler.scaleFactor;
                // freezeScale stays set for the whole swap and is cleared only after the scale
                // factor is restored.
                Hud.I.freezeScale = true;
                cv.renderMode = RenderMode.ScreenSpaceCamera; cv.worldCamera = cam; cv.planeDistance = 0.06f;
                Hud.I.Scaler.scaleFactor = 2f;      // viewport is 1280 wide: force the monitor's layout scale
                // Rebuilds the canvases under the new mode and scale before Render draws them.
                Canvas.ForceUpdateCanvases();
            }
            cam.targetTexture = rt;
            cam.Render();
            cam.targetTexture = prev;
            if (cv)
            {
                // worldCamera is reset to null rather than to any earlier value.
                cv.renderMode = mode; cv.worldCamera = null;
                Hud.I.Scaler.scaleFactor = refScale;
                Hud.I.freezeScale = false;
            }
            // ReadPixels reads from the active target, so rt is made active and the previous
            // target restored once the pixels are copied.
            var active = RenderTexture.active;
            RenderTexture.active = rt;
            var tex = new Texture2D(w, h, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            tex.Apply();
            RenderTexture.active = active;
            // The temporary texture is released only after its pixels are copied out.
            RenderTexture.ReleaseTemporary(rt);
            string path = Path.Combine(ShotDir(), name.Trim() + ".png");
            File.WriteAllBytes(path, tex.EncodeToPNG());
            Kill(tex);
            return path;
        }

        /// Renders one character from six angles onto a single sheet, with an optional debug
        /// view, culled material slots and flat magenta position masks.
        public static string HeadShots(string arg)
        {
            // Removes leftover root objects named HeadShots or Lineup before building a new stage.
            foreach (var t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (t != null && t.parent == null && (t.name == "HeadShots" || t.name == "Lineup")) Kill(t.gameObject);
            // A null argument is treated as empty, so every field falls back to its default.
            string[] p = (arg ?? "").Split('|');
            // Returns the trimmed field, or the default when the field is missing or blank.
            string Arg(int i, string dflt) => p.Length > i && p[i].Trim().Length > 0 ? p[i].Trim() : dflt;
            // name | asset | mutation stage | view | stare | culls | keep
            string outName = Arg(0, "head"), asset = Arg(1, "Walt");
            int mstage = int.Parse(Arg(2, "0"));
            string viewName = Arg(3, "lit");
            float stareR = Arg(4, "0") == "1" ? 0.8f : 0f;
            var culls = new HashSet<string>(Arg(5, "").Split(',', StringSplitOptions.RemoveEmptyEntries));
            var keep = new HashSet<string>(Arg(6, "").Split(',', StringSplitOptions.RemoveEmptyEntries));
            // view: lit = normal lighting; albedo, normals, uv and clean select the shader debug views.
            float view = viewName == "albedo" ? 1 : viewName == "normals" ? 2 : viewName == "uv" ? 3 : viewName == "clean" ? 4 : 0;
            // Drops "Sit" so a seated asset uses its standing name: "WaltSit" becomes "Walt".
            string looseName = asset.Replace("Sit", "");
            var stage = new GameObject("HeadShots").transform;           // recreate each call
            // Lineup uses this same spot.
            var pos = new Vector3(0f, -300f, 0f);
            var go = Library.Spawn("Char_" + asset, stage);
            go.transform.SetPositionAndRotation(pos, Quaternion.identity);
            Mutation.Apply(go, looseName, mstage, stareR);
            // Material slots in the cull list lose their triangles; slots in the keep list turn solid magenta.
            var clones = new List<UnityEngine.Object>();
            // The true argument includes inactive renderers, so hidden parts are also culled or
            // masked.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                var sm = r.sharedMaterials;
                Mesh cloned = null;
                var mf = r.GetComponent<MeshFilter>();
                for (int i = 0; i < sm.Length; i++)
                {
                    if (sm[i] == null) continue;
                    string nm = sm[i].name.Replace(" (Instance)", "");
                    // Culling needs a MeshFilter and a slot index within the submesh count;
                    // renderers without a MeshFilter keep all their triangles.
                    if (culls.Contains(nm) && mf != null && i < mf.sharedMesh.subMeshCount)
                    {
                        // The mesh is cloned once per renderer, so the shared asset is never
                        // edited. The clone is tracked so it can be destroyed at the end.
                        if (cloned == null) { cloned = UnityEngine.Object.Instantiate(mf.sharedMesh); clones.Add(cloned); mf.sharedMesh = cloned; }
                        // An empty index array empties submesh i, so that slot draws nothing.
                        cloned.SetTriangles(new int[0], i);
                    }
                    // A name in both lists is culled and also gets the magenta copy.
                    if (keep.Contains(nm))     // solid magenta: position masks
                    {
                        // The copy keeps the shader but sets a white base map and magenta base
                        // colour; on a shader without these properties the calls have no effect.
                        var flat = new Material(sm[i]); clones.Add(flat);
                        flat.SetTexture("_BaseMap", Texture2D.whiteTexture);
                        flat.SetColor("_BaseColor", new Color(1f, 0f, 1f));
                        sm[i] = flat;
                    }
                }
                // The sharedMaterials getter returns a copy of the array, so the edited array must
                // be assigned back.
                r.sharedMaterials = sm;
            }
            // Four point lights around the sock face, or around head height when there is none.
            var sockFace = Mutation.Find(go.transform, "_SockFace");
            // Aims at the sock face if found, else 1.5 units above the character's base, then
            // shifts 0.025 down and 0.07 toward -z.
            var target = (sockFace ? sockFace.position : pos + Vector3.up * 1.5f) + new Vector3(0f, -0.025f, -0.07f);
            Vector3[] offs = { new Vector3(-0.9f, 0.9f, 1.4f), new Vector3(1.4f, 0.3f, 0.4f), new Vector3(-0.8f, 0.4f, -1.4f), new Vector3(0.6f, -1f, 0.9f) };
            float[] intens = { 1.6f, 0.8f, 0.8f, 0.45f };
            // Four shadowless point lights with range 6, a 1.6 key and weaker fills, all placed
            // around the target.
            for (int i = 0; i < offs.Length; i++)
            {
                var li = new GameObject("HeadLight").AddComponent<Light>();
                li.transform.SetParent(stage, false);
                li.transform.position = target + offs[i];
                li.type = LightType.Point; li.range = 6f; li.intensity = intens[i];
                li.color = new Color(1f, 0.97f, 0.93f); li.shadows = LightShadows.None;
            }
            // Angle set: front, right, left, back, top and from below.
            var angles = new (Vector3 view, Vector3 up)[]
            {
                (Vector3.forward, Vector3.up), (Vector3.right, Vector3.up), (Vector3.left, Vector3.up),
                (Vector3.back, Vector3.up), (Vector3.up, Vector3.back),
                (new Vector3(0f, -0.75f, 0.66f).normalized, Vector3.up),   // chin under the cap
            };
            // The camera is a child of the stage, so destroying the stage removes it.
            var camGo = new GameObject("HeadCam");
            camGo.transform.SetParent(stage, false);
            var cam = camGo.AddComponent<Camera>();
            // A narrow 15-degree view at 1.35 units frames the head; the 0.2 to 5 clip range fits
            // that distance.
            cam.fieldOfView = 15f; cam.nearClipPlane = 0.2f; cam.farClipPlane = 5f;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.27f, 0.26f, 0.21f);     // shade face orientation
            // The mask sets bits 0 to 29, so layers 30 and 31 are not drawn.
            cam.cullingMask = 0x3FFFFFFF;
            const int cw = 440, ch = 440;
            // Six 440x440 cells in three columns and two rows, making a 1320x880 sheet.
            var sheet = new Texture2D(cw * 3, ch * 2, TextureFormat.RGB24, false);
            var rt = new RenderTexture(cw, ch, 24);
            cam.targetTexture = rt;
            bool fogWas = RenderSettings.fog; RenderSettings.fog = false;     // the head must not be fogged
            // The debug view is set globally before the renders.
            Shader.SetGlobalFloat("_WL_DebugView", view);
            var prevRT = RenderTexture.active;
            for (int i = 0; i < angles.Length; i++)
            {
                // The camera sits 1.35 units from the target along each direction and looks back
                // at it with the given up vector.
                cam.transform.position = target + angles[i].view * 1.35f;
                cam.transform.LookAt(target, angles[i].up);
                cam.Render();
                RenderTexture.active = rt;
                // ReadPixels places its origin at the bottom left, so row (1 - i/3) puts angles 0
                // to 2 on top. For example, i = 4, the top view, lands at x = 440, y = 0: the
                // bottom row, middle column.
                sheet.ReadPixels(new Rect(0, 0, cw, ch), i % 3 * cw, (1 - i / 3) * ch);
            }
            sheet.Apply();
            RenderTexture.active = prevRT;
            // The debug view is reset to 0 after the renders, and fog goes back to its saved
            // value.
            Shader.SetGlobalFloat("_WL_DebugView", 0f);
            RenderSettings.fog = fogWas;
            // The render texture is detached from the camera before it is released and destroyed.
            cam.targetTexture = null; rt.Release(); Kill(rt);
            string path = Path.Combine(ShotDir(), outName + ".png");
            File.WriteAllBytes(path, sheet.EncodeToPNG());
            Kill(sheet);
            // Destroying the stage removes the character, lights and camera. The cloned meshes and
            // materials live outside the hierarchy, so they are destroyed separately.
            Kill(stage.gameObject);
            foreach (var o in clones) Kill(o);
            return path;
        }

        /// <summary>
        /// Destroy is only allowed in play mode, where it is deferred to the end of the frame;
        /// outside play mode DestroyImmediate is used. A null argument does nothing.
        /// </summary>
        static void Kill(UnityEngine.Object o)
        {
            if (o == null) return;
            if (Application.isPlaying) UnityEngine.Object.Destroy(o); else UnityEngine.Object.DestroyImmediate(o);
        }

        /// ps1 0|1 - turns the PS1 shader effects off or on.
        public static string PS1(string on)
        {
            // The shader flag is the inverse of the argument: "0" sets _WL_NoPS1 to 1, and any
            // other value sets it to 0.
            Shader.SetGlobalFloat("_WL_NoPS1", on.Trim() == "0" ? 1f : 0f);
            return "ps1 " + on;
        }

        /// debugview N - shader debug view: 0 lit, 1 albedo, 2 normals,
        /// 3 surface UV lines.
        public static string DebugView(string v)
        {
            // The parsed number is set as the shader's debug view; HeadShots also uses 4 for
            // "clean".
            Shader.SetGlobalFloat("_WL_DebugView", float.Parse(v.Trim(), CultureInfo.InvariantCulture));
            return "debugview " + v;
        }

        /// lineup name[|mstage][|front|face|side|back|turn:NAME] - every character rendered side
        /// by side: front (default, 1800x760), face (close-up, 1800x420), side (-90), back (180),
        /// or turn (one character at 0/-90/180/-35, 1400x760).
        public static string Lineup(string arg)
        {
            string[] p = (arg ?? "").Split('|');
            // Blank or missing fields default to the name "lineup" and stage 0.
            string outName = p.Length > 0 && p[0].Trim().Length > 0 ? p[0].Trim() : "lineup";
            int mstage = p.Length > 1 && p[1].Trim().Length > 0 ? int.Parse(p[1].Trim()) : 0;
            // A missing third field means "front". A present but empty one gives "", which matches
            // no view and renders like front.
            string view = p.Length > 2 ? p[2].Trim() : "front";
            string[] assets = { "Edith", "EdithSit", "Walt", "WaltSit", "Dez", "Maren", "Girl", "Hollis", "Drowned", "Stranger" };
            // turn strip: one character, four headings in one frame.
            bool turn = view.StartsWith("turn:");
            float[] turns = null;
            // turn:NAME spawns that one asset four times at headings 0, -90, 180 and -35.
            if (turn) { var n = view.Substring(5); assets = new[] { n, n, n, n }; turns = new[] { 0f, -90f, 180f, -35f }; }
            var stage = new GameObject("Lineup").transform;
            var pos = new Vector3(0f, -300f, 0f);
            // Spacing is 0.5 for face, 0.78 for turn and 0.66 otherwise.
            float spacing = view == "face" ? 0.5f : turn ? 0.78f : 0.66f;
            int deg = view == "side" ? -90 : view == "back" ? 180 : 0;
            for (int i = 0; i < assets.Length; i++)
            {
                string asset = assets[i], loose = asset.Replace("Sit", "");
                var go = Library.Spawn("Char_" + asset, stage);
                // Centres the row on x = 0. With ten assets at 0.66, i = 0 sits at -4.5 × 0.66 =
                // -2.97 and i = 9 at +2.97. Seated assets are raised by 0.05.
                go.transform.position = pos + new Vector3((i - (assets.Length - 1) / 2f) * spacing, asset.EndsWith("Sit") ? 0.05f : 0f, 0f);
                // Turn mode uses each character's own heading; otherwise every character gets the
                // side or back heading, or 0.
                go.transform.rotation = Quaternion.Euler(0f, turn ? turns[i] : deg, 0f);
                Mutation.Apply(go, loose, mstage, 0f);
            }
            // Warm key, cool fill and a neutral back light.
            Vector3[] lOff = { new Vector3(-2.2f, 2.6f, 3.2f), new Vector3(3f, 1.4f, 2.4f), new Vector3(0f, 2.2f, -2.5f) };
            // Three shadowless point lights with range 14, offset from the stage centre.
            float[] lInt = { 2.6f, 1.1f, 1f };
            Color[] lCol = { new Color(1f, 0.96f, 0.9f), new Color(0.85f, 0.9f, 1f), Color.white };
            for (int i = 0; i < lOff.Length; i++)
            {
                var li = new GameObject("LineupLight").AddComponent<Light>();
                li.transform.SetParent(stage, false);
                li.transform.position = pos + lOff[i];
                li.type = LightType.Point; li.range = 14f; li.intensity = lInt[i];
                li.color = lCol[i]; li.shadows = LightShadows.None;
            }
            var camGo = new GameObject("LineupCam");
            camGo.transform.SetParent(stage, false);
            var cam = camGo.AddComponent<Camera>();
            bool face = view == "face";
            // The face view uses a 9-degree lens from 8.5 units at head height (1.45). Turn uses
            // 24 degrees from 4.6, and the other views 30 degrees from 6.2.
            cam.fieldOfView = face ? 9f : turn ? 24f : 30f;
            cam.transform.position = pos + (face ? new Vector3(0f, 1.45f, 8.5f) : turn ? new Vector3(0f, 0.95f, 4.6f) : new Vector3(0f, 0.92f, 6.2f));
            cam.transform.LookAt(pos + (face ? new Vector3(0f, 1.45f, 0f) : new Vector3(0f, 0.9f, 0f)));
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.27f, 0.26f, 0.21f);     // shade face orientation
            cam.cullingMask = 0x3FFFFFFF; cam.nearClipPlane = 0.1f; cam.farClipPlane = 30f;
            // Face is 1800x420, turn 1400x760 and the others 1800x760.
            int w = turn ? 1400 : 1800, h = face ? 420 : 760;
            var rt = new RenderTexture(w, h, 24);
            cam.targetTexture = rt;
            // Fog is disabled only around the single Render call and then restored.
            bool fogWas = RenderSettings.fog; RenderSettings.fog = false;      // fog off while rendering the lineup
            cam.Render();
            RenderSettings.fog = fogWas;
            var prevRT = RenderTexture.active;
            RenderTexture.active = rt;
            var tex = new Texture2D(w, h, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            tex.Apply();
            RenderTexture.active = prevRT;
            // The render texture is detached from the camera before it is released and destroyed.
            cam.targetTexture = null; rt.Release(); Kill(rt);
            string path = Path.Combine(ShotDir(), outName + ".png");
            File.WriteAllBytes(path, tex.EncodeToPNG());
            Kill(tex);
            // Destroying the stage removes every spawned character, light and the camera; no
            // meshes or materials are cloned here.
            Kill(stage.gameObject);
            return path;
        }

        public static GameState StateForNight(int n)
        {
            // Builds a fresh state for starting at night n, with each threshold adding to those
            // below it. For example, n = 3 gives supplies 6, planks 4, batteries 3, Edith as a
            // guest at stage 0, walt Refused, power off, the bridge down, door 2 and the linedead
            // flag.
            var s = new GameState { night = n, supplies = 6, planks = 4, batteries = 3 };
            if (n >= 2) s.AddGuest("Edith", 0);
            if (n >= 3) { s.walt = Fate.Refused; s.power = false; s.bridgeDown = true; s.door = 2; s.Set("linedead"); }
            if (n >= 4) s.dez = Fate.Helped;
            // From night 5 the door value 3 replaces the 2 set at night 3, and from night 6 it
            // becomes 4.
            if (n >= 5) { s.marenDeal = true; s.promisedAva = true; s.door = 3; }
            if (n >= 6) { s.towerFallen = true; s.window = 2; s.door = 4; }
            if (n >= 7) s.door = 4;
            return s;
        }
    }
}
