/*
 * Builds and animates a first-person notebook viewmodel parented to the camera. Build must run
 * first, since Update returns while root is null. Build spawns hand and notebook models on layer
 * 31 and clones their materials with changed lighting and snapping values. It also adds a TextMesh
 * page that, while open, is refilled from GameDirector.JournalText every frame. Update toggles the
 * notebook with Tab when input is free, slides and tilts it in or out with an ease-out, and
 * deactivates the root once fully closed. SetOpen plays a page sound, marks the tutorial step and
 * pins the HUD status.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Waterline
{
    /// <summary>
    /// The notebook is a thing Theo pulls out.
    /// </summary>
    public class Journal : MonoBehaviour
    {
        public static Journal I;
        public Transform cameraT;

        Transform root;
        TextMesh pageText;
        Material pageMat;
        float anim;
        /// <summary>
        /// Records every Material this class creates: the per-slot copies from MakeReadable and the
        /// page text copy.
        /// </summary>
        readonly List<Material> clones = new List<Material>();

        void Awake() => I = this;

        public void Build(Transform camT)
        {
            cameraT = camT;
            root = new GameObject("JournalVM").transform;
            root.SetParent(camT, false);

            string[] vm =
            {
                "VM_Hands", "VM_Notebook", "VM_NotebookPage",
            };
            foreach (string id in vm)
            {
                GameObject o = Library.Spawn(id, root);
                // The hands keep their prefab position; the notebook and page sit at the same
                // offset as PageCenter below, which anchors the text.
                if (id != "VM_Hands") o.transform.localPosition = new Vector3(0f, -0.05f, 0.36f);
            }
            Transform pageCenter = new GameObject("PageCenter").transform;
            pageCenter.SetParent(root, false);
            pageCenter.localPosition = new Vector3(0f, -0.05f, 0.36f);
            // Layer 31 is the same value as Interactor's ViewModelLayer constant.
            SetLayer(root.gameObject, 31);

            // MakeReadable runs before the TextMesh exists, so the page text's material is not
            // copied by it.
            MakeReadable(root);

            GameObject tx = new GameObject("PageText");
            tx.layer = 31;
            tx.transform.SetParent(pageCenter, false);
            // The text is tilted 18° about x and offset within that tilted plane to the page's
            // upper-left corner. It is also moved 0.011 along local -z, toward the camera, so it
            // sits in front of the page surface.
            tx.transform.localRotation = Quaternion.AngleAxis(18f, Vector3.right);
            tx.transform.localPosition = new Vector3(0f, 0f, -0.011f) + Quaternion.AngleAxis(18f, Vector3.right) * new Vector3(-0.098f, 0.138f, 0f);
            pageText = tx.AddComponent<TextMesh>();
            pageText.font = Hud.I.pixel;
            pageText.fontSize = 52;
            pageText.characterSize = 0.0029f;
            pageText.anchor = TextAnchor.UpperLeft;
            pageText.alignment = TextAlignment.Left;
            pageText.richText = true;
            pageText.lineSpacing = .95f;
            pageText.color = new Color(0.16f, 0.13f, 0.12f);
            MeshRenderer mr = tx.GetComponent<MeshRenderer>();
            Material sm = Library.Mat("WL_PageText");
            if (sm != null)
            {
                // With the WL_PageText material available, the text gets its own copy using the
                // HUD font's atlas texture; otherwise it uses the font's shared material directly.
                pageMat = new Material(sm) { mainTexture = Hud.I.pixel.material.mainTexture };
                clones.Add(pageMat);
                mr.sharedMaterial = pageMat;
            }
            else mr.sharedMaterial = Hud.I.pixel.material;

            root.gameObject.SetActive(false);
        }

        void MakeReadable(Transform t)
        {
            foreach (var r in t.GetComponentsInChildren<Renderer>(true))
            {
                Material[] ms = r.sharedMaterials;
                for (int i = 0; i < ms.Length; i++)
                {
                    if (ms[i] == null) continue;
                    // Each non-null slot gets its own copy, so the _Unlit and _SnapGrid changes
                    // stay off other objects sharing the source material. sharedMaterials returns
                    // an array, so it must be assigned back for the renderer to use the copies.
                    Material c = new Material(ms[i]);
                    c.SetFloat("_Unlit", 0.6f);
                    c.SetFloat("_SnapGrid", 0f);
                    clones.Add(c);
                    ms[i] = c;
                }
                r.sharedMaterials = ms;
            }
        }

        public static void SetLayer(GameObject g, int layer)
        {
            foreach (Transform x in g.GetComponentsInChildren<Transform>(true)) x.gameObject.layer = layer;
        }

        void Update()
        {
            GameDirector gd = GameDirector.I;
            if (gd == null || root == null) return;

            bool capture = gd.InMenu || gd.InputBlocked || (Hud.I && Hud.I.Choosing);
            Keyboard kb = Dev.Kb;
            if (!capture && kb != null && kb.tabKey.wasPressedThisFrame)
                SetOpen(!Open);
            // A menu forces the notebook shut; other busy states only block the Tab toggle.
            if (capture && Open && gd.InMenu) SetOpen(false);

            // anim moves between 0 and 1 in 0.2 s. e = 1 − (1 − anim)² eases out: at anim 0.5, e
            // is 0.75, so the book has risen three quarters of the way up from 0.42 below and lost
            // three quarters of its 25° tilt.
            anim = Mathf.MoveTowards(anim, Open ? 1f : 0f, Time.deltaTime * 5f);
            root.gameObject.SetActive(anim > 0.001f);
            float e = 1f - (1f - anim) * (1f - anim);
            root.localPosition = new Vector3(0f, Mathf.Lerp(-0.42f, 0f, e), 0f);
            root.localRotation = Quaternion.Euler(Mathf.Lerp(25f, 0f, e), 0f, 0f);

            if (Open)
            {
                pageText.text = gd.JournalText();
                // The page copy is repointed whenever the font's current atlas texture differs
                // from the one it holds.
                if (pageMat != null && pageMat.mainTexture != Hud.I.pixel.material.mainTexture)
                    pageMat.mainTexture = Hud.I.pixel.material.mainTexture;
            }
        }

        public void SetOpen(bool on)
        {
            // Calls that match the current state return early, so the sound, tutorial mark and HUD
            // pin only happen on a real change.
            if (on == Open) return;
            Open = on;
            Sfx.Play("page_turn", 0.5f, Random.Range(0.95f, 1.08f), true);
            if (on) Tutorial.Mark("journal");
            if (Hud.I) Hud.I.statusPinned = on;
        }

        public bool Open { get; private set; }
    }
}
