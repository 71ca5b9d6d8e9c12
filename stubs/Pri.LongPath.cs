// Stand-in for Pri.LongPath (not served here): File and Directory with the members Start.cs calls, handed on to System.IO.
using System.Collections.Generic;

namespace Pri.LongPath
{
    /// <summary>
    /// Each call goes straight to System.IO, so paths longer than the Windows path limit get none
    /// of the special handling that Pri.LongPath exists to add.
    /// </summary>
    public static class File
    {
        public static bool Exists(string path) => System.IO.File.Exists(path);
        public static string[] ReadAllLines(string path) => System.IO.File.ReadAllLines(path);
        public static string ReadAllText(string path) => System.IO.File.ReadAllText(path);
        public static void WriteAllLines(string path, IEnumerable<string> lines) => System.IO.File.WriteAllLines(path, lines);
        public static void WriteAllText(string path, string contents) => System.IO.File.WriteAllText(path, contents);
        public static void AppendAllText(string path, string contents) => System.IO.File.AppendAllText(path, contents);
        public static void WriteAllBytes(string path, byte[] bytes) => System.IO.File.WriteAllBytes(path, bytes);
        public static void Copy(string sourceFileName, string destFileName) => System.IO.File.Copy(sourceFileName, destFileName);
        public static void Delete(string path) => System.IO.File.Delete(path);
    }

    public static class Directory
    {
        public static bool Exists(string path) => System.IO.Directory.Exists(path);
        public static void CreateDirectory(string path) => System.IO.Directory.CreateDirectory(path);
        public static string[] GetFiles(string path) => System.IO.Directory.GetFiles(path);
        public static string[] GetDirectories(string path) => System.IO.Directory.GetDirectories(path);
        public static void Delete(string path) => System.IO.Directory.Delete(path);
        public static void Delete(string path, bool recursive) => System.IO.Directory.Delete(path, recursive);
    }
}
