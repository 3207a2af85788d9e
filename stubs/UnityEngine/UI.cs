// Stand-in for Unity's UI, events and event system: components keep their state and fire their events; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine {
public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
}

namespace UnityEngine.Events {
public delegate void UnityAction();
public delegate void UnityAction<T0>(T0 arg0);
public class UnityEvent {
  readonly List<UnityAction> calls = new();
  public void AddListener(UnityAction call) => calls.Add(call);
  public void Invoke() { foreach (var c in calls.ToArray()) c(); }
}
public class UnityEvent<T0> {
  readonly List<UnityAction<T0>> calls = new();
  public void AddListener(UnityAction<T0> call) => calls.Add(call);
  public void RemoveListener(UnityAction<T0> call) => calls.Remove(call);
  public void Invoke(T0 arg0) { foreach (var c in calls.ToArray()) c(arg0); }
}
}

namespace UnityEngine.EventSystems {
public class UIBehaviour : MonoBehaviour { }
/// <summary>The first enabled event system becomes current; it tracks the selected object.</summary>
public class EventSystem : UIBehaviour {
  public static EventSystem current { get; set; }
  public GameObject currentSelectedGameObject { get; private set; }
  /// <summary>
  /// Only stores the object; Unity also sends deselect and select events to the old and new
  /// selection.
  /// </summary>
  public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
  void OnEnable() { if (current == null) current = this; }
  /// <summary>
  /// Current becomes null here even if another event system is still enabled; Unity falls back to
  /// the next enabled one in its list.
  /// </summary>
  void OnDisable() { if (current == this) current = null; }
}
public interface IEventSystemHandler { }
public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
public class BaseEventData { public BaseEventData(EventSystem eventSystem) { } }
/// <summary>Pointer positions and deltas are in screen pixels; scrollDelta counts wheel notches.</summary>
public class PointerEventData : BaseEventData {
  public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
  public Vector2 position { get; set; }
  public Vector2 delta { get; set; }
  public Vector2 scrollDelta { get; set; }
}
}

namespace UnityEngine.UI {
public class Graphic : UIBehaviour {
  public Color color { get; set; } = Color.white;
  public bool raycastTarget { get; set; } = true;
}
public class Image : Graphic {
  public Sprite sprite { get; set; }
  public bool preserveAspect { get; set; }
}
public class Text : Graphic {
  string value = "";
  public string text { get => value; set => this.value = value ?? ""; }
  public Font font { get; set; }
  public int fontSize { get; set; } = 14;
  public TextAnchor alignment { get; set; }
}
public class Selectable : UIBehaviour {
  public bool interactable { get; set; } = true;
  public Graphic targetGraphic { get; set; }
}
public class Button : Selectable, IPointerClickHandler {
  public class ButtonClickedEvent : UnityEvent { }
  public ButtonClickedEvent onClick { get; set; } = new();
  /// <summary>
  /// The pointer data is ignored, so any click presses the button; Unity only reacts to the left
  /// button.
  /// </summary>
  public void OnPointerClick(PointerEventData eventData) { if (isActiveAndEnabled && interactable) onClick.Invoke(); }
}
/// <summary>Setting text shows it in textComponent and fires onValueChanged when it changes.</summary>
public class InputField : Selectable {
  public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
  public class OnChangeEvent : UnityEvent<string> { }
  string value = "";
  public LineType lineType { get; set; }
  public Text textComponent { get; set; }
  public OnChangeEvent onValueChanged { get; set; } = new();
  public string text {
    get => value;
    set {
      value ??= ""; if (lineType == LineType.SingleLine) value = value.Replace("\n", "").Replace("\t", "");
      if (value == this.value) return;
      this.value = value; if (textComponent != null) textComponent.text = value;
      onValueChanged.Invoke(value);
    }
  }
}
/// <summary>The content's anchored position drives the normalized position, as with top-anchored content. A bound scroll bar follows in LateUpdate and moves the content when its value changes.</summary>
public class ScrollRect : UIBehaviour, IScrollHandler {
  public enum MovementType { Unrestricted, Elastic, Clamped }
  Scrollbar bar;
  public RectTransform content { get; set; }
  public RectTransform viewport { get; set; }
  public bool horizontal { get; set; } = true;
  public bool vertical { get; set; } = true;
  public bool inertia { get; set; } = true;
  public float scrollSensitivity { get; set; } = 1;
  public MovementType movementType { get; set; } = MovementType.Elastic;
  public Scrollbar verticalScrollbar {
    get => bar;
    set { bar?.onValueChanged.RemoveListener(Follow); bar = value; bar?.onValueChanged.AddListener(Follow); }
  }
  void Follow(float value) => verticalNormalizedPosition = value;
  float View => (viewport ?? (RectTransform)transform).rect.height;
  float Hidden => content.rect.height - View;
  public float verticalNormalizedPosition {
    get => content == null ? 0 : Hidden == 0 ? (content.anchoredPosition.y < 0 ? 1 : 0) : 1 - content.anchoredPosition.y / Hidden;
    set { if (content != null) Move((1 - value) * Hidden); }
  }
  void Move(float y) {
    // Only Clamped limits the position; Elastic content moved past its ends stays there in this
    // stub, whereas Unity springs it back in LateUpdate.
    if (movementType == MovementType.Clamped) y = Mathf.Clamp(y, 0, Math.Max(0, Hidden));
    content.anchoredPosition = new Vector2(content.anchoredPosition.x, y);
  }
  /// <summary>One notch moves the content by scrollSensitivity units; a notch up moves toward the top.</summary>
  public void OnScroll(PointerEventData data) { if (content != null && vertical && isActiveAndEnabled) Move(content.anchoredPosition.y - (horizontal || data.scrollDelta.y != 0 ? data.scrollDelta.y : data.scrollDelta.x) * scrollSensitivity); }
  void LateUpdate() {
    if (bar == null || content == null) return;
    float c = content.rect.height; bar.size = c <= 0 ? 1 : Mathf.Clamp01(View / c); bar.Set(verticalNormalizedPosition, false);
  }
}
/// <summary>The handle's anchors show value and size along the direction; dragging the handle changes the value.</summary>
public class Scrollbar : Selectable, IBeginDragHandler, IDragHandler {
  public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
  public class ScrollEvent : UnityEvent<float> { }
  float v, s = .2f; RectTransform handle; Direction dir;
  public RectTransform handleRect { get => handle; set { handle = value; Show(); } }
  public Direction direction { get => dir; set { dir = value; Show(); } }
  public float size { get => s; set { s = Mathf.Clamp01(value); Show(); } }
  public float value { get => v; set => Set(value, true); }
  public ScrollEvent onValueChanged { get; set; } = new();
  int Axis => dir >= Direction.BottomToTop ? 1 : 0;
  bool Reversed => dir is Direction.RightToLeft or Direction.TopToBottom;
  internal void Set(float value, bool notify) { value = Mathf.Clamp01(value); if (value == v) return; v = value; Show(); if (notify) onValueChanged.Invoke(v); }
  void Show() {
    if (handle == null) return;
    float move = v * (1 - s), lo = Reversed ? 1 - move - s : move; Vector2 min = Vector2.zero, max = Vector2.one;
    if (Axis == 0) { min.x = lo; max.x = lo + s; } else { min.y = lo; max.y = lo + s; }
    handle.anchorMin = min; handle.anchorMax = max;
  }
  public void OnBeginDrag(PointerEventData eventData) { }
  public void OnDrag(PointerEventData eventData) {
    if (handle == null || !isActiveAndEnabled || !interactable || handle.parent is not RectTransform area) return;
    float room = (Axis == 0 ? area.rect.width : area.rect.height) * (1 - s), d = Axis == 0 ? eventData.delta.x : eventData.delta.y;
    if (room > 0) value += (Reversed ? -d : d) / room;
  }
}
public class RectMask2D : UIBehaviour { }
public class Outline : UIBehaviour { }
}
