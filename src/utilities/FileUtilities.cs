using System;
using System.IO;
using System.Linq;

namespace org.fentetix.cmcf.aum.utilities
{
    public static class FileUtilities
    {
        /**
         * Deletes a file if it is there, clearing its read-only flag first.
         */
        public static void deleteFileAggressive(String path)
        {
            if (File.Exists(path))
            {
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            }
        }

        /**
         * Deletes a file as deleteFileAggressive does, or a folder with all it holds.
         */
        public static void deleteAggressive(String path)
        {
            if (Directory.Exists(path))
            {
                foreach (String file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
                {
                    deleteFileAggressive(file);
                }
                Directory.Delete(path, true);
            }
            else
            {
                deleteFileAggressive(path);
            }
        }

        /**
         * Reads the space of the drive holding the path: the drive whose root is the longest prefix of the full path.
         */
        public static void getFreeDiskSpace(String path, ref long free, ref long total, ref long used)
        {
            String fullPath = withSeparator(Path.GetFullPath(path));
            DriveInfo holder = DriveInfo.GetDrives()
                .Where(drive => fullPath.StartsWith(withSeparator(drive.RootDirectory.FullName)))
                .OrderBy(drive => drive.RootDirectory.FullName.Length).Last();
            free = holder.AvailableFreeSpace;
            total = holder.TotalSize;
            used = total - free;
        }

        private static String withSeparator(String path)
        {
            return path.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        }
    }
}
