/*
 * Shows players' platform avatars on vote-card images, caching each texture by numeric player id.
 * Show applies a cached texture at once; otherwise it parks the image in a waiting list and asks
 * the platform user manager for the avatar, at most once per player every ten seconds. The load
 * callback caches the texture and fills every live image waiting for that player.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace LootVote.Ui
{
    /// <summary>
    /// Steam avatars for the vote cards.
    /// </summary>
    internal static class Avatars
    {
        private const float _retrySeconds = 10f;

        private static readonly Dictionary<ulong, Texture2D> _textures = new Dictionary<ulong, Texture2D>();
        private static readonly Dictionary<ulong, float> _requestTimes = new Dictionary<ulong, float>();
        /// <summary>
        /// Images waiting for an avatar, keyed by player id; one image can appear more than once if
        /// Show is called again before the load arrives.
        /// </summary>
        private static readonly List<KeyValuePair<ulong, RawImage>> _waiting =
            new List<KeyValuePair<ulong, RawImage>>();

        private static GameObject _requestSender;

        public static void Show(RawImage image, NetworkInstanceId userNetId)
        {
            ulong steamId = SteamIdOf(userNetId);
            // A user with a non-empty string id, or no matching user, maps to 0 and gets no
            // avatar, as do platforms without user icons.
            if (steamId == 0 || !CanFetch())
                return;

            if (_textures.TryGetValue(steamId, out Texture2D texture) && texture)
            {
                SetTexture(image, texture);
                return;
            }

            // Drops entries whose image was destroyed before any load arrived.
            _waiting.RemoveAll(waiting => !waiting.Value);
            _waiting.Add(new KeyValuePair<ulong, RawImage>(steamId, image));
            Request(steamId);
        }

        private static bool CanFetch()
        {
            return PlatformSystems.userManager != null
                && PlatformSystems.lobbyManager != null
                && PlatformSystems.lobbyManager.HasMPLobbyFeature(MPLobbyFeatures.UserIcon);
        }

        private static ulong SteamIdOf(NetworkInstanceId userNetId)
        {
            foreach (NetworkUser user in NetworkUser.readOnlyInstancesList)
            {
                if (user && user.netId == userNetId)
                    return string.IsNullOrEmpty(user.id.strValue) ? user.id.value : 0;
            }
            return 0;
        }

        private static void Request(ulong steamId)
        {
            // A request within ten seconds of the last one for this player is skipped; the image
            // is filled if the earlier request answers.
            if (_requestTimes.TryGetValue(steamId, out float lastRequest)
                && Time.unscaledTime - lastRequest < _retrySeconds)
            {
                return;
            }

            _requestTimes[steamId] = Time.unscaledTime;
            if (!_requestSender)
            {
                _requestSender = new GameObject("LootVoteAvatars");
                UnityEngine.Object.DontDestroyOnLoad(_requestSender);
            }

            var platformId = new PlatformID(steamId, string.Empty);
            PlatformSystems.userManager.GetAvatar(
                platformId,
                _requestSender,
                null,
                UserManager.AvatarSize.Medium,
                texture => OnLoaded(steamId, texture));
        }

        private static void SetTexture(RawImage image, Texture2D texture)
        {
            image.texture = texture;
            // White tint leaves the texture's own colours.
            image.color = Color.white;
        }

        private static void OnLoaded(ulong steamId, Texture2D texture)
        {
            // A failed load caches nothing and leaves waiting images in place; a later Show can
            // request again once the ten-second gap has passed.
            if (!texture)
                return;

            _textures[steamId] = texture;
            // Walks backwards so RemoveAt skips nothing; it removes this player's entries and
            // destroyed images of any player.
            for (int i = _waiting.Count - 1; i >= 0; i--)
            {
                KeyValuePair<ulong, RawImage> waiting = _waiting[i];
                if (waiting.Key != steamId && waiting.Value)
                    continue;

                if (waiting.Value)
                    SetTexture(waiting.Value, texture);
                _waiting.RemoveAt(i);
            }
        }
    }
}
