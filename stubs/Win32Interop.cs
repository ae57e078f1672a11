// Stand-in for NI's Win32Interop library (long-path file helpers and Windows functions):
// a small working replacement that hands on to System.IO and System.Drawing.
using System;
using System.Drawing;
using System.IO;

namespace Win32Interop
{
    /// <summary>
    /// Win32 declarations.
    /// </summary>
    public static class Win32
    {
        /// <summary>
        /// File attributes, with the values of System.IO.FileAttributes.
        /// </summary>
        [Flags]
        public enum FileAttributes
        {
            ReadOnly = 0x1,
            Hidden = 0x2,
            System = 0x4,
            Directory = 0x10,
            Archive = 0x20,
            Normal = 0x80,
            Temporary = 0x100,
            Offline = 0x1000
        }
    }

    /// <summary>
    /// Path functions; '\' counts as a separator as well as this host's own.
    /// </summary>
    public static class LongPath
    {
        public static readonly char DirectorySeparatorChar = Path.DirectorySeparatorChar;
        public static readonly char AltDirectorySeparatorChar = '\\';

        private static string ToHost(string path)
        {
            return path.Replace(AltDirectorySeparatorChar, DirectorySeparatorChar);
        }

        public static string Combine(string path1, string path2)
        {
            return Path.Combine(ToHost(path1), ToHost(path2));
        }

        public static string GetFileName(string path)
        {
            return Path.GetFileName(ToHost(path));
        }

        public static string GetExtension(string path)
        {
            return Path.GetExtension(ToHost(path));
        }

        public static char[] GetInvalidFileNameChars()
        {
            return Path.GetInvalidFileNameChars();
        }

        public static bool IsPathRooted(string path)
        {
            return Path.IsPathRooted(ToHost(path));
        }
    }

    /// <summary>
    /// File functions.
    /// </summary>
    public static class LongFile
    {
        public static bool Exists(string path)
        {
            return File.Exists(path);
        }

        public static void Copy(string sourceFileName, string destFileName)
        {
            File.Copy(sourceFileName, destFileName);
        }

        public static void Copy(string sourceFileName, string destFileName, bool overwrite)
        {
            File.Copy(sourceFileName, destFileName, overwrite);
        }

        public static Win32.FileAttributes GetAttributes(string path)
        {
            return (Win32.FileAttributes)File.GetAttributes(path);
        }

        public static void SetAttributes(string path, Win32.FileAttributes attributes)
        {
            File.SetAttributes(path, (FileAttributes)attributes);
        }

        public static void WriteAllText(string path, string contents)
        {
            File.WriteAllText(path, contents);
        }

        public static void Delete(string path)
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// Directory functions.
    /// </summary>
    public static class LongDirectory
    {
        public static bool Exists(string path)
        {
            return Directory.Exists(path);
        }

        public static void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }

        public static string[] GetFiles(string path)
        {
            return Directory.GetFiles(path);
        }

        public static string[] GetDirectories(string path)
        {
            return Directory.GetDirectories(path);
        }

        public static void Delete(string path, bool recursive)
        {
            Directory.Delete(path, recursive);
        }
    }

    /// <summary>
    /// Windows shell and process functions.
    /// </summary>
    public static class WindowsFunction
    {
        public static Icon GetIconAssociatedWithFile(string path)
        {
            return Icon.ExtractAssociatedIcon(path);
        }

        /// <summary>
        /// Ends this process with the exit code given.
        /// </summary>
        public static void TerminateProcess(IntPtr processHandle, int exitCode)
        {
            // Unlike the Win32 TerminateProcess call, which ends the process that the handle
            // names, this stub ignores processHandle and always ends the current process with
            // Environment.Exit, through normal .NET shutdown.
            Environment.Exit(exitCode);
        }
    }
}
