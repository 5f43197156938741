using System;
using System.Collections.Generic;
using System.Linq;
using LootVote.Networking;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Random = System.Random;

namespace LootVote
{
	// Manages one player drop event at a time. The event begins when a player drops items on the teleporter
	// and queues any batch that becomes ready before the current event finishes.
	internal static class TeleporterSplitManager
	{
		/// <summary>
		/// Choices and Targets run parallel to Candidates, one slot per player.
		/// </summary>
		private class Session
		{
			public int Id;
			public Batch Batch;
			public List<NetworkUser> Candidates;
			public SplitChoice[] Choices;
			public int[] Targets;
		}

		/// <summary>
		/// One teleporter drop. ExpectedCount counts created droplets and LandedCount counts those
		/// that arrived.
		/// </summary>
		private class Batch
		{
			public int Id;
			public int ExpectedCount;
			public bool DropFinished;
			public float DroppedAt;
			public int LandedCount;
			public bool SplitStarted;
			public List<GenericPickupController> Held = new List<GenericPickupController>();
			// Yellow items in the batch waiting out their regular item vote
			public HashSet<GenericPickupController> YellowVotes = new HashSet<GenericPickupController>();
			public Dictionary<NetworkUser, int> YellowsWon = new Dictionary<NetworkUser, int>();
		}

		private static readonly List<Batch> _batches = new List<Batch>();
		private static readonly List<Batch> _readyQueue = new List<Batch>();
		private static readonly HashSet<GenericPickupController> _held = new HashSet<GenericPickupController>();
		private static readonly Random _random = new Random();
		private static int _nextBatchId = 1;
		private static int _nextSplitId = 1;
		private static Session _active;

		// Safety net: droplets that never land won't hold up a drop event forever
		private const float _landingTimeoutSeconds = 6f;

		public static void Init()
		{
			VoteManager.VoteFinished += OnVoteFinished;
			Stage.onServerStageBegin += OnServerStageBegin;
			Run.onRunDestroyGlobal += OnRunDestroyed;
		}

		public static bool IsHeld(GenericPickupController pickupController)
		{
			return _held.Contains(pickupController);
		}

		// Everything the mod is currently sitting on, for debug tools
		public static IEnumerable<GenericPickupController> Held()
		{
			return _held;
		}

		public static void OnRecycled(GenericPickupController pickupController, PickupIndex oldIndex, NetworkUser recycler)
		{
			VoteManager.AnnounceRecycled(recycler, oldIndex, pickupController.pickup.pickupIndex, String.Empty);
			// Clients show the recycled item in the running split
			if (_active != null && _active.Batch.Held.Contains(pickupController))
			{
				BroadcastProgress(_active);
			}
		}

		// A player teleporter drop event: each drop starts a new batch, and all of its pickup droplets
		// are counted into that batch.
		public static int BeginBatch()
		{
			Batch batch = new Batch();
			batch.Id = _nextBatchId++;
			_batches.Add(batch);
			return batch.Id;
		}

		public static void OnDropletCreated(int batchId)
		{
			Batch batch = FindBatch(batchId);
			if (batch != null)
			{
				batch.ExpectedCount++;
			}
		}

		public static void EndBatchDrop(int batchId)
		{
			Batch batch = FindBatch(batchId);
			if (batch != null)
			{
				batch.DropFinished = true;
				batch.DroppedAt = Time.time;
				// No droplets were created, so nothing will ever land for this batch.
				if (batch.ExpectedCount == 0)
				{
					_batches.Remove(batch);
				}
			}
		}

		public static void OnItemLanded(int batchId, GenericPickupController pickupController)
		{
			// A batch that is already queued or being split is still found. Droplets that land
			// while it waits in the queue join its split. Once SplitStarted is set they go free.
			Batch batch = FindBatch(batchId) ?? FindQueuedBatch(batchId);
			if (batch == null || batch.SplitStarted)
			{
				// Already split: this one landed late, so it is left free for anyone
				ItemDelivery.MarkFree(pickupController);
				return;
			}
			batch.LandedCount++;
			PickupDef pickupDef = PickupCatalog.GetPickupDef(pickupController.pickup.pickupIndex);
			if (pickupDef != null && IsYellow(pickupDef) && LootVoteConfig.IsTierEnabled(pickupDef))
			{
				// Yellows still get their own vote. This event waits for them before it starts.
				batch.YellowVotes.Add(pickupController);
				VoteManager.Enqueue(pickupController, initiator: null);
			}
			else
			{
				batch.Held.Add(pickupController);
				_held.Add(pickupController);
			}
			CheckReady(batch, force: false);
		}

		// Re-checks pending drop events so the landing timeout takes effect.
		public static void Tick()
		{
			for (int i = _batches.Count - 1; i >= 0; i--)
			{
				// CheckReady may remove batches from the list, so the bound is rechecked before
				// each access. Walking backwards means a removal doesn't skip the next batch.
				if (i < _batches.Count)
				{
					CheckReady(_batches[i], force: false);
				}
			}
		}

		// ----- Server side -----

		// A candidate's answer, with their pick of a player to gift. A give with no valid
		// target is ignored.
		public static void ReceiveChoice(int splitId, NetworkInstanceId voterNetId, SplitChoice choice, int targetIndex)
		{
			Session session = _active;
			if (session == null || session.Id != splitId || choice == SplitChoice.Undecided)
			{
				return;
			}
			// The Unity null check skips users whose objects have been destroyed.
			int index = session.Candidates.FindIndex(user => user && user.netId == voterNetId);
			if (index < 0)
			{
				Log.Warning($"Ignoring split choice from unknown player {voterNetId}");
				return;
			}
			// A gift must name another candidate, not the giver. The index is into this session's
			// Candidates list.
			bool hasValidTarget = targetIndex >= 0 && targetIndex < session.Candidates.Count && targetIndex != index;
			if (choice == SplitChoice.Give && !hasValidTarget)
			{
				return;
			}
			session.Choices[index] = choice;
			// Targets holds -1 whenever the choice isn't Give. A player may change their answer
			// until everyone has decided.
			session.Targets[index] = choice == SplitChoice.Give ? targetIndex : -1;
			BroadcastProgress(session);
			if (Array.IndexOf(session.Choices, SplitChoice.Undecided) < 0)
			{
				Resolve(session);
			}
		}

		// Debug hook: resolve anything split right now with whatever choices are in
		public static void ForceEnd()
		{
			if (NetworkServer.active && _active != null)
			{
				Resolve(_active);
			}
		}

		// Debug hook: split now, including batches still waiting on landings or yellow votes
		public static void ForceResolveAll()
		{
			if (!NetworkServer.active)
			{
				return;
			}
			foreach (Batch batch in _batches.ToArray())
			{
				CheckReady(batch, force: true);
			}
			// Each Resolve ends a session and starts the next queued one. The cap allows one pass
			// for the active session plus one per queued batch, so the loop always ends.
			int steps = _readyQueue.Count + 1;
			while (_active != null && steps-- > 0)
			{
				Resolve(_active);
			}
		}

		private static Batch FindBatch(int batchId)
		{
			return _batches.Find(batch => batch.Id == batchId);
		}

		private static Batch FindQueuedBatch(int batchId)
		{
			if (_active != null && _active.Batch.Id == batchId)
			{
				return _active.Batch;
			}
			return _readyQueue.Find(batch => batch.Id == batchId);
		}

		private static bool IsYellow(PickupDef pickupDef)
		{
			return pickupDef.isBoss || pickupDef.itemTier == ItemTier.VoidBoss;
		}

		private static void OnVoteFinished(GenericPickupController pickupController, NetworkUser winner)
		{
			// Only batches still waiting are searched. Once a batch is queued, its remaining
			// yellow votes no longer feed YellowsWon.
			Batch batch = _batches.Find(b => b.YellowVotes.Contains(pickupController));
			if (batch == null)
			{
				return;
			}
			batch.YellowVotes.Remove(pickupController);
			// A vote with no winner still clears the wait but counts toward nobody.
			if (winner)
			{
				batch.YellowsWon.TryGetValue(winner, out int won);
				batch.YellowsWon[winner] = won + 1;
			}
			CheckReady(batch, force: false);
		}

		private static void CheckReady(Batch batch, bool force)
		{
			if (!_batches.Contains(batch))
			{
				return;
			}
			// DroppedAt is only set by EndBatchDrop, so this only matters once DropFinished holds.
			// For example, a drop that finished at 10.0 counts as timed out from 16.0 onward.
			bool timedOut = Time.time - batch.DroppedAt > _landingTimeoutSeconds;
			bool ready = batch.LandedCount >= batch.ExpectedCount || timedOut;
			// Force skips every wait, including a drop that hasn't finished and open yellow votes.
			if (!force && (!batch.DropFinished || !ready || batch.YellowVotes.Count > 0))
			{
				return;
			}
			_batches.Remove(batch);
			// A batch with nothing held is dropped without a split. This happens when every item
			// was a yellow handled by its own vote.
			if (batch.Held.Count == 0)
			{
				return;
			}
			_readyQueue.Add(batch);
			if (_active == null)
			{
				StartNext();
			}
		}

		private static void StartNext()
		{
			while (_readyQueue.Count > 0)
			{
				Batch batch = _readyQueue[0];
				_readyQueue.RemoveAt(0);
				batch.SplitStarted = true;
				// Destroyed droplets are dropped before the split, so Held, PickupIndices and the
				// deal all see the same items.
				batch.Held.RemoveAll(pickupController => !pickupController);
				if (batch.Held.Count == 0)
				{
					continue;
				}
				// This list is fixed for the whole session. Choices, Targets and the counts from
				// Allocate are all indexed by it.
				List<NetworkUser> candidates = Players.Connected();
				if (candidates.Count == 0)
				{
					Release(batch);
					continue;
				}
				Session session = new Session();
				session.Id = _nextSplitId++;
				session.Batch = batch;
				session.Candidates = candidates;
				session.Choices = new SplitChoice[candidates.Count];
				session.Targets = new int[candidates.Count];
				for (int i = 0; i < session.Targets.Length; i++)
				{
					session.Targets[i] = -1;
				}
				_active = session;
				Log.Info($"Split {session.Id} started with {batch.Held.Count} item(s) for {candidates.Count} player(s)");
				BroadcastStart(session);
				return;
			}
		}

		private static int YellowsWonBy(Batch batch, NetworkUser user)
		{
			return batch.YellowsWon.TryGetValue(user, out int won) ? won : 0;
		}

		// The batch's items still in hand as pickup index values, none when a droplet is gone
		private static int[] PickupIndices(Batch batch)
		{
			int[] indices = new int[batch.Held.Count];
			for (int i = 0; i < indices.Length; i++)
			{
				GenericPickupController pickupController = batch.Held[i];
				// Using none keeps each entry at the same position as its droplet in Held.
				indices[i] = pickupController ? pickupController.pickup.pickupIndex.value : PickupIndex.none.value;
			}
			return indices;
		}

		private static void BroadcastStart(Session session)
		{
			VoteCandidate[] candidates = new VoteCandidate[session.Candidates.Count];
			int[] yellows = new int[session.Candidates.Count];
			for (int i = 0; i < candidates.Length; i++)
			{
				candidates[i] = Players.ToCandidate(session.Candidates[i], false);
				yellows[i] = YellowsWonBy(session.Batch, session.Candidates[i]);
			}
			new SplitStartMessage
			{
				SplitId = session.Id,
				PickupIndices = PickupIndices(session.Batch),
				Candidates = candidates,
				YellowsWon = yellows
			}.Send(NetworkDestination.Clients);
		}

		private static void BroadcastProgress(Session session)
		{
			new SplitProgressMessage
			{
				SplitId = session.Id,
				Choices = session.Choices,
				Targets = session.Targets,
				PickupIndices = PickupIndices(session.Batch)
			}.Send(NetworkDestination.Clients);
		}

		private static void Resolve(Session session)
		{
			Batch batch = session.Batch;
			List<SplitPlayer> players = new List<SplitPlayer>();
			for (int i = 0; i < session.Candidates.Count; i++)
			{
				NetworkUser user = session.Candidates[i];
				players.Add(new SplitPlayer
				{
					Choice = session.Choices[i],
					GiveTarget = session.Targets[i],
					YellowsWon = YellowsWonBy(batch, user),
					Connected = Players.IsConnected(user)
				});
			}
			// Items holds only live droplets. The loop below clears every entry, destroyed ones
			// included, from _held.
			List<GenericPickupController> items = batch.Held.FindAll(pickupController => pickupController);
			foreach (GenericPickupController pickupController in batch.Held)
			{
				// No matter how this ends, the mod holds none of this batch any more
				_held.Remove(pickupController);
			}
			// Counts come back in candidate order. A null result is the no-claims case.
			int[] counts = SplitAllocation.Allocate(items.Count, batch.ExpectedCount, players, _random);
			if (counts == null)
			{
				// Nobody claimed anything: the items are left free for anyone
				Release(batch);
				Announce("Nobody took the teleporter items, so they're free for anyone.");
			}
			else
			{
				DealItems(session, items, counts);
			}
			End(session);
		}

		private static void DealItems(Session session, List<GenericPickupController> items, int[] counts)
		{
			// Counts are fixed per player, so shuffling decides which items each player receives.
			Shuffle(items);
			int next = 0;
			List<string> parts = new List<string>();
			for (int i = 0; i < counts.Length; i++)
			{
				NetworkUser user = session.Candidates[i];
				List<string> received = new List<string>();
				// This stops at the end of the list even if the counts add up to more than the
				// items available.
				for (int j = 0; j < counts[i] && next < items.Count; j++)
				{
					GenericPickupController pickupController = items[next++];
					PickupIndex pickup = pickupController.pickup.pickupIndex;
					// Failed deliveries are left out of the announcement.
					if (ItemDelivery.Deliver(pickupController, user))
					{
						received.Add(VoteManager.ColoredPickupName(pickup));
					}
				}
				if (received.Count > 0)
				{
					// Player names are escaped so they can't inject rich-text tags into the chat
					// line.
					string name = Util.EscapeRichTextForTextMeshPro(user.userName);
					parts.Add($"{name} got {ItemSummary.Join(received)}");
				}
			}
			Announce("Teleporter split: " + string.Join("; ", parts) + ".");
			Log.Info($"Split {session.Id} resolved: {string.Join(", ", counts)}");
		}

		private static void End(Session session)
		{
			new SplitEndedMessage { SplitId = session.Id }.Send(NetworkDestination.Clients);
			// The queue only moves on when the session ending is the current one.
			if (_active == session)
			{
				_active = null;
				StartNext();
			}
		}

		// Leaves a batch's items free for anyone
		private static void Release(Batch batch)
		{
			foreach (GenericPickupController pickupController in batch.Held)
			{
				_held.Remove(pickupController);
				if (pickupController)
				{
					ItemDelivery.MarkFree(pickupController);
				}
			}
		}

		private static void Announce(string text)
		{
			Chat.SimpleChatMessage message = new Chat.SimpleChatMessage();
			// The text goes in as a parameter, so the style tag wraps the whole line.
			message.baseToken = "<style=cEvent>{0}</style>";
			message.paramTokens = new[] { text };
			Chat.SendBroadcastChat(message);
		}

		private static void Shuffle(List<GenericPickupController> items)
		{
			for (int i = items.Count - 1; i > 0; i--)
			{
				// j ranges over 0..i inclusive, which makes this a uniform Fisher–Yates shuffle.
				int j = _random.Next(i + 1);
				GenericPickupController tmp = items[i];
				items[i] = items[j];
				items[j] = tmp;
			}
		}

		// ----- Stage and end cleanup, so no active session leaks between runs -----

		private static void OnServerStageBegin(Stage stage)
		{
			Clear();
		}

		private static void OnRunDestroyed(Run run)
		{
			// Clients keep no batches, so only the server clears state when a run is destroyed.
			if (NetworkServer.active)
			{
				Clear();
			}
		}

		private static void Clear()
		{
			if (_active != null)
			{
				// Cancel anyone still mid-vote: the split is gone, so nothing deals them anything
				new SplitEndedMessage { SplitId = _active.Id }.Send(NetworkDestination.Clients);
				_active = null;
			}
			_batches.Clear();
			_readyQueue.Clear();
			_held.Clear();
		}
	}
}
