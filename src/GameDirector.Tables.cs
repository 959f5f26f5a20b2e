using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Waterline
{
    public partial class GameDirector : MonoBehaviour
    {
        // ================================================================ build
        static readonly Vector3 LiftCar = new Vector3(0f, 0.05f, -7.15f);
        static readonly Vector3 EdithCrack = new Vector3(-3.27f, 0f, -6.5f);
        static readonly Vector3 BathTap = new Vector3(4.8f, 0.8f, -3.585f);
        /// <summary>
        /// Public and static, unlike the readonly positions around them, so every director shares
        /// these values and outside code can change them at runtime.
        /// </summary>
        public static float bathRecline = -1f;
        public static float bathRoll = 11f;
        public static float bathArm = 30f;
        public static Vector2 bathNeck = new Vector2(3.46f, 0.61f);

        /// <summary>
        /// Four clothing colours, against three hair colours in StrangerHair; code that picks from
        /// them must bound each index by its own array's length.
        /// </summary>
        static readonly Color[] StrangerCloth =
        {
            new Color(0.45f, 0.55f, 0.78f),
            new Color(0.5f, 0.66f, 0.46f),
            new Color(0.78f, 0.62f, 0.46f),
            new Color(0.62f, 0.62f, 0.62f)
        };
        static readonly Color[] StrangerHair = { new Color(0.32f, 0.24f, 0.17f), new Color(0.2f, 0.18f, 0.17f), new Color(0.55f, 0.42f, 0.26f) };

        // ================================================================ notes
        static readonly (string id, string text)[] NoteTexts =
        {
            ("avabean", "AVA HATES 'AVA-BEAN'"),
            ("biscuit", "EDITH'S CAT: BISCUIT"),
            ("edith57", "EDITH '57: ON THE ROOF"),
            ("walt40", "WALT: SHOP FOR 40 YRS"),
            ("dezcall", "DEZ CALL SIGN: KD1-WTR"),
            ("hollis33", "HOLLIS KNOCKS 3 + 3"),
            ("wetbelow", "SOAKED = BEEN IN WATER"),
            ("nowet", "DON'T OPEN FOR WET"),
            ("eyes", "EYES SHINE = TURNING"),
            ("cateyes", "CATS' EYES SHINE ANYWAY"),
            ("lightdoor", "THEY SEE LIGHT AT DOOR"),
            ("lightwin", "NO LIGHT AT THE WINDOW"),
        };

        /// <summary>
        /// Keyed by a name string; "Desk" appears here and in DismantleSpots, so one object can be
        /// both searched and broken up. The "{candles}" token in the HallCloset text is left as
        /// written and is not replaced here.
        /// </summary>
        static readonly Dictionary<string, SearchDef> SearchSpots = new Dictionary<string, SearchDef>
        {
            ["KitchenCabinet"] = new SearchDef { label = "Search the kitchen cabinets", res = "supplies", amount = 2, text = "Beans and crackers. Not much." },
            ["Fridge"]         = new SearchDef { label = "Empty the fridge", res = "supplies", amount = 2, text = "Milk, eggs, leftovers. Better eat them first." },
            ["Sideboard"]      = new SearchDef { label = "Search the sideboard", res = "supplies", amount = 2, text = "Bottled water and granola bars." },
            ["HallCloset"]     = new SearchDef { label = "Search the hall closet", res = "batteries", amount = 1, text = "The emergency kit. One battery, and a bag of {candles}." },
            ["MedicineCabinet"]= new SearchDef { label = "Search the medicine cabinet", res = "supplies", amount = 1, text = "Vitamins and a sealed bottle of water." },
            ["Nightstand"]     = new SearchDef { label = "Search the nightstand", res = "supplies", amount = 1, text = "Two candy bars. Ava's stash." },
            ["Desk"]           = new SearchDef { label = "Search the desk", res = "batteries", amount = 1, text = "A spare battery for the radio." },
        };
        /// <summary>
        /// Each entry pairs the prompt shown to the player with the number of planks the object
        /// gives.
        /// </summary>
        static readonly Dictionary<string, (string label, int wood)> DismantleSpots = new Dictionary<string, (string label, int wood)>
        {
            ["Bookshelf"]   = ("Break up the bookshelf for planks", 2),
            ["KitchenTable"]= ("Break up the kitchen table (where we eat)", 1),
            ["Bed"]         = ("Break up the bed frame", 2),
            ["Wardrobe"]    = ("Break up the wardrobe for planks", 2),
            ["BedroomDoor"] = ("Take the bedroom door off its hinges", 1),
            ["BathroomDoor"]= ("Take the bathroom door off its hinges", 1),
            ["Chair1"]      = ("Break up a chair", 1),
            ["Chair2"]      = ("Break up a chair", 1),
            ["CoffeeTable"] = ("Break up the coffee table", 1),
            ["Desk"]        = ("Break up the desk for planks", 1),
        };

        /// <summary>
        /// Slot 0 is empty, so the seven real ending titles sit at indices 1 to 7.
        /// </summary>
        static readonly string[] EndingNames =
        {
            "", "THE LAST ONE OUT - ALONE, PROMISED AVA", "THE LAST ONE OUT - WITH EDITH AND WALT, AVA STAYS PUT",
            "THE LAST ONE OUT - WITH DEZ, THE LINE WENT DEAD", "THE LAST ONE OUT - ALONE, NEVER PICKED UP",
            "THE TIDE - THE DOOR", "THE TIDE - THE WINDOW, MAREN'S PROMISE", "THE TIDE - THE WINDOW, NO PROMISE"
        };
        /// <summary>
        /// Slot 0 is empty here too, leaving four kill titles at indices 1 to 4.
        /// </summary>
        static readonly string[] KillNames = { "", "AVA - HE OPENED THE DOOR", "WALT, GONE OVER - HE OPENED THE DOOR", "THE DROWNED - THE DOOR GAVE WAY", "THE LAST NIGHT - THE DOOR GAVE WAY" };

        // ================================================================ room
        static readonly Vector3 TVFar = new Vector3(-3.835f, 0.05f, 1.95f);
        static readonly Vector3 TVNear = new Vector3(-3.835f, 0.05f, 2.72f);
        static readonly Vector3 TVCorner = new Vector3(-4.55f, 1.3f, 1.7f);

        // ================================================================ edith glow
        public static float RimIntensity = 0.9f;
        public static float RimRange = 3.2f;

        /// <summary>
        /// Positions ending in 0.05f in y are feet heights just above the floor; those with 0f in
        /// y, or with a raised y such as HandprintAt, are not.
        /// </summary>
        static readonly Vector3 EdithChairCam = new Vector3(0.45f, 0.05f, 2.55f);
        static readonly Vector3 RadiatorFeet = new Vector3(-1.95f, 0.05f, 2.55f);
        static readonly Vector3 HandprintAt = new Vector3(-2.3f, 1.5f, 4.1f);
        static readonly Vector3 WhoInside = new Vector3(0.08f, 0f, -2.15f);
        static readonly Vector3 MirrorFeet = new Vector3(-2.3f, 0.05f, 3.62f);
        static readonly Vector3 LightsFeet = new Vector3(-0.5f, 0.05f, 2.6f);
        static readonly Vector3 LightsThing = new Vector3(-0.15f, 0f, 0.6f);
        static readonly Vector3 WindowSpot = new Vector3(-2.45f, 0.05f, 4.05f);
        /// <summary>
        /// Five points kept in order, starting at z -3.4 and ending at z 3; reordering them changes
        /// the route.
        /// </summary>
        static readonly Vector3[] FlatPath =
        {
            new Vector3(0.3f, 0f, -3.4f),
            new Vector3(0.3f, 0f, -1.5f),
            new Vector3(0.3f, 0f, 0.6f),
            new Vector3(-0.6f, 0f, 1.6f),
            new Vector3(-1.75f, 0f, 3f)
        };
        /// <summary>
        /// Thirteen floor points with y fixed at 0.
        /// </summary>
        static readonly Vector3[] HallSpots =
        {
            new Vector3(0f, 0f, -2f),
            new Vector3(0f, 0f, -1f),
            new Vector3(0f, 0f, 0.3f),
            new Vector3(-2.2f, 0f, -1f),
            new Vector3(2.2f, 0f, -1f),
            new Vector3(2.3f, 0f, 2.3f),
            new Vector3(-4.3f, 0f, 3.2f),
            new Vector3(-0.4f, 0f, 3.5f),
            new Vector3(-3.3f, 0f, 2.75f),
            new Vector3(-0.7f, 0f, 2.55f),
            new Vector3(3.5f, 0f, 1.35f),
            new Vector3(2.7f, 0f, -2.6f),
            new Vector3(-2.9f, 0f, -0.9f)
        };

        // ================================================================ prefaces
        static readonly string[] RadioFreqs = { "88.1", "90.3", "94.5", "97.7", "101.9", "104.3", "107.1" };
        /// <summary>
        /// Seven channels, the same count as RadioFreqs, so one index can serve both arrays.
        /// </summary>
        static readonly int[] TVChannels = { 2, 3, 4, 5, 7, 9, 11 };
        /// <summary>
        /// Shares x with TVFar and TVNear and lies furthest along z: 1.95, then 2.72, then 3.03.
        /// </summary>
        static readonly Vector3 WatchSpot = new Vector3(-3.835f, 0.05f, 3.03f);

        // ================================================================ globals
        public class VisitSpec
        {
            /// <summary>
            /// Field initialisers give every visit a complete set of defaults, so a new VisitSpec
            /// only needs to set what differs.
            /// </summary>
            public string speaker = "VOICE";
            public string voice = "voice_man", knock = "knock_polite", patienceMode = "normal";
            public float pitch = 1f, knockVol = 1f, knockPitch = 1f, knockEvery = 9f, patience = 70f;
            public List<string> knockLines = new List<string>();
            public bool identified, recognizeOnSight;
            public string peepLine, peepDark, edithHint;
            public bool peepSaid, hintSaid, fake, lightRage, lightSeen;
        }

        public class Opt
        {
            public string label;
            public System.Func<IEnumerator> run;
            /// <summary>
            /// Defaults to true. show is a predicate and run builds a fresh coroutine each time it
            /// is called.
            /// </summary>
            public bool once = true;
            public string outcome;
            public System.Func<bool> show;
        }

        // The kill scenes' shared state: the sleeve kill (MonsterKill) hands its own on in a KillState; the maw kill
        // (FinalScene) keeps it on the director, handed on as the director itself.
        struct KillState { public Transform monster; public float top; public PlayerController pc; public Vector3 toDoor; }
        /// <summary>
        /// Kill-scene state kept on the director; the instance point helpers below read these
        /// fields through ref GameDirector.
        /// </summary>
        Vector3 toDoor, right; Transform monster, sockL; float top; PlayerController pc; MawFx maw; Light faceLight; Sleeve sleeveL; Vector3[] aims;

        /// <summary>
        /// Wraps the loose values so the static helpers can reuse the ref KillState formulas.
        /// </summary>
        static KillState NewKillState(Transform monster, float top, PlayerController pc, Vector3 toDoor) { return new KillState { monster = monster, top = top, pc = pc, toDoor = toDoor }; }
        static Vector3 SleeveMouth(Sleeve sl, Transform s, float side, Transform monster, float top, PlayerController pc, Vector3 toDoor) { var a = NewKillState(monster, top, pc, toDoor); return ArmRoot(sl, s, side, ref a); }
        static Vector3 LiftFrom(Transform monster, float top, PlayerController pc, Vector3 toDoor) { var a = NewKillState(monster, top, pc, toDoor); return PlayerFeet(ref a); }
        static Vector3 StabPoint(Transform monster, float top, PlayerController pc, Vector3 toDoor) { var a = NewKillState(monster, top, pc, toDoor); return PlayerChest(ref a); }
        static Vector3 GripPoint(Transform monster, float top, PlayerController pc, Vector3 toDoor) { var a = NewKillState(monster, top, pc, toDoor); return PlayerHead(ref a); }
        /// <summary>
        /// Copies the reference into a local only because a ref argument needs a variable. Both
        /// point at the same director.
        /// </summary>
        Vector3 FeetPoint() { var a = this; return PlayerFeet(ref a); }
        Vector3 ChestPoint() { var a = this; return PlayerChest(ref a); }
        Vector3 HeadPoint() { var a = this; return PlayerHead(ref a); }
        Vector3 MouthPoint() { var a = this; return MonsterMouth(ref a); }
        Vector3 ThroatPoint() { var a = this; return MonsterThroat(ref a); }
        Vector3 FacePoint() { var a = this; return MonsterFace(ref a); }
        Vector3 ArmRootL() { var a = this; return LeftArmRoot(ref a); }
        Vector3 MawRim(int i) { var a = this; return AimPoint(i, ref a); }
        void MoveFaceLight() { var a = this; PlaceFaceLight(ref a); }

        /// <summary>
        /// Takes the first available source: the sleeve's Root, then the socket raised 0.035 along
        /// its up, then a guess. With top 2 and side -1, the guess is 1.24 above the monster's
        /// origin and 0.22 to its left. sl uses a plain null test, but s goes through Unity's bool
        /// conversion, so a destroyed Transform counts as absent.
        /// </summary>
        static Vector3 ArmRoot(Sleeve sl, Transform s, float side, ref KillState a) { if (sl != null) return sl.Root; return s ? s.position + s.up * 0.035f : a.monster.position + Vector3.up * (a.top * 0.62f) + a.monster.right * side * 0.22f; }
        static Vector3 PlayerFeet(ref KillState a) { return a.pc.transform.position; }
        static Vector3 PlayerChest(ref KillState a) { return PlayerFeet(ref a) + Vector3.up * 0.98f - a.toDoor * 0.12f; }
        static Vector3 PlayerHead(ref KillState a) { return PlayerFeet(ref a) + Vector3.up * 1.27f; }
        /// <summary>
        /// Same offsets as the KillState overloads, read from the director's fields instead.
        /// </summary>
        static Vector3 PlayerFeet(ref GameDirector a) { return a.pc.transform.position; }
        static Vector3 PlayerChest(ref GameDirector a) { return PlayerFeet(ref a) + Vector3.up * 0.98f - a.toDoor * 0.12f; }
        static Vector3 PlayerHead(ref GameDirector a) { return PlayerFeet(ref a) + Vector3.up * 1.27f; }
        /// <summary>
        /// Without a maw, the face sits 0.12 below the monster's top. With top 2.1, that is 1.98
        /// above its origin.
        /// </summary>
        static Vector3 MonsterFace(ref GameDirector a) { return a.maw ? a.maw.Face : a.monster.position + Vector3.up * (a.top - 0.12f); }
        /// <summary>
        /// Without a maw, the mouth is 0.07 below the face, so the no-maw chain runs face, mouth,
        /// throat.
        /// </summary>
        static Vector3 MonsterMouth(ref GameDirector a) { return a.maw ? a.maw.Mouth : MonsterFace(ref a) + Vector3.down * 0.07f; }
        /// <summary>
        /// Does nothing when faceLight is absent. Otherwise it puts the light halfway between the
        /// player's head and the monster's face, then drops it 0.12.
        /// </summary>
        static void PlaceFaceLight(ref GameDirector a) { if (a.faceLight) a.faceLight.transform.position = Vector3.Lerp(a.pc.head.position, MonsterFace(ref a), 0.5f) + Vector3.down * 0.12f; }
        /// <summary>
        /// Same fallback chain as ArmRoot, with side fixed at -1.
        /// </summary>
        static Vector3 LeftArmRoot(ref GameDirector a) { return a.sleeveL != null ? a.sleeveL.Root : (a.sockL ? a.sockL.position + a.sockL.up * 0.035f : a.monster.position + Vector3.up * (a.top * 0.62f) - a.monster.right * 0.22f); }
        /// <summary>
        /// i must lie within aims. With aims[i] = (0.3, 0.2), the point is 0.3 along right and 0.2
        /// above the player's head.
        /// </summary>
        static Vector3 AimPoint(int i, ref GameDirector a) { return PlayerHead(ref a) + a.right * a.aims[i].x + Vector3.up * a.aims[i].y; }
        /// <summary>
        /// Without a maw, the throat is the mouth moved 0.1 toward the door and 0.12 down.
        /// </summary>
        static Vector3 MonsterThroat(ref GameDirector a) { return a.maw ? a.maw.Throat : MonsterMouth(ref a) + a.toDoor * 0.1f + Vector3.down * 0.12f; }

        // ================================================================ classes

        sealed class Sleeve
        {
            public Transform arm;
            public Vector3 inLocal, endLocal;
            public float radius;
            /// <summary>
            /// inLocal and endLocal are in arm's local space, so both points follow the arm as it
            /// moves.
            /// </summary>
            public Vector3 Root { get { return arm.TransformPoint(inLocal); } }
            /// <summary>
            /// The unit direction from Root to the end point. When the two points are within 0.001
            /// of each other (squared length at most 1e-6), it falls back to -arm.up so it never
            /// normalises a near-zero vector.
            /// </summary>
            public Vector3 Out { get { var d = arm.TransformPoint(endLocal) - Root; return d.sqrMagnitude > 1e-6f ? d.normalized : -arm.up; } }
            /// <summary>
            /// The world distance between Root and the end point, measured after both are
            /// transformed.
            /// </summary>
            public float Lead { get { return Vector3.Distance(Root, arm.TransformPoint(endLocal)); } }
        }
    }
}
