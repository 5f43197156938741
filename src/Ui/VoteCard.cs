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

namespace LootVote.Ui;

/// <summary>The client's single vote prompt.</summary>
internal class VoteCard : MonoBehaviour
{
    // ----------------------------------------------------------------------
    // Construction.
    // ----------------------------------------------------------------------

    /// <summary>How many cards sit behind the front card, teasing the queue.</summary>
    private const int _maxBackCards = 3;

    /// <summary>How far each back card peeks out from behind the one in front, clear of the border.</summary>
    private const float _backCardOffset = 7f;

    private static readonly Color _backCardColor = new(0.12f, 0.13f, 0.17f, 0.9f);

    /// <summary>Icon sizes while the full prompt is open and when it has minimised.</summary>
    private const float _iconSize = 64f, _minimisedIconSize = 40f;

    /// <summary>Item name size while the full prompt is open, and when it has minimised.</summary>
    private const float _itemNameSize = 22f, _minimisedItemNameSize = 18f;

    /// <summary>Slot for the leading candidate's portrait while the prompt is minimised.</summary>
    private const float _leaderPortraitSize = 20f;

    /// <summary>Slot for each voter portrait behind a candidate's name.</summary>
    private const float _voterPortraitSize = 16f, _voterPortraitSpacing = 2f;

    /// <summary>How many voter portraits fit in a row; the rest collapse into a "+n" count.</summary>
    private const int _maxVoterPortraits = 5;

    private static readonly Color _reservedStripColor = new(0.95f, 0.77f, 0.3f, 0.85f);
    private static readonly Color _reservedStripTextColor = new(0.1f, 0.08f, 0.03f);

    private static readonly Color _voidStripColor = new(0.55f, 0.3f, 0.75f, 0.85f);
    private static readonly Color _lunarStripColor = new(0.3f, 0.5f, 0.9f, 0.85f);
    private static readonly Color _equipmentStripColor = new(0.9f, 0.5f, 0.12f, 0.85f);

    private static readonly Color _recycledStripColor = new(0.35f, 0.75f, 0.42f, 0.9f);
    private static readonly Color _recycledStripTextColor = new(0.04f, 0.12f, 0.06f);
    private static readonly Color _recycledBackgroundColor = new(0.06f, 0.15f, 0.09f, 0.94f);

    // The rows on top of the list, above the line that separates them from everybody else.
    private static readonly Color _topRowColor = new(1f, 1f, 1f, 0.07f);
    private static readonly Color _reservedTopRowColor = new(0.95f, 0.77f, 0.3f, 0.14f);

    private static readonly Color _timerTrackColor = new(1f, 1f, 1f, 0.12f);

    /// <summary>Rows are tappable, so each is taller than a line of text.</summary>
    private const float _topRowHeight = 46f, _rowHeight = 40f;

    private const float _topPortraitSize = 34f, _portraitSize = 28f;
    private const float _voteCircleSize = 30f;
    private const float _numberLabelWidth = 14f;

    /// <summary>Only the first nine candidates can be voted with the number keys.</summary>
    private const int _maxNumberKeys = 9;

    private const float _statusWidth = 58f;

    /// <summary>Height of the countdown bar along the top of the card.</summary>
    private const float _timerBarHeight = 6f;

    /// <summary>Below this fraction of the vote remaining, the bar turns to a warning.</summary>
    private const float _timerWarningFraction = 0.25f;

    // The face-down cards behind the prompt show how much is queued behind it, without a counter.
    private readonly List<Image> _backCards = [];

    // The candidates in the order shown. The first few number keys map onto it.
    private readonly List<int> _displayOrder = [];

    private LootVoteHud _hud = null!;

    // The card, with its queued cards stacked behind it.
    private RectTransform _card = null!;

    // The front panel and its border; the border turns accent while the drop is reserved.
    private Image _panel = null!;
    private Outline _cardBorder = null!;

    // Header.
    private Image _icon = null!;
    private LayoutElement _iconLayout = null!;
    private HGTextMeshProUGUI _itemName = null!;
    private HGTextMeshProUGUI _itemDescription = null!;

    // Minimised header, shown in place of the description once the prompt has voted or been skipped.
    private RectTransform _leaderLine = null!, _leaderPortraitSlot = null!;
    private HGTextMeshProUGUI _leaderText = null!;
    private bool _minimised;

    /// <summary>Until when the prompt stays open before it may minimise.</summary>
    private float _openUntil;

    // Strips between the header and the vote circles.
    private GameObject _reservedStrip = null!;
    private GameObject _selfVoteStrip = null!, _recycledStrip = null!;
    private HGTextMeshProUGUI _recycledText = null!;

    // The countdown shared by every client.
    private GameObject _timerBar = null!;
    private Image _timerFill = null!;

    /// <summary>The seconds last shown, so the footer is rebuilt only about once a second.</summary>
    private int _shownSecondsLeft = -1;

    // One list: the players on top above a line, and below it everybody else.
    private RectTransform _topRows = null!;
    private GameObject _divider = null!;
    private RectTransform _bottomRows = null!;

    private HGTextMeshProUGUI _footer = null!;
    private GameObject _forceEndButton = null!;

    private AssetOrDirectReference<Sprite>? _iconReference;

    /// <summary>Which pickup's card is up, so the item is only redrawn when it changes.</summary>
    private PickupIndex _shownPickup = PickupIndex.none;


    // ----------------------------------------------------------------------

    public static void Create(LootVoteHud hud, Transform column)
    {
        RectTransform root = UiFactory.Create(nameof(VoteCard), column);
        root.gameObject.AddComponent<VoteCard>().Build(hud, root);
    }

    private static string DescriptionToken(PickupDef pickupDef)
    {
        // Items are checked before equipment. A pickup that is neither gets an empty token.
        if (pickupDef.itemIndex != ItemIndex.None)
        {
            ItemDef itemDef = ItemCatalog.GetItemDef(pickupDef.itemIndex);
            // An unregistered index yields no def, and so an empty token.
            return itemDef ? itemDef.descriptionToken : "";
        }

        if (pickupDef.equipmentIndex != EquipmentIndex.None)
        {
            EquipmentDef equipmentDef = EquipmentCatalog.GetEquipmentDef(pickupDef.equipmentIndex);
            return equipmentDef ? equipmentDef.descriptionToken : "";
        }

        return "";
    }

    // ----------------------------------------------------------------------
    // Rows.
    // ----------------------------------------------------------------------

    private static string RowLabel(int candidateIndex, VoteCandidate candidate)
    {
        List<string> tags = [];
        if (candidateIndex == VoteClientState.InitiatorIndex)
        {
            tags.Add("picked it up");
        }

        if (CardParts.IsMe(candidate))
        {
            tags.Add("you");
        }

        return CardParts.NameWithTags(candidate.Name, tags, Flag(VoteClientState.Skipped, candidateIndex), Flag(VoteClientState.Declined, candidateIndex));
    }

    /// <summary>
    /// Entries missing from a shorter array count as not set.
    /// </summary>
    private static bool Flag(bool[] flags, int index) => index < flags.Length && flags[index];

    /// <summary>What a player has done with the drop: the vote comes last.</summary>
    private static string RowStatus(int candidateIndex)
    {
        // Declined wins over skipped, and skipped wins over voted, so a player shows only the last
        // word on the drop.
        if (Flag(VoteClientState.Declined, candidateIndex))
        {
            return CardParts.Colored("declined", CardParts.WarningColor);
        }

        if (Flag(VoteClientState.Skipped, candidateIndex))
        {
            return CardParts.Colored("skipped", CardParts.SubtleTextColor);
        }

        return Flag(VoteClientState.HasVoted, candidateIndex)
            ? CardParts.Colored("voted", CardParts.DoneColor)
            : CardParts.Colored("waiting", CardParts.SubtleTextColor);
    }

    // ----------------------------------------------------------------------
    // Number keys vote.
    // ----------------------------------------------------------------------

    private static bool NumberKeysEnabled() => LootVoteConfig.NumberKeyVoting.Value && VoteClientState.AmVoter();

    /// <summary>The number key pressed this frame, by display position; 0 for none.</summary>
    private static int PressedNumberKey()
    {
        // Relies on Alpha1 to Alpha9 and Keypad1 to Keypad9 being consecutive enum values after
        // their zero keys.
        for (int number = 1; number <= _maxNumberKeys; number++)
        {
            if (Input.GetKeyDown(KeyCode.Alpha0 + number) || Input.GetKeyDown(KeyCode.Keypad0 + number))
            {
                return number;
            }
        }

        return 0;
    }

    // ----------------------------------------------------------------------
    // Lifecycle.
    // ----------------------------------------------------------------------

    private void Update()
    {
        if (!VoteClientState.Active)
        {
            return;
        }

        // The bar and the countdown move every frame.
        UpdateTimer();

        // Minimising depends on time as well as on state changes, so it has to be polled every
        // frame. _minimised is only updated inside Refresh.
        if (ShouldMinimise() != _minimised)
        {
            Refresh();
        }

        // Shortcuts are only for voters, and only while the HUD lets keys through.
        if (!VoteClientState.AmVoter() || !LootVoteHud.AcceptsKeys())
        {
            return;
        }

        // The shortcuts work without the cursor.
        if (LootVoteHud.IsSkipKeyDown())
        {
            // Consumed, so the pickup scanner cannot also lay the hovered item down on the spot.
            LootVoteHud.MarkSkipKeyUsed();
            // Set before the state changes, so any Refresh that follows still sees the card held
            // open. Without this, it would minimise the moment the player is done.
            KeepOpenBriefly();
            VoteClientState.Skip();
            _hud.SetCursorShown(false);
            return;
        }

        if (LootVoteHud.IsShortcutDown(LootVoteConfig.DeclineKey.Value))
        {
            KeepOpenBriefly();
            VoteClientState.Decline();
            _hud.SetCursorShown(false);
            return;
        }

        // Number keys only vote while that option is on.
        if (!NumberKeysEnabled())
        {
            return;
        }

        int key = PressedNumberKey();
        // The key counts display positions, not candidate indices. A key past the last row does
        // nothing.
        if (key > 0 && key <= _displayOrder.Count)
        {
            Vote(_displayOrder[key - 1]);
        }
    }

    private void OnDestroy()
    {
        // The event is static and would keep calling Refresh on this destroyed card.
        VoteClientState.Changed -= Refresh;

        // The HUD may already be destroyed when this runs; Unity's bool check covers that.
        if (_hud)
        {
            _hud.CursorChanged -= OnCursorChanged;
        }

        ReleaseIcon();
    }

    private void Build(LootVoteHud hud, RectTransform card)
    {
        _hud = hud;
        _card = card;

        // The queued cards go in first, so they sit behind the front panel.
        UiFactory.Vertical(_card, 0f);
        BuildBackCards();

        Image front = CardParts.CreatePanel(_card, hud, out _cardBorder);
        _panel = front;
        BuildHeader(front.transform);
        BuildTimerBar(front.transform);
        _recycledStrip = BuildStrip(front.transform, "RECYCLED", _recycledStripColor, _recycledStripTextColor);
        _recycledText = _recycledStrip.GetComponentInChildren<HGTextMeshProUGUI>();
        _reservedStrip = BuildStrip(front.transform, "SOFT RESERVED", _reservedStripColor, _reservedStripTextColor);
        _selfVoteStrip = BuildStrip(front.transform, "SelfVote", _voidStripColor, Color.white);

        _topRows = UiFactory.Create("TopRows", front.transform);
        UiFactory.Vertical(_topRows, 3f);
        _divider = CardParts.CreateDivider(front.transform);
        _bottomRows = UiFactory.Create("BottomRows", front.transform);
        UiFactory.Vertical(_bottomRows, 3f);

        _footer = UiFactory.Text(front.transform, "Footer", 14f, CardParts.SubtleTextColor, TextAlignmentOptions.Left);
        _forceEndButton = CardParts.CreateTextButton(front.transform, "Force end vote", CardParts.ForceEndColor, VoteManager.ForceEnd).gameObject;

        // Subscribed only after every field is built, since Refresh touches them all.
        VoteClientState.Changed += Refresh;
        hud.CursorChanged += OnCursorChanged;
        Refresh();
    }

    /// <summary>Raising the cursor keeps the card on screen; dropping it waits a beat before minimising.</summary>
    private void OnCursorChanged()
    {
        // Dropping the cursor restarts the delay, so the card does not snap shut as soon as it is
        // dismissed.
        if (!_hud.CursorShown)
        {
            KeepOpenBriefly();
        }

        Refresh();
    }

    /// <summary>
    /// Unscaled, so a paused or slowed game does not stretch the delay.
    /// </summary>
    private void KeepOpenBriefly() => _openUntil = Time.unscaledTime + LootVoteConfig.MinimiseDelaySeconds.Value;

    private bool ShouldMinimise()
    {
        // All four must hold. Raising the cursor always keeps the card open.
        return LootVoteConfig.MinimiseAfterVoting.Value
               && VoteClientState.AmDone()
               && !_hud.CursorShown
               && Time.unscaledTime >= _openUntil;
    }

    // ----------------------------------------------------------------------
    // Build pieces.
    // ----------------------------------------------------------------------

    /// <summary>Cards offset down-right behind the front card, outside its border.</summary>
    private void BuildBackCards()
    {
        // Built farthest first so each nearer card is a later sibling and draws over the one
        // behind it. The offsets come out 21, 14, then 7.
        for (int back = _maxBackCards; back >= 1; back--)
        {
            Image card = UiFactory.Image(_card, "QueuedCard" + back, _backCardColor);
            // Ignored by the card's vertical layout, otherwise the back cards would stack below
            // the front panel instead of behind it.
            card.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;

            float offset = _backCardOffset * back;
            Vector2 outside = new(offset, -offset);

            card.rectTransform.anchorMin = Vector2.zero;
            card.rectTransform.anchorMax = Vector2.one;
            // The same offset on both corners moves the stretched rect without resizing it. With
            // back = 2, both get (14, -14), so the card is shifted down and to the right.
            card.rectTransform.offsetMin = outside;
            card.rectTransform.offsetMax = outside;

            card.gameObject.AddComponent<Outline>().effectColor = CardParts.BorderColor;

            // Inserting at the front leaves _backCards[0] as the nearest card, so Refresh shows
            // the nearest cards first as the queue grows.
            _backCards.Insert(0, card);
        }
    }


    private void BuildHeader(Transform parent)
    {
        RectTransform header = UiFactory.Create("Header", parent);
        UiFactory.Horizontal(header, 10f).childAlignment = TextAnchor.UpperLeft;

        // The icon's size changes while the prompt is minimised.
        _icon = UiFactory.Image(header, "Icon", Color.white);
        _icon.preserveAspect = true;
        _iconLayout = UiFactory.Layout(_icon, _iconSize, _iconSize);

        RectTransform text = UiFactory.Create("Text", header);
        UiFactory.Vertical(text, 2f);
        UiFactory.Layout(text, -1f, -1f, 1f);

        _itemName = UiFactory.Text(text, "Name", _itemNameSize, Color.white, TextAlignmentOptions.Left);
        _itemName.fontStyle = FontStyles.Bold;
        _itemDescription = UiFactory.Text(text, "Description", 14f, CardParts.SubtleTextColor, TextAlignmentOptions.TopLeft);

        // The minimised header trades the description for who is winning.
        _leaderLine = UiFactory.Create("Leader", text);
        UiFactory.Horizontal(_leaderLine, 6f);

        _leaderPortraitSlot = UiFactory.Create("Portrait", _leaderLine);
        UiFactory.Horizontal(_leaderPortraitSlot, 0f);

        _leaderText = UiFactory.Text(_leaderLine, "Text", 14f, Color.white, TextAlignmentOptions.Left);
        UiFactory.Layout(_leaderText, -1f, -1f, 1f);
    }

    private void SetIconSize(float size)
    {
        _iconLayout.preferredWidth = _iconLayout.minWidth = size;
        _iconLayout.preferredHeight = _iconLayout.minHeight = size;
    }

    private void BuildTimerBar(Transform parent)
    {
        Image track = UiFactory.Image(parent, "Timer", _timerTrackColor);
        UiFactory.Layout(track, -1f, _timerBarHeight);

        _timerFill = UiFactory.Image(track.transform, "Fill", CardParts.AccentColor);
        UiFactory.Stretch(_timerFill.rectTransform, 0f);
        _timerBar = track.gameObject;
    }

    /// <summary>Empties the bar out to where the vote actually ends.</summary>
    private void UpdateTimer()
    {
        if (!VoteClientState.HasTimer())
        {
            return;
        }

        float secondsLeft = VoteClientState.SecondsLeft();
        // Clamped so the bar never overfills or runs negative. With a 60 s vote and 12 s left, the
        // fraction is 0.2, below 0.25, so the bar turns to the warning colour.
        float fraction = Mathf.Clamp01(secondsLeft / VoteClientState.Duration);

        _timerFill.rectTransform.anchorMax = new Vector2(fraction, 1f);
        _timerFill.color = fraction < _timerWarningFraction ? CardParts.WarningColor : CardParts.AccentColor;

        // The number alone changes once a second, but the bar draws every frame.
        int shown = Mathf.CeilToInt(secondsLeft);
        if (shown != _shownSecondsLeft)
        {
            _shownSecondsLeft = shown;
            _footer.text = FooterText();
        }
    }

    private static GameObject BuildStrip(Transform parent, string label, Color color, Color textColor)
    {
        Image strip = UiFactory.Image(parent, label, color);
        // Strips are as tall as the full item name text, 22.
        UiFactory.Layout(strip, -1f, _itemNameSize);

        HGTextMeshProUGUI text = UiFactory.Text(strip.transform, "Text", 14f, textColor, TextAlignmentOptions.Center);
        text.text = label;
        text.fontStyle = FontStyles.Bold;
        UiFactory.Stretch(text.rectTransform, 0f);

        return strip.gameObject;
    }

    // ----------------------------------------------------------------------
    // Rebuild.
    // ----------------------------------------------------------------------

    private void Refresh()
    {
        if (!VoteClientState.Active)
        {
            _card.gameObject.SetActive(false);
            return;
        }

        _card.gameObject.SetActive(true);

        // The item is redrawn only when the pickup changes, so the icon reference is not released
        // and reloaded on every state change.
        if (VoteClientState.Pickup != _shownPickup)
        {
            _shownPickup = VoteClientState.Pickup;
            ShowItem(PickupCatalog.GetPickupDef(VoteClientState.Pickup));
        }

        // This is the value Update compares against each frame to decide whether to refresh.
        _minimised = ShouldMinimise();
        bool open = !_minimised;

        SetIconSize(open ? _iconSize : _minimisedIconSize);
        _itemName.fontSize = open ? _itemNameSize : _minimisedItemNameSize;
        _itemDescription.gameObject.SetActive(open);
        _leaderLine.gameObject.SetActive(_minimised);
        if (_minimised)
        {
            RefreshLeaderLine();
        }

        bool reserved = VoteClientState.IsReserved;
        _reservedStrip.SetActive(open && reserved);
        _selfVoteStrip.SetActive(open && VoteClientState.NeedsSelfVote);
        if (VoteClientState.NeedsSelfVote)
        {
            ShowSelfVoteStrip(PickupCatalog.GetPickupDef(VoteClientState.Pickup));
        }

        // Recycled pickups get a muted green card.
        bool recycled = VoteClientState.RecycledFrom != PickupIndex.none;
        _recycledStrip.SetActive(recycled);
        if (recycled)
        {
            string recycledName = VoteManager.PickupName(VoteClientState.RecycledFrom);
            _recycledText.text = "RECYCLED from " + recycledName;
        }

        _panel.color = recycled ? _recycledBackgroundColor : CardParts.BackgroundColor;

        Color borderColor = recycled ? _recycledStripColor : CardParts.BorderColor;
        // The reserved accent takes precedence over the recycled border.
        _cardBorder.effectColor = reserved ? CardParts.AccentColor : borderColor;

        // The bar shows only while the vote has a timer.
        _timerBar.SetActive(VoteClientState.HasTimer());

        for (int back = 0; back < _backCards.Count; back++)
        {
            _backCards[back].gameObject.SetActive(back < VoteClientState.QueuedCount);
        }

        // RebuildRows sets the rows' visibility itself, so hiding them for the minimised card has
        // to come after it.
        RebuildRows(reserved);

        // Minimising hides the rows; only the header stays.
        if (_minimised)
        {
            _topRows.gameObject.SetActive(false);
            _divider.SetActive(false);
            _bottomRows.gameObject.SetActive(false);
        }

        _footer.gameObject.SetActive(open);
        // Only the host can end the vote early.
        _forceEndButton.SetActive(open && NetworkServer.active);
        _footer.text = FooterText();
    }

    /// <summary>The strip for a drop that nobody gets unless they vote for themselves. It is
    /// coloured and named by the kind of pickup, so that nobody can miss why.</summary>
    private void ShowSelfVoteStrip(PickupDef pickupDef)
    {
        string label = "EQUIPMENT";
        Color color = _equipmentStripColor;

        // Lunar is checked before void. Anything else that needs a self vote is shown as
        // equipment.
        if (pickupDef is not null && pickupDef.isLunar)
        {
            label = pickupDef.equipmentIndex != EquipmentIndex.None ? "LUNAR EQUIPMENT" : "LUNAR ITEM";
            color = _lunarStripColor;
        }
        else if (pickupDef is not null && LootVoteConfig.IsVoidItem(pickupDef))
        {
            label = "VOID ITEM";
            color = _voidStripColor;
        }

        _selfVoteStrip.GetComponent<Image>().color = color;
        _selfVoteStrip.GetComponentInChildren<HGTextMeshProUGUI>().text = label + ": vote for yourself to claim it";
    }

    /// <summary>Who the minimised header has leading the vote, and with how many.</summary>
    private void RefreshLeaderLine()
    {
        // Destroy is deferred to the end of the frame, so iterating the children while destroying
        // them does not skip any.
        foreach (Transform child in _leaderPortraitSlot)
        {
            Destroy(child.gameObject);
        }

        VoteCandidate[] candidates = VoteClientState.Candidates;
        List<int> leaders = VoteClientState.Leaders(out int votes);

        string text;
        // No leaders means nobody is eligible. Leaders with zero votes means candidates exist but
        // none has a vote yet.
        if (leaders.Count == 0)
        {
            text = CardParts.Colored(VoteClientState.NeedsSelfVote ? "Nobody has claimed it yet" : "Nobody wants it", CardParts.SubtleTextColor);
        }
        else if (votes == 0)
        {
            text = CardParts.Colored("No votes yet", CardParts.SubtleTextColor);
        }
        else if (leaders.Count == 1)
        {
            CardParts.CreatePortrait(_leaderPortraitSlot, candidates[leaders[0]], _leaderPortraitSize);
            // Names are escaped because the label is rich text.
            text = $"{Util.EscapeRichTextForTextMeshPro(candidates[leaders[0]].Name)} is winning {CardParts.Colored("(" + VoteWord(votes) + ")", CardParts.SubtleTextColor)}";
        }
        else
        {
            List<string> names = [];
            foreach (int leader in leaders)
            {
                names.Add(Util.EscapeRichTextForTextMeshPro(candidates[leader].Name));
            }

            text = $"Tied: {string.Join(", ", names)} {CardParts.Colored("(" + VoteWord(votes) + " each)", CardParts.SubtleTextColor)}";
        }

        // The portrait is only shown next to a single leader who has at least one vote.
        _leaderPortraitSlot.gameObject.SetActive(leaders.Count == 1 && votes > 0);

        // The only reminder that the prompt is still there for anyone still to vote.
        if (VoteClientState.AmVoter())
        {
            string hint = $"{LootVoteHud.KeyHint(LootVoteConfig.OpenVoteKey.Value)} to change";
            text += $"  <size=80%><color=#aab0bb>{hint}</color></size>";
        }

        _leaderText.text = text;
    }

    private static string VoteWord(int votes) => votes == 1 ? "1 vote" : $"{votes} votes";

    private void ShowItem(PickupDef pickupDef)
    {
        // The previous item's reference is released first, and the old sprite cleared, so it does
        // not linger while the new icon loads.
        ReleaseIcon();
        _icon.sprite = null;

        if (pickupDef is null)
        {
            _itemName.text = "???";
            _itemDescription.text = "";
            return;
        }

        _itemName.text = Language.GetString(pickupDef.nameToken);
        _itemName.color = pickupDef.baseColor;
        _itemDescription.text = Language.GetString(DescriptionToken(pickupDef));

        // The direct sprite is set at once where there is one; the icon behind an asset
        // reference may load later.
        if (pickupDef.iconSprite)
        {
            _icon.sprite = pickupDef.iconSprite;
            return;
        }

        // The load callback may arrive after another item is up; OnIconLoaded checks for that.
        _iconReference = pickupDef.GetIconAODR(true, sprite => OnIconLoaded(pickupDef, sprite));
        // Covers an icon that is already loaded, so the icon does not wait for the callback.
        if (_iconReference is not null && _iconReference.IsLoaded())
        {
            _icon.sprite = _iconReference.Result;
        }
    }

    /// <summary>Fills the icon in once it has loaded, unless another item has since been put up.</summary>
    private void OnIconLoaded(PickupDef pickupDef, Sprite sprite)
    {
        // _icon is false once the card is destroyed; the pickup check drops icons for items no
        // longer shown.
        if (_icon && _shownPickup == pickupDef.pickupIndex)
        {
            _icon.sprite = sprite;
        }
    }

    /// <summary>Releases the icon reference of the item shown so far.</summary>
    private void ReleaseIcon()
    {
        _iconReference?.Reset();
        _iconReference = null;
    }

    private void RebuildRows(bool reserved)
    {
        // Rows are rebuilt from scratch on every refresh; the old ones vanish at the end of the
        // frame.
        foreach (Transform child in _topRows)
        {
            Destroy(child.gameObject);
        }

        foreach (Transform child in _bottomRows)
        {
            Destroy(child.gameObject);
        }

        VoteCandidate[] candidates = VoteClientState.Candidates;

        // While reserved, the reservers go first; otherwise the player who picked it up.
        List<int> topRow = [];
        List<int> belowTheLine = [];
        // Each group keeps candidate index order. The top group is the reservers while reserved,
        // otherwise only the player who picked it up.
        for (int candidate = 0; candidate < candidates.Length; candidate++)
        {
            ((reserved ? candidates[candidate].IsReserver : candidate == VoteClientState.InitiatorIndex) ? topRow : belowTheLine).Add(candidate);
        }

        // The display order is also the number key order that Update reads.
        _displayOrder.Clear();
        _displayOrder.AddRange(topRow);
        _displayOrder.AddRange(belowTheLine);

        for (int position = 0; position < _displayOrder.Count; position++)
        {
            int candidateIndex = _displayOrder[position];
            bool onTop = position < topRow.Count;
            CreateRow(onTop ? _topRows : _bottomRows, candidateIndex, position + 1, onTop, reserved);
        }

        int above = topRow.Count;

        _topRows.gameObject.SetActive(above > 0);
        // The divider only shows when both groups have rows.
        _divider.SetActive(above > 0 && above < candidates.Length);
        _bottomRows.gameObject.SetActive(above < candidates.Length);
    }

    private void CreateRow(RectTransform parent, int candidateIndex, int number, bool onTop, bool reserved)
    {
        VoteCandidate candidate = VoteClientState.Candidates[candidateIndex];

        // A tinted band marks the players on top, so they stand out from the rest.
        Color rowColor = Color.clear;
        if (onTop)
        {
            rowColor = reserved ? _reservedTopRowColor : _topRowColor;
        }

        Image row = UiFactory.Image(parent, "Row" + candidateIndex, rowColor);
        UiFactory.Horizontal(row, 8f, new RectOffset(6, 6, 3, 3));
        UiFactory.Layout(row, -1f, onTop ? _topRowHeight : _rowHeight);

        // A number before each row marks which key votes for it, but only while number key voting is on.
        if (NumberKeysEnabled() && number <= _maxNumberKeys)
        {
            HGTextMeshProUGUI label = UiFactory.Text(row.transform, "Number", 14f, CardParts.SubtleTextColor, TextAlignmentOptions.Center);
            label.text = number.ToString();
            label.fontStyle = FontStyles.Bold;
            UiFactory.Layout(label, _numberLabelWidth);
        }

        CardParts.CreatePortrait(row.transform, candidate, onTop ? _topPortraitSize : _portraitSize);

        CardParts.CreateNameBlock(row.transform, RowLabel(candidateIndex, candidate), onTop ? 17f : 15f, candidate, VoteClientState.Pickup);

        HGTextMeshProUGUI status = UiFactory.Text(row.transform, "Status", 13f, Color.white, TextAlignmentOptions.Right);
        status.enableWordWrapping = false;
        status.text = RowStatus(candidateIndex);
        UiFactory.Layout(status, _statusWidth);

        CreateVoterPortraits(row.transform, candidateIndex);
        CreateVoteCircle(row.transform, candidateIndex);
    }

    /// <summary>Who has voted for a candidate, as portraits behind the name, so nothing needs a
    /// hover to find it out.</summary>
    private void CreateVoterPortraits(Transform row, int candidateIndex)
    {
        // The strip reserves room for the most portraits the row can show, so the names do not shift
        // on the first vote.
        int visible = Mathf.Min(VoteClientState.Candidates.Length, _maxVoterPortraits);

        RectTransform strip = UiFactory.Create("Voters", row);
        UiFactory.Horizontal(strip, _voterPortraitSpacing).childAlignment = TextAnchor.MiddleRight;
        // Each slot takes 18, a 16 portrait plus 2 spacing. Five slots give 90.
        float width = visible * (_voterPortraitSize + _voterPortraitSpacing);
        UiFactory.Layout(strip, width, -1f);

        List<int> voters = VoteClientState.VotersFor(candidateIndex);
        bool overflow = voters.Count > visible;
        // On overflow the last slot goes to the count. With 5 slots and 7 voters, 4 portraits
        // show, then "+3".
        int shown = overflow ? visible - 1 : voters.Count;

        for (int voter = 0; voter < shown; voter++)
        {
            CardParts.CreatePortrait(strip, VoteClientState.Candidates[voters[voter]], _voterPortraitSize);
        }

        if (overflow)
        {
            HGTextMeshProUGUI more = UiFactory.Text(strip, "More", 11f, CardParts.SubtleTextColor, TextAlignmentOptions.Center);
            more.enableWordWrapping = false;
            more.text = $"+{voters.Count - shown}";
            UiFactory.Layout(more, _voterPortraitSize);
        }
    }

    // The circle to click, ringed when it holds this client's vote, with its tally inside.
    private void CreateVoteCircle(Transform row, int candidateIndex)
    {
        bool votedForThis = VoteClientState.MyVote == candidateIndex;
        Color background = votedForThis ? CardParts.SelectedButtonColor : CardParts.ButtonColor;

        Image circle = UiFactory.Image(row, "Vote", background, UiFactory.Circle);
        UiFactory.Layout(circle, _voteCircleSize, _voteCircleSize);

        // Clicks only work for voters, and only for candidates they may vote for.
        UiFactory.Button(circle.gameObject, circle, () => Vote(candidateIndex)).interactable = VoteClientState.AmVoter() && VoteClientState.CanVoteFor(candidateIndex);

        Image ring = UiFactory.Image(circle.transform, "Ring", CardParts.AccentColor, UiFactory.Ring);
        UiFactory.Stretch(ring.rectTransform, -3f);
        // The ring does not catch raycasts, so clicks on it still reach the circle's button.
        ring.raycastTarget = false;
        ring.enabled = votedForThis;

        HGTextMeshProUGUI count = UiFactory.Text(circle.transform, "Count", 15f, Color.white, TextAlignmentOptions.Center);
        count.fontStyle = FontStyles.Bold;
        int[] counts = VoteClientState.Counts;
        // A missing count shows as 0.
        count.text = (candidateIndex < counts.Length ? counts[candidateIndex] : 0).ToString();
        UiFactory.Stretch(count.rectTransform, 0f);
    }

    // ----------------------------------------------------------------------
    // Voting.
    // ----------------------------------------------------------------------

    private void Vote(int candidateIndex)
    {
        KeepOpenBriefly();
        VoteClientState.CastVote(candidateIndex);
        _hud.SetCursorShown(false);
    }

    /// <summary>The line under the card: who has voted, and how to do so.</summary>
    private string FooterText()
    {
        List<string> parts = [];

        // At or above the total counts as all in, and so does a vote with no voters.
        bool allVoted = VoteClientState.VotedCount >= VoteClientState.VoterCount;
        parts.Add(allVoted ? CardParts.Colored("all votes in", CardParts.DoneColor) : $"{VoteClientState.VotedCount}/{VoteClientState.VoterCount} voted");

        // The seconds left on the vote.
        if (VoteClientState.HasTimer())
        {
            int secondsLeft = Mathf.CeilToInt(VoteClientState.SecondsLeft());
            parts.Add($"<color=#ffffff>{secondsLeft}s</color> left");
        }

        if (VoteClientState.AmVoter())
        {
            string verb = "vote";
            if (VoteClientState.MyDeclined)
            {
                parts.Add(CardParts.Colored("you declined", CardParts.WarningColor));
                verb = "vote instead";
            }
            else if (VoteClientState.MySkipped)
            {
                parts.Add("you skipped");
                verb = "vote instead";
            }
            else if (VoteClientState.MyVote >= 0)
            {
                verb = "change vote";
            }

            string keyHint = LootVoteHud.KeyHint(LootVoteConfig.OpenVoteKey.Value);
            if (_hud.CursorShown)
            {
                parts.Add($"click a circle to {verb}");
            }
            else if (NumberKeysEnabled())
            {
                // With 4 candidates this reads "1-4", with 12 "1-9", and with 1 just "1".
                int lastNumber = Mathf.Min(_displayOrder.Count, _maxNumberKeys);
                string range = lastNumber > 1 ? $"1-{lastNumber}" : "1";
                parts.Add($"<color=#ffffff>{range}</color> or {keyHint} to {verb}");
            }
            else
            {
                parts.Add($"{keyHint} to {verb}");
            }

            // Skip and decline are only offered while the player has not already chosen them.
            if (!VoteClientState.MySkipped)
            {
                parts.Add($"{LootVoteHud.KeyHint(LootVoteConfig.SkipVoteKey.Value)} to skip");
            }

            if (!VoteClientState.MyDeclined)
            {
                parts.Add($"{LootVoteHud.KeyHint(LootVoteConfig.DeclineKey.Value)} to decline");
            }
        }

        if (VoteClientState.QueuedCount > 0)
        {
            parts.Add($"{VoteClientState.QueuedCount} more queued");
        }

        return string.Join("  ·  ", parts);
    }
}
