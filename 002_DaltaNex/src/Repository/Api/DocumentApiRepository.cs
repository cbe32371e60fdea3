/*
 * Wraps the API client so documents, their versions and their activity records can be created,
 * read and updated on the server. Each method builds a request body, awaits one ApiClient call and
 * turns the JSON reply into a model with JsonConvertUtil. Requests go to three paths: the document
 * resource, its version sub-resource and its activity sub-resource. Apart from the injected client
 * and a logger, nothing is kept between calls, so the methods can be called in any order.
 */
using System;
using System.Collections.Generic;
using DaltaNex.Http;
using DaltaNex.Model;
using DaltaNex.Util.Json;
using System.Threading.Tasks;
using NLog;
using System.Dynamic;

namespace DaltaNex.Repository.Api
{
    public class DocumentApiRepository : ApiRepository,IVersionRepository<Document, DocumentActivity>
    {
        private const string ServiceEndpoint = "document";
        private const string VersionEndpint = "document/version";
        private const string DocumentStateEndpoint = "document/activity";
        private readonly Logger _logger;

        public DocumentApiRepository(MetatronClient apiClient) : base(apiClient)
        {
            _logger = LogManager.GetCurrentClassLogger();
        }

        public async Task<Document> Insert(Document document)
        {
            // The local time is stamped before posting so that the creation time travels with the
            // request body.
            document.CreatedOn = DateTime.Now;
            var responseJson =
                await ApiClient.PostAsync(ServiceEndpoint, document);
            Document responseDocument = JsonConvertUtil.JsonToModel<Document>(responseJson);
            // The reply is rebuilt from server JSON, so the caller's local file path is copied
            // back onto it by hand.
            responseDocument.LocalFilePath = document.LocalFilePath; 
            return responseDocument;
        }

        public async Task<Document> GetById(string id, bool includeSecrets = false)
        {
            var response = await ApiClient.GetAsync(ServiceEndpoint, id);
            var document = JsonConvertUtil.JsonToModel<Document>(response);
            return document;
        }

        public Task<List<Document>> GetAll()
        {
            throw new NotImplementedException();
        }

        public async Task<Document> GetByVersionId(string id)
        {
            var response = await ApiClient.GetAsync(VersionEndpint, id);
            // The version endpoint returns a DocumentVersion wrapper, and only its embedded
            // Document is handed back.
            var document = JsonConvertUtil.JsonToModel<DocumentVersion>(response).Document;
            return document;
        }

        public async Task<string> CreateNewVersion(Document document)
        {
                /*
                    data.document_id - id of the document to version
                 */
                dynamic data = new System.Dynamic.ExpandoObject();
                data.document_id = document.Id;

                var response = await ApiClient.PostAsync(VersionEndpint, data);
                // The result is the new version's Id rather than a Document, which is the
                // versionId that GetUploadURL and UpdateDocumentVersion take.
                return JsonConvertUtil.JsonToModel<DocumentVersion>(response).Id;              
        }

        public async Task<DocumentActivity> UpdateDocumentActivity(DocumentActivity versionActivity)
        {
            var response =
                await ApiClient.PostAsync(DocumentStateEndpoint, versionActivity);
            return JsonConvertUtil.JsonToModel<DocumentActivity>(response);
        }

        public async Task<DocumentActivity> CheckInDocument(string documentId, long activityId, User user,bool force)
        {
            dynamic data = new System.Dynamic.ExpandoObject();
            data.id = activityId;
            data.document_id = documentId;
            // Convert.ToInt32 throws if user.Id can't be converted to an int, and the same id is
            // sent as both the acting user and the checked-in user.
            data.user_id = Convert.ToInt32(user.Id);
            data.checked_in_user_id = Convert.ToInt32(user.Id);
            data.checked_in_date = DateTime.Now;
            // Only a forced check-in adds the forced flag and action, and a normal one leaves both
            // fields out instead of sending false.
            if (force)
            {
                data.checked_in_forced = true;
                data.checked_in_action = "checked_in_user";
            }
            var response = await ApiClient.PostAsync(DocumentStateEndpoint, data);
            return JsonConvertUtil.JsonToModel<DocumentActivity>(response);
        }

        public async Task<string> GetDownloadURL(string documentId)
        {
            dynamic data = new System.Dynamic.ExpandoObject();
            data.id = documentId;

            string response = await ApiClient.GetCustomActionAsync(
                ServiceEndpoint, "downloadUrl", data);
            // The reply is an envelope, and its Data field holds the URL string.
            return JsonConvertUtil.JsonToModel<ApiResponseData<string>>(response).Data;
        }

        public async Task<UploadFormResponse> GetUploadURL(string versionId)
        {
            dynamic data = new System.Dynamic.ExpandoObject();
            data.id = versionId;
            // The prefix is fixed, so each upload form is requested under the same path prefix.
            data.prefix = "/doc/";

            string response = await ApiClient.GetCustomActionAsync(
                ServiceEndpoint, "uploadForm",data);
            return JsonConvertUtil.JsonToModel<ApiResponseData<UploadFormResponse>>(response).Data;
        }

        public async Task<Document> UpdateDocumentVersion(string documentId, string versionId)
        {
            dynamic data = new System.Dynamic.ExpandoObject();
            data.id = documentId;
            data.version_id = versionId;
            // This posts to the same endpoint as Insert, but it sends only the existing id and a
            // version_id instead of a full document.
            var response = await ApiClient.PostAsync(ServiceEndpoint, data);
            var document = JsonConvertUtil.JsonToModel<Document>(response);
            return document;
        }

        public async Task<IEnumerable<DocumentActivity>> GetActivityArray(long[] activityIds)
        {
            /*
                data.data - array of activity ids
            */
            dynamic data = new System.Dynamic.ExpandoObject();
            // The whole id array goes out as one field, and an empty array is still sent as a
            // single request.
            data.data = activityIds;
            var response = await ApiClient.GetCustomActionAsync(
                DocumentStateEndpoint, "get_activity_array", data);
            
            return JsonConvertUtil.JsonToModel<ApiResponseData<IEnumerable<DocumentActivity>>>(response).Data;              
        }

        public async Task UpdateDocumentLastSaved(string documentId, string userId, DateTime lastModified)
        {
            dynamic data = new System.Dynamic.ExpandoObject();
            data.id = documentId;
            // The round-trip "o" format writes an ISO 8601 string with fractional seconds and the
            // DateTime's Kind or offset information.
            data.last_saved_on = lastModified.ToString("o");
            data.last_saved_user_id = userId;
            data.skip_modified_update = true;
            // The reply is awaited but not parsed, so the caller learns only whether the call
            // threw.
            await ApiClient.PostAsync(ServiceEndpoint, data);
        }
    }
}
