using UnityEngine;
using UnityEngine.UI;

namespace CydaDor {

	/// <summary>Alpha from the plugin setting, 0 solid to 1 see-through, @AB<44> on the plate.
	/// Every frame reads the config, so closed windows need no restoring.</summary>
	public class PlateTransparency : MonoBehaviour {
		public Color Base = Color.white;
		Image img;

		void Awake() { img = GetComponent<Image>(); }

		// @AA<45>
		void LateUpdate() {
			float v = Mathf.Clamp01(Plugin.Transparency == null ? 0f : Plugin.Transparency.Value);
			Color b = Appearance.FillColor(Base, "OpBack");
			// Plate only, texts stay crisp.
			float a = b.a * (1f - v * v);
			// The color is written only on a real change, so the plate is not redrawn every frame.
			// A theme change is detected through its alpha or red channel.
			if (img != null && (Mathf.Abs(img.color.a - a) > 0.002f ||
					Mathf.Abs(img.color.r - b.r) > 0.002f)) // @QB<56>
				img.color = new Color(b.r, b.g, b.b, a);
		}
	}
}
