/*
 * Runs loot votes on the host, one Session at a time, with undecided pickups kept in a FIFO queue
 * and in the _pending set. Enqueue starts a vote through StartNext when none is active, and
 * StartNext snapshots the connected players as candidates and broadcasts the start. ReceiveVote
 * records each vote by the voter's network id and arms a final countdown once every candidate has
 * voted. Tick, which must be called regularly, resolves the vote when the earlier deadline passes.
 * Resolve picks a winner and delivers the item, and End clears the session, raises VoteFinished
 * and starts the next queued pickup; Init must run once so stage and run changes cancel
 * everything.
 */
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using System;
using System.Collections;
using System.Collections.Generic;
using LootVote.Networking;
using LootVote.SoftReserve;
using LootVote.Ui;
using UnityEngine;
using UnityEngine.Networking;

namespace LootVote
{
    /// <summary>
    /// The server-side voting logic. One vote runs at a time; pickups that appear while a vote is
    /// running wait their turn in a queue (so a whole chest's worth of items are handled one after
    /// the other). A vote is decided once:
    ///   <list type="bullet">
    ///     <item>everyone has voted and the final countdown runs out, or the vote timer runs out;
    ///     the item then goes to the eligible candidate with the most votes,</item>
    ///     <item>nobody is an eligible winner, in which case the item is unlocked for anyone, or</item>
    ///     <item>the pickup is recycled into something that isn't voted on.</item>
    ///   </list>
    /// Vote starts, progress and results are sent to the clients from here.
    /// </summary>
    internal static class VoteManager
    {
        /// <summary>Vote for no candidate.</summary>
        public const int SkipVoteIndex = -1;
        /// <summary>Vote for no candidate and decline the item.</summary>
        public const int DeclineVoteIndex = -2;

        /// <summary>
        /// First-in first-out: StartNext always takes index 0.
        /// </summary>
        private static readonly List<QueuedPickup> _queue = new List<QueuedPickup>();
        /// <summary>
        /// Null whenever no vote runs; StartNext is only called while it is null.
        /// </summary>
        private static Session _active;

        /// <summary>
        /// Holds the active pickup and every queued one until End, Unlock, StartNext dropping a
        /// destroyed pickup, or CancelAll removes it.
        /// </summary>
        private static readonly HashSet<GenericPickupController> _pending = new HashSet<GenericPickupController>();
        private static readonly System.Random _random = new System.Random();

        /// <summary>
        /// Grows by one for every start and restart, so a vote sent for an earlier or recycled
        /// session fails the id check in ReceiveVote.
        /// </summary>
        private static int _nextVoteId = 1;

        /// <summary>
        /// Raised with a null user when nothing was won; CancelAll never raises it.
        /// </summary>
        public static event Action<GenericPickupController, NetworkUser> VoteFinished;

        public static void Init()
        {
            Stage.onServerStageBegin += OnServerStageBegin;
            Run.onRunDestroyGlobal += OnRunDestroyed;
        }

        /// <summary>Whether a pickup is being voted on or waiting for a vote.</summary>
        public static bool IsPending(GenericPickupController pickupController) => _pending.Contains(pickupController);

        /// <summary>
        /// With a vote already running the pickup only waits, and the progress broadcast tells
        /// clients the new queue length.
        /// </summary>
        public static void Enqueue(GenericPickupController pickupController, NetworkUser initiator)
        {
            _pending.Add(pickupController);
            _queue.Add(new QueuedPickup
            {
                PickupController = pickupController,
                Initiator = initiator,
            });

            if (_active == null)
                StartNext();
            else
                BroadcastProgress();
        }

        /// <summary>Called when a player's vote arrives.</summary>
        public static void ReceiveVote(int voteId, NetworkInstanceId voterNetId, int candidateIndex)
        {
            Session session = _active;
            if (session == null || session.Id != voteId)
                return;
            // Accepted indices run from DeclineVoteIndex (-2) to the last candidate; with three
            // candidates that is -2 to 2.
            if (candidateIndex < DeclineVoteIndex || candidateIndex >= session.Candidates.Count)
                return;

            // Use the host's idea of who's in the game, not the client's.
            int voterIndex = session.Candidates.FindIndex(c => c.User && c.User.netId == voterNetId);
            // Only players in the candidate snapshot taken at vote start can vote; players who
            // joined later land here.
            if (voterIndex < 0)
            {
                Log.Warning($"Ignoring vote from unknown voter {voterNetId}");
                return;
            }
            // A candidate who declined the item can't be voted for by anyone else.
            if (candidateIndex >= 0 && candidateIndex != voterIndex && HasDeclined(session, candidateIndex))
                return;

            // True only when replacing a different earlier vote; a first vote, or a repeat of the
            // same one, is not a change.
            bool changedVote = session.Votes.TryGetValue(voterNetId, out int oldVoteIndex)
                && oldVoteIndex != candidateIndex;
            session.Votes[voterNetId] = candidateIndex;
            // Declining also removes other players' votes for the decliner; if any are removed,
            // they count as not voted and the count check below cancels the final countdown.
            if (candidateIndex == DeclineVoteIndex)
                ClearVotesFor(session, voterIndex);

            // Votes holds at most one entry per candidate, so a smaller count means someone hasn't
            // voted yet.
            if (session.Votes.Count < session.Candidates.Count)
            {
                session.FinalDeadline = 0;
            }
            else if (session.FinalDeadline <= 0 || changedVote)
            {
                float countdown = LootVoteConfig.FinalCountdownSeconds.Value;
                // With no countdown the vote resolves at once; progress goes out first so clients
                // see the final tally, and the return skips the broadcast below, which after
                // Resolve would describe the next vote.
                if (countdown <= 0)
                {
                    BroadcastProgress();
                    Resolve(session);
                    return;
                }

                session.FinalDeadline = Time.time + countdown;
            }

            BroadcastProgress();
        }

        /// <summary>Decide the active vote now, with whatever votes it has.</summary>
        public static void ForceEnd()
        {
            // Host only; the queue then moves on to the next pickup through End.
            if (NetworkServer.active && _active != null)
                Resolve(_active);
        }

        /// <summary>Decides the active vote once its deadline has passed.</summary>
        public static void Tick()
        {
            Session session = _active;
            // A deadline of 0 means neither a timer nor a final countdown is set, and the vote
            // waits until all votes arm a countdown or ForceEnd is called.
            float deadline = session != null ? EffectiveDeadline(session) : 0;
            if (deadline > 0 && Time.time >= deadline)
            {
                Log.Info($"Vote {session.Id}: time is up");
                Resolve(session);
            }
        }

        /// <summary>Decide the active vote and every queued one, on the host.</summary>
        public static void ForceEndAll()
        {
            if (!NetworkServer.active)
                return;

            // Each Resolve ends the active vote and End starts the next, so the active vote plus
            // the current queue bounds the loop; pickups enqueued during it may be left active.
            int guard = _queue.Count + 1;
            while (_active != null && guard-- > 0)
                Resolve(_active);
        }

        /// <summary>Any pickups that haven't been decided yet.</summary>
        public static IEnumerable<GenericPickupController> Pending() => _pending;

        /// <summary>A pickup's display name, for logging and chat messages.</summary>
        public static string PickupName(PickupIndex pickupIndex)
        {
            PickupDef def = PickupCatalog.GetPickupDef(pickupIndex);
            return def == null ? "???" : Language.GetString(def.nameToken);
        }

        /// <summary>A pickup's display name with its in-game rarity/type colour.</summary>
        public static string ColoredPickupName(PickupIndex pickupIndex)
        {
            PickupDef def = PickupCatalog.GetPickupDef(pickupIndex);
            return def == null
                ? "???"
                : Util.GenerateColoredString(Language.GetString(def.nameToken), def.baseColor);
        }

        // A new stage means new pickups, so any running or queued votes are cancelled.
        private static void OnServerStageBegin(Stage stage) => CancelAll();

        // The whole run is gone. Drop all vote state so nothing carries over to the next run.
        private static void OnRunDestroyed(Run run)
        {
            if (NetworkServer.active)
                CancelAll();
        }

        /// <summary>
        /// Loops until a vote starts or the queue runs dry, discarding destroyed pickups and
        /// unlocking those with no connected player to vote.
        /// </summary>
        private static void StartNext()
        {
            while (_queue.Count > 0)
            {
                QueuedPickup next = _queue[0];
                _queue.RemoveAt(0);

                // Unity's check catches a destroyed controller; it is still removed from _pending
                // by reference.
                if (!next.PickupController)
                {
                    _pending.Remove(next.PickupController);
                    continue;
                }

                // Read at start, not at enqueue, so a recycle while queued is reflected.
                UniquePickup pickup = next.PickupController.pickup;

                var candidates = new List<Candidate>();
                // Candidates are fixed now; their list order defines the indices every vote and
                // message uses.
                foreach (NetworkUser user in Players.Connected())
                    candidates.Add(CreateCandidate(user, pickup.pickupIndex));

                if (candidates.Count == 0)
                {
                    Unlock(next.PickupController);
                    continue;
                }

                var session = new Session
                {
                    Id = _nextVoteId++,
                    PickupController = next.PickupController,
                    Pickup = pickup,
                    InitiatorIndex = candidates.FindIndex(c => c.User == next.Initiator),
                    IsReserved = candidates.Exists(c => c.IsReserver),
                    NeedsSelfVote = RequiresSelfVote(pickup.pickupIndex),
                    RecycledFrom = next.RecycledFrom,
                    Candidates = candidates,
                    Duration = LootVoteConfig.VoteTimerSeconds.Value,
                };
                // A timer of 0 or less leaves Deadline at 0: no time limit.
                if (session.Duration > 0)
                    session.Deadline = Time.time + session.Duration;

                _active = session;
                Log.Info($"Vote {session.Id} started for {PickupName(pickup.pickupIndex)} with " +
                         $"{candidates.Count} voter(s)");
                BroadcastStart(session);
                return;
            }
        }

        /// <summary>
        /// A pickup that is being voted on or queued was turned into something else.
        /// </summary>
        public static void OnRecycled(GenericPickupController pickupController, PickupIndex oldIndex,
                                      NetworkUser recycler)
        {
            // The controller already holds the new pickup; oldIndex is what it was before.
            PickupIndex newIndex = pickupController.pickup.pickupIndex;
            bool vote = PickupHooks.ShouldVote(pickupController);
            bool isActive = _active != null && _active.PickupController == pickupController;

            Log.Info($"{PickupName(oldIndex)} was recycled into {PickupName(newIndex)} " +
                     $"({(isActive ? "active vote" : "queued")})");
            string outcome = "";
            if (!vote)
                outcome = " It isn't voted on, so anyone can pick it up.";
            else if (isActive)
                outcome = " The vote starts again.";
            AnnounceRecycled(recycler, oldIndex, newIndex, outcome);

            // The active session is reused under a new id when the new item is voted on; otherwise
            // the item is freed and End starts the next vote.
            if (isActive)
            {
                if (vote)
                    RestartRecycled(_active, oldIndex);
                else
                {
                    Unlock(pickupController);
                    End(_active, SkipVoteIndex);
                }
                return;
            }

            QueuedPickup queued = _queue.Find(q => q.PickupController == pickupController);
            if (queued == null)
                return; // already decided

            // The queued entry keeps the old index so its start message can show what it was
            // recycled from.
            if (vote)
                queued.RecycledFrom = oldIndex;
            else
            {
                _queue.Remove(queued);
                Unlock(pickupController);
                // Listeners hear of it as of a vote with no winner, as when the active one is freed.
                VoteFinished?.Invoke(pickupController, null);
                BroadcastProgress();
            }
        }

        /// <summary>
        /// Keeps the candidates and initiator, but re-checks reservations and the self-vote rule
        /// for the new item, wipes votes and gives the full timer again.
        /// </summary>
        private static void RestartRecycled(Session session, PickupIndex oldIndex)
        {
            UniquePickup pickup = session.PickupController.pickup;
            session.Id = _nextVoteId++;
            session.Pickup = pickup;
            session.RecycledFrom = oldIndex;

            foreach (Candidate candidate in session.Candidates)
            {
                candidate.IsReserver = candidate.User
                    && SoftReserveManager.IsReservedBy(candidate.User, pickup.pickupIndex);
            }

            session.IsReserved = session.Candidates.Exists(c => c.IsReserver);
            session.NeedsSelfVote = RequiresSelfVote(pickup.pickupIndex);
            session.Votes.Clear();
            session.FinalDeadline = 0;
            session.Deadline = session.Duration > 0 ? Time.time + session.Duration : 0;
            Log.Info($"Vote {session.Id} restarted for {PickupName(pickup.pickupIndex)}");
            BroadcastStart(session);
        }

        public static void AnnounceRecycled(NetworkUser recycler, PickupIndex oldIndex,
                                            PickupIndex newIndex, string outcome)
        {
            // Names are escaped for TextMeshPro; without a recycler the passive wording is used
            // and {0} gets an empty string.
            string recyclerName = recycler
                ? Util.EscapeRichTextForTextMeshPro(recycler.userName)
                : null;
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage
            {
                baseToken = $"<style=cEvent>{(recyclerName != null ? "{0} recycled {1} into {2}." : "{1} was recycled into {2}.")}{outcome}</style>",
                paramTokens = new[] { recyclerName ?? "", ColoredPickupName(oldIndex), ColoredPickupName(newIndex) },
            });
        }

        /// <summary>
        /// The name is copied at vote start for the announcements.
        /// </summary>
        private static Candidate CreateCandidate(NetworkUser user, PickupIndex pickupIndex) => new Candidate
        {
            User = user,
            Name = user.userName,
            IsReserver = SoftReserveManager.IsReservedBy(user, pickupIndex),
        };

        private static void BroadcastStart(Session session)
        {
            // Built in Candidates order, so clients' indices match the host's.
            var candidates = new VoteCandidate[session.Candidates.Count];
            for (int i = 0; i < candidates.Length; i++)
            {
                Candidate candidate = session.Candidates[i];
                candidates[i] = Players.ToCandidate(candidate.User, candidate.IsReserver);
            }

            new VoteStartMessage
            {
                VoteId = session.Id,
                PickupIndex = session.Pickup.pickupIndex.value,
                InitiatorIndex = session.InitiatorIndex,
                IsReserved = session.IsReserved,
                NeedsSelfVote = session.NeedsSelfVote,
                RecycledFromIndex = session.RecycledFrom.value,
                QueuedCount = _queue.Count,
                DurationSeconds = session.Duration,
                Candidates = candidates,
            }.Send(NetworkDestination.Clients);
        }

        private static void BroadcastProgress()
        {
            Session session = _active;
            if (session == null)
                return;

            // Four arrays aligned with Candidates: skip and decline flags, whether each has voted,
            // and the candidate index voted for, -1 for no vote, skip or decline.
            var skipped = new bool[session.Candidates.Count];
            var declined = new bool[session.Candidates.Count];
            var hasVoted = new bool[session.Candidates.Count];
            var votedFor = new int[session.Candidates.Count];
            for (int i = 0; i < skipped.Length; i++)
            {
                NetworkUser user = session.Candidates[i].User;
                int vote = -1;
                // On a miss TryGetValue sets vote to 0, but hasVoted is false, so the other flags
                // stay false and votedFor stays -1.
                hasVoted[i] = user && session.Votes.TryGetValue(user.netId, out vote);
                skipped[i] = hasVoted[i] && vote == SkipVoteIndex;
                declined[i] = hasVoted[i] && vote == DeclineVoteIndex;
                votedFor[i] = hasVoted[i] && vote >= 0 ? vote : -1;
            }

            // -1 seconds tells clients there is no deadline.
            float deadline = EffectiveDeadline(session);
            new VoteProgressMessage
            {
                VoteId = session.Id,
                Counts = Tally(session),
                Skipped = skipped,
                Declined = declined,
                HasVoted = hasVoted,
                VotedFor = votedFor,
                VotedCount = session.Votes.Count,
                VoterCount = session.Candidates.Count,
                QueuedCount = _queue.Count,
                SecondsLeft = deadline > 0 ? Mathf.Max(0, deadline - Time.time) : -1,
            }.Send(NetworkDestination.Clients);
        }

        /// <summary>
        /// Returns the earlier of the two deadlines, ignoring unset ones: Deadline 60 and
        /// FinalDeadline 45 give 45, Deadline 0 and 45 give 45, FinalDeadline 70 and Deadline 60
        /// give 60, and both 0 give 0.
        /// </summary>
        private static float EffectiveDeadline(Session session)
        {
            return session.FinalDeadline > 0 && (session.Deadline <= 0 || session.FinalDeadline < session.Deadline)
                ? session.FinalDeadline
                : session.Deadline;
        }

        /// <summary>
        /// Counts votes per candidate and ignores skips and declines: votes 1, 1 and -1 over three
        /// candidates give [0, 2, 0].
        /// </summary>
        private static int[] Tally(Session session)
        {
            var counts = new int[session.Candidates.Count];
            foreach (int vote in session.Votes.Values)
            {
                if (vote >= 0)
                    counts[vote]++;
            }
            return counts;
        }

        /// <summary>
        /// Equals the sum of Tally; zero means nobody voted for any candidate, even if some skipped
        /// or declined.
        /// </summary>
        private static int RealVoteCount(Session session)
        {
            int count = 0;
            foreach (int vote in session.Votes.Values)
            {
                if (vote >= 0)
                    count++;
            }
            return count;
        }

        private static bool HasDeclined(Session session, int candidateIndex)
        {
            NetworkUser user = session.Candidates[candidateIndex].User;
            return user && session.Votes.TryGetValue(user.netId, out int vote) && vote == DeclineVoteIndex;
        }

        /// <summary>
        /// Removes the entries rather than turning them into skips, so those voters must vote
        /// again; the decliner's own entry is kept.
        /// </summary>
        private static void ClearVotesFor(Session session, int candidateIndex)
        {
            NetworkInstanceId netId = session.Candidates[candidateIndex].User.netId;
            // Collected first because Votes can't be changed while it is enumerated.
            var voters = new List<NetworkInstanceId>();
            foreach (var pair in session.Votes)
            {
                if (pair.Value == candidateIndex && pair.Key != netId)
                    voters.Add(pair.Key);
            }
            foreach (NetworkInstanceId voter in voters)
                session.Votes.Remove(voter);
        }

        /// <summary>
        /// Eligible means connected, not declined and, when the item needs a self-vote, voted for
        /// themselves; votes for anyone else still count in the tally but can't win.
        /// </summary>
        private static void Resolve(Session session)
        {
            int[] counts = Tally(session);

            var eligible = new List<int>();
            for (int i = 0; i < session.Candidates.Count; i++)
            {
                NetworkUser user = session.Candidates[i].User;

                bool wantsItem = !HasDeclined(session, i)
                    && (!session.NeedsSelfVote || VotedForSelf(session, i));

                if (Players.IsConnected(user) && wantsItem)
                    eligible.Add(i);
            }

            if (eligible.Count == 0)
            {
                Log.Info($"Vote {session.Id}: nobody can receive the item, unlocking it");
                PickupIndex pickupIndex = session.Pickup.pickupIndex;
                // Only self-vote items and declined votes are announced; an item left because
                // every candidate disconnected is freed silently.
                if (session.NeedsSelfVote)
                    AnnounceLeftForAnyone("Nobody claimed {0}, so anyone can pick it up.", pickupIndex);
                else if (session.Votes.ContainsValue(DeclineVoteIndex))
                    AnnounceLeftForAnyone("Nobody wanted {0}, so anyone can pick it up.", pickupIndex);
                Unlock(session.PickupController);
                End(session, SkipVoteIndex);
                return;
            }

            int winnerIndex = PickWinner(session, counts, eligible, out bool wonTieBreak);
            Candidate winner = session.Candidates[winnerIndex];

            // A failed delivery ends the vote with no winner and doesn't mark the pickup free.
            if (!ItemDelivery.Deliver(session.PickupController, winner.User))
            {
                Log.Info($"Vote {session.Id}: the item no longer exists");
                End(session, SkipVoteIndex);
                return;
            }

            string detail;
            // With no real votes the winner came from NoVoteWinner, so the tally isn't quoted.
            if (RealVoteCount(session) == 0)
                detail = "nobody voted";
            else if (wonTieBreak)
                detail = "won the tie-break";
            else
                detail = $"{counts[winnerIndex]} of {RealVoteCount(session)} votes";

            AnnounceWinner(session, winner, detail);
            End(session, winnerIndex);
        }

        /// <summary>Picks the winning candidate index from a resolved vote's tally and tie rules.</summary>
        private static int PickWinner(Session session, int[] counts, List<int> eligible, out bool wonTieBreak)
        {
            wonTieBreak = false;

            if (RealVoteCount(session) == 0)
                return NoVoteWinner(session, eligible);

            // Highest starts at 0, so if votes went only to ineligible candidates, every eligible
            // one ties at 0.
            int highest = 0;
            foreach (int index in eligible)
                highest = Mathf.Max(highest, counts[index]);

            var tied = eligible.FindAll(i => counts[i] == highest);

            var reservers = tied.FindAll(i => session.Candidates[i].IsReserver);
            // Set before reservers narrow the field: counts [2, 2, 1] with candidate 1 reserving
            // give tied [0, 1], then [1], and candidate 1 wins the tie-break.
            wonTieBreak = tied.Count > 1;
            if (reservers.Count > 0)
                tied = reservers;

            // The Picker rule favours the initiator only when they are among the tied; otherwise
            // the pick is random.
            if (tied.Count > 1
                && LootVoteConfig.TieBreak.Value == TieBreaker.Picker
                && tied.Contains(session.InitiatorIndex))
            {
                return session.InitiatorIndex;
            }

            return tied[_random.Next(tied.Count)];
        }

        /// <summary>
        /// Whether only candidates who voted for themselves can receive the item: lunar, void and
        /// equipment pickups, each as configured.
        /// </summary>
        private static bool RequiresSelfVote(PickupIndex pickupIndex)
        {
            PickupDef def = PickupCatalog.GetPickupDef(pickupIndex);
            if (def == null)
                return false;
            // Lunar pickups follow the lunar setting alone, even if they are also equipment or
            // void.
            if (def.isLunar)
                return LootVoteConfig.LunarNeedsSelfVote.Value;
            return (LootVoteConfig.VoidNeedsSelfVote.Value && LootVoteConfig.IsVoidItem(def))
                || (LootVoteConfig.EquipmentNeedsSelfVote.Value && def.equipmentIndex != EquipmentIndex.None);
        }

        private static bool VotedForSelf(Session session, int candidateIndex)
        {
            NetworkUser user = session.Candidates[candidateIndex].User;
            // True only when the stored vote is the candidate's own index.
            return user && session.Votes.TryGetValue(user.netId, out int vote) && vote == candidateIndex;
        }

        private static void AnnounceLeftForAnyone(string format, PickupIndex pickupIndex)
        {
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage
            {
                baseToken = "<style=cEvent>" + format + "</style>",
                paramTokens = new[] { ColoredPickupName(pickupIndex) },
            });
        }

        /// <summary>
        /// With no votes at all: a reserver wins, preferring the initiator if they reserved it;
        /// otherwise the initiator wins if eligible, else a random eligible candidate.
        /// </summary>
        private static int NoVoteWinner(Session session, List<int> eligible)
        {
            // Called only when nobody voted for a candidate; Resolve guarantees eligible isn't
            // empty.
            var reservers = eligible.FindAll(i => session.Candidates[i].IsReserver);
            if (reservers.Count > 0)
                return !reservers.Contains(session.InitiatorIndex)
                    ? reservers[_random.Next(reservers.Count)]
                    : session.InitiatorIndex;

            // Nobody reserved it: the initiator gets it if they can, otherwise a random eligible
            // candidate does.
            if (eligible.Contains(session.InitiatorIndex))
                return session.InitiatorIndex;
            return eligible[_random.Next(eligible.Count)];
        }

        private static void AnnounceWinner(Session session, Candidate winner, string detail)
        {
            PickupIndex pickupIndex = session.Pickup.pickupIndex;
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage
            {
                baseToken = "<style=cEvent>{0} won {1} ({2}).</style>",
                paramTokens = new[]
                {
                    Util.EscapeRichTextForTextMeshPro(winner.Name),
                    ColoredPickupName(pickupIndex),
                    detail,
                },
            });

            Log.Info($"Vote {session.Id}: {winner.Name} won {PickupName(pickupIndex)} ({detail})");
        }

        /// <summary>
        /// Order matters: the pickup leaves _pending and clients hear the end before listeners run,
        /// and the null check before StartNext stops a second start when a listener's Enqueue
        /// already began one.
        /// </summary>
        private static void End(Session session, int winnerIndex)
        {
            _pending.Remove(session.PickupController);
            new VoteEndedMessage { VoteId = session.Id, WinnerIndex = winnerIndex }
                .Send(NetworkDestination.Clients);

            if (_active == session)
                _active = null;

            // Skip and decline indices give a null winner.
            NetworkUser winner = winnerIndex >= 0 ? session.Candidates[winnerIndex].User : null;
            VoteFinished?.Invoke(session.PickupController, winner);

            if (_active == null)
                StartNext();
        }

        /// <summary>
        /// Removed from _pending even if destroyed; only a live controller is marked free.
        /// </summary>
        private static void Unlock(GenericPickupController pickupController)
        {
            _pending.Remove(pickupController);
            if (pickupController)
                ItemDelivery.MarkFree(pickupController);
        }

        /// <summary>
        /// Ends the active vote for clients but raises no VoteFinished and frees nothing; queued
        /// pickups are simply forgotten.
        /// </summary>
        private static void CancelAll()
        {
            if (_active != null)
            {
                Session session = _active;
                _active = null;
                new VoteEndedMessage { VoteId = session.Id, WinnerIndex = SkipVoteIndex }
                    .Send(NetworkDestination.Clients);
            }

            _queue.Clear();
            _pending.Clear();
        }

        private class Candidate
        {
            public NetworkUser User;
            public string Name;
            public bool IsReserver;
        }

        /// <summary>
        /// One vote; Deadline and FinalDeadline are Time.time values, with 0 meaning unset.
        /// </summary>
        private class Session
        {
            public int Id;
            public GenericPickupController PickupController;
            public UniquePickup Pickup;
            public int InitiatorIndex;
            /// <summary>
            /// True when any candidate reserved the item; sent with the start message.
            /// </summary>
            public bool IsReserved;
            public bool NeedsSelfVote;

            /// <summary>
            /// The item this pickup was recycled from, or none if it wasn't recycled.
            /// </summary>
            public PickupIndex RecycledFrom = PickupIndex.none;

            public List<Candidate> Candidates;
            // Keyed by the voter's NetworkInstanceId; the value is a candidate index, or
            // SkipVoteIndex / DeclineVoteIndex.
            public readonly Dictionary<NetworkInstanceId, int> Votes =
                new Dictionary<NetworkInstanceId, int>();
            /// <summary>
            /// Vote timer in seconds taken at start; 0 or less means no timer, and a restart reuses
            /// it.
            /// </summary>
            public float Duration;
            public float Deadline;
            /// <summary>
            /// Set only while every candidate has voted.
            /// </summary>
            public float FinalDeadline;
        }

        private class QueuedPickup
        {
            public GenericPickupController PickupController;
            public NetworkUser Initiator;
            /// <summary>
            /// Set when the pickup is recycled while queued, and copied into its session.
            /// </summary>
            public PickupIndex RecycledFrom = PickupIndex.none;
        }
    }
}
