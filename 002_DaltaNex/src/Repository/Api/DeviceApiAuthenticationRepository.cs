using DaltaNex.Config.Utils;
using DaltaNex.Exception;
using DaltaNex.Http;
using DaltaNex.Http.Response;
using DaltaNex.Model;
using DaltaNex.Util.Json;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Dynamic;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace DaltaNex.Repository.Api
{
    public class DeviceApiAuthenticationRepository : ApiRepository, IAuthenticationRepository<Device,
        DeviceRegistrationResponse>
    {
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();
        
        private const string ServiceEndpoint = "device";
        private const string ServiceRegisterEndpoint = "device/register";
        private const string ServiceValidateEndpoint = "device/validate";
        
        /// <summary>
        /// All requests and key storage go through the shared client passed in here.
        /// </summary>
        public DeviceApiAuthenticationRepository(MetatronClient apiClient) : base(apiClient)
        {
            
        }

        #region Standard Repository Methods

        /// <summary>
        /// Only registration and validation are supported by this repository; the standard
        /// repository methods throw.
        /// </summary>
        public Task<Device> Insert(Device document)
        {
            throw new System.NotImplementedException();
        }

        public Task<Device> GetById(string id, bool includeSecrets = false)
        {
            throw new System.NotImplementedException();
        }

        public Task<List<Device>> GetAll()
        {
            throw new System.NotImplementedException();
        }

        #endregion

        #region Authentication Repository methods

        /// <summary>
        /// Perform Device Registration
        /// </summary>
        /// <param name="authType"> The type of authentication to use</param>
        /// <param name="deviceInformation"> Extra device information</param>
        /// <returns></returns>
        public async Task<DeviceRegistrationResponse> Register(string authType = "msft", dynamic deviceInformation = null)
        {
            // Ensure we have device keys set
            ApiClient.EncryptionService.GenerateKeyPair(null);
            
            // Registration runs in this order: keys, request, optional endpoint switch, server key
            // check, stored config, headers, then validation.
            _logger.Debug("Performing Device Register Request");
            
            // Get the device IP
            var ipAddress = await Dns.GetHostAddressesAsync(Dns.GetHostName());
            
            dynamic body = new ExpandoObject();

            body.public_key = ApiClient.EncryptionService.DevicePublicKey;                                         
            // ipAddress[^1] takes the last address the host name resolves to; an empty result
            // would throw here before any request is sent.
            body.last_ip = ipAddress[^1].ToString();
            body.client_uid = ApiClient.EncryptionService.DeviceId;
            body.application_name = GetApplicationName();
            
            body.auth_type = authType;
            body.api_version = 2;

            // A null details object is replaced with an empty one so the auth type can still be
            // attached below.
            if (deviceInformation == null)
            {
                deviceInformation = new ExpandoObject();
            }
            
            body.details = deviceInformation;
            
            // The auth type is copied into details as well as the top level, so a caller-supplied
            // details object gets it added or overwritten.
            body.details.auth_type = authType;
            // The expando is cast to its dictionary form so its dynamic members serialize as plain
            // JSON keys.
            string requestBody = JsonConvert.SerializeObject((IDictionary<string, object>)body);
            
            // Perform Request to get a device id and sort out auth
            Device device = JsonConvertUtil.JsonToModel<Device>(await ApiClient.RawPostAsync(ServiceRegisterEndpoint,
                requestBody, null));

            // We need to update the endpoint if it has provided a sub shard to work with
            if (!string.IsNullOrEmpty(device?.ShardApi))
            {
                // Create configuration
                var userConfig = ConfigUtils.LoadUserConfig();

                // Add the change
                userConfig.EnvironmentProperties["APIUrl"] = device.ShardApi;

                // Write the update
                ConfigUtils.SaveUserConfig(userConfig);  
                
                // Update the client
                ApiClient.UpdateHttpEndpoint(device.ShardApi);
            }

            // Make sure we do have a device set before we continue
            if (string.IsNullOrEmpty(device?.ServerPublicKey) )
            {
                // Clean out any device
                ApiClient.EncryptionService.CleanUpConfig();
                
                // Exception out
                throw new DeviceException("Unable to Register Device, no API public key set ");
            }
                
            // Update configuration with device info
            ApiClient.EncryptionService.UpdateConfig(device);

            // Update the device id header going forward
            ApiClient.UpdateClientHeaders(null, device.DeviceId);

            // We need to validate the device to ensure its good to go
            return await Validate(); 

        }

        /// <summary>
        /// Handle device Authentication
        /// </summary>
        /// <param name="authDetails"> device details</param>
        /// <returns></returns>
        public Task<DeviceRegistrationResponse> Authenticate(Device authDetails)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Validate that a device is valid
        /// </summary>
        /// <param name="validateDetails"> details for device to validate</param>
        /// <returns></returns>
        public async Task<DeviceRegistrationResponse> Validate(Device validateDetails)
        {
            // While we don't need to provide more details, we need to to ensure parity and also that the 
            // device is the same that we think it is.
            if (ApiClient.EncryptionService.ApiDeviceId.Equals(validateDetails.DeviceId)  && 
                Convert.ToHexString(ApiClient.EncryptionService.Config.ApiPublic).Equals(validateDetails.ServerPublicKey, StringComparison.OrdinalIgnoreCase))
            {
                return await Validate();
            }

            throw new AuthorizationException("Unable to validate Device Details");
        }

        /// <summary>
        /// Work out what our application name/version is
        /// </summary>
        /// <returns> Application Name and Version </returns>
        private static string GetApplicationName()
        {
            // The entry assembly can be null when hosted from unmanaged code, so the executing
            // assembly is used as a fallback.
            Assembly assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            
            // Get assembly information to report to make debugging risk checks eaiser
            FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(assembly.Location);
            
            // Return a string
            return fvi.ProductName;
        }
        #endregion
        
        /// <summary>
        /// Handle device authentication - placeholder
        /// </summary>
        /// <returns></returns>
        /// <exception cref="NotImplementedException"></exception>
        public Task<DeviceRegistrationResponse> Authenticate()
        {
            throw new System.NotImplementedException();
        }
        
        /// <summary>
        /// Perform Validation - This just does device info
        /// </summary>
        /// <returns></returns>
        public async Task<DeviceRegistrationResponse> Validate()
        {
            // Validation needs a device id from an earlier registration; without one it throws
            // instead of calling the service.
            if (string.IsNullOrEmpty(ApiClient.EncryptionService.ApiDeviceId))
            {
                throw new MissingDeviceConfigException();
            }
            
            // Any failure during the request or parsing is logged and turned into a null result,
            // so callers must check for null instead of catching.
            try
            {
                _logger.Debug("Performing Validation of Device Config");

                // The device id header is set again before the call so validation uses the stored
                // id even if headers changed since registration.
                ApiClient.UpdateClientHeaders(null, ApiClient.EncryptionService.ApiDeviceId);
            
                var response =
                    JsonConvertUtil.JsonToModel<DeviceRegistrationResponse>(await
                        ApiClient.GetAsync(ServiceValidateEndpoint, ApiClient.EncryptionService.ApiDeviceId, null, null));

                // A response is only accepted when its Id matches the stored device id; a mismatch
                // yields null rather than an exception.
                if (ApiClient.EncryptionService.ApiDeviceId.Equals(response.Id))
                {
                    return response;
                }

                return null;
            }
            catch (System.Exception e)
            {
                _logger.Error(e, "Unable to validate device");
                return null;
            }
        }
        
        
    }
}
