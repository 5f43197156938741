using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace LootVote.Ui
{
	/// <summary>
	/// Everything the mod draws over the game: a holder dropped into the HUD's canvas so it
	/// carries on scaling with the game's UI settings, and a column on the left that stacks
	/// the two cards it is currently showing.
	/// </summary>
	internal class LootVoteHud : MonoBehaviour
	{
		private const float _columnWidth = 420f;
		private const float _columnOffsetX = 24f;
		private const float _columnOffsetY = 40f;
		private const float _cardSpacing = 28f;

		/// <summary>
		/// There is one entry per live HUD, and the passthrough hook checks all of them.
		/// </summary>
		private static readonly List<LootVoteHud> _instances = new List<LootVoteHud>();

		// Stops a single key press counting for both cards of a split at once.
		private static int _skipKeyUsedFrame = -1;

		public static void Init()
		{
			// These hooks are static, so Init must run only once.
			On.RoR2.UI.HUD.Awake += OnHudAwake;
			On.RoR2.LocalUser.GetUIPassthrough += OnGetUiPassthrough;
		}

		/// <summary>
		/// A key combination as text, with the back quote key's name written as the
		/// character itself.
		/// </summary>
		public static string KeyHint(KeyboardShortcut shortcut)
		{
			// Every occurrence of the back quote key's name is replaced, including one among the
			// modifiers.
			string text = shortcut.ToString().Replace(KeyCode.BackQuote.ToString(), "`");
			return "<color=#" + ColorUtility.ToHtmlStringRGB(Color.white) + ">[" + text + "]</color>";
		}

		/// <summary>
		/// True once when the cards' skip key goes down, and at most once per frame.
		/// </summary>
		public static bool IsSkipKeyDown()
		{
			// Not while Ctrl and Alt are held together.
			bool control = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
			bool alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
			if (control && alt)
			{
				return false;
			}
			// This only blocks a second use once the first consumer calls MarkSkipKeyUsed in the
			// same frame.
			return _skipKeyUsedFrame != Time.frameCount && IsShortcutDown(LootVoteConfig.SkipVoteKey.Value);
		}

		public static void MarkSkipKeyUsed()
		{
			_skipKeyUsedFrame = Time.frameCount;
		}

		/// <summary>
		/// True once, on the frame a keyboard shortcut goes down while its modifiers are held.
		/// </summary>
		public static bool IsShortcutDown(KeyboardShortcut shortcut)
		{
			// A main key of None means the shortcut is unbound and never fires.
			if (shortcut.MainKey == KeyCode.None || !Input.GetKeyDown(shortcut.MainKey))
			{
				return false;
			}
			// Extra held keys are not checked, so holding more than the listed modifiers still
			// counts.
			foreach (KeyCode modifier in shortcut.Modifiers)
			{
				if (!Input.GetKey(modifier))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// True when the game isn't paused and no text field has focus, so a typed letter
		/// can't double as a shortcut.
		/// </summary>
		public static bool AcceptsKeys()
		{
			LocalUser user = LocalUserManager.GetFirstLocalUser();
			if (user == null || user.pauseScreenController)
			{
				return false;
			}
			MPEventSystem eventSystem = user.eventSystem;
			GameObject selected = eventSystem ? eventSystem.currentSelectedGameObject : null;
			// Only a TMP input field blocks keys. Any other selected object does not.
			return !selected || !selected.GetComponent<TMPro.TMP_InputField>();
		}

		/// <summary>
		/// Raised whenever the cursor is switched on or off.
		/// </summary>
		public event Action CursorChanged;

		public bool CursorShown
		{
			// False before Build has run.
			get { return _cursorOpener && _cursorOpener.activeSelf; }
		}

		private static void OnHudAwake(On.RoR2.UI.HUD.orig_Awake orig, HUD self)
		{
			// Runs first so the HUD's main container exists before the holder is parented to it.
			orig(self);

			// Built as the last child of the main container so it draws over the rest of the
			// HUD, and falls back to the HUD itself if there is no container.
			Transform parent = self.mainContainer ? self.mainContainer.transform : self.transform;
			RectTransform holder = UiFactory.Create("LootVote", parent);
			UiFactory.Stretch(holder);
			holder.gameObject.AddComponent<LootVoteHud>().Build(holder);
		}

		/// <summary>
		/// While the cursor is up the game stops input from moving the character. While the
		/// pointer is over a card, movement is let through, unless the game already has a
		/// passthrough, is paused, or something holds the keyboard focus.
		/// </summary>
		private static UIInputPassthrough OnGetUiPassthrough(On.RoR2.LocalUser.orig_GetUIPassthrough orig, LocalUser self)
		{
			UIInputPassthrough result = orig(self);
			// The game's own passthrough, or a pause, always takes precedence.
			if (result || self.pauseScreenController)
			{
				return result;
			}
			GameObject selected = self.eventSystem ? self.eventSystem.currentSelectedGameObject : null;
			if (selected)
			{
				// A selected object has the keyboard, so the keys stay with it.
				return result;
			}
			foreach (LootVoteHud instance in _instances)
			{
				if (instance.IsPointerOverCard())
				{
					// This passthrough lets only movement through, never other actions.
					return instance._movementPassthrough;
				}
			}
			return result;
		}

		private RectTransform _column;
		private GameObject _cursorOpener;
		private UIInputPassthrough _movementPassthrough;
		private readonly List<CardHoverTracker> _hoverTrackers = new List<CardHoverTracker>();

		private void Build(RectTransform holder)
		{
			// The game counts these to decide whether input should go to the UI instead of
			// the character, so it has to exist even if it is never switched on.
			RectTransform openerRect = UiFactory.Create("CursorOpener", holder);
			openerRect.gameObject.SetActive(false);
			openerRect.gameObject.AddComponent<CursorOpener>();
			_cursorOpener = openerRect.gameObject;

			_column = UiFactory.Create("Column", holder);
			_column.anchorMin = new Vector2(0f, 0.5f);
			_column.anchorMax = new Vector2(0f, 0.5f);
			_column.pivot = new Vector2(0f, 0.5f);
			// Anchored and pivoted at the left middle of the holder: 24 to the right of its left
			// edge and 40 above its vertical centre.
			_column.anchoredPosition = new Vector2(_columnOffsetX, _columnOffsetY);
			_column.sizeDelta = new Vector2(_columnWidth, 0f);

			// Its own canvas and raycaster so the cards can be clicked.
			_column.gameObject.AddComponent<Canvas>();
			_column.gameObject.AddComponent<GraphicRaycaster>();
			UiFactory.Vertical(_column, _cardSpacing);
			// Height comes from the content, so the width of 420 set above is the only fixed size.
			_column.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

			_movementPassthrough = _column.gameObject.AddComponent<UIInputPassthrough>();
			_movementPassthrough.OnlyAllowMovement = true;

			// Cards stack in the order they are created, so the vote card sits above the split
			// card.
			VoteCard.Create(this, _column);
			SplitCard.Create(this, _column);
			// Added only after the cards exist, so the hook never checks a half-built instance.
			_instances.Add(this);
		}

		private void Update()
		{
			// The cursor is only useful while there is something to click, and closing it is
			// what hands control back to the player for the rest of the run.
			if (!VoteClientState.Active && !SplitClientState.Active)
			{
				// Cheap to call every frame, because SetCursorShown returns at once when nothing
				// changes.
				SetCursorShown(false);
				return;
			}

			// The open key toggles the cursor, but not while typing or paused.
			if (IsShortcutDown(LootVoteConfig.OpenVoteKey.Value) && AcceptsKeys())
			{
				SetCursorShown(!CursorShown);
			}
		}

		private void OnDestroy()
		{
			// Keeps the static list from holding a HUD that has been destroyed.
			_instances.Remove(this);
		}

		public void RegisterHoverTracker(CardHoverTracker tracker)
		{
			_hoverTrackers.Add(tracker);
		}

		public void SetCursorShown(bool shown)
		{
			// The event fires only on a real change.
			if (CursorShown == shown)
			{
				return;
			}
			_cursorOpener.SetActive(shown);
			if (!shown)
			{
				// A card left selected would keep the keyboard, and the passthrough hook then
				// withholds movement.
				ClearSelection();
			}
			// Raised after the opener has changed, so handlers read the new CursorShown.
			CursorChanged?.Invoke();
		}

		private bool IsPointerOverCard()
		{
			foreach (CardHoverTracker tracker in _hoverTrackers)
			{
				if (tracker && tracker.IsPointerOver)
				{
					return true;
				}
			}
			return false;
		}

		// Takes the keyboard focus away from the cards when the cursor closes.
		private void ClearSelection()
		{
			LocalUser user = LocalUserManager.GetFirstLocalUser();
			MPEventSystem eventSystem = user?.eventSystem;
			GameObject selected = eventSystem ? eventSystem.currentSelectedGameObject : null;
			// Only a selection inside this column is cleared. Focus elsewhere is left alone.
			if (selected && selected.transform.IsChildOf(_column))
			{
				eventSystem.SetSelectedGameObject(null);
			}
		}
	}
}
