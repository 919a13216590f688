/*
 * Holds one campaign's shared record: its id and name, the two home saves, details of the last
 * writer, and a bag of extra key/value pairs. The record is stored as text lines of the form
 * key=value. Serialize writes the fixed fields, then a marker line, then the bag. Deserialize
 * reads them back, sending every pair after the marker into the bag. Save writes a temporary file
 * and swaps it into place, keeping the previous file as a backup. Load reads the main file, or the
 * backup when the main file is missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace WorldGenPP.Campaign
{
    /// <summary>
    /// The shared metadata for a single campaign. Lives on disk as
    /// Campaigns/{campaign_id}.dat. Both nodes of a campaign read and
    /// write this file; Last_Writer_Name is the side that performed
    /// the most recent authoritative write.
    ///
    /// Format: line-delimited key=value pairs. Keys after the
    /// "---shared---" marker are kept in the Shared bag on round-trip.
    /// </summary>
    public sealed class CampaignManifest
    {
        /// <summary>
        /// These defaults stay for any key missing from a file, because Deserialize starts from a
        /// fresh instance.
        /// </summary>
        public int    FormatVersion = 1;
        public string CampaignId    = "";
        public string DisplayName   = "";

        public string Home1Name             = "";
        public long   Home1RegisteredUtc    = 0;
        public string Home2Name             = "";
        public long   Home2RegisteredUtc    = 0;

        public string LastWriterName        = "";
        public long   LastWriterUtcTicks    = 0;
        public int    LastWriterCalendarTicks = 0;
        public string LastWriterReason      = "";

        // Generic shared bag for keys that aren't first-class fields.
        public Dictionary<string, string> Shared
            = new Dictionary<string, string>();

        /// <summary>
        /// An empty name means that home slot is still free.
        /// </summary>
        public bool HasHome1 => !string.IsNullOrEmpty(Home1Name);
        public bool HasHome2 => !string.IsNullOrEmpty(Home2Name);
        public bool HasBothHomes => HasHome1 && HasHome2;

        /// <summary>
        /// Returns the partner's name. For example, with homes "A" and "B", OtherHome("A") gives
        /// "B", while an unknown name or a free partner slot gives "".
        /// </summary>
        public string OtherHome(string thisGameName)
        {
            if (Home1Name == thisGameName) return Home2Name;
            if (Home2Name == thisGameName) return Home1Name;
            return "";
        }

        /// <summary>
        /// Rejecting an empty name keeps it from matching a free home slot.
        /// </summary>
        public bool ContainsSave(string gameName)
        {
            return !string.IsNullOrEmpty(gameName)
                && (Home1Name == gameName || Home2Name == gameName);
        }

        // Serialize to a single string for file write.
        public string Serialize()
        {
            var sb = new System.Text.StringBuilder();
            // Names and the reason are encoded so each stays on one line. Numbers and campaign_id
            // are written as they are.
            sb.Append("format_version=").Append(FormatVersion).Append('\n');
            sb.Append("campaign_id=")   .Append(CampaignId).Append('\n');
            sb.Append("display_name=")  .Append(EncodeLine(DisplayName)).Append('\n');
            sb.Append("home1_name=")    .Append(EncodeLine(Home1Name)).Append('\n');
            sb.Append("home1_registered_utc=").Append(Home1RegisteredUtc).Append('\n');
            sb.Append("home2_name=")    .Append(EncodeLine(Home2Name)).Append('\n');
            sb.Append("home2_registered_utc=").Append(Home2RegisteredUtc).Append('\n');
            sb.Append("last_writer_name=")     .Append(EncodeLine(LastWriterName)).Append('\n');
            sb.Append("last_writer_utc=")      .Append(LastWriterUtcTicks).Append('\n');
            sb.Append("last_writer_calendar_ticks=").Append(LastWriterCalendarTicks).Append('\n');
            sb.Append("last_writer_reason=")   .Append(EncodeLine(LastWriterReason)).Append('\n');
            // Fixed keys come before the marker. A bag key spelled like a fixed key therefore
            // reads back into the bag.
            sb.Append("---shared---\n");
            foreach (var kv in Shared)
            {
                sb.Append(kv.Key).Append('=').Append(EncodeLine(kv.Value ?? "")).Append('\n');
            }
            return sb.ToString();
        }

        public static CampaignManifest Deserialize(string content)
        {
            var m = new CampaignManifest();
            // Null or empty content gives a manifest with all defaults.
            if (string.IsNullOrEmpty(content)) return m;
            bool inShared = false;
            foreach (var raw in content.Split('\n'))
            {
                // Stripping '\r' lets files with CRLF line endings parse.
                var line = raw.TrimEnd('\r');
                if (line.Length == 0) continue;
                if (line == "---shared---") { inShared = true; continue; }
                // Splits at the first '=', so values may contain '=' but keys may not. For
                // example, "display_name=a=b" gives the value "a=b".
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string k = line.Substring(0, eq);
                string v = DecodeLine(line.Substring(eq + 1));
                if (inShared) { m.Shared[k] = v; continue; }
                switch (k)
                {
                    // A failed TryParse sets the field to 0, not its default, so a bad
                    // format_version reads as 0. Unknown keys before the marker are ignored.
                    case "format_version": int.TryParse(v, out m.FormatVersion); break;
                    case "campaign_id":    m.CampaignId    = v; break;
                    case "display_name":   m.DisplayName   = v; break;
                    case "home1_name":     m.Home1Name     = v; break;
                    case "home1_registered_utc":     long.TryParse(v, out m.Home1RegisteredUtc); break;
                    case "home2_name":     m.Home2Name     = v; break;
                    case "home2_registered_utc":     long.TryParse(v, out m.Home2RegisteredUtc); break;
                    case "last_writer_name":         m.LastWriterName         = v; break;
                    case "last_writer_utc":          long.TryParse(v, out m.LastWriterUtcTicks); break;
                    case "last_writer_calendar_ticks":   int.TryParse(v, out m.LastWriterCalendarTicks); break;
                    case "last_writer_reason":           m.LastWriterReason       = v; break;
                }
            }
            return m;
        }

        // Quote a line so embedded '\n' survives parse. Just
        // backslash-doubled — readable in any text editor and unambiguous.
        private static string EncodeLine(string s)
        {
            if (s == null) return "";
            // Backslashes are doubled first so the escapes added next are not doubled again. For
            // example, a newline inside a name becomes the two characters backslash and n.
            return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");
        }
        private static string DecodeLine(string s)
        {
            if (s == null) return "";
            var sb = new System.Text.StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // A backslash before any other character keeps both characters. A trailing lone
                // backslash is kept as it is.
                if (c == '\\' && i + 1 < s.Length)
                {
                    char next = s[++i];
                    if (next == 'n') sb.Append('\n');
                    else if (next == 'r') sb.Append('\r');
                    else if (next == '\\') sb.Append('\\');
                    else sb.Append('\\').Append(next);
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns false, and logs, on any exception.
        /// </summary>
        public bool Save()
        {
            try
            {
                Directory.CreateDirectory(CampaignPaths.Root);
                string target = CampaignPaths.ManifestFile(CampaignId);
                string tmp    = CampaignPaths.ManifestTmpFile(CampaignId);
                string bak    = CampaignPaths.ManifestBakFile(CampaignId);
                // The full text goes to the temporary file first, so the target is only ever
                // replaced whole.
                File.WriteAllText(tmp, Serialize());
                if (File.Exists(target))
                {
                    try
                    {
                        // Moves the temporary file over the target and keeps the old target as the
                        // backup.
                        File.Replace(tmp, target, bak);
                    }
                    catch (PlatformNotSupportedException)
                    {
                        // Where Replace is unsupported, the same result is built by hand: drop the
                        // old backup, move the target to the backup, then move the temporary file
                        // in.
                        if (File.Exists(bak)) File.Delete(bak);
                        File.Move(target, bak);
                        File.Move(tmp, target);
                    }
                }
                else
                {
                    // A first save creates no backup.
                    File.Move(tmp, target);
                }
                return true;
            }
            catch (Exception e)
            {
                Debug.Log("[WG++] Manifest.Save EXCEPTION: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns null when neither file exists or reading throws. The content is not checked, so
        /// any readable text yields a manifest.
        /// </summary>
        public static CampaignManifest Load(string campaignId)
        {
            try
            {
                string path = CampaignPaths.ManifestFile(campaignId);
                if (!File.Exists(path))
                {
                    string bak = CampaignPaths.ManifestBakFile(campaignId);
                    // The backup is read only when the main file is missing.
                    if (File.Exists(bak)) path = bak;
                    else return null;
                }
                return Deserialize(File.ReadAllText(path));
            }
            catch (Exception e)
            {
                Debug.Log("[WG++] Manifest.Load EXCEPTION: " + e.Message);
                return null;
            }
        }
    }
}
