/*
 * Shows a fixed camera's view past the door on a render texture while the player stands near the
 * door facing it, or during a door conversation, and freezes mouse look while the view is up.
 * Update works out each frame whether peeping is allowed and whether a toggle input arrived, then
 * compares the wanted state (forced or open) with Active. The camera, HUD texture and
 * PlayerController.lookFrozen are touched only when that state changes. A bashing visitor blocks
 * opening with a throttled bark, and knocks an open, unforced view shut with a push back. peepCam
 * (set by Build) and Hud.I must exist before the first change, since Update uses them unchecked.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Waterline
{
    // Door peephole: stand close to the door, look at it and press R (or the right mouse
    // button) to see the hallway through a render texture. While it is open the view locks.
    public class Peephole : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so the last instance to wake is the one other scripts reach.
        /// </summary>
        public static Peephole I;
        public static readonly Vector3 DoorPoint = new Vector3(0f, 1.55f, -4.1f);
        public bool Active { get; private set; }
        public Camera peepCam;
        public RenderTexture rt;
        /// <summary>
        /// Public running total of seconds the view has been shown, while peepTotal only drives the
        /// tutorial mark.
        /// </summary>
        public float lookedTime;
        float peepTotal;
        bool forced; // on regardless of distance
        /// <summary>
        /// Time.time before which the refusal bark is not repeated.
        /// </summary>
        float nextRefusal;
        /// <summary>
        /// The player's toggle, kept apart from forced so that closing or leaving range leaves a
        /// forced view on.
        /// </summary>
        bool open;
        const float PeepFov = 84f;

        void Awake() { I = this; }

        public void Build()
        {
            // A 320x320 target with a 16-bit depth buffer and point filtering.
            rt = new RenderTexture(320, 320, 16);
            rt.filterMode = FilterMode.Point;
            rt.name = "PeepRT";
            var go = new GameObject("PeepCam");
            // Placed just past the door point on the far side (z -4.24 against -4.1), turned 180
            // degrees away from the room and tilted 9 degrees down.
            go.transform.position = new Vector3(0f, 1.56f, -4.24f);
            go.transform.rotation = Quaternion.Euler(9f, 180f, 0f);
            peepCam = go.AddComponent<Camera>();
            peepCam.fieldOfView = PeepFov;
            peepCam.nearClipPlane = 0.05f;
            peepCam.farClipPlane = 40f;
            // (1 << 29) - 1 sets bits 0 to 28, so layers 29 to 31 are not drawn.
            peepCam.cullingMask = (1 << 29) - 1;
            peepCam.targetTexture = rt;
            peepCam.clearFlags = CameraClearFlags.SolidColor;
            peepCam.backgroundColor = Color.black;
            peepCam.enabled = false;
        }

        // Standing at the viewport and looking at the door.
        public bool NearDoor()
        {
            var pc = PlayerController.I;
            if (pc == null) return false;
            var p = pc.head.position;
            // The player must be on the room side, with z not below the door's.
            if (p.z < DoorPoint.z) return false;
            var toD = DoorPoint - p;
            // Within 1.5 m, and a dot above 0.45 means the door lies within about 63 degrees of
            // the view direction.
            return toD.magnitude <= 1.5f
                && Vector3.Dot(pc.head.forward, toD.normalized) > 0.45f;
        }

        /// <summary>
        /// A forced view stays on out of range and while the visitor bashes, and only Close clears
        /// it.
        /// </summary>
        public void Force(bool on) { forced = on; }

        public void Close()
        {
            open = false;
            forced = false;
        }

        public void OpenView()
        {
            if (Visitor.I != null && Visitor.I.Bashing) return;
            open = true;
        }

        void Recoil()
        {
            var pc = PlayerController.I;
            if (pc == null) return;
            pc.Shake(0.7f, 0.35f);
            // Flat push from the door toward the player's feet; if the player stands on the door
            // point, the fallback of +z avoids normalizing a zero vector.
            var w = pc.transform.position - new Vector3(DoorPoint.x, pc.transform.position.y, DoorPoint.z);
            w.y = 0f;
            if (w.sqrMagnitude < 0.0001f) w = Vector3.forward;
            var target = pc.transform.position + w.normalized * 0.55f;
            pc.StartCoroutine(pc.MoveTo(target, pc.Yaw, pc.Pitch, 0.3f));
            if (Hud.I) Hud.I.StartCoroutine(Hud.I.Bark("THEO", "Back. {Back from the door.}"));
        }

        void Update()
        {
            var gd = GameDirector.I;
            var kb = Dev.Kb; var ms = Dev.Ms;
            // A door talk allows peeping from anywhere, otherwise the player must be near the door
            // with input unblocked, and a menu always forbids it.
            bool canPeep = gd != null && !gd.InMenu
                && (gd.InDoorTalk || (NearDoor() && !gd.InputBlocked));
            // E counts only during a door talk, and not while a HUD choice is open that E would
            // confirm.
            bool keyPressed = (kb != null && kb.rKey.wasPressedThisFrame)
                || (gd != null && gd.InDoorTalk && kb != null && kb.eKey.wasPressedThisFrame
                    && !(Hud.I != null && Hud.I.Choosing && Hud.I.ChoiceEConfirms))
                || (ms != null && ms.rightButton.wasPressedThisFrame);
            var v = Visitor.I;
            // Bashing shuts a view the player opened, but a forced one stays.
            if (v != null && v.Bashing && open && !forced)
            {
                open = false;
                Recoil();
            }
            if (v != null && v.Bashing && keyPressed && !open && canPeep
                && Time.time > nextRefusal)
            {
                // Throttled to one bark every 4 seconds of repeated attempts.
                nextRefusal = Time.time + 4f;
                if (Hud.I) Hud.I.StartCoroutine(Hud.I.Bark("THEO", "Not with that thing hitting the door."));
            }
            // A toggle, so the same key that opened the view closes it.
            if (keyPressed && canPeep && !(v != null && v.Bashing)) open = !open;
            // Leaving range or opening a menu clears open, but want still holds a forced view.
            if (!canPeep) open = false;

            bool want = forced || open;
            if (want != Active)
            {
                Active = want;
                peepCam.enabled = want;
                Hud.I.ShowPeep(want ? rt : null);
                if (PlayerController.I) PlayerController.I.lookFrozen = want;
            }
            if (Active)
            {
                lookedTime += Time.deltaTime;
                peepTotal += Time.deltaTime;
                // Fires once the total across all opens passes one second.
                if (peepTotal > 1f && !Tutorial.Done("peep")) Tutorial.Mark("peep");
            }
            if (Atmos.I && Atmos.I.doorGapLight)
            {
                // The gap light under the door is on only while peeping with the flashlight on.
                Atmos.I.doorGapLight.enabled = Active
                    && PlayerController.I && PlayerController.I.flashOn;
            }
        }
    }
}
