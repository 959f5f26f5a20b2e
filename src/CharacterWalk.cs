using System.Collections.Generic;
using UnityEngine;

namespace Waterline
{
    /// <summary>Walk cycle for characters that have no skeleton to drive. One is
    /// added: a pelvis, a thigh and shin each side and an arm each side, laid in
    /// root space, and the body mesh is skinned to them with smoothstepped
    /// weights. Legs are told apart by height and side, arms by whether a vertex
    /// lies beyond the trunk and close to the shoulder-to-elbow segment.</summary>
    public class CharacterWalk : MonoBehaviour
    {
        /// <summary>Rigs are shared per source mesh.</summary>
        class Rig
        {
            public Mesh mesh;
            /// <summary>
            /// hip and knee are root-space heights, and legX is each leg's distance from the centre
            /// line. cycle is the distance walked per full stride cycle.
            /// </summary>
            public float hip, knee, legX, height, cycle;
            public Vector3 shoulderL, shoulderR; // root-space, above the elbows
            public Matrix4x4[] bind; // pelvis, thighL, shinL, thighR, shinR, armL, armR
        }

        /// <summary>
        /// Keyed by source mesh and never emptied. Every character on one mesh reuses the rig made
        /// from the first character's body placement and elbows.
        /// </summary>
        static readonly Dictionary<Mesh, Rig> rigs = new Dictionary<Mesh, Rig>();

        Transform pelvis, thighL, thighR, shinL, shinR, armL, armR, foreL, foreR;
        Vector3 pelvisRest;
        Quaternion foreRestL, foreRestR;

        public bool Ready { get { return rig != null; } }
        /// <summary>Forward lean set from outside, which no world motion shows.</summary>
        [System.NonSerialized] public float lean;
        /// <summary>Arms raised forward, left and right separately.</summary>
        [System.NonSerialized] public float reachL, reachR;
        Rig rig;

        // The untouched source, kept for face variants.
        Mesh originalBody;
        Material[] originalMaterials;
        Matrix4x4 originalBodyToRoot;
        Vector3 originalElbowL, originalElbowR;

        Vector3 lastPos;
        bool hasLast;
        float phase, amount;

        Quaternion foreOffL = Quaternion.identity;
        Quaternion foreOffR = Quaternion.identity;

        /// <summary>
        /// Swing, Knee, ArmSwing and ForeSwing are in degrees; Bob and Sway are in root-space
        /// units.
        /// </summary>
        const float Swing = 24f, Knee = 38f, ArmSwing = 8f, ForeSwing = 12f;
        const float Bob = 0.014f, Sway = 0.012f;

        void Awake()
        {
            // Build is skipped under a HeadShots root, so no bones exist and Ready stays false.
            if (transform.root != transform && transform.root.name == "HeadShots")
            {
                enabled = false; // posed for head shots: left standing
                return;
            }
            Build();
        }

        static Transform FindSuffix(Transform root, string suffix)
        {
            // The search includes inactive objects and this transform itself, and the first match
            // in hierarchy order wins.
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (t.name.EndsWith(suffix)) return t;
            return null;
        }

        void Build()
        {
            var bodyT = FindSuffix(transform, "_Body");
            if (bodyT == null) return; // a fallback capsule: no mesh to skin

            var mf = bodyT.GetComponent<MeshFilter>();
            var mr = bodyT.GetComponent<MeshRenderer>();
            // MakeRig reads the vertices, so an unreadable mesh leaves the character unrigged.
            if (mf == null || mr == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable) return;

            var armLT = FindSuffix(transform, "_ArmL");
            var armRT = FindSuffix(transform, "_ArmR");
            var sockArmL = FindSuffix(transform, "_SockArmL");
            var sockArmR = FindSuffix(transform, "_SockArmR");

            // Maps body mesh space into this object's local space, where every rig point lives.
            var bodyToRoot = transform.worldToLocalMatrix * bodyT.localToWorldMatrix;
            originalBody = mf.sharedMesh;
            originalMaterials = mr.sharedMaterials;
            originalBodyToRoot = bodyToRoot;
            // Without a forearm object, the elbow is taken at ±0.22 across and 1.1 up.
            originalElbowL = armLT ? transform.InverseTransformPoint(armLT.position) : new Vector3(-0.22f, 1.1f, 0f);
            originalElbowR = armRT ? transform.InverseTransformPoint(armRT.position) : new Vector3(0.22f, 1.1f, 0f);

            if (!rigs.TryGetValue(mf.sharedMesh, out rig))
            {
                rig = MakeRig(mf.sharedMesh, bodyToRoot,
                    armLT ? transform.InverseTransformPoint(armLT.position) : new Vector3(-0.22f, 1.1f, 0f),
                    armRT ? transform.InverseTransformPoint(armRT.position) : new Vector3(0.22f, 1.1f, 0f));
                rigs[mf.sharedMesh] = rig;
            }

            // Bones are built per character even when the rig is shared. Their positions must
            // match the rig's bind poses: pelvis at hip height, thighs at hip and shins at knee,
            // each ±legX across.
            pelvis = Bone("WalkPelvis", transform, new Vector3(0, rig.hip, 0));
            thighL = Bone("WalkThighL", pelvis, new Vector3(-rig.legX, rig.hip, 0));
            shinL = Bone("WalkShinL", thighL, new Vector3(-rig.legX, rig.knee, 0));
            thighR = Bone("WalkThighR", pelvis, new Vector3(rig.legX, rig.hip, 0));
            shinR = Bone("WalkShinR", thighR, new Vector3(rig.legX, rig.knee, 0));
            armL = Bone("WalkArmL", pelvis, rig.shoulderL);
            armR = Bone("WalkArmR", pelvis, rig.shoulderR);
            pelvisRest = pelvis.localPosition;

            // The forearms and the sock wrist cuffs are their own objects and ride
            // their arm bone. The sock face and neck coverings, the hair and the
            // growth ride the pelvis.
            if (armLT) { armLT.SetParent(armL, true); foreL = armLT; foreRestL = armLT.localRotation; }
            if (armRT) { armRT.SetParent(armR, true); foreR = armRT; foreRestR = armRT.localRotation; }
            if (sockArmL) sockArmL.SetParent(armL, true);
            if (sockArmR) sockArmR.SetParent(armR, true);

            // Children are copied to a list first, because GetDirectChildren reads by index and
            // reparenting shifts those indices mid-loop.
            foreach (var t in new List<Transform>(GetDirectChildren()))
            {
                if (t == bodyT || t == pelvis) continue;
                if (t.name.EndsWith("_SockFace") || t.name.EndsWith("_SockNeck")
                    || t.name.Contains("Growth") || t.name.Contains("Hair"))
                    t.SetParent(pelvis, true);
            }

            var materials = mr.sharedMaterials;
            var shadow = mr.shadowCastingMode;
            var recv = mr.receiveShadows;
            // The settings are read before removal. DestroyImmediate is used so the MeshRenderer
            // is gone before a SkinnedMeshRenderer is added to the same object.
            Object.DestroyImmediate(mr);
            Object.DestroyImmediate(mf);

            var smr = bodyT.gameObject.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = rig.mesh;
            // This order must match the bind poses and the weight indices 0 to 6 from MakeRig.
            smr.bones = new[] { pelvis, thighL, shinL, thighR, shinR, armL, armR };
            smr.rootBone = pelvis;
            smr.sharedMaterials = materials;
            smr.shadowCastingMode = shadow;
            smr.receiveShadows = recv;
            // With this off, the fixed localBounds below decide culling.
            smr.updateWhenOffscreen = false;
            // Bounds are in root-bone space: the mesh centre in root space, taken down to the pelvis.
            var b = rig.mesh.bounds;
            Vector3 center = bodyToRoot.MultiplyPoint3x4(b.center) - new Vector3(0, rig.hip, 0);
            smr.localBounds = new Bounds(center, b.size);
            // This is the starting point for the first speed reading.
            lastPos = transform.localPosition;
        }

        /// <summary>Swap the body mesh and materials for a face variant. The rig is made per source mesh and
        /// reused, the bounds follow it, and passing null returns to the original.</summary>
        public void SetFaceVariant(Mesh source, Material[] materials)
        {
            // Requires a completed Build. Passing null restores the original mesh and materials.
            if (rig == null || originalBody == null) return;
            bool original = source == null;
            if (original) source = originalBody;
            Rig r;
            if (!rigs.TryGetValue(source, out r))
            {
                // The variant takes its height and leg x from the original rig, so its bind poses
                // line up with the bones already built.
                r = MakeRig(source, originalBodyToRoot, originalElbowL, originalElbowR, rigs[originalBody]);
                rigs[source] = r;
            }
            rig = r;
            var smr = FindSuffix(transform, "_Body").GetComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = r.mesh;
            smr.sharedMaterials = original ? originalMaterials : materials;
            var b = r.mesh.bounds;
            smr.localBounds = new Bounds(originalBodyToRoot.MultiplyPoint3x4(b.center) - new Vector3(0, r.hip, 0), b.size);
        }

        System.Collections.Generic.IEnumerable<Transform> GetDirectChildren()
        {
            for (int i = 0; i < transform.childCount; i++) yield return transform.GetChild(i);
        }

        /// <summary>Bones hang off root-space points; the rig is as wide as the
        /// scaled root, which is right (the bones are part of the puppet).</summary>
        static Transform Bone(string name, Transform parent, Vector3 rootSpacePos)
        {
            var t = new GameObject(name).transform;
            // Points live in ROOT space. Resolve that through the ancestors rather
            // than assuming one level up is the root: the puppet may be wrapped
            // in other objects on the way.
            var root = parent;
            while (root.parent != null && !root.GetComponent<CharacterWalk>()) root = root.parent;
            t.SetParent(parent, false);
            t.position = root.TransformPoint(rootSpacePos);
            // Bone axes match the root's, as the identity-rotation bind poses expect.
            t.rotation = root.rotation;
            return t;
        }

        /// <summary>Smoothstep of x over [a,b].</summary>
        static float Smooth(float a, float b, float x)
        {
            // InverseLerp clamps, so the result is 0 at or below a and 1 at or above b.
            return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(a, b, x));
        }

        /// <summary>Bone weights and bind poses for a source mesh, with the rig's
        /// proportions taken from the mesh's height, or from the rig whose bones it rides.</summary>
        static Rig MakeRig(Mesh src, Matrix4x4 bodyToRoot, Vector3 elbowL, Vector3 elbowR, Rig bones = null)
        {
            // The bind pose maps body mesh space to a bone at pos that has the root's axes and
            // unit scale.
            Matrix4x4 B(Vector3 pos) { return Matrix4x4.TRS(pos, Quaternion.identity, Vector3.one).inverse * bodyToRoot; }

            var r = new Rig();
            var vs = src.vertices;
            var rootV = new Vector3[vs.Length];
            // top starts at 0, so only height above the root counts, and a height under 0.8 is
            // raised to 0.8.
            float top = 0f;
            for (int i = 0; i < vs.Length; i++)
            {
                rootV[i] = bodyToRoot.MultiplyPoint3x4(vs[i]);
                top = Mathf.Max(top, rootV[i].y);
            }
            r.height = bones != null ? bones.height : Mathf.Max(0.8f, top);
            float h = r.height;
            r.hip = 0.50f * h;
            r.knee = 0.27f * h;
            // At 1.75 tall, one full cycle covers 1.16 units.
            r.cycle = 1.16f * h / 1.75f; // stride tracks height so feet stay planted
            // Leg x: the mean |x| of the skin in a low band of the legs, clamped.
            float legX = 0f; int nLeg = 0;
            for (int i = 0; i < rootV.Length; i++)
            {
                // The band is 9 to 17% of height, which is 0.16 to 0.30 at 1.75 tall. If no vertex
                // falls in it, legX is 0.09.
                if (rootV[i].y > 0.09f * h && rootV[i].y < 0.17f * h) { legX += Mathf.Abs(rootV[i].x); nLeg++; }
            }
            r.legX = bones != null ? bones.legX : nLeg > 0 ? Mathf.Clamp(legX / nLeg, 0.05f, 0.20f) : 0.09f;
            // At 1.75 tall the shoulder is 0.33 above the elbow. Its x is pulled 12% toward the
            // centre line, so an elbow at 0.22 gives 0.194.
            float shoulderH = 0.19f * h; // above the elbow
            r.shoulderL = new Vector3(elbowL.x * 0.88f, elbowL.y + shoulderH, elbowL.z);
            r.shoulderR = new Vector3(elbowR.x * 0.88f, elbowR.y + shoulderH, elbowR.z);

            var weights = new BoneWeight[rootV.Length];
            // Left and right blend across ±hipPivot around x = 0, with negative x going to the
            // left bones.
            float hipPivot = Mathf.Max(0.02f, r.legX * 0.35f);
            for (int i = 0; i < rootV.Length; i++)
            {
                var v = rootV[i];
                float[] w = new float[7]; // pelvis, thighL, shinL, thighR, shinR, armL, armR
                // The leg share fades out from 0.12·h/1.75 below the hip to 0.02 above it, which
                // is 0.755 to 0.895 at 1.75 tall.
                float legS = 1f - Smooth(r.hip - 0.12f * h / 1.75f, r.hip + 0.02f, v.y);
                float side = Smooth(-hipPivot, hipPivot, v.x); // which leg's side
                // Tight at the knee: a narrow blend window.
                float kneeS = 1f - Smooth(r.knee - 0.05f, r.knee + 0.05f, v.y);
                // The four leg weights add up to legS.
                w[1] = legS * (1f - side) * (1f - kneeS);
                w[2] = legS * (1f - side) * kneeS;
                w[3] = legS * side * (1f - kneeS);
                w[4] = legS * side * kneeS;

                // The arm is what lies beyond the trunk and near the
                // shoulder-to-elbow segment.
                float armWL = ArmWeight(v, r.shoulderL, elbowL);
                float armWR = ArmWeight(v, r.shoulderR, elbowR);
                float rest = 1f - legS; // what the legs leave to the upper body
                w[5] = rest * armWL;
                w[6] = rest * armWR;
                // Clamped because a vertex near both arms can give them more than rest.
                w[0] = Mathf.Max(0f, rest - w[5] - w[6]);

                weights[i] = Pack(w);
            }

            // Works on a copy, so the source mesh stays as it was for face variants and other
            // rigs.
            var m = Object.Instantiate(src);
            m.name = src.name + "_Walk";
            m.boneWeights = weights;
            // Uses the same order as the bones array in Build.
            r.bind = new[] { B(new Vector3(0, r.hip, 0)),
                             B(new Vector3(-r.legX, r.hip, 0)), B(new Vector3(-r.legX, r.knee, 0)),
                             B(new Vector3(r.legX, r.hip, 0)), B(new Vector3(r.legX, r.knee, 0)),
                             B(r.shoulderL), B(r.shoulderR) };
            m.bindposes = r.bind;
            r.mesh = m;
            return r;
        }

        /// <summary>Arm weight of a root-space vertex: beyond the trunk, close to the
        /// shoulder-to-elbow segment, and not far past the elbow.</summary>
        static float ArmWeight(Vector3 v, Vector3 shoulder, Vector3 elbow)
        {
            Vector3 axis = elbow - shoulder;
            // t is the position along shoulder-to-elbow, clamped to 0..1. The floor avoids
            // dividing by zero if the two points coincide.
            float t = Mathf.Clamp01(Vector3.Dot(v - shoulder, axis) / Mathf.Max(1e-4f, axis.sqrMagnitude));
            // Past the elbow, the closest point on the segment is the elbow itself. For an elbow
            // at x 0.22, beyond is zero inside |x| 0.12 and full past 0.19.
            float near = Vector3.Distance(v, shoulder + axis * t);
            // Laterally beyond the trunk, measured from the elbow's x:
            float beyond = Smooth(Mathf.Abs(elbow.x) - 0.10f, Mathf.Abs(elbow.x) - 0.03f, Mathf.Abs(v.x));
            // Arms are thin: only skin close to the segment counts.
            float column = 1f - Smooth(0.06f, 0.11f, near);
            // Weaker near the shoulder, full from partway down the arm.
            float length = Mathf.Lerp(0.25f, 1f, Smooth(0f, 0.4f, t));
            // The last factor cuts off skin past the elbow: full weight up to 0.06 beyond it along
            // the arm, and zero past 0.10.
            return beyond * column * length * Smooth(-0.02f, 0.02f, Vector3.Dot(v - elbow, -axis.normalized) + 0.08f);
        }

        static BoneWeight Pack(float[] w)
        {
            var idx = new int[w.Length];
            for (int k = 0; k < idx.Length; k++) idx[k] = k;
            // Indices are sorted by weight, largest first, because a BoneWeight holds only four.
            System.Array.Sort(idx, (p, q) => w[q].CompareTo(w[p]));
            float s = 0f;
            for (int k = 0; k < 4; k++) s += w[idx[k]];
            // A vertex with no weight is bound wholly to the pelvis.
            if (s < 1e-5f) return new BoneWeight { boneIndex0 = 0, weight0 = 1f };
            // The four kept weights are rescaled to sum to 1.
            return new BoneWeight
            {
                boneIndex0 = idx[0], weight0 = w[idx[0]] / s,
                boneIndex1 = idx[1], weight1 = w[idx[1]] / s,
                boneIndex2 = idx[2], weight2 = w[idx[2]] / s,
                boneIndex3 = idx[3], weight3 = w[idx[3]] / s
            };
        }

        void LateUpdate()
        {
            if (rig == null || pelvis == null) return;
            float dt = Time.deltaTime;
            // A zero frame time would divide by zero in the speed below.
            if (dt <= 0f) return;

            Vector3 pos = transform.localPosition;
            Vector3 delta = pos - lastPos;
            delta.y = 0f;
            // Local motion is scaled by the parent's scale to give speed in world units, and
            // vertical motion is ignored.
            if (transform.parent) delta = Vector3.Scale(delta, transform.parent.lossyScale);
            lastPos = pos;
            // The first frame reads a speed of zero, because there is no previous position yet.
            float speed = hasLast ? delta.magnitude / dt : 0f;
            hasLast = true;

            bool walking = speed > 0.08f && speed < 3.5f; // faster than this is a jump, not a walk
            // The walk blends in over 0.2 s and out over about 0.33 s.
            amount = Mathf.MoveTowards(amount, walking ? 1f : 0f, dt * (walking ? 5f : 3f));
            // Phase follows distance rather than time, one full cycle per rig.cycle units. It
            // resets only once the blend reaches zero, so a short stop resumes mid-stride.
            if (walking) phase += (delta.magnitude / rig.cycle) * Mathf.PI * 2f;
            else if (amount <= 0f) phase = 0f;

            float s = Mathf.Sin(phase), c = Mathf.Cos(phase);
            float a = amount;

            // Thighs swing opposite each other. lean is added here and taken off the pelvis below,
            // so the thighs, as children of the pelvis, stay upright while the body leans.
            thighL.localRotation = Quaternion.Euler(-Swing * s * a + lean, 0, 0);
            thighR.localRotation = Quaternion.Euler(Swing * s * a + lean, 0, 0);
            // Each shin bends only on its own half of the cycle, by up to 38°.
            shinL.localRotation = Quaternion.Euler(Knee * Mathf.Max(0f, c) * a, 0, 0);
            shinR.localRotation = Quaternion.Euler(Knee * Mathf.Max(0f, -c) * a, 0, 0);
            // Arms swing against their legs. reach rotates the arm forward by that many degrees,
            // on top of the swing.
            armL.localRotation = Quaternion.Euler(ArmSwing * s * a - reachL, 0, 0);
            armR.localRotation = Quaternion.Euler(-ArmSwing * s * a - reachR, 0, 0);

            // The forearms swing on top of their own pose: last frame's offset is
            // taken out before the new one goes in.
            if (foreL) { var o = Quaternion.Euler( ForeSwing * s * a - 6f * a, 0, 0); foreL.localRotation = foreL.localRotation * Quaternion.Inverse(foreOffL) * o; foreOffL = o; }
            if (foreR) { var o = Quaternion.Euler(-ForeSwing * s * a - 6f * a, 0, 0); foreR.localRotation = foreR.localRotation * Quaternion.Inverse(foreOffR) * o; foreOffR = o; }

            // Sway is 0.012 side to side once per cycle. Bob runs from -0.007 to +0.007 twice per
            // cycle because it follows |cos|.
            pelvis.localPosition = pelvisRest + new Vector3(Sway * s * a,
                Bob * (Mathf.Abs(c) - 0.5f) * a, 0);
            // Yaw of ±4° and roll of ±2° follow the stride.
            pelvis.localRotation = Quaternion.Euler(-lean, 0, 0) * Quaternion.Euler(0, 4f * s * a, 2f * s * a);
        }

        /// <summary>For verification: each rig's source mesh, its height and its leg x.</summary>
        public static string Describe()
        {
            var sb = new System.Text.StringBuilder();
            foreach (var kv in rigs)
                sb.Append(kv.Key.name).Append(" H=").Append(kv.Value.height.ToString("F2"))
                  .Append(" legX=").Append(kv.Value.legX.ToString("F3")).Append("; ");
            return sb.ToString();
        }
    }
}
