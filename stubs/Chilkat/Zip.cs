// Stand-in for the Chilkat .NET library's Chilkat.Zip and Chilkat.ZipEntry, which can't be had here.
// Only the members the project calls; the work is handed on to System.IO.Compression.
// UnlockComponent always refuses (no licence can be given); the other members work regardless.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace Chilkat
{
    /// <summary>One entry of an opened archive.</summary>
    public class ZipEntry
    {
        internal ZipEntry(string fileName, ulong length)
        {
            FileName = fileName;
            UncompressedLength = length;
        }

        public string FileName { get; private set; }
        public ulong UncompressedLength { get; private set; }
    }

    /// <summary>A zip archive: NewZip + AppendOneFileOrDir + WriteZipAndClose makes one; OpenZip (or
    /// FileName) + Extract/Unzip reads one.</summary>
    public class Zip : IDisposable
    {
        // entry name -> file on disk, read when the archive is written
        private readonly List<KeyValuePair<string, string>> _toAdd = new List<KeyValuePair<string, string>>();
        private List<ZipEntry> _entries;

        public string LastErrorText { get; private set; } = "";
        public string FileName { get; set; }

        /// <summary>Code page of entry names that aren't flagged UTF-8 in the archive (65001 = UTF-8).</summary>
        public int OemCodePage { get; set; } = 437;

        public int NumEntries
        {
            get { return _entries != null ? _entries.Count : _toAdd.Count; }
        }

        /// <summary>Always refused: no licence can be given.</summary>
        public bool UnlockComponent(string unlockCode)
        {
            LastErrorText = "Chilkat stand-in: UnlockComponent is refused, no licence is available.";
            return false;
        }

        public bool NewZip(string zipPath)
        {
            CloseZip();
            FileName = zipPath;
            return true;
        }

        /// <summary>Adds a file (under its bare name) or a folder (its files under "folder/...");
        /// with saveExtraPath the names keep the whole path below the root.</summary>
        public bool AppendOneFileOrDir(string path, bool saveExtraPath)
        {
            return Try(() =>
            {
                var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
                var baseDir = saveExtraPath ? Path.GetPathRoot(full) : Path.GetDirectoryName(full) ?? "";
                var files = File.Exists(full) ? new[] { full }
                    : Directory.Exists(full) ? Directory.GetFiles(full, "*", SearchOption.AllDirectories)
                    : throw new FileNotFoundException("No such file or folder: " + path);
                foreach (var f in files)
                    _toAdd.Add(new KeyValuePair<string, string>(
                        f.Substring(baseDir.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/'), f));
            });
        }

        public bool WriteZipAndClose()
        {
            var ok = Try(() =>
            {
                using (var archive = new ZipArchive(File.Create(FileName), ZipArchiveMode.Create, false, Encoding()))
                    foreach (var f in _toAdd)
                        archive.CreateEntryFromFile(f.Value, f.Key);
            });
            CloseZip();
            return ok;
        }

        public bool OpenZip(string zipPath)
        {
            CloseZip();
            FileName = zipPath;
            return Try(() =>
            {
                using (var archive = Open())
                    _entries = archive.Entries.Select(e => new ZipEntry(e.FullName, (ulong)e.Length)).ToList();
            });
        }

        public ZipEntry GetEntryByIndex(int index)
        {
            return _entries != null && index >= 0 && index < _entries.Count ? _entries[index] : null;
        }

        public bool Extract(string dirPath)
        {
            return Unzip(dirPath) >= 0;
        }

        /// <summary>Extracts every entry under the folder (overwriting); the number of files, or -1.</summary>
        public int Unzip(string dirPath)
        {
            int count = 0;
            var ok = Try(() =>
            {
                using (var archive = Open())
                    foreach (var e in archive.Entries)
                    {
                        var name = e.FullName.Replace('\\', '/');
                        var target = Path.Combine(dirPath, name.Replace('/', Path.DirectorySeparatorChar));
                        if (name.EndsWith("/"))
                        {
                            Directory.CreateDirectory(target);
                            continue;
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target)));
                        e.ExtractToFile(target, true);
                        count++;
                    }
            });
            return ok ? count : -1;
        }

        public void CloseZip()
        {
            _toAdd.Clear();
            _entries = null;
        }

        public void Dispose()
        {
            CloseZip();
        }

        private ZipArchive Open()
        {
            return new ZipArchive(File.OpenRead(FileName), ZipArchiveMode.Read, false, Encoding());
        }

        private Encoding Encoding()
        {
            try { return System.Text.Encoding.GetEncoding(OemCodePage); }
            catch (Exception) { return null; }
        }

        private bool Try(Action action)
        {
            LastErrorText = "";
            try { action(); return true; }
            catch (Exception ex) { LastErrorText = ex.Message; return false; }
        }
    }
}
