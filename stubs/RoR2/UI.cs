// Stand-in for the game's UI (RoR2.UI): the HUD, whose Awake creates mainContainer, the chat box
// that sends what was typed, its buttons, texts and event system, the cursor opener and the input
// passthrough. Screen and ChatBox.Type are the stand-in's own host side.
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RoR2.UI
{
	public class HGTextMeshProUGUI : TextMeshProUGUI
	{
	}

	public class MPButton : Button
	{
		public bool allowAllEventSystems;
	}

	public class MPEventSystem : EventSystem
	{
	}

	public class UIInputPassthrough : MonoBehaviour
	{
		public bool OnlyAllowMovement;
	}

	// While any is active, the cursor is shown.
	public class CursorOpener : MonoBehaviour
	{
		public static bool anyOpen => EngineHost.FindAll<CursorOpener>().Any(opener => opener.enabled && opener.gameObject.activeInHierarchy);
	}

	public class PauseScreenController : MonoBehaviour
	{
	}

	public class HUD : MonoBehaviour
	{
		public GameObject mainContainer;

		void Awake() => On.RoR2.UI.HUD.ChainAwake(self =>
		{
			self.mainContainer = new GameObject("MainContainer", typeof(RectTransform));
			self.mainContainer.transform.SetParent(self.transform, false);
		})(this);

		#region Stand-in host side
		// What the local player sees: the active texts and buttons, in order, without rich text.
		// A row (a horizontal layout) is one line; a button shows as [its label].
		public List<string> Screen()
		{
			var lines = new List<string>();
			Walk(transform, lines);
			return lines;
		}

		static void Walk(Transform node, List<string> lines)
		{
			if (!node.gameObject.activeSelf)
			{
				return;
			}
			if (node.GetComponent<HorizontalLayoutGroup>() || node.GetComponent<Button>())
			{
				string line = string.Join("  ", Parts(node));
				if (line.Length > 0)
				{
					lines.Add(line);
				}
				return;
			}
			lines.AddRange(Parts(node, only: true));
			foreach (Transform child in node)
			{
				Walk(child, lines);
			}
		}

		// The texts and buttons of a node and, unless only it is wanted, everything under it.
		static List<string> Parts(Transform node, bool only = false)
		{
			var parts = new List<string>();
			if (!node.gameObject.activeSelf)
			{
				return parts;
			}
			Button button = node.GetComponent<Button>();
			if (button)
			{
				string label = string.Join(" ", node.Cast<Transform>().SelectMany(child => Parts(child)));
				parts.Add($"[{(label.Length > 0 ? label : node.name)}{(button.interactable ? "" : " (disabled)")}]");
				return parts;
			}
			TMP_Text text = node.GetComponent<TMP_Text>();
			if (text && text.enabled && Chat.PlainText(text.text).Trim().Length > 0)
			{
				parts.Add(Chat.PlainText(text.text).Trim());
			}
			if (!only)
			{
				foreach (Transform child in node)
				{
					parts.AddRange(Parts(child));
				}
			}
			return parts;
		}

		// The buttons on screen whose label or object name is this, in screen order.
		public List<Button> FindButtons(string label) => GetComponentsInTree<Button>(transform)
			.Where(button => button.gameObject.activeInHierarchy
				&& (button.name == label || string.Join(" ", button.transform.Cast<Transform>().SelectMany(child => Parts(child))) == label))
			.ToList();

		static IEnumerable<T> GetComponentsInTree<T>(Transform node) =>
			node.gameObject.GetComponentsOf<T>().Concat(node.Cast<Transform>().SelectMany(GetComponentsInTree<T>));
		#endregion
	}

	public class ChatBox : MonoBehaviour
	{
		public TMP_InputField inputField;

		// Sends what is left in the field as the local player's chat line, then empties it.
		public void SubmitChat() => On.RoR2.UI.ChatBox.ChainSubmitChat(self =>
		{
			string text = self.inputField.text.Trim();
			NetworkUser user = LocalUserManager.GetFirstLocalUser().currentNetworkUser;
			if (text.Length > 0)
			{
				Chat.Print($"{(user ? user.userName : "You")}: {text}");
			}
			self.inputField.text = "";
		})(this);

		#region Stand-in host side
		static ChatBox _instance;

		// The local player types a line into the chat box and submits it.
		public static void Type(string text)
		{
			if (!_instance)
			{
				var gameObject = new GameObject("ChatBox");
				_instance = gameObject.AddComponent<ChatBox>();
				_instance.inputField = gameObject.AddComponent<TMP_InputField>();
			}
			_instance.inputField.text = text;
			_instance.SubmitChat();
		}
		#endregion
	}
}
