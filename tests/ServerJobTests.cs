using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using BravaLor.Datasources.RUS2015.Exceptions;
using BravaLor.Datasources.RUS2015.Interface;
using Newtonsoft.Json.Linq;
using Xunit;
using ZohoServer;

namespace BravaLor.Datasources.Zoho.RUS2015.Tests
{
    public class ServerJobTests
    {
        // Accounts hold more than 200 rows, some with an empty or no phone field; the last CRM
        // endpoint and the Support Contacts hold a single row.
        private static readonly JObject Data = JObject.FromObject(new
        {
            users = new Dictionary<string, string> { ["ann@example.com"] = "secret" },
            portal = "acme",
            department = "desk",
            crm = new
            {
                Accounts = Accounts(),
                Contacts = new[]
                {
                    new Dictionary<string, string> { ["CONTACTID"] = "C1", ["First Name"] = "Bob", ["Last Name"] = "Stone", ["Phone"] = "11", ["Home Phone"] = "12", ["Other Phone"] = "13", ["Fax"] = "14", ["Mobile"] = "15", ["Asst Phone"] = "16" },
                    new Dictionary<string, string> { ["CONTACTID"] = "C2", ["Last Name"] = "Diaz", ["Mobile"] = "25" },
                    new Dictionary<string, string> { ["CONTACTID"] = "C3", ["First Name"] = "Eve" },
                },
                Leads = new[] { new Dictionary<string, string> { ["LEADID"] = "L1", ["First Name"] = "Dan", ["Last Name"] = "Ward", ["Mobile"] = "31" } },
            },
            support = new
            {
                Accounts = Accounts(),
                Contacts = new[] { new Dictionary<string, string> { ["CONTACTID"] = "C1", ["First Name"] = "Bob", ["Last Name"] = "Stone", ["Phone"] = "11", ["Mobile"] = "15" } },
            },
        });

        /// <summary>
        /// The phone fields each CRM endpoint yields, in order. Entry i belongs to the i-th module
        /// of Data's crm object (Accounts, Contacts, Leads), because the expected records pair them
        /// by position.
        /// </summary>
        private static readonly string[][] CrmLabels =
        {
            new[] { "Phone", "Fax" },
            new[] { "Phone", "Home Phone", "Other Phone", "Fax", "Mobile", "Asst Phone" },
            new[] { "Phone", "Fax", "Mobile" },
        };

        /// <summary>
        /// Support Accounts yield only Phone, and Support Contacts yield Phone and Mobile, in the
        /// module order of Data's support object.
        /// </summary>
        private static readonly string[][] SupportLabels = { new[] { "Phone" }, new[] { "Phone", "Mobile" } };

        static ServerJobTests()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var server = new ZohoServer.ZohoServer(Data, port);
            server.Start();
            ZohoServerRedirect.Register(server.Address);
        }

        private static IEnumerable<Dictionary<string, string>> Accounts()
        {
            // Rows whose number is a multiple of 3 have no Phone or Fax. Row 2 gets Phone "12" and
            // Fax "22", while row 1 gets Phone "11" and an empty Fax. That leaves 68 rows without
            // phones out of 205, and 205 is more than one 200-row request can return.
            return Enumerable.Range(1, 205).Select(i => i % 3 == 0
                ? new Dictionary<string, string> { ["ACCOUNTID"] = "A" + i, ["Account Name"] = "Account " + i }
                : new Dictionary<string, string> { ["ACCOUNTID"] = "A" + i, ["Account Name"] = "Account " + i, ["Phone"] = "1" + i, ["Fax"] = i % 2 == 0 ? "2" + i : "" });
        }

        private static object CreateToken(string name, string email = "ann@example.com", string password = "secret")
        {
            // The token is made through GetInfo with the createtoken resource. The
            // accounts.zoho.eu host is dropped by the redirect, which keeps only the path and
            // query.
            return ConfigureTests.Create(name).GetInfo(new JObject
            {
                ["Resource"] = "createtoken", ["AccountUrl"] = "https://accounts.zoho.eu", ["Email"] = email, ["Password"] = password,
            }.ToString());
        }

        private static string Settings(string name, string token)
        {
            // Support also needs a Portal and Department equal to the server data's acme and desk.
            // Otherwise the server replies with error 4500.
            return name == "ZohoSupport"
                ? new JObject { ["Token"] = token, ["Portal"] = "acme", ["Department"] = "desk" }.ToString()
                : new JObject { ["Token"] = token }.ToString();
        }

        private static List<JObject> Read(string name, string token, int portion, List<string> events)
        {
            IDatasource datasource = ConfigureTests.Create(name);
            datasource.OnLog += (level, message) => events.Add("log");
            datasource.OnProgressInfo += (message, progress, total) => events.Add("progress");
            datasource.Initialize(Settings(name, token), true);
            // The read runs on a task that is waited on for at most 60 seconds. That way a loop
            // that never sees FinishedReading fails the test instead of hanging the run.
            Task<List<JObject>> read = Task.Run(() =>
            {
                var records = new List<JObject>();
                datasource.PrepareForRead();
                while (!datasource.FinishedReading)
                {
                    records.AddRange(datasource.ReadNextData(portion).Select(JObject.FromObject));
                }
                datasource.Close();
                return records;
            });
            Assert.True(Task.WaitAny(new Task[] { read }, TimeSpan.FromSeconds(60)) == 0, "the read did not end");
            // GetResult rethrows the read's own exception rather than an AggregateException. This
            // lets ReadRefusesATokenTheServerDidNotIssue check the exact exception type.
            return read.GetAwaiter().GetResult();
        }

        [Theory]
        [InlineData("ZohoCrm")]
        [InlineData("ZohoCrm2")]
        [InlineData("ZohoSupport")]
        public void CreateTokenReturnsTheIssuedToken(string name)
        {
            Assert.Matches("^[0-9a-f]{32}$", (string)CreateToken(name));
        }

        [Theory]
        [InlineData("ZohoCrm", "ann@example.com", "wrong", "Invalid password.")]
        [InlineData("ZohoCrm", "bob@example.com", "secret", "No such user.")]
        [InlineData("ZohoCrm2", "ann@example.com", "wrong", "Invalid password.")]
        [InlineData("ZohoCrm2", "bob@example.com", "secret", "No such user.")]
        public void CreateTokenRefusesABadLogin(string name, string email, string password, string message)
        {
            // The server's NO_SUCH_USER and INVALID_PASSWORD causes must surface as
            // AuthenticationFailedException carrying these exact messages. Only the two CRM
            // datasources are checked here.
            Assert.Equal(message, Assert.Throws<AuthenticationFailedException>(() => CreateToken(name, email, password)).Message);
        }

        [Theory]
        [InlineData("ZohoCrm")]
        [InlineData("ZohoCrm2")]
        public void CreateTokenRefusesAMalformedEmail(string name)
        {
            // An email without an @ must throw FormatException, not an authentication error.
            Assert.Throws<FormatException>(() => CreateToken(name, "ann.example.com"));
        }

        // A portion of 7 ends each datasource on a short last portion; 500 is over the 200 rows
        // that one request may ask for.
        [Theory]
        [InlineData("ZohoCrm", 7)]
        [InlineData("ZohoCrm", 500)]
        [InlineData("ZohoCrm2", 7)]
        [InlineData("ZohoCrm2", 500)]
        [InlineData("ZohoSupport", 7)]
        [InlineData("ZohoSupport", 500)]
        public void ReadGivesOneRecordPerPhoneFieldOfEveryRow(string name, int portion)
        {
            var events = new List<string>();
            // The token comes from the same datasource because the server checks its scope. A
            // ZohoCRM/crmapi token is refused by the Support paths, and a ZohoSupport/supportapi
            // token by the CRM paths.
            List<JObject> records = Read(name, (string)CreateToken(name), portion, events);

            // CRM2 leaves out empty phone fields; the others give a record for every phone field.
            bool skipEmpty = name == "ZohoCrm2";
            string[][] labels = name == "ZohoSupport" ? SupportLabels : CrmLabels;
            var modules = ((JObject)Data[name == "ZohoSupport" ? "support" : "crm"]).Properties().ToList();
            // The expected records list modules, then rows, then labels in order, and the
            // Identifier is the value of the row's first property. For example, CRM Accounts row 3
            // gives "A3|Phone|" and "A3|Fax|" with empty numbers, except under CRM2, which leaves
            // both out.
            var expected = modules.SelectMany((module, i) => module.Value.SelectMany(row => labels[i]
                .Where(label => !skipEmpty || !string.IsNullOrEmpty((string)row[label]))
                .Select(label => $"{((JObject)row).Properties().First().Value}|{label}|{row[label]}")));
            // Comparing whole sequences also checks the order and that no row is lost or repeated
            // across portion boundaries. With a portion of 7, the 205 Accounts end on a portion of
            // 2.
            Assert.Equal(expected, records.Select(r => $"{r["Identifier"]}|{r["PhoneLabel"]}|{r["PhoneNumber"]}"));
            // Contact C1 has both names, and its DisplayName must join them with one space.
            Assert.Equal("Bob Stone", (string)records.First(r => (string)r["Identifier"] == "C1")["DisplayName"]);
            // The read must raise at least one log event and one progress event.
            Assert.Contains("log", events);
            Assert.Contains("progress", events);
        }

        [Theory]
        [InlineData("ZohoCrm", typeof(InvalidOperationException))]
        [InlineData("ZohoCrm2", typeof(InvalidOperationException))]
        [InlineData("ZohoSupport", typeof(InvalidDataException))]
        public void ReadRefusesATokenTheServerDidNotIssue(string name, Type exception)
        {
            // The CRM datasources must turn the server's 4834 error reply into
            // InvalidOperationException. Support must turn the plain-text "Invalid authtoken"
            // reply, which is not JSON, into InvalidDataException.
            Assert.Throws(exception, () => Read(name, "0123456789abcdef", 7, new List<string>()));
        }
    }
}
