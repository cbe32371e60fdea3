using System.Collections.Generic;
using System.Threading.Tasks;

namespace DaltaNex.Repository
{
    /// <summary>
    /// Null results mean not found; GetAll may return null rather than an empty list.
    /// </summary>
    public interface IRepository<T>
    {
        /// <summary>
        /// Inserts a new document
        /// </summary>
        /// <param name="document"></param>
        /// <returns></returns>
        Task<T?> Insert(T document);

        /// <summary>
        /// Gets a document by id 
        /// </summary>
        /// <param name="id"></param>
        /// <param name="includeSecrets"></param>
        /// <returns></returns>
        Task<T?> GetById(string id, bool includeSecrets = false);

        /// <summary>
        /// Gets all documents
        /// </summary>
        /// <returns>A list of documents</returns>
        Task<List<T>?> GetAll();
    }

}
