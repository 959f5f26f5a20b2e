/*
 * Plays a scripted death sequence as one coroutine. It locks the player and input, makes sure a
 * visitor model exists, and can break the door planks. It then puts the player in front of the
 * door, fading to black if they stood elsewhere, and lunges the monster at them. "Girl" then hands
 * off to FinalScene; every other name runs a tentacle grab, lift and stab. Each phase is a timed
 * loop that recomputes sleeve roots and target points from the monster and player every frame. The
 * KillFx instance returned by KillFx.Begin carries the effect state through all phases.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Waterline
{
    public partial class GameDirector : MonoBehaviour
    {
        // ----- death -----
        IEnumerator MonsterKill(string who, bool breach, string title, string sub)
        {
            // Input, door dialogue, movement and look are all locked before anything else, and
            // this method does not unlock any of them.
            InputBlocked = true;
            InDoorTalk = false;
            PlayerController pc = PlayerController.I;
            pc.frozen = true;
            pc.lookFrozen = true;
            Tutorial.ClearRequest();
            Tutorial.Sticky = null;
            Hud.I.SetCountdown("");
            if (Peephole.I)
            {
                Peephole.I.Force(false);
                Peephole.I.Close();
            }
            Visitor visitor = Visitor.I;
            // With no visitor present, one is spawned at Visitor.StandPos and who is overwritten
            // to "Drowned", so the skin, spoken line and voice chosen later follow the spawned
            // model rather than the caller's argument.
            if (visitor.model == null)
            {
                visitor.Spawn("Char_Drowned", "Drowned", 2, 1f, Visitor.StandPos, 0f);
                who = "Drowned";
            }
            Transform monster = visitor.model.transform;
            KeepDrawn(monster);
            KillFx fx = KillFx.Begin();
            fx.Skin(who);
            fx.ColdLight(new Vector3(0f, 2.15f, -3.7f), 1.5f);
            // The flashlight is switched on only if the state has light, the player has a
            // flashlight available and it is currently off.
            if (state.HasLight && pc.FlashlightAvailable && !pc.flashOn) pc.SetFlash(true);

            Vector3 stand = pc.transform.position;
            // atDoor means |x| < 1.3 and z between -3.9 and -1.2; a player at (0.5, y, -2.0)
            // counts as at the door and skips the fade and teleport below.
            bool atDoor = Mathf.Abs(stand.x) < 1.3f && stand.z > -3.9f && stand.z < -1.2f;
            Transform door = World.T("FrontDoor");
            // The front door's colliders are turned off so they cannot block the lunge or the
            // player move that follow.
            if (door)
                foreach (Collider col in door.GetComponentsInChildren<Collider>()) col.enabled = false;
            KillFx.KeepOff(door);

            if (breach)
            {
                // One plank drops per remaining door level, capped at GameState.DoorMax, each with
                // a random offset and spin; door is then zeroed and StateVisuals reapplied to
                // match the new state.
                for (int i = 0; i < Mathf.Min(state.door, GameState.DoorMax); i++)
                {
                    StateVisuals.I.DropPlank(false, i,
                        new Vector3(Random.Range(-1.2f, 1.2f), Random.Range(0.8f, 2f), Random.Range(2.2f, 4f)),
                        new Vector3(Random.Range(-400f, 400f), Random.Range(-300f, 300f), Random.Range(-400f, 400f)));
                }
                state.door = 0;
                StateVisuals.I.Apply(state);
                Sfx.Play("wood_crack", 1f, 0.85f, true);
                Sfx.Play("door_slam", 1f, 0.75f, true);
                Sfx.Play("scare_scream", 0.8f, 0.9f, true);
                Atmos.I.Flash(1f);
                pc.Shake(2.2f, 0.5f);
                if (door) StartCoroutine(SwingDoor(door, DoorFlung, 0.16f));
                yield return Quiet(0.25f);
            }

            // away from the door: cut to black and put the player in front of it
            if (!atDoor)
            {
                yield return Hud.I.Fade(1f, 0.15f);
                // This fixed point lies inside the atDoor box, so after the teleport the rest of
                // the sequence uses the same geometry as a start at the door.
                stand = new Vector3(0.05f, 0.05f, -2.55f);
                pc.Teleport(stand, 180f, 2f);
            }
            yield return pc.MoveTo(stand, pc.Yaw, pc.Pitch, 0.02f, true);
            StartTideCamera(pc.Yaw, pc.Pitch);
            tEase = 6f;
            // The fade back in waits until the move and camera setup are done, so the cut stays
            // hidden behind black.
            if (!atDoor) yield return Hud.I.Fade(0f, 0.25f);

            Vector3 toDoor = new Vector3(0f, 0f, -4.3f) - stand;
            toDoor.y = 0f;
            toDoor = toDoor.sqrMagnitude > 0.001f ? toDoor.normalized : Vector3.back;
            float reach = who == "Girl" ? 0.9f : 1.05f;
            Vector3 lungeTo = stand + toDoor * reach;
            lungeTo.y = 0f;
            // A target past z -3 and left of x -0.12 is clamped to x -0.12, the direction is
            // recomputed toward the clamped point, and lungeTo is rebuilt at full reach, so it
            // stays exactly reach from the player.
            if (lungeTo.z < -3f && lungeTo.x < -0.12f)
            {
                lungeTo.x = -0.12f;
                toDoor = lungeTo - stand;
                toDoor.y = 0f;
                toDoor = toDoor.sqrMagnitude > 0.001f ? toDoor.normalized : Vector3.back;
                lungeTo = stand + toDoor * reach;
                lungeTo.y = 0f;
            }
            if (!breach) Sfx.Play("scare_scream", 0.75f, 1.05f, true);
            Sfx.At("groan", monster.position + Vector3.up * 1.4f, 1f, 0.8f, false, 12f, null);
            if (!breach && door)
            {
                StartCoroutine(SwingDoor(door, DoorFlung, 0.22f));
                Sfx.At("door_slam", door.position + Vector3.up * 1.1f, 0.55f, 1.2f, false, 12f, null);
            }
            // A monster still beyond z -4.2 first lunges to z -4.25 with x clamped to ±0.2, and
            // only then on to lungeTo.
            if (monster.position.z < -4.2f)
                yield return Lunge(monster, new Vector3(Mathf.Clamp(monster.position.x, -0.2f, 0.2f), 0f, -4.25f), 3.4f);
            yield return Lunge(monster, lungeTo, 3.4f);
            monster.rotation = Quaternion.LookRotation(-toDoor);
            pc.Shake(0.8f, 0.3f);

            // For "Girl" the sequence continues inside FinalScene and the tentacle phases below do
            // not run.
            if (who == "Girl")
            {
                yield return FinalScene(toDoor, monster, TopOf(monster), fx, title, sub);
                yield break;
            }

            // tentacles out of both sleeves
            Sleeve sleeveL = OpenSleeve(monster, "L");
            Sleeve sleeveR = OpenSleeve(monster, "R");
            HideArms(monster);
            Transform sockL = Mutation.Find(monster, "_SockArmL");
            Transform sockR = Mutation.Find(monster, "_SockArmR");
            float top = TopOf(monster);
            CharacterWalk walk = monster.GetComponent<CharacterWalk>();
            // Thickness scales with model height: top × 0.026, clamped to 0.037–0.052. For
            // example, top 1.8 gives 0.0468, and any top below about 1.42 floors at 0.037.
            float thick = Mathf.Clamp(top * 0.026f, 0.037f, 0.052f);
            KillFx.Tentacle coil = fx.NewTentacle(thick, 0.015f);
            KillFx.Tentacle stab = fx.NewTentacle(thick * 0.9f, 0.008f);
            // Each tentacle's r0 is capped at 85% of its sleeve's radius when that sleeve exists;
            // a null sleeve leaves r0 as NewTentacle set it.
            if (sleeveL != null) coil.r0 = Mathf.Min(coil.r0, sleeveL.radius * 0.85f);
            if (sleeveR != null) stab.r0 = Mathf.Min(stab.r0, sleeveR.radius * 0.85f);
            Sfx.Play("flesh_squelch", 1f, 1.1f, true);

            // Over 0.3 s the left tentacle grows from just past its sleeve lip toward GripPoint
            // while reachL eases from 0 to 40; roots, directions and targets are recomputed every
            // frame.
            for (float t = 0f; t < 0.3f; t += Time.deltaTime)
            {
                if (walk) walk.reachL = Mathf.Lerp(0f, 40f, Mathf.SmoothStep(0f, 1f, t / 0.3f));
                Vector3 root = SleeveMouth(sleeveL, sockL, -1f, monster, top, pc, toDoor);
                Vector3 dir = Out(sleeveL, sockL);
                Vector3 lip = root + dir * (Lead(sleeveL) + 0.02f);
                Vector3 tip = Vector3.Lerp(lip, GripPoint(monster, top, pc, toDoor), Mathf.SmoothStep(0f, 1f, t / 0.3f));
                FromSleeve(coil, root, dir, Lead(sleeveL), (lip + tip) * 0.5f + Vector3.up * 0.15f, tip, 14, 0.4f, 1f);
                KillFx.Rebuild(coil);
                LookAtPoint(monster.position + Vector3.up * (top - 0.15f));
                yield return null;
            }

            pc.Shake(1.2f, 0.35f);
            Sfx.Play("theo_gasp", 0.9f, 1.15f, true);
            fx.RedFlash(0.5f, 0f);
            fx.Torso(pc.transform, pc.EyeHeight);
            pc.SetFlash(false);
            fx.arms = TideArms.Create(pc.head);
            fx.arms.twitch = 1f;
            StartCoroutine(Hud.I.Bark("THEO", "No - {no-}", null, 1f, null, false, null));

            // Lines and voices are picked by who. An unmatched name gets a null line, which skips
            // the speech in the lift loop, while its voice falls back to "voice_wrong".
            string line = who == "Girl" ? "Daddy. {Hold still.}"
                : who == "Walt" ? "Easy, Brennan. {Easy now.}"
                : who == "Edith" ? "Hush, dear. {Hush.}"
                : who == "Dez" ? "Sing with us, man."
                : who == "Maren" ? "The Tide is patient. {You were not.}"
                : null;
            string voice = who == "Girl" ? "voice_wrong_girl"
                : who == "Walt" || who == "Hollis" ? "voice_man"
                : who == "Edith" ? "voice_old_woman"
                : who == "Dez" ? "voice_young_man"
                : who == "Maren" ? "voice_maren"
                : "voice_wrong";
            bool spoke = false;
            Vector3 liftFrom = LiftFrom(monster, top, pc, toDoor);
            Vector3 liftTo = liftFrom + Vector3.up * 0.8f + toDoor * 0.22f;
            float phase = Random.Range(0f, 6.28f);

            // lifted off the floor while the right one rises
            for (float t = 0f; t < 2.2f; t += Time.deltaTime)
            {
                // k eases over the first 1.1 s of the 2.2 s loop, and the 0.012 jitter is added
                // only during that rise, so the player hangs still for the second half.
                float k = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 1.1f));
                FaceUp(monster, walk, pc.head.position, top);
                pc.transform.position = Vector3.Lerp(liftFrom, liftTo, k) + (t < 1.1f ? Random.insideUnitSphere * 0.012f : Vector3.zero);
                CoilRound(coil, SleeveMouth(sleeveL, sockL, -1f, monster, top, pc, toDoor), GripPoint(monster, top, pc, toDoor), -toDoor, phase, Out(sleeveL, sockL), Lead(sleeveL));
                if (fx.arms) fx.arms.raise = Mathf.Clamp01(t / 0.4f);
                LookAtPoint(monster.position + Vector3.up * (top - 0.12f));
                tRoll = Mathf.Sin(t * 7f) * 3f;
                // The line starts once, on the first frame past 0.9 s; spoke stops later frames
                // from starting it again.
                if (!spoke && t > 0.9f && line != null)
                {
                    spoke = true;
                    StartCoroutine(Hud.I.Say(who == "Girl" ? "AVA?" : who.ToUpper(), line, voice, 0.9f, monster.position + Vector3.up * top, false, -1f, false, null));
                }
                Vector3 rootR = SleeveMouth(sleeveR, sockR, 1f, monster, top, pc, toDoor);
                Vector3 dirR = Out(sleeveR, sockR);
                // The raised point is above and behind the monster's right side, with its height
                // capped at 2.42.
                Vector3 raised = monster.position + Vector3.up * (top + 0.75f) + monster.right * 0.35f - monster.forward * 0.25f;
                raised.y = Mathf.Min(raised.y, 2.42f);
                // tipR stays at the sleeve lip until t = 0.6, then eases to raised by t = 1.6;
                // reachR starts easing 0.1 s earlier and reaches 55 at t = 1.3.
                Vector3 tipR = Vector3.Lerp(rootR + dirR * (Lead(sleeveR) + 0.02f), raised, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 0.6f) / 1f)));
                if (walk) walk.reachR = Mathf.Lerp(0f, 55f, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 0.5f) / 0.8f)));
                FromSleeve(stab, rootR, dirR, Lead(sleeveR), rootR + Vector3.up * 0.6f + monster.right * 0.25f, tipR, 16, 0.5f, 4f);
                KillFx.Rebuild(stab);
                yield return null;
            }

            Sfx.At("breath_wet", monster.position + Vector3.up * top, 1f, 0.7f, false, 10f, null);
            yield return Quiet(0.15f);

            // the stab
            Vector3 stabFrom = stab.pts[stab.pts.Count - 1];
            // stabFrom is the right tentacle's last point after the lift. Over 0.13 s the tip
            // lerps from there to StabPoint while reachR rises from 55 to 70.
            for (float t = 0f; t < 0.13f; t += Time.deltaTime)
            {
                FaceUp(monster, walk, pc.head.position, top);
                CoilRound(coil, SleeveMouth(sleeveL, sockL, -1f, monster, top, pc, toDoor), GripPoint(monster, top, pc, toDoor), -toDoor, phase, Out(sleeveL, sockL), Lead(sleeveL));
                if (walk) walk.reachR = Mathf.Lerp(55f, 70f, t / 0.13f);
                StabPath(stab, SleeveMouth(sleeveR, sockR, 1f, monster, top, pc, toDoor), Out(sleeveR, sockR), Lead(sleeveR),
                    Vector3.Lerp(stabFrom, StabPoint(monster, top, pc, toDoor), t / 0.13f), StabPoint(monster, top, pc, toDoor), -toDoor, 0f);
                yield return null;
            }

            Sfx.Play("flesh_tear", 1f, 1f, true);
            Sfx.Play("theo_scream", 0.9f, 1f, true);
            Atmos.I.Flash(0.8f);
            pc.Shake(2.4f, 0.6f);
            tHeave += 16f;
            fx.RedFlash(1f, 0.3f);
            fx.Spurt(StabPoint(monster, top, pc, toDoor), toDoor + Vector3.up * 0.5f, 220, 3.8f, 30f);
            fx.Spurt(StabPoint(monster, top, pc, toDoor) - toDoor * 0.3f, -toDoor + Vector3.up * 0.3f, 120, 2.6f, 30f);
            fx.Spurt(StabPoint(monster, top, pc, toDoor) + toDoor * 0.05f, Vector3.up, 40, 1.8f, 30f);
            fx.Spurt(StabPoint(monster, top, pc, toDoor) + toDoor * 0.08f, toDoor + Vector3.up * 0.3f, 170, 4.8f, 72f);
            if (fx.arms) fx.arms.twitch = 1f;

            // pierce grows at 2.5 per second and caps at 0.35, reached after 0.14 s. It is passed
            // as StabPath's last argument, which was 0 during the stab itself.
            float pierce = 0f;
            float nextSpurt = 0f;
            for (float t = 0f; t < 3.6f; t += Time.deltaTime)
            {
                pierce = Mathf.Min(0.35f, pierce + Time.deltaTime * 2.5f);
                CoilRound(coil, SleeveMouth(sleeveL, sockL, -1f, monster, top, pc, toDoor), GripPoint(monster, top, pc, toDoor), -toDoor, phase, Out(sleeveL, sockL), Lead(sleeveL));
                StabPath(stab, SleeveMouth(sleeveR, sockR, 1f, monster, top, pc, toDoor), Out(sleeveR, sockR), Lead(sleeveR),
                    StabPoint(monster, top, pc, toDoor), StabPoint(monster, top, pc, toDoor), -toDoor, pierce);
                FaceUp(monster, walk, pc.head.position, top);
                fx.Soak(stab, StabPoint(monster, top, pc, toDoor), 0.12f + t * 0.1f, 3f);
                fx.Soak(coil, GripPoint(monster, top, pc, toDoor) + Vector3.up * 0.08f, 0.1f + t * 0.06f, 0.9f);
                List<Vector3> pts = stab.pts;
                // pulse ranges from 0.6 to 1.0, following the positive half of a sine at 7.5
                // rad/s, and scales a bleed rate that falls from 260 to 90 over 3.6 s. The bleed
                // source is the stab tentacle's ninth point from its end, or index 0 if it has
                // fewer than nine points.
                float pulse = 0.6f + 0.4f * Mathf.Max(0f, Mathf.Sin(t * 7.5f));
                fx.Bleed(StabPoint(monster, top, pc, toDoor) + toDoor * 0.08f, toDoor * 0.6f + Vector3.down,
                    Mathf.Lerp(260f, 90f, t / 3.6f) * pulse, pts[Mathf.Max(0, pts.Count - 9)] + Vector3.down * 0.05f, 45f);
                fx.RedHold(Mathf.Lerp(0.3f, 0.5f, t / 3.6f));
                // After 0.35 s the camera targets are held at pitch 74 and roll 8 with the easing
                // rate lowered to 2.4.
                if (t > 0.35f)
                {
                    tEase = 2.4f;
                    tPitch = 74f;
                    tRoll = 8f;
                }
                if (fx.arms)
                {
                    fx.arms.raise = Mathf.Lerp(1f, 0f, Mathf.Clamp01((t - 0.6f) / 1.6f));
                    fx.arms.twitch = Mathf.Lerp(1f, 0.2f, t / 2f);
                }
                nextSpurt -= Time.deltaTime;
                // Extra spurts come at growing intervals of 0.65 + 0.25t: about 0.65 s apart at
                // the start and about 1.55 s apart near 3.6 s.
                if (nextSpurt <= 0f)
                {
                    nextSpurt = 0.65f + t * 0.25f;
                    fx.Spurt(StabPoint(monster, top, pc, toDoor) + toDoor * 0.1f, toDoor + Vector3.up * 0.2f, 60, 2f, 45f);
                }
                // Each heartbeat fires on the single frame where t crosses its mark, because t
                // minus this frame's delta is t's value on the previous pass.
                if (t > 0.8f && t - Time.deltaTime <= 0.8f) Sfx.Play("heartbeat", 0.8f, 0.9f, true);
                if (t > 2.2f && t - Time.deltaTime <= 2.2f) Sfx.Play("heartbeat", 0.6f, 0.75f, true);
                yield return null;
            }

            Sfx.I.SetTinnitus(0.4f);
            // The sequence ends with a 1.2 s fade to black before DieCinematic takes the title and
            // subtitle.
            yield return Hud.I.Fade(1f, 1.2f);
            DieCinematic(title, sub);
        }

        struct SearchDef
        {
            public string label;
            public string res;
            public string text;
            public int amount;
        }
    }
}
