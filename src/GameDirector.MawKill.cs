/*
 * Plays a scripted death sequence as one coroutine in timed phases. A tentacle from the monster's
 * left sleeve grabs the player's arm, the player is lifted and shaken, the jaw opens in steps and
 * holds, then three more tentacles strike the rim one after another with sound, shake and blood
 * bursts. A long bleed-out follows while the player sinks, then a fade hands over to DieCinematic.
 * Each phase is a loop on elapsed time that yields once per frame and re-solves the tentacle
 * shapes, camera aim and face light from helper points every frame.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Waterline
{
	public partial class GameDirector : MonoBehaviour
	{
		// ---------------------------------------------------------------- the grab

		IEnumerator FinalScene(Vector3 toDoor, Transform monster, float top, KillFx fx, string title, string sub)
		{
			// The arguments are written into fields before the first call to MoveFaceLight,
			// ArmRootL or the other point helpers below.
			this.toDoor = toDoor;
			this.monster = monster;
			this.top = top;
			pc = PlayerController.I;
			var walk = monster.GetComponent<CharacterWalk>();
			maw = MawFx.Attach(monster);
			// A red pool lit from below, out by the mask: the wet red held close to the child's face in the dark.
			faceLight = new GameObject("MawLight").AddComponent<Light>();
			faceLight.type = LightType.Point; faceLight.shadows = LightShadows.None;
			faceLight.color = new Color(1f, 0.9f, 0.72f); faceLight.range = 1.1f; faceLight.intensity = 1.25f;
			// Passing true keeps the light's current world placement when it is reparented;
			// MoveFaceLight then sets its position.
			faceLight.transform.SetParent(fx.transform, true);
			MoveFaceLight();
			sleeveL = OpenSleeve(monster, "L");
			sockL = Mutation.Find(monster, "_SockArmL");
			// Tentacle radius scales with monster height but is clamped: top 1.8 gives 0.0468,
			// while top 1.0 gives 0.026, which is raised to 0.037.
			float r = Mathf.Clamp(top * 0.026f, 0.037f, 0.052f);
			var tGrab = fx.NewTentacle(r, 0.015f);
			// With no sleeve found, the radius stays as NewTentacle set it.
			if (sleeveL != null) tGrab.r0 = Mathf.Min(tGrab.r0, sleeveL.radius * 0.85f);   // starts well-inside the sleeve
			Sfx.Play("flesh_squelch", 1.0f, 1.1f, true);
			// It gets him by the arm: his left arm comes up (CharacterWalk.reachL) and the tentacle runs out to it.
			for (float t = 0f; t < 0.3f; t += Time.deltaTime)
			{
				// The arm lift eases from 0 to 50 over the same 0.3 s that the tentacle tip takes
				// to travel.
				if (walk) walk.reachL = Mathf.Lerp(0f, 50f, Mathf.SmoothStep(0f, 1f, t / 0.3f));
				Vector3 sk = ArmRootL();
				Vector3 elb = sk + Out(sleeveL, sockL) * (Lead(sleeveL) + 0.02f);
				// The tip slides from the elbow point to the head, so it reaches the head exactly
				// as the loop ends.
				Vector3 wri = Vector3.Lerp(elb, HeadPoint(), Mathf.SmoothStep(0f, 1f, t / 0.3f));
				// The bend point sits midway between elbow and tip and is raised 0.15, which makes
				// the reach arc upward.
				FromSleeve(tGrab, sk, Out(sleeveL, sockL), Lead(sleeveL), (elb + wri) * 0.5f + Vector3.up * 0.15f, wri, 14, 0.4f, 1f);
				KillFx.Rebuild(tGrab);
				LookAtPoint(FacePoint()); MoveFaceLight();
				yield return null;
			}
			// The jerk.
			pc.Shake(1.2f, 0.35f);
			Sfx.Play("theo_gasp", 0.9f, 1.15f);
			fx.RedFlash(0.5f, 0f);
			fx.Torso(pc.transform, pc.EyeHeight);
			pc.SetFlash(false);
			fx.arms = TideArms.Create(pc.head);
			fx.arms.twitch = 1f;
			StartCoroutine(Hud.I.Bark("THEO", "No - {no-}"));
			var tStart = FeetPoint();
			var tEnd = tStart + Vector3.up * 0.6f + toDoor * 0.42f;
			// ph is a random phase of about one full turn, so the coil differs on each run; said
			// makes the line below play only once.
			float ph = Random.Range(0f, 6.28f); bool said = false;
			for (float t = 0f; t < 2f; t += Time.deltaTime)
			{
				// s reaches 1 at 1.1 s and holds there for the remaining 0.9 s; the positional
				// jitter also stops at 1.1 s.
				float s = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 1.1f));
				FaceUp(monster, walk, pc.head.position, top);
				pc.transform.position = Vector3.Lerp(tStart, tEnd, s)
					+ (t < 1.1f ? Random.insideUnitSphere * 0.012f : Vector3.zero);
				CoilRound(tGrab, ArmRootL(), HeadPoint(), -toDoor, ph, Out(sleeveL, sockL), Lead(sleeveL));
				if (fx.arms) fx.arms.raise = Mathf.Clamp01(t / 0.4f);
				LookAtPoint(FacePoint());
				tRoll = Mathf.Sin(t * 7f) * 3f;
				MoveFaceLight();
				if (!said && t > 0.8f)
				{
					said = true;
					StartCoroutine(Hud.I.Say("AVA?", "Daddy. {Hold still.}", "voice_wrong_girl", 0.9f, monster.position + Vector3.up * top));
				}
				yield return null;
			}
			// ---------------------------------------------------------- the jaw opens and it throws
			Sfx.At("wood_crack", MouthPoint(), 0.9f, 0.6f); Sfx.At("flesh_tear", MouthPoint(), 0.7f, 0.75f, false, 8f);
			Sfx.Play("scare_scream", 0.9f, 0.55f);
			pc.Shake(0.7f, 0.5f);
			fx.RedFlash(0.3f, 0f);
			if (maw) maw.tremble = 1f;
			for (float t = 0f; t < 1.25f; t += Time.deltaTime)
			{
				if (maw)
				{
					float tri = Mathf.Clamp01(t / 1.0f);
					// The ramp moves in thirds, each eased on its own: tri 0.5 gives 1/3 +
					// smoothstep(0.5)/3 = 0.5, and tri 1 gives 1, so open ends at 1.08.
					float step = Mathf.Floor(tri * 3f) / 3f + Mathf.SmoothStep(0f, 1f, tri * 3f % 1f) / 3f;
					maw.open = Mathf.Min(1.08f, step * 1.08f);                    // snaps open in three jumps, never quite settles
					// The teeth stay hidden until 0.3 s and are fully out at 1.2 s.
					maw.teeth = Mathf.Clamp01((t - 0.3f) / 0.9f);
				}
				// This test is true when t crossed 0.45 within the last frame's step, so the crack
				// and shake happen once.
				if (t > 0.45f && t - Time.deltaTime <= 0.45f) { Sfx.At("wood_crack", MouthPoint(), 0.7f, 0.5f); pc.Shake(0.4f, 0.25f); }
				if (fx.arms) fx.arms.raise = Mathf.Lerp(1f, 0.3f, Mathf.Clamp01(t / 0.6f));
				FaceUp(monster, walk, pc.head.position, top);
				CoilRound(tGrab, ArmRootL(), HeadPoint(), -toDoor, ph, Out(sleeveL, sockL), Lead(sleeveL));
				LookAtPoint(Vector3.Lerp(FacePoint(), MouthPoint(), Mathf.Clamp01(t / 0.8f)));
				// The roll left over from the struggle decays toward zero at a rate of 4 per
				// second.
				tRoll = Mathf.Lerp(tRoll, 0f, Time.deltaTime * 4f);
				MoveFaceLight();
				yield return null;
			}
			// --------------------------- the hold, briefly, with his head at the rim - then the breach
			Sfx.At("breath_wet", MouthPoint(), 1f, 0.6f, false, 10f); Sfx.At("flesh_squelch", MouthPoint(), 0.6f, 0.7f, false, 8f);
			for (float t = 0f; t < 0.8f; t += Time.deltaTime)
			{
				if (maw)
				{
					maw.open = 1f + 0.06f * Mathf.Sin(t * 9f); maw.teeth = 1f;
					maw.tremble = Mathf.Lerp(1f, 0.35f, t / 0.8f);                // down to a shudder
				}
				FaceUp(monster, walk, pc.head.position, top);
				CoilRound(tGrab, ArmRootL(), HeadPoint(), -toDoor, ph, Out(sleeveL, sockL), Lead(sleeveL));
				LookAtPoint(MouthPoint());
				MoveFaceLight();
				yield return null;
			}
			// ---------------------------------------------------------------- the kill: chest-up
			float rr = Mathf.Clamp(top * 0.018f, 0.024f, 0.03f);
			var tentacles = new List<KillFx.Tentacle>();
			aims = new[] { new Vector3(0f, 0.02f, 0f), new Vector3(-0.07f, -0.06f, 0f), new Vector3(0.075f, -0.1f, 0f) };
			// Tentacle 0 uses the full radius and the other two use 0.82 of it.
			for (int a = 0; a < 3; a++) tentacles.Add(fx.NewTentacle(rr * (a == 0 ? 1f : 0.82f), 0.006f));
			// right is horizontal and perpendicular to the direction away from the door.
			right = Vector3.Cross(Vector3.up, -toDoor).normalized;
			bool[] onRim = new bool[3];
			Sfx.At("flesh_squelch", MouthPoint(), 1f, 1.2f);
			for (float t = 0f; t < 0.36f; t += Time.deltaTime)
			{
				for (int i = 0; i < 3; i++)
				{
					// Tentacle i starts at i*0.07 s and reaches its rim point 0.16 s later, so the
					// last one lands at 0.30 s, inside the 0.36 s loop.
					float fp = Mathf.Clamp01((t - i * 0.07f) / 0.16f);
					var ip = MouthPoint();
					MawPath(tentacles[i], ThroatPoint(), ip, Vector3.Lerp(ip, MawRim(i), fp), MawRim(i), -toDoor, 0f, i);
					// onRim makes each tentacle's impact effects fire once; tentacle 0 gets the
					// scream, light flash and heavier spurts.
					if (fp >= 1f && !onRim[i])
					{
						onRim[i] = true;
						var tRim = MawRim(i);
						if (i == 0)
						{
							Sfx.Play("flesh_tear", 1f, 1f);
							Sfx.Play("theo_scream", 0.9f, 1f);
							Atmos.I.Flash(0.8f);
							if (faceLight) faceLight.intensity = 0.8f;
						}
						else Sfx.Play("flesh_tear", 0.7f, 1.1f + i * 0.08f);
						pc.Shake(i == 0 ? 2.4f : 1.2f, 0.5f);
						// The heave kicks add up to 16 + 6 + 6 = 28 over the three hits.
						tHeave += i == 0 ? 16f : 6f;
						fx.RedFlash(i == 0 ? 1f : 0.6f, 0.3f);
						fx.Spurt(tRim, toDoor + Vector3.up * 0.5f, i == 0 ? 200 : 90, 3.8f);
						fx.Spurt(tRim - toDoor * 0.3f, -toDoor + Vector3.up * 0.3f, 100, 2.6f);
						if (i == 0)
						{
							fx.Spurt(tRim + toDoor * 0.05f, Vector3.up, 40, 1.8f);
							fx.Spurt(tRim + toDoor * 0.08f, toDoor + Vector3.up * 0.3f, 170, 4.8f, 72f);
						}
					}
				}
				if (maw) maw.open = 1.1f;
				FaceUp(monster, walk, pc.head.position, top);
				CoilRound(tGrab, ArmRootL(), HeadPoint(), -toDoor, ph, Out(sleeveL, sockL), Lead(sleeveL));
				yield return null;
			}
			if (fx.arms) fx.arms.twitch = 1f;
			// pierce grows at 2.5 per second and caps at 0.35, which it reaches after 0.14 s.
			float pierce = 0f, nextSpurt = 0f;
			var downStart = FeetPoint();
			var downEnd = downStart + Vector3.down * 0.3f + toDoor * 0.08f;
			for (float t = 0f; t < 4.2f; t += Time.deltaTime)
			{
				pierce = Mathf.Min(0.35f, pierce + Time.deltaTime * 2.5f);
				// w stays 0 until 2.4 s and reaches 1 at 4.0 s; the body sinks 0.3 down and 0.08
				// toward the door, jittering only while it moves.
				float w = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 2.4f) / 1.6f));
				pc.transform.position = Vector3.Lerp(downStart, downEnd, w)
					+ (w > 0f && w < 1f ? Random.insideUnitSphere * 0.008f : Vector3.zero);
				CoilRound(tGrab, ArmRootL(), HeadPoint(), -toDoor, ph, Out(sleeveL, sockL), Lead(sleeveL));
				fx.Soak(tGrab, HeadPoint() + Vector3.up * 0.08f, 0.1f + t * 0.06f, 0.9f);
				// Each entry shortens into the drown at slightly different times, so the three don't lock into one arc.
				for (int i = 0; i < 3; i++)
				{
					// The depth is scaled by 1, 0.88 and 0.76 for tentacles 0, 1 and 2.
					MawPath(tentacles[i], ThroatPoint(), MouthPoint(), MawRim(i), MawRim(i), -toDoor,
						pierce * (1f - 0.12f * i), i);
					fx.Soak(tentacles[i], MawRim(i), 0.12f + t * 0.08f, 3f);
				}
				if (maw)
				{
					maw.open = 1.08f + 0.05f * Mathf.Sin(t * 6f);                 // the jaw still working
					maw.tremble = 0.25f + 0.5f * w;
				}
				FaceUp(monster, walk, pc.head.position, top);
				MoveFaceLight();
				if (faceLight) faceLight.intensity = Mathf.Lerp(0.8f, 0.6f, t / 4.2f);
				// The bleed aims at the ninth point from the spine's end, falling back to index 0
				// if there are fewer points; pulse swings between 0.6 and 1.0.
				var spine = tentacles[0].pts; float pulse = 0.6f + 0.4f * Mathf.Max(0f, Mathf.Sin(t * 7.5f));
				fx.Bleed(ChestPoint() + toDoor * 0.08f, toDoor * 0.6f + Vector3.down,
					Mathf.Lerp(260f, 90f, t / 4.2f) * pulse, spine[Mathf.Max(0, spine.Count - 9)] + Vector3.down * 0.05f, 45f);
				fx.RedHold(Mathf.Lerp(0.3f, 0.55f, t / 4.2f));
				// The glance down his own body, then away from it through the mouth.
				if (t > 0.35f && t < 2.3f) { tEase = 2.4f; tPitch = 74f; tRoll = 8f; }
				if (t >= 2.3f) { tEase = 3.2f; tRoll = Mathf.Lerp(8f, -4f, w); LookAtPoint(MouthPoint()); }
				if (fx.arms)
				{
					fx.arms.raise = Mathf.Lerp(0.3f, 0f, Mathf.Clamp01((t - 0.6f) / 1.6f));
					fx.arms.twitch = Mathf.Lerp(1f, 0.2f, t / 2f);
				}
				nextSpurt -= Time.deltaTime;
				// The gap between spurts widens over time, 0.65 + 0.25*t: after one at t = 2 the
				// next comes 1.15 s later.
				if (nextSpurt <= 0f) { nextSpurt = 0.65f + t * 0.25f; fx.Spurt(ChestPoint() + toDoor * 0.1f, toDoor + Vector3.up * 0.2f, 60, 2f, 45f); }
				if (t > 0.8f && t - Time.deltaTime <= 0.8f) Sfx.Play("heartbeat", 0.8f, 0.9f);
				if (t > 2.4f && t - Time.deltaTime <= 2.4f) { Sfx.At("flesh_squelch", MouthPoint(), 0.9f, 0.6f, false, 8f); Sfx.Play("theo_gasp", 0.7f, 0.9f); }
				if (t > 3.3f && t - Time.deltaTime <= 3.3f) Sfx.Play("heartbeat", 0.6f, 0.75f);
				yield return null;
			}
			// ---------------------------------------------------------------- fade out and hand over
			Sfx.I.SetTinnitus(0.4f);
			// The fade is awaited in full before DieCinematic takes over.
			yield return Hud.I.Fade(1f, 0.9f);
			DieCinematic(title, sub);
		}
	}
}
