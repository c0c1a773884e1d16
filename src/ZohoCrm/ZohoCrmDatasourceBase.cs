/*
 * Pages rows out of the Zoho CRM JSON getRecords API for one endpoint at a time and hands them to
 * derived datasources as flat field-name-to-value dictionaries. A derived class calls
 * InitializeZohoCrm with settings and an endpoint, then calls ReadNextDataFromZohoCrm repeatedly.
 * Downloaded rows are buffered in a shared list, and a running offset sets where the next request
 * starts. Once a download comes back short and the buffer has been drained,
 * FinishedReadingEndpoint turns true, which tells the caller to move to another endpoint. GetInfo
 * requests either list the endpoint names or create an auth token.
 */
using BravaLor.Datasources.RUS2015.Support;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using Newtonsoft.Json.Linq;
using BravaLor.Datasources.RUS2015.Exceptions;

namespace BravaLor.Datasources.Zoho.RUS2015.ZohoCrm
{
    public abstract class ZohoCrmDatasourceBase : ZohoDatasourceBase
    {
        private ZohoCrmSettings _settings;
        private ZohoCrmEndpoint _endpoint;
        /// <summary>
        /// Rows downloaded but not yet returned; one API page can hold more rows than a caller
        /// takes, so the rest wait here for the next call.
        /// </summary>
        private List<Dictionary<string, string>> _unprocessedData;
        /// <summary>
        /// Count of rows downloaded so far from the current endpoint; the next request's fromIndex
        /// is _offset + 1, so the first request starts at 1.
        /// </summary>
        private int _offset;
        /// <summary>
        /// Set when a page comes back short, meaning the API has no more rows;
        /// _finishedReadingEndpoint also waits for the buffer to empty.
        /// </summary>
        private bool _finishedDownloading;
        private bool _finishedReadingEndpoint;
        private List<ZohoCrmEndpoint> _endpoints;
        protected abstract override string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport);
        protected abstract override IEnumerable<DatasourceField> DatasourceAutoCreateFields();
        protected abstract override int DatasourceGetTotalRecords();
        protected abstract override void DatasourcePrepareForRead();
        protected abstract override IEnumerable<dynamic> DatasourceReadNextData(int Portion);

        /// <summary>
        /// The list order fixes the order in which a derived class walks endpoints; each Name must
        /// also match the JSON key under result that holds that module's rows.
        /// </summary>
        public ZohoCrmDatasourceBase()
        {
            _endpoints = new List<ZohoCrmEndpoint>();

            _endpoints.Add(new ZohoCrmEndpoint
            {
                Name = "Accounts",
                ApiRequest = "/crm/private/json/Accounts/getRecords",
            });

            _endpoints.Add(new ZohoCrmEndpoint
            {
                Name = "Contacts",
                ApiRequest = "crm/private/json/Contacts/getRecords",
            });

            _endpoints.Add(new ZohoCrmEndpoint
            {
                Name = "Leads",
                ApiRequest = "crm/private/json/Leads/getRecords",
            });
        }

        public IEnumerable<ZohoCrmEndpoint> Endpoints
        {
            get
            {
                return _endpoints;
            }
        }

        protected bool FinishedReadingEndpoint
        {
            get
            {
                return _finishedReadingEndpoint;
            }
        }

        /// <summary>
        /// Dispatches on the request's Resource: Info returns the endpoint names, CreateToken
        /// parses the same JSON again as a token request and returns the result of
        /// CreateAuthenticationToken, and anything else returns a message string instead of
        /// throwing.
        /// </summary>
        protected override dynamic DatasourceGetInfo(string JsonDatasourceGetInfoRequest)
        {
            var datasourceGetInfoRequest = JsonConvert.DeserializeObject<ZohoGetInfoBase>(JsonDatasourceGetInfoRequest);

            switch (datasourceGetInfoRequest.Resource)
            {
                case ZohoGetInfoResource.Info:
                    return this.Endpoints.Select(e => e.Name).ToArray();
                case ZohoGetInfoResource.CreateToken:
                    var createTokenRequest = JsonConvert.DeserializeObject<ZohoGetInfoCreateToken>(JsonDatasourceGetInfoRequest);
                    return this.CreateAuthenticationToken("ZohoCRM/crmapi", createTokenRequest.Email, createTokenRequest.Password);
                default:
                    return "Unknown GetInfo request.";
            }
        }

        protected override void DatasourceFinalize()
        {
            
        }

        protected void PrepareZohoCrmForRead()
        {

        }

        /// <summary>
        /// Resets all paging state for a new endpoint; it must run before the first
        /// ReadNextDataFromZohoCrm call, which uses _unprocessedData, _settings and _endpoint
        /// without checking them.
        /// </summary>
        protected void InitializeZohoCrm(ZohoCrmSettings Settings, ZohoCrmEndpoint Endpoint)
        {
            _offset = 0;
            _unprocessedData = new List<Dictionary<string, string>>();
            _finishedReadingEndpoint = false;
            _finishedDownloading = false;
            _settings = Settings;
            _endpoint = Endpoint;
        }

        /// <summary>
        /// Largest number of rows asked for in one API call; larger portions are clamped to it.
        /// </summary>
        private const int constApiLimit = 200;
        /// <summary>
        /// Downloads pages until the buffer holds Portion rows or the endpoint is exhausted, then
        /// returns up to Portion rows from the front of the buffer. Example: Portion 500 is clamped
        /// to 200 and the first request asks for indexes 1 to 200; if 150 rows come back, the
        /// download is marked finished, _offset becomes 150, and all 150 rows are returned with
        /// FinishedReadingEndpoint set.
        /// </summary>
        protected IEnumerable<Dictionary<string, string>> ReadNextDataFromZohoCrm(int Portion)
        {
            Portion = Portion > constApiLimit ? constApiLimit : Portion;
            while (_unprocessedData.Count < Portion && !_finishedDownloading)
            {
                UriBuilder uriBuilder = new UriBuilder("https://crm.zoho.com");
                uriBuilder.Scheme = "https";
                uriBuilder.Port = 443;
                uriBuilder.Path = _endpoint.ApiRequest;

                // The token, scope, index window and API version travel as query parameters on a
                // GET request.
                NameValueCollection query = System.Web.HttpUtility.ParseQueryString(uriBuilder.Query);
                query["authtoken"] = _settings.Token;
                query["scope"] = "crmapi";
                query["fromIndex"] = (_offset + 1).ToString();
                query["toIndex"] = (_offset + Portion).ToString();
                query["version"] = "2";
                uriBuilder.Query = query.ToString();

                var newData = new List<Dictionary<string, string>>();

                // GetLeftPart(UriPartial.Path) drops the query string, so the auth token does not
                // reach this log line.
                this.fireLog(DatasourceLogLevel.Debug, String.Format("Request json data from Uri: {0}", uriBuilder.Uri.GetLeftPart(UriPartial.Path)));

                HttpWebRequest request = WebRequest.Create(uriBuilder.Uri) as HttpWebRequest;
                request.Accept = "application/json";

                try
                {
                    WebResponse response = request.GetResponse();
                    this.fireLog(DatasourceLogLevel.Trace, "Response Uri: " + response.ResponseUri.GetLeftPart(UriPartial.Path));

                    using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                    {
                        string jsonString = sr.ReadToEnd();
                        this.fireLog(DatasourceLogLevel.Trace, string.Format("Response from json API: {0}", jsonString));

                        var jsonResult = JObject.Parse(jsonString);
                        var jsonResponse = jsonResult["response"];

                        var result = jsonResponse["result"];
                        if (result != null)
                        {
                            // Rows sit under result, then under a key equal to the endpoint name,
                            // then under row; each row's FL array holds objects whose val is the
                            // field name and whose content is the value.
                            var rows = result[_endpoint.Name]["row"];

                            // row can arrive as a single object or as an array, and both shapes
                            // are flattened to the same dictionary form; a field name repeated
                            // within one row would make ToDictionary throw.
                            switch (rows.Type)
                            {
                                case JTokenType.Object:
                                    Dictionary<string, string> singleRow = rows["FL"]
                                    .ToDictionary(
                                        kvp => kvp.Value<string>("val"), 
                                        kvp => kvp.Value<string>("content"));
                                    newData.Add(singleRow);
                                    break;
                                case JTokenType.Array:
                                    var rowsEnumerable = rows
                                    .Select(row => row["FL"])
                                    .Select(data => data
                                    .ToDictionary(
                                        kvp => kvp.Value<string>("val"), 
                                        kvp => kvp.Value<string>("content")));

                                    newData.AddRange(rowsEnumerable);
                                    break;
                                default:
                                    this.fireLog(DatasourceLogLevel.Warn, "Unexpected results from API");
                                    throw new InvalidOperationException(string.Format("The ZohoCRM API responds with unexpected results: {0}", jsonResponse));
                            }
                        }
                        else
                        { 
                            // Without a result, an error object ends the read with an exception; a
                            // response with neither is only logged, and the empty newData then
                            // marks the download finished below.
                            var error = jsonResponse["error"];
                            if(error != null)
                            {
                                throw new InvalidOperationException(string.Format("The ZohoCRM API responds with error: {0}", error["message"].ToString()));
                            }
                            this.fireLog(DatasourceLogLevel.Warn, string.Format("The ZohoCRM API responds with no results: {0}", jsonResponse));
                        }
                    }
                }
                catch (WebException ex)
                {
                    this.fireLog(DatasourceLogLevel.Warn, String.Format("WebException: {0}", ex.Message));
                    using HttpWebResponse response = ex.Response as HttpWebResponse;
                    if (response != null)
                    {
                        this.fireLog(DatasourceLogLevel.Warn, "HTTP Status Code: " + (int)response.StatusCode);
                    }
                    // A ProtocolError status, which HTTP error responses raise, is reported as an
                    // authorization failure; any other network failure is rethrown unchanged.
                    switch (ex.Status)
                    {
                        case WebExceptionStatus.ProtocolError:
                            throw new AuthorizationFailedException(ex.Message);
                        default:
                            throw;
                    }
                }

                // A short page is the only end-of-data signal; a page of exactly Portion rows
                // leads to another request, which may come back empty.
                if(newData.Count() < Portion)
                {
                    _finishedDownloading = true;
                }

                _offset += newData.Count();

                // Reports the cumulative row count for this endpoint to listeners, such as a
                // derived class tracking overall progress.
                fireDatasourceEndpointProgressInfo(_offset);

                _unprocessedData.AddRange(newData);
            }

            int unprocessedDataCount = _unprocessedData.Count();
            int returnSize = Portion;
            // When the buffer holds no more than Portion rows, all of it is returned, and the
            // endpoint is marked fully read only if downloading has also finished.
            if(unprocessedDataCount <= Portion)
            {
                returnSize = unprocessedDataCount;
                if(_finishedDownloading)
                {
                    _finishedReadingEndpoint = true;
                }
            }

            var returnData = _unprocessedData.GetRange(0, returnSize);
            _unprocessedData.RemoveRange(0, returnSize);

            return returnData;
        }
    }
}
