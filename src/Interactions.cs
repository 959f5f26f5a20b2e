/*
 * Spot is a marker component carrying an id and a reach distance. Interactor runs every frame: it
 * casts from the camera to find the Spot being aimed at and passes keyboard input to GameDirector.
 * A thin ray is tried first, with a 0.07-radius sphere cast as fallback. Hits are sorted by
 * distance and cut off shortly past the first blocking surface. The Spot with the smallest
 * collider bounds volume wins, among those within reach that have a non-empty prompt. UseByName
 * triggers a Spot by id without aiming.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Waterline
{
    /// <summary>
    /// Look at a point. It shows the exact sentence it would say. Press the matching key and it says it, maybe
    /// does a thing. That is the whole verb set.
    /// </summary>
    public class Spot : MonoBehaviour
    {
        public string id;
        /// <summary>
        /// Farthest hit distance at which this Spot can be picked; both casts stop at 2.6, so
        /// larger values have no further effect.
        /// </summary>
        public float reach = 2.3f;
    }

    public class Interactor : MonoBehaviour
    {
        public static Interactor I;
        public Camera cam;
        const int ViewModelLayer = 31;
        public Spot Current { get; private set; }
        public bool HoldingUse { get; private set; }

        /// <summary>
        /// Static buffer shared by both non-alloc casts; any hits beyond 24 are not reported.
        /// </summary>
        static readonly RaycastHit[] hits = new RaycastHit[24];

        class HitComparer : IComparer<RaycastHit>
        {
            public int Compare(RaycastHit a, RaycastHit b) => a.distance.CompareTo(b.distance);
            public static readonly HitComparer I = new HitComparer();
        }

        void Awake() => I = this;

        void Update()
        {
            GameDirector gd = GameDirector.I;
            // Both are cleared at the start of every frame, so they stay null and false whenever
            // Update returns early.
            Current = null; HoldingUse = false;
            if (gd == null || cam == null) return;

            bool busy = gd.InMenu || gd.InputBlocked || (Hud.I != null && Hud.I.Choosing);
            if (Hud.I) Hud.I.SetPrompt("");
            if (busy)
            {
                if (Hud.I) { Hud.I.SetCrosshairHot(false); Hud.I.SetTutorial(Tutorial.Current(gd, null)); }
                return;
            }

            Ray ray = new Ray(cam.transform.position, cam.transform.forward);
            // The sphere cast runs only when the thin ray picked nothing.
            Current = Pick(ray, gd, 0f) ?? Pick(ray, gd, 0.07f);

            Hud.I.SetCrosshairHot(Current != null);
            Hud.I.SetTutorial(Tutorial.Current(gd, Current));

            Keyboard kb = Dev.Kb;
            if (Current && kb != null)
            {
                HoldingUse = kb.eKey.isPressed;
                // A fresh E press uses the spot; arrow keys tune it only on frames without an E
                // press, and only when CanTune allows.
                if (kb.eKey.wasPressedThisFrame) gd.UseSpot(Current);
                else if (gd.CanTune(Current))
                {
                    if (kb.rightArrowKey.wasPressedThisFrame || kb.upArrowKey.wasPressedThisFrame) gd.Tune(Current, 1);
                    else if (kb.leftArrowKey.wasPressedThisFrame || kb.downArrowKey.wasPressedThisFrame) gd.Tune(Current, -1);
                }
            }
        }

        static Spot Pick(Ray ray, GameDirector gd, float radius)
        {
            int layers = int.MaxValue;
            int n = radius > 0f
                ? Physics.SphereCastNonAlloc(ray, radius, hits, 2.6f, layers, QueryTriggerInteraction.Collide)
                : Physics.RaycastNonAlloc(ray, hits, 2.6f, layers, QueryTriggerInteraction.Collide);
            if (n == 0) return null;
            // Only the first n entries are sorted, since the rest of the buffer holds results from
            // earlier casts.
            System.Array.Sort(hits, 0, n, HitComparer.I);

            float wallT = float.MaxValue;
            Spot best = null;
            float bestArea = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = hits[i];
                // wallT is a cutoff set once, by the first qualifying hit. A solid non-Spot
                // surface sets it 0.04 beyond itself; a Spot sets it 0.45 beyond itself, so Spots
                // just behind still compete. A Spot hit at 1.0 makes every hit past 1.45 ignored.
                if (h.distance > wallT) break;
                if (h.distance == 0f && radius > 0f) continue;   // sphere cast started inside this collider
                if (h.collider is CharacterController) continue; // your own body does not block line of sight
                Spot s = h.collider.GetComponentInParent<Spot>();
                if (s == null)
                {
                    // Trigger colliders without a Spot never set the cutoff, so they do not block
                    // aiming.
                    if (!h.collider.isTrigger && wallT == float.MaxValue) wallT = h.distance + 0.04f;
                    continue;
                }
                if (wallT == float.MaxValue) wallT = h.distance + 0.45f; // far clip past the first mesh so neighbours' hitboxes
                if (h.distance > s.reach) continue;
                if (string.IsNullOrEmpty(gd.PromptFor(s))) continue;
                Vector3 sz = h.collider.bounds.size;
                float area = sz.x * sz.y * sz.z;
                // The smallest bounds volume wins, so a small item inside or in front of a larger
                // hitbox is preferred; on equal volume the nearer hit stays, because hits are
                // sorted and the test is strict.
                if (area < bestArea) { best = s; bestArea = area; }
            }
            return best;
        }

        public static bool UseByName(string id)
        {
            // The first loaded Spot whose id matches is used, and false is returned if none match;
            // FindObjectsSortMode.None gives no fixed order, so with duplicate ids the chosen Spot
            // is not fixed.
            Spot[] all = Object.FindObjectsByType<Spot>(FindObjectsSortMode.None);
            foreach (Spot s in all)
            {
                if (s.id != id) continue;
                GameDirector.I.UseSpot(s);
                return true;
            }
            return false;
        }
    }
}
