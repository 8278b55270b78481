using System.Globalization;
using UnityEngine;

namespace WhisperOfTheWorld.GameAdapter
{
    /// <summary>
    /// "This reading point is at a location, and which one" — the WotW location ENCLOSURE: its area
    /// PLUS its generated dungeon.
    /// </summary>
    /// <remarks>
    /// A point inside a dungeon is placed by the zone's location; a point above ground by the XZ
    /// distance to the location's exterior radius.
    /// </remarks>
    internal static class SitePresence
    {
        /// <summary>A point this far in XZ from a site's recorded position cannot be inside it.</summary>
        private const float CertainlyFar = 128f;

        public static string LocationIdAt(Vector3 position) { return SiteScanner.IdOf(Location.GetLocation(position)); }

        /// <summary>
        /// Where a point sits relative to a known WotW location enclosure: "Interior" (in its
        /// dungeon), "Area" (in its area), "Outside" (away from it), or null when it cannot be
        /// placed (the site is not loaded here).
        /// </summary>
        public static string For(string siteId, Vector3 position, float margin)
        {
            if (string.IsNullOrEmpty(siteId)) { return null; }

            // Inside a dungeon, only the zone's location decides, and distance plays no part. With
            // no zone location the point cannot be placed.
            if (Character.InInterior(position))
            {
                Location zone = Location.GetZoneLocation(position);
                if (zone == null) { return null; }
                return SiteScanner.IdOf(zone) == siteId ? "Interior" : "Outside";
            }

            Location area = SiteScanner.FindLocation(siteId);
            // Only XZ distance is compared, so height is ignored. The margin widens the exterior
            // radius.
            if (area != null) { return Utils.DistanceXZ(area.transform.position, position) <= area.m_exteriorRadius + margin ? "Area" : "Outside"; }

            // Not loaded: a point far enough from the site's own XZ cannot be inside it.
            return TryParseXZ(siteId, out float x, out float z) && Utils.DistanceXZ(new Vector3(x, 0f, z), position) > CertainlyFar ? "Outside" : null;
        }

        private static bool TryParseXZ(string siteId, out float x, out float z)
        {
            // Both outputs are zeroed first so they are set even when parsing fails.
            x = z = 0f;
            string[] parts = siteId.Split(':');
            // Reads the last two ':'-separated fields as X and Z and needs at least three fields.
            // Example: "a:b:10:-20" gives x 10 and z -20.
            return parts.Length >= 3
                && float.TryParse(parts[parts.Length - 2], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                && float.TryParse(parts[parts.Length - 1], NumberStyles.Float, CultureInfo.InvariantCulture, out z);
        }
    }
}
