// Stand-in for AlphaFS (namespace Alphaleonis.Win32.Filesystem): only the members that DaldeLia
// calls, each handing on to System.IO, because the AlphaFS package calls Win32 and fails on Linux.
using System.IO;
using System.Text;

namespace Alphaleonis.Win32.Filesystem
{
    public static class Path
    {
        /// <summary>Gives the full path; this stand-in adds no long-path prefix.</summary>
        public static string GetLongPath(string path) => System.IO.Path.GetFullPath(path);
        public static string GetDirectoryName(string path) => System.IO.Path.GetDirectoryName(path);
        public static string GetFullPath(string path) => System.IO.Path.GetFullPath(path);
        public static string GetFileName(string path) => System.IO.Path.GetFileName(path);
    }

    public static class File
    {
        public static bool Exists(string path) => System.IO.File.Exists(path);
        public static void Delete(string path) => System.IO.File.Delete(path);
        public static FileStream Open(string path, FileMode mode, FileAccess access, FileShare share) => System.IO.File.Open(path, mode, access, share);
        public static string ReadAllText(string path, Encoding encoding) => System.IO.File.ReadAllText(path, encoding);
        public static void WriteAllText(string path, string contents) => System.IO.File.WriteAllText(path, contents);
    }

    public static class Directory
    {
        public static bool Exists(string path) => System.IO.Directory.Exists(path);
        public static void Delete(string path, bool recursive) => System.IO.Directory.Delete(path, recursive);
        public static DirectoryInfo CreateDirectory(string path) => System.IO.Directory.CreateDirectory(path);
    }
}
