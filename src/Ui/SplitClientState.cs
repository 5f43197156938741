using System;
using LootVote.Networking;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace LootVote.Ui;

/// <summary>
/// Client-side mirror of the active teleporter-drop split, driven entirely by split messages from the host.
/// The split card listens to <see cref="Changed" /> to refresh itself.
/// </summary>
internal static class SplitClientState
{
    /// <summary>True while a teleporter-drop split is running.</summary>
    public static bool Active;

    /// <summary>Id of the current split; lets a late progress update from an old split be ignored.</summary>
    public static int SplitId;

    /// <summary>Items delivered by the teleporter drops the split covers.</summary>
    public static PickupIndex[] Pickups = Array.Empty<PickupIndex>();

    /// <summary>The players taking part in the split - who everyone is choosing for.</summary>
    public static VoteCandidate[] Candidates = Array.Empty<VoteCandidate>();

    /// <summary>Yellow items each candidate has won, parallel to <see cref="Candidates" />.</summary>
    public static int[] YellowsWon = Array.Empty<int>();

    /// <summary>Each candidate's choice so far, parallel to <see cref="Candidates" />; undecided until they choose.</summary>
    public static SplitChoice[] Choices = Array.Empty<SplitChoice>();

    /// <summary>
    /// Candidate index each give-away goes to, parallel to <see cref="Candidates" />; only meaningful where
    /// <see cref="Choices" /> is <see cref="SplitChoice.Give" />.
    /// </summary>
    public static int[] Targets = Array.Empty<int>();

    /// <summary>Fired whenever the split state changes - the split card subscribes here to refresh itself.</summary>
    public static event Action Changed;

    /// <summary>Clears the split when the run ends.</summary>
    public static void Init()
    {
        Run.onRunDestroyGlobal += OnRunDestroyed;
    }

    /// <summary>Applies the server's announcement of a new split, resetting everyone to undecided.</summary>
    public static void OnSplitStarted(SplitStartMessage message)
    {
        // Arrays are taken from the message as they are. The card indexes Candidates and
        // YellowsWon with the same index.
        Active     = true;
        SplitId    = message.SplitId;
        Pickups    = ToPickups(message.PickupIndices);
        Candidates = message.Candidates;
        YellowsWon = message.YellowsWon;
        // A fresh array holds the enum's zero value for every candidate.
        Choices    = new SplitChoice[Candidates.Length];
        Targets    = new int[Candidates.Length];
        for (int i = 0; i < Targets.Length; i++)
        {
            // -1 means no recipient; the card shows "?" for it.
            Targets[i] = -1;
        }

        Changed?.Invoke();
    }

    /// <summary>Applies a choice the server broadcast to everyone, whoever made it.</summary>
    public static void OnSplitProgress(SplitProgressMessage message)
    {
        // A progress message for another split, or one arriving with no split running, is dropped.
        if (!Active || message.SplitId != SplitId)
        {
            return;
        }

        // Whole arrays are replaced, and Pickups is rebuilt as a new array each time.
        Choices = message.Choices;
        Targets = message.Targets;
        Pickups = ToPickups(message.PickupIndices);
        Changed?.Invoke();
    }

    /// <summary>Closes the split when the server ends it.</summary>
    public static void OnSplitEnded(SplitEndedMessage message)
    {
        // Active isn't checked here, but an end for a different split id never closes the current
        // one.
        if (message.SplitId != SplitId)
        {
            return;
        }

        Active = false;
        Changed?.Invoke();
    }

    /// <summary>Tells the server this player's own choice - the only thing a client ever sends for a split.</summary>
    public static void Choose(SplitChoice choice, int targetIndex)
    {
        LocalUser localUser = LocalUserManager.GetFirstLocalUser();
        NetworkUser networkUser = localUser?.currentNetworkUser;
        // Without a running split or a network user, nothing is sent.
        if (!Active || !networkUser)
        {
            return;
        }

        // Local Choices stay unchanged; the card shows the choice only after the server's progress
        // message comes back.
        new SplitChoiceMessage
        {
            // The split id travels with the choice so it can be matched to the split it was made
            // in.
            SplitId    = SplitId,
            VoterNetId = networkUser.netId,
            Choice     = choice,
            TargetIndex = targetIndex
        }.Send(NetworkDestination.Server);
    }

    /// <summary>This player's position in <see cref="Candidates" />, or -1 for a spectator who has no share to choose for.</summary>
    public static int MyIndex()
    {
        NetworkUser networkUser = LocalUserManager.GetFirstLocalUser()?.currentNetworkUser;
        if (!networkUser)
        {
            return -1;
        }

        for (int i = 0; i < Candidates.Length; i++)
        {
            // Matched by network id, using the first local user only.
            if (Candidates[i].UserNetId == networkUser.netId)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>Count of candidates who have made a choice so far - the card's "2/4 chosen" line.</summary>
    public static int ChosenCount()
    {
        int count = 0;
        foreach (SplitChoice choice in Choices)
        {
            if (choice != SplitChoice.Undecided)
            {
                count++;
            }
        }

        return count;
    }

    private static PickupIndex[] ToPickups(int[] pickupIndices)
    {
        // Empty input gives an empty array.
        var pickups = new PickupIndex[pickupIndices.Length];
        for (int i = 0; i < pickups.Length; i++)
        {
            pickups[i] = new PickupIndex(pickupIndices[i]);
        }

        return pickups;
    }

    private static void OnRunDestroyed(Run run)
    {
        // Without this the card would keep showing a split for a run that has already ended.
        Active = false;
        // Only Active is cleared. The card hides on it and never reads the stale arrays.
        Changed?.Invoke();
    }
}
