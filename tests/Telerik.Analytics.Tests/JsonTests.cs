using System.Globalization;
using System.Threading;
using Telerik.Analytics.Data;
using Telerik.Analytics.Json;
using Xunit;

namespace Telerik.Analytics.Tests
{
    public class JsonTests
    {
        [Fact]
        public void Serializer_WritesEscapedNestedJsonWithCommasAndLeavesOutNulls()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var json = new JsonSerializer();
                json.BeginObject()
                    .AddProperty("s", "q\"b\\n\n\u0001é")
                    .AddProperty("n", -42L)
                    .AddProperty("d", 1.5)
                    .AddProperty("missing", (string)null)
                    .AddProperty("none", (Properties)null)
                    .BeginObject("o")
                        .AddPropertyIfNotEmpty("e", "")
                        .AddPropertyIfNotZero("z", 0L)
                        .AddPropertyIfNotFalse("f", false)
                    .EndObject()
                    .AddProperty("at", new Timestamp(3, 250))
                    .AddProperty("list", new[] { new InternalEvent { Name = "a", Value = "1" }, new InternalEvent { Name = "b", Value = "2" } })
                    .AddProperty("empty", new InternalEvent[0])
                    .AddProperty("props", new Properties("k", "v").Add("k2", "v2"))
                    .AddPropertyIfNotFalse("t", true)
                    .EndObject();

                Assert.Equal(
                    "{\"s\":\"q\\\"b\\\\n\\n\\u0001é\",\"n\":-42,\"d\":1.5,\"o\":{},\"at\":\"3:250\"," +
                    "\"list\":[{\"a\":\"1\"},{\"b\":\"2\"}],\"empty\":[],\"props\":{\"k\":\"v\",\"k2\":\"v2\"},\"t\":true}",
                    json.ToString());
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Theory]
        [InlineData("{\"monitor\":{\"version\":7},\"s\":\"\\\"version\\\":5\",\"version\" : 3}", 3)]
        [InlineData("{\"monitor\":{\"version\":7}}", 1)]
        [InlineData("{\"version\":\"x\"}", 1)]
        [InlineData("{\"version", 1)]
        public void SimpleParser_ReadsOnlyATopLevelNumber(string json, int expected)
        {
            Assert.Equal(expected, new JsonSimpleParser(json).GetObjectPropertyValue("version", 1));
        }
    }
}
