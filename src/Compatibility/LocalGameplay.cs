/*
 * Provides game-state checks: the single local user and their body, whether the network setup
 * allows running (solo, or hosting a private, friends-only or invite lobby), whether the camera is
 * live on the player's own body, and whether any menu or console has focus. NetworkBlock keeps the
 * last lobby type in static fields and reads it again at most every quarter second.
 */
using Aerolt.API;
using RoR2;
using RoR2.Networking;
using RoR2.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AeroLTPlus.Compatibility
{
    // Small gameplay checks shared by features that depend on Aerolt.

    internal static class LocalGameplay
    {
        /// <summary>
        /// Cache for NetworkBlock: the lobby object last read, the time its type may next be read,
        /// and that type, which starts as Error.
        /// </summary>
        static LobbyManager? lastLobby;
        static float lobbyCheck;
        static LobbyType lobbyType = LobbyType.Error;

        /// <summary>
        /// Null when there is no local user or there are several, so these checks apply only with
        /// exactly one local player.
        /// </summary>
        internal static LocalUser? User =>
            LocalUserManager.readOnlyLocalUsersList.Count == 1 ? LocalUserManager.readOnlyLocalUsersList[0] : null;

        internal static bool IsOwnBody(CharacterBody? body) => body && User?.cachedBody == body;

        /// <summary>
        /// Returns null when play may go on, or else a short reason; the checks run in order, so
        /// single player passes before any host or lobby test is made.
        /// </summary>
        internal static string? NetworkBlock(Configuration config)
        {
            var manager = NetworkManagerSystem.singleton;
            if (!manager) return "network";
            if (RoR2Application.isInSinglePlayer) return null;
            if (!manager.IsHost()) return "client";
            if (!config.PrivateHost.Value) return "host";
            var lobby = PlatformSystems.lobbyManager;
            if (lobby == null || !lobby.isInLobby || !lobby.ownsLobby) return "lobby";
            float now = Time.unscaledTime;
            // The type is read again only when the lobby object changes or a quarter second has
            // passed; a read at time 10.0 is reused until 10.25.
            if (lobby != lastLobby || now >= lobbyCheck)
            {
                lastLobby = lobby;
                lobbyCheck = now + 0.25f;
                // A failed read counts as Error, which is not one of the allowed types, so it
                // blocks with "lobby".
                try { lobbyType = lobby.currentLobbyType; }
                catch (System.Exception) { lobbyType = LobbyType.Error; }
            }
            return lobbyType is LobbyType.Private or LobbyType.FriendsOnly or LobbyType.Invite ? null : "lobby";
        }

        internal static bool TryView(out CharacterBody? body, out CameraRigController? rig)
        {
            var user = User;
            body = user?.cachedBody;
            rig = user?.cameraRigController;
            // The camera must both show the player's own body and be set to keep following it.
            return Run.instance && Stage.instance && !Run.instance.isGameOverServer && body
                && body.isPlayerControlled && body.healthComponent && body.healthComponent.alive
                && rig && rig.sceneCam && rig.targetBody == body && rig.nextTarget == body.gameObject;
        }

        /// <summary>
        /// A missing user or event system counts as an open menu, so callers stop rather than act
        /// without UI state.
        /// </summary>
        internal static bool MenuOpen(LocalUser? user)
            => user == null || !user.eventSystem || user.isUIFocused || user.eventSystem.isCursorVisible
                || AeroltAPI.MenuOpen || ConsoleWindow.IsShown();
    }
}
