using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using WhisperOfTheWorld.Core;

namespace WhisperOfTheWorld.WorldAwareness
{
    /// <summary>Reads the world's clock and state from the live game.</summary>
    internal static class WorldReader
    {
        /// <summary>The game's default day length, used while no environment manager exists.</summary>
        private const double DefaultSecondsPerDay = 1200d;

        /// <summary>The world clock in game seconds; 0 outside a world.</summary>
        public static double WorldTimeSeconds() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d;

        public static double SecondsPerDay()
        {
            var env = EnvMan.instance;
            return env != null && env.m_dayLengthSec > 0 ? env.m_dayLengthSec : DefaultSecondsPerDay;
        }

        /// <summary>The world and every player in it, as of now.</summary>
        public static WorldContextSnapshot Capture(long sequence, IReadOnlyList<BossInfo> bosses)
        {
            var znet = ZNet.instance;
            var globalKeys = ZoneSystem.instance != null ? ZoneSystem.instance.GetGlobalKeys() : new List<string>();
            int tier = ProgressionModel.ComputeTier(bosses, globalKeys, out List<string> defeated);

            var players = new List<PlayerContext>();
            var local = CaptureLocalPlayer();
            if (local != null)
            {
                players.Add(local);
            }

            // Peers without a character (a dedicated server seen from its client) are no players.
            foreach (var peer in znet.GetPeers().Where(p => p.m_playerID != 0 && p.m_playerID != local?.PlayerId))
            {
                players.Add(CapturePeer(peer, peer.m_playerID, peer.m_playerName));
            }

            return new WorldContextSnapshot(
                sequence,
                DateTime.UtcNow,
                znet.GetWorldUID(),
                znet.GetWorldName(),
                GameState.IsAuthority,
                (int)(WorldTimeSeconds() / SecondsPerDay()) + 1,
                EnvMan.IsNight(),
                tier,
                defeated,
                globalKeys,
                players);
        }

        /// <summary>The local player's context, or null when there is no local player.</summary>
        public static PlayerContext CaptureLocalPlayer()
        {
            var player = Player.m_localPlayer;
            if (player == null)
            {
                return null;
            }

            Vector3 pos = player.transform.position;
            return new PlayerContext
            {
                PlayerId = player.GetPlayerID(),
                PeerUid = ZNet.instance != null ? ZNet.instance.GetUID() : 0,
                Name = player.GetPlayerName(),
                IsLocal = true,
                Biome = player.GetCurrentBiome().ToString(),
                Sector = SafeSectorName(player.GetCurrentBiomeData()),
                X = pos.x,
                Z = pos.z,
                InInterior = Character.InInterior(pos),
                IsDead = player.IsDead(),
                IsSensedByEnemies = player.IsSensed(),
                Environment = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment()?.m_name : null,
            };
        }

        /// <summary>
        /// A remote player's context from its peer's reference position. Death, danger and weather
        /// are not known for a remote player and stay null.
        /// </summary>
        public static PlayerContext CapturePeer(ZNetPeer peer, long playerId, string name)
        {
            Vector3 pos = peer.m_refPos;
            var generator = WorldGenerator.instance;
            return new PlayerContext
            {
                PlayerId = playerId,
                PeerUid = peer.m_uid,
                Name = name,
                IsLocal = false,
                Biome = (generator != null ? generator.GetBiome(pos) : Heightmap.Biome.None).ToString(),
                Sector = SafeSectorName(generator?.GetBiomeSector(pos.x, pos.z)),
                X = pos.x,
                Z = pos.z,
                InInterior = Character.InInterior(pos),
            };
        }

        /// <summary>The sector's name; null when the sector is unknown.</summary>
        public static string SafeSectorName(BiomeSector sector) => sector?.m_name;
    }
}
