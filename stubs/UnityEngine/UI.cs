// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.Events, UnityEngine.EventSystems, Canvas):
// the components only hold their values, buttons keep their listeners, and the event system keeps
// the selected object. There is no layout and no drawing. Point and Click are the stand-in's own
// host side: the pointer moving onto an object, and a click on it.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
	public class Canvas : Behaviour
	{
	}
}

namespace UnityEngine.Events
{
	public delegate void UnityAction();

	public class UnityEvent
	{
		readonly List<UnityAction> _listeners = new List<UnityAction>();

		public void AddListener(UnityAction call) => _listeners.Add(call);

		public void Invoke() => _listeners.ToList().ForEach(listener => listener());
	}
}

namespace UnityEngine.EventSystems
{
	public class PointerEventData
	{
		public GameObject pointerEnter;
	}

	public interface IPointerEnterHandler
	{
		void OnPointerEnter(PointerEventData eventData);
	}

	public interface IPointerExitHandler
	{
		void OnPointerExit(PointerEventData eventData);
	}

	public class UIBehaviour : MonoBehaviour
	{
	}

	public class EventSystem : UIBehaviour
	{
		GameObject _pointerOver;

		public GameObject currentSelectedGameObject { get; private set; }

		public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;

		// The stand-in's own: the object under the pointer, or null.
		public GameObject pointerOver => _pointerOver ? _pointerOver : null;

		// The stand-in's own: the pointer moves onto target (null: onto nothing). The objects it
		// left hear OnPointerExit and the ones it entered OnPointerEnter, parents included.
		public void Point(GameObject target)
		{
			List<GameObject> before = Ancestry(pointerOver), after = Ancestry(target);
			var eventData = new PointerEventData { pointerEnter = target };
			foreach (GameObject left in before.Except(after))
			{
				left.GetComponentsOf<IPointerExitHandler>().ForEach(handler => handler.OnPointerExit(eventData));
			}
			foreach (GameObject entered in after.Except(before))
			{
				entered.GetComponentsOf<IPointerEnterHandler>().ForEach(handler => handler.OnPointerEnter(eventData));
			}
			_pointerOver = target;
		}

		// The stand-in's own: a click on a button that can be used selects it, then runs it. As in
		// Unity, a button that can't be used takes no selection; the old one is dropped.
		public void Click(GameObject target)
		{
			UI.Button button = target.GetComponent<UI.Button>();
			bool usable = button && button.interactable && target.activeInHierarchy;
			SetSelectedGameObject(usable ? target : null);
			if (usable)
			{
				button.onClick.Invoke();
			}
		}

		static List<GameObject> Ancestry(GameObject target)
		{
			var objects = new List<GameObject>();
			for (Transform current = target ? target.transform : null; current; current = current.parent)
			{
				objects.Add(current.gameObject);
			}
			return objects;
		}
	}

	public static class GameObjectExtensions
	{
		// The stand-in's own: every live component of a type on an object.
		public static List<T> GetComponentsOf<T>(this GameObject gameObject) => gameObject.components.Where(c => c).OfType<T>().ToList();
	}
}

namespace UnityEngine.UI
{
	public class Graphic : UIBehaviour
	{
		public Color color = Color.white;
		public bool raycastTarget = true;

		public RectTransform rectTransform => (RectTransform)transform;
	}

	public class Image : Graphic
	{
		public Sprite sprite;
		public bool preserveAspect;
	}

	public class RawImage : Graphic
	{
		public Texture texture;
	}

	public class Outline : UIBehaviour
	{
		public Color effectColor;
		public Vector2 effectDistance;
	}

	public class LayoutElement : UIBehaviour
	{
		public float minWidth = -1f, minHeight = -1f;
		public float preferredWidth = -1f, preferredHeight = -1f;
		public float flexibleWidth = -1f;
		public bool ignoreLayout;
	}

	public class LayoutGroup : UIBehaviour
	{
		public RectOffset padding = new RectOffset();
		public TextAnchor childAlignment;
	}

	public class HorizontalOrVerticalLayoutGroup : LayoutGroup
	{
		public float spacing;
		public bool childControlWidth, childControlHeight;
		public bool childForceExpandWidth, childForceExpandHeight;
	}

	public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
	{
	}

	public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
	{
	}

	public class GridLayoutGroup : LayoutGroup
	{
		public enum Constraint { Flexible, FixedColumnCount }

		public Vector2 cellSize;
		public Vector2 spacing;
		public Constraint constraint;
		public int constraintCount;
	}

	public class ContentSizeFitter : UIBehaviour
	{
		public enum FitMode { Unconstrained, PreferredSize }

		public FitMode verticalFit;
	}

	public class GraphicRaycaster : UIBehaviour
	{
	}

	public struct ColorBlock
	{
		public Color normalColor, highlightedColor, pressedColor, disabledColor;
		public float colorMultiplier;
	}

	public class Selectable : UIBehaviour
	{
		public bool interactable = true;
		public Graphic targetGraphic;
		public ColorBlock colors;
	}

	public class Button : Selectable
	{
		public class ButtonClickedEvent : UnityEvent
		{
		}

		public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
	}
}
