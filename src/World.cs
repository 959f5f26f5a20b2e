/*
 * Finds scene transforms by name through a lazily built cache that includes inactive objects. A
 * lookup that misses rebuilds the whole cache once before giving up.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Waterline
{
    public static class World
    {
        static Dictionary<string, Transform> map;

        public static void Index()
        {
            map = new Dictionary<string, Transform>();
            var all = Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            // When names repeat, which transform is kept depends on the unsorted search order.
            foreach (var t in all) if (!map.ContainsKey(t.name)) map[t.name] = t;
        }

        public static Transform T(string name)
        {
            if (map == null) Index();
            // A destroyed transform compares equal to null, so it also triggers the rebuild. A
            // name still absent afterwards yields null.
            if (!map.TryGetValue(name, out var t) || t == null) { Index(); map.TryGetValue(name, out t); }
            return t;
        }

        public static GameObject G(string name) { var t = T(name); return t ? t.gameObject : null; }

        /// World bounds of a renderer, falling back to a small box at its transform.
        public static Bounds BoundsOf(string name)
        {
            var t = T(name);
            // A missing name gives a default Bounds, with zero centre and zero size.
            if (t == null) return default;
            var r = t.GetComponent<Renderer>();
            return r ? r.bounds : new Bounds(t.position, Vector3.one * 0.3f);
        }

        public static void Show(string name, bool on)
        {
            var o = G(name);
            if (o != null && o.activeSelf != on) o.SetActive(on);
        }
    }
}
