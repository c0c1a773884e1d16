/*
 * Serves as the common base for Zoho data sources. It redeclares the base class's datasource hooks
 * as abstract, so each concrete source must supply them, and adds one shared helper.
 * CreateAuthenticationToken asks the Zoho accounts service for a token using an e-mail address and
 * password. It parses the plain-text key=value reply and either returns the AUTHTOKEN value or
 * throws an exception built from the CAUSE value. Debug logging masks the token and leaves out the
 * query string that carries the password.
 */
using BravaLor.Datasources.RUS2015.Exceptions;
using BravaLor.Datasources.RUS2015.Support;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text.RegularExpressions;
using System.Web;
using System.IO;
using System;

namespace BravaLor.Datasources.Zoho.RUS2015
{
    /// <summary>
    /// Abstract Zoho data source, custom data sources should inherit from this class instead of inheriting directly from the Datasource class.
    /// </summary>
    public abstract class ZohoDatasourceBase : BravaLor.Datasources.RUS2015.DatasourceBase
    {
        /// <summary>
        /// Redeclaring all seven hooks as abstract leaves them unimplemented here, so any concrete
        /// Zoho data source has to provide each one.
        /// </summary>
        protected abstract override object DatasourceGetInfo(string JsonDatasourceGetInfoRequest);

        protected abstract override string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport);

        protected abstract override IEnumerable<DatasourceField> DatasourceAutoCreateFields();

        protected abstract override int DatasourceGetTotalRecords();

        protected abstract override void DatasourcePrepareForRead();

        protected abstract override IEnumerable<object> DatasourceReadNextData(int Portion);

        protected abstract override void DatasourceFinalize();

        /// <summary>
        /// Scope is sent as given, e.g. "ZohoSupport/supportapi" from the Support data source. The
        /// method either returns the AUTHTOKEN value or throws, so a returned value is always that
        /// token string.
        /// </summary>
        protected string CreateAuthenticationToken(string Scope, string EmailId, string Password)
        {
            // Constructing MailAddress throws FormatException for a malformed address before any
            // request is made, and only its parsed Address part is sent.
            MailAddress email = new MailAddress(EmailId);

            UriBuilder urlBuilder = new UriBuilder("https://accounts.zoho.com/apiauthtoken/nb/create");
            urlBuilder.Scheme = "https";
            urlBuilder.Port = 443;

            // The password is trimmed before it is added, and turning the collection back into a
            // string URL-encodes every value.
            var query = HttpUtility.ParseQueryString(urlBuilder.Query);
            query["SCOPE"] = Scope;
            query["EMAIL_ID"] = email.Address;
            query["PASSWORD"] = Password.Trim();
            query["DISPLAY_NAME"] = "CTI";

            urlBuilder.Query = query.ToString();

            HttpWebRequest apiRequest = (HttpWebRequest)WebRequest.Create(urlBuilder.Uri);

            try
            {
                WebResponse apiResponse = apiRequest.GetResponse();

                // GetLeftPart(UriPartial.Path) drops the query, so the logged URI carries neither
                // the e-mail nor the password.
                fireLog(DatasourceLogLevel.Debug, "Response Uri: " + apiResponse.ResponseUri.GetLeftPart(UriPartial.Path));

                using (StreamReader reader = new StreamReader(apiResponse.GetResponseStream()))
                {
                    string json = reader.ReadToEnd();

                    // The regex replaces everything after AUTHTOKEN= up to the line break with
                    // ***, so the token never reaches the log.
                    fireLog(DatasourceLogLevel.Debug, string.Format("Response stream: {0}", Regex.Replace(json, "AUTHTOKEN=[^\n]*", "AUTHTOKEN=***")));

                    // Zoho API responds with newline separated key-value pairs, e.g. RESULT=FALSE\nCAUSE=BADLOGIN

                    Dictionary<string, string> data = json
                        .Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(row => row.Split('='))
                        .Where(array => array.Count() == 2)
                        .ToDictionary(x => x[0], x => x[1]);

                    // Only lines that split on '=' into exactly two parts reach the dictionary, so
                    // a line whose value itself contains '=' is skipped. For example,
                    // "CAUSE=NO_SUCH_USER" gives the key CAUSE with the value NO_SUCH_USER.
                    string authToken;
                    if (data.TryGetValue("AUTHTOKEN", out authToken))
                    {
                        return authToken;
                    }
                    else
                    {
                        string cause;
                        if (data.TryGetValue("CAUSE", out cause))
                        {
                            // Four causes map to AuthenticationFailedException. The token-limit
                            // cause and any unlisted cause map to AuthorizationFailedException,
                            // and an unlisted cause carries its raw text.
                            switch (cause)
                            {
                                case "WEB_LOGIN_REQUIRED":
                                    throw new AuthenticationFailedException("Web login required. Go to your Zoho account settings \"Manage Application Specific Passwords\" to create an application login.");
                                case "NO_SUCH_USER":
                                    throw new AuthenticationFailedException("No such user.");
                                case "INVALID_CREDENTIALS":
                                    throw new AuthenticationFailedException("Invalid credentials.");
                                case "INVALID_PASSWORD":
                                    throw new AuthenticationFailedException("Invalid password.");
                                case "EXCEEDED_MAXIMUM_ALLOWED_AUTHTOKENS":
                                    throw new AuthorizationFailedException("Maximum allowed tokens exceeded. Go to your Zoho account settings to review/expand your auth tokens.");
                                default:
                                    throw new AuthorizationFailedException(String.Format("Zoho API returned an error: {0}", cause));
                            }

                        }
                        else
                        {
                            // With neither AUTHTOKEN nor CAUSE present, the whole reply text goes
                            // into the exception message.
                            throw new AuthenticationFailedException(string.Format("Unable to create an AuthenticationToken, Zoho API responded with: \"{0}\"", json));
                        }
                    }
                }
            }
            catch (WebException e)
            {
                // Only WebException is caught here; it is logged and rethrown unchanged, while the
                // exceptions thrown above pass straight out.
                fireLog(DatasourceLogLevel.Error, String.Format("WebException: {0}", e.Message));
                throw;
            }
        }
    }
}
