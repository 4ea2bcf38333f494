/*
 * Shows a themed copy of the game's create-world panel, with name and seed fields, a hint line,
 * Cancel and Create. Typing in either field writes the text into vanilla's matching input field.
 * Each Tick copies vanilla's values back into any field that is not focused, so the two stay in
 * step. Create only clicks vanilla's own done button, so vanilla still does the work of making the
 * world. While this panel is shown, HideVanilla hides vanilla's panel, and it restores it when
 * this panel goes away.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using RuneheimCore;

namespace CydaDor
{
    // The creation panel (new world / new character), drawn over the title. It edits the vanilla
    // panel's own input fields and presses its Create button, so a world made here is made exactly
    // as vanilla makes one. Only shown when Worldhalla is absent.
    public class NewWorldHud : UiElement
    {
        /// <summary>
        /// Panel size in pixels; W also sets how wide the input fields can be.
        /// </summary>
        const float W = 560f;
        const float H = 236f;

        TMP_InputField name;
        TMP_InputField seed;
        TMP_Text hint;
        /// <summary>
        /// Frame of the last Tick. Starting at -10 makes the first Tick see a gap larger than 2, so
        /// it focuses the name field.
        /// </summary>
        int lastTick = -10;

        protected override bool PadScreen => true;
        public override string Title => "New world";
        static FejdStartup F => FejdStartup.instance;

        /// <summary>
        /// False until the startup screen exists and its create-world panel is active in the
        /// hierarchy.
        /// </summary>
        public static bool Open
            => F != null && F.m_createWorldPanel != null && F.m_createWorldPanel.activeInHierarchy;

        // Worldhalla repaints this panel itself, so yield to it when it is installed.
        // Checked live so a mod installed after us is still recognised.
        public static bool Worldhalla
            => BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("dev.gurebu.worldhalla");

        /// <summary>
        /// Stays hidden whenever the other plugin is present, even while vanilla's panel is open.
        /// </summary>
        protected override bool ShouldShow => Open && !Worldhalla;

        protected override void Build()
        {
            Rect.sizeDelta = new Vector2(W, H);
            var frame = UiUtil.NewRect("Frame", Rect);
            UiUtil.Stretch(frame, 0f);
            UiParts.Panel(frame);
            RoundBackdrop.Add(frame);

            const float left = 36f;
            const float labelX = left + 90f;
            // 560 - 126 - 36 = 398 px, so each field runs from labelX to 36 px short of the right
            // edge.
            const float width = W - labelX - left;

            Label(frame, "NAME", -40f);
            name = KitInput.Create(frame, "World name", v =>
            {
                // Writes only when the text differs, and does nothing if vanilla's field is
                // missing.
                var src = F != null ? F.m_newWorldName : null;
                if (src != null && src.text != v) src.text = v;
            });
            UiParts.Place((RectTransform)name.transform, new Vector2(0f, 1f), new Vector2(labelX, -38f), new Vector2(width, 40f));

            Label(frame, "SEED", -94f);
            seed = KitInput.Create(frame, "Random", v =>
            {
                var src = F != null ? F.m_newWorldSeed : null;
                if (src != null && src.text != v) src.text = v;
            });
            UiParts.Place((RectTransform)seed.transform, new Vector2(0f, 1f), new Vector2(labelX, -92f), new Vector2(width, 40f));

            // Starts empty; Tick fills it from the length of vanilla's name.
            hint = UiParts.Label(frame, "", 13, Theme.Muted, TextAnchor.MiddleLeft);
            UiParts.Place(hint.rectTransform, new Vector2(0f, 1f), new Vector2(labelX, -136f), new Vector2(width, 18f));

            var cancel = RuneButton.Create(frame, "Cancel", new Vector2(200f, 40f), Cancel);
            UiParts.Place((RectTransform)cancel.transform, new Vector2(0f, 0f), new Vector2(left, 32f), new Vector2(200f, 40f));

            var create = RuneButton.Create(frame, "Create", new Vector2(200f, 40f), () =>
            {
                // Clicks only when vanilla's button is interactable, so vanilla's own checks still
                // decide whether a world is created.
                var b = F != null ? F.m_newWorldDone : null;
                if (b != null && b.interactable) b.onClick.Invoke();
            });
            UiParts.Place((RectTransform)create.transform, new Vector2(1f, 0f), new Vector2(-left, 32f), new Vector2(200f, 40f));
            // Read every time it is checked, so Create greys out whenever vanilla's done button
            // does.
            create.Interactable = () => F != null && F.m_newWorldDone != null && F.m_newWorldDone.interactable;
        }

        static void Label(RectTransform parent, string text, float y)
        {
            var t = UiParts.Label(parent, text, 13, Theme.Accent, TextAnchor.MiddleLeft);
            t.characterSpacing = 6f;
            // Starts at the same 36 px margin as the fields and is 80 px wide, ending before
            // labelX at 126.
            UiParts.Place(t.rectTransform, new Vector2(0f, 1f), new Vector2(36f, y), new Vector2(80f, 36f));
        }

        public static void Cancel()
        {
            // Calls vanilla's back handler only while the panel is open. Any exception is logged
            // as a warning and not rethrown.
            try { if (Open) F.OnNewWorldBack(); }
            catch (Exception ex) { Plugin.Log.LogWarning($"New world cancel: {ex.Message}"); }
        }

        protected override void ApplyTheme() { }

        protected override void Tick()
        {
            // SetTextWithoutNotify avoids firing the field's change callback, which would write
            // the same text straight back into vanilla. A focused field is skipped so the user's
            // typing is not overwritten.
            var src = F.m_newWorldName;
            if (src != null && !name.isFocused && name.text != src.text) name.SetTextWithoutNotify(src.text);
            var seedSrc = F.m_newWorldSeed;
            if (seedSrc != null && !seed.isFocused && seed.text != seedSrc.text) seed.SetTextWithoutNotify(seedSrc.text);

            // Counts vanilla's name, not this field's. For example, "Odin" (4 characters) shows
            // the hint and "Odins" (5) clears it. The hint is only text and does not block Create.
            int len = src != null ? src.text.Length : 0;
            hint.text = len < 5 ? "The name needs at least 5 characters." : "";

            // Focus the name field when the panel has just come up.
            if (Time.frameCount - lastTick > 2) name.ActivateInputField();
            lastTick = Time.frameCount;
        }

        protected override void HideVanilla(bool on)
        {
            // Hides the vanilla panel only when turning on and the startup screen exists. Every
            // other case restores it under the same key.
            var fs = F;
            if (on && fs != null)
                VanillaHider.Hide("Vanilla new world",
                    () => fs.m_createWorldPanel != null ? fs.m_createWorldPanel.transform as RectTransform : null);
            else VanillaHider.Restore("Vanilla new world");
        }
    }
}
