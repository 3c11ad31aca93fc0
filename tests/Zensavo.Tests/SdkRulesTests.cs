using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using EvnoLio;
using Newtonsoft.Json;
using Xunit;

namespace Zensavo.Tests
{
    // The SDK's own rules that need no server: data conversion, URL checks, path mapping, retries.
    [Collection("units")]
    public class SdkRulesTests
    {
        static VariantData Read(string json) =>
            JsonConvert.DeserializeObject<VariantData>(json, new VariantDataConverter(), new GeometryBaseConverter());

        [Fact]
        public void ConverterPicksClassByTagAndScalesLengthsAndAreas()
        {
            var old = UnitHandler.Units;
            try
            {
                UnitHandler.Units = UnitHandler.UnitType.m;
                var buildings = Read("{\"type\":\"array<building>\",\"value\":[{\"id\":\"b1\",\"anchorPoint\":[1000,2500,0]}]}");
                var building = Assert.IsType<List<Building>>(buildings.Value)[0];
                Assert.Equal(new[] { 1.0, 2.5, 0 }, building.AnchorPoint);

                UnitHandler.Units = UnitHandler.UnitType.feet;
                var stats = Read("{\"type\":\"variant_stats\",\"value\":{\"totalGfa\":100,\"gfaByBuilding\":{\"b1\":10}}}");
                var value = Assert.IsType<VariantStats>(stats.Value);
                Assert.Equal(1076.39, value.TotalGfa, 2);
                Assert.Equal(107.639, value.GfaByBuilding["b1"], 3);

                var windows = Read("{\"type\":\"array<window>\",\"value\":[{\"definitionId\":\"standard\",\"location\":[304.8,0,0],\"sillHeight\":null}]}");
                var window = Assert.IsType<List<Window>>(windows.Value)[0];
                Assert.Equal(1.0, window.Location[0], 6);
                Assert.Null(window.SillHeight);
            }
            finally { UnitHandler.Units = old; }
        }

        [Theory]
        [InlineData("https://api-dev.platform.example/v1/projects", true)]
        [InlineData("https://inference.example/x", true)]
        [InlineData("http://api-dev.platform.example/v1", false)]
        [InlineData("https://api-dev.platform.example:8443/v1", false)]
        [InlineData("https://user:pw@api-dev.platform.example/v1", false)]
        [InlineData("https://127.0.0.1/v1", false)]
        [InlineData("https://evilplatform.example/v1", false)]
        [InlineData("file:///etc/passwd", false)]
        public void UrlSecurityAllowsOnlyHttpsOnTheProgramsDomains(string url, bool allowed)
        {
            Assert.Equal(allowed, UrlSecurity.TryValidateZensavoUrl(url, out _));
            if (!allowed)
                Assert.Throws<InvalidOperationException>(() => UrlSecurity.ValidateZensavoUrlOrThrow(url, "test"));
        }

        [Fact]
        public void PipelineMapsInputPathsToActions()
        {
            var action = new ZensavoAction("inputs/building_mass", new VariantData { Type = "array<mesh>", Value = "mass" });
            Assert.Equal("updateBuildingMass", action.Type);
            Assert.Equal("mass", ((Dictionary<string, object>)action.Payload)["buildingMass"]);
            Assert.Equal("context", Pipeline.FilterInputOutputPath("inputs/context"));
            Assert.Equal("building interior block/windows", Pipeline.DATA_LAYER_PATH_MAPPING[Pipeline.FilterInputOutputPath("outputs/window_instances")]);
            Assert.Null(Pipeline.FindTypeForDataPath("outputs/units"));
            Assert.Throws<Exception>(() => new ZensavoAction("outputs/units", new VariantData()));
        }

        class FakeHandler : HttpMessageHandler
        {
            readonly Queue<object> answers;
            public int Calls;
            public FakeHandler(params object[] answers) { this.answers = new Queue<object>(answers); }
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
            {
                Calls++;
                var next = answers.Dequeue();
                if (next is Exception e) throw e;
                return Task.FromResult(new HttpResponseMessage((HttpStatusCode)next) { Content = new StringContent("body") });
            }
        }

        static async Task<(HttpStatusCode, int)> Send(string url, params object[] answers)
        {
            var fake = new FakeHandler(answers);
            var client = new HttpClient(new RetryHandler(fake));
            var request = new HttpRequestMessage(HttpMethod.Put, url) { Content = new StringContent("{}") };
            var response = await client.SendAsync(request);
            return (response.StatusCode, fake.Calls);
        }

        [Fact]
        public async Task RetryHandlerRetriesServerAndTransportErrorsButNotClientErrors()
        {
            var url = "https://api-dev.platform.example/v1/variants/v1/data";
            Assert.Equal((HttpStatusCode.OK, 2), await Send(url, 503, 200));
            Assert.Equal((HttpStatusCode.BadGateway, 3), await Send(url, 500, 502, 502));
            Assert.Equal((HttpStatusCode.OK, 2), await Send(url, new HttpRequestException("x", new System.IO.IOException("reset")), 200));
            Assert.Equal((HttpStatusCode.BadRequest, 1), await Send(url, 400, 200));
            Assert.Equal((HttpStatusCode.NotFound, 1), await Send("https://api-dev.platform.example/v1/process/a/status", 404, 200));
            var fake = new FakeHandler(new HttpRequestException("x", new System.IO.IOException("a")), new HttpRequestException("x", new System.IO.IOException("b")), new HttpRequestException("x", new System.IO.IOException("c")));
            await Assert.ThrowsAsync<HttpRequestException>(() => new HttpClient(new RetryHandler(fake)).GetAsync(url));
            Assert.Equal(3, fake.Calls);
        }
    }
}
