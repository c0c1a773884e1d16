/*
 * Turns Zoho Support accounts and contacts into flat phone records with an identifier, display
 * name, type, phone label, number and pop-up link. Initialization checks and stores the settings,
 * and preparing for read starts the base reader on the first endpoint. Each read call pulls rows
 * from the base, maps them to records, moves to the next endpoint when the current one is done,
 * and hands out a slice of its buffer. Each account gives one record for its Phone field, and each
 * contact gives two, for Phone and Mobile.
 */
using BravaLor.Datasources.RUS2015.Interface;
using BravaLor.Datasources.RUS2015.Support;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BravaLor.Datasources.Zoho.RUS2015.ZohoSupport
{
    public class ZohoSupportSimpleDatasource : ZohoSupportDatasourceBase, IDatasource
    {
        private ZohoSupportSettings _settings;
        private IEnumerator<ZohoSupportEndpoint> _endpointEnumerator;
        /// <summary>
        /// _data buffers mapped records across endpoint changes; _endpointsDone turns true once the
        /// last endpoint has been read.
        /// </summary>
        private List<ZohoSupportSimplePhoneRecord> _data;

        private bool _endpointsDone;

        /// <summary>
        /// Rejects a missing or empty token, portal or department before any request is made, and
        /// returns the settings serialized back to JSON.
        /// </summary>
        protected override string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport)
        {
            _settings = JsonConvert.DeserializeObject<ZohoSupportSettings>(JsonDatasourceSettings);

            if (String.IsNullOrEmpty(_settings.Token))
            {
                throw new ArgumentNullException("Provide a valid Zoho AuthToken for Zoho Support. Please check your Zoho Account settings.");
            }

            if (String.IsNullOrEmpty(_settings.Portal))
            {
                throw new ArgumentException("Please enter the portal name of your Zoho Support e.g. \"mycompany\". The portal name is visible in your Url \"https://support.zoho.com/support/<custom portal name>\"");
            }

            if (String.IsNullOrEmpty(_settings.Department))
            {
                throw new ArgumentException("Please enter the department of your Zoho Support e.g. \"supportdesk\"");
            }

            return JsonConvert.SerializeObject(_settings);
        }

        protected override IEnumerable<DatasourceField> DatasourceAutoCreateFields()
        {
            return createDatasourceFields();
        }

        /// <summary>
        /// A fixed -1 is returned; no request is made to count records.
        /// </summary>
        protected override int DatasourceGetTotalRecords()
        {
            return -1;
        }

        /// <summary>
        /// Starts the base reader on the first endpoint, Accounts. Because initializeEndpoint
        /// passes _settings to the base, DatasourceInitialize must have run first.
        /// </summary>
        protected override void DatasourcePrepareForRead()
        {
            base.PrepareZohoSupportForRead();

            _data = new List<ZohoSupportSimplePhoneRecord>();

            _endpointsDone = false;
            _endpointEnumerator = base.Endpoints.GetEnumerator();
            _endpointEnumerator.MoveNext();

            initializeEndpoint(_endpointEnumerator.Current);
        }

        protected override IEnumerable<object> DatasourceReadNextData(int Portion)
        {
            // Keeps fetching, across endpoint boundaries, until a full portion is buffered or
            // every endpoint is read.
            while (_data.Count < Portion && !_endpointsDone)
            {
                // The base returns at most Portion rows for the current endpoint, possibly none.
                var data = base.ReadNextDataFromZohoSupport(Portion);
                if (data == null)
                {
                    _endpointsDone = true;
                }
                else
                {
                    // Rows are mapped according to the current endpoint name, and a name with no
                    // case adds nothing. For contacts, 150 rows give 300 records, so _data can
                    // exceed Portion after one pass.
                    switch (_endpointEnumerator.Current.Name)
                    {
                        case "Accounts":
                            foreach (var account in data)
                            {
                                _data.Add(new ZohoSupportAccountSimplePhoneRecord(_settings.Portal, account, "Phone"));
                            }
                            break;
                        case "Contacts":
                            foreach (var contact in data)
                            {
                                _data.Add(new ZohoSupportContactSimplePhoneRecord(_settings.Portal, contact, "Phone"));
                                _data.Add(new ZohoSupportContactSimplePhoneRecord(_settings.Portal, contact, "Mobile"));
                            }
                            break;
                    }
                }

                // Once the base has drained an endpoint, the next one is initialized, which resets
                // the base offset, buffer and flags; after Contacts the loop ends.
                if (this.FinishedReadingEndpoint)
                {
                    if (_endpointEnumerator.MoveNext())
                    {
                        // next endpoint...
                        initializeEndpoint(_endpointEnumerator.Current);
                    }
                    else
                    {
                        _endpointsDone = true;
                    }
                }
            }

            int returnSize = Portion;

            // Only the last portion may be short; before that, the loop guarantees at least
            // Portion buffered items. Reading has finished once every endpoint is read and the
            // buffer is handed out whole.
            int dataCount = _data.Count();
            // With Portion 100 and 240 records buffered, 100 go out and 140 remain. A later call
            // that finds 40 left after all endpoints returns those 40 and sets FinishedReading.
            if (dataCount <= Portion)
            {
                returnSize = dataCount;
                if (_endpointsDone)
                {
                    this.FinishedReading = true;
                }
            }

            var returnData = _data.GetRange(0, returnSize);
            _data.RemoveRange(0, returnSize);

            return returnData;
        }

        protected override void DatasourceFinalize()
        {
            // Only the record buffer is dropped; the enumerator and the base reader state are left
            // as they are.
            _data = null;
        }

        /// <summary>
        /// The field identifiers are the same strings as the record property names, such as
        /// PhoneNumber, and each label repeats its identifier.
        /// </summary>
        private IEnumerable<DatasourceField> createDatasourceFields()
        {
            return new List<DatasourceField>()
            {
                new DatasourceField(){Identifier=constIdentifier, FieldLabel=constIdentifier, FieldType= DatasourceFieldType.String},
                new DatasourceField(){Identifier=constDisplayName, FieldLabel=constDisplayName, FieldType=DatasourceFieldType.LocalizableString},
                new DatasourceField(){Identifier=constType, FieldLabel=constType, FieldType= DatasourceFieldType.String},
                new DatasourceField(){Identifier=constPhoneNumber, FieldLabel= constPhoneNumber, FieldType=DatasourceFieldType.Phone },
                new DatasourceField(){Identifier=constPhoneLabel, FieldLabel= constPhoneLabel, FieldType=DatasourceFieldType.String },
                new DatasourceField(){Identifier=constPopUpUri, FieldLabel=constPopUpUri, FieldType= DatasourceFieldType.Uri}
            };
        }

        private const string constIdentifier = "Identifier";
        private const string constDisplayName = "DisplayName";
        private const string constPhoneNumber = "PhoneNumber";
        private const string constPhoneLabel = "PhoneLabel";
        private const string constPopUpUri = "PopUpUri";
        private const string constType = "Type";

        /// <summary>
        /// The constructor only stores the portal; subclasses fill the other properties from a row
        /// dictionary.
        /// </summary>
        private class ZohoSupportSimplePhoneRecord
        {
            public ZohoSupportSimplePhoneRecord(string Portal)
            {
                _portal = Portal;
            }

            private readonly string _portal;
            /// <summary>
            /// In the format, {0} is the portal, {1} is Type, used twice, and {2} is Identifier.
            /// </summary>
            private const string PopupUrl = "https://support.zoho.com/support/{0}/ShowDetails.do?module={1}&showpage=listView#{1}/dv/{2}";

            public string Identifier { get; set; }
            public string DisplayName { get; set; }
            public string Type { get; set; }
            public string PhoneLabel { get; set; }
            public string PhoneNumber { get; set; }
            /// <summary>
            /// Built on each read: portal "mycompany", Type "Account" and Identifier "42" give
            /// .../support/mycompany/ShowDetails.do?module=Account&amp;showpage=listView#Account/dv/42.
            /// </summary>
            public string PopUpUri { get { return String.Format(PopupUrl, _portal, Type, Identifier); } }
        }

        private class ZohoSupportAccountSimplePhoneRecord : ZohoSupportSimplePhoneRecord
        {
            public ZohoSupportAccountSimplePhoneRecord(string Portal, Dictionary<string, string> Account, string PhoneKey)
                : base(Portal)
            {
                string tmpString;

                if (Account.TryGetValue("ACCOUNTID", out tmpString))
                {
                    Identifier = tmpString;
                }

                // A missing, empty or literal "null" account name leaves DisplayName null.
                if (Account.TryGetValue("Account Name", out tmpString) && !String.IsNullOrEmpty(tmpString) && !tmpString.Equals("null"))
                {
                    DisplayName = tmpString;
                }

                this.Type = "Account";
                this.PhoneLabel = PhoneKey;

                // PhoneKey picks the row field and also becomes PhoneLabel; if that field is
                // missing, PhoneNumber stays null.
                if (Account.TryGetValue(PhoneKey, out tmpString))
                {
                    this.PhoneNumber = tmpString;
                }
            }
        }

        private class ZohoSupportContactSimplePhoneRecord : ZohoSupportSimplePhoneRecord
        {
            public ZohoSupportContactSimplePhoneRecord(string Portal, Dictionary<string, string> Contact, string PhoneKey)
                : base(Portal)
            {
                string tmpString;

                if (Contact.TryGetValue("CONTACTID", out tmpString))
                {
                    Identifier = tmpString;
                }

                // DisplayName starts null and concatenates as empty. The result is first and last
                // name joined by a space, the first name with a trailing space, or the last name
                // alone.
                if (Contact.TryGetValue("First Name", out tmpString) && !String.IsNullOrEmpty(tmpString) && !tmpString.Equals("null"))
                {
                    DisplayName = DisplayName + tmpString + " ";
                }

                if (Contact.TryGetValue("Last Name", out tmpString) && !String.IsNullOrEmpty(tmpString) && !tmpString.Equals("null"))
                {
                    DisplayName += tmpString;
                }

                this.Type = "Contact";
                this.PhoneLabel = PhoneKey;

                if (Contact.TryGetValue(PhoneKey, out tmpString))
                {
                    this.PhoneNumber = tmpString;
                }
            }
        }

        /// <summary>
        /// Logs the endpoint name, then resets the base reader for that endpoint with the stored
        /// settings.
        /// </summary>
        private void initializeEndpoint(ZohoSupportEndpoint ZohoSupportEndpoint)
        {
            fireLog(DatasourceLogLevel.Warn, String.Format("Read data from Endpoint \"{0}\"", ZohoSupportEndpoint.Name));

            InitializeZohoSupport(_settings, ZohoSupportEndpoint);
        }
    }
}
