using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
    /// <summary>
    /// Base for all our replacement HUD elements.
    ///
    /// Every <see cref="UiElement"/> lives as a child of the given root, hides the vanilla element
    /// it replaces while it is shown, and animates in and out.
    /// </summary>
    public abstract class UiElement : MonoBehaviour
    {
        public RectTransform Rect { get; private set; }
        public ConfigEntry<bool> Enabled;
        public ConfigEntry<Vector2> Position;
        public ConfigEntry<float> Scale;
        public float DefaultScale = 1f;
        public Vector2 DefaultPos;
        /// <summary>
        /// -1 never equals a theme version, so ApplyTheme runs on the first shown frame after a
        /// build.
        /// </summary>
        int themeVersion = -1;
        bool shown = true;
        bool built;
        bool builtClean;
        bool hiding;
        int builtLook = -1;
        Transform initRoot;
        Vector2 initAnchor, initDefault;
        Canvas canvas;
        CanvasGroup group;
        GraphicRaycaster raycaster;

        public abstract string Title { get; }

        protected abstract void Build();
        protected abstract void ApplyTheme();
        protected abstract void Tick();
        protected abstract void HideVanilla(bool on);

        /// <summary>
        /// Parents the element under its root, anchors it and binds its settings.
        /// </summary>
        public void Init(Transform root, ConfigFile cfg, Vector2 anchor, Vector2 defaultPos,
                         Vector2? oldDefault = null)
        {
            // These are kept so Remake can Init a fresh copy with the same root, anchor and code
            // default.
            initRoot = root; initAnchor = anchor; initDefault = defaultPos;
            Rect = GetComponent<RectTransform>();
            Rect.SetParent(root, false);
            Rect.anchorMin = Rect.anchorMax = anchor;
            // The pivot equals the anchor, so scaling keeps the anchored corner fixed. With anchor
            // (1,1) the element grows down and left from the top-right corner.
            Rect.pivot = anchor;

            var title = "Element: " + Title;
            Enabled = cfg.Bind(title, "Enabled", true, "Show our " + Title + " (and hide the vanilla one it replaces).");
            // This is taken before the baked value overwrites defaultPos.
            var layoutDefault = defaultPos;          // the mod's own coordinates, as built in code
            bool baked = BakedLayout.TryGet(Title, out var bakedPos, out var bakedScale);
            if (baked) { defaultPos = bakedPos; DefaultScale = bakedScale; }
            DefaultPos = defaultPos;
            // Fixed at the mod's own values: hidden from the settings and reset on every start.
            Position = cfg.Bind(title, "Position", defaultPos,
                new ConfigDescription("Where our " + Title +
                    " sits (fixed: the mod's own layout).", null, new ConfigurationManagerAttributes { Browsable = false }));
            Position.Value = defaultPos;            // always the mod's own, overriding older config files
            if (oldDefault is Vector2 od && (Position.Value - od).sqrMagnitude < 0.01f)
                Position.Value = defaultPos;        // migrate the stored values if unchanged
            // Scale is clamped to 0.3–3.
            Scale = cfg.Bind(title, "Scale", DefaultScale, new ConfigDescription("Size of our " + Title + ".", new AcceptableValueRange<float>(0.3f, 3f)));
            // This flag is persisted, so the baked layout is applied once and later changes by the
            // user survive restarts.
            var applied = cfg.Bind(title, "Baked layout applied", false,
                new ConfigDescription("Internal: the mod's default layout has been applied once.", null, new ConfigurationManagerAttributes { Browsable = false }));
            if (baked && !applied.Value)
            {
                if ((Position.Value - layoutDefault).sqrMagnitude < 0.01f)
                    Position.Value = bakedPos;
                // A size left at 1, or the vitals bars' older 0.75, is replaced by the baked
                // size; any other number is what the user chose.
                bool oldVitalsSize = Title == "Vitals bars" && Mathf.Abs(Scale.Value - 0.75f) < 1e-3f;
                // Sizes are compared within 1e-3, so a stored 0.7500001 still counts as 0.75.
                if (Mathf.Abs(Scale.Value - 1.0f) < 1e-3f || oldVitalsSize) Scale.Value = bakedScale;
                applied.Value = true;
            }
        }

        /// <summary>
        /// Elements that build differently for each look are rebuilt when the look changes.
        /// <c>false</c> for the things that have one way of being drawn.
        /// </summary>
        protected virtual bool LayoutByLook => false;

        /// <summary>True when the mod's own look is showing and no other theme is active.</summary>
        protected static bool RuneheimLook =>
            UiLook.Current == UiLook.Runeheim && !PovTheme.Active;

        /// <summary>The position an element is drawn at: its set place, moved by
        /// <see cref="MenuRoom"/>. The placement itself is never written.</summary>
        protected virtual Vector2 CurrentPosition {
            get {
                // For a window that needs menu room this adds (0,-54). A position of (20,-100) is
                // drawn at (20,-154).
                return Position.Value + MenuRoom;
            }
        }

        /// <summary>How far a window anchored in the upper half is moved down to make room for a
        /// menu's tab row — zero for other elements and when the row is not there.</summary>
        protected Vector2 MenuRoom => (this is InventoryWindow || this is CleanWindow) && Rect != null
            && Rect.anchorMax.y > 0.5f && MenuTabs.RoomNeeded ? new Vector2(0f, -54f) : Vector2.zero;

        /// <summary>The size the element is drawn at.</summary>
        protected virtual float CurrentScale => Scale.Value;

        public bool IsShown => built && shown;

        /// <summary>Whether this element has one layout for the clean HUD and one for the full one.</summary>
        protected virtual bool HasCleanLayout => false;

        public bool Built => built;

        /// <summary>How far the element is carried off its set place.</summary>
        protected virtual Vector2 SlideOffset { get { return Vector2.zero; } }

        /// <summary>The slide actually applied this frame — what the editor's drag corrects against,
        /// since the box and the element do not move together.</summary>
        public Vector2 AppliedSlide { get; private set; }

        /// <summary>True to skip the per-frame <see cref="Tick"/>.</summary>
        protected virtual bool Frozen => false;

        /// <summary>False for elements that appear and vanish without animating.</summary>
        protected virtual bool Animated => true;

        /// <summary>Called each time the element appears, once it has its final layout.</summary>
        protected virtual void OnShown() { }

        /// <summary>True while the position has not been moved away from where the mod put it.</summary>
        protected bool AtDefaultPosition => (Position.Value - DefaultPos).sqrMagnitude < 0.01f;

        /// <summary>
        /// True while the element sits at its default position and has no baked layout.
        /// </summary>
        protected bool FollowsPartner {
            get {
                Vector2 placed; float size;
                return AtDefaultPosition && !BakedLayout.TryGet(Title, out placed, out size);
            }
        }

        /// <summary>
        /// Whether the element has a partner; none by default.
        /// </summary>
        public virtual bool HasPartner => false;

        /// <summary>Whether the element still sits at its default position.</summary>
        public bool AtDefault => AtDefaultPosition;

        /// <summary>
        /// Shown while there is a local player, the HUD is up and not hidden, and nothing
        /// covers it.
        /// </summary>
        protected virtual bool ShouldShow =>
            Player.m_localPlayer != null && Hud.instance != null &&
            !Hud.IsUserHidden() && !UiStyle.HudAway && !UiStyle.MapCovers &&
            (Hud.instance.m_rootObject == null || Hud.instance.m_rootObject.activeInHierarchy);

        public static bool Loading
        {
            get
            {
                var l = Hud.instance != null ? Hud.instance.m_loadingScreen : null;
                // A loading screen that is still active but faded to alpha 0.01 or below no longer
                // holds the HUD back.
                return l != null && l.gameObject.activeInHierarchy && l.alpha > 0.01f;
            }
        }

        int appearanceVersion = -1;
        UiPart? part;

        /// <summary>The look this element belongs to. Decided from its class name once.</summary>
        public virtual UiPart Part => part ?? (part = Appearance.PartFor(GetType().Name)).Value;

        void LateUpdate()
        {
            // The previous part is restored in finally, so an exception in the update never leaves
            // this part entered.
            int previous = Appearance.Enter(Part);
            try { LateUpdateInPart(); }
            finally { Appearance.Exit(previous); }
        }

        /// <summary>
        /// -1 means no remake is pending.
        /// </summary>
        int remakeAt = -1;

        void RebuildForAppearance()
        {
            appearanceVersion = Appearance.VersionOf(Part);
            // Without a build, a part or a root, only the version is recorded. The replaced flag
            // allows one remake per element.
            if (!built || Part == UiPart.None || initRoot == null || replaced) return;
            replaced = true;
            // Give the vanilla element back before the replacement is made.
            Releasing = true;
            // Releasing is cleared in finally, even if HideVanilla throws.
            try { HideVanilla(false); } catch (System.Exception ex) { Plugin.Log.LogWarning(Title + ": " + ex.Message); }
            finally { Releasing = false; }
            // Clearing built first means this object's OnDestroy no longer hands the vanilla
            // element back a second time.
            built = false;
            SetChildrenActiveSafe(false);
            remakeAt = Time.frameCount + 1;     // made from scratch on the next frame
        }

        void SetChildrenActiveSafe(bool on)
        {
            // Only the group is touched, and any error is swallowed.
            try { if (group != null) { group.alpha = on ? 1 : 0; group.blocksRaycasts = on; } }
            catch (System.Exception ex) { RhSafe.Swallowed(ex); }
        }

        void Remake()
        {
            remakeAt = -1;
            try
            {
                var gameObj = new GameObject(GetType().Name, typeof(RectTransform));
                var fresh = (UiElement)gameObj.AddComponent(GetType());
                fresh.Init(initRoot, Plugin.Instance.Config, initAnchor, initDefault);
                // The old sibling index is kept, so the draw order among elements is unchanged.
                gameObj.transform.SetSiblingIndex(transform.GetSiblingIndex());
                var i = UiRoot.Elements.IndexOf(this);
                // The fresh element takes the old slot in Elements, so the order of the list is
                // kept.
                if (i >= 0) UiRoot.Elements[i] = fresh; else UiRoot.Elements.Add(fresh);
                // The version is copied so the fresh element does not detect a change and remake
                // itself again.
                fresh.appearanceVersion = appearanceVersion;
                Destroy(gameObject);
            }
            catch (System.Exception ex)
            {
                // The object stays, unbuilt, and builds itself again on the next frame it should
                // show. The cleared flag lets a later appearance change retry.
                replaced = false;
                Plugin.Log.LogWarning(Title + ": could not remake for the new appearance: " + ex.Message);
            }
        }

        void LateUpdateInPart()
        {
            if (!padAdded && built) AddPad();
            // Present when the mod and this element are on, the look does not stand it down,
            // the HUD wants it and no loading screen is showing.
            bool present = Plugin.Enabled.Value && Enabled.Value && !PovLook.StandsDown(this)
                && ShouldShow && !Loading;
            // While a remake is pending, nothing else runs for this element.
            if (remakeAt >= 0)
            {
                if (Time.frameCount >= remakeAt) Remake();
                return;
            }
            if (appearanceVersion != Appearance.VersionOf(Part)) {
                // On the first frame, or before a build, the version is only adopted, because the
                // build will use the current appearance anyway.
                if (appearanceVersion == -1 || !built) appearanceVersion = Appearance.VersionOf(Part);
                else { RebuildForAppearance(); return; }
            }
            if (!built)
            {
                if (!present) return;
                // Built is set before Build runs, so a Build that throws is not retried every
                // frame.
                built = true;
                builtClean = UiStyle.CleanHud;
                builtLook = UiLook.Current;
                UsedElements.Note(Title);
                try { using (Perf.Time("build " + Title)) Build(); }
                catch (System.Exception e) { Plugin.Log.LogWarning(Title + ": could not build: " + e.Message); }
                shown = !present;     // so the fresh one plays its entrance
            }
            if (shown != present)
            {
                shown = present;
                if (present)
                {
                    hiding = false;
                    SetChildrenActive(true);
                    // 0 starts the entrance and 1 skips it.
                    animT = Animated && UiAnim.Entrances ? 0f : 1f;
                    try { OnShown(); } catch (System.Exception e) { Plugin.Log.LogWarning(Title + ": " + e.Message); }
                }
                else if (Animated && UiAnim.Entrances && group != null)
                {
                    // Fade out first, then hide — otherwise it just vanishes
                    hiding = true;
                    animT = 0f;
                    // Clicks pass through as soon as the fade-out starts, not only at its end.
                    group.blocksRaycasts = false;
                    group.interactable = false;
                }
                else SetChildrenActive(false);
            }
            // This runs every frame, so the vanilla element is back while ours fades out.
            HideVanilla(present);
            if (hiding)
            {
                // Unscaled time keeps the animation running when the game's time scale is 0.
                animT = Mathf.Min(1f, animT + Time.unscaledDeltaTime / UiAnim.Out);
                float t = UiAnim.Smooth(animT);
                group.alpha = 1f - t;
                // The last applied slide is used, so the element leaves from where it was last
                // drawn.
                Rect.anchoredPosition = CurrentPosition + AppliedSlide + Entrance(t, 6f);
                if (Appearance.Entrance == Appearance.EntranceKind.Pop)
                    Rect.localScale = Vector3.one * CurrentScale * (1f - 0.08f * t * UiAnim.Amount);
                if (animT >= 1f) { hiding = false; SetChildrenActive(false); }
                return;
            }
            if (!present) return;

            // Rebuild when the clean HUD or the look changed since the last build
            if ((HasCleanLayout && builtClean != UiStyle.CleanHud) ||
                (LayoutByLook && builtLook != UiLook.Current))
            {
                builtClean = UiStyle.CleanHud;
                builtLook = UiLook.Current;
                // Destroy takes effect at the end of the frame, so the old children still exist
                // while Build runs.
                for (int i = Rect.childCount - 1; i >= 0; i--) Destroy(Rect.GetChild(i).gameObject);
                try { Build(); } catch (System.Exception e) { Plugin.Log.LogWarning(Title + ": could not rebuild: " + e.Message); }
                // This forces ApplyTheme onto the newly built children.
                themeVersion = -1;
            }
            if (themeVersion != Theme.Version) { themeVersion = Theme.Version; ApplyTheme(); }
            var slide = SlideOffset;
            AppliedSlide = slide;
            var lift = Vector2.zero;
            if (animT < 1f)
            {
                animT = Mathf.Min(1f, animT + Time.unscaledDeltaTime / UiAnim.In);
                float t = UiAnim.EaseOut(animT);
                if (group != null) group.alpha = t;
                // At the start of the default entrance with Amount 1 the element sits 8 units low
                // and rises to its place. A slide starts 24 units to the left.
                lift = Entrance(1f - t, 8f);
            }
            Rect.anchoredPosition = CurrentPosition + slide + lift;
            // During a pop entrance the size grows back to full as the entrance ends.
            float s = animT < 1f && Appearance.Entrance == Appearance.EntranceKind.Pop ? 0.9f + 0.1f * UiAnim.Pop(animT) : 1f;
            // With s at 0.9 and Amount 0.5 the drawn scale is 0.95 of CurrentScale.
            Rect.localScale = Vector3.one * CurrentScale * (s == 1f ? 1f : Mathf.LerpUnclamped(1f, s, UiAnim.Amount));
            // Only at rest, so animation offsets are not pushed back onto the screen.
            if (slide == Vector2.zero && lift == Vector2.zero) KeepOnScreen();
            if (Frozen) return;
            try { using (Perf.Time(null)) Tick(); }
            catch (System.Exception e) { Plugin.Log.LogWarning(Title + ": " + e.Message); }
        }

        static Vector2 Entrance(float left, float units)
        {
            float k = UiAnim.Amount;
            switch (Appearance.Entrance)
            {
                case Appearance.EntranceKind.Fade:
                case Appearance.EntranceKind.Pop: return Vector2.zero;
                case Appearance.EntranceKind.Slide: return new Vector2(-units * 3f * left * k, 0f);
                default: return new Vector2(0f, -units * left * (k == 1f ? 1f : k));
            }
        }

        readonly Vector3[] corners = new Vector3[4];

        /// <summary>
        /// Fits it onto the parent if it has been pushed past an edge, so it can be put back.
        /// Edit mode is left alone: it needs to hold a position off screen while dragging it onto one edge.
        /// </summary>
        void KeepOnScreen()
        {
            if (FejdStartup.instance != null || Rect.sizeDelta.x < 1f || LayoutEditor.Editing) return;
            var screen = Rect.parent as RectTransform;
            if (screen == null) return;
            Rect.GetWorldCorners(corners);
            // Corners 0 and 2 are the bottom-left and top-right, taken into the parent's space to
            // compare with its rect.
            var min = (Vector2)screen.InverseTransformPoint(corners[0]);
            var max = (Vector2)screen.InverseTransformPoint(corners[2]);
            var bounds = screen.rect;
            var push = Vector2.zero;
            if (max.x > bounds.xMax) push.x = bounds.xMax - max.x;
            // Left and bottom are checked after right and top, so an element larger than its
            // parent ends aligned to the left and bottom edges.
            if (min.x + push.x < bounds.xMin) push.x = bounds.xMin - min.x;
            if (max.y > bounds.yMax) push.y = bounds.yMax - max.y;
            if (min.y + push.y < bounds.yMin) push.y = bounds.yMin - min.y;
            // With xMax 960 and the element's max.x at 1000, push.x is -40. Moves under 0.1 units
            // are ignored.
            if (push.sqrMagnitude > 0.01f) Rect.anchoredPosition += push;
        }

        /// <summary>
        /// Builds the element ahead of time, left hidden, if it is enabled and was used before.
        /// Returns whether it was built.
        /// </summary>
        public bool PreBuild()
        {
            // Only elements recorded as used before are built ahead of time.
            if (built || !Plugin.Enabled.Value || !Enabled.Value || !UsedElements.Has(Title)) return false;
            built = true;
            builtClean = UiStyle.CleanHud;
            appearanceVersion = Appearance.VersionOf(Part);
            using (Appearance.Use(Part))
            {
                try { using (Perf.Time("prebuild " + Title)) Build(); }
                catch (System.Exception e) { Plugin.Log.LogWarning(Title + ": could not pre-build: " + e.Message); }
                shown = false;          // the entrance still plays, once Hud is up
                SetChildrenActive(false);
                return true;
            }
        }

        void SetChildrenActive(bool on)
        {
            if (canvas == null)
            {
                // Its own canvas, raycaster and group, so the element can be faded and made
                // unclickable as a whole.
                canvas = Rect.GetComponent<Canvas>() ?? Rect.gameObject.AddComponent<Canvas>();
                raycaster = Rect.GetComponent<GraphicRaycaster>() ?? Rect.gameObject.AddComponent<GraphicRaycaster>();
                group = Rect.GetComponent<CanvasGroup>() ?? Rect.gameObject.AddComponent<CanvasGroup>();
                // From here on, visibility is handled by the group's alpha, so children left
                // inactive are switched on.
                foreach (Transform child in Rect)
                    if (!child.gameObject.activeSelf) child.gameObject.SetActive(true);
            }
            if (!canvas.enabled) canvas.enabled = true;
            group.alpha = on ? 1f : 0f;
            group.blocksRaycasts = on;
            group.interactable = on;
            // The raycaster is toggled alongside the group, so a hidden element is skipped by
            // raycasts.
            if (raycaster.enabled != on) raycaster.enabled = on;
            if (!on)
            {
                // Stand the element's own behaviours down while it is hidden, so their update
                // loops do not run with nothing drawing.
                scan.Clear();
                // Inactive children are included, so nothing under the element is missed.
                Rect.GetComponentsInChildren(true, scan);
                foreach (var b in scan)
                    if (b != null && b.enabled && b.gameObject != Rect.gameObject && !(b is Graphic)
                        && b.GetType().Namespace == "CydaDor")
                    {
                        // Only our own behaviours; they are given back when the element is
                        // next shown.
                        b.enabled = false;
                        paused.Add(b);
                    }
            }
            else
            {
                // Only behaviours disabled here are re-enabled; destroyed ones are skipped.
                foreach (var b in paused) if (b != null) b.enabled = true;
                paused.Clear();
            }
        }

        public bool Drawing => built && shown;

        readonly List<MonoBehaviour> paused = new List<MonoBehaviour>();
        readonly List<MonoBehaviour> scan = new List<MonoBehaviour>();
        float animT = 1f;

        void OnDestroy()
        {
            // Only an element that was built hands the vanilla element back.
            if (built) HideVanilla(false);
        }

        /// <summary>
        /// This flag is static and shared by every element.
        /// </summary>
        public static bool Releasing;

        bool replaced, padAdded;

        void AddPad()
        {
            if (padAdded || !PadScreen || Rect == null) return;
            padAdded = true;
            // The screen counts as shown while the element is shown, active and not faded out.
            var me = this;
            // During a fade the screen counts as shown only while alpha is above 0.5.
            System.Func<bool> shown = () => me != null && me.shown && me.Rect != null
                && me.Rect.gameObject.activeInHierarchy && (me.group == null || me.group.alpha > 0.5f);
            if (PadMore != null) Pad.AddGroup(Rect, PadMore, shown, PadBack);
            else Pad.Add(Rect, shown, PadBack, PadTab);
            if (PadTab != null) Pad.Hints(Rect, PadTabName);
        }

        /// <summary>A group's screens in turn — the first is the one that answers its own tab.</summary>
        protected virtual System.Func<System.Collections.Generic.IEnumerable<RectTransform>> PadMore => null;

        /// <summary>
        /// The element's tab handler for the pad, or none.
        /// </summary>
        protected virtual System.Action<int> PadTab => null;

        /// <summary>The name shown with the pad's tab hints.</summary>
        protected virtual string PadTabName => null;

        protected virtual System.Action PadBack => null;
        protected virtual bool PadScreen => false;
    }
}
