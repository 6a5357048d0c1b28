using LimeServer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using ValleTec;
using Xunit;

namespace DatasourceLime.Tests
{
    // Drives the plug-in through the host stand-in's public calls, as example/LimeImport does.
    public class TDatasourceLimeTests
    {
        /// <summary>
        /// The defaults match the database "demo" and key "key" that Serve uses, and server "acme"
        /// ends up as host acme.lime-crm.com, as the expected links show.
        /// </summary>
        private static String Settings(String aServer = "acme", String aDatabase = "demo", String aApiKey = "key")
        {
            return JsonConvert.SerializeObject(new TLimeDatasourceSettings { ApiKey = aApiKey, Database = aDatabase, Server = aServer });
        }

        /// <summary>
        /// Settings are checked during Open, so SettingsWithoutAValueAreRefused expects its
        /// exceptions from here rather than from GetNextBatch.
        /// </summary>
        private static TDatasourceLime Open(String aSettings)
        {
            TDatasourceLime datasource = new TDatasourceLime();
            datasource.Open(aSettings, true);
            return datasource;
        }

        // The Lime stand-in in-process, reached as the HTTPS proxy; only its own certificate is trusted.
        private static TLimeServer Serve(String aCompanies, String aPersons, String aDatabase = "demo")
        {
            TLimeServer server = new TLimeServer(new JObject { ["database"] = aDatabase, ["apiKey"] = "key", ["company"] = JArray.Parse(aCompanies), ["person"] = JArray.Parse(aPersons) }, 0);
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + server.Port);
            ServicePointManager.ServerCertificateValidationCallback = (aSender, aCertificate, aChain, aErrors) => aCertificate.GetCertHashString() == server.Certificate.GetCertHashString();
            return server;
        }

        /// <summary>
        /// Each case gives a settings JSON and the exact exception message; "null" deserializes to
        /// no settings object at all.
        /// </summary>
        [Theory]
        [InlineData("null", "Invalid Lime settings.")]
        [InlineData("""{"Database":"demo","Server":"acme"}""", "No API key found")]
        [InlineData("""{"ApiKey":"key","Database":"demo"}""", "No server found")]
        [InlineData("""{"ApiKey":"key","Server":"acme"}""", "No database found")]
        public void SettingsWithoutAValueAreRefused(String aSettings, String aMessage)
        {
            Assert.Equal(aMessage, Assert.ThrowsAny<Exception>(() => Open(aSettings)).Message);
        }

        [Fact]
        public void FieldsAreHandedToTheHost()
        {
            TDatasourceLime datasource = Open(Settings());
            // The order here is the column order of every row, so row[0] is the phone, row[1] the
            // name and row[2] the organization.
            Assert.Equal(new[] { "Phone dsftPhone", "Name dsftString", "Organization dsftCompany", "Email dsftEmail", "Address dsftAddress", "City dsftCity", "Country dsftCountry", "PopUpUri dsftLinkUri", "PopUpLimeLink dsftString" },
                datasource.Fields.Select(f => f.Identifier + " " + f.FieldType));
            Assert.All(datasource.Fields, f => Assert.True(f.FieldLabel == f.Identifier && !f.Disabled));
        }

        [Theory]
        [InlineData("acme", "demo")]
        [InlineData("https://acme/", "demo db")]
        [InlineData("https:acme.lime-crm.com", "demo")]
        public void CompaniesWithAPhoneBecomeRows(String aServer, String aDatabase)
        {
            // Acme's phone " 123 " is expected trimmed to "123", Quiet's empty phone gives no row,
            // and absent fields such as email come out as "".
            using (Serve("""[{"_id":1,"name":"Acme","phone":" 123 ","visitingaddress1":"Street 1","visitingcity":"Town","country":"Sweden"},{"_id":2,"name":"Quiet","phone":""}]""", "[]", aDatabase))
            {
                List<String[]> rows = new List<String[]>();
                // Both lists fit in one request of 100, so the first call already returns false.
                Assert.False(Open(Settings(aServer, aDatabase)).GetNextBatch(100, rows));
                String link = "limecrm:company." + aDatabase.Replace(" ", "%20") + ".acme.lime-crm.com?1";
                Assert.Equal(new[] { new[] { "123", "Acme", "", "", "Street 1", "Town", "Sweden", "https://acme.lime-crm.com/client/object/company/1", link } }, rows);
            }
        }

        [Fact]
        public void PersonsBecomeARowForEachDistinctNumber()
        {
            // Anna's phone and mobile give two rows, Erik's identical numbers give one, Sara has
            // only a mobile, and Olle's null company leaves the organization empty. Sara still
            // gets "Quiet", a company that itself produced no row.
            using (Serve("""[{"_id":1,"name":"Acme","phone":"1"},{"_id":2,"name":"Quiet","phone":""}]""",
                """[{"_id":10,"name":"Anna","phone":"100","mobilephone":"101","email":"anna@acme.example","company":1},{"_id":11,"name":"Erik","phone":"110","mobilephone":"110","company":1},{"_id":12,"name":"Sara","mobilephone":"120","company":2},{"_id":13,"name":"Olle","phone":"130","company":null}]"""))
            {
                List<String[]> rows = new List<String[]>();
                Open(Settings()).GetNextBatch(100, rows);
                // rows[0] is company Acme with phone "1", because companies come before persons.
                Assert.Equal(new[] { "100", "Anna", "Acme", "anna@acme.example", "", "", "", "https://acme.lime-crm.com/client/object/person/10", "limecrm:person.demo.acme.lime-crm.com?10" }, rows[1]);
                Assert.Equal(new[] { "100 Acme", "101 Acme", "110 Acme", "120 Quiet", "130 " }, rows.Skip(1).Select(r => r[0] + " " + r[2]));
            }
        }

        [Fact]
        public void BatchesGoOnWhereTheLastStopped()
        {
            String companies = new JArray(Enumerable.Range(1, 60).Select(i => new JObject { ["_id"] = i, ["phone"] = i.ToString() })).ToString();
            using (Serve(companies, """[{"_id":10,"phone":"100"}]"""))
            {
                TDatasourceLime datasource = Open(Settings());
                List<String> log = new List<String>();
                datasource.LogEvent += (aLevel, aMessage) => log.Add(aMessage);
                datasource.ProgressInfoEvent += (aStatus, aCount, aTotal) => log.Add(aCount.ToString());
                List<String[]> first = new List<String[]>();
                List<String[]> second = new List<String[]>();
                // With a request size of 25, the first call is expected to yield 50 rows (phones 1
                // to 50) and report progress 50. The second yields companies 51 to 60, then the
                // single person, and returns false.
                Assert.True(datasource.GetNextBatch(25, first));
                Assert.False(datasource.GetNextBatch(25, second));
                Assert.Equal(Enumerable.Range(1, 50).Select(i => i.ToString()), first.Select(r => r[0]));
                Assert.Equal(Enumerable.Range(51, 10).Select(i => i.ToString()).Append("100"), second.Select(r => r[0]));
                // Progress reaches 60 before the companies' finish message, then 61 after the
                // person, whose count is added to the companies' total.
                Assert.Equal(new[] { "50", "60", "Lime companies query finished with 60 items", "61", "Lime persons query finished with 1 items" }, log);
            }
        }

        [Fact]
        public void ARefusedKeyFailsWithoutRetry()
        {
            using (TLimeServer server = Serve("[]", "[]"))
            {
                // Open succeeds with the wrong key because the key is only sent with the first
                // request, inside GetNextBatch.
                TDatasourceLime datasource = Open(Settings(aApiKey: "wrong"));
                List<String> log = new List<String>();
                datasource.LogEvent += (aLevel, aMessage) => log.Add(aLevel + " " + aMessage);
                Exception e = Assert.ThrowsAny<Exception>(() => datasource.GetNextBatch(100, new List<String[]>()));
                Assert.StartsWith("HTTP protocol error Unauthorized.", e.Message);
                Assert.True(datasource.Failed);
                Assert.Equal(new[] { "dllError Error querying companies: " + e.Message }, log);
                // A single request proves the 401 was not retried, although the host's
                // PerformHttpRequest resends other failures after each retry wait.
                Assert.Equal(1, server.Requests);
            }
        }
    }
}
