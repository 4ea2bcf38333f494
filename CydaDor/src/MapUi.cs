/*
 * Each frame after the game's Update, LateUpdate works on the game's Minimap singleton and changes
 * the large map only while the plugin and the clean HUD are both on. It builds a row of toggle
 * chips over the map and stores the hidden marker kinds as a comma-separated config string. Every
 * frame it copies that string into the map's per-kind visibility array. It also frames the filter
 * bar and settings panel with dark plates, puts a full-screen surround behind them, scales the
 * marker picker, can hold the selection at the plain pin, and hides the mouse hints. When switched
 * off, it puts back the saved visibility array, gear positions, picker panels and hints. Two
 * Harmony postfixes on UpdatePins run after the game lays out its pins: one hides untyped pins by
 * chip, and the other shrinks oversized pins to the size limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CydaDor
{
    /// <summary>
    /// The big map: a filter bar along its top. Each chip shows or hides one kind of
    /// marker on the map itself (Minimap.m_visibleIconTypes).
    /// </summary>
    public class MapUi : MonoBehaviour
    {
        /// <summary>
        /// Build fills this with one entry per chip, in Chips order, and clears it at each rebuild.
        /// </summary>
        private readonly List<(PlateButton b, Chip c)> chips = new List<(PlateButton, Chip)>();
        /// <summary>
        /// The UiLook the current surround was made for. When UiLook.Current differs, Surround
        /// destroys the surround and makes a new one.
        /// </summary>
        private int surroundLook = -1;

        /// <summary>
        /// If either switch is off, LateUpdate undoes its changes each frame and both UpdatePins
        /// postfixes return at once.
        /// </summary>
        private static bool On => Plugin.Enabled.Value && UiStyle.CleanHud;

        /// <summary>
        /// Types[0] is the key written to Hidden and the icon the chip shows; any further types are
        /// shown or hidden along with it.
        /// </summary>
        private struct Chip { public string Label; public Minimap.PinType[] Types; }

        /// <summary>
        /// The game's private array of visibility flags, indexed by the integer value of each
        /// PinType.
        /// </summary>
        private static readonly AccessTools.FieldRef<Minimap, bool[]> Visible =
            RhSafe.FieldRef<Minimap, bool[]>("m_visibleIconTypes");
        /// <summary>
        /// A snapshot taken the first time ApplyHidden sees the array. RestoreVisible copies it
        /// back and clears it, and Build drops it when the Minimap instance changes, so a new map
        /// never gets an old map's flags.
        /// </summary>
        private static bool[] visOrig;
        /// <summary>
        /// The order here is the left-to-right order of the buttons. The places chip puts the
        /// untyped None kind with the trader kinds; ApplyHidden keeps None visible when
        /// PovBridge.Present so that PerPin can filter those pins one at a time.
        /// </summary>
        private static readonly Chip[] Chips =
        {
            new Chip { Label = "Fires and graces", Types = new[] { Minimap.PinType.Icon0 } },
            new Chip { Label = "Houses", Types = new[] { Minimap.PinType.Icon1 } },
            new Chip { Label = "Hammers", Types = new[] { Minimap.PinType.Icon2 } },
            new Chip { Label = "Pins", Types = new[] { Minimap.PinType.Icon3 } },
            new Chip { Label = "Portals", Types = new[] { Minimap.PinType.Icon4 } },
            new Chip { Label = "Deaths and beds", Types = new[] { Minimap.PinType.Death, Minimap.PinType.Bed } },
            new Chip { Label = "Bosses", Types = new[] { Minimap.PinType.Boss } },
            new Chip { Label = "Places (traders, spawn)",
                Types = new[] { Minimap.PinType.None, Minimap.PinType.Hildir1,
                    Minimap.PinType.Hildir2, Minimap.PinType.Hildir3 } },
            new Chip { Label = "Pings and shouts", Types = new[] { Minimap.PinType.Ping, Minimap.PinType.Shout } },
        };

        /// <summary>
        /// Holds one PinType name (the chip's first type) for each hidden chip, for example
        /// "Icon4,Boss"; an empty value means every chip is shown.
        /// </summary>
        public static ConfigEntry<string> Hidden;
        public static ConfigEntry<bool> HideHints;
        public static ConfigEntry<bool> PinOnly;
        public static ConfigEntry<float> PinLimit;
        public static ConfigEntry<float> PickerScale;

        private RectTransform bar;
        private RectTransform filterFrame;
        private Minimap builtFor;
        private RectTransform surround;

        /// <summary>
        /// Build adds the discoveries chip only when this returns a non-null entry.
        /// </summary>
        private static ConfigEntry<bool> QolDiscoveries()
        {
            return Discoveries.ShowOnMap;
        }

        /// <summary>
        /// This must run before the component's first LateUpdate and before the postfixes, because
        /// they read these entries' Value directly.
        /// </summary>
        public static void Init(ConfigFile c)
        {
            Hidden = c.Bind("Map", "Hidden markers", "",
                "Marker kinds hidden on the large map (set with the filter chips along the top of the map).");
            PinOnly = c.Bind("Map", "Only the plain pin", false,
                "The marker picker is hidden and every marker you place is the plain pin "
                + "(Runeheim QOL's discoveries mark the rest themselves). Off = the game's "
                + "full marker picker.");
            HideHints = c.Bind("Map", "Hide mouse hints", true,
                "No 'Add pin / Cross off pin / Remove pin / Ping' line and mouse icons on the large map.");
            // AcceptableValueRange holds the limit between 20 and 96 interface units, and
            // LimitPins reads it each time pins are laid out.
            PinLimit = c.Bind("Map", "Map marker size limit", 36f, new ConfigDescription(
                "Largest a map marker is drawn, in interface units (the game's markers are 48, location markers 96).",
                new AcceptableValueRange<float>(20f, 96f)));
            PickerScale = c.Bind("Map", "Marker picker size", 0.6f, new ConfigDescription(
                "Size of the marker picker on the large map.",
                new AcceptableValueRange<float>(0.5f, 1f)));
        }

        private void LateUpdate()
        {
            Minimap map = Minimap.instance;
            if (map == null || map.m_largeRoot == null)
                return;
            // Runs every frame while off, so turning a setting off mid-game undoes its changes on
            // the next frame; each restore only acts on what was saved.
            if (!On)
            {
                if (bar != null) bar.gameObject.SetActive(false);
                if (surround != null) surround.gameObject.SetActive(false);
                Hints(map, false);
                PovGearLeft(map, false);
                RestoreVisible(map);
                VanillaHider.Restore("Map marker picker");
                VanillaHider.Restore("Map marker picker 2");
                return;
            }
            // Rebuilds when the game makes a new Minimap (for example after a scene load) or when
            // the bar has been destroyed.
            if (builtFor != map || bar == null)
                Build(map);
            bool open = map.m_largeRoot.activeInHierarchy;
            if (bar.gameObject.activeSelf != open)
                bar.gameObject.SetActive(open);
            // While the large map is closed, nothing below runs and the panels keep their last
            // state.
            if (!open) return;
            // Surround looks for the plates that SettingsPanels makes, so on the first open frame
            // it finds none and returns; it builds on the next frame.
            Surround(map);
            SettingsPanels(map);
            // This is applied every frame, so any change the game makes to the flags is
            // overwritten at once.
            ApplyHidden(map);
            Picker(map);
            PinOnlyPicker(map);
            Hints(map, HideHints.Value);
        }

        /// <summary>
        /// The small panels - the filter bar and the settings panel - as dark windows;
        /// the settings window is measured from its real contents.
        /// </summary>
        private void SettingsPanels(Minimap map)
        {
            bool pov = PovTheme.Active;
            // Reapplied every frame, because Build places the bar at -18 and the PovTheme title
            // needs more room.
            Vector2 off = new Vector2(0f, pov ? -28f : -18f);     // clear of PT_Title
            if (bar.anchoredPosition != off) bar.anchoredPosition = off;
            SmallWindow(bar, pov);
            // The settings panel is found as the parent of the public-position control. It is
            // skipped when that parent is the large root itself, so the whole map never gets a
            // plate.
            RectTransform settings = map.m_publicPosition != null
                ? map.m_publicPosition.transform.parent as RectTransform : null;
            if (settings != null && settings != map.m_largeRoot.transform)
                SmallWindow(settings, pov, true);
            PovGearLeft(map, true);
        }
        private static readonly string[] povGear = { "PT_MapGear", "PT_MapSettings" };
        private static readonly Dictionary<RectTransform, (Vector2 min, Vector2 max, Vector2 pivot, Vector2 pos)> gearOrig
            = new Dictionary<RectTransform, (Vector2, Vector2, Vector2, Vector2)>();

        /// <summary>
        /// On the large map the gear buttons go to the window's top-left corner,
        /// mirrored from where they were docked. Off: the dock position back.
        /// </summary>
        private static void PovGearLeft(Minimap map, bool left)
        {
            // The first move saves each button's anchors, pivot and position in gearOrig. The
            // button is then anchored top-left with its x mirrored: a button docked at (-40,-10)
            // from its own anchor goes to (40,-10) from the top-left corner.
            foreach (string n in povGear)
            {
                RectTransform g = map.m_largeRoot.transform.Find(n) as RectTransform;
                if (g == null) continue;
                if (!left)
                {
                    if (gearOrig.TryGetValue(g, out var o))
                    {
                        g.anchorMin = o.min; g.anchorMax = o.max;
                        g.pivot = o.pivot; g.anchoredPosition = o.pos;
                    }
                    continue;
                }
                if (!gearOrig.ContainsKey(g))
                    gearOrig[g] = (g.anchorMin, g.anchorMax, g.pivot, g.anchoredPosition);
                var d = gearOrig[g];
                Vector2 want = new Vector2(-d.pos.x, d.pos.y);
                // Writes happen only when a value differs, so nothing is dirtied on frames where
                // the button is already in place.
                if (g.anchorMin != new Vector2(0f, 1f) || g.anchorMax != new Vector2(0f, 1f)
                    || g.pivot != new Vector2(0f, 1f) || g.anchoredPosition != want)
                {
                    g.anchorMin = g.anchorMax = g.pivot = new Vector2(0f, 1f);
                    g.anchoredPosition = want;
                }
            }
            // After restoring, the saved positions are dropped so the next enable takes a fresh
            // snapshot.
            if (!left) gearOrig.Clear();
        }

        /// <summary>
        /// Puts a dark plate named rhui_plate behind r. The plate is padded 14 units left and
        /// right, and vertically enough to make it at least 46 units high. Turning it off destroys
        /// the plate.
        /// </summary>
        private static void SmallWindow(RectTransform r, bool on, bool measure = false)
        {
            RectTransform plate = r.Find("rhui_plate") as RectTransform;
            if (!on)
            {
                if (plate != null) UnityEngine.Object.Destroy(plate.gameObject);
                return;
            }
            Rect cs = measure ? Contents(r) : r.rect;
            const float x = 14f;
            // For contents 20 high, y = max(8, 13) = 13, giving a plate 46 high; for contents 60
            // high, y = 8, giving 76.
            float y = Mathf.Max(8f, (46f - cs.height) / 2f);
            Vector2 size = new Vector2(Mathf.Round(cs.width + x * 2f), Mathf.Round(cs.height + y * 2f));
            if (plate != null)
            {
                // An existing plate is kept if its size and offset are each within one unit and it
                // is still the first child. Otherwise it is destroyed and made again.
                Vector2 d = plate.sizeDelta - size;
                if (d.sqrMagnitude < 1f)
                {
                    d = plate.anchoredPosition - (cs.center - r.rect.center);
                    if (d.sqrMagnitude < 1f && plate.GetSiblingIndex() == 0) return;
                }
                UnityEngine.Object.Destroy(plate.gameObject);
            }
            plate = UiUtil.NewRect("rhui_plate", r);
            plate.anchorMin = plate.anchorMax = plate.pivot = new Vector2(0.5f, 0.5f);
            plate.sizeDelta = size;
            // The plate is pivoted at its centre, so it is offset by the distance between the
            // contents' centre and r's centre.
            plate.anchoredPosition = cs.center - r.rect.center;
            // As the first child, the plate draws behind every sibling. ignoreLayout stops any
            // layout group on r from moving or sizing it.
            plate.SetAsFirstSibling();
            plate.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            WindowB.Build(plate, size, false, 0f);
            // The plate's images take no clicks, so the controls above them still receive the
            // mouse.
            foreach (Image im in plate.GetComponentsInChildren<Image>())
                im.raycastTarget = false;
        }

        /// <summary>The bounding box of what is drawn in r, in r's own space.</summary>
        private static Rect Contents(RectTransform r)
        {
            // Starts with r's own rect and widens it to the corners of every active child that has
            // a Graphic. Our own rhui_ objects are skipped so a plate never measures itself.
            Rect own = r.rect;
            float x0 = own.xMin, y0 = own.yMin, x1 = own.xMax, y1 = own.yMax;
            Vector3[] corners = new Vector3[4];
            foreach (RectTransform c in r.GetComponentsInChildren<RectTransform>(false))
            {
                if (c == r || c.name.StartsWith("rhui_") || IsInPlate(c, r)) continue;
                if (c.GetComponent<Graphic>() == null) continue;
                c.GetWorldCorners(corners);
                for (int i = 0; i < 4; i++)
                {
                    // World corners are brought into r's local space, so the result can be
                    // compared with r.rect and can offset the plate.
                    Vector2 p = r.InverseTransformPoint(corners[i]);
                    x0 = Mathf.Min(x0, p.x); x1 = Mathf.Max(x1, p.x);
                    y0 = Mathf.Min(y0, p.y); y1 = Mathf.Max(y1, p.y);
                }
            }
            return Rect.MinMaxRect(x0, y0, x1, y1);
        }

        /// <summary>True if t is one of our windows or inside one, up to root.</summary>
        private static bool IsInPlate(Transform t, Transform root)
        {
            // Walks up the parents until reaching root; an rhui_ name anywhere on that path
            // counts.
            for (; t != null && t != root; t = t.parent)
                if (t.name.StartsWith("rhui_")) return true;
            return false;
        }

        /// <summary>
        /// A dark surround behind the map window, filling the whole screen; held to
        /// the canvas's size.
        /// </summary>
        private void Surround(Minimap map)
        {
            // Destroy is deferred to the end of the frame, but surround is nulled at once so a new
            // one is made this frame.
            int look = UiLook.Current;
            if (surround != null && look != surroundLook)
            {
                UnityEngine.Object.Destroy(surround.gameObject);
                surround = null;
            }
            if (surround == null)
            {
                RectTransform window = null;
                // The surround is parented to the widest rhui_plate under the large root and put
                // first among its siblings, so it draws behind that plate's window.
                foreach (var r in map.m_largeRoot.GetComponentsInChildren<RectTransform>(true))
                    if (r.name == "rhui_plate" && (window == null || r.sizeDelta.x > window.sizeDelta.x))
                        window = r;
                if (window == null) return;
                var img = UiUtil.NewImage("rhui_map_surround", window, Color.white);
                img.raycastTarget = false;
                if (look == UiLook.Pov)
                {
                    img.sprite = PovTheme.SlateTile();
                    img.type = Image.Type.Tiled;
                    img.pixelsPerUnitMultiplier = 2f;
                }
                else img.color = look == UiLook.Elden ? new Color(0.03f, 0.027f, 0.023f, 1f)
                    : new Color(0.05f, 0.052f, 0.06f, 1f);
                surroundLook = look;
                surround = img.rectTransform;
                surround.anchorMin = surround.anchorMax = surround.pivot = new Vector2(0.5f, 0.5f);
                surround.SetAsFirstSibling();
            }
            if (!surround.gameObject.activeSelf) surround.gameObject.SetActive(true);
            Canvas cv = surround.GetComponentInParent<Canvas>();
            if (cv == null) return;
            // Each frame the surround is centred on the root canvas and sized to the canvas
            // converted into its parent's scale, plus 4 units of margin. Example: canvas scale 1
            // and parent scale 0.5 give a factor of 2, so a 1920x1080 canvas becomes 3844x2164.
            RectTransform cr = (RectTransform)cv.rootCanvas.transform;
            surround.position = cr.TransformPoint(cr.rect.center);
            // The Max keeps a zero parent scale from dividing by zero.
            float scale = cr.lossyScale.x / Mathf.Max(1e-4f, surround.parent.lossyScale.x);
            Vector2 size = cr.rect.size * scale + Vector2.one * 4f;
            if ((surround.sizeDelta - size).sqrMagnitude > 1f) surround.sizeDelta = size;
        }

        /// <summary>The key and mouse hints under the map, hidden or given back.</summary>
        private static void Hints(Minimap map, bool hide)
        {
            Transform root = map.m_largeRoot.transform;
            if (hide)
            {
                // VanillaHider holds each element under a text key, and the same key is used to
                // give it back later.
                VanillaHider.Hide("Map key hints", () => root.Find("KeyHints") as RectTransform);
                int n = 0;
                // Each iconhints object found gets its own numbered key, in the order the search
                // finds them.
                foreach (RectTransform r in root.GetComponentsInChildren<RectTransform>(true))
                    if (r.name == "iconhints") { var tt = r; VanillaHider.Hide($"Map icon hints {n++}", () => tt); }
            }
            else
            {
                VanillaHider.Restore("Map key hints");
                for (int i = 0; i < 4; i++) VanillaHider.Restore($"Map icon hints {i}");
            }
        }

        /// <summary>The marker picker's panels, scaled by Picker.</summary>
        private static readonly string[] pickerPanels = { "IconPanel", "IconPanel2", "IconPingPanel" };
        /// <summary>
        /// Each panel's scale from the first time it was seen. The wanted scale is always worked
        /// out from this saved value, so it never compounds: an original of 1 with the setting 0.6
        /// stays at 0.6.
        /// </summary>
        private static readonly Dictionary<Transform, Vector3> pickerScale = new Dictionary<Transform, Vector3>();

        /// <summary>
        /// The kind the game currently has selected for new markers, read through its private
        /// field.
        /// </summary>
        private static readonly AccessTools.FieldRef<Minimap, Minimap.PinType> SelectedType =
            RhSafe.FieldRef<Minimap, Minimap.PinType>("m_selectedType");
        // The game's own private method for picking a marker kind.
        private static readonly MethodInfo SelectIcon = AccessTools.Method(typeof(Minimap), "SelectIcon");

        /// <summary>The game's own marker picker, scaled by the size setting.</summary>
        private static void Picker(Minimap map)
        {
            foreach (string n in pickerPanels)
            {
                Transform panel = map.m_largeRoot.transform.Find(n);
                if (panel == null) continue;
                if (!pickerScale.ContainsKey(panel)) pickerScale[panel] = panel.localScale;
                Vector3 want = pickerScale[panel] * PickerScale.Value;
                // The small tolerance avoids rewriting an unchanged scale every frame.
                if ((panel.localScale - want).sqrMagnitude > 0.0001f)
                    panel.localScale = want;
            }
        }

        /// <summary>
        /// With only the plain pin: the game's picker is hidden and the selection is
        /// held at the pin (a ping is left alone).
        /// </summary>
        private static void PinOnlyPicker(Minimap map)
        {
            Transform root = map.m_largeRoot.transform;
            if (PinOnly.Value)
            {
                VanillaHider.Hide("Map marker picker", () => root.Find("IconPanel") as RectTransform);
                VanillaHider.Hide("Map marker picker 2", () => root.Find("IconPanel2") as RectTransform);
                // Runs every frame. Any selection other than the plain pin or a ping is switched
                // back to Icon3 through the game's own method, and errors are passed to
                // RhSafe.Swallowed. IconPingPanel is not hidden, so pings stay selectable.
                var t = SelectedType(map);
                if (t != Minimap.PinType.Icon3 && t != Minimap.PinType.Ping)
                    try { SelectIcon.Invoke(map, new object[] { Minimap.PinType.Icon3 }); } catch (Exception e) { RhSafe.Swallowed(e, "CydaDor\\Map\\MapUi.cs", 324, "PinOnlyPicker"); }
            }
            else
            {
                VanillaHider.Restore("Map marker picker");
                VanillaHider.Restore("Map marker picker 2");
            }
        }
        /// <summary>
        /// Puts back each picker panel's saved scale; panels already destroyed compare equal to
        /// null and are skipped.
        /// </summary>
        private void OnDisable()
        {
            foreach (var kv in pickerScale)
                if (kv.Key != null) kv.Key.localScale = kv.Value;
            pickerScale.Clear();
        }

        /// <summary>
        /// The bar holds nine chips, each 30 wide with 6 between them: 9*30 + 8*6 = 318. Chip i
        /// sits at x = i*36. A discoveries chip goes at 9*36 = 324 and widens the bar by 36 to 354,
        /// and the window behind it becomes 374 by 50.
        /// </summary>
        private void Build(Minimap map)
        {
            if (bar != null) UnityEngine.Object.Destroy(bar.gameObject);
            // The snapshot is only dropped for a new Minimap; rebuilding for the same map keeps
            // it.
            if (builtFor != map) visOrig = null;
            chips.Clear();
            builtFor = map;
            bar = UiUtil.NewRect("rhui_map_filters", map.m_largeRoot.transform);
            bar.anchorMin = new Vector2(0.5f, 1f);
            bar.anchorMax = new Vector2(0.5f, 1f);
            bar.pivot = new Vector2(0.5f, 1f);
            float w = Chips.Length * 30f + (Chips.Length - 1) * 6f;
            bar.sizeDelta = new Vector2(w, 30f);
            bar.anchoredPosition = new Vector2(0f, -18f);      // clear of the map title / PT_Title
            RectTransform fp = UiUtil.NewRect("rhui_mapwin", bar);
            fp.anchorMin = fp.anchorMax = fp.pivot = new Vector2(0.5f, 0.5f);
            fp.SetAsFirstSibling();
            filterFrame = fp;
            for (int i = 0; i < Chips.Length; i++)
            {
                Chip c = Chips[i];
                // c is declared inside the loop, so each button's click and dim lambdas capture
                // their own chip.
                PlateButton b = PlateButton.Create(bar, null, new Vector2(30f, 30f), () => Flip(c), 0f,
                    Icon(map, c.Types[0]), new Vector2(18f, 18f), 0f);
                var rt = (RectTransform)b.transform;
                rt.pivot = new Vector2(0f, 0.5f);
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
                rt.anchoredPosition = new Vector2(i * 36f, 0f);
                b.Tip = c.Label;
                b.TipBody = "Click to show or hide these markers.";
                // Dim re-reads the Hidden string each time it is called, so a change made in the
                // config file shows without a rebuild.
                b.Dim = () => !Shown(c);
                // Skin icon names: None uses mapicon_start, Icon2 uses hammer_icon, Death uses
                // chip_deathsbeds, and the rest use "pin_" plus the enum name, such as pin_Icon4.
                b.ThemeIcon(c.Types[0] == Minimap.PinType.None ? "mapicon_start"
                    : c.Types[0] == Minimap.PinType.Icon2 ? "hammer_icon"
                    : c.Types[0] == Minimap.PinType.Death ? "chip_deathsbeds": "pin_" + c.Types[0], 20f, false);
                chips.Add((b, c));
            }
            var disc = QolDiscoveries();
            float dx = 0f;
            if (disc != null)
            {
                // This chip flips the discoveries setting itself instead of an entry in Hidden.
                PlateButton b = PlateButton.Create(bar, null, new Vector2(30f, 30f), () => disc.Value = !disc.Value, 0f,
                    ShapeArt.MapMark("crypt", 30f, Color.black), new Vector2(18f, 18f), 0f);
                var rt = (RectTransform)b.transform;
                rt.pivot = new Vector2(0f, 0.5f);
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
                rt.anchoredPosition = new Vector2(Chips.Length * 36f, 0f);
                b.Tip = "Discoveries";
                b.TipBody = "Dungeons, ore and camps you have found. Click to show or hide.";
                b.Dim = () => !disc.Value;
                b.ThemeIcon("mark_crypt", 20f, false);
                dx = 36f;
            }
            bar.sizeDelta = new Vector2(w + dx, 30f);
            Vector2 fs = new Vector2(w + dx + 20f, 50f);
            filterFrame.sizeDelta = fs;
            filterFrame.anchoredPosition = Vector2.zero;
            WindowB.Build(filterFrame, fs, false, 0f);
        }

        /// <summary>
        /// Looks for the sprite in this order: the skin's sprite; then, for None, the first
        /// location icon that has a sprite; then the game's icon list entry for t; otherwise null.
        /// </summary>
        private static Sprite Icon(Minimap map, Minimap.PinType t)
        {
            Sprite s = t == Minimap.PinType.None ? IconSkin.Get("mapicon_start")
                : t == Minimap.PinType.Death ? IconSkin.Get("chip_deathsbeds")
                : IconSkin.Pin(t.ToString());
            if (s != null) return s;
            if (t == Minimap.PinType.None)
                foreach (var d in map.m_locationIcons) if (d.m_icon != null) return d.m_icon;
            foreach (var d in map.m_icons) if (d.m_name == t) return d.m_icon;
            return null;
        }

        /// <summary>
        /// Parsed fresh on every call, with empty entries dropped and repeated names collapsed into
        /// one.
        /// </summary>
        private static HashSet<string> HiddenSet() => new HashSet<string>(
            Hidden.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));

        private static bool Shown(Chip c) => !HiddenSet().Contains(c.Types[0].ToString());

        /// <summary>
        /// Removes the key if it was present and adds it if it was not, then writes the set back.
        /// The order of names in the string follows the HashSet and is not fixed.
        /// </summary>
        private static void Flip(Chip c)
        {
            var h = HiddenSet();
            string k = c.Types[0].ToString();
            if (!h.Remove(k)) h.Add(k);
            Hidden.Value = string.Join(",", h);
        }

        /// <summary>Make the visible-types array match the filter, every frame.</summary>
        private static void ApplyHidden(Minimap map)
        {
            // If the game has not made the array yet, nothing is changed and no snapshot is taken.
            bool[] vis = Visible(map);
            if (vis == null) return;
            if (visOrig == null) visOrig = (bool[])vis.Clone();
            var h = HiddenSet();
            foreach (var c in Chips)
            {
                bool show = !h.Contains(c.Types[0].ToString());
                foreach (var t in c.Types)
                    if (t == Minimap.PinType.None && PovBridge.Present) { if ((int)t < vis.Length) vis[(int)t] = true; }
                    else if ((int)t < vis.Length) vis[(int)t] = show;
            }
        }

        /// <summary>The visible-types array as it was before the filter first touched it.</summary>
        private static void RestoreVisible(Minimap map)
        {
            // The snapshot is copied back only when it matches the array's length, and it is
            // dropped either way.
            bool[] vis = Visible(map);
            if (visOrig != null && vis != null && vis.Length == visOrig.Length)
                Array.Copy(visOrig, vis, vis.Length);
            visOrig = null;
        }

        [HarmonyPatch(typeof(Minimap), "UpdatePins")]
        private static class PerPin
        {
            private static readonly AccessTools.FieldRef<Minimap, System.Collections.Generic.List<Minimap.PinData>> Pins =
                RhSafe.FieldRef<Minimap, List<Minimap.PinData>>("m_pins");
            private static readonly AccessTools.FieldRef<Minimap, System.Collections.Generic.Dictionary<UnityEngine.Vector3, Minimap.PinData>> LocationPins =
                RhSafe.FieldRef<Minimap, Dictionary<Vector3, Minimap.PinData>>("m_locationPins");
            /// <summary>
            /// Rebuilt on each call from the values of the map's location pins, so the membership
            /// test in the loop is a set lookup.
            /// </summary>
            private static readonly HashSet<Minimap.PinData> locations = new HashSet<Minimap.PinData>();
            private static Sprite portalIcon;
            private static bool lookedPortal;

            /// <summary>
            /// The untyped markers are shown or hidden one by one: location markers by
            /// the places chip, portal markers (by their icon) by the portals chip, the
            /// rest always shown.
            /// </summary>
            private static void Postfix(Minimap __instance)
            {
                // Runs only when PovBridge is present, which matches ApplyHidden leaving the None
                // kind switched on in that case.
                if (!On || !PovBridge.Present) return;
                try
                {
                    var hidden = HiddenSet();
                    bool places = !hidden.Contains(Minimap.PinType.None.ToString());
                    bool portals = !hidden.Contains(Minimap.PinType.Icon4.ToString());
                    locations.Clear();
                    var lp = LocationPins(__instance);
                    if (lp != null) foreach (var x in lp.Values) locations.Add(x);
                    // The portal icon is looked up once, from the portal_wood piece. lookedPortal
                    // is set even when the prefab or piece is missing, so the lookup is not tried
                    // again.
                    if (!lookedPortal && ZNetScene.instance != null)
                    {
                        lookedPortal = true;
                        var prefab = ZNetScene.instance.GetPrefab("portal_wood");
                        portalIcon = prefab != null && prefab.GetComponent<Piece>() is Piece p ? p.m_icon : null;
                    }
                    foreach (var pin in Pins(__instance))
                    {
                        if (pin == null || pin.m_type != Minimap.PinType.None || pin.m_uiElement == null) continue;
                        // A location pin follows the places chip, a pin drawn with the portal icon
                        // follows the portals chip, and any other untyped pin stays shown.
                        bool on = locations.Contains(pin) ? places
                            : portalIcon != null && pin.m_icon == portalIcon ? portals : true;
                        var go = pin.m_uiElement.gameObject;
                        if (go.activeSelf != on) go.SetActive(on);
                        var name = pin.m_NamePinData != null ? pin.m_NamePinData.PinNameGameObject : null;
                        // A pin's name label is only switched off here when its pin is hidden;
                        // this code never switches it back on.
                        if (name != null && !on && name.activeSelf) name.SetActive(false);
                    }
                }
                catch (Exception ex) { RhSafe.Swallowed(ex, "CydaDor\\Map\\MapUi.cs", 372, "Postfix"); }
            }
        }

        /// <summary>
        /// Markers drawn larger than the size limit are fitted down to it; markers with
        /// a world size are left alone. A marker's own size never grows.
        /// </summary>
        [HarmonyPatch(typeof(Minimap), "UpdatePins")]
        private static class LimitPins
        {
            private static readonly AccessTools.FieldRef<Minimap, System.Collections.Generic.List<Minimap.PinData>> Pins =
                RhSafe.FieldRef<Minimap, List<Minimap.PinData>>("m_pins");
            private static void Postfix(Minimap __instance)
            {
                if (!On) return;
                try
                {
                    float limit = PinLimit.Value;
                    foreach (var pin in Pins(__instance))
                    {
                        var rt = pin?.m_uiElement;
                        // Pins with a world size are left alone, as are pins with no UI element
                        // yet.
                        if (rt == null || pin.m_worldSize > 0f) continue;
                        Vector2 s = rt.rect.size;
                        // The pulse factor is p = 0.8 + 0.2 * sin(5t); at sin = 0 it is 0.8.
                        float p = pin.m_animate ? 0.8f + Mathf.Sin(Time.time * 5f) * 0.2f : 1f;   // 80→100% pulse
                        // Dividing by p gives the pin's size without the pulse. The 0.5 slack
                        // stops a pin that was already fitted from being shrunk again on the next
                        // frame.
                        if (Mathf.Max(s.x, s.y) / p <= limit + 0.5f) continue;           // within the limit
                        // With a limit of 36, a still 48x48 pin gets f = 36/48 = 0.75 and becomes
                        // 36x36. A pulsing 48x48 pin at p = 0.8 gets f = 0.6 and becomes 28.8.
                        float f = limit * p / Mathf.Max(s.x, s.y);
                        rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, s.x * f);
                        rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, s.y * f);
                    }
                }
                catch (Exception e) { RhSafe.Swallowed(e, "CydaDor\\Map\\MapUi.cs", 401, "Postfix"); }
            }
        }
    }
}
