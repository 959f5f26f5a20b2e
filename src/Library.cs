/*
 * Spawns scene objects from a prefab list by name. Awake records the instance and indexes every
 * transform inside each prefab, inactive ones included, so a child can be spawned on its own. Has
 * and Spawn rebuild the index whenever it is empty. Mat keeps a separate cache of loaded
 * materials.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Waterline
{
    // Prefab Library with name lookup. Every unique moving object in the scene is
    // instantiated from here by name.
    public class Library : MonoBehaviour
    {
        public GameObject[] prefabs;

        /// <summary>
        /// Keyed by transform name. The first prefab and child with a given name wins, and later
        /// duplicates are ignored.
        /// </summary>
        static readonly Dictionary<string, GameObject> map = new Dictionary<string, GameObject>();
        static readonly Dictionary<string, Material> mats = new Dictionary<string, Material>();
        static Library inst;

        void Awake()
        {
            inst = this;
            Index();
        }

        static void Index()
        {
            map.Clear();
            // If no Awake has run, the first Library in the scene is used. With none, the map
            // stays empty and the next call indexes again.
            if (inst == null) inst = FindFirstObjectByType<Library>();
            if (inst == null || inst.prefabs == null) return;
            foreach (var p in inst.prefabs)
            {
                if (p == null) continue;
                foreach (var t in p.GetComponentsInChildren<Transform>(true))
                    if (!map.ContainsKey(t.name)) map[t.name] = t.gameObject;
            }
        }

        public static bool Has(string name)
        {
            if (map.Count == 0) Index();
            return map.ContainsKey(name);
        }

        public static GameObject Spawn(string name, Transform parent = null)
        {
            if (map.Count == 0) Index();
            if (!map.TryGetValue(name, out var p))
            {
                Debug.LogWarning("[Library] missing " + name);
                // A missing name still returns a new empty object, never null, so callers can
                // parent or move it without checks.
                return new GameObject(name + "_missing");
            }
            // The stored object may be a child inside a prefab. It is copied alone, its local pose
            // is reset, and it is activated even if it was inactive there.
            var o = Object.Instantiate(p, parent, false);
            o.name = name;
            o.transform.localPosition = Vector3.zero;
            o.transform.localRotation = Quaternion.identity;
            o.SetActive(true);
            // Characters start without their turned-to-wall body.
            if (name.StartsWith("Char_"))
                foreach (var t in o.GetComponentsInChildren<Transform>(true))
                    if (t.name.EndsWith("_TurnedBody")) t.gameObject.SetActive(false);

            // Every character that is not seated gets its walk component.
            if (name.StartsWith("Char_") && !name.EndsWith("Sit")
                && o.GetComponent<CharacterWalk>() == null)
                o.AddComponent<CharacterWalk>();

            if (name.StartsWith("Char_")) Mutation.TwoSidedArms(o);
            return o;
        }

        /// <summary>A runtime material from Resources/Materials; cached.</summary>
        public static Material Mat(string name)
        {
            // A cached null fails this test, so a missing material is loaded and warned about
            // again on every call.
            if (mats.TryGetValue(name, out var m) && m != null) return m;
            m = Resources.Load<Material>("Materials/" + name);
            if (m == null) Debug.LogWarning("[Library] missing material " + name);
            mats[name] = m;
            return m;
        }
    }
}
