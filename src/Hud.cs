/*
 * Builds and runs the game's screen overlay. Awake creates a pixel-perfect overlay canvas with its
 * text fields, images, peephole and mirror views, choice rows, day-action pips and an ending
 * screen; Update then rescales the canvas, fades the timed texts and reads dialogue keys each
 * frame. Spoken lines go through the Say and Bark coroutines, which wait their turn in lineQueue,
 * type the line into the subtitle field, record it in a bounded history and then hand over to the
 * next speaker. Choose, Menu and EndingScreen are coroutines that set Choosing while they hold the
 * choice rows; Say, DialogueInput and PlacePeep read that flag, so one key press is not taken by
 * two readers. A font-atlas callback marks world text stale, and LateUpdate then re-feeds it.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using System;

namespace Waterline
{
public class Hud : MonoBehaviour
{
    /// <summary>
    /// Set in Awake to the instance that woke last, and not cleared in OnDestroy.
    /// </summary>
    public static Hud I;
    /// <summary>
    /// MakeText gives this colour to every text by default, and the day-action label and pips ease
    /// back to it after an action is spent.
    /// </summary>
    public static readonly Color Ink = new Color(0.86f, 0.85f, 0.8f, 1.0f);
    public static readonly Color Red = new Color(0.86f, 0.22f, 0.18f, 1f);
    /// <summary>When true, world-space TextMeshes using a dynamic font are re-fed after the
    /// font atlas rebuilds (see RefreshWorldText).</summary>
    public static bool KeepWorldText = true;

    /// <summary>
    /// While this is set, Say ignores SPACE as an advance, DialogueInput stops reading subtitle
    /// keys, and PlacePeep slides the peephole aside.
    /// </summary>
    public bool Choosing { get; private set; }
    public Canvas Canvas { get { return canvas; } }
    public CanvasScaler Scaler { get { return scaler; } }

    /// <summary>
    /// The six row texts built in Awake and shared by Choose and Menu, which restyle them on each
    /// use, so no list shows more than six options.
    /// </summary>
    readonly List<Text> choiceTexts = new List<Text>();
    /// <summary>
    /// Starts at -1 so the first Update always writes a scale factor.
    /// </summary>
    int lastScale = -1;
    /// <summary>
    /// Holds what callers asked for through SetCrosshair. The crosshair shows only when this is set
    /// and the peephole is off, which lets ShowPeep restore it afterwards.
    /// </summary>
    bool crossWanted = true;

    /// <summary>
    /// Awake replaces both with Resources.Load, so any inspector value is overwritten; if the pixel
    /// asset is missing the field stays null and Awake skips its atlas setup.
    /// </summary>
    public UnityEngine.Font pixel, serif; // wired from Resources/Fonts/WaterlinePixel and Fonts/Serif

    Canvas canvas;
    CanvasScaler scaler;
    RectTransform root;
    Text status, daylight, prompt, subtitle, card, cardSub, countdown, hint, toast, bigSerif, smallSerif, tut, objective, caption, dlgHint;
    /// <summary>
    /// One fill per day action, recoloured every frame by UpdateDayActions, with a slot image as
    /// each fill's parent.
    /// </summary>
    readonly Image[] dayActionFills = new Image[3];
    /// <summary>
    /// -1 means nothing has been drawn yet, which forces UpdateDayActions to re-place the pips and
    /// skip the spend flash the next time the row shows.
    /// </summary>
    int lastDayActions = -1;
    /// <summary>
    /// Both are Time.time deadlines. The objective flashes until the first, and the caption fades
    /// out over the last 0.6 seconds before the second.
    /// </summary>
    float objFlashUntil, captionUntil;
    bool objShown;
    RawImage mirror;
    RawImage peep;
    Material peepMaterial;
    RectTransform choiceRoot;
    RectTransform dayActionsRoot;
    Text dayActionsLabel;
    Image endingBackdrop;
    Text endingTitle, endingThanks, endingReturn;
    Image mirrorBack, fade, cross, peepMask;
    /// <summary>
    /// Deadline for the status line; Update fades the line over the final 1.5 seconds before it.
    /// </summary>
    float statusUntil;
    /// <summary>
    /// toastUntil and hintUntil clear their texts once passed (hintUntil 0 means hold).
    /// actionSpentUntil is in unscaled time and drives the pip flash.
    /// </summary>
    float toastUntil, hintUntil, actionSpentUntil;
    /// <summary>
    /// Keeps the status line at full alpha, and shows the objective even while ObjectiveVisible is
    /// false.
    /// </summary>
    public bool statusPinned;
    /// <summary>
    /// Stops Update from changing scaleFactor, so whatever scale was last set stays in force.
    /// </summary>
    public bool freezeScale;
    bool crossHot;
    bool peepOn;
    /// <summary>
    /// The frame on which DialogueInput saw an advance press. Say compares it with Time.frameCount,
    /// so a press only counts during that one frame.
    /// </summary>
    int nextFrame = -1;
    /// <summary>
    /// Unscaled time of the last conversation activity. -99 makes the very first conversation line
    /// count as the start of a new conversation.
    /// </summary>
    float lastConvAt = -99f;
    /// <summary>
    /// The options of the open list, or null. EndingScreen fills it with its single button once the
    /// button can be pressed.
    /// </summary>
    public IList<string> CurrentOptions;
    /// <summary>
    /// Rest position of the choice list's lower-left corner. LayoutChoices raises the list from
    /// here, and ChoiceWidthNow measures the free width from its x.
    /// </summary>
    static readonly Vector2 ChoiceRootPos = new Vector2(24f, 92f);
    /// <summary>
    /// At the steady rate a 56-character line takes 2 seconds to type, not counting punctuation
    /// pauses.
    /// </summary>
    const float TypeRate = 28f; // characters per second, except pauses on punctuation
    /// <summary>
    /// Past this count the oldest history entry is dropped.
    /// </summary>
    const int HistoryMax = 80;
    readonly List<LineTicket> lineQueue = new List<LineTicket>();
    /// <summary>
    /// One ticket per Say call, waiting or speaking. Its coroutine refreshes frame as a heartbeat,
    /// bark decides where the ticket enters the queue, and queuedAt times how long a bark has
    /// waited.
    /// </summary>
    class LineTicket
    {
        public int frame;
        public bool bark;
        public float queuedAt;
    }
    /// <summary>
    /// A line as kept in history. rich is shown on screen; plain has the tags removed and is used
    /// to count characters and find punctuation pauses.
    /// </summary>
    class Said
    {
        public string rich, plain;
        public int visible; // chars revealed once typing ends
        public bool bark;
    }
    readonly List<Said> history = new List<Said>();
    /// <summary>
    /// The line Say is typing or holding, or null between lines. DialogueShowing and
    /// DialogueInput's history index both depend on it.
    /// </summary>
    Said activeLine;
    int histView = -1; // index into history you are flipping back through; -1 = now
    /// <summary>
    /// Unscaled seconds since the last history flip. After 8 of them with no line on screen, the
    /// history view returns to now.
    /// </summary>
    float histIdle;
    /// <summary>
    /// Set the first time the player advances a line or steps back. The dialogue hint offering both
    /// keys keeps showing until both have been used.
    /// </summary>
    bool usedNext, usedBack;
    /// <summary>
    /// Vertical offset of the pip slots inside the day-action row.
    /// </summary>
    const float DayActionBarY = -0.5f;
    /// <summary>
    /// Reads 0 until Awake has built the fade image.
    /// </summary>
    public float FadeAlpha { get { return fade ? fade.color.a : 0f; } }

    void Awake()
    {
        // The pixel face and its atlas are set up before any text is created, so the first texts
        // are drawn with point filtering.
        I = this;
        // A point-filtered pixel font for the on-screen UI and a serif face for titles.
        pixel = UnityEngine.Resources.Load<UnityEngine.Font>("Fonts/WaterlinePixel");
        serif = UnityEngine.Resources.Load<UnityEngine.Font>("Fonts/Serif");
        if (pixel != null)
        {
            // Puts capitals and digits into the dynamic atlas at size 52 before any text asks for
            // them.
            pixel.RequestCharactersInTexture("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", 52);
            // OnFontRebuilt sets point filtering again after each atlas rebuild of this font.
            if (pixel.material && pixel.material.mainTexture)
                pixel.material.mainTexture.filterMode = FilterMode.Point;
        }

        // The canvas object is a child of this component's object; worldPositionStays false keeps
        // its local values as set.
        var go = new GameObject("HUD", typeof(RectTransform));
        go.transform.SetParent(transform, false);
        canvas = go.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Sorting order 10 draws this overlay above overlay canvases with a lower order.
        canvas.sortingOrder = 10;
        canvas.pixelPerfect = true;
        scaler = go.AddComponent<CanvasScaler>();
        // With constant pixel size, the scale comes only from scaleFactor, which Update sets to an
        // integer multiple.
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
        root = go.GetComponent<RectTransform>();

        // The peephole view: a dark mask behind a square image drawn with the peephole material.
        peepMask = MakeImage("PeepMask", Color.black, new Vector2(0, 0), new Vector2(1, 1), Vector2.zero, Vector2.zero);
        peep = new GameObject("Peep", typeof(RectTransform)).AddComponent<RawImage>();
        peep.transform.SetParent(root, false);
        SetRect(peep.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(PeepSize, PeepSize));
        // A copy of the shared material, so the _Dark, _Grain, _Distort and _Smudge values set
        // later change only this view. OnDestroy destroys the copy.
        peepMaterial = new Material(Library.Mat("WL_Peephole"));
        // The smudge texture is the base map borrowed from the decal material.
        peepMaterial.SetTexture("_SmudgeMap", Library.Mat("WL_Decal").GetTexture("_BaseMap"));
        peep.material = peepMaterial;
        // Hides the view at once. cross and tut do not exist yet, which is why ShowPeep checks
        // both for null before using them.
        ShowPeep(null, 0f);

        // Full-screen backdrop at 80% black behind the mirror view.
        mirrorBack = MakeImage("MirrorBack", new Color(0, 0, 0, 0.8f), new Vector2(0, 0), new Vector2(1, 1), Vector2.zero, Vector2.zero);
        mirror = new GameObject("Mirror", typeof(RectTransform)).AddComponent<RawImage>();
        mirror.transform.SetParent(root, false);
        // The mirror view is 336 by 252, with its centre 128 right of and 28 above the screen
        // centre.
        SetRect(mirror.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(128, 28), new Vector2(336, 252));
        var ms = Library.Mat("WL_MirrorUI");
        // A copy, so _Dark and _Shake reach only this view. If the material is not found,
        // ShowMirror and MirrorShake skip their SetFloat calls.
        if (ms) mirror.material = new Material(ms);
        ShowMirror(null);

        // A 2 by 2 dot at the centre; SetCrosshairHot grows it to 4 by 4.
        cross = MakeImage("Cross", new Color(1, 1, 1, 0.45f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(2, 2));
        status = MakeText("Status", pixel, 13, TextAnchor.UpperLeft, new Vector2(0, 1), new Vector2(0, 1), new Vector2(8, -6), new Vector2(600, 16));
        status.color = new Color(0.82f,0.82f,0.78f,0.85f);
        daylight = MakeText("Daylight", pixel, 13, TextAnchor.UpperRight, new Vector2(1, 1), new Vector2(1, 1), new Vector2(-8, -6), new Vector2(300, 16));
        daylight.color = status.color;
        prompt = MakeText("Prompt", pixel, 13, TextAnchor.MiddleCenter, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0, -26), new Vector2(600, 16));
        subtitle = MakeText("Subtitle", pixel, 13, TextAnchor.LowerCenter, new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(0, 30), new Vector2(560, 60));
        toast = MakeText("Toast", pixel, 13, TextAnchor.LowerCenter, new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(0, 96), new Vector2(560, 16));
        toast.color = new Color(0.95f, 0.85f, 0.5f);
        hint = MakeText("Hint", pixel, 13, TextAnchor.LowerLeft, new Vector2(0, 0), new Vector2(0, 0), new Vector2(8, 6), new Vector2(620, 16));
        hint.color = new Color(0.8f,0.8f,0.75f,0.6f);
        countdown = MakeText("Countdown", pixel, 26, TextAnchor.UpperCenter, new Vector2(0.5f, 1), new Vector2(0.5f, 1), new Vector2(0, -44), new Vector2(620, 32));
        countdown.color = Ink;
        tut = MakeText("Tutorial", pixel, 13, TextAnchor.LowerCenter, new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(0, 74), new Vector2(620, 16));
        tut.color = new Color(0.95f, 0.92f, 0.82f, 0.95f);
        objective = MakeText("Objective", pixel, 13, TextAnchor.UpperLeft, new Vector2(0, 1), new Vector2(0, 1), new Vector2(8, -24), new Vector2(620, 16));
        // The objective starts invisible, and Update fades its alpha in and out.
        objective.color = new Color(0.96f, 0.84f, 0.52f, 0f);
        caption = MakeText("Caption", pixel, 13, TextAnchor.UpperCenter, new Vector2(0.5f, 1), new Vector2(0.5f, 1), new Vector2(0, -46), new Vector2(560, 16));
        // The caption starts invisible; Update derives its alpha from captionUntil.
        caption.color = new Color(0.78f, 0.8f, 0.82f, 0f);
        dlgHint = MakeText("DialogueHint", pixel, 13, TextAnchor.LowerCenter, new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(0, 12), new Vector2(620, 16));
        dlgHint.color = new Color(0.72f, 0.72f, 0.68f, 0.70f);
        var cg = new GameObject("Choices", typeof(RectTransform));
        cg.transform.SetParent(root, false);
        choiceRoot = cg.GetComponent<RectTransform>();
        // The list box is 560 by 100, anchored at the lower-left corner.
        SetRect(choiceRoot, new Vector2(0f, 0f), new Vector2(0f, 0f), ChoiceRootPos, new Vector2(ChoiceWidth, 100f));
        // Rows start 16 units apart. Choose later re-stacks them by their wrapped height, and Menu
        // re-spaces them at 18.
        for (int i = 0; i < 6; i++)
        {
            var t = MakeText("Choice" + i, pixel, 13,
                TextAnchor.UpperLeft, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, -i * 16f), new Vector2(ChoiceWidth, 16f), choiceRoot);
            t.gameObject.SetActive(false);
            choiceTexts.Add(t);
        }
        BuildDayActions();
        // The fade is created after the HUD texts and choices but before the card and serif texts.
        // Later siblings draw on top, so a full fade hides the HUD while cards and titles stay
        // readable on black.
        fade = MakeImage("Fade", Color.black, new Vector2(0, 0), new Vector2(1, 1), Vector2.zero, Vector2.zero);
        card = MakeText("Card", pixel, 26, TextAnchor.MiddleCenter, new Vector2(.5f,.5f), new Vector2(.5f,.5f), new Vector2(0, 14), new Vector2(620, 40));
        cardSub = MakeText("CardSub", pixel, 13, TextAnchor.UpperCenter, new Vector2(.5f,.5f), new Vector2(.5f,.5f), new Vector2(0, -12), new Vector2(620, 120));
        cardSub.color = new Color(0.75f,0.75f,0.72f);
        bigSerif = MakeText("Serif", serif, 34, TextAnchor.MiddleCenter, new Vector2(.5f,.5f), new Vector2(.5f,.5f), new Vector2(0, 20), new Vector2(620, 60));
        smallSerif = MakeText("SerifSub", serif, 14, TextAnchor.UpperCenter, new Vector2(.5f,.5f), new Vector2(.5f,.5f), new Vector2(0, -20), new Vector2(620, 120));

        // A one-pixel drop shadow for each of these texts. The choice rows get none, and the
        // day-action label gets its own in BuildDayActions.
        foreach (var t in new[] { subtitle, prompt, toast, status, daylight, countdown, hint, bigSerif, smallSerif, card, cardSub, tut, objective, caption, dlgHint })
        {
            var sh = t.gameObject.AddComponent<Shadow>();
            sh.effectColor = new Color(0, 0, 0, 0.9f);
            sh.effectDistance = new Vector2(1, -1);
        }

        // Built last, so its backdrop covers everything created before it.
        BuildEndingScreen();
        // ClearAll touches dayActionsRoot, the ending backdrop and every text, so it can only run
        // once all of them exist.
        ClearAll();
        // ClearAll leaves the fade untouched, so the game opens on full black until a caller fades
        // in.
        fade.color = Color.black;

        // The dynamic pixel atlas rebuilds whole when a new letter needs
        // a slot; a world-space TextMesh only redraws on text change, so
        // re-feed it or it keeps pointing at the old (blank) slot and the
        // character vanishes. RefreshWorldText is deferred to LateUpdate.
        Font.textureRebuilt += OnFontRebuilt;
    }

    void OnDestroy()
    {
        // The event is static, so without this it would keep calling into a destroyed HUD.
        Font.textureRebuilt -= OnFontRebuilt;
        if (peepMaterial) Destroy(peepMaterial);
    }

    /// <summary>
    /// Set by OnFontRebuilt and cleared by LateUpdate, so several rebuilds within one frame lead to
    /// a single refresh.
    /// </summary>
    bool worldTextStale;

    void LateUpdate()
    {
        // The check runs every frame but costs only this flag test unless a rebuild happened.
        if (!worldTextStale) return;
        worldTextStale = false;
        if (KeepWorldText) RefreshWorldText();
    }

    /// <summary>
    /// Called for any dynamic font. Only the pixel face gets point filtering back, but any rebuild
    /// marks world text stale.
    /// </summary>
    void OnFontRebuilt(UnityEngine.Font f)
    {
        if (f == pixel && pixel.material && pixel.material.mainTexture)
            pixel.material.mainTexture.filterMode = FilterMode.Point;
        worldTextStale = true;
    }

    // Find every live TextMesh using a dynamic font, request its
    // characters, and reassign its text to redraw the slot.
    public static int RefreshWorldText()
    {
        // Counts the meshes re-fed, which is what the method returns.
        int n = 0;
        // Inactive objects are included, so hidden text is already repaired when it appears.
        foreach (var tm in UnityEngine.Object.FindObjectsByType<TextMesh>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            // Skips meshes with no font, a non-dynamic font, or no text, since those have no atlas
            // slot to lose.
            if (tm.font == null || !tm.font.dynamic || string.IsNullOrEmpty(tm.text)) continue;
            tm.font.RequestCharactersInTexture(tm.text, tm.fontSize, tm.fontStyle);
            // Clearing and then restoring the string makes it count as a change; assigning the
            // same string on its own would not.
            var s = tm.text; tm.text = ""; tm.text = s;
            // A renderer material that is a copy of the font material does not
            // follow atlas rebuilds: re-point it at the current atlas.
            var mr = tm.GetComponent<MeshRenderer>();
            if (mr && mr.sharedMaterial && tm.font.material && mr.sharedMaterial != tm.font.material)
                mr.sharedMaterial.mainTexture = tm.font.material.mainTexture;
            n++;
        }
        return n;
    }

    /// <summary>
    /// Update fades the objective toward 0.95 only while this or statusPinned is set and the
    /// objective has text.
    /// </summary>
    public bool ObjectiveVisible { set { objShown = value; } }
    public void Caption(string text, float seconds = 2.6f)
    {
        if (caption == null || string.IsNullOrEmpty(text)) return;
        // The text is localised and then wrapped in brackets, for example "door creaks" becomes
        // "[door creaks]".
        caption.text = "[" + Loc.T(text) + "]";
        // Max keeps the later deadline: a 1-second caption replaces the text of a 2.6-second one
        // still showing, but does not cut its time short.
        captionUntil = Mathf.Max(captionUntil, Time.time + seconds);
    }
    /// <summary>
    /// The tutorial line sits at y 6 over the peephole, 215 above an open choice list, and 74
    /// otherwise. It is only placed from SetTutorial and ShowPeep, so Choosing changing by itself
    /// does not move it.
    /// </summary>
    void PlaceTutorial() { tut.rectTransform.anchoredPosition = new Vector2(0, peepOn ? 6 : Choosing ? 215 : 74); }

    public void SetCrosshairHot(bool hot)
    {
        // Returning when nothing changed means a caller can set this every frame at no cost.
        if (hot == crossHot) return;
        crossHot = hot;
        cross.rectTransform.sizeDelta = hot ? new Vector2(4, 4) : new Vector2(2, 2);
        cross.color = hot ? new Color(1f, 0.95f, 0.8f, 0.9f) : new Color(1, 1, 1, 0.45f);
    }

    void Update()
    {
        // One integer step per 360 screen rows: 1080 gives 3, 720 gives 2, 500 gives 1, and
        // anything under 360 is held at 1.
        int s = Mathf.Max(1, Mathf.FloorToInt(Screen.height / 360f));
        // lastScale is left alone while frozen, so after unfreezing, a height that differs from
        // the last applied one is picked up on the next frame.
        if (s != lastScale && !freezeScale) { scaler.scaleFactor = s; lastScale = s; }
        PlacePeep();
        UpdateDayActions();
        if (toast.text.Length > 0 && Time.time > toastUntil) toast.text = "";
        // status hints: held while pinned, else they fade out after a few seconds
        float want = statusPinned ? 0.85f : Mathf.Clamp01((statusUntil - Time.time) / 1.5f) * 0.85f;
        // Worked example: with statusUntil 1.5 seconds away the alpha is 0.85, at 0.75 seconds it
        // is 0.425, and once past it is 0.
        var sc = status.color; sc.a = want; status.color = sc;
        float wantO = (objShown || statusPinned) && objective.text.Length > 0 ? 0.95f : 0f;
        var oc = objective.color;
        // Moving at 3 per second, the objective takes about 0.32 seconds to go from 0 to 0.95.
        oc.a = Mathf.MoveTowards(oc.a, wantO, Time.deltaTime * 3f);
        // For 2.5 seconds after a new objective, a 14 radians-per-second sine (about 2.2 pulses
        // per second) blends the colour between its amber base and near white.
        float flash = Time.time < objFlashUntil ? 0.5f + 0.5f * Mathf.Sin(Time.time * 14f) : 0f;
        oc.r = Mathf.Lerp(0.96f, 1f, flash);
        oc.g = Mathf.Lerp(0.84f, 1f, flash);
        oc.b = Mathf.Lerp(0.52f, 0.95f, flash);
        objective.color = oc;
        var cc = caption.color;
        // The caption stays at 0.9 until 0.6 seconds before its deadline, then fades linearly to
        // 0.
        cc.a = Mathf.Clamp01((captionUntil - Time.time) / 0.6f) * 0.9f;
        caption.color = cc;
        // While a countdown shows, the caption drops to -82 so it stays clear of the 26-point
        // countdown at -44.
        float capY = string.IsNullOrEmpty(countdown.text) ? -46f : -82f;
        if (caption.rectTransform.anchoredPosition.y != capY)
            caption.rectTransform.anchoredPosition = new Vector2(0, capY);
        // hintUntil 0 means the hint holds until replaced; Hint sets 0 when given a duration of 0
        // or less.
        if (hintUntil > 0f && Time.time > hintUntil) { hint.text = ""; hintUntil = 0f; }
        // Runs last, after the frame's overlay state is settled. Coroutines resume after Update,
        // so Say sees this frame's nextFrame.
        DialogueInput();
    }

    /// <summary>
    /// The pivot is set midway between the anchors: a corner anchor gets a corner pivot, and the
    /// stretched (0,0)-(1,1) case gets the centre, where a zero sizeDelta fills the parent.
    /// </summary>
    void SetRect(RectTransform rt, Vector2 amin, Vector2 amax, Vector2 pos, Vector2 size)
    {
        rt.anchorMin = amin; rt.anchorMax = amax;
        rt.pivot = new Vector2((amin.x + amax.x) / 2, (amin.y + amax.y) / 2);
        rt.anchoredPosition = pos; rt.sizeDelta = size;
    }
    Image MakeImage(string name, Color c, Vector2 amin, Vector2 amax, Vector2 pos, Vector2 size, RectTransform parent = null)
    {
        var go = new GameObject(name, typeof(RectTransform));
        // With no parent given, the element goes under the canvas root; worldPositionStays false
        // keeps the local layout values.
        go.transform.SetParent(parent ? parent : root, false);
        var img = go.AddComponent<Image>();
        // No overlay image or text takes pointer hits. Menu and EndingScreen hit-test rects
        // themselves instead.
        img.color = c; img.raycastTarget = false;
        SetRect(img.rectTransform, amin, amax, pos, size);
        return img;
    }
    /// <summary>
    /// The pivot follows the alignment, so anchoredPosition places the edge the text grows from: x
    /// 0 for left-aligned and 1 for the upper and lower right, y 1 for upper and 0 for lower,
    /// otherwise 0.5.
    /// </summary>
    Text MakeText(string name, UnityEngine.Font f, int size, TextAnchor anchor, Vector2 amin, Vector2 amax, Vector2 pos, Vector2 box, RectTransform parent = null)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent ? parent : root, false);
        var t = go.AddComponent<Text>();
        t.font = f; t.fontSize = size; t.alignment = anchor; t.color = Ink; t.supportRichText = true;
        t.horizontalOverflow = HorizontalWrapMode.Wrap;
        // Extra lines spill below the box instead of being cut off, and LayoutChoices reads
        // preferredHeight to stack wrapped rows.
        t.verticalOverflow = VerticalWrapMode.Overflow;
        t.raycastTarget = false;
        t.lineSpacing = 1.05f;
        var rt = t.rectTransform;
        rt.anchorMin = amin; rt.anchorMax = amax;
        rt.pivot = new Vector2(
            anchor == TextAnchor.LowerLeft || anchor == TextAnchor.MiddleLeft || anchor == TextAnchor.UpperLeft ? 0f
            : anchor == TextAnchor.LowerRight || anchor == TextAnchor.UpperRight ? 1f : 0.5f,
            anchor == TextAnchor.UpperLeft || anchor == TextAnchor.UpperCenter || anchor == TextAnchor.UpperRight ? 1f :
            anchor == TextAnchor.LowerLeft || anchor == TextAnchor.LowerCenter || anchor == TextAnchor.LowerRight ? 0f : 0.5f);
        rt.anchoredPosition = pos; rt.sizeDelta = box;
        return t;
    }
    /// <summary>
    /// Turns each {word} into a highlighted span, for example "take the {key}" becomes "take the
    /// &lt;color=#d8392d&gt;key&lt;/color&gt;". A brace with no closing brace stays as it is, and
    /// null or empty text is returned unchanged.
    /// </summary>
    public static string Rich(string s)
    {
        if (string.IsNullOrEmpty(s)) return s;
        return Regex.Replace(s, @"\{([^}]*)\}", "<color=#d8392d>$1</color>");
    }

    /// <summary>
    /// Resets every text, timer and overlay. Clearing lineQueue makes each waiting Say find its
    /// ticket gone and exit, and nulling activeLine makes a speaking Say break on its next frame.
    /// </summary>
    public void ClearAll()
    {
        HideEndingScreen();
        dayActionsRoot.gameObject.SetActive(false);
        lastDayActions = -1;
        Sfx.CancelDialogue();
        status.text = ""; daylight.text = ""; prompt.text = ""; subtitle.text = "";
        card.text = ""; cardSub.text = ""; countdown.text = ""; hint.text = ""; toast.text = "";
        bigSerif.text = ""; smallSerif.text = ""; tut.text = "";
        statusUntil = 0f; statusPinned = false;
        objective.text = ""; objShown = false;
        caption.text = ""; captionUntil = 0f;
        // histView -1 drops any history view, so the subtitle is not redrawn from history
        // afterwards.
        lineQueue.Clear(); activeLine = null; histView = -1;
        if (dlgHint) dlgHint.text = "";
        foreach (var t in choiceTexts) t.gameObject.SetActive(false);
        Choosing = false;
        ShowPeep(null);
        ShowMirror(null);
    }

    /// <summary>
    /// Only sets the text; whether it shows depends on ShowStatusFor or statusPinned.
    /// </summary>
    public void SetStatus(string s) { status.text = Loc.T(s); }
    public void SetDaylight(string s) { daylight.text = ""; }
    /// <summary>
    /// For example, ShowStatusFor(3) holds the line at full alpha for 1.5 seconds, then fades it
    /// over the remaining 1.5.
    /// </summary>
    public void ShowStatusFor(float seconds) { statusUntil = Time.time + seconds; }
    public void SetObjective(string text)
    {
        // Returning on unchanged text means a caller can set the same objective every frame
        // without restarting the 2.5-second flash.
        string next = string.IsNullOrEmpty(text) ? "" : "> " + Loc.T(text);
        if (next == objective.text) return;
        objective.text = next;
        if (next.Length > 0) objFlashUntil = Time.time + 2.5f;
    }

    public void SetTutorial(string s) { tut.text = string.IsNullOrEmpty(s) ? "" : Keys(Loc.T(s)); PlaceTutorial(); }
    /// <summary>
    /// Colours each [key] in the key colour, for example "Press [E]" becomes "Press
    /// &lt;color=#f2d27a&gt;E&lt;/color&gt;".
    /// </summary>
    static string Keys(string s)
        => Regex.Replace(s, @"\[([^\]]*)\]", "<color=#f2d27a>$1</color>");
    public void SetPrompt(string s) { prompt.text = Rich(Loc.T(s)); }
    public void SetCountdown(string s) { countdown.text = Loc.T(s); }
    public void SetCrosshair(bool on)
    {
        crossWanted = on;
        // An open peephole hides the crosshair even when it is wanted.
        cross.enabled = on && !peepOn;
    }

    public void SetSubtitle(string s) { subtitle.text = Rich(Loc.T(s)); }
    /// <summary>
    /// Can hold a history view rather than the live line; before Awake it reads as empty.
    /// </summary>
    public string SubtitleText { get { return subtitle ? subtitle.text : ""; } }
    public void Toast(string s, float dur = 2.5f) { toast.text = Loc.T(s); toastUntil = Time.time + dur; }

    // Persistent control help; clears itself after `dur` seconds, or holds forever at 0.
    public void Hint(string s, float dur = 8f) { hint.text = Loc.T(s); hintUntil = dur > 0f ? Time.time + dur : 0f; }

    public void SetFadeAlpha(float a) { var c = fade.color; c.a = a; fade.color = c; }
    /// <summary>
    /// Card texts go through both Loc.T and Rich, while SetSerif only localises.
    /// </summary>
    public void SetCardText(string big, string small) { card.text = Rich(Loc.T(big)); cardSub.text = Rich(Loc.T(small)); }
    public void SetSerif(string big, string small) { bigSerif.text = Loc.T(big); smallSerif.text = Loc.T(small); }
    // Three action pips in the bottom-left, shown by day on nights 2-7.
    void BuildDayActions()
    {
        // The row is anchored at the lower-left corner at (8, 8), measures 214 by 18, and holds a
        // label followed by three pip slots.
        dayActionsRoot = new GameObject("DayActions", typeof(RectTransform)).GetComponent<RectTransform>();
        dayActionsRoot.SetParent(root, false);
        SetRect(dayActionsRoot, new Vector2(0, 0), new Vector2(0, 0), new Vector2(8, 8), new Vector2(214, 18));
        dayActionsLabel = MakeText("DayActionsLabel", pixel, 13, TextAnchor.MiddleLeft,
            new Vector2(0, .5f), new Vector2(0, .5f), Vector2.zero, new Vector2(124, 18), dayActionsRoot);
        // Overflow lets a long localised label run past its 124-unit box; UpdateDayActions then
        // moves the slots to the label's measured width.
        dayActionsLabel.horizontalOverflow = HorizontalWrapMode.Overflow;
        dayActionsLabel.text = "ACTIONS LEFT";
        var s = dayActionsLabel.gameObject.AddComponent<Shadow>();
        s.effectColor = new Color(0, 0, 0, .9f); s.effectDistance = new Vector2(1, -1);
        for (int i = 0; i < dayActionFills.Length; i++)
        {
            // Each slot is 18 by 6. Its fill is stretched with sizeDelta -2, which insets it by
            // one unit on each side, leaving a border.
            var slot = MakeImage("DayActionSlot" + i, new Color(.48f, .46f, .4f, .85f), new Vector2(0, .5f), new Vector2(0, .5f), new Vector2(136 + i * 24, 0),
                new Vector2(18, 6), dayActionsRoot);
            var fill = new GameObject("DayActionFill" + i, typeof(RectTransform)).AddComponent<Image>();
            fill.transform.SetParent(slot.transform, false);
            fill.raycastTarget = false;
            SetRect(fill.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, new Vector2(-2, -2));
            dayActionFills[i] = fill;
        }
        dayActionsRoot.gameObject.SetActive(false);
    }

    void UpdateDayActions()
    {
        var gd = GameDirector.I;
        // The row shows only in the day phase of nights 2 to 7, in a running game outside the
        // menu.
        bool want = gd && gd.InGame && !gd.InMenu && gd.state != null && gd.phase == Phase.Day
            && gd.state.night >= 2 && gd.state.night <= 7;
        if (dayActionsRoot.gameObject.activeSelf != want) dayActionsRoot.gameObject.SetActive(want);
        // The dialogue hint is lifted to 94 while the row shows, so the two do not overlap at the
        // bottom of the screen.
        float hintY = want ? 94f : 12f;
        if (dlgHint.rectTransform.anchoredPosition.y != hintY) dlgHint.rectTransform.anchoredPosition = new Vector2(0, hintY);
        // Resetting while hidden makes the row re-place its pips when it reappears, and keeps a
        // new day's count from flashing as a spend.
        if (!want) { lastDayActions = -1; return; }
        string labelText = Loc.T("ACTIONS LEFT");
        // A changed language changes the label width, so the pips are forced to be re-placed.
        if (dayActionsLabel.text != labelText) { dayActionsLabel.text = labelText; lastDayActions = -1; }
        // The count is clamped to 0 through 3: five actions left still shows three full pips.
        int now = Mathf.Clamp(gd.state.actionsLeft, 0, dayActionFills.Length);
        if (now != lastDayActions) {
            // Only a drop from a known count flashes: going 3 to 2 starts a 0.7-second flash,
            // while a first showing (-1) or a rise does not.
            if (lastDayActions >= 0 && now < lastDayActions) actionSpentUntil = Time.unscaledTime + .7f;
            lastDayActions = now;
            // Pips start 9 units past the label's rounded-up width: a preferredWidth of 101.4 puts
            // them at 111, 135 and 159.
            float width = Mathf.Ceil(dayActionsLabel.preferredWidth) + 9f;
            for (int i = 0; i < dayActionFills.Length; i++)
                ((RectTransform)dayActionFills[i].transform.parent).anchoredPosition = new Vector2(width + i * 24, DayActionBarY);
        }
        var warm = new Color(.9f, .79f, .5f);
        // t falls from 1 to 0 over 0.7 seconds after a spend, so the label and full pips start at
        // Ink and ease back to the warm colour.
        float t = Mathf.Clamp01((actionSpentUntil - Time.unscaledTime)/.7f);
        // With no actions left, the label turns a muted red; empty pips are always near-black.
        dayActionsLabel.color = now == 0 ? new Color(.84f, .43f, .32f) : Color.Lerp(warm, Ink, t);
        for (int i = 0; i < dayActionFills.Length; i++) dayActionFills[i].color = i < now ? Color.Lerp(warm, Ink, t) : new Color(.08f, .08f, .07f);
    }

    /// <summary>
    /// The texts are children of the backdrop, so hiding the backdrop hides them all. The title
    /// stays in English, while the other two are localised each time the screen opens.
    /// </summary>
    void BuildEndingScreen()
    {
        endingBackdrop = MakeImage("EndingScreen", Color.black,
            Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        var parent = endingBackdrop.rectTransform;
        endingTitle = MakeText("EndingTitle", serif, 40, TextAnchor.MiddleCenter,
            new Vector2(.5f,.5f), new Vector2(.5f,.5f), new Vector2(0, 16), new Vector2(460, 64), parent);
        endingThanks = MakeText("EndingThanks", pixel, 13, TextAnchor.MiddleCenter,
            new Vector2(.5f,.5f), new Vector2(.5f,.5f), new Vector2(0, -32), new Vector2(400, 22), parent);
        endingReturn = MakeText("EndingReturn", pixel, 13, TextAnchor.MiddleCenter,
            new Vector2(.5f,0), new Vector2(.5f,0), new Vector2(0, 27), new Vector2(180, 28), parent);
        endingTitle.text = "WATERLINE"; endingThanks.text = "Thank you for playing."; endingReturn.text = "RETURN TO MENU";
    }

    void HideEndingScreen()
    {
        if (endingBackdrop) endingBackdrop.gameObject.SetActive(false);
    }

    // Closing screen: the title and thanks fade in, then RETURN TO MENU. A press
    // only counts once every key has been released, so a key still held from
    // before does not fire the button.
    public IEnumerator EndingScreen()
    {
        // All three start transparent, so each fades in from zero.
        endingTitle.color = endingThanks.color = endingReturn.color = Color.clear;
        endingThanks.text = Loc.T("Thank you for playing.");
        endingReturn.text = Loc.T("RETURN TO MENU");
        endingBackdrop.gameObject.SetActive(true);
        // Moving it to last sibling keeps it above the fade and cards, which may have been created
        // or reordered since.
        endingBackdrop.transform.SetAsLastSibling();
        // Choosing blocks dialogue input while the screen is up. CurrentOptions stays null until
        // the button can be used.
        Choosing = true;
        CurrentOptions = null;
        Cursor.lockState = CursorLockMode.None;
        // The cursor is unlocked at once but stays hidden until the button is ready.
        Cursor.visible = false;

        float t = 0f;
        bool armed = false;
        try
        {
            // Waits one frame before timing begins.
            yield return null;
            while (true)
            {
                // Unscaled time keeps the screen running even with timeScale at 0.
                t += Time.unscaledDeltaTime;
                // Timeline: the title fades in over 0 to 1.8 seconds, the thanks over 0.8 to 2.0,
                // and the button over 3.0 to 3.8. The button only responds from 3.8, when it is
                // fully visible.
                float title = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 1.8f));
                float thanks = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - .8f)/1.2f));
                float button = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 3f)/.8f));
                endingTitle.color = new Color(.83f, .81f, .75f, title);
                endingThanks.color = new Color(.48f, .47f, .43f, thanks);
                var kb = Dev.Kb; var ms = Dev.Ms;
                // The mouse position is in screen pixels; a null camera is the correct argument
                // for an overlay canvas.
                bool over = ms != null && RectTransformUtility.RectangleContainsScreenPoint(
                    endingReturn.rectTransform, ms.position.ReadValue(), null);
                endingReturn.color = over
                    ? new Color(.76f, .73f, .64f, button) : new Color(.42f, .42f, .38f, button);

                bool buttonReady = t >= 3.8f;
                Cursor.visible = buttonReady;
                if (buttonReady)
                {
                    if (CurrentOptions == null) CurrentOptions = new[] { "RETURN TO MENU" };
                    // armed is set on the first ready frame where none of the confirm keys or the
                    // left button is held, and it never resets. For example, with Enter held
                    // through 3.8 seconds nothing fires until Enter is released and pressed again.
                    if (!(kb != null && (kb.enterKey.isPressed || kb.numpadEnterKey.isPressed || kb.escapeKey.isPressed) || ms != null && ms.leftButton.isPressed))
                        armed = true;
                    // A key confirms from anywhere, but a click only counts while the pointer is
                    // over the button.
                    bool activate = kb != null && (kb.enterKey.wasPressedThisFrame
                        || kb.numpadEnterKey.wasPressedThisFrame || kb.escapeKey.wasPressedThisFrame)
                        || over && ms != null && ms.leftButton.wasPressedThisFrame;
                    // A debug choice of 0 also closes the screen, without waiting for arming.
                    if ((armed && activate) || DebugHooks.TakeChoice() == 0)
                        break;
                }
                yield return null;
            }

            var stillTitle = endingTitle.color;
            var stillThanks = endingThanks.color;
            var stillButton = endingReturn.color;
            // The colours held at the moment of exit fade to 0 over 0.5 unscaled seconds.
            for (float outT = 0f; outT < .5f; outT += Time.unscaledDeltaTime)
            {
                float fade = 1f - Mathf.SmoothStep(0f, 1f, outT / .5f);
                endingTitle.color = new Color(stillTitle.r, stillTitle.g, stillTitle.b, fade);
                endingThanks.color = new Color(stillThanks.r, stillThanks.g, stillThanks.b, fade);
                endingReturn.color = new Color(stillButton.r, stillButton.g, stillButton.b, fade);
                yield return null;
            }
        }
        finally
        {
            // This finally block runs when the iterator finishes or is disposed, so the screen is
            // hidden and Choosing cleared even if the loop is cut short.
            HideEndingScreen();
            Choosing = false;
            CurrentOptions = null;
        }
    }

    // ------ mirror and peephole overlays ------
    public void ShowMirror(Texture rt, float dark = 0f, float shake = 0.25f)
    {
        // A null texture hides both the mirror view and its backdrop. Otherwise the view shows it,
        // with the caller's dark and shake values and a fixed grain of 0.18.
        bool on = rt != null;
        mirrorBack.enabled = on; mirror.enabled = on;
        if (on) { mirror.texture = rt; if (mirror.material) { mirror.material.SetFloat("_Dark", dark); mirror.material.SetFloat("_Shake", shake); mirror.material.SetFloat("_Grain", 0.18f); } }
    }
    public void MirrorShake(float shake)
    {
        // Changes only the shake while the mirror stays up.
        if (mirror.material) mirror.material.SetFloat("_Shake", shake);
    }
    // The peephole view over a dark mask; the crosshair is hidden while it shows.
    public void ShowPeep(Texture rt, float dark = 0f)
    {
        bool on = rt != null;
        peepMask.enabled = on; peep.enabled = on;
        // peepOn is read by PlacePeep, PlaceTutorial and SetCrosshair.
        peepOn = on;
        if (cross) cross.enabled = crossWanted && !on;
        if (tut) PlaceTutorial();
        if (on)
        {
            peep.texture = rt;
            // Only dark comes from the caller; grain 0.1 and distort 0.5 are fixed.
            if (peep.material) { peep.material.SetFloat("_Dark", dark); peep.material.SetFloat("_Grain", .1f); peep.material.SetFloat("_Distort", 0.5f); }
        }
    }
    public void SetPeepSmudge(float amount)
    {
        // Values outside 0 to 1 are clamped.
        if (peepMaterial) peepMaterial.SetFloat("_Smudge", Mathf.Clamp01(amount));
    }
    public IEnumerator Fade(float to, float dur)
    {
        // Starts from the current alpha, so fades chain without jumping.
        float from = fade.color.a, t = 0f;
        // Uses scaled time, so timeScale 0 stalls it. A duration of 0 or less skips the loop and
        // sets the target at once. For example, a fade from 0 to 1 over 0.8 seconds reads 0.5
        // after 0.4 seconds.
        while (t < dur) { t += Time.deltaTime; SetFadeAlpha(Mathf.Lerp(from, to, Mathf.Clamp01(t / dur))); yield return null; }
        SetFadeAlpha(to);
    }
    public IEnumerator Card(string big, string small, float hold)
    {
        // Fades to black first unless already nearly black; the card is then shown on black.
        if (fade.color.a < 0.99f) yield return Fade(1f, 0.8f);
        SetCardText(big, small);
        float t = 0;
        while (t < hold)
        {
            t += Time.deltaTime;
            // Presses during the first 0.8 seconds are ignored, after which a skip ends the hold
            // early.
            if (t > 0.8f && SkipPressed()) break;
            yield return null;
        }
        // Clears the card but leaves the screen black, then waits a quarter second before
        // returning.
        SetCardText("", "");
        yield return new WaitForSeconds(0.25f);
    }
    public static bool SkipPressed()
    {
        var k = Dev.Kb;
        var ms = Dev.Ms;
        // Space, Enter, E or a left click skips; keypad Enter is not included here, unlike the
        // ending screen.
        if (k != null && (k.spaceKey.wasPressedThisFrame || k.enterKey.wasPressedThisFrame || k.eKey.wasPressedThisFrame)) return true;
        if (ms != null && ms.leftButton.wasPressedThisFrame) return true;
        return DebugHooks.SkipRequested();
    }

    // Nominal spoken length of a line.
    public static float LineDuration(string text)
        => Mathf.Clamp(1.8f + text.Length * 0.062f, 2.6f, 9f);

    // Lines are spoken after everything already queued: a second caller
    // waits rather than talking over the first. `dur` overrides how long
    // the finished line stays on screen.
    public bool DialogueShowing => activeLine != null || histView >= 0;

    /// <summary>
    /// Identical to Say with the default duration and bark set, so the line queues behind
    /// conversation lines, holds for a shorter time, and drops if it has to wait more than 1.6
    /// seconds.
    /// </summary>
    public IEnumerator Bark(string speaker, string text, string voice = null, float pitch = 1f, Vector3? pos = null, bool corridor = false,
        System.Func<bool> still = null)
        => Say(speaker, text, voice, pitch, pos, corridor, -1f, bark: true, still);

    // still: checked while queued and on screen; once it returns false the line drops.
    public IEnumerator Say(string speaker, string text, string voice = null, float pitch = 1f, Vector3? pos = null, bool corridor = false,
        float dur = -1f, bool bark = false, System.Func<bool> still = null)
    {
        // Null becomes empty, so the line still queues and shows just the speaker.
        if (text == null) text = "";
        // frame is the heartbeat other waiters check. queuedAt is unscaled, so the bark time limit
        // also runs while the game is paused.
        var me = new LineTicket { frame = Time.frameCount, bark = bark, queuedAt = Time.unscaledTime };
        // By default the ticket goes to the back of the queue.
        int insert = lineQueue.Count;
        // A conversation goes ahead of any queued bark, and barks keep
        // arrival order among themselves.
        if (!bark)
            for (int i = 1; i < lineQueue.Count; i++)
                if (lineQueue[i].bark) { insert = i; break; }
        // Index 0 is never displaced, so the line on screen or next up keeps its place even if it
        // is a bark. For example, with [bark A, bark B] a conversation line lands between them;
        // with [line X, line Y] it goes at the end.
        lineQueue.Insert(insert, me);
        while (true)
        {
            me.frame = Time.frameCount;
            // A queued speaker whose heartbeat stops (killed, room left) steps aside
            // instead of blocking the queue before its line is ever shown.
            lineQueue.RemoveAll(x => x != me && Time.frameCount - x.frame > 3);
            // A ticket can also vanish through another waiter's sweep, but only after its own
            // coroutine went more than 3 frames without running; when it resumes, it leaves here.
            if (!lineQueue.Contains(me)) yield break; // queue was cleared
            // still turning false removes the ticket before the line is ever shown.
            if (still != null && !still()) { lineQueue.Remove(me); yield break; }
            // The front ticket stays in the list while it speaks, which holds every other caller
            // here until it is removed after the line ends.
            if (lineQueue[0] == me) break;
            // A bark that waits more than a breath does not speak late, it drops out.
            if (bark && Time.unscaledTime - me.queuedAt > 1.6f) { lineQueue.Remove(me); yield break; }
            yield return null;
        }
        // A speaker with no listed colour, including an empty one, gets the default colour.
        string sc = SpeakerColor(speaker);
        string localized = Loc.T(text);
        // For example, speaker "X" with text "{Run}" gives "<color=…>X:</color>
        // <color=#d8392d>Run</color>"; with no speaker, only the highlighted text is shown.
        string rich = string.IsNullOrEmpty(speaker) ? Rich(localized) : $"<color={sc}>{Loc.T(speaker)}:</color> {Rich(localized)}";
        var line = new Said { rich = rich, plain = StripTags(rich), bark = bark };
        // Receives the untranslated text, not the localised one.
        if (GameDirector.I != null) GameDirector.I.NoteFacts(text);
        if (!bark)
        {
            // Tutorial.CountDialogue is called once per conversation: a conversation line counts
            // as the start of a new one only after a gap of more than 6 seconds.
            if (Time.unscaledTime - lastConvAt > ConvGap) Tutorial.CountDialogue();
            lastConvAt = Time.unscaledTime;
        }
        line.visible = line.plain.Length; // voice plays the whole line; nothing is masked
        history.Add(line);
        // When the oldest entry is dropped, histView moves down one so the view stays on the same
        // line; at index 0 it stays at 0, which is now the next line.
        if (history.Count > HistoryMax) { history.RemoveAt(0); if (histView > 0) histView--; }
        activeLine = line;
        // The focus token is released after the line ends, whichever way the line ends.
        int audioFocus = Sfx.FocusDialogue();
        AudioSource lineVoice = null;
        // Voice length is LineDuration minus 0.3, capped at 6.5 seconds. LineDuration is 1.8 plus
        // 0.062 per character, clamped to 2.6 through 9: a 40-character line gives 4.28, so the
        // voice gets 3.98.
        float lineLength = Mathf.Min(LineDuration(localized) - .3f, 6.5f);
        // A voice named by the caller takes precedence; otherwise one speaker name gets a default
        // voice clip for lines longer than four plain characters.
        if (!string.IsNullOrEmpty(voice)) lineVoice = Sfx.Voice(voice, lineLength, pitch, pos, corridor, .7f, StripTags(localized), speaker);
        else if (speaker == "THEO" && line.plain.Length > 4) lineVoice = Sfx.Voice("voice_theo", lineLength, 1f, null, false, bark ? .42f : .5f, StripTags(localized), speaker);
        float typed = 0f, since = 0f, t = 0f;
        // Time to type the whole line at the steady rate; for example, 56 visible characters take
        // 2 seconds.
        float typedTo = line.visible / TypeRate;
        // With dur given, the hold is whatever dur leaves after typing, at least 0.3 seconds.
        // Otherwise it is length/13 minus typing time plus 1.6 (1 for a bark), clamped to 1.8
        // through 6.5 (1.2 through 4 for barks). For example, 56 characters give 4.31 - 2 + 1.6 =
        // 3.91 seconds.
        float hold = dur >= 0f ? Mathf.Max(0.3f, dur - typedTo)
            : Mathf.Clamp(line.plain.Length / 13f - typedTo + (bark ? 1f : 1.6f), bark ? 1.2f : 1.8f, bark ? 4f : 6.5f);
        bool done = false;
        yield return null; // let Choosing settle before SPACE advances
        while (true)
        {
            me.frame = Time.frameCount; // still on screen: not abandoned
            float dt = Time.deltaTime;
            t += dt;
            // An advance counts only on the frame DialogueInput saw the press, and never while a
            // choice list is open.
            bool advance = nextFrame == Time.frameCount && !Choosing;
            // While the player is reading history, typing and the hold both pause, but t still
            // runs, and the still and replacement checks still apply.
            if (histView < 0)
            {
                if (!done)
                {
                    // The pace multiplier slows typing after punctuation: right after a full stop
                    // the rate is 28 × 0.22, about 6 characters per second.
                    typed += dt * TypeRate * PunctuationPace(line, typed);
                    // The first press finishes the typing; a press on a later frame then ends the
                    // hold.
                    if (advance) { typed = line.visible; advance = false; }
                    if (typed >= line.visible) { typed = line.visible; done = true; }
                    // The hidden part of the line is drawn transparent, so the wrapping matches
                    // the finished line.
                    subtitle.text = RichReveal(rich, line.plain, Mathf.FloorToInt(typed));
                }
                else
                {
                    subtitle.text = rich;
                    since += dt;
                    // An advance press or the hold running out ends the line.
                    if (advance || since >= hold) break;
                }
            }
            // A debug skip is honoured only after 0.3 seconds and outside choices.
            if (t > 0.3f && !Choosing && DebugHooks.SkipRequested()) break;
            if (still != null && !still()) break;
            // A newer line replaced this one or the dialogue was cleared under it:
            // step aside instead of holding the next speaker through a stale hold.
            if (activeLine != line) break;
            yield return null;
        }
        // Leaving the queue lets the next waiter find itself at the front on its next frame.
        lineQueue.Remove(me);
        Sfx.StopVoice(lineVoice);
        Sfx.ReleaseDialogue(audioFocus);
        if (activeLine == line) activeLine = null;
        // If the player is reading history, that view is left on screen.
        if (histView < 0) subtitle.text = "";
        // Yields once more, so the caller resumes one frame after the subtitle clears.
        yield return null;
    }

    // A pause longer than this between conversation lines starts a new conversation.
    const float ConvGap = 6f;

    // Pauses fall on punctuation: commas breathe, full stops land.
    static float PunctuationPace(Said line, float typed)
    {
        // Checks the character just revealed: once typed reaches i, the character at index i-1
        // decides the pace until the next one appears.
        int i = Mathf.FloorToInt(typed);
        string p = line.plain;
        // Before the first character, or past the end, the pace is normal.
        if (i <= 0 || i > p.Length) return 1f;
        // For example, in "Wait. Now" the '.' sits at index 4, so at typed 5 each character takes
        // about 0.16 seconds until typed reaches 6.
        char c = p[i - 1];
        if (c == '.' || c == '?' || c == '!' || c == '\u2014') return .22f;
        if (c == ',' || c == ':') return .5f;
        return 1f;
    }

    /// <summary>
    /// Removes everything from a '&lt;' to the next '&gt;', so a literal '&lt;' in dialogue is
    /// removed along with the text up to the next '&gt;'.
    /// </summary>
    static string StripTags(string rich) => System.Text.RegularExpressions.Regex.Replace(rich, "<[^>]*>", "");

    // Reveal the rich line through the prefix that contains `n` plain
    // chars: tags carried along whole, the rest hidden per character
    // (alpha 0) so the finished line never reflows while typing.
    static string RichReveal(string rich, string plain, int n)
    {
        // Once every plain character is revealed, the full rich line is returned as it is.
        if (n >= plain.Length) return rich;
        // For example, rich "<color=#x>A:</color> Hi" with n 2 gives the visible prefix
        // "<color=#x>A:</color>", followed by " Hi" in fully transparent colour.
        return RichPrefix(rich, n) + "<color=#00000000>" + plain.Substring(Mathf.Max(0, n)) + "</color>";
    }

    static string RichPrefix(string rich, int n)
    {
        // Copies the rich string until n plain characters have been copied. Opening tags met after
        // that point are dropped, closing tags are still copied, and stack counts tags left open
        // so they can be closed.
        var sb = new System.Text.StringBuilder(rich.Length + 16);
        int seen = 0, stack = 0;
        for (int i = 0; i < rich.Length; i++)
        {
            char c = rich[i];
            if (c == '<')
            {
                // A '<' with no later '>' is copied as an ordinary character.
                int close = rich.IndexOf('>', i);
                if (close > i)
                {
                    string tag = rich.Substring(i, close - i + 1);
                    // Stops at the first opening tag after the prefix, so no empty span is opened
                    // for the hidden part.
                    if (seen >= n && !tag.StartsWith("</")) break;
                    sb.Append(tag);
                    stack += tag.StartsWith("</") ? -1 : 1;
                    i = close;
                    continue;
                }
            }
            if (seen >= n) break;
            sb.Append(c);
            seen++;
        }
        while (stack-- > 0) sb.Append("</color>");
        // Every tag still open is closed with </color>, the only tag type the lines here produce.
        return sb.ToString();
    }

    // Space/Enter or click: reveal the current line, then the next. Left
    // arrow or wheel up steps back through what was said, right arrow or
    // wheel down steps forward again.
    void DialogueInput()
    {
        // Turns this frame's keys and wheel into an advance request for Say or a move through
        // history, then redraws a history view and the key hint.
        var k = Dev.Kb;
        var ms = Dev.Ms;
        var gd = GameDirector.I;
        // Tuning has keys of its own (arrows turn the radio knob): only
        // reading eats them for subtitle flipping.
        bool reading = !Choosing && !(gd != null && gd.InMenu) && !(Journal.I != null && Journal.I.Open);
        // Mouse input only counts while a line or history view is up, but keyboard advance is read
        // even with nothing showing.
        bool advance = false, back = false, forward = false;
        if (reading && k != null)
        {
            advance = k.spaceKey.wasPressedThisFrame || k.enterKey.wasPressedThisFrame || k.numpadEnterKey.wasPressedThisFrame;
            // While the object the interactor is currently on can be tuned, the arrows are left
            // for tuning and do not flip history.
            bool tuning = gd != null && Interactor.I != null && gd.CanTune(Interactor.I.Current);
            back = !tuning && k.leftArrowKey.wasPressedThisFrame;
            forward = !tuning && k.rightArrowKey.wasPressedThisFrame;
        }
        if (reading && ms != null && DialogueShowing)
        {
            if (ms.leftButton.wasPressedThisFrame) advance = true;
            float wheel = ms.scroll.ReadValue().y;
            if (wheel > 0.1f) back = true;
            if (wheel < -0.1f) forward = true;
        }
        // The last finished line; while a line is speaking it is the final entry and is skipped.
        // For example, with 5 entries and one speaking, nowIdx is 3.
        int nowIdx = history.Count - 1 - (activeLine != null ? 1 : 0); // latest line already finished
        if (back && nowIdx >= 0)
        {
            // The first step back jumps to the latest finished line; later steps go one earlier
            // and stop at index 0.
            histView = histView < 0 ? nowIdx : Mathf.Max(0, histView - 1);
            histIdle = 0; usedBack = true;
        }
        else if (forward && histView >= 0)
        {
            histView++; histIdle = 0;
            // Stepping forward past the latest finished line returns to the live view.
            if (histView > nowIdx) histView = -1; // back to now
        }
        else if ((advance || forward) && histView >= 0)
        {
            // Because forward with a history view open is handled above, this branch is reached by
            // advance: it closes the history view without also advancing the line.
            histView = -1; histIdle = 0; // advancing while flipping back returns to now
        }
        else if (advance || forward)
        {
            // The press is stored as a frame number, and Say reads it later in this same frame.
            nextFrame = Time.frameCount;
            if (activeLine != null) usedNext = true;
        }
        if (histView >= 0)
        {
            histIdle += Time.unscaledDeltaTime;
            // An open history view closes after 8 idle seconds, but only when no line is speaking.
            if (activeLine == null && histIdle > 8f) histView = -1;
        }
        if (histView >= 0 && histView < history.Count)
        {
            // For example, viewing the third of twelve entries shows a grey "[3/12]" before the
            // line.
            subtitle.text = $"<color=#8d8a80>[{histView + 1}/{history.Count}]</color> {history[histView].rich}";
        }
        else if (histView >= 0) histView = -1;
        // Clears a history view left on screen after leaving history with no live line to replace
        // it, recognised by its grey prefix.
        if (histView < 0 && activeLine == null && subtitle.text.StartsWith("<color=#8d8a80>["))
            subtitle.text = "";
        // A conversation line on screen, or a pending choice, keeps the conversation going.
        if (activeLine != null && !activeLine.bark || Choosing) lastConvAt = Time.unscaledTime;
        if (dlgHint)
        {
            string want = "";
            // The hints show only while Tutorial.DialogueHints is set. While viewing history they
            // offer the arrows and SPACE; while a line is speaking they offer SPACE and the left
            // arrow until both have been used.
            if (Tutorial.DialogueHints)
            {
                string nx = Loc.T("SPACE");
                if (histView >= 0) want = "<color=#f2d27a><-</color> <color=#f2d27a>-></color> " + Loc.T("earlier lines") +
                    "    <color=#f2d27a>" + nx + "</color> " + Loc.T("back to now");
                else if (activeLine != null && !Choosing && (!usedNext || !usedBack))
                    want = "<color=#f2d27a>" + nx + "</color> " + Loc.T("next") + "    " +
                        "<color=#f2d27a><-</color> " + Loc.T("earlier lines");
            }
            // Written only on change, to avoid rebuilding the text every frame.
            if (dlgHint.text != want) dlgHint.text = want;
        }
    }

    static string SpeakerColor(string s)
    {
        switch (s)
        {
            case "THEO": return "#e8d9a8";
            case "AVA": return "#9fc7e8";
            case "JEN": return "#b9c8d8";
            case "RADIO": return "#a8b8a0";
            case "EDITH": return "#e0b8c8";
            case "WALT": return "#d8c098";
            case "SIGN": return "#c9a46a";
            case "DEZ": return "#a8d8c8";
            case "SISTER MAREN": return "#b8e0c0";
            // Names not listed, including null, get the same colour Rich uses for highlights.
            default: return "#d8392d";
        }
    }

    // ------------ choice ------------
    // Whether E confirms in the current choice list.
    public bool ChoiceEConfirms { get; private set; } = true;

    // Dynamic choice list: one visible option per row, digit keys 1-N beside
    // WASD/arrows, highlighted current line.
    public IEnumerator Choose(IList<string> options, Action<int> result, string header = null,
        float timeout = -1f, int timeoutChoice = -1, bool eConfirms = true)
    {
        // Restores the bottom-left list form and left-aligned rows, since a Menu may have centred
        // them.
        choiceRoot.anchorMin = choiceRoot.anchorMax = Vector2.zero;
        choiceRoot.pivot = Vector2.zero;
        foreach (var t in choiceTexts)
        {
            t.alignment = TextAnchor.UpperLeft; // stale alignment from a centred selector would stagger every other row
            var prt = t.rectTransform;
            prt.anchorMin = prt.anchorMax = new Vector2(0, 1);
            prt.pivot = new Vector2(0, 1);
        }
        // Setting Choosing also moves the peephole aside and changes where the tutorial line is
        // placed on its next placement.
        Choosing = true;
        ChoiceEConfirms = eConfirms;
        CurrentOptions = options;

        int sel = -1; // no row wears the arrow until a navigate key moves it;
        // Enter with no row marked picks nothing.
        int n = Mathf.Min(options.Count, choiceTexts.Count);
        // Counts elapsed scaled time for the timeout, not the time of a choice.
        float chosenAt = 0f;
        // The first frame reads no input, so the key that opened the list does not also act on it.
        yield return null;
        int chosen = -1;
        while (chosen < 0)
        {
            for (int i = 0; i < choiceTexts.Count; i++)
            {
                var t = choiceTexts[i];
                bool vis = i < n;
                t.gameObject.SetActive(vis);
                if (!vis) continue;
                // Rows are numbered from 1, matching the digit keys, for example "2. Leave".
                string row = i + 1 + ". " + Loc.T(options[i]);
                // The selected row is bright with an arrow; with nothing selected, every row is
                // medium, otherwise unselected rows are dimmed.
                t.text = i == sel ? "<color=#f2e7c4>> " + row + "</color>"
                         : sel < 0 ? "<color=#cfccc0>  " + row + "</color>"
                         : "<color=#9a988f>  " + row + "</color>";
            }
            // Relaid every frame, because the peephole slide changes the free width and so the row
            // wrapping.
            LayoutChoices(n);
            var kb = Dev.Kb;
            var ms = Dev.Ms;
            if (kb != null)
            {
                for (int i = 0; i < n; i++)
                    if (kb[Key.Digit1 + i].wasPressedThisFrame || kb[Key.Numpad1 + i].wasPressedThisFrame) chosen = i;
                // Up with no selection goes to the last row; from row 0 it wraps to n-1. Down with
                // no selection goes to row 0.
                if (kb.wKey.wasPressedThisFrame || kb.upArrowKey.wasPressedThisFrame) sel = sel < 0 ? n - 1 : (sel + n - 1) % n;
                if (kb.sKey.wasPressedThisFrame || kb.downArrowKey.wasPressedThisFrame) sel = sel < 0 ? 0 : (sel + 1) % n;
                // Enter confirms only with a row selected, and E only when eConfirms is set.
                if (sel >= 0 && ((eConfirms && kb.eKey.wasPressedThisFrame) || kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame)) chosen = sel;
            }
            if (ms != null)
            {
                float wheel = ms.scroll.ReadValue().y;
                if (wheel > 0.1f) sel = sel < 0 ? n - 1 : (sel + n - 1) % n;
                if (wheel < -0.1f) sel = sel < 0 ? 0 : (sel + 1) % n;
                // A click confirms the selected row wherever the pointer is; rows are not
                // hit-tested here.
                if (sel >= 0 && ms.leftButton.wasPressedThisFrame && chosen < 0) chosen = sel;
            }
            int dev = DebugHooks.TakeChoice();
            // An out-of-range debug index is ignored.
            if (dev >= 0 && dev < n) chosen = dev;
            chosenAt += Time.deltaTime;
            // For example, with a timeout of 5 seconds, no timeoutChoice and 3 options, index 2 is
            // picked after 5 seconds.
            if (timeout > 0f && chosenAt > timeout && chosen < 0) chosen = timeoutChoice >= 0 ? timeoutChoice : n - 1;
            yield return null;
        }

        foreach (var t in choiceTexts)
            t.gameObject.SetActive(false);
        // Puts back the rest position that LayoutChoices may have raised.
        choiceRoot.anchoredPosition = ChoiceRootPos;
        Choosing = false; CurrentOptions = null;
        Sfx.Play("ui_click", 0.5f, 1f, true);
        // result runs after Choosing is cleared, so a callback can open another list at once.
        result(chosen);
    }
    const float ChoiceWidth = 560f;

    /// <summary>
    /// 0 is centred and 1 is fully aside; PlacePeep eases between them.
    /// </summary>
    float peepSide;
    const float PeepSize = 330f, PeepSideSize = 290f;

    // While a choice list is open over the peephole view, the view slides
    // right and shrinks so the rows do not paint over it.
    void PlacePeep()
    {
        if (peep == null || root == null) return;
        // At 5 per unscaled second, a full slide takes 0.2 seconds.
        peepSide = Mathf.MoveTowards(peepSide, peepOn && Choosing ? 1f : 0f, Time.unscaledDeltaTime * 5f);
        float s = Mathf.SmoothStep(0f, 1f, peepSide);
        float size = Mathf.Lerp(PeepSize, PeepSideSize, s);
        var prt = peep.rectTransform;
        var ax = Mathf.Lerp(.5f, 1f, s);
        prt.anchorMax = new Vector2(ax, .5f);
        prt.anchorMin = new Vector2(ax, .5f);
        prt.sizeDelta = new Vector2(size, size);
        // Fully aside, the 290-unit view is anchored to the right-middle with x at -(145 + 12) =
        // -157, so its right edge sits 12 units from the screen edge, raised 12.
        prt.anchoredPosition = new Vector2(Mathf.Lerp(0f, -(size * .5f + 12f), s), 12f * s);
    }

    // What the current space still holds; narrows as the peephole slides in.
    float ChoiceWidthNow
    {
        get
        {
            // With the view centred, the full 560 width is available.
            if (peepSide < .01f || root == null) return ChoiceWidth;
            var prt = peep.rectTransform;
            // The left edge of the peephole in canvas units. For example, with a root width of 640
            // and the view fully aside: 640 - 157 - 145 = 338, leaving 338 - 24 - 14 = 300, which
            // lies within the 180 to 560 clamp.
            var edge = root.rect.width * prt.anchorMin.x + prt.anchoredPosition.x - prt.sizeDelta.x * .5f;
            return Mathf.Clamp(edge - ChoiceRootPos.x - 14f, 180f, ChoiceWidth);
        }
    }

    // Stack the rows downward by their wrapped height; the root rises when
    // the list grows taller than its box.
    void LayoutChoices(int n)
    {
        // Each row is first given height 16 at the current width, so preferredHeight measures
        // wrapping at that width.
        float y = 0f;
        for (int i = 0; i < n; i++)
        {
            var rt = choiceTexts[i].rectTransform;
            var width = ChoiceWidthNow;
            // The width is read per row, since it follows the peephole slide.
            rt.sizeDelta = new Vector2(width, 16f);
            rt.anchoredPosition = new Vector2(0f, -y);
            float h = Mathf.Max(16f, Mathf.Ceil(choiceTexts[i].preferredHeight));
            rt.sizeDelta = new Vector2(width, h);
            // Wrapped rows get a 2-unit gap after them. For example, heights 16, 32 and 16 place
            // rows at 0, 16 and 50, with a total of 66.
            y += h + (h > 16f ? 2f : 0f);
        }
        // The list rises by however much it passes 100: a total of 130 lifts it by 30.
        choiceRoot.anchoredPosition = ChoiceRootPos + new Vector2(0f, Mathf.Max(0f, y - 100f));
    }

    // Centred menu: hover or W/S to move; click, Enter, Space or E to pick.
    public IEnumerator Menu(string title, string sub, IList<string> options, Action<int> result, bool serifTitle = true, int start = 0)
    {
        // Unlike Choose, Menu frees and shows the cursor, and its title fills either the serif or
        // the card texts.
        Choosing = true;
        CurrentOptions = options;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        if (serifTitle) SetSerif(title, sub);
        else SetCardText(title, sub);
        int n = Mathf.Min(options.Count, choiceTexts.Count);
        // The list root's layout is saved here and restored exactly at the end.
        var oldPos = choiceRoot.anchoredPosition;
        var oldMin = choiceRoot.anchorMin;
        var oldMax = choiceRoot.anchorMax;
        var oldPivot = choiceRoot.pivot;
        choiceRoot.anchorMin = choiceRoot.anchorMax = new Vector2(.5f, .5f);
        choiceRoot.pivot = new Vector2(.5f, 1f);
        // The rows hang from a point 60 units below the screen centre, centred horizontally.
        choiceRoot.anchoredPosition = new Vector2(0f, -60f);
        foreach (var t in choiceTexts)
        {
            t.alignment = TextAnchor.UpperCenter;
            var prt = t.rectTransform;
            prt.anchorMin = prt.anchorMax = new Vector2(.5f, 1f);
            prt.pivot = new Vector2(.5f, 1f);
        }
        // For example, start 9 with 3 options selects row 2; with no options it stays at 0.
        int sel = Mathf.Clamp(start, 0, Mathf.Max(0, n - 1));
        int chosen = -1;
        yield return null; // let the confirm key from the previous screen up
        while (chosen < 0)
        {
            var ms = Dev.Ms;
            var kb = Dev.Kb;
            for (int i = 0; i < choiceTexts.Count; i++)
            {
                var t = choiceTexts[i];
                bool vis = i < n;
                t.gameObject.SetActive(vis);
                if (vis)
                {
                    // Menu rows are spaced 18 apart, against 16 in Choose.
                    t.rectTransform.anchoredPosition = new Vector2(0f, -i * 18f);
                    if (ms != null && RectTransformUtility.RectangleContainsScreenPoint(t.rectTransform, ms.position.ReadValue(), null))
                    {
                        // Hover only selects when the mouse has moved, so a resting pointer does
                        // not undo keyboard moves.
                        if (ms.delta.ReadValue().sqrMagnitude > .01f) sel = i;
                        // A click picks the row under the pointer, whatever row is selected.
                        if (ms.leftButton.wasPressedThisFrame) chosen = i;
                    }
                    string row = Loc.T(options[i]);
                    t.text = i == sel ? "<color=#f2e7c4>- " + row + " -</color>" : "<color=#8a887f>" + row + "</color>";
                }
            }
            if (kb != null)
            {
                if (kb.wKey.wasPressedThisFrame || kb.upArrowKey.wasPressedThisFrame) sel = (sel + n - 1) % n;
                if (kb.sKey.wasPressedThisFrame || kb.downArrowKey.wasPressedThisFrame) sel = (sel + 1) % n;
                // Space and E also confirm here, and a row is always selected.
                if (kb.enterKey.wasPressedThisFrame || kb.spaceKey.wasPressedThisFrame || kb.eKey.wasPressedThisFrame) chosen = sel;
            }
            int dev = DebugHooks.TakeChoice();
            if (dev >= 0 && dev < n) chosen = dev;
            yield return null;
        }

        // Puts the rows back in Choose's left-aligned form.
        foreach (var t in choiceTexts)
        {
            t.gameObject.SetActive(false);
            t.alignment = TextAnchor.UpperLeft;
            var prt = t.rectTransform;
            prt.anchorMin = prt.anchorMax = new Vector2(0, 1);
            prt.pivot = new Vector2(0, 1);
        }
        // Restores the starting 16-unit spacing and full width.
        for (int i = 0; i < choiceTexts.Count; i++)
        {
            choiceTexts[i].rectTransform.anchoredPosition = new Vector2(0f, -i * 16f);
            choiceTexts[i].rectTransform.sizeDelta = new Vector2(ChoiceWidth, 16f);
        }
        choiceRoot.anchorMin = oldMin;
        choiceRoot.anchorMax = oldMax;
        choiceRoot.pivot = oldPivot;
        choiceRoot.anchoredPosition = oldPos;
        // Both title sets are cleared whichever one was used.
        SetSerif("", "");
        SetCardText("", "");
        Choosing = false;
        CurrentOptions = null;
        Sfx.Play("ui_click", 0.5f, 1f, true);
        result(chosen);
    }

}
}
