/*
 * Drives the scene's lighting mood by writing Unity lights, fog settings and global shader
 * properties. Apply takes a phase and a GameState and sets ambient, moon, fog, window color,
 * outside lights and corridor mode, then calls UpdateLights to scale ambient by power. Each frame,
 * Update fades any lightning flash, sets the window and corridor lamps, and packs the emission
 * groups into one shader vector. While storm is on, LateUpdate starts random lightning coroutines.
 * Demo holds constants for the demo build, and Dev hands out keyboard and mouse devices that
 * become null while Ignore is set.
 */
using System.Collections;
using UnityEngine;

namespace Waterline
{
    /// <summary>Global environment state: darkness, thunder, indoor tint.</summary>
    public class Atmos : MonoBehaviour
    {
        /// <summary>
        /// Singleton handle set in Awake; if more than one Atmos wakes, the last one wins.
        /// </summary>
        public static Atmos I;
        public Light[] roomLights, corridorLights;
        public Light windowLight, exitLight, doorGapLight;
        public Camera mainCam;
        public Phase phase;
        public bool power = true;
        public int corridorMode = 1;            // 2 = flicker, 0 = dark
        /// <summary>
        /// Per-lamp scale on the corridor level. Lamps at index 2 and above all share the z weight,
        /// because the index is capped with Mathf.Min(i, 2).
        /// </summary>
        [System.NonSerialized] public Vector3 corridorLampWeights = Vector3.one;
        public float cityLights = 1;            // visible lower-floor lights
        public float eyeGlow;
        /// <summary>
        /// Window light intensity with no lightning. Apply sets it per phase, and Update adds the
        /// flash on top.
        /// </summary>
        float windowBase = 1;
        float lightning, corridorNoise;
        /// <summary>
        /// Alpha 0 with white is the neutral tint Apply restores outside the Epilogue.
        /// </summary>
        Color tint = new Color(1, 1, 1, 0);
        static readonly int idDim = Shader.PropertyToID("_WL_GlobalDim");
        static readonly int idLightning = Shader.PropertyToID("_WL_Lightning");
        static readonly int idSky = Shader.PropertyToID("_WL_AmbientSky");
        static readonly int idGround = Shader.PropertyToID("_WL_AmbientGround");
        static readonly int idOutAmb = Shader.PropertyToID("_WL_OutAmbient");
        static readonly int idMoonCol = Shader.PropertyToID("_WL_MoonColor");
        static readonly int idMoonDir = Shader.PropertyToID("_WL_MoonDir");
        static readonly int idTint = Shader.PropertyToID("_WL_Tint");
        static readonly int idGroups = Shader.PropertyToID("_WL_EmissionGroups");
        static readonly int idRain = Shader.PropertyToID("_WL_RainAmount");
        /// <summary>
        /// Kept so UpdateLights can rescale the ambient for a power change without running Apply
        /// again. Apply overwrites both values.
        /// </summary>
        Color skyBase = new Color(.08f, .08f, .1f), groundBase = new Color(.035f, .035f, .04f);
        /// <summary>
        /// Corridor level from the last Update, before lamp weights are applied. CorridorLitNow
        /// reads it.
        /// </summary>
        float corridorNow = 1;

        void Awake()
        {
            I = this;
            Shader.SetGlobalFloat(idDim, 0);
            // The game is always "raining": it's the visual mood of the place.
            Shader.SetGlobalFloat(idRain, 1);
        }
        public void SetRainAmount(float a)
        {
            Shader.SetGlobalFloat(idRain, a);
        }
        public void SetDim(float d)
        {
            Shader.SetGlobalFloat(idDim, d);
        }
        public void SetTint(Color c)
        {
            tint = c;
            Shader.SetGlobalColor(idTint, c);
        }

        /// <summary>
        /// Resets tint, fog, corridor mode and outside lights from scratch, so anything set earlier
        /// through SetTint is overwritten.
        /// </summary>
        public void Apply(Phase p, GameState s)
        {
            phase = p; power = s.power;
            Color sky, ground, outAmb, moon, fogC;
            float fs, fe;
            Vector3 moonDir;
            switch (p)
            {
                case Phase.Day:
                    sky = new Color(.30f, .31f, .34f); ground = new Color(.13f, .13f, .14f);
                    outAmb = new Color(.42f, .44f, .48f); moon = new Color(.48f, .50f, .55f); moonDir = new Vector3(.3f, .85f, -.45f);
                    fogC = new Color(.45f, .48f, .52f);
                    fs = 100; fe = 950; windowBase = 2.6f;
                    break;
                case Phase.Dusk:
                    sky = new Color(.17f, .18f, .22f); ground = new Color(.07f, .07f, .09f);
                    outAmb = new Color(.30f, .31f, .37f); moon = new Color(.42f, .40f, .48f); moonDir = new Vector3(-.4f, .6f, -.6f);
                    fogC = new Color(.27f, .28f, .34f);
                    fs = 110; fe = 1000; windowBase = 1.6f;
                    break;
                case Phase.Epilogue:
                    sky = new Color(.42f, .45f, .40f); ground = new Color(.18f, .20f, .16f);
                    outAmb = new Color(.46f, .50f, .40f); moon = new Color(.85f, .80f, .62f); moonDir = new Vector3(.5f, .7f, -.4f);
                    fogC = new Color(.58f, .62f, .52f);
                    fs = 80; fe = 800; windowBase = 3.6f;
                    break;
                default:
                    sky = new Color(.08f, .08f, .10f); ground = new Color(.035f, .035f, .04f);
                    outAmb = new Color(.06f, .07f, .10f); moon = new Color(.11f, .13f, .19f); moonDir = new Vector3(.2f, .7f, -.6f);
                    fogC = new Color(.05f, .06f, .08f);
                    fs = 40; fe = 600; windowBase = .7f;
                    break;
            }
            // Later, clearer nights: same hidden lighting, less local gloom.
            float clarity = Mathf.Clamp01((s.night - 3) / 4f) * (p == Phase.Epilogue ? 0 : 1);
            fogC = Color.Lerp(fogC, new Color(fogC.r * .8f, fogC.g * 1.05f, fogC.b * .9f), clarity);
            // Must be stored before UpdateLights runs at the end, which scales these bases by the
            // power factor.
            skyBase = sky; groundBase = ground;
            Shader.SetGlobalColor(idOutAmb, outAmb);
            Shader.SetGlobalColor(idMoonCol, moon);
            Shader.SetGlobalVector(idMoonDir, moonDir.normalized);
            RenderSettings.fog = true; RenderSettings.fogMode = FogMode.Linear;
            RenderSettings.fogColor = fogC; RenderSettings.fogStartDistance = fs; RenderSettings.fogEndDistance = fe;
            // The background matches the fog color, so distant geometry fades into the same color
            // as the empty sky.
            if (mainCam) mainCam.backgroundColor = fogC;
            cityLights = CityLightsFor(s.night, p);
            // Night 1 is steady, nights 2 to 4 flicker, and night 5 onward is dark. The Epilogue
            // overrides this to dark.
            corridorMode = s.night <= 1 ? 1 : s.night <= 4 ? 2 : 0;
            if (p == Phase.Epilogue) corridorMode = 0;
            if (windowLight) windowLight.color = p == Phase.Epilogue ? new Color(.9f, .95f, .8f) : (p == Phase.Night ? new Color(.36f, .42f, .62f) : new Color(.68f, .72f, .82f));
            SetTint(p == Phase.Epilogue ? new Color(.72f, .95f, .62f, .55f) : new Color(1, 1, 1, 0));
            UpdateLights();
        }

        // Lower floors: the lights outside fade out night by night.
        static float CityLightsFor(int night, Phase p)
        {
            // In Day and Epilogue, outside lights sit at .15 up to night 2 and at 0 after. In Dusk
            // and Night they follow the table below, and nights outside 1 to 6 give 0.
            if (p == Phase.Day || p == Phase.Epilogue) return night <= 2 ? .15f : 0;
            switch (night)
            {
                case 1: return 1;
                case 2: return .07f;
                case 3: return .06f;
                case 4: return .05f;
                case 5: return .04f;
                case 6: return .025f;
                default: return 0;
            }
        }

        public void SetPower(bool on)
        {
            power = on; UpdateLights();
        }

        public bool PowerOn => power;
        void UpdateLights()
        {
            // Room lights go off when power is off, and they are always off in the Epilogue.
            bool on = power && phase != Phase.Epilogue;
            if (roomLights != null)
                foreach (var l in roomLights) if (l) l.enabled = on;
            // The ambient factor is 1 with power or in the Epilogue. Without power it is .75 by
            // Day, .28 at Dusk and .2 otherwise. For example, Night without power turns sky red
            // .08 into .016.
            float k = (power || phase == Phase.Epilogue) ? 1 : (phase == Phase.Day ? .75f : (phase == Phase.Dusk ? .28f : .2f));
            Shader.SetGlobalColor(idSky, skyBase * k);
            Shader.SetGlobalColor(idGround, groundBase * k);
        }

        void Update()
        {
            // The flash decays at 3.5 per second, so a full flash of 1 is gone in about 0.29 s.
            lightning = Mathf.MoveTowards(lightning, 0, Time.deltaTime * 3.5f);
            Shader.SetGlobalFloat(idLightning, lightning);
            // At full flash the window gains 9 intensity. A Night window goes from .7 to 9.7.
            if (windowLight) windowLight.intensity = windowBase + lightning * 9;
            // Corridor lamps: steady, flickering or dark.
            float corridorLevel = 0;
            if (corridorMode == 1) corridorLevel = 1;
            else if (corridorMode == 2)
            {
                corridorNoise += Time.deltaTime;
                // Perlin noise sampled along elapsed time gives on and off stretches: above .6 the
                // level is .42, otherwise .03. Separately, a 1% chance each frame blacks the
                // corridor out, so blackouts happen more often at higher frame rates.
                corridorLevel = Mathf.PerlinNoise(corridorNoise * 2.2f, .3f) > .6f ? .42f : .03f;
                if (Random.value < .01f) corridorLevel = 0;
            }
            if (corridorLights != null)
            {
                for (int i = 0; i < corridorLights.Length; i++)
                {
                    var l = corridorLights[i];
                    if (l)
                    {
                        float weight = corridorLevel * corridorLampWeights[Mathf.Min(i, 2)];
                        // A lamp is disabled only when its weight is .01 or less. With a lamp
                        // weight of 1, the low flicker level of .03 keeps the lamp enabled at
                        // intensity .048.
                        l.enabled = weight > .01f;
                        l.intensity = 1.6f * weight;
                    }
                }
            }
            corridorNow = corridorLevel;
            // Per emission group (power, other floors, your eyes, corridors)
            Shader.SetGlobalVector(idGroups, new Vector4(power ? 1 : 0, cityLights, eyeGlow, corridorLevel));
        }

        /// <summary>
        /// Only steady mode (1) or the flicker high (.42) count as lit. The low flicker (.03) and
        /// dark mode do not.
        /// </summary>
        public bool CorridorLitNow => corridorNow > .3f;
        /// <summary>
        /// Taking the maximum means a weaker flash never cuts short a brighter one that is still
        /// fading.
        /// </summary>
        public void Flash(float amount = 1)
        {
            lightning = Mathf.Max(lightning, amount);
        }

        /// <summary>Full thunder sequence: flash, flicker, thunder.</summary>
        public IEnumerator Lightning(float thunderDelay = 1.2f, string thunder = "thunder_1")
        {
            Flash(1);
            yield return new WaitForSeconds(.09f);
            lightning = .2f;
            yield return new WaitForSeconds(.07f);
            Flash(.85f);
            // Thunder lands after the flash, like real air
            yield return new WaitForSeconds(thunderDelay);
            Sfx.Play(thunder, .9f, Random.Range(.92f, 1.05f), true);
        }
        public bool storm;
        public float stormRate = 1;
        /// <summary>
        /// The initial 12 only matters if storm is already on at start. While storm is off,
        /// LateUpdate overwrites it every frame.
        /// </summary>
        float nextAmbientFlash = 12;
        void LateUpdate()
        {
            if (!storm)
            {
                // While the storm is off, the timer keeps getting pushed ahead, so the first
                // strike comes 6 to 14 s after storm turns on.
                nextAmbientFlash = Time.time + Random.Range(6f, 14f); return;
            }
            if (Time.time > nextAmbientFlash)
            {
                // The gap of 12 to 30 s is divided by stormRate, with the rate floored at .2. A
                // rate of 2 gives 6 to 15 s, and any rate of .2 or less gives 60 to 150 s.
                nextAmbientFlash = Time.time + Random.Range(12f, 30f) / Mathf.Max(.2f, stormRate);
                StartCoroutine(Lightning(Random.Range(1.5f, 4f), Random.value < .5f ? "thunder_1" : "thunder_2"));
            }
        }
    }

    /// <summary>Settings for the free demo build.</summary>
    public static class Demo
    {
        /// <summary>Always on in this build.</summary>
        public static bool On => true;
        /// <summary>Nights the free build runs -> ending card.</summary>
        public const int LastNight = 2;
        /// <summary>The store page link.</summary>
        public const string Url = "https://welrorelgames.itch.io/waterline";
        public static bool Force;
    }

    public static class Dev
    {
        /// <summary>When set, keyboard and mouse reads return null.</summary>
        public static bool Ignore = false;
        /// <summary>
        /// Callers must null-check the result, since it is null both when Ignore is set and when
        /// the Input System has no current device.
        /// </summary>
        public static UnityEngine.InputSystem.Keyboard Kb
            => Ignore ? null : UnityEngine.InputSystem.Keyboard.current;
        public static UnityEngine.InputSystem.Mouse Ms
            => Ignore ? null : UnityEngine.InputSystem.Mouse.current;

        /// <summary>Domain reloads off (faster entry): static state does not
        /// reset between play sessions, so wipe it when play mode starts.</summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetOnPlay()
        {
            Ignore = false;
        }
    }
}
