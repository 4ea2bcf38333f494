using UnityEngine;
using UnityEngine.UI;

namespace CydaDor
{
    // A diamond gem: a square rotated 45° into a diamond inscribed in its own square, painted without
    // artwork. It has a dark translucent fill, a thin hairline and four edge strips that drain clockwise,
    // one side at a time. An icon sits in the middle.
    public class DiamondGem : MonoBehaviour
    {
        private readonly Image[] gold = new Image[4];
        /// <summary>
        /// Starts at -1 so the first Set always passes the change check and lays out the strips.
        /// </summary>
        private float remaining = -1;
        public Image Icon;

        public static DiamondGem Create(RectTransform parent, float diag)
        {
            var root = UiUtil.NewRect("Gem", parent);
            root.sizeDelta = new Vector2(diag, diag);
            DiamondGem g = root.gameObject.AddComponent<DiamondGem>();

            // The diamond: a square turned by 45°, filled dark so that the drained part reads as empty.
            float s = diag / Mathf.Sqrt(2f);
            var diamond = UiUtil.NewRect("Diamond", root);
            diamond.anchorMin = diamond.anchorMax = diamond.pivot = new Vector2(0.5f, 0.5f);
            // s = diag/√2 makes the turned square's diagonal equal diag. With diag 40, each side
            // is about 28.3, so the tips touch the edges of the root.
            diamond.sizeDelta = new Vector2(s, s);
            diamond.localRotation = Quaternion.Euler(0, 0, 45f);
            Image void_ = UiUtil.NewImage("Fill", diamond, new Color(0.04f, 0.04f, 0.05f, 0.72f));
            UiUtil.Stretch(void_.rectTransform);
            void_.raycastTarget = false;

            // A hairline on the back layer, in the gold of the shape art (ShapeArt.GoldBottom).
            Hairline.Create(diamond, 1.1f, new Color(ShapeArt.GoldBottom.r, ShapeArt.GoldBottom.g, ShapeArt.GoldBottom.b, 0.9f));

            for (int i = 0; i < 4; i++)
            {
                Image f = UiUtil.NewImage("Edge" + i, diamond, UiStyle.Hover);
                f.raycastTarget = false;
                g.gold[i] = f;
            }

            g.Icon = UiUtil.NewImage("Icon", root, Color.white);
            g.Icon.preserveAspect = true;
            g.Icon.raycastTarget = false;
            RectTransform ir = g.Icon.rectTransform;
            ir.anchorMin = ir.anchorMax = ir.pivot = new Vector2(0.5f, 0.5f);
            ir.sizeDelta = new Vector2(diag * 0.46f, diag * 0.46f);

            g.Set(1f);
            return g;
        }

        /// <summary>Set how much is left (0..1), clockwise from the top.</summary>
        public void Set(float left)
        {
            left = Mathf.Clamp01(left);
            // Changes under 0.002 are ignored, so small countdown steps do not reposition the
            // strips every frame.
            if (Mathf.Abs(left - remaining) < 0.002f) return;
            remaining = left;
            // With left 0.6, seg is 2.4: strips 0 and 1 are full, strip 2 is at 0.4 of its side,
            // and strip 3 is hidden.
            float seg = left * 4f;
            for (int i = 0; i < 4; i++)
            {
                float n = Mathf.Clamp01(seg - i);
                RectTransform r = gold[i].rectTransform;
                // A zero-length strip is disabled, so its 2px thickness never shows as a stray
                // sliver.
                gold[i].enabled = n > 0f;
                // Sides are named after the 45° turn. Each strip begins at the tip where the
                // previous one ends (top, right, bottom, left), so the gold runs clockwise and
                // retracts from its far end as left falls. The offsets give each strip a thickness
                // of 2px.
                if (i == 0) { r.anchorMin = new Vector2(1, 1 - n); r.anchorMax = new Vector2(1, 1); r.offsetMin = new Vector2(-2, 0); r.offsetMax = Vector2.zero; }       // top-right side
                else if (i == 1) { r.anchorMin = new Vector2(1 - n, 0); r.anchorMax = new Vector2(1, 0); r.offsetMin = Vector2.zero; r.offsetMax = new Vector2(0, 2); }  // bottom-right side
                else if (i == 2) { r.anchorMin = new Vector2(0, 0); r.anchorMax = new Vector2(0, n); r.offsetMin = Vector2.zero; r.offsetMax = new Vector2(2, 0); } // bottom-left side
                else { r.anchorMin = new Vector2(0, 1); r.anchorMax = new Vector2(n, 1); r.offsetMin = new Vector2(0, -2); r.offsetMax = Vector2.zero; }              // top-left side
            }
        }
    }
}
