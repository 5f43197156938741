using System;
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
using Object = UnityEngine.Object;

namespace LootVote.Ui;

/// <summary>
/// The teleporter-drop card. Unlike the yes/no <see cref="VoteCard" /> there is no bar to race: every player
/// makes exactly one choice - take a share yourself, reject, or give your share to a specific player - and the
/// card lists how everyone is choosing. The host can end the split early with "Force end split".
/// </summary>
internal class SplitCard : MonoBehaviour
{
    /// <summary>
    /// Icon grid width: eight 40-px cells with 4-px gaps make 8 * 40 + 7 * 4 = 348 px per full row.
    /// </summary>
    private const float _itemIconSize = 40f;
    private const float _itemIconSpacing = 4f;
    private const int _itemIconsPerRow = 8;
    private const float _rowHeight = 40f;
    private const float _portraitSize = 28f;
    /// <summary>
    /// Give grid width: three 114-px buttons with 6-px gaps make 3 * 114 + 2 * 6 = 354 px per full
    /// row.
    /// </summary>
    private const float _giveButtonWidth = 114f;
    private const int _giveButtonsPerRow = 3;

    private static readonly Color _takingColor = new Color(0.50f, 0.82f, 0.50f);
    private static readonly Color _rejectedColor = new Color(0.88f, 0.48f, 0.42f);

    /// <summary>
    /// Sprite references held by the current icons. They are reset before the icons are rebuilt and
    /// when the card is destroyed.
    /// </summary>
    private readonly List<AssetOrDirectReference<Sprite>> _iconReferences = new List<AssetOrDirectReference<Sprite>>();

    private LootVoteHud _hud; // The on-screen layer; used to know when the cursor is being drawn
    private RectTransform _card; // The card's rect
    private HGTextMeshProUGUI _itemCount; // The "N items" line beside the title
    private RectTransform _itemIcons; // Grid the item icons are laid out in
    private RectTransform _playerRows; // Column holding one status row per candidate
    private Image _takeButton; // "Take my share"
    private Image _rejectButton; // "Reject"
    private HGTextMeshProUGUI _giveLabel; // "Give my share to:"
    private RectTransform _giveButtons; // Grid holding one give-button per other candidate
    private HGTextMeshProUGUI _footer; // The progress and key-hint line
    private GameObject _forceEndButton; // Server only: end the vote now
    private PickupIndex[] _shownPickups = Array.Empty<PickupIndex>(); // Pickups the icons above show
    private int _shownSplitId; // Split whose items the icons above show

    /// <summary>Creates the split card under the given column; it stays hidden while no split is active.</summary>
    internal static void Create(LootVoteHud hud, Transform column)
    {
        RectTransform card = UiFactory.Create("SplitCard", column);
        card.gameObject.AddComponent<SplitCard>().Build(hud, card);
    }

    /// <summary>The skip key takes this player's share, unless a yes/no vote this player votes in is running.</summary>
    private void Update()
    {
        // The skip key is shared with the yes/no vote. While this player votes there, the key
        // belongs to that vote. A spectator (index -1) has no share to take.
        bool iAmVoter = VoteClientState.Active && VoteClientState.AmVoter();
        if (!SplitClientState.Active || iAmVoter || SplitClientState.MyIndex() < 0 || !LootVoteHud.AcceptsKeys())
        {
            return;
        }

        if (LootVoteHud.IsSkipKeyDown())
        {
            LootVoteHud.MarkSkipKeyUsed();
            Choose(SplitChoice.Take, -1);
        }
    }

    private void OnDestroy()
    {
        // Changed is a static event and outlives the card. Left subscribed, it would keep calling
        // Refresh on a destroyed card.
        SplitClientState.Changed -= Refresh;
        // The Unity null check covers a hud that was destroyed before this card.
        if (_hud)
        {
            _hud.CursorChanged -= Refresh;
        }

        ReleaseIcons();
    }

    private void Build(LootVoteHud hud, RectTransform card)
    {
        _hud = hud;
        _card = card;
        UiFactory.Vertical(_card, 0f);

        Image panel = CardParts.CreatePanel(_card, hud, out _);
        BuildHeader(panel.transform);
        CardParts.CreateDivider(panel.transform);
        _playerRows = UiFactory.Create("Players", panel.transform);
        UiFactory.Vertical(_playerRows, 3f);
        CardParts.CreateDivider(panel.transform);
        BuildChoiceButtons(panel.transform);
        _footer = UiFactory.Text(panel.transform, "Footer", 14f, CardParts.SubtleTextColor, TextAlignmentOptions.MidlineLeft);
        // Built for everyone but shown only on the server; Refresh toggles it on every change.
        _forceEndButton = CardParts.CreateTextButton(panel.transform, "Force end split", CardParts.ForceEndColor,
            () => TeleporterSplitManager.ForceEnd()).gameObject;

        // Subscribe first, then refresh once, so the card starts hidden or filled to match the
        // current state.
        SplitClientState.Changed += Refresh;
        hud.CursorChanged += Refresh;
        Refresh();
    }

    private void BuildHeader(Transform parent)
    {
        // Fixed-size cells, eight across; more items wrap onto further rows.
        RectTransform title = UiFactory.Create("Title", parent);
        UiFactory.Horizontal(title, 8f);
        HGTextMeshProUGUI titleText = UiFactory.Text(title, "Text", 18f, Color.white, TextAlignmentOptions.MidlineLeft);
        titleText.text      = "TELEPORTER DROPS";
        titleText.fontStyle = FontStyles.Bold;
        UiFactory.Layout(titleText, flexibleWidth: 1f);
        _itemCount = UiFactory.Text(title, "Count", 14f, CardParts.SubtleTextColor, TextAlignmentOptions.MidlineRight);

        _itemIcons = UiFactory.Create("Items", parent);
        GridLayoutGroup layout = _itemIcons.gameObject.AddComponent<GridLayoutGroup>();
        layout.cellSize        = new Vector2(_itemIconSize, _itemIconSize);
        layout.spacing         = new Vector2(_itemIconSpacing, _itemIconSpacing);
        layout.constraint      = GridLayoutGroup.Constraint.FixedColumnCount;
        layout.constraintCount = _itemIconsPerRow;
    }

    private void BuildChoiceButtons(Transform parent)
    {
        // Take and reject side by side; the give buttons go in a grid below.
        RectTransform row = UiFactory.Create("Choices", parent);
        // This row opts back into force-expand. With flexibleWidth 1 on both buttons, take and
        // reject each get half the row.
        UiFactory.Horizontal(row, 8f).childForceExpandWidth = true;
        _takeButton   = CardParts.CreateTextButton(row, "Take my share", CardParts.ButtonColor,
            () => Choose(SplitChoice.Take, -1));
        _rejectButton = CardParts.CreateTextButton(row, "Reject", CardParts.ButtonColor,
            () => Choose(SplitChoice.Reject, -1));
        _takeButton.GetComponent<LayoutElement>().flexibleWidth   = 1f;
        _rejectButton.GetComponent<LayoutElement>().flexibleWidth = 1f;

        _giveLabel = UiFactory.Text(parent, "GiveLabel", 14f, CardParts.SubtleTextColor, TextAlignmentOptions.MidlineLeft);
        _giveLabel.text = "Give my share to:";
        _giveButtons    = UiFactory.Create("GiveButtons", parent);
        GridLayoutGroup layout = _giveButtons.gameObject.AddComponent<GridLayoutGroup>();
        layout.cellSize        = new Vector2(_giveButtonWidth, CardParts.ButtonHeight);
        layout.spacing         = new Vector2(6f, 6f);
        layout.constraint      = GridLayoutGroup.Constraint.FixedColumnCount;
        layout.constraintCount = _giveButtonsPerRow;
    }

    /// <summary>Records the choice. The cursor closes too, so the laid-out view isn't left covered by the menu.</summary>
    private void Choose(SplitChoice choice, int targetIndex)
    {
        SplitClientState.Choose(choice, targetIndex);
        _hud.SetCursorShown(false);
    }

    /// <summary>Rebuilds the card from the current split state. Runs whenever the split state or the cursor changes.</summary>
    private void Refresh()
    {
        if (!SplitClientState.Active)
        {
            _card.gameObject.SetActive(false);
            return;
        }

        _card.gameObject.SetActive(true);
        // Progress messages always bring a freshly built Pickups array, so a reference check would
        // never match. Contents are compared instead, and icons reload only when the split or its
        // items really change.
        if (SplitClientState.SplitId != _shownSplitId || !SamePickups(SplitClientState.Pickups, _shownPickups))
        {
            _shownSplitId = SplitClientState.SplitId;
            _shownPickups = SplitClientState.Pickups;
            ShowItems();
        }

        RebuildPlayerRows();
        RefreshChoiceButtons();
        _forceEndButton.SetActive(NetworkServer.active);
        _footer.text = FooterText();
    }

    private static bool SamePickups(PickupIndex[] a, PickupIndex[] b)
    {
        if (a.Length != b.Length)
        {
            return false;
        }

        for (int i = 0; i < a.Length; i++)
        {
            if (a[i] != b[i])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Draws one icon per dropped item plus the count line.</summary>
    private void ShowItems()
    {
        // References are reset before their images go. Object.Destroy runs at the end of the
        // frame, so old and new icons share the grid until then.
        ReleaseIcons();
        foreach (Transform child in _itemIcons)
        {
            Object.Destroy(child.gameObject);
        }

        PickupIndex[] pickups = SplitClientState.Pickups;
        // Zero pickups read "0 items"; only exactly one uses the singular.
        _itemCount.text = pickups.Length == 1 ? "1 item" : $"{pickups.Length} items";
        foreach (PickupIndex index in pickups)
        {
            Image icon = UiFactory.Image(_itemIcons, "Item", Color.white);
            icon.preserveAspect = true;
            PickupDef def = PickupCatalog.GetPickupDef(index);
            // A pickup the catalog has no def for still gets a cell, a plain white square, so the
            // cells stay one per pickup.
            if (def != null)
            {
                AssetOrDirectReference<Sprite> spriteReference = CardParts.ShowPickupIcon(icon, def);
                // Only references actually returned are kept for release.
                if (spriteReference != null)
                {
                    _iconReferences.Add(spriteReference);
                }
            }
        }
    }

    private void ReleaseIcons()
    {
        foreach (AssetOrDirectReference<Sprite> reference in _iconReferences)
        {
            reference.Reset();
        }

        // Emptied so a later release never resets the same reference twice.
        _iconReferences.Clear();
    }

    /// <summary>One row per candidate: portrait, name, and the current choice in words. Rebuilt on every change.</summary>
    private void RebuildPlayerRows()
    {
        // Rows are rebuilt on every change; the destroyed ones linger until the end of the frame.
        foreach (Transform child in _playerRows)
        {
            Object.Destroy(child.gameObject);
        }

        VoteCandidate[] candidates = SplitClientState.Candidates;
        for (int i = 0; i < candidates.Length; i++)
        {
            RectTransform row = UiFactory.Create("Row" + i, _playerRows);
            UiFactory.Horizontal(row, 8f, new RectOffset(6, 6, 2, 2));
            UiFactory.Layout(row, preferredHeight: _rowHeight);
            CardParts.CreatePortrait(row, candidates[i], _portraitSize);
            CardParts.CreateNameBlock(row, RowLabel(i), 15f, candidates[i], PickupIndex.none);
            HGTextMeshProUGUI status = UiFactory.Text(row, "Status", 14f, Color.white, TextAlignmentOptions.MidlineRight);
            // Kept on one line so a long "giving to ..." status doesn't wrap inside the 40-px row.
            status.enableWordWrapping = false;
            status.text = StatusText(i);
        }
    }

    private static string RowLabel(int candidateIndex)
    {
        VoteCandidate candidate = SplitClientState.Candidates[candidateIndex];
        var tags      = new List<string>();
        if (CardParts.IsMe(candidate))
        {
            tags.Add("you");
        }

        // YellowsWon is indexed with the same index as Candidates, so both arrays must have the
        // same length.
        int won = SplitClientState.YellowsWon[candidateIndex];
        if (won > 0)
        {
            tags.Add(won == 1 ? "won a yellow" : $"won {won} yellows");
        }

        return CardParts.NameWithTags(candidate.Name, tags, false, false);
    }

    private static string StatusText(int candidateIndex)
    {
        switch (SplitClientState.Choices[candidateIndex])
        {
            case SplitChoice.Take:
                return Colored("taking share", _takingColor);
            case SplitChoice.Reject:
                return Colored("rejected", _rejectedColor);
            case SplitChoice.Give:
                int target = SplitClientState.Targets[candidateIndex];
                // A target of -1 or outside the candidate list shows "?". Names are escaped so
                // rich-text tags in a player name aren't parsed inside the coloured status.
                string recipient = target >= 0 && target < SplitClientState.Candidates.Length
                    ? Util.EscapeRichTextForTextMeshPro(SplitClientState.Candidates[target].Name)
                    : "?";
                return Colored("giving to " + recipient, CardParts.AccentColor);
            default:
                return Colored("choosing...", CardParts.SubtleTextColor);
        }
    }

    private static string Colored(string text, Color color)
    {
        // Six hex digits without alpha. For example _takingColor (0.50, 0.82, 0.50) gives
        // "<color=#80D180>".
        return "<color=#" + ColorUtility.ToHtmlStringRGB(color) + ">" + text + "</color>";
    }

    /// <summary>Two choice buttons for everyone, plus a give-button for every other candidate.</summary>
    private void RefreshChoiceButtons()
    {
        // A spectator gets Undecided and target -1, so nothing shows as selected and every button
        // is disabled.
        int me       = SplitClientState.MyIndex(); // -1 for a spectator: the same buttons read-only
        bool canAct  = me >= 0;
        SplitChoice mine   = canAct ? SplitClientState.Choices[me] : SplitChoice.Undecided;
        int         target = canAct ? SplitClientState.Targets[me] : -1;
        SetButtonState(_takeButton, canAct, mine == SplitChoice.Take);
        SetButtonState(_rejectButton, canAct, mine == SplitChoice.Reject);

        foreach (Transform child in _giveButtons)
        {
            Object.Destroy(child.gameObject);
        }

        VoteCandidate[] candidates = SplitClientState.Candidates;
        for (int i = 0; i < candidates.Length; i++)
        {
            if (i == me)
            {
                continue; // Giving to yourself is always "take", so it isn't offered at all
            }

            // Copied per iteration; the loop variable is shared across a for loop, so capturing i
            // would give every button the final value of i.
            int  thisTarget = i;
            string name     = Util.EscapeRichTextForTextMeshPro(candidates[i].Name);
            Image button    = CardParts.CreateTextButton(_giveButtons, name, CardParts.ButtonColor,
                () => Choose(SplitChoice.Give, thisTarget));
            bool isMine = mine == SplitChoice.Give && target == i;
            SetButtonState(button, canAct, isMine);
        }

        // A player needs at least one other candidate to give to. With a single candidate, or for
        // a spectator, the give label and grid are hidden.
        bool couldGive = candidates.Length > (canAct ? 1 : 0);
        _giveLabel.gameObject.SetActive(canAct && couldGive);
        _giveButtons.gameObject.SetActive(canAct && couldGive);
    }

    private static void SetButtonState(Image button, bool interactable, bool selected)
    {
        button.color = selected ? CardParts.SelectedButtonColor : CardParts.ButtonColor;
        button.GetComponent<MPButton>().interactable = interactable;
        Outline outline = button.GetComponent<Outline>();
        // The outline is added once and reused. Take and reject persist across refreshes, while
        // give buttons are rebuilt and get a new one each time.
        if (!outline)
        {
            outline = button.gameObject.AddComponent<Outline>();
            outline.effectColor    = CardParts.AccentColor;
            outline.effectDistance = new Vector2(2f, -2f);
        }

        outline.enabled = selected;
    }

    private string FooterText()
    {
        int total = SplitClientState.Candidates.Length;
        // For example "2/4 chosen"; Give counts as chosen.
        var parts = new List<string> { $"{SplitClientState.ChosenCount()}/{total} chosen" };
        int me = SplitClientState.MyIndex();
        if (me >= 0)
        {
            if (_hud.CursorShown)
            {
                parts.Add("click a choice");
            }
            else
            {
                bool hasChosen = SplitClientState.Choices[me] != SplitChoice.Undecided;
                parts.Add(LootVoteHud.KeyHint(LootVoteConfig.OpenVoteKey.Value) + (hasChosen ? " to change" : " to choose"));
                // Once already taking, the skip key would only send Take again, so its hint is
                // dropped.
                if (SplitClientState.Choices[me] != SplitChoice.Take)
                {
                    parts.Add(LootVoteHud.KeyHint(LootVoteConfig.SkipVoteKey.Value) + " to take your share");
                }
            }
        }

        // For example "2/4 chosen  ·  <key> to choose".
        return string.Join("  ·  ", parts);
    }
}
