/*
 * Fetches users and logs them in through the API client held by the base class, turning each JSON
 * response into a model with JsonConvertUtil. Only GetById and Authenticate do work; the other
 * interface members throw NotSupportedException. Both build their request data as an ExpandoObject
 * so fields can be added at runtime.
 */
using DaltaNex.Http;
using DaltaNex.Http.Response;
using DaltaNex.Model;
using DaltaNex.Util.Json;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Threading.Tasks;


namespace DaltaNex.Repository.Api
{
    public class UserApiAuthenticationRepository : ApiRepository, IAuthenticationRepository<User, UserLoginResponse>
    {

        /// <summary>
        /// Endpoint names passed as the first argument to the client calls below.
        /// </summary>
        private const string ServiceLoginEndpoint = "login";
        private const string ServiceUserEndpoint = "user";

        public UserApiAuthenticationRepository(MetatronClient apiClient) : base(apiClient)
        {
        }

        public Task<User> Insert(User document)
        {
            throw new NotSupportedException();
        }

        public async Task<User> GetById(string id, bool includeSecrets = false)
        {
            dynamic requestData = new ExpandoObject();
            
            //if the user requests it, send the secrets over. otherwise, dont
            if(includeSecrets)
            {
                // The field is set only when true, so a default call sends an empty object.
                requestData.includeSecrets = true;
            }

            dynamic requestResponse = await ApiClient.GetAsync(ServiceUserEndpoint, id, requestData);

            return JsonConvertUtil.JsonToModel<User>(requestResponse);
        }

        public Task<List<User>> GetAll()
        {
            throw new NotSupportedException();
        }

        public Task<UserLoginResponse> Register(string authType, object additionalInfo)
        {
            throw new NotSupportedException();
        }

        public async Task<UserLoginResponse> Authenticate(User authDetails)
        {
            dynamic requestData = new ExpandoObject();

            requestData.email = authDetails.Email;
            requestData.password = authDetails.Password;


            // The dynamic object is serialized into JSON text with email and password properties
            // before the raw post.
            dynamic requestResponse = await ApiClient.RawPostAsync(ServiceLoginEndpoint, JsonConvert.SerializeObject(requestData));

            return JsonConvertUtil.JsonToModel<UserLoginResponse>(requestResponse);
        }

        public Task<UserLoginResponse> Validate(User validateDetails)
        {
            throw new NotSupportedException();
        }
    }
}
