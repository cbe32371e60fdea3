using System.Threading.Tasks;

namespace DaltaNex.Repository
{
    /// <summary>
    /// TY is the activity record kept against a version.
    /// </summary>
    public interface IVersionRepository<T, TY> : IRepository<T>
    {
        /// <summary>
        /// Gets a document by its version
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        Task<T?> GetByVersionId(string id);

        /// <summary>
        /// Creates a new version of an existing document
        /// </summary>
        /// <param name="document"></param>
        /// <returns></returns>
        Task<string?> CreateNewVersion(T document);

        Task<TY?> UpdateDocumentActivity(TY versionActivity);
    }
}
