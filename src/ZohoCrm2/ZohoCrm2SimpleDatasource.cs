/*
 * Turns the rows of the Accounts, Contacts and Leads endpoints into flat phone records, one record
 * per non-empty phone field, and returns them in portions. DatasourceInitialize reads and checks
 * the settings and subscribes the progress handler, and DatasourcePrepareForRead resets state and
 * starts the first endpoint. DatasourceReadNextData is then called until FinishedReading is set.
 * An enumerator over Endpoints tracks the current endpoint, advancing whenever the base reports it
 * fully read, and the endpoint's name selects how its rows are mapped. Each endpoint's progress is
 * added to running totals so the reported progress covers every endpoint read so far.
 */
using BravaLor.Datasources.RUS2015.Events;
using BravaLor.Datasources.RUS2015.Interface;
using BravaLor.Datasources.RUS2015.Support;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace BravaLor.Datasources.Zoho.RUS2015.ZohoCrm2
{
    public class ZohoCrm2SimpleDatasource : ZohoCrm2DatasourceBase, IDatasource
    {
        #region Constant Key Values
        private const string constIdentifier = "Identifier";

        private const string constDisplayName = "DisplayName";

        private const string constPhoneNumber = "PhoneNumber";

        private const string constPhoneLabel = "PhoneLabel";

        private const string constPopUpUri = "PopUpUri";

        private const string constType = "Type";
        #endregion

        /// <summary>
        /// Kept apart from the base class's settings and passed to it through InitializeZohoCrm at
        /// every endpoint switch; its Url also feeds each record's PopUpUri.
        /// </summary>
        private ZohoCrm2Settings _settings;
        /// <summary>
        /// Current endpoint; its Name picks the record mapping and labels progress messages.
        /// </summary>
        private IEnumerator<ZohoCrm2Endpoint> _endpointEnumerator;
        /// <summary>
        /// Mapped records not yet returned; one row can yield several records, so this often holds
        /// more than the portion asked for.
        /// </summary>
        private List<ZohoCrmSimplePhoneRecord> _data;

        /// <summary>
        /// Set when the enumerator runs past the last endpoint.
        /// </summary>
        private bool _endpointsDone;

        /// <summary>
        /// Latest row count reported for the current endpoint; added to _progress when the next
        /// endpoint starts.
        /// </summary>
        private int _endpointProgress;
        private int? _endpointTotalRecords;

        /// <summary>
        /// Rows read from endpoints already finished, with their summed totals.
        /// </summary>
        private int _progress;
        private int? _totalRecords;

        #region Datasource methods
        /// <summary>
        /// A missing Url defaults to the Zoho CRM domain, and a missing token throws
        /// ArgumentNullException. The returned JSON is the settings after defaulting, token
        /// included. Each call adds another subscription of the progress handler.
        /// </summary>
        protected override string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport)
        {

            this._settings = JsonConvert.DeserializeObject<ZohoCrm2Settings>(JsonDatasourceSettings);
            if(string.IsNullOrEmpty(_settings.Url))
            {
                _settings.Url = "https://crm.zoho.com";
            }

            if(string.IsNullOrEmpty(this._settings.Token))
            {
                throw new ArgumentNullException("Token");
            }

            this.OnEndpointProgressInfo += ZohoCrmSimpleDatasource_OnEndpointProgressInfo;

            return JsonConvert.SerializeObject(_settings);

        }

        protected override IEnumerable<DatasourceField> DatasourceAutoCreateFields()
        {
            return createDatasourceFields();
        }

        /// <summary>
        /// No total is computed; -1 is returned regardless of the data.
        /// </summary>
        protected override int DatasourceGetTotalRecords()
        {
            return -1;
        }

        protected override void DatasourcePrepareForPreview(int PreviewSize)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Resets buffers and progress and positions the enumerator on the first endpoint. With the
        /// three endpoints the base constructor adds, this MoveNext succeeds and Current is
        /// Accounts.
        /// </summary>
        protected override void DatasourcePrepareForRead()
        {
            PrepareZohoCrmForRead();
            this._data = new List<ZohoCrmSimplePhoneRecord>();

            this._endpointProgress = 0;
            this._endpointTotalRecords = 0;

            this._progress = 0;
            this._totalRecords = 0;

            this._endpointsDone = false;

            this._endpointEnumerator = Endpoints.GetEnumerator();
            this._endpointEnumerator.MoveNext();

            initializeEndpoint(_endpointEnumerator.Current);
        }

        /// <summary>
        /// Fills _data by reading raw rows from the base, which caps each request at 200 rows, and
        /// mapping them to phone records. It moves to the next endpoint whenever the base reports
        /// the current one finished. Because mapping multiplies rows, the buffer can overshoot
        /// Portion, and the surplus is kept for the next call.
        /// </summary>
        protected override IEnumerable<object> DatasourceReadNextData(int Portion)
        {
            while (this._data.Count < Portion && !this._endpointsDone)
            {
                var data = ReadNextDataFromZohoCrm(Portion);

                if (data != null)
                {
                    // Each row becomes one record per phone field that has a value: up to 2 for an
                    // account, 6 for a contact and 3 for a lead. An endpoint name with no case
                    // here adds nothing. Example: a contact with only Phone and Mobile filled
                    // yields 2 records.
                    switch (this._endpointEnumerator.Current.Name)
                    {
                        case "Accounts":
                            foreach(var account in data)
                            {
                                var recordAccountPhone = new ZohoCrmAccountSimplePhoneRecord(this._settings.Url, account, "Phone");
                                if(isValid(recordAccountPhone))
                                    this._data.Add(recordAccountPhone);

                                var recordAccountFax = new ZohoCrmAccountSimplePhoneRecord(this._settings.Url, account, "Fax");
                                if(isValid(recordAccountFax))
                                    this._data.Add(recordAccountFax);

                            }
                            break;
                        case "Contacts":
                            foreach (var contact in data)
                            {
                                var recordContactPhone = new ZohoCrmContactSimplePhoneRecord(this._settings.Url, contact, "Phone");
                                if(isValid(recordContactPhone))
                                    this._data.Add(recordContactPhone);
                                
                                var recordContactHomePhone = new ZohoCrmContactSimplePhoneRecord(this._settings.Url, contact, "Home Phone");
                                if(isValid(recordContactHomePhone))
                                    this._data.Add(recordContactHomePhone);
                                
                                var recordContactOtherPhone = new ZohoCrmContactSimplePhoneRecord(this._settings.Url, contact, "Other Phone");
                                if(isValid(recordContactOtherPhone))
                                    this._data.Add(recordContactOtherPhone);

                                var recordContactFax = new ZohoCrmContactSimplePhoneRecord(this._settings.Url, contact, "Fax");
                                if(isValid(recordContactFax))
                                    this._data.Add(recordContactFax);

                                var recordContactMobile = new ZohoCrmContactSimplePhoneRecord(this._settings.Url, contact, "Mobile");
                                if(isValid(recordContactMobile))
                                    this._data.Add(recordContactMobile);

                                var recordContactAssistantPhone = new ZohoCrmContactSimplePhoneRecord(this._settings.Url, contact, "Asst Phone");
                                if(isValid(recordContactAssistantPhone))
                                    this._data.Add(recordContactAssistantPhone);
                                
                            }
                            break;
                        case "Leads":
                            foreach (var lead in data)
                            {
                                var recordLeadPhone = new ZohoCrmLeadSimplePhoneRecord(this._settings.Url, lead, "Phone");
                                if(isValid(recordLeadPhone))
                                    this._data.Add(recordLeadPhone);

                                var recordLeadFax = new ZohoCrmLeadSimplePhoneRecord(this._settings.Url, lead, "Fax");
                                if(isValid(recordLeadFax))
                                    this._data.Add(recordLeadFax);

                                var recordLeadMobile = new ZohoCrmLeadSimplePhoneRecord(this._settings.Url, lead, "Mobile");
                                if(isValid(recordLeadMobile))
                                    this._data.Add(recordLeadMobile);
                                
                            }

                            break;
                    }
                }
                // Checked after mapping, so an endpoint's last rows are kept before switching;
                // initializeEndpoint resets the base buffer, which is already empty once the
                // endpoint is finished.
                if (FinishedReadingEndpoint)
                {
                    if (this._endpointEnumerator.MoveNext())
                    {
                        initializeEndpoint(this._endpointEnumerator.Current);
                    }
                    else
                    {
                        _endpointsDone = true;
                    }
                }
            }

            // Returns at most Portion records; FinishedReading is set only when every endpoint is
            // done and this return empties the buffer. Example: Portion 100 with 130 buffered
            // returns 100 and leaves 30.
            var returnSize = this._data.Count;
            if(returnSize > Portion)
            {
                returnSize = Portion;
            }
            else if (this._endpointsDone)
                this.FinishedReading = true;

            var result = this._data.GetRange(0, returnSize);
            this._data.RemoveRange(0, returnSize);
            return result;
        }

        /// <summary>
        /// Drops the buffer; reading again needs DatasourcePrepareForRead to recreate it.
        /// </summary>
        protected override void DatasourceFinalize()
        {
            this._data = null;
        }
        #endregion

        /// <summary>
        /// Reports overall progress as rows from finished endpoints plus the current endpoint's
        /// count. Example: if Accounts ended at 350 rows, switching adds 350 to _progress, and a
        /// Contacts report of 200 then shows 550. These counts are raw rows, not phone records. If
        /// e.TotalRecords is null, the lifted int? addition makes the reported total null.
        /// </summary>
        private void ZohoCrmSimpleDatasource_OnEndpointProgressInfo(object sender, DatasourceEndpointProgressInfoEventArgs e)
        {
            this._endpointProgress = e.Progress;
            this._endpointTotalRecords = e.TotalRecords;

            this.fireProgressInfo(
                "Reading Data from " + this._endpointEnumerator.Current.Name,
                this._progress + this._endpointProgress,
                this._totalRecords + this._endpointTotalRecords);
        }

        #region Helper Methods
        /// <summary>
        /// Six fields whose identifiers match the property names of ZohoCrmSimplePhoneRecord.
        /// </summary>
        private IEnumerable<DatasourceField> createDatasourceFields()
        {
            return new List<DatasourceField>()
            {
                new DatasourceField() { Identifier = constIdentifier, FieldLabel = constIdentifier, FieldType = DatasourceFieldType.Number },
                new DatasourceField() { Identifier = constDisplayName, FieldLabel= constDisplayName, FieldType = DatasourceFieldType.String },
                new DatasourceField() { Identifier = constType,        FieldLabel = constType,        FieldType = DatasourceFieldType.String },
                new DatasourceField() { Identifier = constPhoneNumber, FieldLabel = constPhoneNumber, FieldType = DatasourceFieldType.Phone },
                new DatasourceField() { Identifier = constPhoneLabel,  FieldLabel = constPhoneLabel,  FieldType = DatasourceFieldType.String},
                new DatasourceField() { Identifier = constPopUpUri,    FieldLabel = constPopUpUri,    FieldType = DatasourceFieldType.Uri }
            };
        }

        /// <summary>
        /// Resets the base's paging for the new endpoint, then adds the previous endpoint's last
        /// reported progress and total to the running sums. _endpointProgress is not cleared here;
        /// the new endpoint's first page report overwrites it.
        /// </summary>
        private void initializeEndpoint(ZohoCrm2Endpoint ZohoCrmEndpoint)
        {
            this.fireLog(DatasourceLogLevel.Info, string.Format("Read data from Endpoint \"{0}\"", ZohoCrmEndpoint.Name));
            InitializeZohoCrm(this._settings, ZohoCrmEndpoint);

            this._progress += this._endpointProgress;
            this._totalRecords += this._endpointTotalRecords;
        }

        /// <summary>
        /// Drops records whose phone key was missing or whose value is null or empty.
        /// </summary>
        private bool isValid(ZohoCrmSimplePhoneRecord record)
        {
            return !String.IsNullOrEmpty(record.PhoneNumber );
        }


        #endregion

        #region Inner Classes

        /// <summary>
        /// Account rows take their id from ACCOUNTID and their name from Account Name; a missing
        /// key leaves that property null.
        /// </summary>
        private class ZohoCrmAccountSimplePhoneRecord : ZohoCrmSimplePhoneRecord
        {
            public ZohoCrmAccountSimplePhoneRecord(string DomainUrl, Dictionary<string, string> Account, string PhoneKey)
                : base(DomainUrl)
            {
                string accountId;
                if (Account.TryGetValue("ACCOUNTID", out accountId))
                {
                    this.Identifier = accountId;
                }

                string accountName;
                if (Account.TryGetValue("Account Name", out accountName))
                {
                    this.DisplayName = accountName;
                }

                this.Type = "Account";

                // The label is set from the key even when the row lacks it; such a record has no
                // number, and isValid drops it.
                this.PhoneLabel = PhoneKey;
                string phone;  //eg. Phone
                if (Account.TryGetValue(PhoneKey, out phone))
                {
                    this.PhoneNumber = phone;
                }
            }
        }

        /// <summary>
        /// Contact rows take their id from CONTACTID.
        /// </summary>
        private class ZohoCrmContactSimplePhoneRecord : ZohoCrmSimplePhoneRecord
        {
            public ZohoCrmContactSimplePhoneRecord(string DomainUrl, Dictionary<string, string> Contact, string PhoneKey)
                : base(DomainUrl)
            {
                string contactId;
                if (Contact.TryGetValue("CONTACTID", out contactId))
                {
                    this.Identifier = contactId;
                }

                // DisplayName starts null and is built by concatenation: first name A and last
                // name B give "A B", only a last name gives "B", and only a first name leaves a
                // trailing space.
                string firstName;
                if(Contact.TryGetValue("First Name", out firstName))
                {
                    this.DisplayName += firstName + " ";
                }

                string lastName;
                if (Contact.TryGetValue("Last Name", out lastName))
                {
                    this.DisplayName += lastName;
                }

                this.Type = "Contact";

                this.PhoneLabel = PhoneKey;
                string phone;
                if(Contact.TryGetValue(PhoneKey, out phone))
                {
                    this.PhoneNumber = phone;
                }
            }
        }

        /// <summary>
        /// Lead rows take their id from LEADID and build DisplayName the same way contacts do.
        /// </summary>
        private class ZohoCrmLeadSimplePhoneRecord : ZohoCrmSimplePhoneRecord
        {
            public ZohoCrmLeadSimplePhoneRecord(string DomainUrl, Dictionary<string, string> Lead,string PhoneKey)
                : base(DomainUrl)
            {
                string leadId;
                if (Lead.TryGetValue("LEADID", out leadId))
                {
                    this.Identifier = leadId;
                }

                string firstName;
                if(Lead.TryGetValue("First Name", out firstName))
                {
                    this.DisplayName += firstName + " ";
                }

                string lastName;
                if (Lead.TryGetValue("Last Name", out lastName))
                {
                    this.DisplayName += lastName;
                }

                this.Type = "Lead";

                this.PhoneLabel = PhoneKey;
                string phone;
                if(Lead.TryGetValue(PhoneKey, out phone))
                {
                    this.PhoneNumber = phone;
                }
            }
        }

        /// <summary>
        /// Common shape of every output record; its property names match the fields from
        /// createDatasourceFields.
        /// </summary>
        private class ZohoCrmSimplePhoneRecord
        {
            private readonly string domainUrl;

            private const string constPopupPath = "/crm/EntityInfo.do";


            public ZohoCrmSimplePhoneRecord(string DomainUrl)
            {
                this.domainUrl = DomainUrl;
            }

            public string Identifier { get; set; }

            public string DisplayName { get; set; }

            public string Type { get; set; }

            public string PhoneLabel { get; set; }

            public string PhoneNumber { get; set; }

            /// <summary>
            /// Built on each read from the settings URL, forced to HTTPS on port 443 with a fixed
            /// path, keeping any query the URL had. module is Type plus "s", so Account, Contact
            /// and Lead give Accounts, Contacts and Leads, and id is the Identifier.
            /// </summary>
            public string PopUpUri 
            {
                get
                {
                    var builder = new UriBuilder(domainUrl);
                    builder.Scheme = "https";
                    builder.Port = 443;
                    builder.Path = constPopupPath;
                    var query = HttpUtility.ParseQueryString(builder.Query);
                    query["module"] = this.Type + "s";
                    query["id"] = this.Identifier;
                    builder.Query = query.ToString();

                    return builder.Uri.ToString();
                }
            }
        }
        #endregion
    }
}
