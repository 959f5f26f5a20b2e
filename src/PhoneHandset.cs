/*
 * Moves a desk phone handset between its resting spot on the base and a held pose beside the
 * camera, all driven by one lift value from 0 to 1. The Lift and HangUp coroutines ramp that value
 * over time. LateUpdate reads it each frame to place the handset and to swap the static rest cord
 * for a generated coiled LineRenderer cord. Init finds the scene objects, reparents them under the
 * base and records the rest pose; StandPoint, Lift and HangUp call it first.
 */
using UnityEngine;

namespace Waterline
{
    // The handset rests clipped to the desk base, the springed cord folded between them.
    // Lifting carries it on a short arc up to the player's ear, with a live coiled cord
    // following it. Hanging up puts it back.
    public class PhoneHandset : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so with several instances the last one to wake is the one held here.
        /// </summary>
        public static PhoneHandset I;

        Transform baseT, handset, restCord, cordEnd;
        Vector3 restPos, cordBaseLocal;
        Quaternion restRot;
        Vector3 upL, faceL, roomDir;
        LineRenderer cord;
        /// <summary>
        /// 0 means resting on the base and 1 means fully at the ear; anything above 0.001 counts as
        /// off hook.
        /// </summary>
        float lift;
        bool ready, warned;
        public bool OffHook => lift > 0.001f;

        void Awake() { I = this; }
        void Start() { Init(); }

        void Init()
        {
            // Once a lookup succeeds, later calls do nothing. A failed lookup leaves ready false
            // so the next call tries again, while warned keeps the warning to a single log.
            if (ready) return;
            baseT = World.T("Phone");
            handset = World.T("Phone_Handset");
            restCord = World.T("Phone_Cord");
            if (baseT == null || handset == null)
            {
                if (!warned) { warned = true; Debug.LogWarning("[Phone] handset objects missing"); }
                return;
            }
            ready = true;
            // Keeping world placement while reparenting makes restPos and restRot base-local, and
            // LateUpdate converts them back through baseT.
            handset.SetParent(baseT, true);
            if (restCord) restCord.SetParent(baseT, true);
            var cb = World.T("Phone_CordBase");
            cordEnd = World.T("Phone_CordHandset");
            // Stored in base space so the cord start follows the base; without a socket object it
            // falls back to the base origin.
            cordBaseLocal = cb ? baseT.InverseTransformPoint(cb.position) : Vector3.zero;
            if (cordEnd) cordEnd.SetParent(handset, true);
            restPos = handset.localPosition;
            restRot = handset.localRotation;
            // The room's long axis and the handset's resting orientation, so "up off the base"
            // and "face the player" can be expressed in the handset's own frame.
            var br = baseT.GetComponent<Renderer>();
            var ext = br ? br.bounds.extents : new Vector3(0.03f, 0.15f, 0.1f);
            var toH = handset.position - baseT.position;
            // Picks the base's shorter horizontal bounds axis, signed toward the handset. With
            // extents x 0.03 and z 0.1 and the handset at positive x, roomDir is (1,0,0).
            roomDir = ext.x < ext.z ? new Vector3(Mathf.Sign(toH.x), 0, 0) : new Vector3(0, 0, Mathf.Sign(toH.z));
            upL = Quaternion.Inverse(handset.rotation) * Vector3.up;
            faceL = Quaternion.Inverse(handset.rotation) * (-roomDir);
            // The live cord: base socket -> handset socket, a soft spring.
            var go = new GameObject("Phone_LiveCord");
            go.transform.SetParent(transform, false);
            cord = go.AddComponent<LineRenderer>();
            cord.positionCount = 120;
            cord.useWorldSpace = true;
            cord.widthMultiplier = 0.009f;
            cord.numCornerVertices = 0;
            cord.generateLightingData = true;
            cord.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            cord.receiveShadows = false;
            cord.sharedMaterial = Library.Mat("WL_Void");
            cord.enabled = false;
        }

        // Where the handset is held relative to the camera, and how it is oriented there.
        static readonly Vector3 HoldPos = new Vector3(0.1f, -0.075f, 0.035f);
        static readonly Vector3 HoldUp = new Vector3(0.08f, 0.78f, -0.62f);
        static readonly Vector3 HoldFace = new Vector3(-1f, 0f, 0.1f);

        public bool StandPoint(float floorY, out Vector3 feet, out float yaw)
        {
            Init();
            feet = Vector3.zero; yaw = 0f;
            if (baseT == null) return false;
            // With roomDir (1,0,0) the feet land 0.5 out along x, and back (-1,0,0) gives
            // Atan2(-1,0), a yaw of -90 degrees facing the base.
            var spot = baseT.position + roomDir * 0.5f;
            feet = new Vector3(spot.x, floorY, spot.z);
            Vector3 back = -roomDir;
            yaw = Mathf.Atan2(back.x, back.z) * Mathf.Rad2Deg;
            return true;
        }

        public System.Collections.IEnumerator Lift(float dur = 0.7f)
        {
            Init(); if (handset == null) yield break;
            var t = 0f;
            // Lift reaches 1 after dur seconds of frame time; the assignment after the loop pins
            // the exact end value.
            while (t < dur) { t += Time.deltaTime; lift = Mathf.Clamp01(t / dur); yield return null; }
            lift = 1f;
        }

        public System.Collections.IEnumerator HangUp(float dur = 0.6f)
        {
            Init(); if (handset == null) yield break;
            var t = 0f;
            while (t < dur) { t += Time.deltaTime; lift = 1f - Mathf.Clamp01(t / dur); yield return null; }
            lift = 0f;
            Sfx.At("phone_hangup", baseT.position, 0.7f);
        }

        /// <summary>
        /// Does not call Init, so before a successful Init the null checks leave only lift changed.
        /// </summary>
        public void ResetNow()
        {
            lift = 0f;
            if (handset != null) { handset.localPosition = restPos; handset.localRotation = restRot; }
            if (restCord) restCord.gameObject.SetActive(true);
            if (cord) cord.enabled = false;
        }

        void LateUpdate()
        {
            if (!ready || handset == null) return;
            bool up = lift > 0.001f;
            // Toggles only when the active state disagrees with up, so SetActive is not called
            // every frame.
            if (restCord && restCord.gameObject.activeSelf == up) restCord.gameObject.SetActive(!up);
            if (cord) cord.enabled = up;
            if (!up)
            {
                handset.localPosition = restPos;
                handset.localRotation = restRot;
                return;
            }
            var cam = PlayerController.I ? PlayerController.I.cam : Camera.main;
            if (cam == null) return;
            var camT = cam.transform;
            // Rest end: where the clipped handset sits on the base, in world space.
            var restWorldPos = baseT.TransformPoint(restPos);
            var restWorldRot = baseT.rotation * restRot;
            // Hold end: the handset raised to the player's ear.
            var holdPos = camT.TransformPoint(HoldPos);
            // The inverse of LookRotation(faceL, upL) cancels the handset's rest frame, so its
            // face and up axes land on the camera-relative HoldFace and HoldUp.
            var holdRot = Quaternion.LookRotation(camT.TransformDirection(HoldFace).normalized,
                camT.TransformDirection(HoldUp).normalized) * Quaternion.Inverse(Quaternion.LookRotation(faceL, upL));
            // Smoothstep easing: lift 0.25 gives e = 0.0625 × 2.5 = 0.156, and lift 0.5 gives 0.5.
            float e = lift * lift * (3f - 2f * lift);
            var arc = (restWorldPos + holdPos) * 0.5f + Vector3.up * 0.08f + roomDir * 0.1f;
            var a = Vector3.Lerp(restWorldPos, arc, e);
            var b = Vector3.Lerp(arc, holdPos, e);
            // Nested lerps form a quadratic Bezier through the arc point, which is raised 0.08 and
            // pushed 0.1 along roomDir.
            handset.position = Vector3.Lerp(a, b, e);
            // The rotation window maps e 0.08 to 0.88 onto 0 to 1, so turning starts after the
            // handset leaves the base and ends before it arrives.
            handset.rotation = Quaternion.Slerp(restWorldRot, holdRot, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(e * 1.25f - 0.1f)));
            UpdateCord();
        }

        void UpdateCord()
        {
            if (cord == null) return;
            var a = baseT.TransformPoint(cordBaseLocal);
            var b = cordEnd ? cordEnd.position : handset.position;
            float length = Vector3.Distance(a, b);
            // Sag is 0.32 for spans up to 0.25 and shrinks to 0.04 at 1.1 or more, so a stretched
            // cord looks taut.
            float sag = Mathf.Lerp(0.32f, 0.04f, Mathf.InverseLerp(0.25f, 1.1f, length));
            float swirl = Mathf.Lerp(0.008f, 0.003f, Mathf.InverseLerp(0.3f, 1.1f, length));
            var chord = (b - a).sqrMagnitude > 1e-6f ? (b - a).normalized : Vector3.down;
            var perp = Vector3.Cross(chord, Vector3.up);
            // A nearly vertical chord makes the cross with up vanish, so the x axis serves
            // instead.
            if (perp.sqrMagnitude < 1e-4f) perp = Vector3.Cross(chord, Vector3.right);
            perp.Normalize();
            var perp2 = Vector3.Cross(perp, chord).normalized;
            int samples = cord.positionCount;
            for (int i = 0; i < samples; i++)
            {
                float t = i / (float)(samples - 1);
                // 4t(1−t) peaks at 1 when t is 0.5, putting the full sag at the cord's midpoint.
                var point = Vector3.Lerp(a, b, t) + Vector3.down * (sag * 4f * t * (1f - t));
                float phase = t * Mathf.PI * 2f * 22f;
                // The coil makes 22 turns, and its radius fades to zero over the first and last
                // twelfth so both ends meet their sockets exactly.
                float taper = Mathf.Clamp01(t * 12f) * Mathf.Clamp01((1f - t) * 12f);
                point += (perp * Mathf.Cos(phase) + perp2 * Mathf.Sin(phase)) * swirl * taper;
                cord.SetPosition(i, point);
            }
        }
    }
}
