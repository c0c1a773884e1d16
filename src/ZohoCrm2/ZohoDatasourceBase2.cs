/*
 * Creates a Zoho auth token by posting account credentials to the accounts service and parsing its
 * plain-text reply. The abstract class leaves every datasource hook to derived classes. It only
 * adds CreateAuthenticationToken, which a derived GetInfo handler can call with an optional
 * accounts URL, a scope, and the user's email and password.
 */
using BravaLor.Datasources.RUS2015;
using BravaLor.Datasources.RUS2015.Support;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using BravaLor.Datasources.RUS2015.Exceptions;

namespace BravaLor.Datasources.Zoho.RUS2015.ZohoCrm2
{
    public abstract class ZohoDatasourceBase2 : DatasourceBase
    {
        protected abstract override dynamic DatasourceGetInfo(string JsonDatasourceGetInfoRequest);
        protected abstract override string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport);
        protected abstract override IEnumerable<DatasourceField> DatasourceAutoCreateFields();
        protected abstract override int DatasourceGetTotalRecords();
        protected abstract override void DatasourcePrepareForRead();
        protected abstract override IEnumerable<dynamic> DatasourceReadNextData(int Portion);
        protected abstract override void DatasourceFinalize();

        /// <summary>
        /// A null or empty AccountUrl falls back to the default accounts host; whatever host is
        /// given, the path, scheme and port are set here.
        /// </summary>
        protected string CreateAuthenticationToken(string AccountUrl, string Scope, string EmailId, string Password)
        {
            string accountUrl = AccountUrl;
            if (String.IsNullOrEmpty(accountUrl))
            {
                accountUrl = "https://accounts.zoho.com";
            }

            // MailAddress throws on a malformed address before any request is sent, and only its
            // bare Address part goes into the request.
            var email = new System.Net.Mail.MailAddress(EmailId);

            UriBuilder uriBuilder = new UriBuilder(accountUrl)
            {
                Path = "/apiauthtoken/nb/create",
                Scheme = "https",
                Port = 443
            };

            NameValueCollection query = System.Web.HttpUtility.ParseQueryString(uriBuilder.Query);

            query["SCOPE"] = Scope;
            query["EMAIL_ID"] = email.Address;
            // The password is trimmed of surrounding whitespace; a null Password throws here.
            query["PASSWORD"] = Password.Trim();
            query["DISPLAY_NAME"] = "CTI";

            // Credentials go form-encoded in the POST body, not in the URL.
            byte[] body = Encoding.UTF8.GetBytes(query.ToString());

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uriBuilder.Uri);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            request.ContentLength = body.Length;

            try
            {
                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(body, 0, body.Length);
                }

                WebResponse response = request.GetResponse();
                this.fireLog(DatasourceLogLevel.Trace, "Response Uri: " + response.ResponseUri.GetLeftPart(UriPartial.Path));
                using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                {
                    String line = sr.ReadToEnd();
                    this.fireLog(DatasourceLogLevel.Trace, String.Format("Response stream received: {0} characters", line.Length));
                    // The reply is read as newline-separated KEY=VALUE lines; lines that do not
                    // split into exactly two parts, including any value containing =, are dropped,
                    // and a repeated key would make ToDictionary throw.
                    var dict = line.Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries)
                                .Select(row => row.Split('='))
                                .Where(array => array.Count() == 2)
                                .ToDictionary(x => x[0], x => x[1]);

                    String authToken;
                    // AUTHTOKEN is returned if present. Otherwise CAUSE chooses the exception:
                    // credential problems become authentication failures, and token limits or
                    // unknown causes become authorization failures. A reply with neither key is
                    // quoted in full in the exception.
                    if (dict.TryGetValue("AUTHTOKEN", out authToken))
                    {
                        return authToken;
                    }
                    else
                    {
                        String cause;
                        if(dict.TryGetValue("CAUSE", out cause))
                        {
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
                            throw new AuthenticationFailedException(String.Format("Unable to create an AuthenticationToken, Zoho API responded with: \"{0}\"", line));
                        }

                    }
                }
            }
            catch(WebException ex)
            {
                // Network and HTTP failures are logged and then rethrown unchanged.
                this.fireLog(DatasourceLogLevel.Warn, String.Format("WebException: {0}", ex.Message));
                throw;
            }
        }
    }
}
