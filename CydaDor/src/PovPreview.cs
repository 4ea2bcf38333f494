using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
    /// <summary>
    /// Path of Valheiman layout theme: the Equipment window presents OUR
    /// player preview exactly the way Path of Valheiman's own window does:
    /// the same frame, the same position on the window, the same size, the
    /// same hover zoom to the body part under the cursor. Their preview keeps
    /// its place and its camera, but is paused and made invisible while ours
    /// is drawn over it. Only theirs understands a mouse position over the doll;
    /// theirs still draws wherever ours is off. Turning the option off puts
    /// the game's reading straight back.
    /// </summary>
    public class PovPreview : MonoBehaviour
    {
        /// <summary>
        /// Switch the preview off if your own preview and the sunken
        /// background bother you; they are part of this layout.
        /// </summary>
        public static ConfigEntry<bool> Setting;

        /// <summary>true if we switched Path of Valheiman's portrait
        /// surroundings off (and must put them back once our preview no
        /// longer shows)</summary>
        static ConfigEntry<bool> tookScenery;

        /// <summary>Path of Valheiman's equipment preview, found by reflection
        /// so that nobody who does not run Path of Valheiman feels anything
        /// and the signatures of that plug-in cannot break us.</summary>
        static bool looked;

        /// <summary>
        /// Filled at most once, by Look; any of these may stay null when Path of Valheiman lacks
        /// that member.
        /// </summary>
        static MemberInfo currentSheet;
        static PropertyInfo dollProp;
        static FieldInfo imageF, camPosF, camSizeF, yawF, showBgF, waitBlackF;

        /// <summary>Path of Valheiman's portrait surroundings setting, and when
        /// to look for it again while it is not found</summary>
        static ConfigEntry<bool> sceneryEntry;
        /// <summary>
        /// Unscaled time, so the five-second retry spacing still passes while the game's time scale
        /// is zero.
        /// </summary>
        static float sceneryRetry;

        /// <summary>our drawn preview and the inset shadow over it</summary>
        RawImage ours;
        Image well;
        /// <summary>their drawn preview, hidden while ours shows</summary>
        RawImage theirs;
        /// <summary>
        /// True only while Show has set their alpha to zero; Stand and KeepTheirsHidden restore or
        /// re-hide by this flag alone.
        /// </summary>
        bool hidThem;

        /// <summary>the strip taken off the top of the preview for Path of
        /// Valheiman's header while its theme is active</summary>
        const float Cut = 46f;

        /// <summary>the size the inset shadow was made for, and under which
        /// visual layout it was set, so that it can be made again</summary>
        Vector2 wellFor;
        bool wellPov;
        int logged;
        float nextLog;
        /// <summary>the doll we paused (their waitingBlack), to be let go again
        /// when our preview stands down</summary>
        object pausedDoll;

        public static void Bind(ConfigFile c)
        {
            // On by default. The option only counts while PovLook.On, see Wanted.
            Setting = c.Bind("Path of Valheiman", "Runeheim player preview", true,
                "Path of Valheiman layout: its Equipment window shows Runeheim's live player "
                + "preview, framed exactly like Path of Valheiman's (hovering a slot still zooms "
                + "to that part of the body), on a sunken background. Path of Valheiman's live "
                + "surroundings behind the character are switched off while it shows.");
            // Kept in the config file, not in memory, so a session that ends while our preview
            // shows still gives the surroundings back in the next one.
            tookScenery = c.Bind("Path of Valheiman", "Portrait surroundings switched off by us", false,
                "Internal: remembers that the Runeheim player preview switched off Path of "
                + "Valheiman's portrait surroundings, so it can be put back.");
        }

        /// <summary>
        /// Setting is null before Bind runs; the property pattern then reads as off.
        /// </summary>
        static bool Wanted => PovLook.On && Setting is { Value: true };

        /// <summary>finds Path of Valheiman's player-preview machine by walking
        /// the plug-in's own assembly</summary>
        static void Look()
        {
            // Runs at most once per session; a lookup that finds nothing is not repeated, and
            // their preview then stays.
            if (looked) return;
            looked = true;
            try
            {
                Assembly a = null;
                // Without the plug-in loaded, every reflected member stays null and all later
                // steps stand down.
                if (Chainloader.PluginInfos.TryGetValue("treextr.pathofvalheiman", out var info) && info.Instance != null)
                    a = info.Instance.GetType().Assembly;
                if (a == null) return;
                Type[] types;
                try { types = a.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }
                foreach (var t in types)
                    if (t.Name == "Module" && currentSheet == null)
                    {
                        // CurrentSheet may be a static property or a static field; the first type
                        // named Module that has it wins.
                        currentSheet = (MemberInfo)t.GetProperty("CurrentSheet",
                                           BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                                       ?? t.GetField("CurrentSheet", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
                        // Doll is looked up on the declared type of CurrentSheet, not on the
                        // runtime type of its value.
                        if (currentSheet != null)
                            dollProp = ((currentSheet as PropertyInfo)?.PropertyType
                                        ?? ((FieldInfo)currentSheet).FieldType)
                                       .GetProperty("Doll", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    }
                var dt = dollProp?.PropertyType;
                if (dt != null)
                {
                    imageF = dt.GetField("image", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    camPosF = dt.GetField("camPos", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    camSizeF = dt.GetField("camSize", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    yawF = dt.GetField("yaw", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    showBgF = dt.GetField("ShowBackground", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    waitBlackF = dt.GetField("waitingBlack", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                }
                // yaw, ShowBackground and waitingBlack are optional: yaw falls back to 180 and the
                // other two steps are skipped.
                if (currentSheet == null || dollProp == null || imageF == null || camPosF == null || camSizeF == null)
                    Plugin.Log.LogWarning("Path of Valheiman portrait not found: its own player preview stays");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Path of Valheiman portrait: " + e.Message); }
        }

        static object Doll()
        {
            if (currentSheet == null || dollProp == null) return null;
            // No current sheet means no doll, and our preview stands down.
            var m = (currentSheet as PropertyInfo)?.GetValue(null) ?? ((FieldInfo)currentSheet).GetValue(null);
            return m == null ? null : dollProp.GetValue(m);
        }

        void LateUpdate()
        {
            bool on = false;
            // A check that throws counts as off.
            try { on = Wanted; } catch (Exception e) { RhSafe.Swallowed(e, "CydaDor\\PovPreview.cs", 92, "LateUpdate"); }

            // Runs before the visibility checks, so the surroundings come back as soon as the
            // option is off, even with the inventory closed.
            Scenery(on);

            // Called every frame while closed; Stand only acts on state it set itself.
            if (!on || InventoryGui.instance == null || !InventoryGui.IsVisible()) { Stand(false); return; }

            Look();
            object doll = null;
            try { doll = Doll(); } catch (Exception e) { RhSafe.Swallowed(e, "CydaDor\\PovPreview.cs", 97, "LateUpdate"); }
            var img = doll != null ? imageF.GetValue(doll) as RawImage : null;
            // Their picture inactive or gone: ours stands down and theirs draws as usual.
            if (img == null || !img.isActiveAndEnabled) { Stand(false); return; }

            try
            {
                // their own background behind the character stays off while ours shows
                if (showBgF != null && (bool)showBgF.GetValue(doll)) showBgF.SetValue(doll, (object)false);
                // their camera and ours must aim and zoom alike, so that a slot
                // hovered over zooms ours to the same part of the body
                var pos = (Vector2)camPosF.GetValue(doll);
                float camSize = (float)camSizeF.GetValue(doll);
                // The fallback of 180 makes our Yaw below come out as 0.
                float yaw = yawF != null ? (float)yawF.GetValue(doll) : 180f;
                var rt = img.rectTransform;
                var s0 = rt.rect.size;
                // The layout has not settled yet. The frame is skipped and whatever state the last
                // frame left stays.
                if (s0.x < 10f || s0.y < 10f) return;
                PlayerPreview.Wanted = true;
                // The header strip is only taken off while the theme draws that header.
                float c = PovTheme.Active ? Cut : 0f;
                // our picture leaves the header strip at the top uncovered
                var size = new Vector2(s0.x, s0.y - c);
                PlayerPreview.ViewSize = size;
                PlayerPreview.PixelScale = 2f;
                // their own picture is paused while we draw the player
                if (waitBlackF != null) { waitBlackF.SetValue(doll, (object)true); pausedDoll = doll; }

                // Their zoom between 0.80 and 1.30 raises the aim by up to 0.3: camSize 1.05 gives
                // persp 0.5 and a lift of 0.15.
                float persp = Mathf.Clamp01((camSize - 0.80f) / (1.30f - 0.80f));
                pos.y += 0.3f * persp;
                // Below 0.60 a further lift grows to 0.06 at 0.34 and under: camSize 0.47 lifts by
                // 0.03.
                pos.y += 0.06f * Mathf.Clamp01((0.60f - camSize) / (0.60f - 0.34f));
                // the subject moves down by the strip taken off the top
                pos.y -= camSize * c / s0.y;
                // and the lens is narrowed by the same share: the subject must
                // not come out larger (or smaller) just because the strip
                // was taken off the top
                camSize *= size.y / s0.y;
                // Worked numbers: with s0.y 400 and the 46 strip, size.y is 354, so camSize 1.0
                // becomes 0.885 and the aim drops by 0.115.
                PlayerPreview.PovFrame = true;
                PlayerPreview.PovPos = pos;
                PlayerPreview.PovSize = camSize;
                // Their yaw of 180 is our 0.
                PlayerPreview.Yaw = yaw - 180f;
                PlayerPreview.PlainBackdrop = PovTheme.Active ? PovTheme.StoneTint(new Color(0.06f, 0.075f, 0.085f, 1f)) : PlayerPreview.Backdrop;
                Show(img, size, c);
            }
            catch (Exception e) { Plugin.Log.LogDebug("PoV preview: " + e.Message); }
        }

        /// <summary>lays our preview and its inset shadow over theirs, in the
        /// same place and size, and hides theirs</summary>
        void Show(RawImage img, Vector2 size, float cut)
        {
            // A different image of theirs (their window rebuilt): the old one gets its alpha back
            // before ours moves over.
            if (theirs != img) { Stand(false); theirs = img; }
            if (ours == null)
            {
                // Made once and reused. Neither takes raycasts, so hover and clicks still reach
                // their picture, which alone maps the mouse to the doll.
                var go = new GameObject("rhui_preview", typeof(RectTransform));
                ours = go.AddComponent<RawImage>();
                ours.raycastTarget = false;
                var wellGo = new GameObject("rhui_preview_well", typeof(RectTransform));
                well = wellGo.AddComponent<Image>();
                well.raycastTarget = false;
            }
            var parent = img.transform.parent;
            foreach (Graphic g in new Graphic[] { ours, well })
            {
                var rt = g.rectTransform;
                // worldPositionStays false, so the local anchors, position and size copied below
                // apply unchanged.
                if (rt.parent != parent) rt.SetParent(parent, false);
                var src = img.rectTransform;
                rt.anchorMin = src.anchorMin;
                rt.anchorMax = src.anchorMax;
                rt.pivot = src.pivot;
                rt.anchoredPosition = src.anchoredPosition;
                rt.sizeDelta = src.sizeDelta;
                rt.localScale = src.localScale;
                // Lowering the top edge by the strip leaves their header uncovered.
                if (cut > 0f) rt.offsetMax = new Vector2(rt.offsetMax.x, rt.offsetMax.y - cut);
            }
            // Order among siblings: theirs, ours right above it, the shadow above ours. Later
            // siblings draw on top.
            int at = img.transform.GetSiblingIndex();
            if (ours.transform.GetSiblingIndex() != at + 1) ours.transform.SetSiblingIndex(at + 1);
            if (well.transform.GetSiblingIndex() != at + 2) well.transform.SetSiblingIndex(at + 2);
            // The shadow sprite is rebuilt only when the size or the theme changes, or when it was
            // lost.
            if (wellFor != size || wellPov != PovTheme.Active || well.sprite == null)
            {
                wellFor = size;
                wellPov = PovTheme.Active;
                well.sprite = ShapeArt.InsetShadow(size.x, size.y, 10f, 26f);
                well.type = Image.Type.Simple;
                well.color = Color.white;
            }
            var tex = PlayerPreview.Texture;
            if (ours.texture != tex) ours.texture = tex;
            // Clear until the preview reports ready, so an unfinished texture is never shown.
            ours.color = tex != null && PlayerPreview.Ready ? Color.white : Color.clear;
            if (!ours.gameObject.activeSelf)
            {
                ours.gameObject.SetActive(true);
                well.gameObject.SetActive(true);
            }
            // Theirs is hidden by alpha, not deactivated, so their image stays active and keeps
            // passing the isActiveAndEnabled check above.
            if (img.canvasRenderer.GetAlpha() != 0f) img.canvasRenderer.SetAlpha(0f);
            hidThem = true;
        }

        /// <summary>takes our preview down: their doll goes on drawing and
        /// their picture shows again</summary>
        void Stand(bool on)
        {
            if (on) return;
            // Their doll is released first, so it is drawing again by the time their picture
            // reappears.
            if (pausedDoll != null && waitBlackF != null)
            {
                try { waitBlackF.SetValue(pausedDoll, (object)false); }
                catch (Exception e) { RhSafe.Swallowed(e, "CydaDor\\PovPreview.cs", 181, "Stand"); }
                pausedDoll = null;
            }
            PlayerPreview.PixelScale = 0f;
            if (ours != null && ours.gameObject.activeSelf)
            {
                ours.gameObject.SetActive(false);
                well.gameObject.SetActive(false);
            }
            // Only an alpha we took is given back.
            if (hidThem && theirs != null) theirs.canvasRenderer.SetAlpha(1f);
            hidThem = false;
        }

        /// <summary>switches Path of Valheiman's portrait surroundings off while
        /// our preview shows, and back on afterwards if we were the ones who
        /// switched them off</summary>
        static void Scenery(bool ours)
        {
            // Nothing happens before Bind.
            if (tookScenery == null) return;
            if (sceneryEntry == null)
            {
                if (Time.unscaledTime < sceneryRetry) return;
                sceneryRetry = Time.unscaledTime + 5f;
                if (!Chainloader.PluginInfos.TryGetValue("treextr.pathofvalheiman", out var info) || info.Instance == null) return;
                // Not found: kept null, so the lookup is tried again after five seconds.
                if (!info.Instance.Config.TryGetEntry<bool>(new ConfigDefinition("5. Controls", "Equipment portrait surroundings"), out sceneryEntry))
                {
                    sceneryEntry = null;
                    return;
                }
            }
            var entry = sceneryEntry;
            // Taken only when it is on. A setting the player turned off is not recorded here, so
            // it is never turned on later.
            if (ours && entry.Value)
            {
                entry.Value = false;
                tookScenery.Value = true;
                return;
            }
            // Given back only when we were the ones who took it.
            if (!ours && tookScenery.Value)
            {
                entry.Value = true;
                tookScenery.Value = false;
            }
        }

        void OnEnable()
        {
            // willRenderCanvases fires after this frame's scripts, so their own code cannot undo
            // the hiding before the draw.
            Canvas.willRenderCanvases += KeepTheirsHidden;
        }

        void OnDisable()
        {
            Canvas.willRenderCanvases -= KeepTheirsHidden;
        }

        /// <summary>their picture is made visible again by its own code; it is
        /// hidden once more just before the canvases draw</summary>
        void KeepTheirsHidden()
        {
            if (hidThem && theirs != null && theirs.canvasRenderer.GetAlpha() != 0f)
                theirs.canvasRenderer.SetAlpha(0f);
        }

        /// <summary>
        /// A destroyed component still gives back their alpha and releases their doll.
        /// </summary>
        void OnDestroy()
        {
            Stand(false);
        }
    }
}
