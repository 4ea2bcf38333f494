using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace CydaDor {
  // A left click on a piece that has no button of its own, such as a slide switch.
  public class PovClick : MonoBehaviour, IPointerClickHandler {
    public Action OnClick;
    public void OnPointerClick(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left) OnClick?.Invoke(); }
  }
}
