using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace CydaDor
{
    // The Add Server page for the runed server browser — the address input with its "Add" confirm
    // and "Cancel", driving the vanilla ones. It only fills in while that page is the one showing
    // (vanilla toggles it over the browser, so while nothing's adding a server this stays hidden).
    // The 6-digit-code lookup the vanilla page does stays vanilla.
    public class AddServerHud : UiElement
    {
        private const float W = 560f, H = 250f, BtnH = 40f;

        private TMP_InputField field;
        private TMP_Text status;

        public override string Title => "Add server";
        protected override bool PadScreen => true;

        private static FejdStartup F => FejdStartup.instance;
        private static ServerListGui Gui
        {
            get { return F != null && F.m_serverListPanel != null ? F.m_serverListPanel.GetComponent<ServerListGui>() : null; }
        }

        // Whether the vanilla add-server page is the one showing. EVERY Add-Server element — this
        // panel and the button on the browser page — keys off this, so exactly one is ever on
        // screen and there's no flip-flop between vanilla's add-server box and its server list.
        public static bool Open { get { var g = Gui;
            return g != null && g.m_addServerPanel != null && g.m_addServerPanel.activeInHierarchy; } }
        protected override bool ShouldShow => Open;

        protected override void Build()
        {
            Rect.sizeDelta = new Vector2(W, H);

            var panel = UiUtil.NewRect("Frame", Rect);
            UiParts.Place(panel, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(W, H));
            UiParts.Panel(panel);
            RoundBackdrop.Add(panel);
            UiParts.Title(panel, "Add Server", top: 32f, pad: 36f);

            var hint = UiParts.Label(panel, "IP or address with port, or a 6-digit invite code", 15, Theme.Muted, TextAnchor.MiddleLeft);
            UiParts.Place(hint.rectTransform, new Vector2(0f, 1f), new Vector2(36f, -78f), new Vector2(W - 72f, 22f));
            hint.alignment = TextAlignmentOptions.Left;

            field = MakeField(panel);
            // Rows stack down from the top-left at offsets -78, -112 and -154. At 488 wide (560 -
            // 72), each row keeps a 36 margin on both sides.
            UiParts.Place(field.transform, new Vector2(0f, 1f), new Vector2(36f, -78f - 34f), new Vector2(W - 72f, 36f));

            status = UiParts.Label(panel, "", 14, Theme.Muted, TextAnchor.MiddleLeft);
            UiParts.Place(status.rectTransform, new Vector2(0f, 1f), new Vector2(36f, -78f - 76f), new Vector2(W - 72f, 20f));
            status.alignment = TextAlignmentOptions.Left;

            // Cancel / Add, each clicking the matching vanilla button.
            var cancel = RuneButton.Create(panel, "Cancel", new Vector2(170f, BtnH), () => Cancel());
            // Greys out together with vanilla's Cancel, which is the same condition Tick uses to
            // show the lookup status.
            cancel.Interactable = () => { var b = Gui?.m_addServerCancelButton; return b != null && b.interactable; };
            UiParts.Place(cancel.transform, Vector2.zero, new Vector2(36f, 36f), new Vector2(170f, BtnH));

            var confirm = RuneButton.Create(panel, "Add server", new Vector2(200f, BtnH), () => Confirm());
            // Follows vanilla's confirm button, so "Add server" is only clickable when vanilla
            // would accept the click.
            confirm.Interactable = () => { var b = Gui?.m_addServerConfirmButton; return b != null && b.interactable; };
            UiParts.Place(confirm.transform, new Vector2(1f, 0f), new Vector2(-36f, 36f), new Vector2(200f, BtnH));
        }

        protected override void ApplyTheme()
        {
        }

        // Whether the page was already showing last frame — so the first frame it shows can
        // grab focus exactly once without stealing it back while the player is typing.
        private bool wasOpen;

        protected override void Tick()
        {
            var g = Gui;
            // Without the browser's ServerListGui there is nothing to mirror, so the whole tick is
            // skipped.
            if (g == null) return;
            var vanilla = g.m_addServerTextInput;
            var opening = !wasOpen;
            // Set on every tick; only HideVanilla(false) clears it.
            wasOpen = true;
            // Vanilla sets the box's text as the page loads; mirror it here without echoing back
            // through onValueChanged (that's what would ping-pong forever).
            if (vanilla != null && !field.isFocused && field.text != vanilla.text)
                field.SetTextWithoutNotify(vanilla.text);
            // The first time the page appears, put focus in the box and activate it.
            // After that the player can click elsewhere without it snatching focus back.
            if (opening) { field.Select(); field.ActivateInputField(); }

            // "Looking up the server..." appears while vanilla is resolving an invite code.
            var looking = g.m_addServerCancelButton != null && !g.m_addServerCancelButton.interactable;
            status.text = looking ? "Looking up the server..." : "";

            // Escape does nothing while vanilla's Cancel is disabled, because Cancel() checks
            // interactable first.
            if (Input.GetKeyDown(KeyCode.Escape)) Cancel();
        }

        private void Confirm()
        {
            var c = Gui?.m_addServerConfirmButton;
            // Clicks, Enter and Escape all end up here or in Cancel. Vanilla is only invoked while
            // its button is interactable, so nothing fires during an invite-code lookup.
            if (c != null && c.interactable) c.onClick.Invoke();
        }

        private void Cancel()
        {
            var b = Gui?.m_addServerCancelButton;
            if (b != null && b.interactable) b.onClick.Invoke();
        }

        // A plain text box — a TMP_InputField over some artwork with its caret ours.
        private TMP_InputField MakeField(RectTransform parent)
        {
            var bg = UiUtil.NewRect("Address", parent);
            var art = bg.gameObject.AddComponent<Image>();
            UiUtil.Look(art, KitDraw.Look.Slot, Theme.FieldSprite);
            art.raycastTarget = true;
            WorldSelectHud.CleanUnderline(bg);

            var viewport = UiUtil.NewRect("Text Area", bg);
            UiUtil.Stretch(viewport);
            // The Clean style narrows only the left inset, from 12 to 2.
            viewport.offsetMin = new Vector2(UiStyle.Clean ? 2f : 12f, 4f);
            viewport.offsetMax = new Vector2(-12f, -4f);
            viewport.gameObject.AddComponent<RectMask2D>();

            var text = UiUtil.NewText("Text", viewport, 18, Theme.Text, TextAnchor.MiddleLeft);
            UiUtil.Stretch(text.rectTransform);
            text.textWrappingMode = TextWrappingModes.NoWrap;

            var holder = UiUtil.NewText("Placeholder", viewport, 18, Theme.Muted, TextAnchor.MiddleLeft);
            UiUtil.Stretch(holder.rectTransform);
            holder.text = "e.g. 192.168.1.10:2456";
            holder.fontStyle = FontStyles.Italic;
            // Overrides the Muted colour given at creation with Rest at 35% alpha.
            holder.color = new Color(UiStyle.Rest.r, UiStyle.Rest.g, UiStyle.Rest.b, 0.35f);

            var f = bg.gameObject.AddComponent<TMP_InputField>();
            f.textViewport = viewport;
            f.textComponent = text;
            f.placeholder = holder;
            f.targetGraphic = art;
            // Before the fonts are ready, the field keeps the font it was created with.
            if (Fonts.Ready) f.fontAsset = Fonts.Body;
            f.pointSize = 18f;
            f.caretColor = UiStyle.Hover;
            f.selectionColor = new Color(UiStyle.Hover.r, UiStyle.Hover.g, UiStyle.Hover.b, 0.3f);

            f.onValueChanged.AddListener(v =>
            {
                var g = Gui?.m_addServerTextInput;
                // The inequality check stops a write when vanilla already holds the text. Tick's
                // SetTextWithoutNotify covers the other direction, so the two boxes never feed
                // each other in a loop.
                if (g != null && g.text != v) g.text = v;
            });
            // Enter goes through Confirm, so it follows the same interactable rule as the button.
            f.onSubmit.AddListener(_ => Confirm());

            UiUtil.ShowCaret(f, f.caretColor);
            return f;
        }

        protected override void HideVanilla(bool on)
        {
            // Closing resets wasOpen, so the next time the page opens the box takes focus again.
            if (!on) { wasOpen = false; VanillaHider.Restore("Vanilla add server box"); return; }
            // The panel is found through a lambda that returns null while the browser, its list
            // component or the add-server panel is missing.
            VanillaHider.Hide("Vanilla add server box", () =>
            {
                var g = Gui;
                return g?.m_addServerPanel != null ? g.m_addServerPanel.transform as RectTransform : null;
            });
        }
    }
}
