/*
 * Runs the scenery outside a window across numbered nights, and pushes a rising flood through it.
 * Init caches the scene objects and their rest poses once, and SetNight, PlayEvent and SetEpilogue
 * each call it before doing anything. Update waits until Init has finished. waterY is the shared
 * water height: SetWater writes it and moves the flood, and the per-frame bobbing, the sweeps, the
 * sinks, the undertow glimpses and the deck splashes all read it. SetNight restores the objects
 * from a GameState, and PlayEvent then plays that night's scripted sequence, changing the same
 * GameState as it goes. StopEvents cancels coroutines started on this component, and it runs on
 * reset, on disable and in the epilogue.
 */
using UnityEngine;
using System.Collections;

namespace Waterline
{
    public class WindowView : MonoBehaviour
    {
        /// <summary>
        /// Awake sets this, so with more than one instance the last one to wake wins.
        /// </summary>
        public static WindowView I;
        /// <summary>
        /// Used only by SetFinalRise, which checks it for null.
        /// </summary>
        [System.NonSerialized] public CorridorDecay corridor;
        /// <summary>
        /// Starting height only; SetWater keeps this field and the flood's y equal from then on.
        /// </summary>
        public float waterY = -29f;
        Transform deckMid, cablesMain, tower, flood, undertow, spout, wave, kayak, rowboat, car;
        /// <summary>
        /// Rest poses, captured once in Init before anything moves. SetNight restores the deck and
        /// tower from them, and Update offsets the boats and car from them every frame.
        /// </summary>
        Vector3 deckPos0, towerPos0, spoutPos0, wavePos0, kayak0, rowboat0, car0;
        /// <summary>
        /// rowboatRot0 starts as identity rather than the default quaternion, because SetNight and
        /// Update multiply by it.
        /// </summary>
        Quaternion deckRot0, towerRot0, rowboatRot0 = Quaternion.identity;
        /// <summary>
        /// t is the total scaled time since Init, and all per-frame bobbing and drifting is
        /// computed from it.
        /// </summary>
        int night; bool ready; float t;
        /// <summary>
        /// Once a flag is set, Update stops driving that object so Sweep and Sink can move it.
        /// SetNight clears both flags.
        /// </summary>
        bool carSwept, boatSwept;
        UndertowSurface undertowSurface;
        BridgeSplash bridgeSplash;

        void Awake() { I = this; }

        void Init()
        {
            // Guarded by ready so that repeated calls from SetNight, PlayEvent and SetEpilogue
            // keep the first captured rest poses.
            if (ready) return;

            deckMid  = World.T("Bridge_DeckMid");
            cablesMain = World.T("Bridge_CablesMain");
            tower    = World.T("TowerFall");
            undertow = World.T("Undertow");
            spout    = World.T("Waterspout");
            wave     = World.T("Wave");
            kayak    = World.T("Kayak");
            rowboat  = World.T("Rowboat");
            car      = World.T("FloatCar");
            // The flood can be missing; SetWater and SetNearEdge both check for that before moving
            // it.
            flood    = WorldSetup.flood ? WorldSetup.flood.transform : null;

            if (deckMid) { deckPos0 = deckMid.position; deckRot0 = deckMid.rotation; }
            if (tower) { towerPos0 = tower.position; towerRot0 = tower.rotation; }
            Act(undertow, false);
            undertowSurface = new UndertowSurface(transform);
            bridgeSplash = new BridgeSplash(transform);
            if (spout) spoutPos0 = spout.position;
            if (wave) wavePos0 = wave.position;
            if (kayak) kayak0 = kayak.position;
            if (rowboat) { rowboat0 = rowboat.position; rowboatRot0 = rowboat.rotation; }
            if (car) car0 = car.position;

            if (wave)
            {
                Renderer rr = wave.GetComponent<Renderer>();
                Material m = Library.Mat("WL_Spout");
                // Every material slot gets the same material. The edited array is assigned back
                // because editing the array returned by sharedMaterials does not change the
                // renderer.
                if (rr && m) { Material[] mm = rr.sharedMaterials; for (int i = 0; i < mm.Length; i++) mm[i] = m; rr.sharedMaterials = mm; }
            }
            ready = true;
            HideUndertow();              // start hidden — glimpses reveal it
        }
        /// <summary>
        /// Maps a night to the water height its event ends at. Any n outside 1 to 7, such as 0 or
        /// 8, falls to the lowest value, -30.5. For example, Level(4) is -15.4.
        /// </summary>
        public static float Level(int n)
        {
            switch (n)
            {
                case 1: return -29.0f;  case 2: return -27.0f;  case 3: return -24.4f;
                case 4: return -15.4f;  case 5: return -9.4f;   case 6: return -3.4f;
                case 7: return -1.6f;   default: return -30.5f;
            }
        }
        /// <summary>
        /// Null transforms are ignored, and SetActive is called only when the state actually
        /// changes.
        /// </summary>
        static void Act(Transform tr, bool on) { if (tr && tr.gameObject.activeSelf != on) tr.gameObject.SetActive(on); }
        /// <summary>
        /// Moves only the flood's z, to 475 beyond the given edge; for example, z = 10 puts the
        /// flood at z = 485.
        /// </summary>
        public void SetNearEdge(float z) { if (flood) flood.position = new Vector3(flood.position.x, flood.position.y, z + 475f); }
        /// <summary>
        /// Moves only the flood's y, so its x and z placement set elsewhere are kept.
        /// </summary>
        public void SetWater(float y) { waterY = y; if (flood) flood.position = new Vector3(flood.position.x, y, flood.position.z); }

        public void SetNight(GameState s)
        {
            Init(); night = s.night;
            StopEvents();                // stops running coroutines, wave audio and the undertow
            // Each night starts at the level the previous night's event ended at. Night 5 starts
            // at Level(4), which is -15.4. Nights 0, 1 and 2 all start at Level(1) through
            // Mathf.Max, and nights 8 and up use the lowest default level.
            SetWater(night >= 8 ? Level(8) : Level(Mathf.Max(1, night - 1)));
            // Night 1 starts just below Level(1), so its event's Water coroutine has a small rise
            // to play.
            if (night == 1) SetWater(-29.6f);

            // The deck's pose is reset even while it is hidden, because DeckFall leaves it dropped
            // and tilted.
            Act(deckMid, !s.bridgeDown);
            Act(cablesMain, !s.bridgeDown);
            if (deckMid) { deckMid.position = deckPos0; deckMid.rotation = deckRot0; }
            Act(tower, !s.towerFallen);
            if (tower) { tower.position = towerPos0; tower.rotation = towerRot0; }
            Act(spout, false); Act(wave, false);
            Act(kayak, night == 3);
            // Cleared before the car is shown again, so Update resumes driving it.
            carSwept = boatSwept = false;
            Act(car, night == 4);
            if (StreetLife.I) StreetLife.I.Apply(s);
            // rowboat visible nights 3 through 6, then it's gone
            Act(rowboat, night >= 3 && night <= 6);
            // Only the rotation needs resetting, because Update recomputes the rowboat's position
            // from rowboat0 every frame.
            if (rowboat) rowboat.rotation = rowboatRot0;
            HideUndertow();  // undertow only shows during its scripted glimpses
        }

        void Update()
        {
            if (!ready) return;
            // Runs every frame with the current water height, so splashes follow the water as it
            // rises.
            bridgeSplash?.Tick(Time.deltaTime, waterY);
            t += Time.deltaTime;
            // A shared swell with amplitude 0.12 and a period of about 4.8 s, scaled down for the
            // car and rowboat.
            float bob = Mathf.Sin(t * 1.3f) * 0.12f;
            if (kayak && kayak.gameObject.activeSelf)
                kayak.position = new Vector3(Mathf.Repeat(kayak0.x - 60f + t * 1.6f, 160f) - 80f, waterY + bob, kayak0.z);
            // The car wanders slowly around car0 + (5, 30) in x and z, and sits 0.45 below the
            // surface.
            if (car && car.gameObject.activeSelf && !carSwept)
                car.position = new Vector3(car0.x + 5f + Mathf.Sin(t * .05f) * 25f, waterY - 0.45f + bob * .5f, car0.z + 30f + Mathf.Sin(t * .07f) * 4f);
            if (car && !carSwept)
                car.rotation = Quaternion.Euler(Mathf.Sin(t * .8f) * 3f, t * 2f, Mathf.Sin(t * .6f) * 4f);
            if (rowboat && rowboat.gameObject.activeSelf && !boatSwept)
            {
                rowboat.position = new Vector3(rowboat0.x - 30f + Mathf.PingPong(t * 0.9f, 70f), waterY + bob * .7f, rowboat0.z - 20f);
                rowboat.rotation = rowboatRot0 * Quaternion.Euler(Mathf.Sin(t * 1.1f) * 2f, 0, Mathf.Sin(t * 1.3f + .7f) * 3f);
            }
            // Spins at 70 degrees per second around the vertical axis.
            if (spout && spout.gameObject.activeSelf) spout.rotation = Quaternion.Euler(0, t * 70f, 0);
        }

        void HideUndertow()
        {
            Act(undertow, false);
            undertowSurface?.Hide();
            // Glimpses light the eye glow, so hiding the undertow also turns it off.
            if (Atmos.I) Atmos.I.eyeGlow = 0f;
        }

        public void StopEvents()
        {
            // StopAllCoroutines stops only the coroutines started on this component. PlayEvent
            // keeps running if the caller started it on another component.
            StopAllCoroutines(); Sfx.StopWave(); HideUndertow();
            bridgeSplash?.Hide();
        }
        /// <summary>
        /// Ensures the wave audio, undertow and splash do not stay on when the component is
        /// disabled.
        /// </summary>
        void OnDisable() { StopEvents(); }
        void OnDestroy()
        {
            undertowSurface?.Dispose();
            bridgeSplash?.Dispose();
        }

        IEnumerator UndertowGlimpse(bool close)
        {
            // Yielding null for a whole second of elapsed time each frame means shown advances
            // with Time.deltaTime. The glimpse lasts UndertowSurface.Duration seconds and then
            // hides itself.
            if (undertowSurface == null) yield break;
            float shown = 0f;
            while (shown < UndertowSurface.Duration)
            {
                undertowSurface.Sample(shown, waterY, close);
                shown += Time.deltaTime;
                yield return null;
            }
            HideUndertow();
        }
        /// <summary>
        /// An object is caught once the wave front comes within 6 units in front of it. It is then
        /// held 5 units ahead of the front, eased toward the crest height and tumbled. For example,
        /// a car at z = 30 is caught when the front reaches 36, and with the front at 34 it is
        /// pushed to z = 29.
        /// </summary>
        void Sweep(Transform o, ref bool swept, float front, float crest)
        {
            if (!o || !o.gameObject.activeSelf) return;
            if (!swept && front <= o.position.z + 6f) swept = true;
            if (!swept) return;
            float dt = Time.deltaTime;
            // The wave travels toward lower z, so Min only ever pushes the object forward ahead of
            // the front.
            Vector3 p = o.position; p.z = Mathf.Min(p.z, front - 5f);
            p.y = Mathf.Lerp(p.y, crest, dt * 2.5f);
            o.position = p;
            o.Rotate(new Vector3(55f, 20f, 35f) * dt, Space.World);
        }
        /// <summary>
        /// Sets the swept flag first so Update lets go. It then drops the object to 6 below the
        /// water over 1.6 s, keeping the starting x and z, and finally deactivates it. An object
        /// that is inactive or missing is left untouched.
        /// </summary>
        IEnumerator Sink(Transform o)
        {
            if (!o || !o.gameObject.activeSelf) yield break;
            if (o == car) carSwept = true; else if (o == rowboat) boatSwept = true;
            float e = 0f; Vector3 from = o.position;
            while (e < 1.6f)
            {
                e += Time.deltaTime;
                o.position = new Vector3(from.x, Mathf.Lerp(from.y, waterY - 6f, e / 1.6f), from.z);
                o.Rotate(new Vector3(30f, 0, 20f) * Time.deltaTime, Space.World);
                yield return null;
            }
            Act(o, false);
        }
        /// <summary>
        /// Eases from whatever waterY is at start to the target with SmoothStep, then snaps to the
        /// exact target. A dur of 0 or less jumps straight to the target.
        /// </summary>
        IEnumerator Water(float to, float dur)
        {
            float from = waterY, e = 0f;
            while (e < dur) { e += Time.deltaTime; SetWater(Mathf.Lerp(from, to, Mathf.SmoothStep(0, 1, e / dur))); yield return null; }
            SetWater(to);
        }
        /// <summary>
        /// Counts scaled Time.deltaTime, so the time scale stretches or shortens the wait.
        /// </summary>
        static IEnumerator Wait(float s) { float e = 0f; while (e < s) { e += Time.deltaTime; yield return null; } }
        /// <summary>
        /// Waits on the LookAt coroutine if there is a player; otherwise it finishes at once.
        /// </summary>
        IEnumerator Look(Vector3 p, float dur) { if (PlayerController.I != null) yield return PlayerController.I.LookAt(p, dur); }

        /// <summary>
        /// Plays one scripted sequence per night from 1 to 7, and any other night does nothing.
        /// Dialogue and looks run one after another, while water rises and parallel looks are
        /// started on this component. As it goes, it writes bridgeDown, power, towerFallen,
        /// windowBroken, window and supplies into the given GameState.
        /// </summary>
        public IEnumerator PlayEvent(GameState s, GameDirector gd)
        {
            Init();
            int night = s.night;
            Hud hud = Hud.I;

            switch (night)
            {
                case 1:
                    StartCoroutine(Water(Level(1), 12f));
                    if (StreetLife.I) StreetLife.I.StartCoroutine(StreetLife.I.Geysers(16f));
                    yield return Look(new Vector3(-6f, -27f, 15f), 2.2f);
                    yield return hud.Say("THEO", "Look at them run. Everybody down there is soaked.");
                    yield return Look(new Vector3(-25f, -27f, 20.7f), 2.0f);
                    yield return hud.Say("THEO", "The storm drains are spitting the water {back up}.");
                    yield return Look(new Vector3(40f, -18f, 130f), 3.0f);
                    yield return hud.Say("THEO", "And the river's high. It'll go down by morning. It always does.");
                    break;

                case 2:
                    yield return Look(new Vector3(75f, 5f, 150f), 2.5f);
                    yield return hud.Say("THEO", "The bridge is still lit. Jen's building is right on the other side.");
                    yield return Wait(1.2f);
                    Sfx.Play("lightning_crack", 1f, 1f, true);
                    StartCoroutine(Atmos.I.Lightning(0.15f, "thunder_close"));
                    if (PlayerController.I) PlayerController.I.Shake(0.6f, 0.6f);
                    yield return Wait(0.6f);
                    Act(cablesMain, false);
                    Sfx.Play("bridge_fall", 1f, 1f, true);
                    yield return DeckFall();
                    // Set only after the fall has played, so later nights' SetNight keeps the deck
                    // and cables hidden.
                    s.bridgeDown = true;
                    StartCoroutine(Water(Level(2), 6f));
                    yield return hud.Say("THEO", "No. No, no, no. That was the {bridge}.");
                    // lights flicker out
                    yield return Wait(0.8f);
                    // Alternates off, on, off, on, with waits of 0.12, 0.17, 0.22 and 0.27 s,
                    // about 0.78 s in total, before the power is forced off for good.
                    for (int i = 0; i < 4; i++)
                    {
                        Atmos.I.SetPower(i % 2 == 1);
                        Atmos.I.cityLights = i % 2 == 1 ? 0.9f : 0.15f;
                        yield return Wait(0.12f + i * 0.05f);
                    }
                    Atmos.I.SetPower(false); s.power = false; Atmos.I.cityLights = 0.07f;
                    Sfx.Play("phone_dead", 0.3f, 0.7f, true);
                    yield return hud.Say("THEO", "...and there goes the power.");
                    break;

                case 3:
                    StartCoroutine(Water(Level(3), 8f));
                    yield return Look(new Vector3(-20f, -25f, 14f), 2f);
                    yield return hud.Say("THEO", "The cars from the curb. They're floating down River Street like bath toys.");
                    yield return Look(new Vector3(0f, -24f, 100f), 2.5f);
                    yield return hud.Say("THEO", "And someone's {kayaking} past the pharmacy.");
                    yield return Look(new Vector3(20f, -24f, 70f), 2.5f);
                    Sfx.Play("voice_woman_chant", 0.25f, 0.8f, true);
                    yield return hud.Say("THEO", "That boat... they're {singing}. Who sings in this?");
                    break;

                case 4:
                    yield return Look(new Vector3(0f, -15f, 300f), 2f);
                    Sfx.BeginWave();
                    yield return hud.Say("THEO", "What is that sound? Upriver...");
                    Act(wave, true);
                    // The wave starts squashed to 0.4 height and grows as it approaches.
                    if (wave) wave.localScale = new Vector3(1, .4f, 1);
                    { float e = 0f, dur = 9f;
                      // Started in parallel so the camera can turn over the whole 9 s run while
                      // this loop moves the wave.
                      StartCoroutine(Look(new Vector3(0f, -22f, 60f), dur));
                      while (e < dur)
                      {
                          e += Time.deltaTime; float f = e / dur;
                          Sfx.WaveProgress(f);
                          if (wave)
                          {
                              // Over 9 s the front travels from z 560 to z 40, staying 2 and then
                              // 1 below the current water as its height grows from 0.4 to 1.3.
                              wave.position = Vector3.Lerp(new Vector3(0f, waterY - 2f, 560f), new Vector3(0f, waterY - 1f, 40f), f);
                              wave.localScale = new Vector3(1f, Mathf.Lerp(.4f, 1.3f, f), 1f);
                          }
                          // Shaking starts at 0.15 strength at 60% progress and reaches 0.55 at
                          // the end.
                          if (f > .6f && PlayerController.I) PlayerController.I.Shake(0.15f + (f - .6f), 0.2f);
                          // sweep everything floating that's in the wall's path
                          if (wave) { float crest = waterY - 1f + 2.4f * wave.localScale.y;
                              Sweep(car, ref carSwept, wave.position.z, crest);
                              Sweep(rowboat, ref boatSwept, wave.position.z, crest); }
                          yield return null;
                      }
                    }
                    Sfx.WaveImpact();
                    StartCoroutine(Water(Level(4), 3.5f));
                    // everything in its path is already underwater
                    StartCoroutine(Sink(car)); StartCoroutine(Sink(rowboat));
                    yield return Wait(1.5f);
                    Act(wave, false);
                    yield return hud.Say("THEO", "That must be the {dam}. Oh God.");
                    yield return hud.Say("THEO", "It's still coming up. It's covering the windows.");
                    break;

                case 5:
                    StartCoroutine(Water(Level(5), 10f));
                    // Falls back to a fixed point when there is no tower, so the look still
                    // happens.
                    yield return Look(tower ? tower.position + Vector3.up * 70f : new Vector3(-60f, 40f, 316f), 2f);
                    yield return hud.Say("THEO", "The Kessler Tower is leaning. It's been leaning all week.");
                    Sfx.Play("tower_collapse", 1f, 1f, true);
                    yield return TowerFall();
                    s.towerFallen = true;
                    yield return hud.Say("THEO", "It just... folded.");
                    // THE UNDERTOW — and you see it
                    yield return Wait(1f);
                    Sfx.Play("drone_low", 0.9f, 0.8f, true);
                    Sfx.I.SetDrone(0.5f);
                    yield return Look(UndertowSurface.Focus(waterY, false), 2.2f);
                    // The glimpse runs alongside the line of dialogue, and yielding the Coroutine
                    // handle then waits until it has finished.
                    Coroutine firstGlimpse = StartCoroutine(UndertowGlimpse(false));
                    yield return hud.Say("THEO", "What... is {that}?");
                    yield return firstGlimpse;
                    yield return hud.Say("THEO", "It's gone. Back under the {water}.");
                    break;

                case 6:
                    Act(spout, true);
                    // The start and end points use the water height at this moment and do not
                    // follow any later rise.
                    Vector3 sp0 = new Vector3(230, waterY, 280), sp1 = new Vector3(10, waterY, 30);
                    Sfx.Play("waterspout_wind", 0.4f, 1f, true);
                    yield return Look(sp0 + Vector3.up * 60f, 2f);
                    yield return hud.Say("THEO", "A waterspout. Over the river.");
                    { float e = 0f, dur = 11f;
                      StartCoroutine(Look(new Vector3(-1.75f, 1.6f, 30f), dur));
                      // A second wind source whose volume ramps from 0.2 to 1 as the spout closes
                      // in; the loop tolerates a null source.
                      AudioSource wind = Sfx.Play("waterspout_wind", 0.2f, 1f, true);
                      while (e < dur)
                      {
                          e += Time.deltaTime; float f = e / dur;
                          // Squaring f makes the spout speed up as it approaches while it grows
                          // from 0.6 to 1.2 scale.
                          if (spout) { spout.position = Vector3.Lerp(sp0, sp1, f * f); spout.localScale = Vector3.one * Mathf.Lerp(.6f, 1.2f, f); }
                          if (wind) wind.volume = Mathf.Lerp(0.2f, 1f, f);
                          if (f > .5f && PlayerController.I) PlayerController.I.Shake((f - .5f) * 1.2f, 0.2f);
                          yield return null;
                      }
                    }
                    yield return hud.Say("THEO", "It's coming straight at us—", null, 1f, null, false, 1.5f);
                    // A window value below 2 that is not already broken means the glass breaks.
                    // Half the supplies, rounded up, are lost: 5 supplies lose 3 and leave 2, and
                    // 0 supplies lose 0.
                    if (s.window < 2 && !s.windowBroken)
                    {
                        Sfx.Play("glass_shatter", 1f, 1f, true);
                        s.windowBroken = true; StateVisuals.I.Apply(s);
                        PlayerController.I.Shake(1.5f, 1.2f);
                        int lost = Mathf.CeilToInt(s.supplies / 2f);
                        s.supplies -= lost; StateVisuals.I.Apply(s);
                        Sfx.I.SetGlass(0f); Sfx.I.SetRain(4f);
                        yield return Wait(1.2f);
                        yield return hud.Say("THEO", "The window's gone. The rain soaked half of what we had. ({0} supplies lost)".Replace("{0}", lost.ToString()));
                    }
                    else
                    {
                        Sfx.Play("wood_crack", 1f, 1f, true); Sfx.Play("glass_shatter", 0.25f, 1.4f, true);
                        PlayerController.I.Shake(0.9f, 0.8f);
                        // The window value never drops below 0, and Apply runs whether or not it
                        // was decremented.
                        if (s.window > 0) s.window--; StateVisuals.I.Apply(s);
                        yield return Wait(1f);
                        yield return hud.Say("THEO", "The boards held. Barely.");
                    }
                    // it dies out over our street
                    if (spout) { Vector3 q = spout.position; float e = 0;
                        // Drifts the spout over 4 s from wherever it stopped to (-180, water, 60),
                        // then hides it.
                        while (e < 4f) { e += Time.deltaTime; spout.position = Vector3.Lerp(q, new Vector3(-180, waterY, 60), e / 4f); yield return null; } }
                    Act(spout, false);
                    // The water rises only after the spout is gone.
                    StartCoroutine(Water(Level(6), 6f));
                    break;

                case 7:
                    StartCoroutine(Water(Level(7), 10f));
                    yield return Look(new Vector3(-1.75f, -3f, 12f), 2f);
                    yield return hud.Say("THEO", "The water is right under the window now. Ninth floor's gone.");
                    yield return Look(UndertowSurface.Focus(waterY, true), 3f);
                    Coroutine lastGlimpse = StartCoroutine(UndertowGlimpse(true));
                    yield return hud.Say("THEO", "There. {Again}.");
                    yield return lastGlimpse;
                    yield return hud.Say("THEO", "It's gone under. I can't see it anymore.");
                    break;
            }
        }

        // ---------------- the big pieces ----------------

        IEnumerator DeckFall()
        {
            // With no deck there is nothing to animate, but PlayEvent still marks the bridge as
            // down afterward.
            if (deckMid == null) yield break;
            MeshFilter mf = deckMid.GetComponentInChildren<MeshFilter>();
            // Uses the mesh's local bounds. With no mesh, a 22 x 3 x 50 box centred on the deck's
            // origin stands in, measured in the deck's own space.
            Bounds b = mf ? mf.sharedMesh.bounds : new Bounds(Vector3.zero, new Vector3(22f, 3f, 50f));
            Transform space = mf ? mf.transform : deckMid;
            bool[] hit = new bool[3];
            float e = 0f, dur = 3.2f;
            while (e < dur)
            {
                // Squaring f makes the deck accelerate downward, ending 30 lower and tilted 18
                // degrees about x and 7 about z after 3.2 s.
                e += Time.deltaTime; float f = Mathf.Clamp01(e / dur); f *= f;
                deckMid.position = deckPos0 + new Vector3(0f, -30f * f, 0f);
                deckMid.rotation = deckRot0 * Quaternion.Euler(18f * f, 0f, 7f * f);
                // splashes as successive sections reach the river
                for (int j = 0; j < hit.Length; j++)
                {
                    if (hit[j]) continue;
                    // Three points on the bottom centre line, at 10%, 50% and 90% of the way from
                    // max z to min z. They reach the water one after another as the deck tilts.
                    float along = Mathf.Lerp(b.max.z, b.min.z, 0.1f + j * 0.4f);
                    Vector3 lp = space.TransformPoint(new Vector3(b.center.x, b.min.y, along));
                    // Each point splashes once at most; the hit flags block repeats, and a point
                    // that never reaches the water before the fall ends never splashes.
                    if (lp.y <= waterY)
                    {
                        hit[j] = true;
                        // The deck's width axis, flattened to horizontal, gives the splash
                        // direction, and half its length is passed as the last argument.
                        Vector3 down = space.TransformVector(Vector3.right * b.size.x);
                        down.y = 0;
                        lp.y = waterY;
                        bridgeSplash?.Impact(j, lp, down, down.magnitude * 0.5f);
                    }
                }
                yield return null;
            }
            deckMid.gameObject.SetActive(false);
        }
        IEnumerator TowerFall()
        {
            if (tower == null) yield break;
            float e = 0f, dur = 7.5f;
            while (e < dur)
            {
                // The 2.2 power eases the tower in slowly. After 7.5 s it has turned 74 degrees
                // about z and sunk 26, with shaking only after 5.25 s.
                e += Time.deltaTime; float f = Mathf.Pow(e / dur, 2.2f);
                tower.rotation = towerRot0 * Quaternion.Euler(0, 0, 74f * f);
                tower.position = towerPos0 + new Vector3(0f, -26f * f, 0f);
                if (PlayerController.I && e > dur * .7f) PlayerController.I.Shake(0.2f, 0.2f);
                yield return null;
            }
            // Hidden at the end. Later SetNight calls restore its pose but keep it hidden through
            // towerFallen.
            tower.gameObject.SetActive(false);
        }

        // cinematic hooks
        public void SetFinalRise(float e)              // e: 0 at start of night-7 moment, 1 when flooded
        {
            // Lerp clamps e, so values outside 0 to 1 hold the water between Level(7), -1.6, and
            // -0.15. The corridor receives e unclamped.
            SetWater(Mathf.Lerp(Level(7), -0.15f, e));
            if (corridor) corridor.SetFlood(e);
        }
        public void SetEpilogue()                      // calm after the storm
        {
            // Level(8) falls to the lowest default height. All floating objects are hidden, and
            // StreetLife is reapplied with the director's state when both exist.
            Init(); StopEvents(); SetWater(Level(8));
            Act(spout, false); Act(wave, false); Act(kayak, false);
            Act(car, false); Act(rowboat, false);
            if (StreetLife.I && GameDirector.I != null) StreetLife.I.Apply(GameDirector.I.state);
        }
    }
}
