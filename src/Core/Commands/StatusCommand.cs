/*
 * Builds the wow_status report: authority and dedicated flags, catalog counts, the boss list, then
 * the latest world context snapshot with day, progression, global keys and one line per player. If
 * no snapshot has been captured yet, it returns early after the catalog section. The local
 * player's line also shows danger and popup-safety values, which GameState evaluates at the moment
 * the command runs rather than reading them from the snapshot.
 */
using System.Text;
using WhisperOfTheWorld.GameAdapter;
using WhisperOfTheWorld.WorldAwareness;

namespace WhisperOfTheWorld.Core.Commands
{
    /// <summary>`wow_status` - world context snapshot: biome, progression, players, and the catalog.</summary>
    internal sealed class StatusCommand : WowCommand
    {
        public override string Name => "wow_status";
        public override string Help => "Whisper of the World: show world context snapshot (biome, progression, players).";

        protected override string Execute(WhisperPlugin plugin, string[] args)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"<color=yellow>Whisper of the World 0.9.0</color> — authority: {GameState.IsAuthority}, dedicated: {GameState.IsDedicated}");
            ValheimGameCatalog catalog = plugin.Catalog;
            // When the catalog is not ready, only "not ready" is printed in place of the counts.
            sb.AppendLine(catalog.IsReady
                ? $"Catalog: {catalog.ItemCount} items, {catalog.CreatureCount} creatures, {catalog.PieceCount} pieces"
                : "Catalog: not ready");
            // Bosses are listed whether or not the catalog reports IsReady.
            foreach (BossInfo boss in catalog.Bosses)
            {
                sb.AppendLine($"  boss order {boss.Order}: {boss.Prefab} ({boss.NameToken}) key={boss.GlobalKey}");
            }

            WorldContextSnapshot snap = plugin.World.Current;
            if (snap == null)
            {
                sb.Append("Snapshot: none yet (enter a world).");
                return sb.ToString();
            }

            // The capture time is printed as time of day only, with a literal Z marking it as UTC.
            sb.AppendLine($"Snapshot #{snap.Sequence} at {snap.CapturedUtc:HH:mm:ss}Z — world '{snap.WorldName}' uid {snap.WorldUid}");
            // A "-" is shown when no boss keys have been defeated.
            sb.AppendLine($"Day {snap.Day}{(snap.IsNight ? " (night)" : "")}, progression tier {snap.ProgressionTier}, defeated: {(snap.DefeatedBossKeys.Count == 0 ? "-" : string.Join(", ", snap.DefeatedBossKeys))}");
            sb.AppendLine($"Global keys ({snap.GlobalKeys.Count}): {string.Join(", ", snap.GlobalKeys)}");
            foreach (PlayerContext p in snap.Players)
            {
                sb.Append($"  {(p.IsLocal ? "[local]" : "[peer]")} {p.Name} id={p.PlayerId}");
                // Only remote players have their peer uid printed.
                if (!p.IsLocal)
                {
                    sb.Append($" peer={p.PeerUid}");
                }

                sb.Append($" biome={p.Biome} sector='{p.Sector}' pos=({p.X:F0},{p.Z:F0})");
                if (p.IsLocal)
                {
                    // Environment, dead and sensed come from the snapshot, while danger and
                    // safeForPopup are computed live from the current local player.
                    sb.Append($" env={p.Environment} dead={p.IsDead} sensed={p.IsSensedByEnemies} danger={GameState.IsLocalPlayerInDanger(Player.m_localPlayer)} safeForPopup={GameState.IsLocalPlayerInSafeState()}");
                }

                sb.AppendLine();
            }

            return sb.ToString().TrimEnd();
        }
    }
}
