using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Waterline
{
    /// <summary>
    /// Owns the whole run: title, night loop, morning and endings. The flat's walls read GameState in
    /// NightLife and StateVisuals.
    /// </summary>
    public partial class GameDirector : MonoBehaviour
    {
        // Called before a new run rebuilds the flat: clears what the arrival left behind and puts the lift back.
        void ArrivalReset()
        {
            // Read before the reset. The lift doors are put back only when an arrival was under
            // way and their shut positions were recorded.
            bool wasBusy = arrivalStep != 0;
            arrivalStep = 0;
            edithPeeking = false;
            arrivalUnlock = false;
            if (edithAtDoor) Destroy(edithAtDoor);
            edithAtDoor = null;
            if (edithHallLight) edithHallLight.enabled = false;
            if (liftLight) liftLight.enabled = false;
            if (liftHum) liftHum.Stop();
            if (liftInside) { Destroy(liftInside.gameObject); liftInside = null; }
            if (liftOutside) { Destroy(liftOutside.gameObject); liftOutside = null; }
            // The door leaf goes back to closed.
            var leaf = World.T("Door_10A_Leaf");
            if (leaf) leaf.localRotation = Quaternion.identity;
            // The front door's number plate comes back.
            var frontDoor = World.T("FrontDoor");
            var num = frontDoor ? frontDoor.Find("DoorNumber") : null;
            if (num) num.gameObject.SetActive(true);
            if (wasBusy && liftDoorShut != null)
            {
                var dl = World.T("LiftDoorL"); var dr = World.T("LiftDoorR");
                // Index 0 holds the left door, index 1 the right.
                if (dl != null && dr != null) { dl.position = liftDoorShut[0]; dr.position = liftDoorShut[1]; }
                liftOpen = false;
                SetLiftCollider(true);
            }
        }

        // Starts a new run straight away, skipping the title.
        public string DebugArrival()
        {
            // Same start as NEW GAME on the title, without the menu and the fade.
            StopEverything();
            InMenu = false;
            Hud.I.SetCrosshair(true);
            StartCoroutine(GameLoop(new GameState(), true));
            return "arrival";
        }

        // Counts the nights from the third up to n that left a trail the day after.
        int DrainNights(int n)
        {
            int c = 0;
            // Example: n = 5 checks trailDay4, trailDay5 and trailDay6. Any n below 3 gives 0.
            for (int k = 3; k <= n; k++)
                if (state.Has("trailDay" + (k + 1))) c++;
            return c;
        }

        // A one-off fact rides on the state as a prefixed flag, so the procedural staging's flag list needed
        // no new shape. Null when it was never set.
        string FlagValue(string prefix)
        {
            // Returns the first flag with the prefix. The prefixes used end in a colon, so
            // "bathBody" and "bathBodyDay5" never match "bathBodyWho:".
            foreach (var fl in state.flags)
                if (fl.StartsWith(prefix)) return fl.Substring(prefix.Length);
            return null;
        }

        // The body the bath drain let up, on the day it came up. Null on any other day.
        string BathBodyToday
        {
            get
            {
                if (!state.Has("bathBodyDay" + state.night)) return null;
                return FlagValue("bathBodyWho:");
            }
        }

        bool BathBodyThere => bathBody != null;

        /// <summary>
        /// Only Edith takes her/she. Every other id, the stranger included, takes him/he.
        /// </summary>
        static string HerHim(string id) => id == "Edith" ? "her" : "him";
        static string SheHe(string id) => id == "Edith" ? "She" : "He";

        // After two drained nights, the next morning there is someone in the bath: Edith if she is still
        // registered, otherwise a random guest, otherwise a stranger. It happens only once.
        void MorningBath(List<string> lines, int n)
        {
            if (n < 4 || n > 6) return;                     // first on the fourth morning, last on the sixth
            if (state.Has("bathBody")) return;              // only once
            if (DrainNights(n) < 2) return;                 // two drained nights
            // The flags are keyed to day n + 1, so BathBodyToday finds the body only once
            // state.night reaches n + 1.
            BathBodyArrives(lines, n + 1);
        }

        void BathBodyArrives(List<string> lines, int day)
        {
            var victim = state.GetGuest("Edith");
            if (victim == null && state.guests.Count > 0)
                victim = state.guests[UnityEngine.Random.Range(0, state.guests.Count)];
            string dead = victim != null ? victim.id : "Stranger";
            int stage = victim != null ? Mathf.Max(1, victim.stage) : 1;
            state.Set("bathBody");
            state.Set("bathBodyDay" + day);
            state.Set("bathBodyWho:" + dead);
            state.Set("bathBodyStage:" + stage);
            // The seed lies in 1 to 99999.
            state.Set("bathBodySeed:" + UnityEngine.Random.Range(1, 100000));
            if (victim != null)
            {
                state.RemoveGuest(dead, Fate.Drowned);
                state.flags.Remove("quarantine:" + dead);
                lines.Add("NO SIGN OF " + dead.ToUpper() + " THIS MORNING. THE BATHROOM DOOR STANDS OPEN.");
            }
            else
                lines.Add("THE BATHROOM DOOR STANDS OPEN. WATER ALL ACROSS THE FLOOR.");
            lines.Add("THE BATH HAS FILLED TO THE RIM. {SOMETHING IS IN IT.}");
        }

        void BathBodySync(Phase p)
        {
            // The body shows only in the day phase on the day it came up. Every other phase lowers
            // the water and removes the body.
            string dead = p == Phase.Day ? BathBodyToday : null;
            BathWaterUp(dead != null);
            if (dead == null)
            {
                if (bathBody) Destroy(bathBody);
                bathBody = null;
                return;
            }
            // An existing body is kept, so its pose and looks stay the same for the whole day.
            if (bathBody) return;
            // Spawned once, from the stage and seed saved the morning it came up
            int.TryParse(FlagValue("bathBodyStage:"), out int stage);
            int.TryParse(FlagValue("bathBodySeed:"), out int seed);
            bathBody = SpawnBathBody(dead, stage, seed);
            bathLooks = 0;
        }

        // A body in a bath: the character at the stage it went in, or a disguised stranger when there is no
        // stranger asset, laid back in the tub
        static GameObject SpawnBathBody(string who, int stage, int seed)
        {
            // Without a stranger asset the Hollis model is used, recoloured from the seed.
            bool strangerKnown = who == "Stranger" && Library.Has("Char_Stranger");
            bool disguised = who == "Stranger" && !strangerKnown;
            string baseName = disguised ? "Hollis" : (strangerKnown ? "Stranger" : who);
            var go = Library.Spawn("Char_" + baseName);
            // Null when the asset is missing, and the caller then has no body.
            if (go == null) return null;
            go.name = "BathBody";
            // A stranger always shows at the first stage
            int age = who == "Stranger" ? 1 : (who == "Edith" || who == "Walt" ? stage : Mathf.Min(stage, 1));
            Mutation.Apply(go, baseName, age, 1f);
            if (disguised) Disguise(go, seed);
            // The body takes no collisions.
            foreach (var c in go.GetComponentsInChildren<Collider>(true)) c.enabled = false;
            // Lifts the arms by bathArm when it is set.
            if (Mathf.Abs(bathArm) > 0.01f)
                foreach (var a in new[] { "_ArmL", "_ArmR" })
                {
                    var arm = Mutation.Find(go.transform, a);
                    if (arm != null) arm.localRotation = arm.localRotation * Quaternion.Euler(bathArm, 0f, 0f);
                }
            var neck = Mutation.Find(go.transform, "_SockNeck");
            // A recline of 0 or more poses exactly that lean. DebugBathPose's default of -1 runs
            // the search below.
            if (bathRecline >= 0f)
            {
                PoseInBath(go, neck, bathRecline);   // an explicit recline, used for looking over poses
                return go;
            }
            // Otherwise lean back from 60 degrees until the lowest point clears 0.15, else lie at 84.
            float rec = 84f;
            // Tries leans from 60 to 84 in steps of 0.5, 49 poses, each measuring the bounds
            // again. The first lean whose lowest point is at or above 0.15 wins.
            for (float lean = 60f; lean <= 84f; lean += 0.5f)
                if (PoseInBath(go, neck, lean) >= 0.15f) { rec = lean; break; }
            PoseInBath(go, neck, rec);
            return go;
        }

        // Lays the standing character back in the tub with the neck at the bath-pose point, shrinking it when
        // it would reach past the tap. Returns the lowest point of the body.
        static float PoseInBath(GameObject go, Transform neck, float recline)
        {
            var t = go.transform;
            // Scale is reset on each call. The lean search poses the same body many times, and a
            // shrink from one try would otherwise carry into the next.
            t.localScale = Vector3.one;
            t.SetPositionAndRotation(Vector3.zero,
                Quaternion.Euler(0f, 90f, 0f) * Quaternion.Euler(-recline, 0f, 0f) * Quaternion.Euler(0f, 0f, bathRoll));
            var target = new Vector3(bathNeck.x, bathNeck.y, NightLife.BathWater.z);
            if (neck == null)
            {
                // No neck socket: place it by the body bounds instead
                var b0 = BodyBounds(go);
                t.position += new Vector3(BathHeadX - b0.min.x, BathFloorY - b0.min.y, target.z - b0.center.z);
                // Without a neck the floor height is returned, not a measured one.
                return BathFloorY;
            }
            t.position += target - neck.position;
            var b = BodyBounds(go);
            if (b.max.x > BathTapX)
            {
                // Shrinks the body so its far end stops at the tap, never below 0.6. Example: tap
                // at 4.0, neck at 3.46 and a body reaching 4.3 give 0.54 / 0.84 = 0.64. Scaling
                // moves the neck, so it is placed again.
                t.localScale = Vector3.one * Mathf.Max(0.6f, (BathTapX - target.x) / Mathf.Max(0.1f, b.max.x - target.x));
                t.position += target - neck.position;
                b = BodyBounds(go);
            }
            return b.min.y;
        }

        // Recolours cloth, hair and skin from one seed, so the same stranger looks the same every time, and
        // makes every material wet.
        static void Disguise(GameObject go, int seed)
        {
            // One System.Random per call, built from the seed. Cloth is drawn before hair;
            // changing that order changes how a stranger respawned from a saved seed looks.
            var r = new System.Random(seed);
            var cloth = StrangerCloth[r.Next(StrangerCloth.Length)];
            var hair = StrangerHair[r.Next(StrangerHair.Length)];
            var skin = new Color(0.86f, 0.90f, 0.95f);
            foreach (var ren in go.GetComponentsInChildren<Renderer>(true))
                for (int s = 0; s < ren.sharedMaterials.Length; s++)
                {
                    var mat = ren.sharedMaterials[s];
                    if (mat == null) continue;
                    string n = mat.name;
                    Color tint = n.StartsWith("WL_Cloth_") ? cloth
                        : n.StartsWith("WL_Hair") ? hair
                        : (n.StartsWith("WL_Head_") || n.StartsWith("WL_Skin_")) ? skin
                        : Color.white;
                    var mpb = new MaterialPropertyBlock();
                    mpb.SetColor("_BaseColor", tint);
                    mpb.SetFloat("_Wet", 1f);
                    // Set per material slot through a property block, so the shared materials
                    // themselves are left untouched. Materials matching no prefix get white.
                    ren.SetPropertyBlock(mpb, s);
                }
        }

        // "cmd:recline:roll:arm:neckX:neckY" sets the bath-pose values, respawns the body and reports its
        // bounds, scale, neck and lean. Only by hand.
        string DebugBathPose(string what)
        {
            string[] p = what.Split(':');
            float F(int i, float d) { return p.Length > i && float.TryParse(p[i], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : d; }
            // Field 0 is the command. A missing or unreadable field falls back to recline -1 (the
            // search), roll 11, arm 30 or neck (3.46, 0.61).
            bathRecline = F(1, -1f); bathRoll = F(2, 11f); bathArm = F(3, 30f);
            bathNeck = new Vector2(F(4, 3.46f), F(5, 0.61f));
            if (bathBody) Destroy(bathBody);
            bathBody = null;
            // The respawn shows only in the day phase with today's body set.
            BathBodySync(phase);
            var b = bathBody ? BodyBounds(bathBody) : new Bounds();
            var neck = bathBody ? Mutation.Find(bathBody.transform, "_SockNeck") : null;
            return "ok bathpose min" + b.min.ToString("F2") + " max" + b.max.ToString("F2") +
                " scale" + (bathBody ? bathBody.transform.localScale.x.ToString("F2") : "-") +
                " neck" + (neck ? neck.position.ToString("F2") : "-") +
                " lean" + (bathBody ? (90f - Vector3.Angle(bathBody.transform.up, Vector3.up)).ToString("F1") : "-");
        }

        // Raises the bath water while a body is in it and lowers it otherwise. Instant.
        void BathWaterUp(bool up)
        {
            // The original position and scale are cached on first use. When BathWater is missing,
            // the next call tries again.
            if (bathWaterT == null)
            {
                bathWaterT = World.T("BathWater");
                if (bathWaterT == null) return;
                bathWater0 = bathWaterT.position;
                bathWaterScale0 = bathWaterT.localScale;
            }
            // This guard stops the 0.14 rise and the 1.1 scale from being applied twice.
            if (bathWaterUp == up) return;
            bathWaterUp = up;
            bathWaterT.position = bathWater0 + (up ? Vector3.up * 0.14f : Vector3.zero);
            bathWaterT.localScale = up ? bathWaterScale0 * 1.1f : bathWaterScale0;
        }

        // The body's bounds over its enabled renderers, skipping the mutation overlay ("MUT_") objects.
        static Bounds BodyBounds(GameObject go)
        {
            // When no enabled renderer lies outside the overlays, this zero-size box at the pivot
            // is returned.
            var b = new Bounds(go.transform.position, Vector3.zero);
            bool any = false;
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (!r.enabled) continue;
                bool overlay = false;
                for (var p = r.transform; p != null && p != go.transform; p = p.parent)
                    if (p.name.StartsWith("MUT_")) { overlay = true; break; }
                if (overlay) continue;
                if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
            }
            return b;
        }

        // ---- Theo finding him ----

        // Where Theo has to look to find the body.
        Vector3 BathBodyCenter => bathBody != null ? BodyBounds(bathBody).center : NightLife.BathWater;

        // The morning a body is in the tub: a drip, a line from Theo, then the watch for him finding it.
        IEnumerator BathBodyMorning()
        {
            string dead = BathBodyToday;
            if (dead == null) yield break;
            Sfx.At("water_drip", BathTap, 0.5f, 1f, false, 10f);
            if (dead == "Stranger")
                yield return Muse("THEO", "Water all over the bathroom floor. It's coming from the {bath}.");
            else
                yield return Muse("THEO", dead + "? ..." + dead + ", where are you? {The bathroom door's open.}");
            UpdateHud();
            // Stopped first, so only one watch runs at a time.
            if (bathWatch != null) StopCoroutine(bathWatch);
            bathWatch = StartCoroutine(BathBodyWatch(state.night));
        }

        // While the body is up: a drip now and then, and once Theo looks at it close enough with nothing in
        // between, he finds it.
        IEnumerator BathBodyWatch(int day)
        {
            float nextDrip = 0f;
            // Ends when the day phase ends, the night number changes or the body is gone. The
            // drips go on after the body is found.
            while (phase == Phase.Day && state.night == day && bathBody != null)
            {
                if (Time.time > nextDrip)
                {
                    nextDrip = Time.time + UnityEngine.Random.Range(2.5f, 4.5f);
                    Sfx.At("water_drip", BathTap + Vector3.down * 0.35f, 0.35f, UnityEngine.Random.Range(0.9f, 1.1f), false, 8f);
                }
                // Only while nothing else holds the player: no input block, no choice open and no
                // door talk.
                if (!state.Has("bathBodySeen") && !InputBlocked && !Hud.I.Choosing && !InDoorTalk)
                {
                    var cam = PlayerController.I.cam.transform;
                    var atBody = BathBodyCenter;
                    var toBody = atBody - cam.position;
                    var lookAt = atBody + Vector3.up * 0.3f;
                    // Found when Theo is within 3.4 of the body and within 28 degrees of its
                    // direction. Nothing on layers 0 to 30 may lie on the line to 0.3 above the
                    // body's centre; triggers are ignored. The line stops 0.45 short of that
                    // point.
                    if (toBody.magnitude < 3.4f && Vector3.Angle(cam.forward, toBody) < 28f
                        && !Physics.Linecast(cam.position, lookAt - (lookAt - cam.position).normalized * 0.45f,
                            int.MaxValue, QueryTriggerInteraction.Ignore))
                        yield return BathBodyFound();
                }
                yield return null;
            }
            bathWatch = null;
        }

        // Fires once: the scare and Theo's lines on finding who is in the bath.
        IEnumerator BathBodyFound()
        {
            if (state.Has("bathBodySeen")) yield break;
            // Set before anything is said, so neither the watch nor BathBodyUse can start it a
            // second time.
            state.Set("bathBodySeen");
            UpdateHud();
            string who = FlagValue("bathBodyWho:");
            Sfx.Play("scare_stab", 0.9f, 1f, true);
            PlayerController.I.Shake(0.25f, 0.2f);
            if (who == "Stranger")
            {
                yield return Hud.I.Say("THEO", "Who— {who is that?}");
                yield return Hud.I.Say("THEO", "I don't know him. I've never seen him in the building. The door's boarded. {Nobody came in.}");
                yield return Hud.I.Say("THEO", "Lying back in my bath like he lives here. {He came up the drain.} Two nights I left it open.");
            }
            else
            {
                yield return Hud.I.Say("THEO", who + ". {" + who + "!}");
                yield return Hud.I.Say("THEO", "Cold. Lying back in the water like " + SheHe(who).ToLower() + "'s just having a bath. {"
                    + (who == "Edith" ? "Her" : "His") + " eyes are open.}");
                yield return Hud.I.Say("THEO", "Two nights I left that drain open. {Two nights.}");
            }
        }

        // Using the body: the first time finds it, after that Theo's two lines alternate.
        string BathBodyPrompt()
        {
            string dead = BathBodyToday;
            return dead != null && dead != "Stranger" ? "Look at " + dead : "Look at the body";
        }

        IEnumerator BathBodyUse()
        {
            if (!state.Has("bathBodySeen")) { yield return BathBodyFound(); yield break; }
            string dead = FlagValue("bathBodyWho:");
            // bathLooks is reset on each spawn, so the first use after finding the body gives the
            // first line.
            int look = bathLooks++;
            if (dead == "Stranger")
                yield return Hud.I.Say("THEO", look % 2 == 0
                    ? "I can't touch him. I can't put my hand in that water."
                    : "His skin's gone soft and grey. He's been in water a long time. {Longer than one night.}");
            else
                yield return Hud.I.Say("THEO", look % 2 == 0
                    ? "I tried to lift " + HerHim(dead) + " out. " + SheHe(dead) + "'s so heavy. {Like " + SheHe(dead).ToLower() + "'s full of water.}"
                    : "I'm sorry, " + dead + ". I should have plugged it.");
        }

        // What the other tenants say about the body in the bath.
        string BathTalk(string id, string dead)
        {
            if (dead == "Stranger")
                return id switch
                {
                    "Walt" => "Who is he, Theo? ...No. Don't tell me. I don't want to know.",
                    "Dez" => "He's not from this building. Look at his hands. {He's been in the water for months.}",
                    _ => "I won't go in there. Not even to wash.",
                };
            return id switch
            {
                "Walt" => "I heard water running in the night. I thought it was you. ...I should've got up.",
                "Dez" => dead + " kept saying the pipes were talking. I told " + HerHim(dead) + " to go back to sleep.",
                _ => "Poor " + dead + ".",
            };
        }

        // ---- Night: the bath goes empty ----
        // The night after, when Theo looks at the bath from close by, it is empty and he says so, once.
        IEnumerator BathEmptyAtNight(int n)
        {
            bathEmptySaid = false;
            string who = FlagValue("bathBodyWho:");
            while (phase == Phase.Night && state.night == n)
            {
                var cam = PlayerController.I.cam.transform;
                var atBody = NightLife.BathWater;
                var toBody = atBody - cam.position;
                // There is no line-of-sight test here, unlike the morning: being within 3.2 and 25
                // degrees is enough.
                if (!InputBlocked && !InDoorTalk && !visitorWaiting && toBody.magnitude < 3.2f && Vector3.Angle(cam.forward, toBody) < 25f)
                {
                    Sfx.At("water_drip", BathTap + Vector3.down * 0.35f, 0.5f, 0.85f, false, 8f);
                    yield return Hud.I.Say("THEO", who == "Stranger"
                        ? "He's gone. The bath's empty. {He went back the way he came.}"
                        : "The bath's empty. {Where's " + SheHe(who).ToLower() + " gone?}");
                    yield return Hud.I.Say("THEO", "The water isn't even moving.");
                    bathEmptySaid = true;
                    yield break;
                }
                yield return null;
            }
        }

        // Debug: runs the morning, then the next night.
        IEnumerator DebugMorningRun()
        {
            yield return Morning();
            state.night++;
            yield return GameLoop(state, false);
        }

        // Debug: forces the bath body, either the empty bath tonight or a fresh body this morning.
        string DebugBathBody(bool night)
        {
            if (night)
            {
                // Keeps whoever came up before; with nobody set it is the stranger.
                if (FlagValue("bathBodyWho:") == null) state.Set("bathBodyWho:Stranger");
                state.Set("bathBodyDay" + state.night);
                StartCoroutine(BathEmptyAtNight(state.night));
                return "ok bathnight";
            }
            if (bathBody) Destroy(bathBody);
            bathBody = null;
            // The list is copied first, because removing from a list while iterating it would
            // throw. Every bathBody flag goes, "bathBodySeen" included, so the body can be found
            // again.
            foreach (string f in new List<string>(state.flags))
                if (f.StartsWith("bathBody")) state.flags.Remove(f);
            var said = new List<string>();
            // Uses tonight's number, not n + 1 as the morning does, so BathBodyToday matches at
            // once.
            BathBodyArrives(said, state.night);
            if (StateVisuals.I) StateVisuals.I.Apply(state);
            BathBodySync(phase);
            StartCoroutine(BathBodyMorning());
            var b = bathBody ? BodyBounds(bathBody) : new Bounds();
            return "ok bathbody " + FlagValue("bathBodyWho:") + " min" + b.min.ToString("F2") + " max" + b.max.ToString("F2") +
                " scale" + (bathBody ? bathBody.transform.localScale.x.ToString("F2") : "-");
        }

        // The game's start: the scene held the root object with the Library and the director on it.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Launch()
        {
            var game = new GameObject("Game");
            // The prefabs are set before the director is added, because AddComponent runs the
            // director's Awake, and with it WorldSetup.Build, straight away.
            game.AddComponent<Library>().prefabs = Resources.LoadAll<GameObject>("Library");
            game.AddComponent<GameDirector>();
        }

        void Awake()
        {
            I = this;
            Application.targetFrameRate = 60;
            WorldSetup.Build(gameObject);
        }

        void Start()
        {
            StartCoroutine(Boot());
        }

        // One frame in: index the world, show dusk, then either jump to a debug night or go through the
        // splash to the title.
        IEnumerator Boot()
        {
            // Waits one frame, so the other components' Start has run before the world is indexed.
            yield return null;
            World.Index();
            state = new GameState();
            ApplyWorld(Phase.Dusk);
            if (DebugHooks.AutoStartNight > 0)
            {
                int n = DebugHooks.AutoStartNight;
                // Cleared once read, so it starts only one night.
                DebugHooks.AutoStartNight = 0;
                StartCoroutine(GameLoop(DebugHooks.StateForNight(n), false));
                yield break;
            }
            // The splash is skipped while ReelCapture is active.
            if (!ReelCapture.Active)
                yield return StudioSplash.Play();
            StartCoroutine(TitleScreen());
        }

        // Sets the flat, the weather and the sound to the state for the given phase.
        public void ApplyWorld(Phase p)
        {
            phase = p;
            if (StateVisuals.I) StateVisuals.I.Apply(state);
            if (NightLife.I) NightLife.I.Apply(state, p);
            BathBodySync(p);
            if (TV.I && TV.I.IsOn) TV.I.Off();
            RadioOff(false);
            if (corridor) corridor.Apply(state, true);
            LiftLeavesForNight(state.night);
            if (WindowView.I && p != Phase.Epilogue) WindowView.I.SetNight(state);
            if (RescueBoat.I) RescueBoat.I.SetMode(RescueBoat.Mode.Hidden);
            if (Atmos.I)
            {
                Atmos.I.Apply(p, state);
                Atmos.I.SetPower(state.power && p != Phase.Epilogue);
                // The storm runs on nights 2 to 7. Its rate and the rain rise each night: night 4
                // gives a rate of 1.5 and rain of 0.81. Rain is full from night 7, where 1.08 is
                // clamped to 1.
                Atmos.I.storm = state.night >= 2 && state.night <= 7;
                Atmos.I.stormRate = 0.5f + state.night * 0.25f;
                Atmos.I.SetRainAmount(p == Phase.Epilogue ? 0f : Mathf.Clamp01(0.45f + state.night * 0.09f));
            }
            if (Sfx.I)
            {
                float rain = p == Phase.Epilogue ? 0f
                    : state.night <= 1 ? 1f
                    : state.night <= 4 ? 2f
                    : state.night <= 6 ? 3f
                    : 3.6f;
                // A broken window keeps the rain sound at its loudest level whatever the night.
                if (state.windowBroken && p != Phase.Epilogue) rain = Mathf.Max(rain, 3.6f);
                Sfx.I.SetRain(rain);
                Sfx.I.SetGlass(state.windowBroken ? 0f : 0.5f);
                // From night 6 the drone is 0.35 in every phase but the epilogue. On nights 4 and
                // 5 it is 0.15, and only at night.
                Sfx.I.SetDrone(state.night >= 6 && p != Phase.Epilogue ? 0.35f
                    : state.night >= 4 && p == Phase.Night ? 0.15f
                    : 0f);
                Sfx.I.SetSong(0f);
                // Rises from 0.72 on night 3 to 0.82 on night 7; night 5 gives 0.77.
                Sfx.I.SetStreetSong(state.night >= 3 && state.night <= 7 && p != Phase.Epilogue
                    ? Mathf.Lerp(0.72f, 0.82f, Mathf.InverseLerp(3f, 7f, state.night))
                    : 0f);
                Sfx.I.SetFlow(0f);
                Sfx.I.SetClock(p == Phase.Day ? 0.12f : 0.05f);
            }
            foreach (var m in WorldSetup.rainMats)
                if (m) m.SetFloat("_Amount", p == Phase.Epilogue ? 0f : 1f);
            if (StateVisuals.I) StateVisuals.I.SetSeep(0f);
            var door = World.T("FrontDoor");
            // Every phase starts with the front door closed and a dry floor.
            if (door) door.localRotation = Quaternion.identity;
            if (PlayerController.I) PlayerController.I.wetFloor = false;
            UpdateHud();
        }

        // The status line: how long it has rained, the power, the floor.
        public void UpdateHud()
        {
            if (Hud.I == null || state == null) return;
            if (!InGame)
            {
                Hud.I.SetStatus("");
                return;
            }
            // From night 8 the rain line changes and the power reading is dropped.
            string rain = state.night >= 8
                ? Loc.T("IT STOPPED RAINING")
                : Loc.F("IT HAS BEEN RAINING: {0}", GameState.RainLabel(state.night));
            string power = state.night >= 8 ? "" : "   " + Loc.T(state.power ? "POWER: ON" : "POWER: OUT");
            Hud.I.SetStatus(rain + power + "   " + Loc.T("FLOOR 10"));
        }

        void Update()
        {
            // Render scale follows the window height, so the image stays the same coarse size.
            if (Screen.height != lastScreenH)
            {
                lastScreenH = Screen.height;
                var urp = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
                if (urp != null)
                    urp.renderScale = Mathf.Clamp(400f / Mathf.Max(200, Screen.height), 0.25f, 1f);
            }
            var kb = Dev.Kb;
            if (kb != null && kb.escapeKey.wasPressedThisFrame && InGame && !InMenu && !paused)
                StartCoroutine(PauseMenu());
            if (kb != null && kb.f11Key.wasPressedThisFrame)
                Screen.fullScreen = !Screen.fullScreen;
            if (InGame && Time.frameCount % 15 == 0) UpdateHud();
            TrackObjective();
        }

        void TrackObjective()
        {
            if (Hud.I == null || state == null) return;
            if (!InGame)
            {
                Hud.I.ObjectiveVisible = false;
                Hud.I.SetObjective(null);
                return;
            }
            Hud.I.ObjectiveVisible = !InMenu && !InputBlocked && !InDoorTalk && (phase == Phase.Day || phase == Phase.Night);
            // Refreshed every 5 frames normally, but every frame while input is blocked.
            if (Time.frameCount % 5 == 0 || InputBlocked)
                Hud.I.SetObjective(Objective(false));
        }

        // The title menu over the dusk flat: new game, continue when there is a save, language, quit.
        IEnumerator TitleScreen()
        {
            InGame = false;
            InMenu = true;
            Sfx.I.SetEndingFade(1f);
            Hud.I.ClearAll();
            Hud.I.SetCrosshair(false);
            state = new GameState();
            ApplyWorld(Phase.Dusk);
            WindowView.I.SetWater(-29.4f);
            PlayerController.I.Teleport(new Vector3(-1.75f, 0.05f, 3.2f), 10f, 12f);
            Sfx.I.SetRain(1.6f);
            yield return Hud.I.Fade(0.35f, 2f);
            bool hasSave = PlayerPrefs.HasKey(SaveKey);
            var opts = new List<string> { "NEW GAME" };
            if (hasSave) opts.Add("CONTINUE");
            // Recorded before the language entry is added, so it points at that entry whether or
            // not CONTINUE is there.
            int langAt = opts.Count;
            opts.Add(Loc.MenuLabel);
            opts.Add("QUIT");
            int choice = 0;
            int selected = 0;
            string pick;
            while (true)
            {
                // The label is rewritten on each pass, because Loc.Next changes the language
                // between menus.
                opts[langAt] = Loc.MenuLabel;
                yield return Hud.I.Menu("Waterline", Demo.On ? "DEMO" : "", opts, c => { choice = c; }, true, selected);
                pick = opts[choice];
                if (choice != langAt) break;
                // The language entry cycles the language and reopens the menu on it
                Loc.Next();
                selected = langAt;
            }
            if (pick == "QUIT")
            {
                Application.Quit();
                yield break;
            }
            yield return Hud.I.Fade(1f, 1.2f);
            InMenu = false;
            Hud.I.SetCrosshair(true);
            // Continue passes false and falls back to a fresh state when the save yields null. A
            // new game passes true, as DebugArrival does.
            if (pick == "CONTINUE")
            {
                var saved = JsonUtility.FromJson<GameState>(PlayerPrefs.GetString(SaveKey));
                StartCoroutine(GameLoop(saved ?? new GameState(), false));
            }
            else
                StartCoroutine(GameLoop(new GameState(), true));
        }
    }
}
