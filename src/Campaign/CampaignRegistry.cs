using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace WorldGenPP.Campaign
{
    /// <summary>
    /// Reads the front-end registry of campaigns from the manifest
    /// files on disk.
    /// </summary>
    public static class CampaignRegistry
    {
        public static List<CampaignManifest> EnumerateAll()
        {
            var result = new List<CampaignManifest>();
            try
            {
                if (!Directory.Exists(CampaignPaths.Root)) return result;
                // The "*.dat" pattern should not match .dat.tmp or .dat.bak, so each campaign is
                // read once from its main file.
                foreach (var fp in Directory.GetFiles(CampaignPaths.Root, "*.dat"))
                {
                    try
                    {
                        string content = File.ReadAllText(fp);
                        var m = CampaignManifest.Deserialize(content);
                        if (m != null && !string.IsNullOrEmpty(m.CampaignId))
                            result.Add(m);
                    }
                    catch { }
                }
            }
            catch (Exception e)
            {
                Debug.Log("[WG++] Registry.EnumerateAll EXCEPTION: " + e.Message);
            }
            return result;
        }

        // Find the campaign a given save belongs to, or null if none.
        public static CampaignManifest FindByGameName(string gameName)
        {
            if (string.IsNullOrEmpty(gameName)) return null;
            // Each lookup rereads every manifest from disk, so results reflect the other home's
            // latest writes. The first match wins if a save sits in two campaigns.
            foreach (var m in EnumerateAll())
                if (m.ContainsSave(gameName)) return m;
            return null;
        }

        public static CampaignManifest FindByCampaignId(string campaignId)
        {
            if (string.IsNullOrEmpty(campaignId)) return null;
            foreach (var m in EnumerateAll())
                if (m.CampaignId == campaignId) return m;
            return null;
        }

        // Campaigns one home deep — the second home can still join.
        public static List<CampaignManifest> FindOpenForJoin()
        {
            return EnumerateAll()
                .Where(m => m.HasHome1 && !m.HasHome2)
                .ToList();
        }

        // Generate a unique campaign id from the player's display name.
        // The id is filesystem-safe and tolerates collisions by appending
        // a numeric suffix.
        public static string GenerateUniqueCampaignId(string desiredName)
        {
            string baseId = CampaignPaths.Sanitize(desiredName);
            // Sanitize never returns empty, so this fallback does not run; null or empty names
            // become "_".
            if (string.IsNullOrEmpty(baseId)) baseId = "campaign";
            // Ids come from file contents, not file names, so an id is only treated as taken if
            // its manifest could be parsed.
            var existing = new HashSet<string>(EnumerateAll().Select(m => m.CampaignId));
            if (!existing.Contains(baseId)) return baseId;
            // Tries suffixes -2 through -999, e.g. "Alpha" taken -> "Alpha-2"; after that the UTC
            // tick count is used as the suffix.
            for (int i = 2; i < 1000; i++)
            {
                string cand = baseId + "-" + i;
                if (!existing.Contains(cand)) return cand;
            }
            return baseId + "-" + DateTime.UtcNow.Ticks;
        }
    }
}
