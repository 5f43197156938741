// Stand-in for Unity's Transform and RectTransform: a parent/child tree that can be enumerated,
// with a position and facing for world objects and the rect values UI code sets. Nothing is laid
// out from them.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	public class Transform : Component, IEnumerable
	{
		readonly List<Transform> _children = new List<Transform>();

		public Transform parent { get; private set; }

		public Vector3 position;
		public Vector3 forward = new Vector3(0f, 0f, 1f);
		public Vector3 right = new Vector3(1f, 0f, 0f);

		public void SetParent(Transform newParent, bool worldPositionStays)
		{
			parent?._children.Remove(this);
			parent = newParent;
			newParent?._children.Add(this);
		}

		public bool IsChildOf(Transform ancestor)
		{
			for (Transform current = this; current != null; current = current.parent)
			{
				if (current == ancestor)
				{
					return true;
				}
			}
			return false;
		}

		// A copy, so a caller may destroy or move children while walking them.
		public IEnumerator GetEnumerator() => new List<Transform>(_children).GetEnumerator();
	}

	public class RectTransform : Transform
	{
		public Vector2 anchorMin;
		public Vector2 anchorMax;
		public Vector2 pivot;
		public Vector2 anchoredPosition;
		public Vector2 sizeDelta;
		public Vector2 offsetMin;
		public Vector2 offsetMax;
	}
}
