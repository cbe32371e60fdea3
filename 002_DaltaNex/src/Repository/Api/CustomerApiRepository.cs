/*
 * Reads a customer by id, and a map of named on/off toggles, through GET calls on the inherited
 * client. The returned JSON text is turned into models. Insert and GetAll throw
 * NotSupportedException.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using DaltaNex.Http;
using DaltaNex.Model;
using DaltaNex.Util.Json;
using Newtonsoft.Json;
using NLog;

namespace DaltaNex.Repository.Api
{
    public class CustomerApiRepository : ApiRepository, IRepository<Customer>
    {
        private const string ServiceEndpoint = "customer";
        private const string TogglesEndpoint = "customer/toggles";

        public CustomerApiRepository(MetatronClient apiClient) : base(apiClient)
        {
        }

        public Task<Customer> Insert(Customer document)
        {
            throw new NotSupportedException();
        }

        public Task<List<Customer>> GetAll()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Maps the body through JsonConvertUtil.JsonToModel, so a body that fails to parse gives
        /// the default Customer value rather than an exception.
        /// </summary>
        public async Task<Customer> GetById(string id, bool includeSecrets = false)
        {
            return JsonConvertUtil.JsonToModel<Customer>(await ApiClient.GetAsync(ServiceEndpoint, id));
        }

        public async Task<Dictionary<string, bool>> GetToggles()
        {
            // Unlike GetById, this deserializes directly, so malformed JSON throws instead of
            // giving a default.
            return JsonConvert.DeserializeObject<Dictionary<string, bool>>(
                await ApiClient.GetAsync(TogglesEndpoint));
        }
    }
}
