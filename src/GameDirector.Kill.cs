/*
 * Runs the guests' idle daytime talk and supplies the geometry, motion and staging for the monster
 * death scenes, plus the playtest death runner and the radiator-and-mirror helpers.
 * GuestDayChatter loops for one day, choosing an Exchange between two guests or an Aside from one,
 * and plays each line through GuestLine until the day ends or the player interrupts. For the kill
 * visuals, OpenSleeve cuts a monster's arm down to its cloth cuff through CuffOnly and returns a
 * Sleeve. Out and Lead turn that Sleeve into the start of each tendril, and CoilRound, StabPath
 * and MawPath fill a KillFx.Tentacle's point list before calling KillFx.Rebuild. DebugKill resets
 * pause, menu and cursor state before KillRun builds a night state, spawns the visitors and hands
 * off to MonsterKill.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.InputSystem;

namespace Waterline
{
    public partial class GameDirector : MonoBehaviour
    {
        /// <summary>
        /// Returns null once the guest has reached stage 3 or when call is outside 1 to 4.
        /// Otherwise every id and call pair gets a line: Edith and Walt have their own sets, and
        /// any other id uses the generic set.
        /// </summary>
        static string PhoneReactionLine(Guest g, int call)
        {
            if (g.stage >= 3 || call < 1 || call > 4) return null;
            // Edith's switch covers all four calls, so once past the guard she never reaches the
            // generic lines below.
            if (g.id == "Edith") switch (call)
            {
                case 1: return "Your daughter, dear? You sounded glad to hear her.";
                case 2: return "It's good to hear you making plans, Theo.";
                case 3: return "Don't go looking for a crossing in this weather, dear.";
                case 4: return "I'm here, Theo. You don't have to say anything.";
            }
            if (g.id == "Walt") switch (call)
            {
                case 1: return "Keep her number somewhere we can find it.";
                case 2: return "While the lines work, keep checking in with her.";
                case 3: return "Find out which bridges are open before you set out.";
                case 4: return "Bad line. We don't know anything else yet.";
            }
            // The generic set answers for any guest id other than Edith or Walt.
            switch (call)
            {
                case 1: return "Your kid? Glad you got through.";
                case 2: return "Sounds like you've got something to look forward to.";
                case 3: return "Don't head out there without a way back.";
                case 4: return "It cut out, man. That doesn't mean she hung up.";
            }
            return null;
        }

        /// <summary>Plays while nobody is being interviewed. Deliberately slow
        /// and a little rare - this is background texture, not a feature.</summary>
        IEnumerator GuestDayChatter(int n)
        {
            // The opening wait of 28 to 40 seconds keeps chatter from starting as the day begins.
            // n is the night this coroutine was started for.
            yield return new WaitForSeconds(Random.Range(28f, 40f));   // never at the start
            int beat = 0;
            // The loop ends once the phase leaves Day or the night number changes, so a coroutine
            // left over from an earlier day stops by itself.
            while (phase == Phase.Day && state.night == n)
            {
                var talk = TalkingGuests();
                // A remark needs someone able to talk, a quiet moment, no conversation in
                // progress, and at least 18 seconds since the last guest remark.
                if (talk.Count > 0 && QuietMoment && !TalkBusy && Time.time - lastGuestRemark > 18f)
                {
                    lastGuestRemark = Time.time;
                    // Odd beats with two or more talkers give an exchange, and all other beats
                    // give an aside. With three talkers, beat 0 is an aside from talk[0], beat 1
                    // an exchange, and beat 2 an aside from talk[2].
                    var lines = talk.Count >= 2 && beat % 2 == 1 ? Exchange(talk, beat)
                                                                 : Aside(talk[beat % talk.Count], beat);
                    // beat advances only when a remark is actually made, so empty waits do not
                    // move the rotation on.
                    beat++;

                    foreach (var (who, text) in lines)
                    {
                        // Each GuestLine takes time, so the day and night are checked again before
                        // every line, and a change ends the whole coroutine.
                        if (phase != Phase.Day || state.night != n) yield break;
                        // break drops only the rest of this conversation. The outer loop carries
                        // on after its long wait.
                        if (Hud.I.Choosing || InputBlocked || TalkBusy) break;   // someone came over - stop cold

                        var g = state.GetGuest(who);
                        // A missing guest, or one at stage 3 or more, cuts the conversation short.
                        if (g == null || g.stage >= 3) break;
                        yield return GuestLine(g, text);
                    }
                }
                // The gap of 45 to 70 seconds applies whether or not anything was said this round.
                yield return new WaitForSeconds(Random.Range(45f, 70f));
            }
        }

        /// <summary>Edith's line about Biscuit changes once the cat is inside
        /// or once she has asked about him.</summary>
        string EdithBiscuitLine(string beforeArrival)
        {
            // The "biscuit" flag takes priority over "biscuitAsked". The caller's line is used
            // only when neither flag is set.
            if (state.Has("biscuit")) return "Biscuit's made himself at home, hasn't he? Thank you for letting him in, dear.";
            if (state.Has("biscuitAsked")) return "I keep listening for Biscuit. Just one more scratch at the door.";
            return beforeArrival;
        }

        /// <summary>
        /// Builds a list with exactly one line for one guest. The line is picked from three
        /// variants within a tier set by the guest's stage. Any guest that is neither Edith nor
        /// Walt is written under the speaker "Dez", whatever its id.
        /// </summary>
        List<(string who, string text)> Aside(Guest g, int beat)
        {
            var lines = new List<(string, string)>();
            // which = (beat / 2 + night) % 3, so the variant changes every two beats and shifts
            // from night to night. For example, beat 3 on night 4 gives (1 + 4) % 3 = 2, the third
            // variant.
            int which = (beat / 2 + state.night) % 3;

            if (g.id == "Edith")
            {
                // Stage 2 and up uses the most changed lines, stage 1 the early symptoms, and
                // stage 0 the ordinary talk.
                if (g.stage >= 2) lines.Add(("Edith", which == 0 ? "I dreamt of the sea again. It was so warm, Theo."
                    : which == 1 ? "Biscuit would have loved the water. Cats don't, you know. He would have."
                                 : "Do you hear it? Under the rain. Somebody's humming."));
                else if (g.stage == 1) lines.Add(("Edith", which == 0 ? "Just a tickle in my throat, dear. Salt air. That's all."
                    : which == 1 ? "Could you fetch me some water? No - not from the tap."
                                 : "My hands are so cold. And I'm so thirsty."));
                else lines.Add(("Edith", which == 0 ? "In '57 the water stopped at the third floor. Everybody said it never would again."
                    : which == 1 ? EdithBiscuitLine("I keep thinking Biscuit got out. He's clever. Cleverer than me.")
                                 : "You're a good boy, Theo. Your daughter's lucky. Tell her I said so."));
            }
            else if (g.id == "Walt")
            {
                // Walt's ordinary third variant also depends on the night: before night 5 he
                // describes the sounds on the stairs, and from night 5 on he describes knocking.
                if (g.stage >= 2) lines.Add(("Walt", which == 0 ? "The shop's still down there. I can see the lights. Underwater. Isn't that funny?"
                    : which == 1 ? "Stop counting cans, Theo. Nobody's hungry down there."
                                 : "I went swimming in my sleep. Woke up soaked."));
                else if (g.stage == 1) lines.Add(("Walt", which == 0 ? "Pipes are sweating. Smell that? Low tide. Ten floors up."
                    : which == 1 ? "I'm fine. Bit of a chill. Don't look at me like that."
                                 : "Can't get the taste of salt out of my mouth."));
                else lines.Add(("Walt", which == 0 ? "Forty years I ran that shop. Forty years and the river takes it in a week."
                    : which == 1 ? "We ration. Half a can each, morning and night. No arguing."
                                 : state.night < 5 ? "You hear them on the stairs at night? Up and down, slow. Like they've got all the time in the world."
                                                  : "You hear the ones on the stairs? They knock like they've got all the time in the world."));
            }
            else
            {
                // Dez has two tiers only: stage 2 and up, and one shared set for stages 0 and 1.
                if (g.stage >= 2) lines.Add(("Dez", which == 0 ? "I picked up a frequency nobody's using. It's just breathing. Thousands of them."
                    : which == 1 ? "My skin's peeling, man. Underneath it's... shiny."
                                 : "Stop staring. I'm still me. Mostly."));
                else lines.Add(("Dez", which == 0 ? "Sorry about the coughing. It tastes like seawater. Is that normal? That's not normal."
                    : which == 1 ? "If I can find a battery, I'll check the ham bands. Somebody out there has to be talking."
                                 : "Your daughter's across the river? There's still boats. Some of them are even boats."));
            }
            // Each branch above adds exactly one entry.
            return lines;
        }

        /// <summary>Guests talking to EACH OTHER, chosen by which pair of
        /// them is present.</summary>
        List<(string who, string text)> Exchange(List<Guest> gs, int beat)
        {
            // Builds a scripted conversation for the first matching pair of guests present.
            var lines = new List<(string, string)>();
            var got = new HashSet<string>();
            foreach (var x in gs) got.Add(x.id);
            // anyIll checks every guest passed in, not only the pair. For example, an ill Dez
            // switches Edith and Walt to their coughing exchange. Only the Edith and Walt pair
            // reads this flag.
            bool anyIll = gs.Exists(g => g.stage >= 1);
            // turn = (beat / 2 + night) % 2 picks between a pair's two conversations. For example,
            // beat 1 on night 3 gives (0 + 3) % 2 = 1, the second one.
            int turn = (beat / 2 + state.night) % 2;

            // Pairs are tested in the order Edith and Walt, Edith and Dez, then Walt and Dez, so
            // with all three present the first pair wins.
            if (got.Contains("Edith") && got.Contains("Walt"))
            {
                if (anyIll) { lines.Add(("Walt", "You're coughing, Edith.")); lines.Add(("Edith", "So are you, Walter. Let's not count.")); }
                else if (turn == 0)
                {
                    lines.Add(("Edith", "Walter, you still owe me for the eggs from the spring."));
                    lines.Add(("Walt", "Put it on my tab, Edith. The shop's at the bottom of the river."));
                    lines.Add(("Edith", "Then you'll pay me in peaches."));
                }
                else
                {
                    lines.Add(("Walt", "In '57, where'd your family go?"));
                    lines.Add(("Edith", "The roof. Three days on the roof. My father sang the whole time."));
                    lines.Add(("Walt", "...Let's not do the singing this time."));
                }
            }
            else if (got.Contains("Edith") && got.Contains("Dez"))
            {
                if (turn == 0)
                {
                    lines.Add(("Edith", "Young man, you should eat something."));
                    lines.Add(("Dez", "Can't keep it down, ma'am. Water's fine though. Water's... really good."));
                    lines.Add(("Edith", "Not from the tap. Promise me."));
                }
                else
                {
                    lines.Add(("Dez", "Mrs. Edith, what was it like? The last flood?"));
                    lines.Add(("Edith", "Wet, dear. And then it stopped. That's the part I keep waiting for."));
                }
            }
            else if (got.Contains("Walt") && got.Contains("Dez"))
            {
                if (turn == 0)
                {
                    lines.Add(("Walt", "You're the kid with the antenna on the roof."));
                    // Dez's answer changes from night 6 on.
                    lines.Add(("Dez", state.night >= 6 ? "Was. The roof's got waterspouts now. Antenna's in the river." : "Was. The storm took it the first week. Antenna's in the river."));
                    lines.Add(("Walt", "Huh. Tough break, kid."));
                }
                else
                {
                    lines.Add(("Dez", "You smell the salt too, right? It's not just me?"));
                    lines.Add(("Walt", "It's not just you. Breathe through your mouth. Doesn't help, but you'll feel busy."));
                }
            }
            // When no known pair is present, the result falls back to an aside from the first
            // guest, so gs must not be empty.
            if (lines.Count == 0) return Aside(gs[0], beat);
            return lines;
        }

        /// <summary>
        /// Turns the monster's yaw toward eye and eases the rig's lean up toward it. The weight 1 -
        /// exp(-8·dt) keeps the turn speed independent of frame rate; at 60 fps it moves about
        /// 12.5% of the remaining angle each frame.
        /// </summary>
        static void FaceUp(Transform monster, CharacterWalk rig, Vector3 eye, float top)
        {
            Vector3 toTarget = eye - monster.position;
            // Flattening to the horizontal means only yaw changes here, and pitch is handled
            // through lean.
            toTarget.y = 0f;
            // The size check avoids LookRotation with a near-zero vector when the eye is almost
            // straight above.
            if (toTarget.sqrMagnitude > 0.0001f)
                monster.rotation = Quaternion.Slerp(monster.rotation, Quaternion.LookRotation(toTarget),
                                                        1f - Mathf.Exp(-8f * Time.deltaTime));
            // Without a rig the monster only turns.
            if (!rig) return;
            // The head is taken as 0.12 below the given top height.
            float head = monster.position.y + top - 0.12f;
            // The horizontal distance is held to at least 0.3 so the angle does not jump at close
            // range. The result is clamped to 0 to 38 degrees, so the monster only ever looks up.
            // For example, an eye 0.18 above the head at a distance of 1 gives about 10 degrees.
            float tilt = Mathf.Clamp(Mathf.Atan2(eye.y - head, Mathf.Max(0.3f, toTarget.magnitude)) * Mathf.Rad2Deg, 0f, 38f);
            // Lean changes by at most 60 degrees per second.
            rig.lean = Mathf.MoveTowards(rig.lean, tilt, 60f * Time.deltaTime);
        }

        /// <summary>
        /// Moves f in a straight line to `to` at speed units per second, one step per frame. It
        /// plays a wet step sound about every 0.6 units and keeps the player's view on the figure's
        /// head.
        /// </summary>
        IEnumerator Lunge(Transform f, Vector3 to, float speed)
        {
            Vector3 from = f.position;
            float len = Vector3.Distance(from, to);
            // A near-zero distance ends the move at once, which also keeps s / len from dividing
            // by zero.
            if (len < 0.01f) yield break;
            Vector3 dir = to - from;
            dir.y = 0f;
            // The facing is set once, from the flattened direction of travel.
            if (dir.sqrMagnitude > 0.0001f) f.rotation = Quaternion.LookRotation(dir);
            int step = 0;
            float acc = 0f;
            for (float s = 0f; s < len; s += speed * Time.deltaTime)
            {
                f.position = Vector3.Lerp(from, to, s / len);
                // acc collects the distance walked. Once it passes 0.6 it resets and plays the
                // next of step_wet_0 to step_wet_3 in turn.
                if ((acc += speed * Time.deltaTime) > 0.6f) { acc = 0f; Sfx.At("step_wet_" + (step++ % 4), f.position, 0.9f, 0.75f); }
                // The view target is 0.15 below the top of the figure's visible renderers.
                LookAtPoint(f.position + Vector3.up * (TopOf(f) - 0.15f));
                yield return null;
            }
            // The last frame's s can stop short of len, so the position snaps to the target.
            f.position = to;
        }

        /// <summary>Coil a tendril once round the waist: out of the sleeve (or
        /// off the trunk), then a ring round her that drops as it goes.</summary>
        static void CoilRound(KillFx.Tentacle t, Vector3 root, Vector3 waist, Vector3 facing,
                              float a0, Vector3 outDir, float lead)
        {
            // r is the radius of the ring wrapped round the waist.
            const float r = 0.215f;
            // side is the horizontal axis at right angles to facing, and with facing it forms the
            // frame the ring is drawn in.
            Vector3 side = Vector3.Cross(Vector3.up, facing).normalized;
            Vector3 d = root - waist;
            // The a0 passed in is replaced by the root's angle round the waist in that frame, so
            // the ring starts on the side nearest the root.
            a0 = Mathf.Atan2(Vector3.Dot(d, facing), Vector3.Dot(d, side));
            // fp is the outward direction at angle a0, and ft is the ring's direction of travel
            // there, the derivative of the ring formula at a0.
            Vector3 fp = Mathf.Cos(a0) * side + Mathf.Sin(a0) * facing;
            Vector3 ft = -Mathf.Sin(a0) * side + Mathf.Cos(a0) * facing;
            // A is where the approach curve meets the ring.
            Vector3 A = waist + fp * r;
            t.pts.Clear();
            Vector3 roll = root, arrive;
            // A real outward vector means the tendril comes out of a sleeve. Out returns zero only
            // when there is neither sleeve nor socket.
            if (outDir.sqrMagnitude > 0.01f)
            {
                t.pts.Add(root);                    // starts AT the sleeve
                t.pts.Add(root + outDir * (lead * 0.5f));
                roll = root + outDir * lead;
                arrive = roll + outDir * 0.2f;      // leaves along its OWN vector
            }
            else
            {
                // A socket tendril has no sleeve and no outward vector: it
                // starts on the trunk and bends out to its own side of the spine.
                arrive = root + side * Mathf.Sign(Vector3.Dot(d, side)) * 0.28f + Vector3.down * 0.06f;
            }
            // The last control point sits behind A along ft, so the curve meets the ring moving in
            // the same direction the ring then winds.
            Vector3 pull = A - ft * 0.24f;
            // A cubic Bezier through roll, arrive, pull and A, sampled at 19 points from u = 0 to
            // u = 1.
            for (int k = 0; k <= 18; k++)
            {
                float u = k / 18f;
                float m = 1f - u;
                t.pts.Add(m * m * m * roll + 3f * m * m * u * arrive + 3f * m * u * u * pull + u * u * u * A);
            }
            // The ring starts at k = 1 because k = 0 would repeat A. Forty steps sweep 2.4π, 1.2
            // turns, and drop 0.12 over the full wrap.
            for (int k = 1; k <= 40; k++)
            {
                float u = k / 40f;
                float q = a0 + u * Mathf.PI * 2.4f;
                t.pts.Add(waist + (Mathf.Cos(q) * side + Mathf.Sin(q) * facing) * r + Vector3.down * (u * 0.12f));
            }
            KillFx.Rebuild(t);
        }

        /// <summary>
        /// Uses the sleeve's own outward vector when there is a sleeve. Otherwise it uses the
        /// socket's down direction, or zero when there is neither, which CoilRound treats as a
        /// trunk socket.
        /// </summary>
        static Vector3 Out(Sleeve sl, Transform sock) { return sl == null ? (sock ? -sock.up : Vector3.zero) : sl.Out; }
        /// <summary>
        /// Without a sleeve, the lead-out length defaults to 0.12.
        /// </summary>
        static float Lead(Sleeve sl) { return sl == null ? 0.12f : sl.Lead; }

        /// <summary>The cuff on the given side: tentacles on the sock arm are
        /// hidden, and the arm's cloth is cut down to its cuff.</summary>
        static Sleeve OpenSleeve(Transform monster, string side)
        {
            // Renderers on inactive objects are included in the search.
            Sleeve found = null;
            foreach (Renderer r in monster.GetComponentsInChildren<Renderer>(true))
            {
                string n = r.transform.name;
                // Tendrils parented under this side's sock arm are hidden.
                if (n.Contains("Mut_Tentacle") && r.transform.parent
                    && r.transform.parent.name.EndsWith("_SockArm" + side))
                { r.enabled = false; continue; }

                // Only this side's plain arm renderers are processed; anything with "Sock" in its
                // name is skipped.
                if (!n.EndsWith("_Arm" + side) || n.Contains("Sock")) continue;

                Sleeve fromMesh = CuffOnly(r);
                // An arm whose cuff cannot be found is hidden.
                if (fromMesh == null) { r.enabled = false; continue; }   // no geometry, no arm

                // If several arms match, the last one found becomes the returned sleeve. The
                // result is null when none match.
                found = fromMesh;
            }
            return found;
        }

        /// <summary>The cuff, from the mesh: the open end is wherever the
        /// vertices stop, in the arm's co-ordinates.</summary>
        static Sleeve CuffOnly(Renderer r)
        {
            MeshFilter mf = r.GetComponent<MeshFilter>();
            Mesh mesh = mf ? mf.sharedMesh : null;
            // Vertices and triangles can only be read from a readable mesh, so anything else gives
            // no cuff.
            if (mesh == null || !mesh.isReadable) return null;

            Material[] mats = r.sharedMaterials;
            var cloth = new List<int>();
            // Cloth submeshes are recognised by a material name containing "Cloth". The loop stops
            // at whichever of the submesh and material counts is smaller.
            for (int i = 0; i < mesh.subMeshCount && i < mats.Length; i++)
                if (mats[i] && mats[i].name.Contains("Cloth")) cloth.Add(i);
            // With no cloth there is nothing to keep, and with all cloth there is nothing to cut
            // away, so both give null.
            if (cloth.Count == 0 || cloth.Count == mesh.subMeshCount) return null;

                        // Only vertices referenced by cloth triangles are gathered.
                        Vector3[] verts = mesh.vertices;
            var used = new HashSet<int>();
            foreach (int i in cloth)
                foreach (int v in mesh.GetTriangles(i)) used.Add(v);

            // The opening: the biggest gap in height between the cloth's vertices.
            var heights = new List<float>();
            foreach (int v in used) heights.Add(verts[v].y);
            heights.Sort();
            float best = 0f, cut = 0f;
            // The cut is the midpoint of the largest gap between neighbouring sorted heights. For
            // example, heights 0.00, 0.01, 0.30 and 0.31 give a gap of 0.29 and a cut at 0.155.
            for (int k = 1; k < heights.Count; k++)
                if (heights[k] - heights[k - 1] > best)
                { best = heights[k] - heights[k - 1]; cut = (heights[k] + heights[k - 1]) * 0.5f; }
            // A largest gap under 0.02 means the cloth has no opening to find.
            if (best < 0.02f) return null;          // one continuous ring

            Vector3 hi = Vector3.zero, lo = Vector3.zero;
            int nh = 0, nl = 0;
            foreach (int v in used)
            {
                // Vertices above the cut are averaged into hi and those below into lo.
                if (verts[v].y > cut) { hi += verts[v]; nh++; }
                else { lo += verts[v]; nl++; }
            }
            // Each end needs at least three vertices for its average to be meaningful.
            if (nh < 3 || nl < 3) return null;
            hi /= nh; lo /= nl;

            // The cuff's radius: the mean distance of each end's vertices from
            // the arm's axis, the smaller of the two, in world scale.
            var outward = (lo - hi).normalized;
            float ph = 0f, pl = 0f;
            foreach (int v in used)
            {
                Vector3 rel = verts[v] - (verts[v].y > cut ? hi : lo);
                // This is the perpendicular distance from the axis line through the vertex's own
                // end centre.
                float dist = (rel - outward * Vector3.Dot(rel, outward)).magnitude;
                if (verts[v].y > cut) ph += dist; else pl += dist;
            }
            // Only the x scale is applied, taken as a positive value.
            float cuffRadius = Mathf.Min(ph / nh, pl / nl) * Mathf.Abs(r.transform.lossyScale.x);

            // A copy of the mesh keeps only the cloth submeshes, paired with their materials in
            // the same order, and the filter is pointed at the copy.
            Mesh wear = Object.Instantiate(mesh);
            wear.name = mesh.name + "_Cuff";
            wear.subMeshCount = cloth.Count;
            var mt = new Material[cloth.Count];
            for (int i = 0; i < cloth.Count; i++)
            { wear.SetTriangles(mesh.GetTriangles(cloth[i]), i); mt[i] = mats[cloth[i]]; }
            mf.sharedMesh = wear;
            r.sharedMaterials = mt;
            r.enabled = true;
            // inLocal lies 0.03 back up the axis from the upper end, and endLocal lies 0.015 past
            // the open end, both in the arm's local space.
            return new Sleeve { arm = r.transform, inLocal = hi - outward * 0.03f, endLocal = lo + outward * 0.015f, radius = cuffRadius };
        }

        /// <summary>One arm's share: root -> open end -> the point she is
        /// striking.</summary>
        static void FromSleeve(KillFx.Tentacle t, Vector3 root, Vector3 outDir, float lead,
                               Vector3 bend, Vector3 tip, int n, float wriggle, float seed)
        {
            // end is where the tendril leaves the cuff.
            Vector3 end = root + outDir * lead;
            float reach = Vector3.Distance(end, tip);
            if (reach < 0.03f)   // the tip is (nearly) at the open end: no arc to draw
            {
                t.pts.Clear();
                t.pts.Add(root);
                t.pts.Add(root + outDir * (lead * 0.5f));
                t.pts.Add(tip);
                return;
            }
            // Pull the middle control point toward the sleeve's own direction,
            // capped, so the curve cannot bulge far past the straight line.
            bend = Vector3.Lerp(bend, end + outDir * Mathf.Min(0.25f, reach * 0.5f), 0.6f);
            // The curve runs from the open end through the adjusted bend to the tip. This method
            // does not call Rebuild, so its callers do that themselves.
            KillFx.Curve(t.pts, end, bend, tip, n, wriggle, seed, true);
            // Inserting the midpoint and then the root at index 0 leaves the points in the order
            // root, midpoint, then the curve.
            t.pts.Insert(0, root + outDir * (lead * 0.5f));
            t.pts.Insert(0, root);
        }

        // Meat: root -> hand -> needle tip -> a short pass through the chest.
        static void StabPath(KillFx.Tentacle t, Vector3 root, Vector3 outDir, float lead,
                             Vector3 tip, Vector3 chest, Vector3 facing, float through)
        {
            // The bend is the root-to-tip midpoint raised by 0.12. The curve uses 14 points,
            // wriggle 0.08 and seed 3.
            FromSleeve(t, root, outDir, lead, (root + tip) * 0.5f + Vector3.up * 0.12f, tip, 14, 0.08f, 3f);
            if (through > 0.01f)
            {
                // The extension continues straight along the last segment's direction, adding four
                // even steps that reach `through` past the tip.
                Vector3 along = (tip - t.pts[t.pts.Count - 2]).normalized;
                for (int k = 1; k <= 4; k++)
                    t.pts.Add(tip + along * (through * k / 4f));
            }
            KillFx.Rebuild(t);
        }

        // Throat -> mouth -> the point she is striking, and a short pass
        // through the chest.
        static void MawPath(KillFx.Tentacle t, Vector3 throat, Vector3 mouth, Vector3 tip,
                            Vector3 chest, Vector3 facing, float through, int seed)
        {
            List<Vector3> pts = t.pts;
            pts.Clear();
            // Four evenly spaced points run from the throat to the mouth, both ends included.
            for (int k = 0; k <= 3; k++)
                pts.Add(Vector3.Lerp(throat, mouth, k / 3f));
            Vector3 reach = tip - mouth;
            // When the tip is at the mouth, the path is only the straight run.
            if (reach.sqrMagnitude > 1e-6f)
            {
                var curve = new List<Vector3>();
                // The midpoint is shifted up or down by 0.04·(seed - 1): seed 0 lowers it 0.04,
                // seed 1 leaves it, and seed 2 raises it. The seed also changes the wriggle.
                KillFx.Curve(curve, mouth, (mouth + tip) * 0.5f + Vector3.up * 0.04f * (seed - 1), tip,
                             12, 0.25f, 2f + seed * 1.3f, true);
                // The curve is added from its second entry onward.
                for (int k = 1; k < curve.Count; k++) pts.Add(curve[k]);
                if (through > 0.01f)
                {
                    // As in StabPath, four steps carry the point list `through` beyond the tip
                    // along its final direction.
                    Vector3 along = (tip - pts[pts.Count - 2]).normalized;
                    for (int k = 1; k <= 4; k++)
                        pts.Add(tip + along * (through * k / 4f));
                }
            }
            KillFx.Rebuild(t);
        }

        /// <summary>Every arm of her off.</summary>
        static void HideArms(Transform monster)
        {
            // Unlike OpenSleeve, this hides tendril renderers on every arm and socket, including
            // ones on inactive objects.
            foreach (Renderer r in monster.GetComponentsInChildren<Renderer>(true))
                if (r.transform.name.Contains("Mut_Tentacle")) r.enabled = false;
        }

        static float TopOf(Transform f)
        {
            // The result is the height above the pivot of the highest enabled renderer, ignoring
            // EyeShine objects. With no renderer found it stays 1.6. It is clamped to 1 to 2.1, so
            // a bounds top 2.4 above the pivot gives 2.1.
            float top = 1.6f;
            bool found = false;
            foreach (Renderer r in f.GetComponentsInChildren<Renderer>())
            {
                if (!r.enabled || r.transform.name.StartsWith("EyeShine")) continue;
                float h = r.bounds.max.y - f.position.y;
                if (!found || h > top) { top = h; found = true; }
            }
            return Mathf.Clamp(top, 1f, 2.1f);
        }

        void DieCinematic(string title, string sub)
        {
            // The screen goes fully black at once, before the death routine starts.
            StopEverything();
            Hud.I.SetFadeAlpha(1f);
            StartCoroutine(DeathRoutine(title, sub, true, true));
        }

        // FOR PLAYTESTING ONLY.
        public void DebugKill(int k)
        {
            // Only test numbers from 1 to KillTests run.
            if (k < 1 || k > KillTests) return;

            // Menu and pause state is undone first: audio is unpaused, time scale restored, and
            // the cursor locked and hidden for play.
            StopEverything();
            InMenu = false;
            paused = false;
            AudioListener.pause = false;
            Time.timeScale = 1f;
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            Hud.I.SetSerif("", "");
            Hud.I.SetCrosshair(true);
            StartCoroutine(KillRun(k));
        }

        // What the door is left at for a death: opened to it, or boarded shut until it gives way.
        static class DoorBoards { public const int Open = 0, Closed = GameState.DoorMax; }

        IEnumerator KillRun(int k)
        {
            // Each test picks a night: test 1 uses night 5, test 2 night 6, test 3 night 4, and
            // any other test night 7.
            int ni = k == 1 ? 5 : k == 2 ? 6 : k == 3 ? 4 : 7;
            GameState g = DebugHooks.StateForNight(ni);
            // Tests 3 and up board the door fully, because in those tests it is broken down rather
            // than opened.
            g.door = k >= 3 ? DoorBoards.Closed : DoorBoards.Open;

            state = g;
            snapshot = g.Clone();
            InGame = true;
            // Input stays blocked for the whole run.
            InputBlocked = true;
            Hud.I.SetFadeAlpha(1f);
            // KillNames must have an entry at index k.
            yield return Hud.I.Card($"DEATH {k}", KillNames[k], 2f);
            ApplyWorld(Phase.Night);
            Atmos.I.SetPower(false);
            PlayerController pc = PlayerController.I;
            pc.frozen = true;
            pc.EyeHeight = 1.58f;
            // The player is frozen, with the eye height set, and placed facing the door.
            pc.Teleport(new Vector3(0.05f, 0.05f, -2.55f), 180f, 3f);

            Visitor v = Visitor.I;
            v.Clear();
            // Test 1 uses the girl, test 2 Walt, and tests 3 and up a drowned visitor.
            string who = k == 1 ? "Girl" : (k == 2 ? "Walt" : "Drowned");
            v.Spawn("Char_" + who, who, who == "Drowned" ? 2 : 3, 1f, Visitor.StandPos, 0f);

            if (k == 4)   // a real pair at the door, and Edith with them
            {
                v.SpawnExtra("Char_Drowned", "Drowned", 2, new Vector3(-1.1f, 0f, -5.6f), 30f);
                v.SpawnExtra("Char_Edith", "Edith", 3, new Vector3(1f, 0f, -5.4f), -30f);
            }

            yield return Hud.I.Fade(0f, 0.8f);
            yield return Quiet(0.5f);

            // In tests 1 and 2 the door is opened to the visitor. In the other tests it is slammed
            // three times and then given way, which is shown by passing true to MonsterKill.
            if (k <= 2)
            {
                yield return OpenDoor(-70f, 0.6f);
                Sfx.Play(k == 1 ? "voice_wrong_girl" : "groan", 1f, 0.9f, true);
                yield return Quiet(0.35f);
                yield return MonsterKill(who, false,
                    k == 1 ? "IT WASN'T HER." : "IT WASN'T WALT ANYMORE.",
                    k == 1 ? "IT SOUNDED LIKE AVA THROUGH THE DOOR." : "YOU OPENED THE DOOR TO IT.");
            }
            else
            {
                // The door gives way: three slams, then the bash.
                for (int i = 0; i < 3; i++)
                {
                    // The two slam sounds alternate, each with a camera shake and a 0.9-second
                    // quiet spell.
                    v.Knock(i % 2 == 0 ? "door_slam" : "door_slam_2", 1f, Random.Range(0.85f, 1f));
                    pc.Shake(0.6f, 0.4f);
                    yield return Quiet(0.9f);
                }
                yield return MonsterKill(who, true, "THE DOOR GAVE WAY.",
                    k == 3 ? "THE BARRICADE BROKE. THERE IS STILL WOOD IN THE FURNITURE."
                           : "THE BARRICADE COULDN'T HOLD THEM. REINFORCE IT, AND BRACE THE DOOR.");
            }
        }
        /// <summary>
        /// The mirror scene starts only while input is not blocked.
        /// </summary>
        public void DebugMirror() { if (!InputBlocked) StartCoroutine(MirrorScene()); }

        /// <summary>The shaving mirror on the broom handle: by day, once per
        /// night from night 4 to 7, once it has been rigged.</summary>
        public bool MirrorAvailable =>
            state != null && phase == Phase.Day && state.Has("mirrorRig")
            && state.night >= 4 && state.night <= 7 && !state.Has("mirror" + state.night);

        public bool InNightMirror { get; private set; }

        /// <summary>
        /// The night mirror is offered from night 3 to 5, after Hollis has knocked and if it has
        /// not been used that night. It is also withheld while a visitor waits, a door talk or the
        /// finale runs, or a visitor model is present or bashing. After night 3 it needs the
        /// night-3 flag or the day-mirror flag from night 4; for example, night 4 with only
        /// "mirror4" set qualifies.
        /// </summary>
        public bool NightMirrorAvailable =>
            state != null && phase == Phase.Night && hollisKnocked
            && state.night >= 3 && state.night <= 5 && !state.Has("mirrorN" + state.night)
            && !visitorWaiting && !InDoorTalk && !finaleActive
            && (Visitor.I == null || ((Visitor.I.model == null) && !Visitor.I.Bashing))
            && (state.night == 3 || state.Has("mirrorN3") || state.Has("mirror4"));

        /// <summary>
        /// The sound point is 0.3 above the radiator, with a fixed position used when no radiator
        /// object is found.
        /// </summary>
        Vector3 RadiatorPos
        {
            get
            {
                Transform r = World.T("Radiator");
                return r ? r.position + Vector3.up * 0.3f : new Vector3(-1.75f, 0.4f, 3.85f);
            }
        }

        /// <summary>
        /// Each knock varies its pitch by up to 4% either way. With times = 3 the routine takes
        /// about 3 × 0.34 + 0.5 = 1.52 seconds.
        /// </summary>
        IEnumerator Knock(int times, float pitch = 1f)
        {
            for (int i = 0; i < times; i++)
            {
                Sfx.At("pipe_knock", RadiatorPos, 0.9f, pitch * Random.Range(0.96f, 1.04f));
                yield return new WaitForSeconds(0.34f);
            }
            yield return new WaitForSeconds(0.5f);
        }

        /// <summary>
        /// Shows the text under the speaker label "SIGN".
        /// </summary>
        IEnumerator Sign(string text)
        {
            yield return Hud.I.Say("SIGN", text);
        }

        /// <summary>
        /// Waits frame by frame until s seconds of scaled time have passed. A value of s at or
        /// below zero returns without waiting a frame.
        /// </summary>
        static IEnumerator Pause(float s) { for (float t = 0; t < s; t += Time.deltaTime) yield return null; }

        /// <summary>
        /// Plays the radiator knocks and Theo's thoughts. It then sets "mirrorRig", the flag
        /// MirrorAvailable requires, and refreshes the world visuals to match.
        /// </summary>
        IEnumerator MirrorIntro()
        {
            yield return Pause(1.2f);
            Sfx.At("pipe_knock_33", RadiatorPos, 0.9f, 1f, false, 14f);
            yield return Pause(3.4f);
            yield return Muse("THEO", "Three knocks, then three more. Coming through the radiator.");
            yield return Muse("THEO", "The pipe goes down to Hollis in 9C. Could be him.");
            yield return Muse("THEO", "I can't get down there. But with the {shaving mirror} on the broom handle I can see into his window.");
            state.Set("mirrorRig");
            StateVisuals.I.Apply(state);
        }

        /// <summary>The mirror is the player's eyes - turn the torch off for
        /// its whole lifetime. Returns whether it was on, so it goes back.</summary>
        bool PocketFlash()
        {
            // The torch is switched off, with a quiet click, only if it was on. The returned value
            // lets the caller turn it back on afterwards.
            PlayerController p = PlayerController.I;
            bool was = p.flashOn;
            if (was) { p.SetFlash(false); Sfx.Play("flashlight_click", 0.4f, 0.9f, true); }
            return was;
        }
    }
}
