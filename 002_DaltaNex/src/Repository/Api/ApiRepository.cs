/*
 * Holds one client for subclass repositories; only subclasses can construct it.
 */
using DaltaNex.Http;

namespace DaltaNex.Repository.Api
{
    public class ApiRepository
    {
        protected ApiRepository(MetatronClient apiClient)
        {
            ApiClient = apiClient;
        }

        protected MetatronClient ApiClient { get; set; }
    }
}
