/*
 * Checks the agent's static helpers directly: URL encoding, anti-bypass encoding with Base64
 * detection, base-36 parsing, IPv4 filtering, the HTTP GET helpers and client-IP lookup. Only the
 * HTTP test needs a running DetectionServer.
 */
using System;
using System.Collections.Generic;
using System.Net;
using BotManagerDotNetAgent.Utils;
using Xunit;

namespace BotManagerDotNetAgent.Tests
{
    public class RuleTests
    {
        [Fact]
        public void UrlEncoderEncodesAndDecodesLikeIis()
        {
            // A space becomes '+', and reserved characters become uppercase percent escapes. 'é'
            // becomes its UTF-8 bytes %C3%A9, while -_.~ and alphanumerics stay as they are. A
            // null input yields "".
            Assert.Equal("a+b%2F%3F%26%C3%A9-_.~Z9", UrlEncoder.UrlEncode("a b/?&é-_.~Z9"));
            Assert.Equal("", UrlEncoder.UrlEncode(null));
            // Decoding accepts lowercase hex such as %3f and leaves a malformed escape like %zz as
            // literal text.
            Assert.Equal("a b/?&x%zz", UrlEncoder.UrlDecode("a+b%2F%3f%26x%zz"));
            Assert.Equal("é 张三 ü", UrlEncoder.UrlDecode(UrlEncoder.UrlEncode("é 张三") + " ü"));
        }

        [Fact]
        public void TransformUtilsRoundTripsAntiBypassValuesAndSpotsBase64()
        {
            string encoded = TransformUtils.EncodeAntiBypass("1700000000:1");
            Assert.Equal("1700000000:1", TransformUtils.DecodeAntiBypass(encoded));
            Assert.Throws<FormatException>(() => TransformUtils.DecodeAntiBypass("not base64!"));
            Assert.True(TransformUtils.IsBase64Encoded("YWxpY2U="));
            Assert.False(TransformUtils.IsBase64Encoded("alice"));
            Assert.False(TransformUtils.IsBase64Encoded(""));
        }

        [Fact]
        public void TryParseBase36RefusesValuesPastALong()
        {
            long value;
            // "1y2p0ij32e8e7" is long.MaxValue in base 36. Fourteen z's exceed it, so the method
            // returns false instead of overflowing, and '-' is not a base-36 digit.
            Assert.True(CookieUtils.TryParseBase36("1y2p0ij32e8e7", out value));
            Assert.Equal(long.MaxValue, value);
            Assert.False(CookieUtils.TryParseBase36("zzzzzzzzzzzzzz", out value));
            Assert.False(CookieUtils.TryParseBase36("ab-c", out value));
        }

        /// <summary>
        /// In these cases a port is stripped and IPv6 loopback maps to 127.0.0.1. An IPv4-mapped
        /// address is unwrapped, and in a comma list the non-address "unknown" is skipped. Octet
        /// 256, other IPv6 addresses and empty input give null.
        /// </summary>
        [Theory]
        [InlineData("203.0.113.7", "203.0.113.7")]
        [InlineData("203.0.113.7:8080", "203.0.113.7")]
        [InlineData("[::1]:8080", "127.0.0.1")]
        [InlineData("::1", "127.0.0.1")]
        [InlineData("::ffff:203.0.113.5", "203.0.113.5")]
        [InlineData("unknown, 203.0.113.9", "203.0.113.9")]
        [InlineData("203.0.113.256", null)]
        [InlineData("fe80::1", null)]
        [InlineData("", null)]
        public void FilterToIPv4KeepsTheIPv4Address(string fullIp, string ipv4)
        {
            Assert.Equal(ipv4, IPUtils.FilterToIPv4(fullIp));
        }

        [Fact]
        public void SendGetAndSendGetAsyncAskTheServer()
        {
            using (DetectionServer server = new DetectionServer())
            {
                server.Json = "answer";
                Dictionary<string, string> parameters = new Dictionary<string, string> { { "q", "a b&c" } };

                Assert.Equal("answer", HttpUtils.SendGet(server.Url + "/detect", parameters, 1000));
                Assert.Equal("a b&c", server.Query["q"]);
                Assert.Equal("answer", HttpUtils.SendGetAsync(server.Url + "/detect", parameters, 1000).Result);

                // With status 500, SendGet returns null, but SendGetAsync faults. Reading .Result
                // wraps that fault's WebException in an AggregateException.
                server.Status = 500;
                Assert.Null(HttpUtils.SendGet(server.Url + "/detect", parameters, 1000));
                AggregateException failure = Assert.Throws<AggregateException>(() => HttpUtils.SendGetAsync(server.Url + "/detect", null, 1000).Result);
                Assert.IsType<WebException>(failure.InnerException);
            }
        }

        /// <summary>
        /// This plain object exposes only Headers and RemoteEndPoint, and GetClientIp accepts it.
        /// </summary>
        private sealed class ForwardedRequest
        {
            public Dictionary<string, string[]> Headers { get; set; }
            public IPEndPoint RemoteEndPoint { get; set; }
        }

        [Fact]
        public void GetClientIpTakesTheRemoteAddressOverAForwardedHeader()
        {
            ForwardedRequest request = new ForwardedRequest
            {
                Headers = new Dictionary<string, string[]> { { "X-Forwarded-For", new[] { "203.0.113.9" } } },
                RemoteEndPoint = new IPEndPoint(IPAddress.Parse("203.0.113.7"), 40000)
            };
            // The remote endpoint's address wins even though X-Forwarded-For names another
            // address.
            Assert.Equal("203.0.113.7", IPUtils.GetClientIp(request));
        }
    }
}
