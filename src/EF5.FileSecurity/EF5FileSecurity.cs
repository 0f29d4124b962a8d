using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace EF5.FileSecurity
{
    /// <summary>
    /// Checks and cleans the paths the program is given, and opens the files it leaves behind to
    /// every user.
    /// </summary>
    public static class EF5FileSecurity
    {
        /// <summary>
        /// The characters Windows forbids in a path, besides the control characters.
        /// </summary>
        private static readonly char[] RestrictedCharacters = { '<', '>', '"', '|', '?', '*' };

        /// <summary>
        /// Read and write for owner, group and others (rw-rw-rw-).
        /// </summary>
        private const int AllUsersReadWrite = 0x1B6;

        [DllImport("libc", SetLastError = true)]
        private static extern int chmod(string path, int mode);

        private static bool IsRestricted(char c)
        {
            return char.IsControl(c) || RestrictedCharacters.Contains(c);
        }

        /// <summary>
        /// False for an empty path, a path with a restricted character, or one that
        /// Path.GetFullPath rejects.
        /// </summary>
        public static bool IsPathValid(string path)
        {
            if (string.IsNullOrEmpty(path) || path.Any(IsRestricted))
            {
                return false;
            }
            try
            {
                Path.GetFullPath(path);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Replaces each restricted character of the text with the given one; separators stay.
        /// </summary>
        public static string CleanString(string text, char replacement)
        {
            return new string(text.Select(c => IsRestricted(c) ? replacement : c).ToArray());
        }

        /// <summary>
        /// Replaces each restricted character of the path with the given one; separators stay.
        /// </summary>
        public static string SanitizePath(string path, char replacement)
        {
            return CleanString(path, replacement);
        }

        public static string CombinePath(string path1, string path2)
        {
            return Path.Combine(path1, path2);
        }

        /// <summary>
        /// Gives all users full control of the file; where there are no ACLs (Mono on Unix), the
        /// file's mode gives all users read and write.
        /// </summary>
        public static void AddFileSecurityAllUsers(string file)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                System.Security.AccessControl.FileSecurity security = File.GetAccessControl(file);
                security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                    FileSystemRights.FullControl, AccessControlType.Allow));
                File.SetAccessControl(file, security);
            }
            else if (chmod(file, AllUsersReadWrite) != 0)
            {
                throw new IOException("Could not open " + file + " to all users (errno " + Marshal.GetLastWin32Error() + ")");
            }
        }
    }
}
