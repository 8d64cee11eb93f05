// Part of the storage server stand-in (see Program.cs): the elements of the data folder, their
// ids, properties, versions, locks, shares and droppoints, kept in index.json beside the files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace StorageServer
{
    public class LockInfo
    {
        public string Token;
        public string Owner;
    }

    public class FileVersionInfo
    {
        public long Id;
        public int Number;
        public string Creator;
        public DateTime Modified;
        public long Size;
        public string ETag;
    }

    public class Element
    {
        public long Id;
        /// <summary>
        /// Path below the WebDAV root, "/" for the root, e.g. "/docs/a.txt".
        /// </summary>
        public string Path;
        public bool IsFolder;
        public string ETag;
        public string Writer;
        public Dictionary<string, string> Props = new Dictionary<string, string>();
        public List<FileVersionInfo> Versions = new List<FileVersionInfo>();
        public LockInfo Lock;
        public string CheckedOutBy;
        public Dictionary<string, object> Publish;
        public Dictionary<string, object> Droppoint;

        [JsonIgnore]
        public string Name => Path == "/" ? "" : Path.Substring(Path.LastIndexOf('/') + 1);

        [JsonIgnore]
        public string ParentPath => Path == "/" ? null : Store.ParentOf(Path);
    }

    public class Store
    {
        private readonly string filesDir, versionsDir, indexFile;

        public long NextId = 1;
        public Dictionary<string, Element> Elements = new Dictionary<string, Element>();

        public Store(string dataDir)
        {
            filesDir = System.IO.Path.Combine(dataDir, "files");
            versionsDir = System.IO.Path.Combine(dataDir, "versions");
            indexFile = System.IO.Path.Combine(dataDir, "index.json");
            Directory.CreateDirectory(filesDir);
            Directory.CreateDirectory(versionsDir);
            if (File.Exists(indexFile))
                JsonConvert.PopulateObject(File.ReadAllText(indexFile), this);
            Scan();
        }

        /// <summary>
        /// The path of the folder that holds path; "/" for an element of the root.
        /// </summary>
        public static string ParentOf(string path)
        {
            int index = path.LastIndexOf('/');
            return index <= 0 ? "/" : path.Substring(0, index);
        }

        /// <summary>
        /// Brings the index in line with the files: new ones get ids, vanished ones are dropped.
        /// </summary>
        private void Scan()
        {
            var onDisk = new HashSet<string> { "/" };
            foreach (string full in Directory.EnumerateFileSystemEntries(filesDir, "*", SearchOption.AllDirectories))
                onDisk.Add("/" + full.Substring(filesDir.Length).Replace('\\', '/').TrimStart('/'));
            foreach (string gone in Elements.Keys.Where(p => !onDisk.Contains(p)).ToList())
                Elements.Remove(gone);
            foreach (string path in onDisk.OrderBy(p => p.Length))
            {
                if (!Elements.ContainsKey(path))
                {
                    bool isFolder = Directory.Exists(LocalPath(path));
                    Elements[path] = new Element { Id = NextId++, Path = path, IsFolder = isFolder, ETag = isFolder ? null : Hash(LocalPath(path)) };
                }
            }
            Save();
        }

        public void Save()
        {
            File.WriteAllText(indexFile, JsonConvert.SerializeObject(this));
        }

        public string LocalPath(string path)
        {
            return System.IO.Path.Combine(filesDir, path.TrimStart('/'));
        }

        public string VersionPath(long versionId)
        {
            return System.IO.Path.Combine(versionsDir, versionId.ToString());
        }

        public Element Get(string path)
        {
            Element element;
            return Elements.TryGetValue(path, out element) ? element : null;
        }

        public Element GetById(long id)
        {
            return Elements.Values.FirstOrDefault(e => e.Id == id);
        }

        public IEnumerable<Element> Children(Element folder)
        {
            string prefix = folder.Path == "/" ? "/" : folder.Path + "/";
            return Elements.Values.Where(e => e.Path != "/" && e.Path.StartsWith(prefix, StringComparison.Ordinal) && e.Path.IndexOf('/', prefix.Length) < 0).OrderBy(e => e.Path, StringComparer.Ordinal);
        }

        /// <summary>
        /// The element and everything below it.
        /// </summary>
        public IEnumerable<Element> Subtree(Element element)
        {
            string prefix = element.Path == "/" ? "/" : element.Path + "/";
            return Elements.Values.Where(e => e == element || e.Path.StartsWith(prefix, StringComparison.Ordinal));
        }

        public Element Add(string path, bool isFolder)
        {
            var element = new Element { Id = NextId++, Path = path, IsFolder = isFolder };
            Elements[path] = element;
            return element;
        }

        /// <summary>
        /// Takes the element and its descendants from the index, with their stored versions.
        /// </summary>
        public void Remove(Element element)
        {
            foreach (Element gone in Subtree(element).ToList())
            {
                foreach (FileVersionInfo version in gone.Versions)
                    File.Delete(VersionPath(version.Id));
                Elements.Remove(gone.Path);
            }
        }

        /// <summary>
        /// Renames the element and its descendants in the index; ids stay.
        /// </summary>
        public void Rename(Element element, string newPath)
        {
            string oldPath = element.Path;
            foreach (Element moved in Subtree(element).ToList())
            {
                Elements.Remove(moved.Path);
                moved.Path = newPath + moved.Path.Substring(oldPath.Length);
                Elements[moved.Path] = moved;
            }
        }

        /// <summary>
        /// Keeps the file's current content as its next version.
        /// </summary>
        public FileVersionInfo KeepVersion(Element element)
        {
            string local = LocalPath(element.Path);
            var version = new FileVersionInfo
            {
                Id = NextId++,
                Number = element.Versions.Count == 0 ? 1 : element.Versions.Max(v => v.Number) + 1,
                Creator = element.Writer,
                Modified = File.GetLastWriteTimeUtc(local),
                Size = new FileInfo(local).Length,
                ETag = element.ETag
            };
            File.Copy(local, VersionPath(version.Id));
            element.Versions.Add(version);
            return version;
        }

        public long UsedBytes()
        {
            return Directory.EnumerateFiles(filesDir, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
        }

        /// <summary>
        /// A CRC over name, id, size and content of everything below the folder, so any change
        /// there changes it.
        /// </summary>
        public uint FolderCrc(Element folder)
        {
            var text = new StringBuilder();
            foreach (Element e in Subtree(folder).Where(e => e != folder).OrderBy(e => e.Path, StringComparer.Ordinal))
                text.Append(e.Path).Append('|').Append(e.Id).Append('|').Append(e.ETag).Append('\n');
            return Force.Crc32.Crc32Algorithm.Compute(Encoding.UTF8.GetBytes(text.ToString()));
        }

        /// <summary>
        /// The ETag of a file: its CRC-32 as a signed decimal number, the form the client computes
        /// to compare.
        /// </summary>
        public static string Hash(string file)
        {
            return ((int)Force.Crc32.Crc32Algorithm.Compute(File.ReadAllBytes(file))).ToString();
        }
    }
}
