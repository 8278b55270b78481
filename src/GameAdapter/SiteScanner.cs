/*
 * Scans the world around a position for three kinds of sightings: surface locations, dungeon
 * entrances and nearby structures that players did not place. Each sighting is tagged with the
 * biome at the scan position. Scan returns nothing inside interiors. Otherwise it walks the game's
 * global location list, which is read by reflection. A location with interior doors is reported
 * only by the distance to its nearest door; any other location is reported by its distance from
 * its exterior edge. Door lookups and location ids are cached, and each cache is cleared outright
 * once it grows past a fixed size. FindLocation reverses IdOf by rebuilding its id map from the
 * full location list on a miss, with real-time throttling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using WhisperOfTheWorld.Quests;
using UnityEngine;
using WhisperOfTheWorld.Content.Models;

namespace WhisperOfTheWorld.GameAdapter
{
    /// <summary>Samples nearby locations, dungeon entrances and structures not placed by players.</summary>
    internal sealed class SiteScanner
    {
        /// <summary>
        /// DoorsOf drops any teleport whose y is at or above this, so only teleports below it count
        /// as entrances.
        /// </summary>
        private const float InteriorHeight = 4000f;
        /// <summary>
        /// Caps structure sightings per scan at the nearest twelve.
        /// </summary>
        private const int MaxStructures = 12;

        // Location.s_allLocations is read by reflection.
        private static readonly FieldInfo AllLocationsField = AccessTools.Field(typeof(Location), "s_allLocations");
        /// <summary>
        /// Maps a location's instance id to its door array; ScanLocations clears it wholesale once
        /// it holds more than 512 entries.
        /// </summary>
        private readonly Dictionary<int, Teleport[]> doorCache = new Dictionary<int, Teleport[]>();
        /// <summary>
        /// Reused across scans and cleared before each fill, so only the latest scan's pieces are
        /// in it.
        /// </summary>
        private readonly List<Piece> pieceBuffer = new List<Piece>();

        // instanceId -> id is memoized once; locations are cached by id, and a full rebuild over the loaded
        // locations happens at most once per 0.5 s on a miss.
        private static bool reportedMissing;
        private static readonly Dictionary<int, string> idByInstance = new Dictionary<int, string>();
        private static readonly Dictionary<string, Location> locationById = new Dictionary<string, Location>();
        /// <summary>
        /// Real time before which a cache miss in FindLocation returns null without rebuilding.
        /// </summary>
        private static float nextMissRebuild;

        public List<SiteSighting> Scan(Vector3 position, float radius, bool includeStructures)
        {
            var result = new List<SiteSighting>();
            // Inside an interior no surface site is near.
            if (Character.InInterior(position))
            {
                return result;
            }
            // The biome is sampled once at the scan position, not at each site, and is null when
            // no world generator exists.
            string biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(position).ToString() : null;
            ScanLocations(position, radius, biome, result);
            if (includeStructures)
            {
                ScanStructures(position, radius, biome, result);
            }
            return result;
        }

        private static List<Location> AllLocations()
        {
            // If AccessTools did not find the field, the null-conditional call yields null and the
            // method reports that once.
            var locations = AllLocationsField?.GetValue(null) as List<Location>;
            if (locations == null && !reportedMissing)
            {
                reportedMissing = true;
                Core.Log.Error("Location.s_allLocations not found (game update?); location and dungeon detection disabled.");
            }
            return locations;
        }

        /// <summary>Stable location id, memoized per instance (derived from the prefab and the position).</summary>
        public static string IdOf(Location location)
        {
            if (location == null)
            {
                return null;
            }
            int instance = location.GetInstanceID();
            if (idByInstance.TryGetValue(instance, out string id))
            {
                return id;
            }
            // When the map exceeds 4096 entries it is emptied entirely, and ids are recomputed on
            // demand afterwards.
            if (idByInstance.Count > 4096)
            {
                idByInstance.Clear();
            }
            // The id depends only on the prefab name and the X/Z position, so two instances of the
            // same prefab at the same X/Z share an id.
            id = QuestEngine.SiteId(Utils.GetPrefabName(location.gameObject), location.transform.position.x, location.transform.position.z);
            idByInstance[instance] = id;
            return id;
        }

        /// <summary>Resolves a stable id (<see cref="IdOf"/>) to the live location, cached by id and eagerly refreshed
        /// over the loaded locations on an unknown id, but at most once per 0.5 s on a genuine miss.</summary>
        public static Location FindLocation(string siteId)
        {
            if (siteId == null)
            {
                return null;
            }
            if (locationById.TryGetValue(siteId, out Location cached))
            {
                // A destroyed Unity object compares equal to null, so a stale entry is dropped and
                // the lookup falls through to a rebuild.
                if (cached != null)
                {
                    return cached;
                }
                locationById.Remove(siteId);
            }
            float now = Time.realtimeSinceStartup;
            // Misses are rebuilt at most once per 0.5 s; within that window a location that has
            // just loaded still returns null.
            if (now < nextMissRebuild)
            {
                return null;
            }
            nextMissRebuild = now + 0.5f;
            var all = AllLocations();
            if (all == null)
            {
                return null;
            }
            if (locationById.Count > 2048)
            {
                locationById.Clear();
            }
            Location found = null;
            foreach (var location in all)
            {
                if (location == null)
                {
                    continue;
                }
                string id = IdOf(location);
                // Every loaded location is registered, not just the match, so later lookups for
                // other ids hit the cache.
                locationById[id] = location;
                if (id == siteId)
                {
                    found = location;
                }
            }
            return found;
        }

        private void ScanLocations(Vector3 position, float radius, string biome, List<SiteSighting> result)
        {
            var locations = AllLocations();
            if (locations == null)
            {
                return;
            }
            if (doorCache.Count > 512)
            {
                doorCache.Clear();
            }
            foreach (var location in locations)
            {
                if (location == null)
                {
                    continue;
                }
                Vector3 point = location.transform.position;
                // A negative exterior radius is clamped to zero.
                float exterior = Mathf.Max(0f, location.m_exteriorRadius);
                float dist = Utils.DistanceXZ(point, position);
                // This is a cheap prefilter with one unit of slack. For example, with exterior 20
                // and radius 30, a location at 50.5 passes here but is only reported if one of its
                // doors is in range.
                if (dist > exterior + radius + 1f)
                {
                    continue;
                }
                var prefab = Utils.GetPrefabName(location.gameObject);
                // Only locations flagged as having an interior are searched for doors.
                var doors = location.m_hasInterior ? DoorsOf(location) : Array.Empty<Teleport>();
                if (doors.Length > 0)
                {
                    // Door distance is measured in 3D and must fall within the radius itself, with
                    // no exterior margin.
                    float min = doors.Min(d => Vector3.Distance(d.transform.position, position));
                    if (min <= radius)
                    {
                        result.Add(new SiteSighting { Kind = SiteKind.DungeonEntrance, Prefab = prefab, X = point.x, Z = point.z, Distance = min, Biome = biome });
                    }
                    // A location with doors never yields a plain Location sighting, even when
                    // every door is out of range.
                    continue;
                }
                if (dist <= exterior + radius)
                {
                    // Distance runs from the exterior edge. For example, dist 25 with exterior 20
                    // gives 5, and any point inside the edge gives 0.
                    result.Add(new SiteSighting { Kind = SiteKind.Location, Prefab = prefab, X = point.x, Z = point.z, Distance = Mathf.Max(0f, dist - exterior), Biome = biome });
                }
            }
        }

        private Teleport[] DoorsOf(Location location)
        {
            int key = location.GetInstanceID();
            // A cached array is reused only while every teleport in it is alive; an empty cached
            // array passes the All check and is reused as is.
            if (doorCache.TryGetValue(key, out var doors) && doors.All(d => d != null))
            {
                return doors;
            }
            // The true argument includes inactive children in the search.
            doors = location.GetComponentsInChildren<Teleport>(true)
                .Where(t => t != null && t.transform.position.y < InteriorHeight)
                .ToArray();
            doorCache[key] = doors;
            return doors;
        }

        private void ScanStructures(Vector3 position, float radius, string biome, List<SiteSighting> result)
        {
            pieceBuffer.Clear();
            Piece.GetAllPiecesInRadius(position, radius, pieceBuffer);
            // Non-player pieces are ordered by 3D distance to the scan position, and only the
            // first MaxStructures are kept.
            foreach (var piece in pieceBuffer.Where(p => p != null && !p.IsPlacedByPlayer())
                .OrderBy(p => Vector3.Distance(p.transform.position, position))
                .Take(MaxStructures))
            {
                Vector3 point = piece.transform.position;
                float d = Vector3.Distance(point, position);
                result.Add(new SiteSighting { Kind = SiteKind.Structure, Prefab = Utils.GetPrefabName(piece.gameObject), X = point.x, Z = point.z, Distance = d, Biome = biome });
            }
        }
    }
}
