using System.Collections.Generic;
using LootVote.Networking;
using RoR2;
using RoR2.ContentManagement;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace LootVote.Ui
{
	/// <summary>
	/// The shared anatomy of both cards:
	/// ┌────────────────────────────┐
	/// │ Main        ← panel, with a border │
	/// │  [portrait]  Name ← item counts ← button row │
	/// └────────────────────────────┘
	/// Everything lives in one place instead of being repeated per card.
	/// </summary>
	internal static class CardParts
	{
		public static readonly Color BackgroundColor = new Color(0.07f, 0.08f, 0.11f, 0.94f);
		public static readonly Color BorderColor = new Color(1f, 1f, 1f, 0.18f);
		public static readonly Color AccentColor = new Color(0.95f, 0.77f, 0.30f);
		public static readonly Color DividerColor = new Color(1f, 1f, 1f, 0.35f);
		public static readonly Color SubtleTextColor = new Color(0.68f, 0.70f, 0.74f);
		public static readonly Color ButtonColor = new Color(0.24f, 0.26f, 0.31f);
		public static readonly Color SelectedButtonColor = new Color(0.36f, 0.31f, 0.18f);
		public static readonly Color ForceEndColor = new Color(0.55f, 0.18f, 0.16f);
		public static readonly Color DoneColor = new Color(0.50f, 0.82f, 0.50f);
		public static readonly Color WarningColor = new Color(0.88f, 0.48f, 0.42f);
		// Tint for a portrait that has no texture to show.
		private static readonly Color _missingPortraitColor = new Color(1f, 1f, 1f, 0.15f);

		public const float PanelSpacing = 6f;
		public const float ButtonHeight = 28f;

		/// <summary>
		/// The panel that wraps an entire card, sized by its content. Its hover tracker is
		/// what lets the HUD know the pointer is over a card.
		/// This returns the panel and gives back its border too.
		/// </summary>
		public static Image CreatePanel(Transform parent, LootVoteHud hud, out Outline border)
		{
			Image panelImage = UiFactory.Image(parent, "Main", BackgroundColor);
			// The HUD lets movement through only while one of its registered trackers reports the
			// pointer over a card.
			hud.RegisterHoverTracker(panelImage.gameObject.AddComponent<CardHoverTracker>());

			// Handed back through the out parameter so the caller can hold on to the panel's
			// border.
			border = panelImage.gameObject.AddComponent<Outline>();
			border.effectColor = BorderColor;
			// Outline draws the panel's shape shifted by 2 units each way, which gives a 2-unit
			// rim.
			border.effectDistance = new Vector2(2f, -2f);

			// Padding is 12 on the left, right and top, and 10 at the bottom.
			UiFactory.Vertical(panelImage, PanelSpacing, new RectOffset(12, 12, 12, 10));
			return panelImage;
		}

		/// <summary>
		/// A thin line that separates parts of a card.
		/// </summary>
		public static GameObject CreateDivider(Transform parent)
		{
			Image divider = UiFactory.Image(parent, "Divider", DividerColor);
			UiFactory.Layout(divider, -1f, 2f, -1f);
			return divider.gameObject;
		}

		/// <summary>
		/// A candidate's portrait: their survivor's icon, or their Steam avatar when that is
		/// turned on.
		/// </summary>
		public static RawImage CreatePortrait(Transform parent, VoteCandidate candidate, float size)
		{
			RawImage portrait = UiFactory.Create("Portrait", parent).gameObject.AddComponent<RawImage>();
			// Off so the portrait never becomes the target of a raycast in place of the card
			// behind it.
			portrait.raycastTarget = false;

			// If the body index has no prefab, the body is null and the texture stays empty.
			CharacterBody body = BodyCatalog.GetBodyPrefabBodyComponent((BodyIndex)candidate.BodyIndex);
			portrait.texture = body ? body.portraitIcon : null;

			// If not filled this will just be left with the Character's portrait
			if (LootVoteConfig.UseSteamAvatars.Value)
			{
				Avatars.Show(portrait, candidate.UserNetId);
			}

			// The tint is decided once, from whatever texture is set at this point.
			portrait.color = portrait.texture ? Color.white : _missingPortraitColor;
			UiFactory.Layout(portrait, size, size);
			return portrait;
		}

		/// <summary>
		/// The candidate's name, with their item counts below it when the player has that
		/// turned on.
		/// </summary>
		public static void CreateNameBlock(Transform row, string label, float fontSize, VoteCandidate candidate, PickupIndex focusPickup)
		{
			// The holder stretches to take whatever width the row has left after the
			// portrait and buttons, which is what pushes the buttons to the far side.
			RectTransform block = UiFactory.Create("NameBlock", row);
			UiFactory.Vertical(block, 0f).childAlignment = TextAnchor.MiddleLeft;
			UiFactory.Layout(block, -1f, -1f, 1f);

			HGTextMeshProUGUI nameText = UiFactory.Text(block, "Name", fontSize, Color.white, TextAlignmentOptions.Left);
			// Kept to one line and cut with an ellipsis, so a long name can't make the row taller.
			nameText.enableWordWrapping = false;
			nameText.overflowMode = TextOverflowModes.Ellipsis;
			nameText.text = label;

			if (LootVoteConfig.ShowItemCounts.Value)
			{
				HGTextMeshProUGUI counts = UiFactory.Text(block, "ItemCounts", 12f, Color.white, TextAlignmentOptions.Left);
				counts.enableWordWrapping = false;
				// Track fills the label straight away and rewrites it whenever this candidate's
				// inventory changes.
				ItemCounts.Track(counts, candidate.UserNetId, focusPickup);
			}
		}

		/// <summary>
		/// A button with its label centred on it.
		/// </summary>
		public static Image CreateTextButton(Transform parent, string label, Color color, UnityAction onClick)
		{
			Image button = UiFactory.Image(parent, label, color);
			UiFactory.Layout(button, -1f, ButtonHeight);
			UiFactory.Button(button.gameObject, button, onClick);

			HGTextMeshProUGUI text = UiFactory.Text(button.transform, "Text", 15f, Color.white, TextAlignmentOptions.Center);
			text.text = label;
			text.enableWordWrapping = false;
			text.overflowMode = TextOverflowModes.Ellipsis;
			// Inset by 4 so the label never touches the button's edges.
			UiFactory.Stretch(text.rectTransform, 4f);
			return button;
		}

		/// <summary>
		/// What every row says about a candidate: the name, with the right notes after it. A
		/// struck-through name is greyed out and a declined one is red instead.
		/// </summary>
		public static string NameWithTags(string name, List<string> tags, bool struckThrough = false, bool declined = false)
		{
			// Escaped first, so a player name can't add its own rich text tags to the markup added
			// below.
			string escaped = Util.EscapeRichTextForTextMeshPro(name);
			// A declined name is shown in red even if it is also struck through.
			if (declined)
			{
				escaped = Colored(escaped, WarningColor);
			}
			else if (struckThrough)
			{
				escaped = "<s><color=#8a8f98>" + escaped + "</color></s>";
			}
			// Tags must not be null. An empty list leaves the name without brackets.
			if (tags.Count > 0)
			{
				escaped = escaped + " <size=75%><color=#aab0bb>(" + string.Join(", ", tags) + ")</color></size>";
			}
			return escaped;
		}

		/// <summary>
		/// Colours a piece of card text with a rich text tag.
		/// </summary>
		public static string Colored(string text, Color color)
		{
			// Alpha is dropped. For example, WarningColor gives "<color=#E07A6B>", because 0.88,
			// 0.48 and 0.42 times 255 round to 224, 122 and 107.
			return "<color=#" + ColorUtility.ToHtmlStringRGB(color) + ">" + text + "</color>";
		}

		/// <summary>
		/// True when the candidate is the local player.
		/// </summary>
		public static bool IsMe(VoteCandidate candidate)
		{
			// With no local user, or no network user yet, this is false.
			NetworkUser local = LocalUserManager.GetFirstLocalUser()?.currentNetworkUser;
			return local && candidate.UserNetId == local.netId;
		}

		/// <summary>
		/// Puts a pickup's icon into an image no matter when it arrives. The icon can be sat
		/// there straight away, or it can have to be streamed in, in which case it is set
		/// once it lands. Hands the reference back for someone to keep alive.
		/// </summary>
		public static AssetOrDirectReference<Sprite> ShowPickupIcon(Image image, PickupDef pickupDef)
		{
			if (pickupDef.iconSprite)
			{
				image.sprite = pickupDef.iconSprite;
				// Null means the sprite was set directly and there is nothing to keep alive.
				return null;
			}

			AssetOrDirectReference<Sprite> icon = pickupDef.GetIconAODR(true, sprite =>
			{
				// The image can be destroyed before a streamed sprite lands.
				if (image)
				{
					image.sprite = sprite;
				}
			}, null);
			// Handles a sprite that is already loaded when the call returns.
			if (icon != null && icon.IsLoaded())
			{
				image.sprite = icon.Result;
			}
			return icon;
		}
	}
}
