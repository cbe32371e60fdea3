/*
 * Carries what is known about one file: its id, name and extension, its local and thumbnail paths,
 * read-only and downloaded flags, and drive location data.
 */
using System.Collections.Generic;

namespace DaltaNex.Util.IO
{
    public class FileDetails
    {
        public bool Downloaded { get; set; }
        public Dictionary<string, string> DriveFolders { get; set; }
        public string DriveId { get; set; }
        public string DriveUrl { get; set; }
        public string FileExtension { get; set; }
        public string Id { get; set; }
        public bool IsReadOnly { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public string ThumbnailPath { get; set; }

        /// <summary>
        /// Lists only the local fields; DriveFolders, DriveId and DriveUrl are left out.
        /// </summary>
        public override string ToString() =>
            $"{nameof(Path)}: {Path}, {nameof(ThumbnailPath)}: {ThumbnailPath}, {nameof(IsReadOnly)}: {IsReadOnly}, {nameof(Downloaded)}: {Downloaded}, {nameof(Id)}: {Id}, {nameof(FileExtension)}: {FileExtension}, {nameof(Name)}: {Name}";
    }
}
