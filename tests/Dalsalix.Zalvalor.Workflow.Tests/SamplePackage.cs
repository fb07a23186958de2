using System;
using System.IO;
using System.IO.Compression;
using Dalsalix.Zalvalor.Workflow.Domain;

namespace Dalsalix.Zalvalor.Workflow.Tests
{
    /// <summary>
    /// The SamplePlugin build zipped as a package: its entries under one top folder.
    /// </summary>
    internal static class SamplePackage
    {
        public const string EntryAssemblyName = "SamplePlugin.dll";

        public static MemoryStream Zip(string entryName = EntryAssemblyName)
        {
            var stream = new MemoryStream();
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                archive.CreateEntryFromFile(Path.Combine(AppContext.BaseDirectory, EntryAssemblyName), "sample/" + entryName);
            }
            stream.Position = 0;
            return stream;
        }

        /// <summary>
        /// Extracts the package to a new folder and gives the entry assembly's path.
        /// </summary>
        public static string Extract()
        {
            var directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            ZipArchiveService.ExtractZipArchiveStreamTo(Zip(), directory);
            return Path.Combine(directory, EntryAssemblyName);
        }
    }
}
