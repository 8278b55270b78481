using System;
using System.Collections.Generic;
using System.Linq;
using WhisperOfTheWorld.Core;

namespace WhisperOfTheWorld.WorldAwareness
{
    /// <summary>
    /// Pure progression logic, separated from ZNet/GameObject observation for testability.
    /// </summary>
    public static class ProgressionModel
    {
        /// <summary>
        /// The highest <see cref="BossInfo.Order"/> among bosses whose global keys are present.
        /// Also reports which boss keys are defeated.
        /// </summary>
        public static int ComputeTier(IEnumerable<BossInfo> bosses, ICollection<string> globalKeys, out List<string> defeatedKeys)
        {
            defeatedKeys = new List<string>();
            // Assigning the out list first means callers get an empty list, never null, even when
            // either input is null and the tier is 0.
            if (bosses == null || globalKeys == null)
            {
                return 0;
            }

            // Matching ignores case, and duplicate global keys collapse into one entry.
            var keys = new HashSet<string>(globalKeys, StringComparer.OrdinalIgnoreCase);
            int tier = 0;
            foreach (var boss in bosses)
            {
                if (!keys.Contains(boss.GlobalKey))
                {
                    continue;
                }

                // Several boss entries that share one key are reported only once.
                if (!defeatedKeys.Contains(boss.GlobalKey, StringComparer.OrdinalIgnoreCase))
                {
                    defeatedKeys.Add(boss.GlobalKey);
                }

                // Bosses with Order zero or below still count as defeated but never raise the
                // tier. For example, with Orders 1 and 3 present the tier is 3, even if Order 2 is
                // absent.
                if (boss.Order > 0)
                {
                    tier = Math.Max(tier, boss.Order);
                }
            }

            return tier;
        }

        /// <summary>Keys newly present in <paramref name="after"/> compared to <paramref name="before"/>.</summary>
        public static List<string> AddedKeys(IEnumerable<string> before, IEnumerable<string> after)
        {
            var previous = new HashSet<string>(before ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            // A null input counts as empty. Ordinal sorting keeps the output order stable between
            // calls.
            return (after ?? Enumerable.Empty<string>())
                .Where(k => !previous.Contains(k))
                .OrderBy(k => k, StringComparer.Ordinal)
                .ToList();
        }
    }
}
