/*
 * Checks SDK rules that run without a server. These cover JSON conversion of typed variant data
 * with unit scaling, equality and hashing of the values read, change detection, URL validation,
 * mapping of data paths to actions and layers, and RetryHandler's retry policy. Conversion tests
 * change the static UnitHandler.Units and restore it in finally. The class is in the xUnit
 * collection "units", whose tests are not run in parallel with each other. Retry tests put
 * RetryHandler in front of a FakeHandler that plays back a queue of answers and counts the calls.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using EvnoLio;
using EvnoLio.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Zensavo.Tests
{
    // The SDK's own rules that need no server: data conversion, URL checks, path mapping, retries.
    [Collection("units")]
    public class SdkRulesTests
    {
        /// <summary>
        /// Reads a type/value envelope with both converters, so the type tag picks the class of
        /// Value and any geometry inside it gets built.
        /// </summary>
        static VariantData Read(string json) =>
            JsonConvert.DeserializeObject<VariantData>(json, new VariantDataConverter(), new GeometryBaseConverter());

        [Fact]
        public void ConverterPicksClassByTagAndScalesLengthsAndAreas()
        {
            // Units is static and shared, so the old value is kept and restored in finally.
            var old = UnitHandler.Units;
            try
            {
                UnitHandler.Units = UnitHandler.UnitType.m;
                // With metres set, raw lengths are divided by 1000, so anchor point 1000,2500
                // reads as 1.0,2.5.
                var buildings = Read("{\"type\":\"array<building>\",\"value\":[{\"id\":\"b1\",\"anchorPoint\":[1000,2500,0]}]}");
                var building = Assert.IsType<List<Building>>(buildings.Value)[0];
                Assert.Equal(new[] { 1.0, 2.5, 0 }, building.AnchorPoint);

                // In feet, areas are multiplied by about 10.7639: a total of 100 becomes 1076.39,
                // and per-building and per-program values of 10 become 107.639.
                UnitHandler.Units = UnitHandler.UnitType.feet;
                var stats = Read("{\"type\":\"variant_stats\",\"value\":{\"totalGfa\":100,\"gfaByBuilding\":{\"b1\":10}}}");
                var value = Assert.IsType<VariantStats>(stats.Value);
                Assert.Equal(1076.39, value.TotalGfa, 2);
                Assert.Equal(107.639, value.GfaByBuilding["b1"], 3);
                var byProgram = Read("{\"type\":\"variant_stats\",\"value\":{\"gfaByProgram\":{\"p1\":10}}}");
                Assert.Equal(107.639, ((VariantStats)byProgram.Value).GfaByProgram["p1"], 3);

                // Lengths scale as well: 304.8 reads as 1.0 foot, while a null sill height stays
                // null instead of being scaled.
                var windows = Read("{\"type\":\"array<window>\",\"value\":[{\"definitionId\":\"standard\",\"location\":[304.8,0,0],\"sillHeight\":null}]}");
                var window = Assert.IsType<List<Window>>(windows.Value)[0];
                Assert.Equal(1.0, window.Location[0], 6);
                Assert.Null(window.SillHeight);
            }
            finally { UnitHandler.Units = old; }
        }

        [Fact]
        public void DoorTransformsAreWrittenBackAsTheyWereRead()
        {
            var old = UnitHandler.Units;
            try
            {
                UnitHandler.Units = UnitHandler.UnitType.m;
                // Index 7 holds 2000, which reads as 2.0 in metres. Writing must restore 2000, so
                // a read followed by a write leaves every entry as it was.
                var matrix = new[] { 1.0, 0, 0, 1000, 0, 1, 0, 2000, 0, 0, 1, 0, 0, 0, 0, 1 };
                var door = JsonConvert.DeserializeObject<Transition>("{\"transforms\":{\"a\":" + JsonConvert.SerializeObject(matrix) + "}}");
                Assert.Equal(2.0, door.Transforms["a"][7], 6);
                var written = JObject.Parse(JsonConvert.SerializeObject(door))["transforms"]["a"].ToObject<double[]>();
                for (int i = 0; i < matrix.Length; i++) Assert.Equal(matrix[i], written[i], 6);
            }
            finally { UnitHandler.Units = old; }
        }

        [Fact]
        public void ValuesOfOtherTypesAreKept()
        {
            // Unknown type tags leave Value as Json.NET reads it. An object stays a JObject with
            // 250 unscaled, and an integer becomes a long.
            Assert.Equal(250, ((JObject)Read("{\"type\":\"outer_wall_width\",\"value\":{\"site\":{\"default\":250}}}").Value)["site"]["default"].Value<double>());
            Assert.Equal(3L, Read("{\"type\":\"number\",\"value\":3}").Value);
        }

        /// <summary>
        /// A single triangle in raw units, shared by the hashing and mesh equality tests.
        /// </summary>
        const string Mass = "{\"type\":\"array<mesh>\",\"value\":[{\"type\":\"mesh\",\"vertices\":[[0,0,0],[1000,0,0],[0,1000,0]],\"faces\":[[0,1,2]]}]}";

        [Fact]
        public void EqualDataHashesAlike()
        {
            var context = "{\"type\":\"context\",\"value\":{\"type\":\"group\",\"items\":[{\"type\":\"point\",\"x\":1,\"y\":2,\"z\":0}]}}";
            // Two separate reads of the same JSON must be equal and hash alike, or the set lookup
            // fails.
            Assert.Contains(Read(context).Value, new HashSet<object> { Read(context).Value });
            Assert.Contains(Read(Mass), new HashSet<VariantData> { Read(Mass) });
            // g1 and g2 differ only in id and share a location, yet the set keeps one of them, so
            // InputGroup equality and hashing do not depend on the id.
            var groups = (List<InputGroup>)Read("{\"type\":\"array<input_group>\",\"value\":[{\"id\":\"g1\",\"location\":[0,0,0]},{\"id\":\"g2\",\"location\":[0,0,0]}]}").Value;
            Assert.Single(new HashSet<InputGroup>(groups));
        }

        [Fact]
        public void MeshesWithTheSameVerticesAreEqual()
        {
            var a = (Mesh)((List<GeometryBase>)Read(Mass).Value)[0];
            var b = (Mesh)((List<GeometryBase>)Read(Mass).Value)[0];
            Assert.True(EqualityComparer<Mesh>.Default.Equals(a, b));
            // Comparing with a null mesh must return false rather than throw.
            Assert.False(a.Equals((Mesh)null));
        }

        [Fact]
        public void DataSetWhereThereWasNoneIsAChange()
        {
            // A path whose value goes from null to a mesh list is reported as changed.
            var before = new Dictionary<string, VariantData> { ["inputs/building_mass"] = Read("{\"type\":\"array<mesh>\",\"value\":null}") };
            var after = new Dictionary<string, VariantData> { ["inputs/building_mass"] = Read(Mass) };
            Assert.Equal(new[] { "inputs/building_mass" }, VariantData.CompareVariantData(before, after));
        }

        [Fact]
        public void PlanObjectComparisonListsTheChangedParts()
        {
            var json = "{\"id\":\"o1\",\"name\":\"Chair\",\"shape2d\":[{\"type\":\"polyline\",\"points\":[[0,0,0],[500,0,0]]}]," +
                "\"bounds\":{\"type\":\"polygon\",\"polylines\":[{\"type\":\"polyline\",\"points\":[[0,0,0],[500,0,0],[500,500,0],[0,0,0]]}]}," +
                "\"accessibilityBounds\":{\"type\":\"polygon\",\"polylines\":[{\"type\":\"polyline\",\"points\":[[0,0,0],[900,0,0],[900,900,0],[0,0,0]]}]}}";
            var stored = JsonConvert.DeserializeObject<Zensavo.FurnitureObject>(json, new GeometryBaseConverter());
            var edited = JsonConvert.DeserializeObject<Zensavo.FurnitureObject>(json, new GeometryBaseConverter());
            // Two reads of the same JSON give no differences.
            Assert.Empty(Zensavo.FurnitureObject.ComparePlanObjects(stored, edited));
            // Only the outer bounds are swapped for the accessibility polygon, and the comparison
            // names that change bounds_inner.
            edited.Bounds = edited.AccessibilityBounds;
            Assert.Equal(new[] { "bounds_inner" }, Zensavo.FurnitureObject.ComparePlanObjects(stored, edited));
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
            // Only https on the program's hosts passes. Plain http, an explicit port, user info, a
            // raw IP, a look-alike host name and file URLs all fail, and each rejected URL must
            // also make the throwing variant raise InvalidOperationException.
            Assert.Equal(allowed, UrlSecurity.TryValidateZensavoUrl(url, out _));
            if (!allowed)
                Assert.Throws<InvalidOperationException>(() => UrlSecurity.ValidateZensavoUrlOrThrow(url, "test"));
        }

        [Fact]
        public void PipelineMapsInputPathsToActions()
        {
            // The path inputs/building_mass maps to action type updateBuildingMass and places the
            // value under payload key buildingMass.
            var action = new ZensavoAction("inputs/building_mass", new VariantData { Type = "array<mesh>", Value = "mass" });
            Assert.Equal("updateBuildingMass", action.Type);
            Assert.Equal("mass", ((Dictionary<string, object>)action.Payload)["buildingMass"]);
            Assert.Equal("context", Pipeline.FilterInputOutputPath("inputs/context"));
            // FilterInputOutputPath drops the inputs/ prefix. Its result for an output path is the
            // key into the layer mapping.
            Assert.Equal("building interior block/windows", Pipeline.DATA_LAYER_PATH_MAPPING[Pipeline.FilterInputOutputPath("outputs/window_instances")]);
            // A path with no known type gives null, and building an action for it throws a plain
            // Exception.
            Assert.Null(Pipeline.FindTypeForDataPath("outputs/units"));
            Assert.Throws<Exception>(() => new ZensavoAction("outputs/units", new VariantData()));
        }

        class FakeHandler : HttpMessageHandler
        {
            /// <summary>
            /// Answers are played back in order: a status code becomes a response with body text,
            /// and an Exception is thrown from the send.
            /// </summary>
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

        /// <summary>
        /// Sends one PUT through RetryHandler and returns the final status along with how many
        /// times the fake was reached.
        /// </summary>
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
            // A 503 is retried, and the 200 that follows ends the exchange after two calls.
            Assert.Equal((HttpStatusCode.OK, 2), await Send(url, 503, 200));
            // After three server errors in a row, retrying stops and the last 502 is returned
            // after three calls.
            Assert.Equal((HttpStatusCode.BadGateway, 3), await Send(url, 500, 502, 502));
            // An HttpRequestException wrapping an IOException counts as a transport error and is
            // retried.
            Assert.Equal((HttpStatusCode.OK, 2), await Send(url, new HttpRequestException("x", new System.IO.IOException("reset")), 200));
            // Client errors come back at once without a retry: 400 on the data URL, and 404 on a
            // process status URL.
            Assert.Equal((HttpStatusCode.BadRequest, 1), await Send(url, 400, 200));
            Assert.Equal((HttpStatusCode.NotFound, 1), await Send("https://api-dev.platform.example/v1/process/a/status", 404, 200));
            // Three transport failures in a row use up the attempts, and the last exception
            // reaches the caller.
            var fake = new FakeHandler(new HttpRequestException("x", new System.IO.IOException("a")), new HttpRequestException("x", new System.IO.IOException("b")), new HttpRequestException("x", new System.IO.IOException("c")));
            await Assert.ThrowsAsync<HttpRequestException>(() => new HttpClient(new RetryHandler(fake)).GetAsync(url));
            Assert.Equal(3, fake.Calls);
        }
    }
}
