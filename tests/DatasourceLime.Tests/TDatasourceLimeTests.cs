using Newtonsoft.Json;
using System;
using System.Linq;
using ValleTec;
using Xunit;

namespace DatasourceLime.Tests
{
    // Drives the plug-in through the host stand-in's public calls, as example/LimeImport does.
    public class TDatasourceLimeTests
    {
        private static String Settings(String aServer = "acme", String aDatabase = "demo", String aApiKey = "key")
        {
            return JsonConvert.SerializeObject(new TLimeDatasourceSettings { ApiKey = aApiKey, Database = aDatabase, Server = aServer });
        }

        private static TDatasourceLime Open(String aSettings)
        {
            TDatasourceLime datasource = new TDatasourceLime();
            datasource.Open(aSettings, true);
            return datasource;
        }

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
            Assert.Equal(new[] { "Phone dsftPhone", "Name dsftString", "Organization dsftCompany", "Email dsftEmail", "Address dsftAddress", "City dsftCity", "Country dsftCountry", "PopUpUri dsftLinkUri", "PopUpLimeLink dsftString" },
                datasource.Fields.Select(f => f.Identifier + " " + f.FieldType));
            Assert.All(datasource.Fields, f => Assert.True(f.FieldLabel == f.Identifier && !f.Disabled));
        }
    }
}
