/*
 * Unpacks a package archive into a working folder, copies that folder's tree into an assembly
 * cache, and deletes the working folder. Extraction rejects any entry whose resolved path would
 * land outside the target. Copying overwrites files with the same name but leaves other files
 * already in the cache.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace Dalsalix.Zalvalor.Workflow.Domain
{
    public class ZipArchiveService
    {
        /// <summary>
        /// Wipes and recreates the target first, so no files from an earlier package remain. Each
        /// entry's top folder, if it has one, is dropped, and the contents land directly in the target.
        /// </summary>
        public static void ExtractZipArchiveStreamTo(Stream zipArchiveStream, string extractionDirectory)
        {
            DeleteDirectory(extractionDirectory);
            Directory.CreateDirectory(extractionDirectory);

            // A trailing separator makes the prefix check below exact. With root C:\x\pkg\, a path
            // such as C:\x\pkg2\a.dll fails the check instead of matching as a prefix.
            var extractionRoot = Path.GetFullPath(extractionDirectory);
            if (!extractionRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                extractionRoot += Path.DirectorySeparatorChar;
            }

            // With leaveOpen false, disposing the archive also disposes the caller's stream when
            // extraction ends.
            using (var zipArchive = new ZipArchive(zipArchiveStream, ZipArchiveMode.Read, false))
            {
                foreach (var zipArchiveEntry in zipArchive.Entries)
                {
                    // Folder entries have an empty Name and are skipped; folders are created as
                    // needed from file paths instead.
                    if (string.IsNullOrWhiteSpace(zipArchiveEntry.Name))
                    {
                        continue;
                    }

                    // GetFullPath resolves ".." segments. For example, "pkg/../../x.dll" becomes
                    // "../../x.dll", which resolves above the root and is rejected below.
                    var destinationPath = Path.GetFullPath(Path.Combine(extractionRoot, RemoveRoot(zipArchiveEntry.FullName)));
                    if (!destinationPath.StartsWith(extractionRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException($"Zip entry '{zipArchiveEntry.FullName}' is outside of the extraction directory.");
                    }
                    var destinationPathName = Path.GetDirectoryName(destinationPath);

                    if (!Directory.Exists(destinationPathName))
                    {
                        Directory.CreateDirectory(destinationPathName);
                    }

                    // Without overwrite, this throws when two entries map to one path. For
                    // example, "a/lib.dll" and "b/lib.dll" both become "lib.dll".
                    zipArchiveEntry.ExtractToFile(destinationPath);
                }
            }
        }

        /// <summary>
        /// Drops everything up to and including the first '/'. For example, "pkg/bin/a.dll" becomes
        /// "bin/a.dll". An entry with no '/' has no root to drop and is kept as it is.
        /// </summary>
        private static string RemoveRoot(string zipEntryPath)
        {
            if (zipEntryPath.IndexOf("/") < 0)
            {
                return zipEntryPath;
            }
            var root = zipEntryPath.Substring(0, zipEntryPath.IndexOf("/"));
            root = $"{root}/";
            return zipEntryPath.Substring(root.Length);
        }

        public static void RemoveExtractedZipArchive(string extractionDirectory)
        {
            DeleteDirectory(extractionDirectory);
        }

        public static void CopyToAssemblyCache(string extractionDirectory, string assemblyCacheDirectory)
        {
            DirectoryCopy(extractionDirectory, assemblyCacheDirectory);
        }

        /// <summary>
        /// Recursively copies this folder's files, then each subfolder into a matching subfolder of
        /// the destination. Same-named files are overwritten, and destination files absent from the
        /// source are kept.
        /// </summary>
        private static void DirectoryCopy(string sourceDirectoryName, string destDirectoryName)
        {
            DirectoryInfo dir = new DirectoryInfo(sourceDirectoryName);
            var subDirectories = dir.EnumerateDirectories();

            if (!Directory.Exists(destDirectoryName))
            {
                Directory.CreateDirectory(destDirectoryName);
            }

            var filesToWrite = dir.EnumerateFiles();
            foreach (FileInfo file in filesToWrite)
            {
                string temppath = Path.Combine(destDirectoryName, file.Name);
                file.CopyTo(temppath, true);
            }

            foreach (DirectoryInfo subdir in subDirectories)
            {
                string temppath = Path.Combine(destDirectoryName, subdir.Name);
                DirectoryCopy(subdir.FullName, temppath);
            }
        }

        /// <summary>
        /// A missing folder is not an error; an existing one is removed along with all its
        /// contents.
        /// </summary>
        private static void DeleteDirectory(string directory)
        {
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, true);
            }
        }
    }
}
