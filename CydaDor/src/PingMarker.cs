/*
 * Replaces the game's ping text with screen-space markers, one per talker ID, each showing a pin,
 * the flat distance from the local player and the pinging player's name. Each LateUpdate reads the
 * current pings from Chat, hides the game's ping GUI objects and creates or moves markers. It then
 * fades and places each marker, and removes those older than Life seconds. While the large map is
 * open, markers are hidden but still age. When the plugin or the ping option is off, or there is
 * no chat or local player, Clear shows the game texts again and destroys every marker.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
    /// Screen-space ping beacon: how far away the ping is and who planted it.
    public class PingMarker : MonoBehaviour
    {
        class Mark
        {
            public Vector3 Pos;
            public float Start;
            public string Name;
            public RectTransform Rt;
            public TMP_Text Dist, Who;
        }

        /// <summary>
        /// Life is the number of seconds a marker lasts after its last refresh. Size is the pin's
        /// square side. Edge is the screen margin in pixels that off-screen markers are kept
        /// inside.
        /// </summary>
        const float Life = 20f, Size = 34f, Edge = 48f;
        readonly Dictionary<long, Mark> marks = new Dictionary<long, Mark>();
        readonly List<Chat.WorldTextInstance> pings = new List<Chat.WorldTextInstance>();
        readonly HashSet<GameObject> hidden = new HashSet<GameObject>();
        readonly List<long> gone = new List<long>();

        void Start() { UiUtil.Stretch((RectTransform)transform, 0f); }

        void LateUpdate()
        {
            if (!Plugin.Enabled.Value || !Plugin.PingMarkers.Value || Chat.instance == null || Player.m_localPlayer == null)
            { Clear(); return; }
            var cam = Utils.GetMainCamera();
            if (cam == null) return;

            pings.Clear();
            Chat.instance.GetPingWorldTexts(pings);
            foreach (var z in pings)
            {
                if (z == null) continue;
                // Hide the game's own ping text; remembered so Clear can show it again.
                if (z.m_gui != null && z.m_gui.activeSelf) { z.m_gui.SetActive(false); hidden.Add(z.m_gui); }

                // A ping within 4 m horizontally of the stored position is skipped and keeps its
                // start time, so the marker still ages. A ping farther away moves the marker and
                // restarts its life.
                if (marks.TryGetValue(z.m_talkerID, out var mk) && Flat(mk.Pos - z.m_position) < 4f) continue;
                // When TryGetValue finds nothing, mk is null, and a new marker is made.
                if (mk == null) { mk = Make(); marks[z.m_talkerID] = mk; }
                mk.Pos = z.m_position;
                mk.Start = Time.time;
                string plr = "";
                try { plr = z.m_name; } catch (System.Exception e) { RhSafe.Swallowed(e); }
                // The local player's own ping gets no name label.
                mk.Name = z.m_talkerID == ZNet.GetUID() ? "" : plr;
            }

            bool large = Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large;
            var me = Player.m_localPlayer.transform.position;
            var parent = (RectTransform)transform;
            gone.Clear();
            foreach (var kv in marks)
            {
                var mk = kv.Value;
                // Expired keys are collected in gone and removed after the loop, because the
                // dictionary cannot change while it is being enumerated.
                if (Time.time - mk.Start > Life) { gone.Add(kv.Key); continue; }
                mk.Rt.gameObject.SetActive(!large);
                if (large) continue;

                mk.Dist.text = Mathf.RoundToInt(Flat(mk.Pos - me)) + " m";
                if (mk.Who.text != mk.Name) mk.Who.text = mk.Name;
                // Alpha stays at 1 until the last 2 seconds, then falls linearly: 19 s after the
                // start gives (20 - 19) / 2 = 0.5, and 20 s gives 0.
                float a = Mathf.Clamp01((Life - (Time.time - mk.Start)) / 2f);
                foreach (var g in mk.Rt.GetComponentsInChildren<Graphic>())
                {
                    var c = g.color;
                    if (c.a != a) g.color = new Color(c.r, c.g, c.b, a);
                }
                // The point 1.5 m above the ping is pinned to the screen. Subtracting the parent
                // rect's centre makes it an offset from the centre anchor set in Make.
                mk.Rt.anchoredPosition = UiUtil.ScreenToLocal(parent, OnScreen(cam, mk.Pos + Vector3.up * 1.5f)) - parent.rect.center;
            }
            foreach (var k in gone)
            {
                if (marks[k].Rt != null) Destroy(marks[k].Rt.gameObject);
                marks.Remove(k);
            }
        }

        /// Pin on screen; when the ping is behind the camera the point mirrors through the middle,
        /// and any point off screen is clamped to the edge in its direction.
        static Vector2 OnScreen(Camera cam, Vector3 world)
        {
            var s = (Vector2)Utils.WorldToScreenPointScaled(cam, world);
            var mid = new Vector2(Screen.width, Screen.height) * 0.5f;
            bool behind = Utils.WorldToScreenPointScaled(cam, world).z < 0f;
            // A point behind the camera projects mirrored, so it is reflected through the screen
            // centre to point the right way.
            if (behind) s = mid - (s - mid);
            bool front = Utils.WorldToScreenPointScaled(cam, world).z > 0f;
            bool within = front && s.x > Edge && s.x < Screen.width - Edge && s.y > Edge && s.y < Screen.height - Edge;
            if (within) return s;
            var d = s - mid;
            // A point at the exact centre has no direction, so it is sent toward the bottom edge.
            if (d.sqrMagnitude < 1f) d = Vector2.down;
            // k scales the offset until it first meets the Edge margin on either axis. On a
            // 1920x1080 screen with d = (1500, 0), k = 912 / 1500 ≈ 0.608, giving (1872, 540). The
            // 0.001 floor keeps a zero component from dividing by zero.
            float k = Mathf.Min((mid.x - Edge) / Mathf.Max(0.001f, Mathf.Abs(d.x)), (mid.y - Edge) / Mathf.Max(0.001f, Mathf.Abs(d.y)));
            return mid + d * k;
        }

        /// <summary>
        /// Distance on the ground plane, ignoring height.
        /// </summary>
        static float Flat(Vector3 v) { v.y = 0f; return v.magnitude; }

        Mark Make()
        {
            var m = new Mark();
            m.Rt = UiUtil.NewRect("rhui_ping", transform);
            m.Rt.anchorMin = m.Rt.anchorMax = new Vector2(0.5f, 0.5f);
            m.Rt.sizeDelta = new Vector2(Size, Size);

            var pin = UiUtil.NewImage("Icon", m.Rt, Color.white);
            pin.raycastTarget = false;
            UiUtil.Stretch(pin.rectTransform, 0f);
            // Uses the skin's ping pin if there is one, otherwise the map's ping sprite, which can
            // itself be null.
            pin.sprite = IconSkin.Pin("Ping") ?? PingSprite();
            pin.preserveAspect = true;

            m.Dist = UiUtil.NewText("Distance", m.Rt, 16, Theme.Text, TextAnchor.MiddleLeft,
                new Vector2(120f, Size), true);
            var dr = m.Dist.rectTransform;
            dr.pivot = new Vector2(0f, 0.5f);
            // The distance text hangs off the pin's right edge, 6 units out, and grows rightward
            // from its left pivot.
            dr.anchorMin = dr.anchorMax = new Vector2(1f, 0.5f);
            dr.anchoredPosition = new Vector2(6f, 0f);
            m.Dist.textWrappingMode = TMPro.TextWrappingModes.NoWrap;

            m.Who = UiUtil.NewText("Name", m.Rt, 13, Theme.Muted, TextAnchor.UpperCenter,
                new Vector2(200f, 20f), true);
            var nr = m.Who.rectTransform;
            nr.pivot = new Vector2(0.5f, 1f);
            // The name label hangs from the pin's bottom edge, 2 units below it.
            nr.anchorMin = nr.anchorMax = new Vector2(0.5f, 0f);
            nr.anchoredPosition = new Vector2(0f, -2f);
            m.Who.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            return m;
        }

        static Sprite PingSprite()
        {
            // Fall back to the map's own ping sprite.
            var minimap = Minimap.instance;
            if (minimap == null) return null;
            foreach (var d in minimap.m_icons)
                if (d.m_name == Minimap.PinType.Ping) return d.m_icon;
            return null;
        }

        void Clear()
        {
            // Only objects this class deactivated are turned back on, and the set is emptied so
            // they are not touched again.
            foreach (var go in hidden) if (go != null) go.SetActive(true);
            hidden.Clear();
            foreach (var mk in marks.Values) if (mk.Rt != null) Destroy(mk.Rt.gameObject);
            marks.Clear();
        }

        void OnDestroy() { Clear(); }
    }
}
