using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Mafi;
using Mafi.Core.Prototypes;
using UnityEngine;

namespace WorldGenPP.Campaign
{
    /// <summary>
    /// In-memory cache of a single save file, so a save-switch can avoid
    /// re-reading the file from disk on the hot path.
    ///
    /// We keep just one slot: the most recently prewarmed file. Anything
    /// bigger than <see cref="MAX_BYTES_PER_FILE"/> is skipped (graceful
    /// degradation — load reads from disk as before).
    ///
    /// Invalidation: prewarming a file evicts the previous entry, plus a
    /// defensive last-write-time check on read.
    /// </summary>
    public static class SaveBufferCache
    {
        // 600 MB.
        private const long MAX_BYTES_PER_FILE = 629145600L;

        public static ProtosDb CachedProtosDb;

        private sealed class CacheEntry
        {
            public byte[] Bytes;
            public string FilePath;
            public DateTime FileMtimeUtc;
        }

        private static readonly Dictionary<string, CacheEntry> s_cache = new Dictionary<string, CacheEntry>();
        private static readonly object s_lock = new object();

        // Result: full blob already in RAM, or null (prewarm not done yet /
        // file too big / miss / file mtime changed since prewarm).
        public static byte[] TryGet(string filePath)
        {
            if (string.IsNullOrEmpty(filePath)) return null;
            try
            {
                CacheEntry entry;
                // The lock covers only the lookup. Callers get the cached array itself and share
                // it with every later hit.
                lock (s_lock) { if (!s_cache.TryGetValue(filePath, out entry)) return null; }
                var info = new FileInfo(filePath);
                // Compared for equality, so any change of the write time, earlier or later, evicts
                // the entry.
                if (info.LastWriteTimeUtc != entry.FileMtimeUtc)
                {
                    Debug.Log("[WG++] SaveBufferCache: invalidated for " + filePath + " (mtime changed)");
                    Remove(filePath);
                    return null;
                }
                return entry.Bytes;
            }
            catch (Exception ex)
            {
                Debug.Log("[WG++] SaveBufferCache.TryGet EXCEPTION: " + ex.Message);
                return null;
            }
        }

        public static void Remove(string filePath)
        {
            if (string.IsNullOrEmpty(filePath)) return;
            lock (s_lock) { s_cache.Remove(filePath); }
        }

        public static void Clear()
        {
            lock (s_lock) { s_cache.Clear(); }
        }

        /// <summary>
        /// Opens the file on a background thread and reads it fully into a
        /// byte[]. If the file is bigger than <see cref="MAX_BYTES_PER_FILE"/>
        /// or the read fails, the cache stays empty and the load falls back
        /// to disk.
        /// </summary>
        public static void WarmInBackground(string filePath)
        {
            if (string.IsNullOrEmpty(filePath)) return;
            // The task is not returned, so callers cannot await it. TryGet misses until it
            // finishes, and when two warms overlap, the last to finish owns the slot.
            Task.Run(() => { WarmSync(filePath); });
        }

        private static void WarmSync(string filePath)
        {
            try
            {
                if (!File.Exists(filePath)) return;
                var info = new FileInfo(filePath);
                // Files over 600 * 1024 * 1024 = 629145600 bytes are never cached; a file of
                // exactly that size is.
                if (info.Length > MAX_BYTES_PER_FILE)
                {
                    Debug.Log("[WG++] SaveBufferCache: skipping " + filePath + " (size " + info.Length + " > cap)");
                    return;
                }
                byte[] bytes = File.ReadAllBytes(filePath);
                // The timestamp comes from the FileInfo refreshed by the Length check, before the
                // read. A write during the read therefore makes the next TryGet evict the entry.
                var entry = new CacheEntry { Bytes = bytes, FilePath = filePath, FileMtimeUtc = info.LastWriteTimeUtc };
                lock (s_lock)
                {
                    // One-slot cache. Drop any previous entry first.
                    s_cache.Clear();
                    s_cache[filePath] = entry;
                }
            }
            catch (Exception ex)
            {
                Debug.Log("[WG++] SaveBufferCache.WarmSync EXCEPTION: " + ex.Message);
            }
        }
    }
}
