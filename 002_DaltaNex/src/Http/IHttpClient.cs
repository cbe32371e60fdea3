using System.Net.Http;
using System.Threading.Tasks;

namespace DaltaNex.Http
{
    /// <summary>
    /// T is the response model; every call returns null when there is no usable result.
    /// </summary>
    public interface IHttpClient<T>
    {
        /// <summary>
        /// Sets the underlying <see cref="HttpClient"/>
        /// </summary>
        /// <param name="client">the client to use</param>
        void SetHttpClient(HttpClient client);

        /// <summary>
        /// Update the active token for the underlying <see cref="HttpClient"/>
        /// </summary>
        /// <param name="token">the new update encrypted token</param>
        /// <param name="deviceApiId">the device api id</param>
        void UpdateClientHeaders(string? token = null, string? deviceApiId = null);

        /// <summary>Given a local file location and a target location, uploads the file to the server.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <param name="directory">The directory.</param>
        /// <param name="data">The data.</param>
        /// <param name="correlationId">The correlation id.</param>
        /// <returns>a task to await the upded document</returns>
        Task<T?> UploadBytesAsync(string id, string directory, byte[] data,
            string? correlationId = null);

        /// <summary>
        /// Post and object to the provided endpoint
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="endpoint">The relative endpoint of the post request</param>
        /// <param name="data">The data payload to POST</param>
        /// <param name="correlationId">Track the callstack with a correlator</param>
        /// <returns>a task to await the updated <see cref="T"/></returns>
        Task<T?> PostAsync(string endpoint, object data, string? correlationId = null);

        /// <summary>
        /// Post and object to the provided endpoint
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="endpoint">The relative endpoint of the post request</param>
        /// <param name="data">The data payload to POST</param>
        /// <param name="correlationId">Track the callstack with a correlator</param>
        /// <returns>a task to await the updated <see cref="T"/></returns>
        Task<T?> RawPostAsync(string endpoint, string data, string? correlationId = null);

        /// <summary>GetById asynchronous method for the base HttpClient.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="endpoint">The endpoint.</param>
        /// <param name="id">The identifier.</param>
        /// <param name="additionalData">The additional data.</param>
        /// <param name="correlationId">The correlation identifier.</param>
        /// <returns>Async Task&lt;T&gt;.</returns>
        Task<T?> GetAsync(string endpoint,
            string id,
            object? additionalData = null,
            string? correlationId = null);

        /// <summary>
        /// Gets the relevant data for the file manager
        /// </summary>
        /// <param name="pageNumber">The page number of data to be fatched</param>
        /// <param name="correlationId">The correlation identifier for testing and evaluation</param>
        /// <returns>The list of pertinent documents</returns>
        Task<T?> ListAsync(string endpoint,
            int pageNumber = 1,
            bool isClient=false,
            string? createdUserId = null,
            string? modifiedGte = null,
            string? correlationId = null);
    }
}
