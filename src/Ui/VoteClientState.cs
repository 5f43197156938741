/*
 * Mirrors the open vote on the client from the server's start, progress and end messages, and lets
 * the local player cast, skip or decline. Every state change raises Changed so listeners can
 * redraw. The arrays are indexed by candidate position. Messages carry a VoteId, so progress or
 * end messages for another vote are ignored. A local choice is sent to the server and applied
 * locally only if the same vote is still open once Send returns; the server's next progress
 * message then replaces the tallies.
 */
using System;
using System.Collections.Generic;
using LootVote.Networking;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;

namespace LootVote.Ui
{
    // The open vote's tally, as the server last reported it. The UI reads this.
    static class VoteClientState
    {
        /// <summary>
        /// Raised after each start, progress, end, local choice and run teardown.
        /// </summary>
        public static event Action Changed;

        public static bool Active;
        public static int VoteId;
        public static PickupIndex Pickup;
        public static PickupIndex RecycledFrom = PickupIndex.none;
        public static int InitiatorIndex;
        public static bool IsReserved;
        public static bool NeedsSelfVote;
        public static VoteCandidate[] Candidates = new VoteCandidate[0];
        public static int[] Counts = new int[0];
        public static bool[] Skipped = new bool[0];
        public static bool[] Declined = new bool[0];
        public static bool[] HasVoted = new bool[0];
        public static int[] VotedFor = new int[0];
        /// <summary>
        /// -1 means no candidate has been chosen yet.
        /// </summary>
        public static int MyVote = -1;
        public static float Duration;
        public static float EndTime;
        public static int VotedCount;
        public static int VoterCount;
        public static int QueuedCount;
        public static bool MySkipped;
        public static bool MyDeclined;

        public static void Init()
        {
            Run.onRunDestroyGlobal += OnRunDestroyed;
        }

        public static void OnVoteStarted(VoteStartMessage message)
        {
            Active = true;
            VoteId = message.VoteId;
            Pickup = new PickupIndex(message.PickupIndex);
            InitiatorIndex = message.InitiatorIndex;
            IsReserved = message.IsReserved;
            NeedsSelfVote = message.NeedsSelfVote;
            RecycledFrom = new PickupIndex(message.RecycledFromIndex);

            Candidates = message.Candidates;
            // The per-candidate arrays are sized to the candidate list and reset, so no tally from
            // the previous vote carries over.
            Counts = new int[Candidates.Length];
            Skipped = new bool[Candidates.Length];
            Declined = new bool[Candidates.Length];
            HasVoted = new bool[Candidates.Length];
            VotedFor = new int[Candidates.Length];
            for (int i = 0; i < VotedFor.Length; i++)
            {
                // -1 marks a candidate who hasn't voted for anyone.
                VotedFor[i] = -1;
            }

            Duration = message.DurationSeconds;
            // The end is local Time.time plus the duration, so the countdown runs on this client's
            // clock.
            EndTime = Time.time + Duration;
            VotedCount = 0;
            // Every candidate counts as a voter until a progress message says otherwise.
            VoterCount = Candidates.Length;
            QueuedCount = message.QueuedCount;
            MyVote = -1;
            MySkipped = false;
            MyDeclined = false;

            Changed?.Invoke();
        }

        public static void OnVoteProgress(VoteProgressMessage message)
        {
            // Progress for a closed vote or a different vote id is ignored.
            if (!Active || message.VoteId != VoteId)
            {
                return;
            }

            Counts = message.Counts;
            Skipped = message.Skipped;
            Declined = message.Declined;
            HasVoted = message.HasVoted;
            VotedFor = message.VotedFor;
            VotedCount = message.VotedCount;
            VoterCount = message.VoterCount;
            QueuedCount = message.QueuedCount;

            // A negative SecondsLeft means no timer: Duration becomes 0 and HasTimer turns false.
            // Otherwise the end is re-based on the local clock, and a vote that started with
            // Duration 0 takes the first report, say 20, as its full length.
            if (message.SecondsLeft >= 0)
            {
                EndTime = Time.time + message.SecondsLeft;
                if (Duration <= 0)
                {
                    Duration = message.SecondsLeft;
                }
            }
            else
            {
                Duration = 0;
            }

            // A local choice is dropped once its candidate is declined, unless that candidate is
            // this player's own row.
            if (MyVote >= 0 && !CanVoteFor(MyVote))
            {
                // Our choice was declined while we weren't looking. Take it back.
                MyVote = -1;
            }

            Changed?.Invoke();
        }

        public static bool HasTimer()
        {
            return Duration > 0;
        }

        public static float SecondsLeft()
        {
            // Never below zero, even after the end time passes before the end message arrives.
            return Mathf.Max(0, EndTime - Time.time);
        }

        public static void OnVoteEnded(VoteEndedMessage message)
        {
            // There is no Active check, so only a matching id closes the vote.
            if (message.VoteId != VoteId)
            {
                return;
            }

            Active = false;

            Changed?.Invoke();
        }

        public static bool CanVoteFor(int candidateIndex)
        {
            // Indices beyond the Declined array count as open. A player may always vote for their
            // own row, even when it is declined.
            return candidateIndex >= Declined.Length || !Declined[candidateIndex] || candidateIndex == MyIndex();
        }

        public static void CastVote(int candidateIndex)
        {
            // A cast passes the range check, the declined check and then Send; local state changes
            // only if all three pass.
            if (candidateIndex < 0 || candidateIndex >= Candidates.Length)
            {
                return;
            }
            if (!CanVoteFor(candidateIndex))
            {
                return;
            }
            if (!Send(candidateIndex))
            {
                return;
            }

            MyVote = candidateIndex;
            MySkipped = false;
            MyDeclined = false;

            Changed?.Invoke();
        }

        public static void Skip()
        {
            // Skip and decline send VoteManager's own index values in place of a candidate index.
            if (!Send(VoteManager.SkipVoteIndex))
            {
                return;
            }

            MyVote = -1;
            MySkipped = true;
            MyDeclined = false;

            Changed?.Invoke();
        }

        public static void Decline()
        {
            if (!Send(VoteManager.DeclineVoteIndex))
            {
                return;
            }

            MyVote = -1;
            MySkipped = false;
            MyDeclined = true;

            Changed?.Invoke();
        }

        // A spectator has nothing to do.
        public static bool AmDone()
        {
            // Done means not a candidate, or having cast, skipped or declined.
            return !AmVoter() || MyVote >= 0 || MySkipped || MyDeclined;
        }

        public static List<int> VotersFor(int candidateIndex)
        {
            var voters = new List<int>();
            for (int i = 0; i < VotedFor.Length; i++)
            {
                // Collects the positions whose VotedFor entry points at this candidate.
                if (VotedFor[i] == candidateIndex)
                {
                    voters.Add(i);
                }
            }
            return voters;
        }

        // Whoever has the most votes. A reservation never loses to a tie.
        public static List<int> Leaders(out int votes)
        {
            var candidates = new List<int>();
            for (int i = 0; i < Candidates.Length; i++)
            {
                // A candidate stays in the running unless declined. When NeedsSelfVote is set,
                // they also need their own vote to point at themselves.
                bool declined = i < Declined.Length && Declined[i];
                bool stayed = i < VotedFor.Length && VotedFor[i] == i;
                if (!declined && (!NeedsSelfVote || stayed))
                {
                    candidates.Add(i);
                }
            }

            votes = 0;
            foreach (int candidate in candidates)
            {
                // votes ends as the highest count among candidates still running, or 0 if none
                // are.
                votes = Mathf.Max(votes, VoteCount(candidate));
            }

            int highest = votes;
            var tied = candidates.FindAll(i => VoteCount(i) == highest);
            // With counts 2, 2, 1 and the second a reserver, only the second is returned. If no
            // tied candidate is a reserver, the first and second are both returned.
            var reservers = tied.FindAll(i => Candidates[i].IsReserver);
            return reservers.Count > 0 ? reservers : tied;
        }

        private static int VoteCount(int candidateIndex)
        {
            // A Counts array shorter than Candidates reads as zero for the missing rows.
            return candidateIndex < Counts.Length ? Counts[candidateIndex] : 0;
        }

        public static bool AmVoter()
        {
            return MyIndex() >= 0;
        }

        // Our row in the candidate list, or -1 if we arrived after the vote started.
        public static int MyIndex()
        {
            var user = LocalUserManager.GetFirstLocalUser()?.currentNetworkUser;
            if (!user)
            {
                return -1;
            }

            // The local player is found by net id among the candidates. A player who joined
            // mid-vote has no row and gets -1.
            for (int i = 0; i < Candidates.Length; i++)
            {
                if (Candidates[i].UserNetId == user.netId)
                {
                    return i;
                }
            }
            return -1;
        }

        private static bool Send(int candidateIndex)
        {
            var user = LocalUserManager.GetFirstLocalUser()?.currentNetworkUser;
            if (!Active || !user)
            {
                return false;
            }

            // The id is captured before sending so it can be compared after Send returns.
            int voteId = VoteId;
            new VoteCastMessage
            {
                VoteId = voteId,
                VoterNetId = user.netId,
                CandidateIndex = candidateIndex,
            }.Send(NetworkDestination.Server);
            // On the host the vote can be decided, and the next one started, before Send returns.
            return Active && VoteId == voteId;
        }

        private static void OnRunDestroyed(Run run)
        {
            // Run teardown closes the vote locally without waiting for an end message.
            Active = false;

            Changed?.Invoke();
        }
    }
}
