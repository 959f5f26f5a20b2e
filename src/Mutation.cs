using UnityEngine;

namespace Waterline
{
    // Chained sea corruption on a generated person, plus whole-person skin/head variants.
    public static class Mutation
    {
        /// <summary>
        /// Searches the root and every descendant, inactive ones included, depth first. The first
        /// name that ends in the suffix wins, and null means none matched. A suffix must match the
        /// whole tail, so "_ArmL" does not match "_SockArmL".
        /// </summary>
        public static Transform Find(Transform root, string suffix)
        {
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true)) if (t.name.EndsWith(suffix)) return t;
            return null;
        }

        /// <summary>
        /// A missing socket quietly skips the part. The "MUT_" prefix is what step 1 of Apply
        /// deletes on the next rebuild and what step 4b matches, so "Mut_Gills" becomes
        /// "MUT_Mut_Gills".
        /// </summary>
        static void Attach(Transform root, string sock, string part, Vector3 offset = default, float scale = 1f)
        {
            Transform s = Find(root, sock); if (s == null) return;
            GameObject g = Library.Spawn(part, s);
            g.transform.localPosition = offset; g.transform.localScale = Vector3.one * scale;
            g.name = "MUT_" + part;
        }

        static Material Optional(string name) { return Resources.Load<Material>("Materials/" + name); }

        // Material state for a stage: drowned people and stages >= 2 are Eyeless, stage 1 is Pale.
        public static string StateFor(string baseName, int stage)
        {
            // Drowned people are Eyeless at every stage, even 0. Example: another base at stage 1
            // gives "Pale", so its head lookup reads "WL_Head_<base>_Pale".
            if (baseName == "Drowned" || stage >= 2) return "Eyeless";
            return stage >= 1 ? "Pale" : "Base";
        }
        // Head-chunk material for the stage (prefab-authored; null = newcomer keeps her head).
        public static Material HeadMaterial(string baseName, int stage) { return Optional("WL_Head_" + baseName + "_" + StateFor(baseName, stage)); }
        // Torso/limb material for the stage (prefab-authored PBR set; null = boot-generated skin).
        public static Material SkinMaterial(string baseName, int stage) { return Optional("WL_Skin_" + baseName + "_" + StateFor(baseName, stage)); }


        // Name of the first sea-head material a person wears, or "" — the serialized identity
        // that makes the swap survive reload, with no timer state.
        public static string HeadOf(GameObject inst)
        {
            if (inst == null) return "";
            foreach (Renderer r in inst.GetComponentsInChildren<Renderer>(true))
                foreach (Material m in r.sharedMaterials) if (m != null && m.name.StartsWith("WL_Head_")) return m.name;
            return "";
        }

        // True for a forearm chunk.
        public static bool IsForearm(Renderer r)
        {
            return r != null && (r.name.EndsWith("_ArmL") || r.name.EndsWith("_ArmR"))
                && !r.name.Contains("Sock");  // sleeve sockets are mutation sockets, not body parts
        }
        // Two-sided copy of the renderer's culled materials (shared skin is immutable, so the
        // variant is a copy). Copies are memoized and persist for the scene.
        static readonly System.Collections.Generic.Dictionary<Material, Material> twoSided = new System.Collections.Generic.Dictionary<Material, Material>();
        public static void TwoSided(Renderer r)
        {
            Material[] ms = r.sharedMaterials;
            bool any = false;
            for (int i = 0; i < ms.Length; i++)
            {
                Material m = ms[i];
                // A _Cull of 0 is Unity's Cull Off, so materials that are already two-sided,
                // including copies made here, are left alone. This makes repeated calls harmless.
                if (m == null || !m.HasProperty("_Cull") || m.GetFloat("_Cull") == 0f) continue;  // only re-seat closed chunk skins
                // The copy keeps the source name, so later name checks on "WL_Skin_" and
                // "WL_Head_" still match it. A destroyed copy reads as null and is rebuilt.
                if (!twoSided.TryGetValue(m, out Material v) || v == null) { v = new Material(m) { name = m.name }; v.SetFloat("_Cull", 0f); twoSided[m] = v; }
                ms[i] = v; any = true;
            }
            if (any) r.sharedMaterials = ms;
        }
        // Makes every forearm chunk under the object two-sided.
        public static void TwoSidedArms(GameObject go)
        {
            if (go == null) return;
            Renderer[] all = go.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer r in all) if (IsForearm(r)) TwoSided(r);
        }

        public static void Apply(GameObject inst, string baseName, int stage, float wet)
        {
            if (inst == null) return;
            Transform t = inst.transform;

            // 1) drop previously-applied growths (rebuild from scratch each apply)
            foreach (Transform c in t.GetComponentsInChildren<Transform>(true))
                if (c != null && c != t && c.name.StartsWith("MUT_")) { if (Application.isPlaying) Object.Destroy(c.gameObject); else Object.DestroyImmediate(c.gameObject); }
            // 2) authored facewear, one path for boot and save-load alike: sea heads show a real
            //    mask and forced faces clear whatever stood in the socket. Returns whether a mask is worn.
            bool masked = MonsterFace.Select(inst, baseName == "Drowned" || stage >= 3);
            // 2b) a masked head hides the authored growths.
            Transform gh = Find(t, "_Growths");
            if (masked && gh) gh.gameObject.SetActive(false);
            // 3) arms are shown again before the stage decides otherwise.
            foreach (string side in new[] { "L", "R" })
            {
                Transform arm = Find(t, "_Arm" + side);
                // Step 4 disables these at stage 3, so an apply at a lower stage must turn them
                // back on first.
                if (arm != null && arm.GetComponent<Renderer>() != null) arm.GetComponent<Renderer>().enabled = true;  // idempotent: enter and save-load place the same seat
            }
            // 3b) authored people: swap the head then the torso to the sea skin, and wet up.
            Material headMat = HeadMaterial(baseName, stage);   // the derived state's PBR head chunk
            Material skinMat = SkinMaterial(baseName, stage);   // the derived state's PBR torso
            foreach (Renderer r in inst.GetComponentsInChildren<Renderer>(true))
            {
                // In play mode the growths destroyed in step 1 still exist until the end of the
                // frame, and this name check keeps them out of the swap.
                if (r.transform.name.StartsWith("MUT_") || r.transform.name.EndsWith("_TurnedBody")) continue;  // skip new growths and frozen wader rigs
                Material[] ms = r.sharedMaterials;
                for (int i = 0; i < ms.Length; i++)
                {
                    if (ms[i] == null) continue;
                    // Match by surface family: any head material is swapped, skin only for this base.
                    if (headMat != null && ms[i].name.StartsWith("WL_Head_"))
                    {
                        // Any head family is replaced, so a head authored for another base also
                        // takes this base's head.
                        ms[i] = headMat;
                    }
                    else if (skinMat != null && ms[i].name.StartsWith("WL_Skin_" + baseName + "_"))
                    {
                        ms[i] = skinMat;
                    }
                }
                r.sharedMaterials = ms;
                // The swap can put a culled skin back on a forearm, so the forearm is made
                // two-sided again afterwards.
                if (IsForearm(r)) TwoSided(r);
                // Reading the block first keeps any other per-renderer overrides that are already
                // set.
                if (wet > 0f) { var mpb = new MaterialPropertyBlock(); r.GetPropertyBlock(mpb); mpb.SetFloat("_Wet", wet); r.SetPropertyBlock(mpb); }
            }

            // 4) growths by sea chapter
            if (stage >= 2) Attach(t, "_SockNeck", "Mut_Gills");                           // gills

            // Stage 3 is also where Select forces a face on every base. Drowned people keep their
            // arms and get no tentacles.
            if (stage >= 3)
            {
                if (baseName != "Drowned")
                {
                    // Non-drowned people hide their forearm chunks under the tentacles.
                    foreach (string s in new[] { "_ArmL", "_ArmR" })
                    { Transform arm = Find(t, s); if (arm != null && !arm.name.Contains("Sock")) { var r = arm.GetComponent<Renderer>(); if (r) r.enabled = false; } }
                }
                {
                    {   // the authored growths are hidden
                        Transform innerG = Find(t, "_Growths"); if (innerG != null) { var r = innerG.GetComponent<Renderer>(); if (r) r.enabled = false; }
                    }
                    // the same tentacle prefab at each upper sleeve socket
                    if (baseName != "Drowned")
                    { Attach(t, "_SockArmL", "Mut_Tentacle"); Attach(t, "_SockArmR", "Mut_Tentacle"); }
                    if (!masked)
                    {
                        // a bare sea head carries its own growths; a masked one gets none
                        Attach(t, "_SockFace", "Mut_FaceTendrils");
                        Attach(t, "_SockNeck", "Mut_Barnacles");
                    }
                }
            }

            // 4b) skin-colored material on the mutation parts
            Material skin = Optional("WL_Cloth_MutationSkin_" + baseName);
            foreach (Renderer r in inst.GetComponentsInChildren<Renderer>(true))
            {
                // Gills take the whole skin material in their single slot. Tentacles only have
                // their "WL_Tentacle" slots swapped.
                if (r.name == "MUT_Mut_Gills" && skinMat) r.sharedMaterial = skinMat;         // gill slit on the skin patch
                else if (r.name == "MUT_Mut_Tentacle" && skin)
                {
                    Material[] ms = r.sharedMaterials;
                    for (int i = 0; i < ms.Length; i++) if (ms[i] && ms[i].name.StartsWith("WL_Tentacle")) ms[i] = skin;   // skinned tentacle body
                    r.sharedMaterials = ms;
                }
            }
        }
    }
}
