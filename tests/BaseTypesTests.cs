using System.IO;
using System.Runtime.Serialization;
using GALLANIX.Common.Types;
using GALLANIX.Common.Types.Autodiscover;
using GALLANIX.Common.Types.Constants;
using Xunit;

namespace Tests
{
    public class DetailedResultsTests
    {
        [Fact]
        public void EntriesSurviveTheWireAndAddKeepsTheFirstValue()
        {
            var results = new DetailedResults();
            results.AddOrUpdate("Mail", "Completed");
            results.AddOrUpdate("Mail", "Failed");
            results.Add("Contacts", "Completed");
            results.Add("Contacts", "Failed");

            var serializer = new DataContractSerializer(typeof(DetailedResults));
            var stream = new MemoryStream();
            serializer.WriteObject(stream, results);
            stream.Position = 0;
            var copy = (DetailedResults)serializer.ReadObject(stream);

            Assert.Equal(2, copy.Count);
            Assert.Equal("Failed", copy.value("Mail"));
            Assert.Equal("Completed", copy.value("Contacts"));
            Assert.DoesNotContain("Contacts", copy.ToString(true));
        }

        [Fact]
        public void UnreadableBytesBecomeAReasonEntry()
        {
            var results = new DetailedResults { serializedDictionary = new byte[] { 1, 2, 3 } };

            Assert.Equal("DetailedResults could not be deserialized", results.value("reason"));
        }
    }

    public class AutodiscoverResultBaseTests
    {
        private static AutodiscoverResultBase Result(string responseServer, int httpCode = 200)
        {
            return new AutodiscoverResultBase
            {
                ExpectedServer = "1111@contoso.com",
                ResponseServer = responseServer,
                ResponseProxy = "proxy.contoso.com",
                ActualHttpCode = httpCode,
            };
        }

        [Theory]
        [InlineData("1111@contoso.com", AutodiscoverResult.Match)]
        [InlineData("2222@contoso.com", AutodiscoverResult.GuidChanged)]
        [InlineData("1111@fabrikam.com", AutodiscoverResult.DomainChanged)]
        [InlineData("2222@fabrikam.com", AutodiscoverResult.NoMatch)]
        public void ServerFromTheResponseDecidesTheResult(string responseServer, AutodiscoverResult expected)
        {
            var result = Result(responseServer);
            result.SetAutodiscoverFinalResult();
            Assert.Equal(expected, result.AutodiscoverFinalResult);
        }

        [Fact]
        public void HttpFailureWinsAndAnScpFailureIsReportedAsSuch()
        {
            var result = Result("1111@contoso.com", 401);
            result.AutodiscoverType = AutodiscoverOrigin.SCP;
            result.TargetUrl = "https://autodiscover.contoso.com";
            result.SetAutodiscoverFinalResult();

            Assert.Equal(AutodiscoverResult.Unauthorized401, result.AutodiscoverFinalResult);
            Assert.Contains(AutodiscoverResultBase.VerifyADError_BadSCPSetting, result.ToString());
        }

        [Fact]
        public void MissingProxyWithSuspectedCredentialsIsUnauthorized()
        {
            var result = Result("1111@contoso.com");
            result.ResponseProxy = null;
            result.IsInvalidCredentialsSuspected = true;
            result.SetAutodiscoverFinalResult();
            Assert.Equal(AutodiscoverResult.Unauthorized401, result.AutodiscoverFinalResult);
        }
    }
}
