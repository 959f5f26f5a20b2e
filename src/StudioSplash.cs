/*
 * Shows a studio logo once per launch as a coroutine: it builds a top-most overlay canvas with a
 * black backdrop and the logo, animates both with unscaled time, steers the audio fade through
 * Sfx, then destroys the canvas. Play returns at once when the splash was already shown or the
 * logo texture cannot be loaded.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace Waterline
{
    public static class StudioSplash
    {
        static bool shown;

        // Static fields can survive entering play mode while domain reload is off, so re-arm the splash on each launch.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetOnLaunch() => shown = false;

        public static IEnumerator Play()
        {
            if (shown) yield break;
            // Set before the load, so a missing logo also counts as shown for this launch.
            shown = true;
            var logo = Resources.Load<Texture2D>("UI/StudioLogo");
            if (logo == null) yield break;

            var go = new GameObject("StudioSplash");
            var cv = go.AddComponent<Canvas>();
            cv.renderMode = RenderMode.ScreenSpaceOverlay;
            // The high sort order keeps the splash above other overlay canvases.
            cv.sortingOrder = 32000;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // A value of 0 scales the UI by screen width against the 1920 reference.
            scaler.matchWidthOrHeight = 0f;

            var black = new GameObject("Black", typeof(RectTransform)).AddComponent<Image>();
            black.transform.SetParent(go.transform, false); black.color = Color.black; black.raycastTarget = false;
            var br = black.rectTransform; br.anchorMin = Vector2.zero; br.anchorMax = Vector2.one;
            br.offsetMin = br.offsetMax = Vector2.zero;

            var img = new GameObject("Logo", typeof(RectTransform)).AddComponent<RawImage>();
            img.transform.SetParent(go.transform, false); img.texture = logo; img.raycastTarget = false;
            img.color = new Color(1f, 1f, 1f, 0f);
            var rt = img.rectTransform; rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            // Width is fixed at 900 reference pixels with height from the aspect ratio; a 1024x512
            // logo becomes 900x450.
            rt.sizeDelta = new Vector2(900f, 900f * logo.height / logo.width);

            var sfx = Sfx.I; if (sfx) sfx.SetEndingFade(0f);
            // The logo fades in over 0.5 s, stays opaque until 2.25 s and fades out by 2.75 s.
            // From 2.05 s the audio value climbs as (t - 2.05) / 0.9, reaching about 0.78 at 2.75
            // s, where the second loop picks it up.
            const float hold = 2.25f, fade = 0.5f, after = 0.2f;
            float t = 0f;
            while (t < hold + fade)
            {
                float a = t < fade ? t / fade : t < hold ? 1f : 1f - (t - hold) / fade;
                img.color = new Color(1f, 1f, 1f, Mathf.Clamp01(a));
                rt.localScale = Vector3.one * Mathf.Lerp(1f, 1.06f, t / (hold + fade));
                // Hand the audio off while the logo fades out.
                if (sfx && t > hold - after) sfx.SetEndingFade(Mathf.Clamp01((t - (hold - after)) / (fade * 1.8f)));
                yield return null;
                // Time advances after the yield, so the first frame draws at t 0, and unscaled
                // time keeps it moving even with timeScale at 0.
                t += Time.unscaledDeltaTime;
            }
            // Hide the logo, then fade the black cover away.
            img.enabled = false;
            t = 0f;
            while (t < after)
            { black.color = new Color(0, 0, 0, 1f - t / after); if (sfx) sfx.SetEndingFade(Mathf.Clamp01(0.78f + t)); yield return null; t += Time.unscaledDeltaTime; }
            // Set explicitly because the loop ends just short of 1.
            if (sfx) sfx.SetEndingFade(1f);
            Object.Destroy(go);
        }
    }
}
