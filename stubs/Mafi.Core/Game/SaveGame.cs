// Stand-in for the host game (saving, save files, checksums), written from the mod's call sites.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Mafi.Core.Game;

namespace Mafi.Core.SaveGame
{
    public interface ISaveManager { string GameName { get; } void RequestGameSave(string name); }

    public readonly struct SaveResult
    {
        public readonly string FilePath;
        public readonly Option<string> Error;
        public readonly Option<Exception> Exception;
        public SaveResult(string filePath, Option<string> error, Option<Exception> exception) { FilePath = filePath; Error = error; Exception = exception; }
    }

    public sealed class SaveManager : ISaveManager
    {
        public const string RECOVERY_SAVE_SUFFIX = "-recovery";
        readonly DependencyResolver m_resolver;
        readonly IFileSystemHelper m_fileSystem;
        public string GameName { get; }
        public event Action OnSaveStart;
        public event Action<SaveResult> OnSaveDone;

        public SaveManager(string gameName, IFileSystemHelper fileSystem, DependencyResolver resolver)
        { GameName = gameName; m_fileSystem = fileSystem; m_resolver = resolver; }

        // Writes the whole game state synchronously, then reports through OnSaveDone.
        public void RequestGameSave(string name)
        {
            OnSaveStart?.Invoke();
            string path = null;
            SaveResult result;
            if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                result = new SaveResult(null, "Invalid save name '" + name + "'.", default);
            else
            {
                try
                {
                    path = m_fileSystem.GetSaveFilePath(name, GameName, isAutoSave: false);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    byte[] body = Encoding.UTF8.GetBytes(GameState.Write(m_resolver));
                    using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                        SaveLoadFileUtils.Write(fs, new SaveHeader(GameName, name, DateTime.UtcNow.Ticks), body);
                    result = new SaveResult(path, default, default);
                }
                catch (Exception e) { result = new SaveResult(path, default, e); }
            }
            OnSaveDone?.Invoke(result);
        }
    }

    public readonly struct SaveFileInfo
    {
        public readonly string NameNoExtension, GameName, FilePath;
        public readonly bool IsRecoverySave;
        public readonly DateTime LastWriteTimeUtc;
        public SaveFileInfo(string filePath, string gameName, DateTime lastWriteTimeUtc)
        {
            FilePath = filePath; GameName = gameName; LastWriteTimeUtc = lastWriteTimeUtc;
            NameNoExtension = Path.GetFileNameWithoutExtension(filePath);
            IsRecoverySave = NameNoExtension.EndsWith(SaveManager.RECOVERY_SAVE_SUFFIX, StringComparison.Ordinal);
        }
        public override string ToString() => GameName + "/" + NameNoExtension;
    }

    public sealed class SavesGroup
    {
        public string GameName { get; }
        public IReadOnlyList<SaveFileInfo> Saves { get; }
        public SavesGroup(string gameName, IReadOnlyList<SaveFileInfo> saves) { GameName = gameName; Saves = saves; }
    }

    public interface IFileSystemHelper
    {
        string SavesRootDir { get; }
        IReadOnlyList<SavesGroup> GetAllSavesGroupedAndSorted();
        string GetSaveFilePath(string name, string gameName, bool isAutoSave);
    }

    // Saves live in <application data>/GameHost/Saves/<game name>/<save name>.save.
    public sealed class FileSystemHelper : IFileSystemHelper
    {
        public const string SAVE_EXTENSION = ".save";
        public string SavesRootDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "GameHost", "Saves");

        public string GetSaveFilePath(string name, string gameName, bool isAutoSave) => Path.Combine(SavesRootDir, gameName, name + SAVE_EXTENSION);

        // Grouped by game name; saves newest first, groups ordered by their newest save.
        public IReadOnlyList<SavesGroup> GetAllSavesGroupedAndSorted()
        {
            if (!Directory.Exists(SavesRootDir)) return Array.Empty<SavesGroup>();
            return Directory.GetDirectories(SavesRootDir)
                .Select(dir => new SavesGroup(Path.GetFileName(dir), Directory.GetFiles(dir, "*" + SAVE_EXTENSION)
                    .Select(f => new SaveFileInfo(f, Path.GetFileName(dir), File.GetLastWriteTimeUtc(f)))
                    .OrderByDescending(s => s.LastWriteTimeUtc).ToArray()))
                .Where(g => g.Saves.Count > 0)
                .OrderByDescending(g => g.Saves[0].LastWriteTimeUtc).ToArray();
        }
    }

    public readonly struct SaveHeader
    {
        public readonly string GameName, SaveName;
        public readonly long SavedAtUtcTicks;
        public SaveHeader(string gameName, string saveName, long savedAtUtcTicks) { GameName = gameName; SaveName = saveName; SavedAtUtcTicks = savedAtUtcTicks; }
    }

    public enum SaveChecksumValidationResults
    {
        Exception, FileNotFound, InvalidHeader, UnsupportedVersion, CompressedChecksumMismatch, ChecksumMismatch, Passed
    }

    // File: magic, version, header, checksum of the compressed body, checksum of the plain body, compressed body.
    public static class SaveLoadFileUtils
    {
        const string MAGIC = "GHSAVE";
        const int VERSION = 1;

        public static void Write(Stream stream, SaveHeader header, byte[] body)
        {
            var compressed = new MemoryStream();
            using (var gz = new GZipStream(compressed, CompressionLevel.Fastest, true)) gz.Write(body);
            byte[] packed = compressed.ToArray();
            using var w = new BinaryWriter(stream, Encoding.UTF8, true);
            w.Write(MAGIC); w.Write(VERSION);
            w.Write(header.GameName ?? ""); w.Write(header.SaveName ?? ""); w.Write(header.SavedAtUtcTicks);
            w.Write(hash(packed)); w.Write(hash(body));
            w.Write(packed.Length); w.Write(packed);
        }

        // Reads one save from the stream's current position; checks the compressed checksum (and the plain one when asked).
        public static SaveChecksumValidationResults TryRead(Stream stream, bool alsoValidateNonCompressedChecksum, out SaveHeader header, out byte[] body)
        {
            header = default; body = null;
            using var r = new BinaryReader(stream, Encoding.UTF8, true);
            if (r.ReadString() != MAGIC) return SaveChecksumValidationResults.InvalidHeader;
            if (r.ReadInt32() != VERSION) return SaveChecksumValidationResults.UnsupportedVersion;
            header = new SaveHeader(r.ReadString(), r.ReadString(), r.ReadInt64());
            string packedHash = r.ReadString(), bodyHash = r.ReadString();
            byte[] packed = r.ReadBytes(r.ReadInt32());
            if (hash(packed) != packedHash) return SaveChecksumValidationResults.CompressedChecksumMismatch;
            var plain = new MemoryStream();
            using (var gz = new GZipStream(new MemoryStream(packed), CompressionMode.Decompress)) gz.CopyTo(plain);
            body = plain.ToArray();
            if (alsoValidateNonCompressedChecksum && hash(body) != bodyHash) return SaveChecksumValidationResults.ChecksumMismatch;
            return SaveChecksumValidationResults.Passed;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static SaveChecksumValidationResults ValidateChecksum(string filePath, out SaveHeader headers, out Option<Exception> exception,
            bool alsoValidateNonCompressedChecksum)
        {
            headers = default; exception = default;
            if (!File.Exists(filePath)) return SaveChecksumValidationResults.FileNotFound;
            try
            {
                using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                return TryRead(fs, alsoValidateNonCompressedChecksum, out headers, out _);
            }
            catch (Exception e) { exception = e; return SaveChecksumValidationResults.Exception; }
        }

        static string hash(byte[] data) => Convert.ToHexString(SHA256.HashData(data));
    }
}
