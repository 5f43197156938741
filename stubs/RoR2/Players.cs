// Stand-in for the game's players (RoR2): network users, masters with their inventories, bodies
// with health, the local user and the platform's avatar service. Join, Leave, Kill and Respawn
// are the stand-in's own host side.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
	public struct NetworkUserId : IEquatable<NetworkUserId>
	{
		public readonly ulong value;
		public readonly string strValue;

		public NetworkUserId(ulong value, string strValue)
		{
			this.value = value;
			this.strValue = strValue;
		}

		public bool Equals(NetworkUserId other) => value == other.value && strValue == other.strValue;
		public override bool Equals(object obj) => obj is NetworkUserId other && Equals(other);
		public override int GetHashCode() => value.GetHashCode();
	}

	public class NetworkUser : NetworkBehaviour
	{
		static readonly List<NetworkUser> _instances = new List<NetworkUser>();
		static uint _nextNetId = 1;
		static readonly List<string> _accounts = new List<string>();

		public static ReadOnlyCollection<NetworkUser> readOnlyInstancesList => _instances.Where(user => user).ToList().AsReadOnly();

		public static event Action<NetworkUser> onNetworkUserDiscovered;

		public string userName = "";
		public NetworkUserId id;
		public CharacterMaster master;

		#region Stand-in host side
		// A player connects: a user, a master with an inventory, and a body of the next survivor.
		// Ids carry a numeric platform id, the same for a name in every run and on every rejoin, as
		// an account's is. The first to join on a host is the local player.
		public static NetworkUser Join(string name, bool isLocal = false)
		{
			uint netId = _nextNetId++;
			if (!_accounts.Contains(name.ToLowerInvariant()))
			{
				_accounts.Add(name.ToLowerInvariant());
			}
			var user = new GameObject(name + "User").AddComponent<NetworkUser>();
			user.userName = name;
			user.netId = new NetworkInstanceId(netId);
			user.id = new NetworkUserId(76561190000000001UL + (ulong)_accounts.IndexOf(name.ToLowerInvariant()), "");
			user.isLocalPlayer = isLocal;
			user.connectionToClient = new NetworkConnection { connectionId = isLocal ? 0 : (int)netId, playerName = name };

			var masterObject = new GameObject(name + "Master");
			user.master = masterObject.AddComponent<CharacterMaster>();
			user.master.inventory = masterObject.AddComponent<Inventory>();
			user.master.playerCharacterMasterController = masterObject.AddComponent<PlayerCharacterMasterController>();
			user.master.playerCharacterMasterController.networkUser = user;
			user.master.bodyPrefab = BodyCatalog.GetBodyPrefab((BodyIndex)(_instances.Count % BodyCatalog.bodyCount));
			_instances.Add(user);
			if (isLocal)
			{
				LocalUserManager.GetFirstLocalUser().currentNetworkUser = user;
			}
			user.master.Respawn();
			onNetworkUserDiscovered?.Invoke(user);
			return user;
		}

		// The player disconnects: their user goes, their master stays behind without a body.
		public void Leave()
		{
			master.playerCharacterMasterController.isConnected = false;
			master.Kill();
			DestroyImmediately(gameObject);
		}

		public static NetworkUser Find(string name) => _instances.FirstOrDefault(user => user && string.Equals(user.userName, name, StringComparison.OrdinalIgnoreCase));

		// Everyone goes, as when the run ends.
		internal static void RemoveAll()
		{
			foreach (NetworkUser user in _instances.Where(user => user))
			{
				if (user.master)
				{
					DestroyImmediately(user.master.gameObject);
				}
				DestroyImmediately(user.gameObject);
			}
			_instances.Clear();
			LocalUserManager.GetFirstLocalUser().currentNetworkUser = null;
		}

		internal static void DestroyImmediately(UnityEngine.Object obj)
		{
			UnityEngine.Object.Destroy(obj);
			EngineHost.DestroyPending();
		}
		#endregion
	}

	public class PlayerCharacterMasterController : MonoBehaviour
	{
		static readonly List<PlayerCharacterMasterController> _instances = new List<PlayerCharacterMasterController>();

		public static ReadOnlyCollection<PlayerCharacterMasterController> instances => _instances.Where(player => player).ToList().AsReadOnly();

		public bool isConnected = true;
		public NetworkUser networkUser;

		void Awake() => _instances.Add(this);

		void OnDestroy() => _instances.Remove(this);
	}

	public class CharacterMaster : MonoBehaviour
	{
		CharacterBody _body;

		public Inventory inventory;
		public GameObject bodyPrefab;
		public PlayerCharacterMasterController playerCharacterMasterController;

		public CharacterBody GetBody() => _body ? _body : null;

		#region Stand-in host side
		// A fresh body of the master's survivor, alive, holding the master's inventory.
		public CharacterBody Respawn()
		{
			if (GetBody())
			{
				return _body;
			}
			var bodyObject = new GameObject(name.Replace("Master", "Body"));
			_body = bodyObject.AddComponent<CharacterBody>();
			_body.master = this;
			_body.bodyIndex = BodyCatalog.FindBodyIndex(bodyPrefab);
			_body.healthComponent = bodyObject.AddComponent<HealthComponent>();
			_body.equipmentSlot = bodyObject.AddComponent<EquipmentSlot>();
			_body.equipmentSlot.characterBody = _body;
			bodyObject.AddComponent<Interactor>();
			return _body;
		}

		// The body dies and is gone; the master waits to respawn.
		public void Kill()
		{
			if (GetBody())
			{
				_body.healthComponent.alive = false;
				NetworkUser.DestroyImmediately(_body.gameObject);
			}
		}
		#endregion
	}

	public class CharacterBody : MonoBehaviour
	{
		public CharacterMaster master;
		public BodyIndex bodyIndex = BodyIndex.None;
		public HealthComponent healthComponent;
		public EquipmentSlot equipmentSlot;
		public Texture portraitIcon;

		public Inventory inventory => master ? master.inventory : null;
	}

	public class HealthComponent : MonoBehaviour
	{
		public bool alive = true;
	}

	public class Interactor : MonoBehaviour
	{
	}

	public class Inventory : MonoBehaviour
	{
		public struct EquipmentLocation
		{
			public int slot;
		}

		public struct EquipmentLocationQueryArgs
		{
			public static EquipmentLocationQueryArgs defaultPickup => default;
		}

		readonly Dictionary<ItemIndex, int> _items = new Dictionary<ItemIndex, int>();
		readonly EquipmentIndex[] _equipment = { EquipmentIndex.None };

		public static event Action<Inventory> onInventoryChangedGlobal;

		public EquipmentLocation activeEquipmentLocation => new EquipmentLocation { slot = 0 };

		public void GiveItemPermanent(ItemIndex itemIndex, int count = 1)
		{
			_items.TryGetValue(itemIndex, out int had);
			_items[itemIndex] = had + count;
			onInventoryChangedGlobal?.Invoke(this);
		}

		public int GetItemCountEffective(ItemIndex itemIndex) => _items.TryGetValue(itemIndex, out int count) ? count : 0;

		public int GetTotalItemCountOfTier(ItemTier tier) => _items.Where(item => ItemCatalog.GetItemDef(item.Key)?.tier == tier).Sum(item => item.Value);

		public EquipmentIndex GetEquipmentIndex() => _equipment[activeEquipmentLocation.slot];

		public EquipmentIndex GetEquipmentIndex(ref EquipmentLocation location) => _equipment[location.slot];

		public void SetEquipmentIndex(EquipmentIndex equipmentIndex, ref EquipmentLocation location)
		{
			_equipment[location.slot] = equipmentIndex;
			onInventoryChangedGlobal?.Invoke(this);
		}

		// The first empty slot, else the active one.
		public EquipmentLocation FindBestEquipmentLocationOrCurrent(ref EquipmentLocationQueryArgs args)
		{
			int empty = Array.IndexOf(_equipment, EquipmentIndex.None);
			return empty >= 0 ? new EquipmentLocation { slot = empty } : activeEquipmentLocation;
		}

		// The stand-in's own: what the inventory holds, as text.
		public string Describe()
		{
			IEnumerable<string> items = _items.Where(item => item.Value > 0).Select(item => $"{Language.GetString(ItemCatalog.GetItemDef(item.Key).nameToken)} x{item.Value}");
			string equipment = GetEquipmentIndex() == EquipmentIndex.None ? "none" : Language.GetString(EquipmentCatalog.GetEquipmentDef(GetEquipmentIndex()).nameToken);
			return $"items: {(items.Any() ? string.Join(", ", items) : "none")}; equipment: {equipment}";
		}
	}

	public class LocalUser
	{
		MPEventSystem _eventSystem;

		public NetworkUser currentNetworkUser;

		public CharacterBody cachedBody => currentNetworkUser && currentNetworkUser.master ? currentNetworkUser.master.GetBody() : null;

		public PauseScreenController pauseScreenController { get; private set; }

		public MPEventSystem eventSystem => _eventSystem ? _eventSystem : _eventSystem = new GameObject("MPEventSystem").AddComponent<MPEventSystem>();

		// The passthrough of whatever the pointer is over, if it has one.
		public UIInputPassthrough GetUIPassthrough() => On.RoR2.LocalUser.ChainGetUIPassthrough(self =>
		{
			GameObject over = self.eventSystem.pointerOver;
			return over ? over.GetComponent<UIInputPassthrough>() : null;
		})(this);

		#region Stand-in host side
		public void SetPaused(bool paused)
		{
			if (paused && !pauseScreenController)
			{
				pauseScreenController = new GameObject("PauseScreen").AddComponent<PauseScreenController>();
			}
			else if (!paused && pauseScreenController)
			{
				NetworkUser.DestroyImmediately(pauseScreenController.gameObject);
			}
		}

		// While the cursor is up the character only moves when the UI lets movement through.
		public bool MovementPassesThrough()
		{
			UIInputPassthrough passthrough = CursorOpener.anyOpen ? GetUIPassthrough() : null;
			return !CursorOpener.anyOpen || (passthrough && passthrough.OnlyAllowMovement);
		}
		#endregion
	}

	public static class LocalUserManager
	{
		static readonly LocalUser _first = new LocalUser();

		public static LocalUser GetFirstLocalUser() => _first;
	}

	public static class Util
	{
		public static NetworkUser LookUpBodyNetworkUser(CharacterBody body)
		{
			CharacterMaster master = body ? body.master : null;
			return master && master.playerCharacterMasterController ? master.playerCharacterMasterController.networkUser : null;
		}

		// Closes any tag a name could open: '<' becomes a look-alike that isn't parsed.
		public static string EscapeRichTextForTextMeshPro(string text) => text.Replace("<", "<noparse><</noparse>");

		public static string GenerateColoredString(string text, Color32 color) => $"<color=#{color.r:X2}{color.g:X2}{color.b:X2}>{text}</color>";
	}

	[Flags]
	public enum MPLobbyFeatures { None = 0, UserIcon = 1 }

	// The platform's avatar service: each request is answered a frame later with a blank avatar.
	public class UserManager
	{
		public enum AvatarSize { Small, Medium, Large }

		public void GetAvatar(PlatformID id, GameObject requestSender, Texture2D cachedTexture, AvatarSize size, Action<Texture2D> onReceived)
		{
			int pixels = size == AvatarSize.Small ? 32 : size == AvatarSize.Medium ? 64 : 184;
			EngineHost.NextFrame(() => onReceived(new Texture2D(pixels, pixels) { name = $"avatar {id.ID}" }));
		}
	}

	public class LobbyManager
	{
		public MPLobbyFeatures features = MPLobbyFeatures.UserIcon;

		public bool HasMPLobbyFeature(MPLobbyFeatures feature) => (features & feature) == feature;
	}

	public static class PlatformSystems
	{
		public static UserManager userManager = new UserManager();
		public static LobbyManager lobbyManager = new LobbyManager();
	}
}

// The platform's id for a player; the game declares it outside any namespace.
public struct PlatformID
{
	public readonly ulong ID;
	public readonly string stringID;

	public PlatformID(ulong id, string stringId)
	{
		ID = id;
		stringID = stringId;
	}
}
