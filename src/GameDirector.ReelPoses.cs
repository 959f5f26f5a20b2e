/*
 * Scripted takes for recording reel footage. Most reel coroutines first pose the scene through a
 * pose helper, which builds a debug state for a given night, clears its guests, runs ReelSetup and
 * places or frames the player camera. They then call ReelCapture.Begin with the take name and
 * drive the scene with timed waits, named marks, view switches, sounds and edits to the shared
 * state, which they push to StateVisuals.Apply. Cut and ReelCut reuse the pose helpers mid-take,
 * holding the view black while the scene is rebuilt. ReelTV and TVGlass share the static reelFill
 * light, which is created once and then only moved and toggled.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Waterline
{
  public partial class GameDirector : MonoBehaviour
  {
    /// <summary>
    /// Pitch in degrees from the raised eye point (TVNear lifted by TVEye) to TV.ScreenPos, taken
    /// as atan2 of the height difference over the z difference and then negated. Only y and z
    /// enter, so an x offset of the screen has no effect. For example, a screen 0.3 below the eye
    /// and 1.0 ahead in z gives atan2(-0.3, 1.0) ≈ -16.7°, which is negated to about +16.7.
    /// </summary>
    private static float TVPitch => -Mathf.Atan2(TV.ScreenPos.y - (TVNear.y + TVEye), TV.ScreenPos.z - TVNear.z) * Mathf.Rad2Deg;
    /// <summary>
    /// Aims from the same raised eye point at TVCorner, so the yaw and pitch start from where the
    /// Dolly in ReelTV ends.
    /// </summary>
    private void Corner(out float yaw, out float pitch) => Aim(TVNear + Vector3.up * TVEye, TVCorner, out yaw, out pitch);

    /// <summary>
    /// Resets to a guest-free night-6 state with the storm off, then puts the player at TVFar with
    /// a 24° pitch and places the drowned phantom at a fixed room position.
    /// </summary>
    private void PoseTV()
    {
      var s = DebugHooks.StateForNight(6);
      s.guests.Clear();
      ReelSetup(s, Phase.Night);
      Atmos.I.storm = false;
      // The fill light may survive from an earlier take; it stays off here until TVGlass turns it
      // on again after the screen goes off.
      if (reelFill) reelFill.enabled = false;
      var pc = PlayerController.I;
      pc.EyeHeight = 1.58f;
      pc.Teleport(TVFar, 0f, 24f);
      TV.I.Phantom(true, new Vector3(-4.55f, 0, 1.7f), 100f, "Char_Drowned", "Drowned", 2);
    }

    /// <summary>The room, seen against the screen — just enough for the glass to read as a window and for the light to be on the face.</summary>
    private static void TVGlass(float dark = 0.45f)
    {
      // If the screen object is not found, r stays null and the material step is skipped, but the
      // fill light below is still set up.
      var s = GameObject.Find("TVRig/TVScreen");
      var r = s ? s.GetComponent<Renderer>() : null;
      // sharedMaterial is changed, so the new _Dark value reaches every renderer that uses that
      // material, not just this one.
      if (r) r.sharedMaterial.SetFloat("_Dark", dark);
      // The light is created only on the first call; later calls reuse it and reset only its
      // position, range, intensity and enabled flag.
      if (reelFill == null)
      {
        reelFill = new GameObject("ReelFill").AddComponent<Light>();
        reelFill.type = LightType.Point; reelFill.shadows = LightShadows.None;
        reelFill.color = new Color(0.55f, 0.62f, 0.8f);    // the TV room itself, cold and dim
      }
      // Placed relative to TVNear each time, so it follows any change to that point.
      reelFill.transform.position = TVNear + new Vector3(0.35f, 1.9f, -0.2f);
      reelFill.range = 2.6f; reelFill.intensity = 1.6f; reelFill.enabled = true;
    }

    private IEnumerator ReelTV(string take)
    {
      var rc = ReelCapture.I; var pc = PlayerController.I;
      // The fade is set to 1 before capture begins, and ReelFade after Begin then moves it.
      PoseTV(); rc.fade = 1f;
      yield return Quiet(2f);
      rc.Begin(take);
      yield return ReelFade(0, 0.8f);
      yield return Quiet(0.5f);
      TV.I.Show(TV.Channel.Room, true, 60f);
      rc.Mark("on"); yield return Quiet(0.4f);
      // Pushes the camera in to TVNear at TVPitch, so the view ends square on the screen.
      yield return Dolly(TVNear, 0f, TVPitch, TVEye, 5.6f);
      rc.Mark("close"); yield return Quiet(2.6f);
      Corner(out float yaw, out float pitch);
      rc.Mark("turn");
      // The turn is stepped by hand instead of being yielded whole, so the loop can act partway
      // through it; t adds up the frame times of the turn.
      var look = Turn(yaw, pitch, 1.15f);
      float t = 0;
      while (look.MoveNext())
      {
        // The flashOn check makes this fire once, on the first frame after 0.35 s into the turn.
        if (t > 0.35f && !pc.flashOn) { pc.SetFlash(true); Sfx.Play("flashlight_click", 0.6f); rc.Mark("flashlight"); }
        yield return look.Current; t += Time.deltaTime;
      }
      rc.Mark("empty"); yield return Quiet(1.3f);

      // The phantom is moved behind the near spot while the camera faces the corner, so it appears
      // only in the reflection when the view comes back.
      TV.I.Phantom(true, TVNear + Vector3.back * TVBehind, 0, "Char_Drowned", "Drowned", 2);
      var turnBack = Turn(0f, TVPitch, 0.95f); t = 0;
      while (turnBack.MoveNext())
      {
        // Switches the TV off once, on the first frame past 0.3 s, and darkens the glass with
        // TVGlass at the same moment.
        if (t > 0.3f && TV.I.IsOn) { TV.I.Off(); TVGlass(); rc.Mark("off"); }
        yield return turnBack.Current; t += Time.deltaTime;
      }
      // If the turn finishes before 0.3 s, the screen is still switched off here, but no "off"
      // mark is written.
      if (TV.I.IsOn) { TV.I.Off(); TVGlass(); }
      rc.Mark("glass"); yield return Quiet(1.4f);

      Atmos.I.Flash(0.9f); rc.Mark("flash"); yield return Quiet(1f);
      // The phantom moves from TVBehind to TVBehindClose while the flash is on screen.
      TV.I.Phantom(true, TVNear + Vector3.back * TVBehindClose, 0, "Char_Drowned", "Drowned", 2);
      Atmos.I.Flash(1f); Sfx.Play("sting_mirror", 0.9f, 0.7f); rc.Mark("sting");
      yield return Quiet(0.55f);
      rc.view = ReelCapture.View.Black; rc.Mark("black");
      // The phantom is hidden only after the view is black, so its removal is never seen.
      TV.I.Phantom(false);
      yield return Quiet(3.2f);
    }

    /// <summary>
    /// k picks the shot. For 0 and 1, Edith is a guest with value k and is framed from her chair.
    /// For 2, she is added with value 3 and framed from a fixed spot. For 3 and above, she has
    /// drowned, the bath-body flags are set and the bath is framed with the flashlight on.
    /// </summary>
    private void PoseEdith(int k)
    {
      var s = DebugHooks.StateForNight(6);
      s.guests.Clear();
      if (k < 3) s.AddGuest("Edith", k == 2 ? 3 : k);
      else
      {
        // These flags and Fate.Drowned replace the guest entry, so for k ≥ 3 Edith exists only as
        // the body in the bath.
        s.Set("bathBody"); s.Set("bathBodyDay6"); s.Set("bathBodyWho:Edith"); s.Set("bathBodyStage:1"); s.Set("bathBodySeed:7");
        s.edith = Fate.Drowned;
      }
      ReelSetup(s, Phase.Day);
      Atmos.I.storm = false;
      if (k < 2)
      {
        // The head position is read after ReelSetup, so it reflects the state just built.
        var head = StateVisuals.I.GuestHead("Edith");
        Frame(EdithChairCam, 1.22f, head + Vector3.down * 0.12f);
        return;
      }
      if (k == 2)
      {
        Frame(new Vector3(-2.7f, 0.05f, 1.75f), 1.5f, new Vector3(-2.7f, 1.3f, 3.45f));
        return;
      }
      Frame(new Vector3(3.6f, 0.05f, -2.85f), 1.3f, new Vector3(3.3f, 0.66f, -3.58f));
      PlayerController.I.SetFlash(true);
    }

    /// <summary>
    /// Four shots of Edith, separated by ReelCut(1) to ReelCut(3), each one reposing the scene with
    /// PoseEdith.
    /// </summary>
    private IEnumerator ReelEdith(string take)
    {
      var rc = ReelCapture.I; var pc = PlayerController.I;
      PoseEdith(0);
      yield return Quiet(2f);
      rc.Begin(take);
      rc.Mark("well");
      var head = StateVisuals.I.GuestHead("Edith");
      // The push is started on ReelCapture's coroutine host, so it keeps moving while this
      // coroutine waits on Say. StopCoroutine ends it before the next cut.
      var push = Dolly(EdithChairCam + new Vector3(0, 0, -0.3f), pc.Yaw, pc.Pitch + 2f, 1.2f, 5.8f);
      rc.StartCoroutine(push);
      yield return Quiet(0.5f);
      yield return Say("EDITH", "I'm glad you let me in, Theo. I'd be singing with them by now.", "voice_old_woman", 1f, head, false);
      yield return Quiet(5.3f);
      rc.StopCoroutine(push);

      yield return ReelCut(1);
      rc.Mark("sick");
      // The head is looked up again after each cut because PoseEdith has rebuilt the scene.
      head = StateVisuals.I.GuestHead("Edith");
      push = Dolly(EdithChairCam + new Vector3(0, 0, -0.3f), pc.Yaw, pc.Pitch + 2f, 1.2f, 5.8f);
      rc.StartCoroutine(push);
      yield return Quiet(0.35f);
      Sfx.At("theo_cough", head, 0.55f, 1.35f, false, 8f, null);
      yield return Quiet(0.9f);
      yield return Say("EDITH", "I'm fine, dear. Just a cough. It's only... {salt}.", "voice_old_woman", 0.96f, head, false);
      yield return Quiet(4.6f);
      rc.StopCoroutine(push);

      yield return ReelCut(2);
      rc.Mark("turned");
      var edith = StateVisuals.I.GuestModel("Edith");
      push = Dolly(new Vector3(-2.7f, 0.05f, 2.25f), pc.Yaw, pc.Pitch - 1f, 1.5f, 6.2f);
      rc.StartCoroutine(push);
      yield return Quiet(1.3f);
      rc.Mark("turn");
      if (edith)
      {
        Quaternion q0 = edith.transform.rotation, q1 = Quaternion.Euler(0, 180f, 0);
        // Turns Edith to 180° yaw over 1.7 s with SmoothStep easing.
        for (float t = 0; t < 1.7f; t += Time.deltaTime) { edith.transform.rotation = Quaternion.Slerp(q0, q1, Mathf.SmoothStep(0, 1, t / 1.7f)); yield return null; }
        // The loop exits before t/1.7 reaches 1, so the end rotation is set exactly here.
        edith.transform.rotation = q1;
      }
      head = StateVisuals.I.GuestHead("Edith");
      yield return Say("EDITH", "Don't be frightened, dear. It's only water. {You're mostly water too.}", "voice_old_woman", 0.85f, head, false);
      yield return Quiet(4.4f);
      rc.StopCoroutine(push);

      yield return ReelCut(3);
      rc.Mark("bath");
      // The push starts from wherever PoseEdith(3) left the player, moved 0.2 back in z.
      push = Dolly(pc.transform.position + new Vector3(0, 0, -0.2f), pc.Yaw, pc.Pitch + 4f, 1.42f, 6f);
      rc.StartCoroutine(push);
      Sfx.At("water_drip", BathTap, 0.6f, 1f, false, 6f, null);
      yield return Quiet(0.9f);
      yield return Say("THEO", "Cold. Lying back in the water like she's just having a bath. {Her eyes are open.}", null, 1f, null, false);
      yield return Quiet(2.2f);
      Sfx.At("water_drip", BathTap, 0.6f, 0.95f, false, 6f, null);
      yield return Quiet(3f);
      rc.StopCoroutine(push);
      rc.view = ReelCapture.View.Black; rc.Mark("black");
      Hud.I.ClearAll();
      yield return Quiet(3.4f);
    }

    /// <summary>
    /// Black is set before posing and again after it, so the view is black for the pose and the two
    /// frames that follow. Only then does it switch to the player view.
    /// </summary>
    private IEnumerator ReelCut(int k)
    {
      var rc = ReelCapture.I;
      rc.view = ReelCapture.View.Black;
      PoseEdith(k);
      rc.view = ReelCapture.View.Black;
      yield return null;
      yield return null;
      rc.view = ReelCapture.View.Player;
    }

    private void ReelHandprint()
    {
      // The flag is set and applied before the lookup, so the handprint object can be placed right
      // away if it exists.
      state.Set("handprint");
      StateVisuals.I.Apply(state);
      var print = GameObject.Find("WindowHandprint");
      if (print == null) return;
      // The print takes the x and y of HandprintAt, but its z is fixed at 4.108.
      print.transform.position = new Vector3(HandprintAt.x, HandprintAt.y, 4.108f);
      print.transform.localScale = new Vector3(0.36f, 0.36f, 1f);
    }

    private IEnumerator ReelDoor(string take)
    {
      var rc = ReelCapture.I;
      PoseDoor();
      rc.view = ReelCapture.View.Black;
      yield return Quiet(2f);
      rc.Begin(take);
      yield return Quiet(0.5f);
      // Three knocks, 0.62 s apart, each with its own "knock" mark.
      for (int i = 0; i < 3; i++)
      {
        Visitor.I.Knock("knock_polite", 0.8f, 1.4f); rc.Mark("knock");
        yield return Quiet(0.62f);
      }
      yield return Quiet(0.4f);
      Peephole.I.Force(true); rc.view = ReelCapture.View.Peep; rc.Mark("peep");
      yield return Quiet(1.9f);
      rc.Mark("line");
      yield return Say("AVA?", "Daddy, please. It's cold out here.", "voice_wrong_girl", 1f, Visitor.I.VoicePos, true);
      yield return Quiet(4.1f);
      Visitor.I.Knock("knock_polite", 0.8f, 1.4f); rc.Mark("knock");
      yield return Quiet(0.55f);
      PlayerController.I.SetFlash(true);                                      // the light goes on

      Sfx.Play("flashlight_click", 0.7f);
      rc.Mark("light");
      yield return Quiet(1f);
      rc.Mark("closer");
      var t1 = Visitor.I.model.transform;
      // Moves the visitor 0.42 forward in z over 3 s with SmoothStep easing toward the lens.
      Vector3 p1a = t1.position, p1b = p1a + new Vector3(0, 0, 0.42f);
      for (float t = 0; t < 3f; t += Time.deltaTime) { t1.position = Vector3.Lerp(p1a, p1b, Mathf.SmoothStep(0, 1, t / 3f)); yield return null; }
      yield return Quiet(0.35f);
      rc.view = ReelCapture.View.Black; rc.Mark("black");
      // The peephole is released only after the view is black, so the switch is never seen.
      Peephole.I.Force(false);
      yield return Quiet(0.7f);
      Sfx.Play("deadbolt", 0.9f);
      rc.Mark("deadbolt");
      yield return Quiet(3.8f);
    }

    private IEnumerator ReelAsk(string take)
    {
      var rc = ReelCapture.I;
      PoseDoor();
      PlayerController.I.SetFlash(true);
      Peephole.I.Force(true);
      rc.view = ReelCapture.View.Black;
      yield return Quiet(2.5f);
      rc.Begin(take);
      rc.view = ReelCapture.View.Peep; rc.Mark("peep");
      // The knocks here come every 0.3 s, much faster than in ReelDoor.
      for (int i = 0; i < 3; i++) { Visitor.I.Knock("knock_polite", 0.85f, 1.4f); rc.Mark("knock"); yield return Quiet(0.3f); }
      yield return Quiet(0.15f);
      rc.Mark("line1");
      yield return Say("AVA?", "Dad? Dad, it's me!", "voice_wrong_girl", 1f, Visitor.I.VoicePos, true);
      yield return Quiet(1.85f);
      rc.Mark("line2");
      yield return Say("AVA?", "Daddy, please. It's cold out here.", "voice_wrong_girl", 1f, Visitor.I.VoicePos, true);
      yield return Quiet(2.7f);
      rc.Mark("menu");
      yield return Quiet(2.4f);
      Sfx.Play("ui_click", 0.6f);
      rc.Mark("pick");
      yield return Quiet(0.9f);
      // Rain drops to 0.12 for the hushed answer and goes back to 1 at the sting.
      Sfx.I.SetRain(0.12f);
      rc.Mark("hush");
      yield return Quiet(0.9f);
      rc.Mark("answer");
      Sfx.Play("drone_low", 0.55f, 0.9f);
      yield return Say("AVA?", "...Your little girl. Your {princess}, Daddy.", "voice_wrong_girl", 0.88f, Visitor.I.VoicePos, true);
      // Moves the visitor 0.5 forward in z over 4.2 s. There is no final assignment, so it stops
      // at the last frame's eased position.
      var tq = Visitor.I.model.transform; Vector3 q1 = tq.position, q2 = q1 + new Vector3(0, 0, 0.5f);
      for (float t = 0; t < 4.2f; t += Time.deltaTime) { tq.position = Vector3.Lerp(q1, q2, Mathf.SmoothStep(0, 1, t / 4.2f)); yield return null; }
      rc.Mark("close");
      Sfx.Play("heartbeat", 0.45f); yield return Quiet(2.1f);
      Sfx.Play("scare_sting", 0.9f); rc.Mark("sting");
      rc.view = ReelCapture.View.Black;
      Peephole.I.Force(false);                                 // the lens goes dark the same instant
      Sfx.I.SetRain(1f);
      yield return Quiet(0.7f);
      Sfx.Play("deadbolt", 0.9f);
      rc.Mark("deadbolt");
      yield return Quiet(1f);
      for (int i = 0; i < 2; i++) { Visitor.I.Knock("knock_polite", 0.7f, 1.4f); rc.Mark("knock"); yield return Quiet(0.3f); }
      yield return Quiet(0.25f);
    }

    /// <summary>
    /// Night-6 view of the front door from inside, with no guests, no storm and the flashlight on.
    /// </summary>
    private void PoseFrontDoor()
    {
      var s = DebugHooks.StateForNight(6);
      s.guests.Clear();
      ReelSetup(s, Phase.Night);
      Atmos.I.storm = false;
      Frame(new Vector3(0.1f, 0.05f, -2.2f), 1.55f, new Vector3(0f, 1.15f, -4.1f));
      PlayerController.I.SetFlash(true);
    }

    private void PoseWindowBoards()
    {
      var s = DebugHooks.StateForNight(3);
      s.guests.Clear();
      // The window is set to no boards and not broken, so the boarding in ReelRules and ReelBoards
      // starts from bare glass.
      s.window = 0; s.windowBroken = false;
      ReelSetup(s, Phase.Night);
      Atmos.I.storm = false;
      Frame(new Vector3(-1.75f, 0.05f, 2.15f), 1.55f, new Vector3(-1.75f, 1.45f, 4.1f));
      PlayerController.I.SetFlash(true);
    }

    private void PoseStock()
    {
      var s = DebugHooks.StateForNight(3);
      s.guests.Clear();
      // Supplies start at zero so the stocking count in ReelRules climbs from empty.
      s.supplies = 0;
      ReelSetup(s, Phase.Day);
      Atmos.I.storm = false;
      Frame(new Vector3(3.75f, 0.05f, 3.62f), 1.45f, new Vector3(4.66f, 0.95f, 3.76f));
    }

    /// <summary>
    /// Same black-hold as ReelCut, but it takes any pose action, such as PoseWindowBoards or
    /// PoseStock.
    /// </summary>
    private IEnumerator Cut(System.Action pose)
    {
      var rc = ReelCapture.I;
      rc.view = ReelCapture.View.Black;
      pose();
      rc.view = ReelCapture.View.Black;
      yield return null;
      yield return null;
      rc.view = ReelCapture.View.Player;
    }

    private IEnumerator ReelRules(string take)
    {
      var rc = ReelCapture.I; var pc = PlayerController.I;
      PoseFrontDoor();
      // The door is set to 0 and applied before capture, so the take opens with no boards.
      state.door = 0; StateVisuals.I.Apply(state);
      yield return Quiet(1.5f);
      rc.Begin(take);
      rc.Mark("door");
      // Door boards go 1 to 4, one nail sound, one Apply and one shake for each.
      for (int i = 1; i <= 4; i++)
      {
        yield return Quiet(0.6f);
        Sfx.Play("hammer_nail", 0.9f, Random.Range(0.95f, 1.05f));
        state.door = i; StateVisuals.I.Apply(state);
        pc.Shake(0.12f, 0.15f);
      }
      yield return Quiet(0.7f);
      yield return Cut(PoseWindowBoards);
      rc.Mark("window");
      for (int i = 1; i <= 3; i++)
      {
        yield return Quiet(0.6f);
        Sfx.Play("hammer_nail", 0.9f, Random.Range(0.95f, 1.05f));
        state.window = i; StateVisuals.I.Apply(state);
        pc.Shake(0.12f, 0.15f);
      }
      yield return Quiet(0.8f);
      yield return Cut(PoseStock);
      rc.Mark("stock");
      Sfx.Play("search", 0.6f);
      // Supplies climb to 9, 0.22 s apart. The three rations below then bring them back to 6.
      for (int i = 1; i <= 9; i++)
      {
        yield return Quiet(0.22f);
        state.supplies = i; StateVisuals.I.Apply(state);
      }
      yield return Quiet(0.9f);
      rc.Mark("ration");
      for (int i = 0; i < 3; i++)
      {
        yield return Quiet(0.75f);
        Sfx.Play("eat", 0.7f);
        state.supplies--; StateVisuals.I.Apply(state);
      }
      yield return Quiet(1f);
    }

    private IEnumerator ReelWho(string take)
    {
      var rc = ReelCapture.I;
      var pc = PlayerController.I;
      PoseWho();
      rc.view = ReelCapture.View.Black;
      yield return Quiet(2f);
      rc.Begin(take);
      yield return Quiet(0.4f);
      Visitor.I.Knock("knock_polite", 1f, 1f); rc.Mark("knock");
      yield return Quiet(0.7f);
      Visitor.I.Knock("knock_polite", 1f, 1f);
      yield return Quiet(0.8f);
      Peephole.I.Force(true);
      rc.view = ReelCapture.View.Peep; rc.Mark("peep");
      yield return Quiet(0.6f);
      rc.Mark("say1");
      // The first line is spoken from the visitor's voice position while the peephole view is up.
      yield return Hud.I.Say("WALT?", "Brennan! It's Walt. Open up, it's coming up the {stairs}.", "voice_man", 1f, Visitor.I.VoicePos, true);
      Peephole.I.Force(false);
      rc.view = ReelCapture.View.Player;
      LookAtWho(out float yaw, out float pitch);
      rc.Mark("turn");
      yield return Turn(yaw, pitch, 0.9f);
      // The inside Walt is the first extra spawned by PoseWho. If there is none, inside is null
      // and the second line gets no position.
      var inside = Visitor.I.Extras.Count > 0 ? Visitor.I.Extras[0] : null;
      rc.Mark("say2");
      yield return Hud.I.Say("WALT?", "Don't open it, Theo. {I'm} Walt.", "voice_man", 0.94f, inside ? (Vector3?)inside.transform.position + Vector3.up * 1.6f : null, false);
      rc.Mark("count");
      // The view switches between peephole and room twice, 0.9 s per state.
      for (int i = 0; i < 2; i++)
      {
        yield return Quiet(0.9f);
        Peephole.I.Force(true); rc.view = ReelCapture.View.Peep;
        yield return Quiet(0.9f);
        Peephole.I.Force(false); rc.view = ReelCapture.View.Player;
      }
      yield return Quiet(0.6f);
      rc.Mark("lunge");
      Sfx.Play("scare_sting", 0.9f);
      if (inside)
      {
        // Moves the inside Walt in a straight line, not eased, to a fixed point near the player
        // over 0.3 s.
        Vector3 a = inside.transform.position, b = new Vector3(0.02f, 0, -3.0f);
        for (float t = 0; t < 0.3f; t += Time.deltaTime) { inside.transform.position = Vector3.Lerp(a, b, t / 0.3f); yield return null; }
      }
      yield return Quiet(0.3f);
      rc.view = ReelCapture.View.Black; rc.Mark("black");
      yield return Quiet(3.6f);
    }

    /// <summary>
    /// Night-5 scene with the power off and the player turned toward the house. One Walt stands
    /// outside at StandPos and a mutated second Walt stands inside at WhoInside.
    /// </summary>
    private void PoseWho()
    {
      var s = DebugHooks.StateForNight(5);
      s.guests.Clear();
      ReelSetup(s, Phase.Night);
      Learn("eyes");
      Atmos.I.SetPower(false);
      var pc = PlayerController.I;
      pc.EyeHeight = 1.58f;
      pc.Teleport(new Vector3(0f, 0.05f, -3.45f), 180f, 0f);
      pc.SetFlash(true);
      Visitor.I.Spawn("Char_Walt", "Walt", 0, 0.6f, Visitor.StandPos, 0f);
      Mutation.Apply(Visitor.I.SpawnExtra("Char_Walt", "Walt", 1, WhoInside, 180f), "Walt", 1, 0f);
    }
    private void LookAtWho(out float yaw, out float pitch)
    {
      var w = Visitor.I.Extras.Count > 0 ? Visitor.I.Extras[0] : null;
      // The aim point is the _SockFace child if one is found. Failing that, it is 1.6 above the
      // extra, and with no extra, 1.6 above WhoInside.
      Vector3 aim = w ? (Mutation.Find(w.transform, "_SockFace") ? Mutation.Find(w.transform, "_SockFace").position : w.transform.position + Vector3.up * 1.6f)
                        : WhoInside + Vector3.up * 1.6f;
      // The eye point matches the teleport in PoseWho: 0.05 floor height plus the 1.58 eye height
      // gives 1.63.
      Aim(new Vector3(0f, 1.63f, -3.45f), aim + new Vector3(-0.18f, 0.24f, 0f), out yaw, out pitch);
    }

    private IEnumerator ReelTide(string take)
    {
      var rc = ReelCapture.I;
      // The reel lights are switched off and the view held black while DebugEnding(7) sets up.
      // Capture begins only after 2.5 s, once the view is back.
      Dev.Ignore = true;
      if (reelFill) reelFill.enabled = false;
      if (reelRim) reelRim.enabled = false;
      rc.fade = 0f; rc.fov = 0f;
      rc.view = ReelCapture.View.Black;
      DebugEnding(7);
      yield return Quiet(2.5f);
      rc.view = ReelCapture.View.Player;
      rc.Begin(take);
      // After Begin, the take just records 50 s of whatever the ending plays.
      yield return Quiet(50f);
    }

    // The door taking its boards two at a time, then the window.
    private IEnumerator ReelBoards(string take)
    {
      var rc = ReelCapture.I; var pc = PlayerController.I;
      PoseFrontDoor();
      state.door = 0; StateVisuals.I.Apply(state);
      yield return Quiet(1.5f);
      rc.Begin(take);
      rc.Mark("door0");
      yield return Quiet(0.45f);
      // Steps by two: n = 2, 4, … up to DoorMax, with a mark named after each count. An odd
      // DoorMax such as 5 would stop at 4.
      for (int n = 2; n <= GameState.DoorMax; n += 2)
      {
        Sfx.Play("hammer_nail", 0.9f, Random.Range(0.95f, 1.05f));
        state.door = n; StateVisuals.I.Apply(state);
        pc.Shake(0.12f, 0.15f);
        rc.Mark("door" + n);
        yield return Quiet(0.5f);
      }
      yield return Quiet(0.15f);
      yield return Cut(PoseWindowBoards);
      rc.Mark("window0");
      yield return Quiet(0.4f);
      // The window uses the same two-at-a-time steps, up to WindowMax.
      for (int n = 2; n <= GameState.WindowMax; n += 2)
      {
        Sfx.Play("hammer_nail", 0.9f, Random.Range(0.95f, 1.05f));
        state.window = n; StateVisuals.I.Apply(state);
        pc.Shake(0.12f, 0.15f);
        rc.Mark("window" + n);
        yield return Quiet(0.5f);
      }
      yield return Quiet(0.5f);
    }

    private IEnumerator ReelStorm(string take)
    {
      var rc = ReelCapture.I; var pc = PlayerController.I;
      var s = DebugHooks.StateForNight(7);
      s.guests.Clear();
      // The door starts fully boarded, so the slams have planks to knock loose.
      s.door = GameState.DoorMax;
      ReelSetup(s, Phase.Night);
      Atmos.I.SetPower(false);
      Atmos.I.storm = false;
      Frame(new Vector3(0.05f, 0.05f, -2.55f), 1.58f, new Vector3(0f, 1.25f, -4.1f));
      pc.SetFlash(true);
      Visitor.I.Spawn("Char_Drowned", "Drowned", 2, 1f, Visitor.StandPos, 0f);
      yield return Quiet(1.5f);
      rc.Begin(take);
      yield return Quiet(0.3f);
      for (int i = 0; i < 4; i++)
      {
        // Four slams with alternating sounds and a random pitch.
        Visitor.I.Knock(i % 2 == 0 ? "door_slam" : "door_slam_2", 1f, Random.Range(0.85f, 1f));
        pc.Shake(0.6f, 0.3f);
        rc.Mark("slam");
        // From the second slam on, the top plank (index door − 1) drops with two random vectors
        // and the count goes down by one. That is at most three planks per take.
        if (i >= 1 && state.door > 0)
        {
          int left = state.door - 1;
          StateVisuals.I.DropPlank(false, left,
            new Vector3(Random.Range(-0.8f, 0.8f), Random.Range(0.6f, 1.4f), Random.Range(1.5f, 2.8f)),
            new Vector3(Random.Range(-300f, 300f), Random.Range(-200f, 200f), Random.Range(-300f, 300f)));
          Sfx.Play("wood_crack", 0.9f, Random.Range(0.9f, 1.1f));
          state.door = left; StateVisuals.I.Apply(state);
        }
        // The last gap is shorter, so the breach follows the fourth slam sooner.
        yield return Quiet(i == 3 ? 0.45f : 0.62f);
      }
      rc.Mark("breach");
      var kill = MonsterKill("Drowned", true, "THE DOOR GAVE WAY.", "");
      float t0 = Time.time;
      while (kill.MoveNext() && Time.time - t0 < 9.5f) yield return kill.Current;
      rc.Mark("killed");
    }

    /// <summary>
    /// Night-6 framing from RadiatorFeet toward RescueBoat.Radiator, with a bare unbroken window
    /// and the mirror4 flag set.
    /// </summary>
    private void PoseRadiator()
    {
      var s = DebugHooks.StateForNight(6);
      s.guests.Clear();
      s.window = 0; s.windowBroken = false; s.Set("mirror4");
      ReelSetup(s, Phase.Night);
      Atmos.I.storm = false;
      Frame(RadiatorFeet, 1.5f, RescueBoat.Radiator);
      PlayerController.I.SetFlash(true);
    }

    private void PoseMirror(int night, bool day)
    {
      var s = DebugHooks.StateForNight(night);
      s.guests.Clear();
      s.Set("mirrorRig");
      ReelSetup(s, day ? Phase.Day : Phase.Night);
      Atmos.I.storm = false;
      var pc = PlayerController.I;
      pc.EyeHeight = 1.5f;
      // A teleport followed by a MoveTo to the same spot, run on ReelCapture's coroutine host. The
      // pose is set at once and then driven by MoveTo as well.
      pc.Teleport(MirrorFeet, 0f, 38f);
      ReelCapture.I.StartCoroutine(pc.MoveTo(MirrorFeet, 0f, 38f, 0.05f, true));
      StateVisuals.I.MirrorRigOut(true);
      // The day and night stagings use different Mirror9C calls; both are given the night number
      // and the shared state.
      if (day) Mirror9C.I.Stage(night, state);
      else Mirror9C.I.StageNight(night, state);
      Mirror9C.I.Rendering = true;
      // Mirror rendering is switched on before the view changes to the mirror.
      ReelCapture.I.view = ReelCapture.View.Mirror;
    }
  }
}
