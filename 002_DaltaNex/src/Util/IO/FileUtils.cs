/*
 * Handles local files for documents. It derives an id from a file name, builds the id.extension
 * name, and copies files into a fixed folder under the system temp path. It also writes byte or
 * string content over any existing file and adds a suffix before an extension. Write failures come
 * back as false rather than being thrown.
 */
using System;
using System.IO;
using System.Text;
using NLog;

namespace DaltaNex.Util.IO {
    public static class FileUtils {
        private const string TempFolderName = "ZENMEREX-TEMP";
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static string FindDocumentId(string document) {
            // A name with no dot, or a dot only at the start, gives null. For example, "a.b.pdf"
            // keeps "a.b", the text before the last dot, and that stem is returned only if it
            // parses as a GUID.
            if (document.LastIndexOf('.') <= 0) return null;
            var result = document.Substring(0, document.LastIndexOf('.'));
            return Guid.TryParse(result, out _) ? result : null;
        }

        private static void CreateTempDirectory() =>
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), TempFolderName));

        public static string CopyFileToTemp(string pathToFile, string destinationFileName) {
            if (!File.Exists(pathToFile))
                throw new FileNotFoundException("Unable to locate file to be copied");
            var newPath = Path.Combine(Path.GetTempPath(), TempFolderName, destinationFileName);
            // Creating the folder does nothing if it already exists, so every copy can call it.
            CreateTempDirectory();
            //clean up any previously created files
            if (File.Exists(newPath)) File.Delete(newPath);

            File.Copy(pathToFile, newPath);
            return newPath;
        }

        public static string GetFormatedFileName(FileDetails details) {
            // Both parts are needed; a missing one gives null rather than a name such as "abc.".
            if (string.IsNullOrEmpty(details.Id) || string.IsNullOrEmpty(details.FileExtension)) return null;

            return $"{details.Id}.{details.FileExtension}";
        }

        public static bool CreateFileFromByteArray(byte[] data, FileDetails details) {
            try {
                Logger.Debug("Writing file {file}", details.Path);
                if (File.Exists(details.Path)) {
                    // Clearing the attributes first lets a read-only file be deleted.
                    File.SetAttributes(details.Path, FileAttributes.Normal);
                    File.Delete(details.Path);
                }

                File.WriteAllBytes(details.Path, data);
                Logger.Debug("File {id}, downloded to {path}", details.Id, details.Path);
                return true;
            }
            catch (System.Exception) {
                // Any failure is swallowed and reported as false, including a null Path, which
                // passes File.Exists and then throws on write.
                return false;
            }
        }

        /// <summary>
        /// Encodes the string as UTF-8 without a byte-order mark.
        /// </summary>
        public static bool CreateFileFromString(string data, FileDetails details) =>
            CreateFileFromByteArray(Encoding.UTF8.GetBytes(data), details);

        public static void CreateDirectory(string pathToDirectory) {
            if (!Directory.Exists(pathToDirectory)) Directory.CreateDirectory(pathToDirectory);
        }

        /// <summary>
        /// For example, ("dir/a.pdf", "_x") gives "dir/a_x.pdf"; a null directory becomes empty.
        /// </summary>
        public static string AddFileSuffix(string filename, string suffix) =>
            Path.Combine(Path.GetDirectoryName(filename) ?? "",
                Path.GetFileNameWithoutExtension(filename) + suffix + Path.GetExtension(filename));
    }
}
