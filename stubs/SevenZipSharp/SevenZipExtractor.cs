// Replacement for SevenZipSharp's SevenZipExtractor, which drives Windows' native 7z.dll:
// it hands the extraction to SharpCompress, which reads 7z archives in managed code.
using System.Linq;
using SharpCompress.Archives;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Common;

namespace SevenZip
{
    public class SevenZipExtractor
    {
        private readonly string archiveFullName;

        public bool PreserveDirectoryStructure { get; set; }

        public SevenZipExtractor(string archiveFullName)
        {
            this.archiveFullName = archiveFullName;
        }

        //SharpCompress needs no native 7z library, so its path is not used
        public static void SetLibraryPath(string libraryPath)
        {
        }

        public void ExtractArchive(string directory)
        {
            using (SevenZipArchive archive = SevenZipArchive.Open(archiveFullName))
            {
                foreach (SevenZipArchiveEntry entry in archive.Entries.Where(e => !e.IsDirectory))
                {
                    entry.WriteToDirectory(directory, new ExtractionOptions { ExtractFullPath = PreserveDirectoryStructure, Overwrite = true });
                }
            }
        }
    }
}
