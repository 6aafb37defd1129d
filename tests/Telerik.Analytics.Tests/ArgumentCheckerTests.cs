using System;
using Telerik.Analytics.Helpers;
using Telerik.Analytics.Logging;
using Xunit;

namespace Telerik.Analytics.Tests
{
    public class ArgumentCheckerTests
    {
        private readonly TestLogger _logger = new TestLogger();
        private readonly ArgumentChecker _check;

        public ArgumentCheckerTests()
        {
            _check = new ArgumentChecker(new RichLogger(_logger));
        }

        [Theory]
        [InlineData("abc-123", true)]
        [InlineData(null, false)]
        [InlineData("", false)]
        [InlineData("a.b", false)]
        [InlineData("a b", false)]
        [InlineData("-ab", false)]
        [InlineData("ab-", false)]
        [InlineData("a123456789012345678901234567890123456789012345678901234567890123", false)]
        public void AppId_MustFitAHostName(string appId, bool valid)
        {
            Assert.Equal(valid, _check.IsValidAppId("Start", "AppId", appId));
            Assert.Equal(!valid, _logger.All.Contains("Start: argument 'AppId'"));
        }

        [Fact]
        public void Checks_AcceptOnlyTheirRanges()
        {
            Assert.True(_check.IsValidUri("c", "u", new Uri("https://127.0.0.1:8080/")));
            Assert.False(_check.IsValidUri("c", "u", new Uri("ftp://127.0.0.1/")));
            Assert.False(_check.IsValidUri("c", "u", new Uri("/api", UriKind.Relative)));
            Assert.True(_check.IsValidGeolocation("c", "g", new Geolocation(-90, 180)));
            Assert.False(_check.IsValidGeolocation("c", "g", new Geolocation(90.1, 0)));
            Assert.False(_check.IsValidGeolocation("c", "g", new Geolocation(0, -180.5)));
            Assert.True(_check.IsValidIpAddress("c", "ip", "::1"));
            Assert.False(_check.IsValidIpAddress("c", "ip", "300.1.1.1"));
            Assert.True(_check.IsValidVersion("c", "v", "1.2.3"));
            Assert.False(_check.IsValidVersion("c", "v", "1.x"));
            Assert.True(_check.IsNullOrInvalidObject("c", "o", null));
            Assert.True(_check.IsNullOrInvalidOrEmpty("c", "s", ""));
            Assert.False(_check.IsNullOrInvalidOrEmpty("c", "s", " "));
        }

        [Fact]
        public void Sanitizers_ClampCutAndCopy()
        {
            var min = TimeSpan.FromSeconds(1);
            var max = TimeSpan.FromMinutes(1);
            Assert.Equal(min, _check.SanitizeTimespan("c", "t", TimeSpan.Zero, min, max));
            Assert.Equal(max, _check.SanitizeTimespan("c", "t", TimeSpan.FromHours(1), min, max));
            Assert.Equal(5, _check.SanitizeValue("c", "v", 9, 0, 5));
            Assert.Equal(3, _check.SanitizeValue("c", "v", 3, 0, 5));
            Assert.Equal("name", _check.SanitizeEventName("c", "n", "  name "));
            Assert.Equal(200, _check.SanitizeEventName("c", "n", new string('x', 300)).Length);
            Assert.Null(_check.SanitizeString("c", "s", null, 5));
            Assert.Equal("ab", _check.SanitizePath("c", "p", "a\0b"));
            Assert.Null(_check.SanitizeProperties("c", "p", null));
            var original = new Properties("a", null);
            var copy = _check.SanitizeProperties("c", "p", original);
            Assert.Equal("", copy.Items["a"]);
            Assert.Null(original.Items["a"]);
            Assert.Equal("x=1", _check.SanitizeFormat("c", "f", "x={0}", 1));
            Assert.Equal("x={0", _check.SanitizeFormat("c", "f", "x={0", 1));
            Assert.Equal(6, _logger.Lines.Count);
        }
    }
}
