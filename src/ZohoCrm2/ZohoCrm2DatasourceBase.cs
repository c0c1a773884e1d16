/*
 * Downloads one Zoho CRM module at a time through its JSON getRecords API and returns rows as
 * dictionaries that map field names to values. It pages by fromIndex and toIndex, and each call
 * returns at most 200 rows, the API's page limit. A subclass calls InitializeZohoCrm to choose
 * settings and an endpoint, then calls ReadNextDataFromZohoCrm repeatedly until
 * FinishedReadingEndpoint turns true, and calls InitializeZohoCrm again to switch endpoints.
 * Paging state lives in private fields that InitializeZohoCrm resets, and rows fetched beyond the
 * requested portion are buffered for the next call. DatasourceGetInfo answers with the endpoint
 * names or passes on a token-creation request.
 */
using BravaLor.Datasources.RUS2015.Exceptions;
using BravaLor.Datasources.RUS2015.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;

namespace BravaLor.Datasources.Zoho.RUS2015.ZohoCrm2
{
    public abstract class ZohoCrm2DatasourceBase : ZohoDatasourceBase2
    {
        /// <summary>
        /// Set by InitializeZohoCrm; ReadNextDataFromZohoCrm takes Url, Token and the endpoint path
        /// from these, and hideToken masks this Token in log text.
        /// </summary>
        private ZohoCrm2Settings _settings;
        private ZohoCrm2Endpoint _endpoint;

        /// <summary>
        /// Rows downloaded but not yet returned; leftovers from earlier pages plus a new page can
        /// exceed the portion, and the surplus waits here.
        /// </summary>
        private List<Dictionary<string, string>> _unprocessedData;
        /// <summary>
        /// Count of rows downloaded from the current endpoint so far; the next request starts at
        /// fromIndex offset + 1.
        /// </summary>
        private int _offset;
        /// <summary>
        /// Set once a page comes back with fewer rows than requested, which stops further requests
        /// for this endpoint.
        /// </summary>
        private bool _finishedDownloading;
        /// <summary>
        /// Set only when downloading has finished and a return has emptied the buffer; exposed
        /// through FinishedReadingEndpoint.
        /// </summary>
        private bool _finishedReadingEndpoint;

        /// <summary>
        /// Please refer to https://www.zoho.com/crm/help/api/api-limitations.html - API Limitations.
        /// Records returned by each call: 200
        /// </summary>
        private const int constApiLimit = 200;

        #region Authentication

        /// <summary>
        /// Concrete datasources supply initialization, fields, totals and reading; this class
        /// provides the paging helpers they call.
        /// </summary>
        protected override abstract string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport);
        #endregion


        protected override abstract IEnumerable<DatasourceField> DatasourceAutoCreateFields();

        protected override abstract int DatasourceGetTotalRecords();

        protected override abstract void DatasourcePrepareForRead();

        protected override abstract IEnumerable<object> DatasourceReadNextData(int Portion);

        /// <summary>
        /// Fills the list that Endpoints exposes; the field initializer runs before this body, so
        /// the list already exists here. Each Name is also the JSON key under response.result that
        /// ReadNextDataFromZohoCrm reads rows from.
        /// </summary>
        public ZohoCrm2DatasourceBase()
        {
            _endpoints.Add(new ZohoCrm2Endpoint() { Name = "Accounts", ApiRequest = "/crm/private/json/Accounts/getRecords" });
            _endpoints.Add(new ZohoCrm2Endpoint() { Name = "Contacts", ApiRequest = "crm/private/json/Contacts/getRecords" });
            _endpoints.Add(new ZohoCrm2Endpoint() { Name = "Leads", ApiRequest = "crm/private/json/Leads/getRecords" });
        }

        private List<ZohoCrm2Endpoint> _endpoints = new List<ZohoCrm2Endpoint>();
        /// <summary>
        /// Operates on Endpoints
        /// </summary>
        public IEnumerable<ZohoCrm2Endpoint> Endpoints { get { return this._endpoints; } }

        /// <summary>
        /// Lets a subclass decide when to advance to its next endpoint after a call to
        /// ReadNextDataFromZohoCrm.
        /// </summary>
        protected bool FinishedReadingEndpoint { get { return _finishedReadingEndpoint; } }

        /// <summary>
        /// The request JSON is read twice: first only for its Resource, then, for createtoken,
        /// again as ZohoGetInfoCreateToken2 for the account URL and credentials. Info returns the
        /// endpoint names in list order; an unrecognised resource yields a message string rather
        /// than an exception.
        /// </summary>
        protected override object DatasourceGetInfo(string JsonDatasourceGetInfoRequest)
        {
            var requestInfo = JsonConvert.DeserializeObject<ZohoGetInfoBase>(JsonDatasourceGetInfoRequest).Resource;
            switch (requestInfo)
            {
                case ZohoGetInfoResource.Info:
                    return Endpoints.Select(e => e.Name).ToArray();
                case ZohoGetInfoResource.CreateToken:
                    var data = JsonConvert.DeserializeObject<ZohoGetInfoCreateToken2>(JsonDatasourceGetInfoRequest);
                    return this.CreateAuthenticationToken(
                        data.AccountUrl, "ZohoCRM/crmapi", data.Email, data.Password);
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
        /// Resets all paging state for a new endpoint and must run before ReadNextDataFromZohoCrm,
        /// because it creates the buffer that method uses; rows still buffered from the previous
        /// endpoint are discarded.
        /// </summary>
        protected void InitializeZohoCrm(ZohoCrm2Settings Settings, ZohoCrm2Endpoint Endpoint)
        {
            this._offset = 0;
            this._unprocessedData = new List<Dictionary<string, string>>();
            this._finishedReadingEndpoint = false;
            this._finishedDownloading = false;

            this._settings = Settings;
            this._endpoint = Endpoint;


            
        }

        /// <summary>
        /// Returns up to Portion rows of the current endpoint, fetching pages until the buffer
        /// holds enough or a short page ends the download. Example: with Portion 200 and offset 0
        /// it requests rows 1 to 200; if 200 arrive, offset becomes 200 and the next page asks for
        /// 201 to 400; a page of 37 marks the download finished.
        /// </summary>
        protected IEnumerable<Dictionary<string, string>> ReadNextDataFromZohoCrm(int Portion)
        {
            // Larger portions are cut to 200, so a request for 500 yields at most 200 rows per
            // call.
            if (Portion > constApiLimit)
            {
                Portion = constApiLimit;  //Zoho API limits !!
            }

            while (this._unprocessedData.Count < Portion && !_finishedDownloading)
            {
                //Prepare API URI
                var builder = new UriBuilder(this._settings.Url);
                // Whatever scheme and port the settings URL carries, the request goes over HTTPS
                // on port 443, and the endpoint path replaces the URL's path while any query the
                // URL has is kept.
                builder.Scheme = "https";
                builder.Port = 443;
                builder.Path = this._endpoint.ApiRequest;

                var query = HttpUtility.ParseQueryString(builder.Query);
                query["authtoken"] = this._settings.Token;
                query["scope"] = "crmapi";
                // fromIndex and toIndex are 1-based and inclusive, so one request spans exactly
                // Portion rows.
                query["fromIndex"] = (this._offset + 1).ToString();
                query["toIndex"] = (this._offset + Portion).ToString();
                query["version"] = "2";
                
                builder.Query = query.ToString();

                var result = new List<Dictionary<string, string>>();

                // Logged through hideToken because the query string contains the auth token.
                this.fireLog(DatasourceLogLevel.Debug, $"Request json data from Uri: {hideToken(builder.Uri)}");
                var request = WebRequest.Create(builder.Uri) as HttpWebRequest;
                request.Accept = "application/json";
                try
                {
                    HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                    this.fireLog(DatasourceLogLevel.Trace, $"Response Uri: {hideToken(response.ResponseUri)}");
                    using(StreamReader streamReader = new StreamReader(response.GetResponseStream()))
                    {
                        var responseString = streamReader.ReadToEnd();
                        this.fireLog(DatasourceLogLevel.Trace, $"Response from json API: {responseString}");

                        var root = JObject.Parse(responseString);
                        var baseResult = root["response"];
                        var json = baseResult["result"];

                        // When result is present it holds the rows under the endpoint's Name;
                        // otherwise the response carries an error or nothing.
                        if(json != null)
                        {
                            // row arrives as an array when there are several rows and as a single
                            // object when there is one. Both become dictionaries keyed by each FL
                            // entry's val with its content as the value, and ToDictionary throws
                            // if a row repeats a val.
                            var rows = json[this._endpoint.Name]["row"];
                            
                            switch (rows.Type)
                            {
                                case JTokenType.Array:
                                    var arrayRows = rows.Select(row => row["FL"]).Select(data => data.ToDictionary(kvp => kvp.Value<string>("val"), kvp => kvp.Value<string>("content")));
                                    result.AddRange(arrayRows);
                                    break;
                                case JTokenType.Object:
                                    var singleRow = rows["FL"].ToDictionary(kvp => kvp.Value<string>("val"), kvp => kvp.Value<string>("content"));
                                    result.Add(singleRow);
                                    break;
                                default:
                                    this.fireLog(DatasourceLogLevel.Error, "Unexpected results from API");

                                    throw new InvalidOperationException($"The ZohoCRM API responds with unexpected results: {baseResult}");
                            }
                        }
                        else
                        {
                            var error = baseResult["error"];
                            if(error != null)
                            {
                                throw new InvalidOperationException(string.Format("The ZohoCRM API responds with error: {0}", error["message"].ToString()));
                            }
                            else
                            {
                                // With no error and no result the page stays empty, which is
                                // shorter than Portion and so ends the download below.
                                this.fireLog(DatasourceLogLevel.Error, string.Format("The ZohoCRM API responds with no results: {0}", baseResult));
                            }
                        }
                    }
                }
                catch(WebException ex)
                {
                    this.fireLog(DatasourceLogLevel.Error, $"WebException: {ex.Message}");

                    // The error response, if there is one, is disposed when the catch block ends.
                    using var httpResponse = ex.Response as HttpWebResponse;
                    if (httpResponse != null)
                    {
                        this.fireLog(DatasourceLogLevel.Error, "HTTP Status Code: " + (int)httpResponse.StatusCode);
                    }

                    // ProtocolError means the server answered with an HTTP error status, and that
                    // is reported as an authorization failure; other failures are rethrown
                    // unchanged with their stack trace.
                    switch (ex.Status)
                    {
                        case WebExceptionStatus.ProtocolError:
                            throw new AuthorizationFailedException(ex.Message);
                        default:
                            throw;
                    }
                }

                // A short page is taken as the end of the endpoint's data.
                if(result.Count() < Portion)
                {
                    this._finishedDownloading = true;
                }

                this._offset += result.Count();

                // Reports the running row count for this endpoint, with no known total.
                this.fireDatasourceEndpointProgressInfo(this._offset, null);

                this._unprocessedData.AddRange(result);

            }

            //Return requested amount
            var returnSize = this._unprocessedData.Count;

            // Hands out at most Portion rows from the front of the buffer. The endpoint counts as
            // fully read only when nothing is left over and downloading is done; for example, 250
            // buffered with Portion 200 returns 200 and keeps 50 for the next call.
            if(returnSize > Portion)
            {
                returnSize = Portion;
            }
            else
            {
                if(this._finishedDownloading)
                    _finishedReadingEndpoint = true;
            }

            // Rows leave the buffer in download order.
            var returnData = this._unprocessedData.GetRange(0, returnSize);
            this._unprocessedData.RemoveRange(0, returnSize);
            return returnData;
        }

        /// <summary>
        /// Replaces every occurrence of the token with *** for logging; null text, missing settings
        /// or an empty token leave the text unchanged.
        /// </summary>
        private string hideToken(object Value)
        {
            var text = Convert.ToString(Value);
            if (text == null || this._settings == null || string.IsNullOrEmpty(this._settings.Token))
            {
                return text;
            }
            return text.Replace(this._settings.Token, "***");
        }
    }
}
