/*
 * Turns Zoho CRM accounts, contacts and leads into one flat stream of phone records, one record
 * per phone-type field per CRM row. DatasourcePrepareForRead starts an enumerator over the base
 * class's endpoints. DatasourceReadNextData pulls rows from the current endpoint through
 * ReadNextDataFromZohoCrm, expands each row into phone records in a buffer, and advances to the
 * next endpoint whenever the base reports the current one fully read. Progress events from the
 * base are added to totals carried over from earlier endpoints to give overall progress.
 * FinishedReading is set once every endpoint is done and the last buffered records are returned.
 */
using BravaLor.Datasources.RUS2015;
using BravaLor.Datasources.RUS2015.Support;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using BravaLor.Datasources.RUS2015.Events;
using BravaLor.Datasources.RUS2015.Interface;

namespace BravaLor.Datasources.Zoho.RUS2015.ZohoCrm
{
    public class ZohoCrmSimpleDatasource : ZohoCrmDatasourceBase, IDatasource
    {
        private ZohoCrmSettings _settings;

        private IEnumerator<ZohoCrmEndpoint> _endpointEnumerator;
        private List<ZohoCrmSimplePhoneRecord> _data;
        private bool _endpointsDone;

        private int _endpointProgress;
        private Int32? _endpointTotalRecords;

        private int _progress;
        private Int32? _totalRecords;

        private const string constIdentifier = "Identifier";
        private const string constDisplayName = "DisplayName";
        private const string constPhoneNumber = "PhoneNumber";
        private const string constPhoneLabel = "PhoneLabel";
        private const string constPopUpUri = "PopUpUri";
        private const string constType = "Type";

        /// <summary>
        /// Common shape of every output record; its property names match the field identifiers
        /// declared in createDatasourceFields.
        /// </summary>
        class ZohoCrmSimplePhoneRecord
        {
            private const string PopupUrl = "https://crm.zoho.com/crm/EntityInfo.do?module={0}s&id={1}";

            public string Identifier { get; set; }
            public string DisplayName { get; set; }
            public string Type { get; set; }
            public string PhoneLabel { get; set; }
            public string PhoneNumber { get; set; }
            /// <summary>
            /// Built from Type and Identifier by adding s to the type, so Type Lead with Identifier
            /// 123 gives module=Leads&amp;id=123.
            /// </summary>
            public string PopUpUri
            {
                get
                {
                    return String.Format(
                        PopupUrl,
                        this.Type,
                        this.Identifier);
                }
            }
        }

        /// <summary>
        /// Takes the id and name from an account row; any key missing from the row leaves that
        /// property null, including the phone number, so a record is produced even when the account
        /// has no value for PhoneKey.
        /// </summary>
        class ZohoCrmAccountSimplePhoneRecord : ZohoCrmSimplePhoneRecord
        {
            public ZohoCrmAccountSimplePhoneRecord(Dictionary<string, string> Account, string PhoneKey)
            {
                String accountId;
                if (Account.TryGetValue("ACCOUNTID", out accountId))
                {
                    this.Identifier = accountId;
                }
                String accountName;
                if (Account.TryGetValue("Account Name", out accountName))
                {
                    this.DisplayName = accountName;
                }
                this.Type = "Account";
                this.PhoneLabel = PhoneKey;
                String phone;
                if (Account.TryGetValue(PhoneKey, out phone))
                {
                    this.PhoneNumber = phone;
                }
            }
        }

        /// <summary>
        /// DisplayName is the first name, a space, then the last name; starting from null, a row
        /// with only First Name Ann gives "Ann " with a trailing space, and a row with only a last
        /// name gives just that name.
        /// </summary>
        class ZohoCrmContactSimplePhoneRecord : ZohoCrmSimplePhoneRecord
        {
            public ZohoCrmContactSimplePhoneRecord(Dictionary<string, string> Contact, string PhoneKey)
            {
                String contactId;
                if (Contact.TryGetValue("CONTACTID", out contactId))
                {
                    this.Identifier = contactId;
                }
                String firstName;
                if (Contact.TryGetValue("First Name", out firstName))
                {
                    this.DisplayName = this.DisplayName + firstName + " ";
                }
                String lastName;
                if (Contact.TryGetValue("Last Name", out lastName))
                {
                    this.DisplayName += lastName;
                }
                this.Type = "Contact";
                this.PhoneLabel = PhoneKey;
                String phone;
                if (Contact.TryGetValue(PhoneKey, out phone))
                {
                    this.PhoneNumber = phone;
                }
            }
        }

        /// <summary>
        /// Builds lead records the same way as contact records, with LEADID as the identifier.
        /// </summary>
        class ZohoCrmLeadSimplePhoneRecord : ZohoCrmSimplePhoneRecord
        {
            public ZohoCrmLeadSimplePhoneRecord(Dictionary<string, string> Lead, string PhoneKey)
            {
                String leadId;
                if (Lead.TryGetValue("LEADID", out leadId))
                {
                    this.Identifier = leadId;
                }
                String firstName;
                if (Lead.TryGetValue("First Name", out firstName))
                {
                    this.DisplayName = this.DisplayName + firstName + " ";
                }
                String lastName;
                if (Lead.TryGetValue("Last Name", out lastName))
                {
                    this.DisplayName += lastName;
                }
                this.Type = "Lead";
                this.PhoneLabel = PhoneKey;
                String phone;
                if (Lead.TryGetValue(PhoneKey, out phone))
                {
                    this.PhoneNumber = phone;
                }
            }
        }
        /// <summary>
        /// Rejects a missing or empty token, hooks the base class's endpoint progress event, and
        /// returns the settings serialized again from the parsed object.
        /// </summary>
        protected override string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport)
        {
            _settings = JsonConvert.DeserializeObject<ZohoCrmSettings>(JsonDatasourceSettings);
            if(String.IsNullOrEmpty(_settings.Token))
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
        /// No record count is fetched before reading; -1 is returned instead.
        /// </summary>
        protected override int DatasourceGetTotalRecords()
        {
            return -1;
        }

        /// <summary>
        /// Resets the buffer and progress counters and puts the enumerator on the first endpoint,
        /// Accounts, before any read; DatasourceReadNextData relies on _endpointEnumerator.Current
        /// being valid.
        /// </summary>
        protected override void DatasourcePrepareForRead()
        {
            PrepareZohoCrmForRead();

            _data = new List<ZohoCrmSimplePhoneRecord>();

            _endpointProgress = 0;
            _endpointTotalRecords = 0;

            _progress = 0;
            _totalRecords = 0;
            
            _endpointsDone = false;
            _endpointEnumerator = Endpoints.GetEnumerator();
            _endpointEnumerator.MoveNext();
            initializeEndpoint(_endpointEnumerator.Current);
        }

        /// <summary>
        /// Keeps requesting rows until the buffer holds Portion records or all endpoints are done,
        /// then returns up to Portion records. Each CRM row expands into several records: two per
        /// account, six per contact and three per lead. With Portion 100 on Contacts, one call can
        /// fetch 100 contacts, buffer 600 records and return 100; the next four calls are then
        /// served from the buffer without a request.
        /// </summary>
        protected override IEnumerable<dynamic> DatasourceReadNextData(int Portion)
        {
            while(_data.Count < Portion && !_endpointsDone)
            {
                var returnData = ReadNextDataFromZohoCrm(Portion);
                if (returnData != null)
                {
                    switch (_endpointEnumerator.Current.Name)
                    {
                        case "Accounts":
                            foreach (var account in returnData)
                            {
                                _data.Add(new ZohoCrmAccountSimplePhoneRecord(account, "Phone"));
                                _data.Add(new ZohoCrmAccountSimplePhoneRecord(account, "Fax"));
                            }
                            break;
                        case "Contacts":
                            foreach (var contact in returnData)
                            {
                                _data.Add(new ZohoCrmContactSimplePhoneRecord(contact, "Phone"));
                                _data.Add(new ZohoCrmContactSimplePhoneRecord(contact, "Home Phone"));
                                _data.Add(new ZohoCrmContactSimplePhoneRecord(contact, "Other Phone"));
                                _data.Add(new ZohoCrmContactSimplePhoneRecord(contact, "Fax"));
                                _data.Add(new ZohoCrmContactSimplePhoneRecord(contact, "Mobile"));
                                _data.Add(new ZohoCrmContactSimplePhoneRecord(contact, "Asst Phone"));
                            }
                            break;
                        case "Leads":
                            foreach (var lead in returnData)
                            {
                                _data.Add(new ZohoCrmLeadSimplePhoneRecord(lead, "Phone"));
                                _data.Add(new ZohoCrmLeadSimplePhoneRecord(lead, "Fax"));
                                _data.Add(new ZohoCrmLeadSimplePhoneRecord(lead, "Mobile"));
                            }
                            break;
                    }                        
                }

                // The enumerator moves on only after the base has handed over its last buffered
                // rows; InitializeZohoCrm then resets paging for the new endpoint, and running out
                // of endpoints ends the loop.
                if(this.FinishedReadingEndpoint)
                {
                    if(_endpointEnumerator.MoveNext())
                    {
                        initializeEndpoint(_endpointEnumerator.Current);
                    }
                    else
                    {
                        _endpointsDone = true;
                    }
                }
            }

            int dataCount = _data.Count();
            int returnSize = Portion;
            if(dataCount <= Portion)
            {
                returnSize = dataCount;
                if(_endpointsDone)
                {
                    this.FinishedReading = true;
                }
            }

            var returnList = _data.GetRange(0, returnSize);
            _data.RemoveRange(0, returnSize);

            return returnList;
        }

        protected override void DatasourceFinalize()
        {
            _data = null;
        }

        /// <summary>
        /// The base passes the cumulative count for the current endpoint, and _progress holds the
        /// sums of finished endpoints, so their sum is overall progress. With Int32? addition, a
        /// null endpoint total makes the reported total null, and once it is added into
        /// _totalRecords the total stays null.
        /// </summary>
        private void ZohoCrmSimpleDatasource_OnEndpointProgressInfo(object sender, DatasourceEndpointProgressInfoEventArgs e)
        {
            _endpointProgress = e.Progress;
            _endpointTotalRecords = e.TotalRecords;

            fireProgressInfo(
                "Reading Data from " + _endpointEnumerator.Current.Name, 
                _progress + _endpointProgress, 
                _totalRecords + _endpointTotalRecords);
        }

        private IEnumerable<DatasourceField> createDatasourceFields()
        {
            return new List<DatasourceField>()
            {
                new DatasourceField
                {
                    Identifier = constIdentifier,
                    FieldLabel = constIdentifier,
                    FieldType = DatasourceFieldType.String,
                },
                new DatasourceField
                {
                    Identifier = constDisplayName,
                    FieldLabel = constDisplayName,
                    FieldType = DatasourceFieldType.LocalizableString,
                },
                new DatasourceField
                {
                    Identifier = constType,
                    FieldLabel = constType,
                    FieldType = DatasourceFieldType.String,
                },
                new DatasourceField
                {
                    Identifier = constPhoneNumber,
                    FieldLabel = constPhoneNumber,
                    FieldType = DatasourceFieldType.Phone,
                },
                new DatasourceField
                {
                    Identifier = constPhoneLabel,
                    FieldLabel = constPhoneLabel,
                    FieldType = DatasourceFieldType.String,
                },
                new DatasourceField
                {
                    Identifier = constPopUpUri,
                    FieldLabel = constPopUpUri,
                    FieldType = DatasourceFieldType.Uri
                }
            };
        }

        /// <summary>
        /// Adds the previous endpoint's last progress and total to the running sums; on the first
        /// call both are still 0 from DatasourcePrepareForRead, so nothing changes.
        /// </summary>
        private void initializeEndpoint(ZohoCrmEndpoint ZohoCrmEndpoint)
        {
            fireLog(DatasourceLogLevel.Info, String.Format("Read data from Endpoint \"{0}\"", ZohoCrmEndpoint.Name));
            InitializeZohoCrm(_settings, ZohoCrmEndpoint);
            _progress += _endpointProgress;
            _totalRecords += _endpointTotalRecords;
        }
    }
}
