/*
 * First-person controller on a CharacterController body with a separate head transform. Mouse
 * deltas turn yaw and clamped pitch, and keys give a yaw-relative walk with gravity, footsteps and
 * head bob. Holding Q eases a listen level that narrows the field of view and feeds Sfx.Listen,
 * and F toggles a flashlight that drains GameState charge and swaps in spare batteries. Each frame
 * Update rebuilds the head's local position and rotation from bob, shake, a pitch-driven lean,
 * headOffset and headRoll, and sets the body rotation from yaw. Other scripts therefore steer the
 * view through yaw and pitch (SetLook, EaseLook, LookAt, MoveTo) rather than by writing
 * transforms, which the next Update would overwrite.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Waterline
{
    // First-person controller: mouse look, WASD walking, Q to listen, F for the flashlight.
    [RequireComponent(typeof(CharacterController))]
    public class PlayerController : MonoBehaviour
    {
        public static PlayerController I;

        public Camera cam;
        public Transform head;
        public Light flash;
        /// <summary>
        /// frozen stops walking, steps and distance counting, and lookFrozen stops only mouse look;
        /// menus, blocked input and HUD choices stop both.
        /// </summary>
        public bool frozen, lookFrozen, flashOn;
        public Light handFill; // lit together with the flashlight
        /// <summary>
        /// Slows movement to 80 percent and switches to wet step sounds.
        /// </summary>
        public bool wetFloor;

        public float walkSpeed = 1.9f;
        public float runSpeed = 3f;
        public float sensitivity = 0.085f;
        public float eyeHeight = 1.58f;

        CharacterController cc;
        /// <summary>
        /// yaw grows without bound in degrees, while mouse look keeps pitch within -80 to 80.
        /// </summary>
        float yaw, pitch;
        /// <summary>
        /// Vertical speed: held at -1 when grounded so the controller keeps touching the floor.
        /// </summary>
        float vy;
        float stepDist;
        float bob;
        float shake, shakeTime;
        /// <summary>
        /// listen eases between 0 and 1; listenHeld is the unbroken time Q has been held.
        /// </summary>
        float listen;
        float flicker;
        float listenHeld;
        float lean; // 0..1, eased lean
        public float distanceWalked;
        GameObject vmFlash;
        /// <summary>
        /// Set by other scripts and added on top of the computed head pose each frame.
        /// </summary>
        [System.NonSerialized] public Vector3 headOffset;
        [System.NonSerialized] public float headRoll;
        public float Yaw { get { return yaw; } }
        public float Pitch { get { return pitch; } }

        // Only while in game and once the flashlight is unlocked.
        public bool FlashlightAvailable
        {
            get
            {
                return GameDirector.I != null && GameDirector.I.InGame && GameDirector.I.state != null
                    && GameDirector.I.state.FlashlightUnlocked;
            }
        }

        void Awake() { I = this; cc = GetComponent<CharacterController>(); }

        public void SetViewModelFlash(GameObject vm)
        {
            vmFlash = vm;
            // Hidden until Update shows it while the flashlight is on.
            if (vmFlash) vmFlash.SetActive(false);
        }

        void Update()
        {
            var gd = GameDirector.I;
            bool modal = gd != null && gd.InMenu;
            // Relocks the cursor every frame outside menus, undoing any unlock from elsewhere.
            if (!modal && Cursor.lockState != CursorLockMode.Locked)
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }
            var kb = Dev.Kb; var ms = Dev.Ms;
            bool inputModal = modal || (gd != null && gd.InputBlocked) || (Hud.I != null && Hud.I.Choosing);
            if (!lookFrozen && !inputModal && ms != null)
            {
                // Pixels times sensitivity gives degrees, so 100 px of motion turns 8.5 degrees; y
                // is subtracted because a positive pitch looks down.
                var md = ms.delta.ReadValue() * sensitivity;
                yaw += md.x; pitch = Mathf.Clamp(pitch - md.y, -80f, 80f);
            }

            Vector3 move = Vector3.zero;
            bool running = false;
            if (!frozen && !inputModal && kb != null)
            {
                float f = (kb.dKey.isPressed ? 1 : 0) - (kb.aKey.isPressed ? 1 : 0);
                float fv = (kb.wKey.isPressed ? 1 : 0) - (kb.sKey.isPressed ? 1 : 0);
                move = Quaternion.Euler(0, yaw, 0) * new Vector3(f, 0, fv);
                // A diagonal (1,0,1) has length 1.414 and is cut to 1, so it is no faster than a
                // straight walk.
                if (move.sqrMagnitude > 1f) move.Normalize();
                running = kb.leftShiftKey.isPressed;
            }
            float spd = running ? runSpeed : walkSpeed;
            if (wetFloor) spd *= 0.8f;
            // Falling accelerates at 9.8 m/s² each frame the body is off the ground.
            vy = cc.isGrounded ? -1f : vy - 9.8f * Time.deltaTime;
            if (cc.enabled) cc.Move((move * spd + Vector3.up * vy) * Time.deltaTime);
            float applied = move.magnitude * spd;
            // Counts intended speed rather than actual displacement, so walking into a wall still
            // adds distance.
            if (!frozen && cc.enabled) distanceWalked += applied * Time.deltaTime;
            if (distanceWalked > 2.5f && !Tutorial.Done("look")) Tutorial.Mark("look");
            if (applied > 0.1f && !frozen)
            {
                stepDist += applied * Time.deltaTime; bob += Time.deltaTime * (running ? 11f : 8.5f);
                // One step sound every 0.62 m walking or 0.78 m running; at 1.9 m/s that is about
                // three a second.
                if (stepDist > (running ? 0.78f : 0.62f))
                {
                    stepDist = 0;
                    Sfx.Play((wetFloor ? "step_wet_" : "step_dry_") + Random.Range(0, 4), running ? 0.32f : 0.22f, Random.Range(0.9f, 1.1f), false);
                }
            }
            else bob = Mathf.MoveTowards(bob, Mathf.Round(bob / Mathf.PI) * Mathf.PI, Time.deltaTime * 4f);

            bool ear = !inputModal && kb != null && kb.qKey.isPressed;
            // Reaches full listen in a third of a second.
            listen = Mathf.MoveTowards(listen, ear ? 1f : 0f, Time.deltaTime * 3f);
            listenHeld = ear ? listenHeld + Time.deltaTime : 0f;
            if (listenHeld > 0.8f && !Tutorial.Done("listen")) Tutorial.Mark("listen");
            Sfx.Listen = listen;

            // Turns the light off once it stops being available, such as outside play.
            if (flashOn && !FlashlightAvailable) SetFlash(false);
            bool flashInput = kb != null && kb.fKey.wasPressedThisFrame;
            // Unlike walking and looking, F still works while a HUD choice is open.
            if (!modal && !(gd != null && gd.InputBlocked) && flashInput)
                ToggleFlash();

            if (flashOn && gd != null && gd.state != null && gd.InGame)
            {
                // charge drains 1 -> 0 and a spare battery lights it again
                var state = gd.state;
                // A full charge lasts GameState.BatterySeconds of on time.
                state.charge -= Time.deltaTime / GameState.BatterySeconds;
                if (state.charge <= 0f && state.batteries > 0)
                {
                    state.batteries--;
                    state.charge = 1f;
                    Sfx.Play("flashlight_click", 0.5f, 0.8f);
                    if (Hud.I && !Hud.I.Choosing)
                        Hud.I.StartCoroutine(Hud.I.Bark("THEO", state.batteries == 0 ? "That was the last spare. {Make it count.}"
                                : "Fresh battery. " + state.batteries + " left."));
                }
                else if (state.charge <= 0f)
                {
                    state.charge = 0f; SetFlash(false);
                    Sfx.Play("flashlight_click", 0.5f, 0.6f);
                    if (Hud.I && !Hud.I.Choosing) Hud.I.StartCoroutine(Hud.I.Bark("THEO", "Dead. No batteries left."));
                }
            }
            if (flash)
            {
                flash.enabled = flashOn;
                if (flashOn)
                {
                    flicker -= Time.deltaTime;
                    float baseI = 5.5f;
                    // On the last battery below a quarter charge, the beam dims from 5.5 to 3.6,
                    // and each frame has a 1.5 percent chance to start a 0.25 s flicker at 10 to
                    // 60 percent strength.
                    bool lowCell = gd != null && gd.state != null && gd.state.batteries == 0 && gd.state.charge < 0.25f;
                    if (lowCell) baseI = 3.6f;
                    if (flicker < 0 && lowCell && Random.value < 0.015f) flicker = 0.25f;
                    flash.intensity = flicker > 0 ? baseI * Random.Range(0.1f, 0.6f) : baseI;
                }
            }
            if (vmFlash) vmFlash.SetActive(flashOn && (Journal.I == null || !Journal.I.Open));
            if (handFill) handFill.enabled = flashOn;
            shakeTime -= Time.deltaTime;
            // Clamp01(shakeTime * 2) stays 1 until half a second remains, then fades the shake to
            // zero.
            var sk = shakeTime > 0 ? Random.insideUnitSphere * shake * Mathf.Clamp01(shakeTime * 2f) : Vector3.zero;
            float bobY = Mathf.Sin(bob) * 0.022f;
            float bobX = Mathf.Cos(bob * 0.5f) * 0.012f;
            var pp = transform.position;
            float leanT = 0f;
            // Leaning happens only inside this floor box while looking down past 20 degrees; pitch
            // 31 gives a target of 0.5, and 42 or more gives 1.
            if (!frozen && pp.z > 3.1f && pp.x > -3.3f && pp.x < -0.2f && pitch > 20f)
                leanT = Mathf.InverseLerp(20f, 42f, pitch);
            lean = Mathf.MoveTowards(lean, leanT, Time.deltaTime * 2.2f); // ease-smoothed toward the pitch target
            // Forward reach toward z 4.05, capped at 0.95 m: at z 3.5 it is 0.55 times lean.
            // Sideways reach aims at x -2.5 or -1, depending on which side of -1.75 the player
            // stands.
            float fwd = Mathf.Clamp(4.05f - pp.z, 0f, 0.95f) * lean;
            float hitX = pp.x < -1.75f ? -2.5f : -1f;
            float side = Mathf.Clamp(hitX - pp.x, -0.6f, 0.6f) * lean;
            var leanOffset = new Vector3(side, 0f, fwd);
            // leanOffset is in world axes, so it is turned into body space before being added to
            // the local head position.
            head.localPosition = new Vector3(bobX, eyeHeight + bobY, 0) + transform.InverseTransformDirection(leanOffset)
                + Vector3.up * 0.03f * lean + sk * 0.05f + headOffset;
            head.localRotation = Quaternion.Euler(pitch + sk.x * 2f, 0, sk.z * 1.5f + headRoll);
            transform.rotation = Quaternion.Euler(0, yaw, 0);
            // Narrows from 62 to 55 degrees at full listen.
            if (cam) cam.fieldOfView = Mathf.Lerp(62f, 55f, listen);
        }

        public void ToggleFlash()
        {
            if (!FlashlightAvailable) return;
            var gd = GameDirector.I;
            // With no light left, switching on is refused with a bark and a lower click, while
            // switching off still goes through.
            if (!flashOn && gd != null && gd.state != null && !gd.state.HasLight)
            {
                if (Hud.I != null && !Hud.I.Choosing)
                    Hud.I.StartCoroutine(Hud.I.Bark("THEO", "Dead. No batteries left."));
                Sfx.Play("flashlight_click", 0.5f, 0.8f);
                return;
            }
            SetFlash(!flashOn);
            Sfx.Play("flashlight_click", 0.6f, 1f);
            // Marked on every successful toggle, without a Done check.
            Tutorial.Mark("flash");
        }

        public void SetFlash(bool on)
        {
            // Cannot end up on while unavailable, and availability guarantees GameDirector.I and
            // its state exist for the line after.
            flashOn = on && FlashlightAvailable;
            if (flashOn && GameDirector.I.phase == Phase.Night)
                GameDirector.I.state.flashUsedTonight = true;
        }

        public void Teleport(Vector3 feet, float newYaw, float newPitch = 0)
        {
            // The controller is switched off around the write so its own stored position does not
            // override the teleport.
            cc.enabled = false; transform.position = feet; cc.enabled = true;
            yaw = newYaw; pitch = newPitch; transform.rotation = Quaternion.Euler(0, yaw, 0);
        }

        public void Shake(float amount, float dur)
        {
            shake = amount;
            shakeTime = dur;
        }

        public IEnumerator MoveTo(Vector3 feet, float toYaw, float toPitch, float dur)
        {
            // Leaves the collider enabled at the destination.
            return MoveTo(feet, toYaw, toPitch, dur, false);
        }

        // Eased move; keepDisabled leaves the collider off at the destination.
        public IEnumerator MoveTo(Vector3 feet, float toYaw, float toPitch, float dur, bool keepDisabled)
        {
            // Collider off for the whole move, so the lerp passes through geometry without being
            // blocked.
            cc.enabled = false;
            var p0 = transform.position;
            float y0 = yaw, x0 = pitch;
            float t = 0f;
            while (t < dur)
            {
                t += Time.deltaTime;
                // SmoothStep clamps its input and eases in and out, so a last frame past dur gives
                // exactly 1.
                float a = Mathf.SmoothStep(0f, 1f, t / dur);
                transform.position = Vector3.Lerp(p0, feet, a);
                // LerpAngle takes the short way round: from 350 to 10 it turns 20 degrees through
                // 0.
                yaw = Mathf.LerpAngle(y0, toYaw, a);
                pitch = Mathf.Lerp(x0, toPitch, a);
                yield return null;
            }
            transform.position = feet;
            yaw = toYaw; pitch = toPitch;
            cc.enabled = !keepDisabled;
        }

        public float EyeHeight { get { return eyeHeight; } set { eyeHeight = value; } }

        public void SetLook(float newYaw, float newPitch) { yaw = newYaw; pitch = newPitch; }
        public void AddYaw(float d) { yaw += d; }

        // One look step toward a point, for scripts that track it.
        public void EaseLook(Vector3 point, float rate)
        {
            Vector3 d = point - head.position;
            // Yaw 0 faces +z; pitch comes out negative for points above the head, matching
            // positive pitch looking down.
            float ny = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            float np = -Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg;
            // 1 - exp(-rate * dt) makes the easing independent of frame rate; rate 5 at 0.02 s
            // gives k ≈ 0.095.
            float k = 1f - Mathf.Exp(-rate * Time.deltaTime);
            yaw = Mathf.LerpAngle(yaw, ny, k);
            pitch = Mathf.Lerp(pitch, np, k);
        }

        public IEnumerator LookAt(Vector3 point, float dur)
        {
            // The target angles are fixed from the head position at the start, so a head that
            // moves during the turn does not change them.
            Vector3 d = point - head.position;
            float ty = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            float tp = -Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg;
            float y0 = yaw, x0 = pitch;
            float t = 0f;
            while (t < dur)
            {
                t += Time.deltaTime;
                float a = Mathf.SmoothStep(0f, 1f, t / dur);
                yaw = Mathf.LerpAngle(y0, ty, a);
                pitch = Mathf.Lerp(x0, tp, a);
                yield return null;
            }
        }
    }
}
