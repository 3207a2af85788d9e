// Stand-in for Unity's UI, events and event system: components keep their state and fire their events; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine {
public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
}

namespace UnityEngine.Events {
public delegate void UnityAction();
public delegate void UnityAction<T0>(T0 arg0);
public class UnityEvent {
  readonly List<UnityAction> calls = new();
  public void AddListener(UnityAction call) => calls.Add(call);
  public void RemoveListener(UnityAction call) => calls.Remove(call);
  public void RemoveAllListeners() => calls.Clear();
  public void Invoke() { foreach (var c in calls.ToArray()) c(); }
}
public class UnityEvent<T0> {
  readonly List<UnityAction<T0>> calls = new();
  public void AddListener(UnityAction<T0> call) => calls.Add(call);
  public void RemoveListener(UnityAction<T0> call) => calls.Remove(call);
  public void RemoveAllListeners() => calls.Clear();
  public void Invoke(T0 arg0) { foreach (var c in calls.ToArray()) c(arg0); }
}
}

namespace UnityEngine.EventSystems {
public class UIBehaviour : MonoBehaviour { }
/// <summary>The first enabled event system becomes current; it tracks the selected object.</summary>
public class EventSystem : UIBehaviour {
  public static EventSystem current { get; set; }
  public GameObject currentSelectedGameObject { get; private set; }
  public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
  void OnEnable() { if (current == null) current = this; }
  void OnDisable() { if (current == this) current = null; }
}
}

namespace UnityEngine.UI {
public class Graphic : EventSystems.UIBehaviour {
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
public class Selectable : EventSystems.UIBehaviour {
  public bool interactable { get; set; } = true;
  public Graphic targetGraphic { get; set; }
}
public class Button : Selectable {
  public class ButtonClickedEvent : UnityEvent { }
  public ButtonClickedEvent onClick { get; set; } = new();
}
/// <summary>Setting text shows it in textComponent and fires onValueChanged when it changes.</summary>
public class InputField : Selectable {
  public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
  public class OnChangeEvent : UnityEvent<string> { }
  string value = "";
  public LineType lineType { get; set; }
  public Text textComponent { get; set; }
  public Graphic placeholder { get; set; }
  public OnChangeEvent onValueChanged { get; set; } = new();
  public string text {
    get => value;
    set {
      value ??= ""; if (lineType == LineType.SingleLine) value = value.Replace("\n", "").Replace("\r", "");
      if (value == this.value) return;
      this.value = value; if (textComponent != null) textComponent.text = value;
      onValueChanged.Invoke(value);
    }
  }
}
/// <summary>The content's anchored position drives the normalized position, as with top-anchored content.</summary>
public class ScrollRect : EventSystems.UIBehaviour {
  public enum MovementType { Unrestricted, Elastic, Clamped }
  public RectTransform content { get; set; }
  public RectTransform viewport { get; set; }
  public bool horizontal { get; set; } = true;
  public bool vertical { get; set; } = true;
  public bool inertia { get; set; } = true;
  public float scrollSensitivity { get; set; } = 1;
  public MovementType movementType { get; set; } = MovementType.Elastic;
  float Hidden => content.rect.height - (viewport ?? (RectTransform)transform).rect.height;
  public float verticalNormalizedPosition {
    get => content == null ? 0 : Hidden == 0 ? (content.anchoredPosition.y < 0 ? 1 : 0) : 1 - content.anchoredPosition.y / Hidden;
    set {
      if (content == null) return;
      float y = (1 - value) * Hidden; if (movementType == MovementType.Clamped) y = Mathf.Clamp(y, 0, Math.Max(0, Hidden));
      content.anchoredPosition = new Vector2(content.anchoredPosition.x, y);
    }
  }
}
public class RectMask2D : EventSystems.UIBehaviour { }
public class Outline : EventSystems.UIBehaviour {
  public Color effectColor { get; set; } = new(0, 0, 0, .5f);
  public Vector2 effectDistance { get; set; } = new(1, -1);
}
}
