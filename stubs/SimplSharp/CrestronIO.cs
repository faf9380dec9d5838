// Stand-in for the control processor's SDK (Crestron.SimplSharp.CrestronIO): files on this
// machine. A processor path, one written with backslashes such as \NVRAM\BookMark.txt, maps onto a
// folder under the current directory (NVRAM/BookMark.txt); any other path is used as it is.
namespace Crestron.SimplSharp.CrestronIO
{
    public static class File
    {
        public static bool Exists(string path)
        {
            return System.IO.File.Exists(LocalPath(path));
        }

        public static System.IO.FileStream Create(string path)
        {
            return System.IO.File.Create(LocalPath(path));
        }

        public static void Delete(string path)
        {
            System.IO.File.Delete(LocalPath(path));
        }

        /// <summary>
        /// The path on this machine, its folder made when missing.
        /// </summary>
        internal static string LocalPath(string path)
        {
            if (path.Contains('\\'))
            {
                path = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), path.Replace('\\', '/').TrimStart('/'));
            }
            string folder = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path));
            System.IO.Directory.CreateDirectory(folder);
            return path;
        }
    }

    public class StreamReader : System.IO.StreamReader
    {
        public StreamReader(string path)
            : base(File.LocalPath(path))
        {
        }
    }

    public class StreamWriter : System.IO.StreamWriter
    {
        public StreamWriter(string path)
            : base(File.LocalPath(path))
        {
        }
    }
}
