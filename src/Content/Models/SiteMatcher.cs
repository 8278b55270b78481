using System;
using System.Collections.Generic;
using System.Linq;

namespace WhisperOfTheWorld.Content.Models
{
    /// <summary>Matches a place's prefab against the opportunities' target patterns.</summary>
    public static class SiteMatcher
    {
        /// <summary>A prefab name, optionally ending in '*', or "*" alone.</summary>
        public static bool IsValidPattern(string target)
        {
            if (string.IsNullOrEmpty(target)) return false;
            int star = target.IndexOf('*');
            return star < 0 || star == target.Length - 1;
        }

        /// <summary>The first definition of this kind with a target matching the prefab, or null.</summary>
        public static OpportunityDefinition Match(IEnumerable<OpportunityDefinition> definitions, SiteKind kind, string prefab)
        {
            return definitions.FirstOrDefault(d => d.Kinds.Contains(kind) && d.Targets.Any(t => Matches(t, prefab)));
        }

        private static bool Matches(string target, string prefab)
        {
            return target.EndsWith("*", StringComparison.Ordinal)
                ? prefab.StartsWith(target.Substring(0, target.Length - 1), StringComparison.Ordinal)
                : string.Equals(target, prefab, StringComparison.Ordinal);
        }
    }
}
