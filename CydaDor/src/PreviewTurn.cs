using UnityEngine;
using UnityEngine.EventSystems;

namespace CydaDor {

	/// <summary>Drag horizontally over the portrait to spin it. @AP<70> @AP<32></summary>
	public class PreviewTurn : MonoBehaviour, IDragHandler {
		// @AP<33>
		public void OnDrag(PointerEventData e) { PlayerPreview.Yaw -= e.delta.x * 0.4f; }
	}
}
