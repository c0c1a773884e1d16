/*
 * Reads records from the Zoho Support JSON API one endpoint at a time, paging through it and
 * buffering rows so callers receive them in portions of the size they ask for. A derived class
 * calls InitializeZohoSupport with settings and an endpoint. It then calls
 * ReadNextDataFromZohoSupport until FinishedReadingEndpoint turns true, and repeats this for the
 * next endpoint. Each request asks for at most 200 rows by index range, and each row's fl list
 * becomes a dictionary from field name to value. DatasourceGetInfo answers info requests with the
 * endpoint names or a new Support API token.
 */
using BravaLor.Datasources.RUS2015.Support;
using BravaLor.Datasources.RUS2015.Exceptions;
using BravaLor.Datasources.Zoho.RUS2015;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using System.IO;

namespace BravaLor.Datasources.Zoho.RUS2015.ZohoSupport
{
    public class ZohoSupportEndpoint
    {
        public string Name { get; set; }
        public string ApiRequest { get; set; }
    }

    public abstract class ZohoSupportDatasourceBase : ZohoDatasourceBase
    {
        /// <summary>
        /// The list order is the read order used by ZohoSupportSimpleDatasource: Accounts first,
        /// then Contacts.
        /// </summary>
        public ZohoSupportDatasourceBase()
        {
            _endpoints = new List<ZohoSupportEndpoint>();
            _endpoints.Add(new ZohoSupportEndpoint() { Name = "Accounts", ApiRequest = "api/json/accounts/getrecords" });
            _endpoints.Add(new ZohoSupportEndpoint() { Name = "Contacts", ApiRequest = "api/json/contacts/getrecords" });
        }

        private ZohoSupportSettings _settings;
        private ZohoSupportEndpoint _endpoint;
        /// <summary>
        /// _unprocessedData holds rows that are downloaded but not yet handed out. _offset counts
        /// the rows downloaded for the current endpoint and sets the next fromindex.
        /// </summary>
        private List<Dictionary<string, string>> _unprocessedData;
        private int _offset;

        /// <summary>
        /// _finishedDownloading turns true after a page shorter than requested.
        /// _finishedReadingEndpoint turns true only once that has happened and the buffer has been
        /// emptied.
        /// </summary>
        private bool _finishedDownloading;
        private bool _finishedReadingEndpoint;

        private List<ZohoSupportEndpoint> _endpoints;

        private const int constApiLimit = 200;

        public IEnumerable<ZohoSupportEndpoint> Endpoints
        {
            get { return _endpoints; }
        }

        protected bool FinishedReadingEndpoint
        {
            get { return _finishedReadingEndpoint; }
        }

        /// <summary>
        /// The JSON is deserialized twice: first as ZohoGetInfoBase just to read Resource, then,
        /// for CreateToken, as ZohoGetInfoCreateToken to get Email and Password. Info returns
        /// ["Accounts", "Contacts"], and an unknown resource returns a message string rather than
        /// throwing.
        /// </summary>
        protected override object DatasourceGetInfo(string JsonDatasourceGetInfoRequest)
        {
            var request = JsonConvert.DeserializeObject<ZohoGetInfoBase>(JsonDatasourceGetInfoRequest);

            switch (request.Resource)
            {
                case ZohoGetInfoResource.Info:
                    return Endpoints.Select(e => e.Name).ToArray();

                case ZohoGetInfoResource.CreateToken:
                    var createTokenRequest = JsonConvert.DeserializeObject<ZohoGetInfoCreateToken>(JsonDatasourceGetInfoRequest);
                    return base.CreateAuthenticationToken("ZohoSupport/supportapi", createTokenRequest.Email, createTokenRequest.Password);

                default:
                    return "Unknown GetInfo request.";
            }
        }

        protected abstract override string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport);

        protected abstract override IEnumerable<DatasourceField> DatasourceAutoCreateFields();

        protected abstract override int DatasourceGetTotalRecords();

        protected abstract override void DatasourcePrepareForRead();

        protected abstract override IEnumerable<object> DatasourceReadNextData(int Portion);

        protected abstract override void DatasourceFinalize();

        /// <summary>
        /// Resets only the page position and the buffer; the endpoint, settings and finished flags
        /// keep their values.
        /// </summary>
        protected void PrepareZohoSupportForRead()
        {
            _offset = 0;
            _unprocessedData = new List<Dictionary<string, string>>();
        }

        /// <summary>
        /// Must run before reading each endpoint, because it sets the settings and endpoint that
        /// requests are built from and clears both finished flags.
        /// </summary>
        protected void InitializeZohoSupport(ZohoSupportSettings Settings, ZohoSupportEndpoint Endpoint)
        {
            _offset = 0;
            _unprocessedData = new List<Dictionary<string, string>>();

            _finishedReadingEndpoint = false;
            _finishedDownloading = false;

            _settings = Settings;
            _endpoint = Endpoint;
        }

        protected IEnumerable<Dictionary<string,string>> ReadNextDataFromZohoSupport(int Portion)
        {
            // Downloads pages until at least Portion rows are buffered or the endpoint runs out.
            // With Portion 500, pages of 200 are fetched until 600 rows are buffered; 500 are
            // returned and 100 stay for the next call.
            while (_unprocessedData.Count < Portion && !_finishedDownloading)
            {
                int limit = Portion;
                if (limit > constApiLimit)
                {
                    limit = constApiLimit;
                }

                UriBuilder urlBuilder = new UriBuilder("https://support.zoho.com/");
                urlBuilder.Scheme = "https";
                urlBuilder.Port = 443;
                urlBuilder.Path = _endpoint.ApiRequest;

                var query = HttpUtility.ParseQueryString(urlBuilder.Query);
                query["authtoken"] = _settings.Token;
                query["portal"] = _settings.Portal;
                query["department"] = _settings.Department;

                // Indexes are 1-based and inclusive: with _offset 200 and limit 200, the request
                // asks for rows 201 to 400.
                query["fromindex"] = (_offset + 1).ToString();
                query["toindex"] = (_offset + limit).ToString();

                urlBuilder.Query = query.ToString();

                List<Dictionary<string, string>> newData = new List<Dictionary<string, string>>();

                fireLog(DatasourceLogLevel.Info, String.Format("Request json data from Uri: {0}", urlBuilder.Uri.GetLeftPart(UriPartial.Path)));

                HttpWebRequest apiRequest = WebRequest.Create(urlBuilder.Uri) as HttpWebRequest;
                apiRequest.Accept = "application/json";

                try
                {
                    WebResponse apiResponse = apiRequest.GetResponse();

                    fireLog(DatasourceLogLevel.Debug, "Response Uri: " + apiResponse.ResponseUri.GetLeftPart(UriPartial.Path));

                    using (StreamReader reader = new StreamReader(apiResponse.GetResponseStream()))
                    {
                        string json = reader.ReadToEnd();

                        // Checking first means a non-JSON reply raises InvalidDataException that
                        // carries the reply text, instead of a parser error.
                        if (!IsValidJson(json))
                        {
                            throw new InvalidDataException(String.Format("Zoho Support API responds with non-json, please check your settings/authtoken. Response: {0}", json));
                        }

                        fireLog(DatasourceLogLevel.Debug, String.Format("Response from json API: {0}", json));
                        var jsonObject = JObject.Parse(json);

                        var result = jsonObject["response"]["result"];

                        if (result != null)
                        {
                            var rows = result[_endpoint.Name]["row"];

                            // A single row arrives as an object and several rows as an array. Each
                            // fl entry maps its val, the field name such as "Phone", to its
                            // content.
                            switch (rows.Type)
                            {
                                case JTokenType.Object:
                                    var data = rows["fl"].ToDictionary(kvp => kvp.Value<string>("val"), kvp => kvp.Value<string>("content"));
                                    newData.Add(data);
                                    break;
                                case JTokenType.Array:

                                    var dataArray = rows
                                                    .Select(row => row["fl"])
                                                    .Select(fields => fields.ToDictionary(kvp => kvp.Value<string>("val"), kvp => kvp.Value<string>("content")));
                                    newData.AddRange(dataArray);
                                    break;
                                default:
                                    fireLog(DatasourceLogLevel.Error, "Unexpected results from API");
                                    break;
                            }
                        }
                        else
                        {
                            fireLog(DatasourceLogLevel.Warn, string.Format("No data for {0} from Zoho API", _endpoint.Name));
                        }
                    }
                }
                catch (WebException e)
                {
                    fireLog(DatasourceLogLevel.Error, String.Format("WebException: {0}", e.Message));

                    using var response = e.Response as HttpWebResponse;
                    if (response != null)
                    {
                        fireLog(DatasourceLogLevel.Error, String.Format("HTTP Status Code: {0}", (int)response.StatusCode));
                    }

                    // An HTTP error status (ProtocolError) is rethrown as
                    // AuthorizationFailedException with the same message; other failures are
                    // rethrown as they are.
                    switch (e.Status)
                    {
                        case WebExceptionStatus.ProtocolError:
                            throw new AuthorizationFailedException(e.Message);
                        default:
                            throw;
                    }
                }
                catch (Exception e)
                {
                    // Catches only errors raised in the try block, such as InvalidDataException or
                    // a failed JSON lookup, and rethrows them after logging. Exceptions thrown by
                    // the WebException handler are not caught here.
                    fireLog(DatasourceLogLevel.Fatal, String.Format("Exception: {0}", e.ToString()));
                    throw;
                }

                // A missing result, an unexpected row type or a page shorter than requested all
                // end downloading. A last page of exactly limit rows costs one more request, which
                // returns no rows.
                if (newData.Count() < limit)
                {
                    _finishedDownloading = true;
                }

                _offset += newData.Count();

                fireProgressInfo("Downloaded from Zoho CRM API", _offset, null);

                _unprocessedData.AddRange(newData);
            }

            // If more than Portion rows are buffered, exactly Portion go out; otherwise all of
            // them do. The endpoint counts as finished only when downloading has also ended.
            int returnSize = Portion;

            int count = _unprocessedData.Count();
            if (count <= Portion)
            {
                returnSize = count;
                if (_finishedDownloading)
                {
                    _finishedReadingEndpoint = true;
                }
            }

            var returnData = _unprocessedData.GetRange(0, returnSize);
            _unprocessedData.RemoveRange(0, returnSize);

            return returnData;
        }

        /// <summary>
        /// True when the text parses as JSON.
        /// </summary>
        private static bool IsValidJson(string json)
        {
            try
            {
                JToken.Parse(json);
                return true;
            }
            catch (JsonReaderException)
            {
                return false;
            }
        }
    }
}
