using System;
using System.IO;
using UnityEngine;

namespace WorldGenPP.Campaign
{
    /// <summary>
    /// Centralized path resolution for Campaign manifests.
    /// All campaign state lives in a single subdirectory of
    /// Saved Settings/ visible to both per-host nodes.
    /// </summary>
    public static class CampaignPaths
    {
        /// <summary>
        /// Every manifest, temp and backup file sits directly in this one folder, so registry
        /// enumeration only has to scan here.
        /// </summary>
        public static readonly string Root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Captain of Industry", "Mods", "worldgen-plus-plus",
            "Saved Settings", "Campaigns");

        public static string ManifestFile(string campaignId)
        {
            // The id goes through Sanitize, so two ids differing only in unsafe characters (e.g.
            // "a b" and "a_b") resolve to the same file.
            return Path.Combine(Root, Sanitize(campaignId) + ".dat");
        }

        public static string ManifestTmpFile(string campaignId)
        {
            return Path.Combine(Root, Sanitize(campaignId) + ".dat.tmp");
        }

        public static string ManifestBakFile(string campaignId)
        {
            return Path.Combine(Root, Sanitize(campaignId) + ".dat.bak");
        }

        // Sanitize filesystem-unsafe characters in campaign ids and game names.
        public static string Sanitize(string name)
        {
            // Null or empty maps to "_", so callers never get an empty file stem.
            if (string.IsNullOrEmpty(name)) return "_";
            var sb = new System.Text.StringBuilder(name.Length);
            foreach (char c in name)
            {
                // char.IsLetterOrDigit accepts non-ASCII letters too, so "Élan" stays "Élan"; only
                // separators, dots, spaces and the like become '_', e.g. "My Map.1" -> "My_Map_1".
                if (char.IsLetterOrDigit(c) || c == '-' || c == '_') sb.Append(c);
                else sb.Append('_');
            }
            return sb.ToString();
        }
    }
}
