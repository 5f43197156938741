/*
 * Works out how many whole items each player gets from a teleporter batch. Allocate gives every
 * player an equal share of the whole batch less the yellows already won, moves gifted shares to
 * their target, and pools rejected and disconnected shares, spreading that pool evenly over the
 * players keeping theirs, or over gift recipients if nobody keeps. ToWholeItems scales those
 * entitlements to the item count, floors them, and hands leftover items out by largest fractional
 * part, with ties broken by a shuffle from the caller's Random, so a fixed seed gives a fixed
 * result.
 */
using System;
using System.Collections.Generic;

namespace LootVote
{
    /// <summary>
    /// What one player did with their share of a teleporter batch.
    /// </summary>
    internal enum SplitChoice
    {
        /// <summary>No choice made.</summary>
        Undecided,
        /// <summary>
        /// Keeps this player's own share; Undecided is treated the same way by Allocate.
        /// </summary>
        Take,
        /// <summary>
        /// Passes the share to the player at GiveTarget; an invalid target turns it into a Take.
        /// </summary>
        Give,
        /// <summary>Decline the share outright, handed to the people keeping theirs.</summary>
        Reject
    }

    /// <summary>One player's part in a teleporter batch, as far as the maths is concerned.</summary>
    internal class SplitPlayer
    {
        public SplitChoice Choice;
        /// <summary>
        /// Yellow items this player has already won, taken off their share of the batch.
        /// </summary>
        public int YellowsWon;
        /// <summary>Index of the player they want to give to, or -1.</summary>
        public int GiveTarget = -1;
        /// <summary>
        /// A disconnected player's share is pooled with the rejected ones, whatever their Choice.
        /// </summary>
        public bool Connected = true;
    }

    /// <summary>
    /// Pure maths for splitting a teleporter batch between whoever was online when the teleporter fired.
    /// No Unity, no network, no player lookup, so it can be unit tested outside the game.
    /// </summary>
    internal static class SplitAllocation
    {
        /// <summary>
        /// Tolerance so that float error such as 1.9999999999 still floors to 2, and near-equal
        /// fractions count as ties.
        /// </summary>
        private const double _epsilon = 1e-9;

        /// <summary>
        /// Splits <paramref name="splitItemCount"/> items between the players and returns how many whole items each
        /// gets, or null when nobody can take them. Fractional remainders are handed out in an order shuffled with
        /// the supplied RNG.
        /// </summary>
        public static int[] Allocate(int splitItemCount, int totalBatchItems, IReadOnlyList<SplitPlayer> players, Random random)
        {
            int playerCount = players.Count;
            if (playerCount == 0 || splitItemCount <= 0)
            {
                return null;
            }

            // Each player's fair share of the whole batch, less the yellow items they have already won.
            double each = (double)totalBatchItems / playerCount;
            var entitlement = new double[playerCount];
            var isTaker = new bool[playerCount];
            var isRecipient = new bool[playerCount];
            double rejectedPool = 0;

            for (int i = 0; i < playerCount; i++)
            {
                SplitPlayer player = players[i];
                // Example: 6 batch items and 3 players give 2.0 each; a player who already won 3
                // yellows gets max(0, -1) = 0, never a negative share.
                double exposure = Math.Max(0, each - player.YellowsWon);
                if (!player.Connected)
                {
                    rejectedPool += exposure;   // a disconnected player's share is pooled like a rejected one
                    continue;
                }
                switch (player.Choice)
                {
                    // A gift lands on the target even if the target is giving or rejecting their
                    // own share; the target is then a recipient but not a taker.
                    case SplitChoice.Give when IsValidGiftTarget(players, i, player.GiveTarget):
                        entitlement[player.GiveTarget] += exposure;
                        isRecipient[player.GiveTarget] = true;
                        break;
                    case SplitChoice.Reject:
                        rejectedPool += exposure;
                        break;
                    default:   // a gift without a valid target is kept rather than dropped
                        entitlement[i] += exposure;
                        isTaker[i] = true;
                        break;
                }
            }

            // Example: three shares of 2.0; A takes, B rejects and C gives to A, so A holds 2 + 2,
            // then B's 2 goes to A as the only taker, for 6 of 6.
            if (!DistributeRejected(entitlement, isTaker, isRecipient, rejectedPool))
            {
                return null;   // nobody can take the items
            }

            // splitItemCount may differ from totalBatchItems; ToWholeItems rescales the
            // entitlements to it.
            return ToWholeItems(entitlement, splitItemCount, random);
        }

        private static bool IsValidGiftTarget(IReadOnlyList<SplitPlayer> players, int giver, int target)
        {
            return target >= 0 && target < players.Count && target != giver && players[target].Connected;
        }

        /// <summary>
        /// Rejected shares go to whoever is keeping theirs. If nobody is keeping a share, they go to whoever was
        /// gifted one instead. Returns false when there is nobody at all to take them.
        /// </summary>
        private static bool DistributeRejected(double[] entitlements, bool[] isTaker, bool[] isRecipient,
            double rejectedPool)
        {
            var recipients = new List<int>();
            for (int i = 0; i < isTaker.Length; i++)
            {
                if (isTaker[i])
                {
                    recipients.Add(i);
                }
            }
            // Gift recipients are only a fallback, so while anyone is taking, they get nothing
            // from the pool.
            if (recipients.Count == 0)
            {
                for (int i = 0; i < isRecipient.Length; i++)
                {
                    if (isRecipient[i])
                    {
                        recipients.Add(i);
                    }
                }
            }
            if (recipients.Count == 0)
            {
                return false;
            }

            foreach (int i in recipients)
            {
                // The pool is split evenly, not in proportion to what each recipient already
                // holds.
                entitlements[i] += rejectedPool / recipients.Count;
            }
            return true;
        }

        private static int[] ToWholeItems(double[] entitlements, int itemCount, Random random)
        {
            double total = 0;
            foreach (double value in entitlements)
            {
                total += value;
            }
            // The total is zero when every share was wiped out by yellows already won, so nothing
            // can be split.
            if (total <= 0)
            {
                return null;
            }

            int count = entitlements.Length;
            var items = new int[count];
            var fractions = new double[count];
            int assigned = 0;
            for (int i = 0; i < count; i++)
            {
                // Example: 5 items over entitlements 2, 1, 1 give 2.5, 1.25, 1.25; floors of 2, 1,
                // 1 leave one item, which goes to the largest fraction, player 0.
                double exact = itemCount * entitlements[i] / total;
                items[i] = (int)Math.Floor(exact + _epsilon);
                fractions[i] = exact - items[i];
                assigned += items[i];
            }

            var remainderOrder = new List<int>();
            for (int i = 0; i < count; i++)
            {
                // Players with no entitlement never receive a remainder item.
                if (entitlements[i] > 0)
                {
                    remainderOrder.Add(i);
                }
            }
            Shuffle(remainderOrder, random);
            var sorted = StableSortDescending(remainderOrder, fractions);

            int scan = 0;
            // The leftover equals the sum of the fractions, which is below the number of players
            // with entitlement, so normally nobody gets more than one extra; the modulo wraps the
            // scan.
            while (assigned < itemCount)
            {
                items[sorted[scan % sorted.Count]]++;
                assigned++;
                scan++;
            }

            return items;
        }

        private static void Shuffle(List<int> list, Random random)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                // Fisher-Yates: each position swaps with a random index at or below it, so every
                // order is equally likely for a fair Random.
                int swap = random.Next(i + 1);
                int temp = list[i];
                list[i] = list[swap];
                list[swap] = temp;
            }
        }

        /// <summary>
        /// Insertion sort that moves an index ahead of earlier ones only when its key is larger by
        /// more than epsilon, so near-equal fractions keep their shuffled order.
        /// </summary>
        private static List<int> StableSortDescending(List<int> indices, double[] keys)
        {
            var sorted = new List<int>(indices.Count);
            foreach (int index in indices)
            {
                int position = sorted.Count;
                while (position > 0 && keys[sorted[position - 1]] < keys[index] - _epsilon)
                {
                    position--;
                }
                sorted.Insert(position, index);
            }
            return sorted;
        }
    }
}
