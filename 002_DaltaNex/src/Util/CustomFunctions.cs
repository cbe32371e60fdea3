/*
 * Holds an extension that tests membership, and two delegate shapes for async download and login
 * callbacks.
 */
using System.Collections.Concurrent;
using System.Threading.Tasks;
using DaltaNex.Util.IO;
using System.Linq;

namespace DaltaNex.Util
{
    public static class CustomFunctions
    {
        /// <summary>
        /// For example, 3.In(1, 3) is true, and passing no values gives false.
        /// </summary>
        public static bool In<T>(this T val, params T[] values) where T : struct
        {
            return values.Contains(val);
        }

        public delegate Task<FileDetails> DownloadDelegate(string id, string type, FileDetails fileDetails);

        public delegate Task<bool> LoginDelegate(string username, string password);
    }
}
