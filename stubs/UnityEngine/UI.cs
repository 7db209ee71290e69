// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.EventSystems, UnityEngine.Events, TMPro), RectTransform layout
// and keyboard/mouse input. Components keep their values; a Button's onClick runs its listeners.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine {
  public enum KeyCode { None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, LeftShift = 304, LeftControl = 306, LeftAlt = 308, Mouse0 = 323, Mouse1, Mouse2 }

  public static class Input {
    internal static readonly HashSet<KeyCode> down = new(), held = new();
    /// Only the stand-in has this: presses a key for the next frame (down during that frame, then released).
    public static void Press(KeyCode key) { down.Add(key); held.Add(key); }
    internal static void Release() { down.Clear(); held.Clear(); }
    public static bool GetKeyDown(KeyCode key) => down.Contains(key);
    public static bool GetKey(KeyCode key) => held.Contains(key);
    public static bool GetMouseButton(int button) => held.Contains(KeyCode.Mouse0 + button);
  }

  public sealed class RectTransform : Transform {
    public Vector2 anchorMin = new(.5f, .5f), anchorMax = new(.5f, .5f), pivot = new(.5f, .5f), anchoredPosition, sizeDelta = new(100, 100);
    public Vector2 offsetMin {
      get => anchoredPosition - sizeDelta * pivot;
      set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += d * (Vector2.one - pivot); }
    }
    public Vector2 offsetMax {
      get => anchoredPosition + sizeDelta * (Vector2.one - pivot);
      set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += d * pivot; }
    }
    Rect Parent => parentT is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);
    public Rect rect {
      get { var p = Parent; float w = p.width * (anchorMax.x - anchorMin.x) + sizeDelta.x, h = p.height * (anchorMax.y - anchorMin.y) + sizeDelta.y; return new Rect(-pivot.x * w, -pivot.y * h, w, h); }
    }
    /// Screen position of the pivot, from the root canvas (lower left at 0,0) down through anchors and offsets.
    internal Vector2 PivotOnScreen() {
      if (parentT is not RectTransform p) return new Vector2(rect.width * pivot.x, rect.height * pivot.y) + anchoredPosition;
      var origin = p.PivotOnScreen() + new Vector2(p.rect.x, p.rect.y) * p.lossyScale;
      var size = new Vector2(p.rect.width, p.rect.height) * p.lossyScale;
      var lo = origin + size * anchorMin; var hi = origin + size * anchorMax;
      return lo + (hi - lo) * pivot + anchoredPosition * p.lossyScale;
    }
  }

  public static class RectTransformUtility {
    public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint) {
      // The camera argument is ignored, rotation is not taken into account and the result is
      // always true. Unity instead projects the screen point through the camera when one is given,
      // and returns false when that ray misses the rectangle's plane.
      var s = rect.lossyScale; var d = screenPoint - rect.PivotOnScreen(); localPoint = new Vector2(d.x / s.x, d.y / s.y); return true;
    }
  }
}

namespace UnityEngine.Events {
  public delegate void UnityAction();
  public class UnityEvent {
    readonly List<UnityAction> listeners = new();
    public void AddListener(UnityAction call) => listeners.Add(call);
    public void Invoke() { foreach (var l in listeners.ToArray()) l(); }
  }
}

namespace UnityEngine.EventSystems {
  public class PointerEventData { public Vector2 position; public Camera pressEventCamera; }
  public interface IBeginDragHandler { void OnBeginDrag(PointerEventData eventData); }
  public interface IDragHandler { void OnDrag(PointerEventData eventData); }
  public interface IEndDragHandler { void OnEndDrag(PointerEventData eventData); }
}

namespace UnityEngine.UI {
  public class Graphic : Behaviour {
    static Material ui;
    Material own;
    public Color color = Color.white;
    public bool raycastTarget = true;
    public Material defaultMaterial => ui ? ui : ui = new Material(Shader.Find("UI/Default")) { name = "Default UI Material" };
    public Material material { get => own ? own : defaultMaterial; set => own = value; }
    public RectTransform rectTransform => transform as RectTransform;
  }
  public class Image : Graphic {
    public enum Type { Simple, Sliced, Tiled, Filled }
    public Sprite sprite;
    public Type type;
    public float pixelsPerUnitMultiplier = 1;
  }
  public class RawImage : Graphic { public Texture texture; }
  public class Text : Graphic {
    public string text = "";
    public int fontSize = 14, resizeTextMinSize = 10, resizeTextMaxSize = 40;
    public bool resizeTextForBestFit;
  }
  public class Selectable : Behaviour { public bool interactable = true; }
  public class Button : Selectable, ICloneState {
    public class ButtonClickedEvent : Events.UnityEvent { }
    public ButtonClickedEvent onClick { get; private set; } = new();
    void ICloneState.CloneState() => onClick = new();
  }
  public class RectMask2D : Behaviour { }
  public class GraphicRaycaster : Behaviour { }
  public class ScrollRect : Behaviour {
    public enum MovementType { Unrestricted, Elastic, Clamped }
    public bool horizontal = true, vertical = true;
    public RectTransform viewport, content;
    public MovementType movementType = MovementType.Elastic;
    public float scrollSensitivity = 1;
    float position = 1;
    /// <summary>
    /// This stub only stores the value and clamps it to 0..1, so setting it does not move the
    /// content. In Unity the value is computed from where the content sits in the viewport, and
    /// setting it moves the content.
    /// </summary>
    public float verticalNormalizedPosition { get => position; set => position = Mathf.Clamp01(value); }
  }
  /// <summary>
  /// These layout components only hold their settings and arrange no children. Unity's layout
  /// groups size and place their children.
  /// </summary>
  public abstract class HorizontalOrVerticalLayoutGroup : Behaviour { public float spacing; public bool childControlWidth, childControlHeight, childForceExpandWidth = true, childForceExpandHeight = true; }
  public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
  public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
  public class LayoutElement : Behaviour { public float preferredWidth = -1, preferredHeight = -1, flexibleWidth = -1; }
  public class ContentSizeFitter : Behaviour { public enum FitMode { Unconstrained, MinSize, PreferredSize } public FitMode verticalFit; }
}

namespace TMPro {
  using UnityEngine;
  public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }
  public class TMP_FontAsset : Object { }
  public class TMP_Text : UnityEngine.UI.Graphic {
    public string text = "";
    public TMP_FontAsset font;
    public float fontSize = 36;
    public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
  }
  public class TextMeshProUGUI : TMP_Text { }
}
