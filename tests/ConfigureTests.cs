/*
 * Checks the three datasources without any server. It covers the endpoint names GetInfo gives for
 * the info resource, the settings string Initialize hands back, the six auto-created fields and a
 * total of -1. It also checks that Initialize throws an ArgumentException when a required setting
 * is missing or empty.
 */
using System;
using System.Linq;
using BravaLor.Datasources.RUS2015.Interface;
using BravaLor.Datasources.RUS2015.Support;
using BravaLor.Datasources.Zoho.RUS2015.ZohoCrm;
using BravaLor.Datasources.Zoho.RUS2015.ZohoCrm2;
using BravaLor.Datasources.Zoho.RUS2015.ZohoSupport;
using Xunit;

namespace BravaLor.Datasources.Zoho.RUS2015.Tests
{
    public class ConfigureTests
    {
        /// <summary>
        /// Any name other than ZohoCrm or ZohoCrm2 gives the Support datasource. ServerJobTests
        /// creates its datasources through this method too.
        /// </summary>
        public static IDatasource Create(string name)
        {
            switch (name)
            {
                case "ZohoCrm": return new ZohoCrmSimpleDatasource();
                case "ZohoCrm2": return new ZohoCrm2SimpleDatasource();
                default: return new ZohoSupportSimpleDatasource();
            }
        }

        [Theory]
        [InlineData("ZohoCrm", new[] { "Accounts", "Contacts", "Leads" })]
        [InlineData("ZohoCrm2", new[] { "Accounts", "Contacts", "Leads" })]
        [InlineData("ZohoSupport", new[] { "Accounts", "Contacts" })]
        public void InfoListsTheEndpoints(string name, string[] endpoints)
        {
            // ZohoSupport is expected to list only Accounts and Contacts, without Leads.
            Assert.Equal(endpoints, Create(name).GetInfo("{\"Resource\":\"info\"}"));
        }

        [Theory]
        [InlineData("ZohoCrm", "{\"Token\":\"t1\"}", "{\"Token\":\"t1\"}")]
        [InlineData("ZohoCrm2", "{\"Token\":\"t1\"}", "{\"Url\":\"https://crm.zoho.com\",\"Token\":\"t1\"}")]
        [InlineData("ZohoCrm2", "{\"Url\":\"https://crm.zoho.eu\",\"Token\":\"t1\"}", "{\"Url\":\"https://crm.zoho.eu\",\"Token\":\"t1\"}")]
        [InlineData("ZohoSupport", "{\"Token\":\"t1\",\"Portal\":\"acme\",\"Department\":\"desk\",\"Extra\":1}", "{\"Token\":\"t1\",\"Portal\":\"acme\",\"Department\":\"desk\"}")]
        public void InitializeReturnsTheSettingsAndSixFields(string name, string settings, string expected)
        {
            IDatasource datasource = Create(name);

            Assert.Equal(expected, datasource.Initialize(settings, true));
            Assert.Equal(new[] { "Identifier", "DisplayName", "Type", "PhoneNumber", "PhoneLabel", "PopUpUri" },
                datasource.AutoCreateFields().Select(f => f.Identifier));
            // Only Type and PhoneLabel have their field type checked, and both must be String.
            Assert.Equal(new[] { DatasourceFieldType.String, DatasourceFieldType.String },
                datasource.AutoCreateFields().Where(f => f.Identifier == "Type" || f.Identifier == "PhoneLabel").Select(f => f.FieldType));
            // Right after Initialize, all three datasources report -1 as the total number of
            // records.
            Assert.Equal(-1, datasource.GetTotalRecords());
        }

        [Theory]
        [InlineData("ZohoCrm", "{\"Token\":\"\"}")]
        [InlineData("ZohoCrm2", "{\"Url\":\"https://crm.zoho.eu\"}")]
        [InlineData("ZohoSupport", "{\"Portal\":\"acme\",\"Department\":\"desk\"}")]
        [InlineData("ZohoSupport", "{\"Token\":\"t1\",\"Department\":\"desk\"}")]
        [InlineData("ZohoSupport", "{\"Token\":\"t1\",\"Portal\":\"acme\"}")]
        public void InitializeRefusesAMissingSetting(string name, string settings)
        {
            // ThrowsAny also accepts subclasses such as ArgumentNullException. The first case
            // counts an empty Token as missing.
            Assert.ThrowsAny<ArgumentException>(() => Create(name).Initialize(settings, true));
        }
    }
}
