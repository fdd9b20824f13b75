/*
 * Tests the session calls of the page and reads the results straight from AppServer.clientData.
 * Some tests set a field of clientData first, so the call starts from a known value. ServerTime
 * makes the millisecond timestamps that setTime takes.
 */
using System;
using System.Linq;
using System.Web;
using Xunit;

namespace QuavoNor.Tests
{
    /// <summary>The page's session data: time, random key, properties, request parameters, numbers.</summary>
    public class SessionTests
    {
        /// <summary>
        /// Milliseconds since 1970-01-01 UTC, moved by offset: ten minutes ahead gives now plus
        /// 600000.
        /// </summary>
        public static string ServerTime(TimeSpan offset) => ((long)(DateTime.UtcNow + offset - new DateTime(1970, 1, 1)).TotalMilliseconds).ToString();

        [Fact]
        public void SetTime_KeepsTheServersTimeBias()
        {
            using (Page page = new Page())
            {
                Assert.Equal("true", page.Call("setTime", ServerTime(TimeSpan.FromMinutes(10))).status);
                // The bias must be 600000 ms within one second each way, which allows for the time
                // between the two clocks.
                Assert.InRange(AppServer.clientData.timeBias, 599000, 601000);
                // A zero offset resets the bias so later tests run without one.
                page.Call("setTime", ServerTime(TimeSpan.Zero));
            }
        }

        [Fact]
        public void SetRandom_IgnoresAnOlderTokenAndAnEmptyOne_AndRandomSignSignsIt()
        {
            using (Page page = new Page())
            {
                // Cleared first so the first token is taken whatever a previous test left.
                AppServer.clientData.randomSessionKey = null;
                // Tokens end in a number: 100 is lower than 200 and is ignored, as is the empty
                // string, while 300 replaces the key.
                page.Call("setRandom", "key1:200");
                page.Call("setRandom", "old:100");
                page.Call("setRandom", "");
                Assert.Equal("key1:200", AppServer.clientData.randomSessionKey);
                page.Call("setRandom", "key2:300");

                // randomSign needs a loaded certificate, so the user logs in with Signer first.
                Keys.LogIn(page);
                Assert.Equal("true", page.Call("randomSign", "").status);
                string requestKey = page.Call("getRandomRequestKey", "").message[0];
                // The request key is Base64 XML carrying the session key, and it must verify as
                // signed.
                Assert.Contains("<RandomSessionKey>key2:300</RandomSessionKey>", Keys.Text(requestKey));
                Assert.Equal(new[] { "true", "true" }, Keys.Verify(page, requestKey).Take(2));
            }
        }

        [Fact]
        public void Properties_SetGetRemove()
        {
            using (Page page = new Page())
            {
                // Setting bidNo again overwrites 1 with 2; an unknown or removed name reads as an
                // empty string.
                page.Call("setProperty", new[] { "" }, Page.Item("bidNo", "1"), Page.Item("name", "机"));
                page.Call("setProperty", new[] { "" }, Page.Item("bidNo", "2"));
                Assert.Equal(new[] { "2", "机", "" }, page.Call("getProperty", new[] { "" }, Page.Item("bidNo"), Page.Item("name"), Page.Item("none")).list.Select(i => i.val));
                page.Call("removeProperty", new[] { "" }, Page.Item("bidNo"));
                Assert.Equal("", page.Call("getProperty", new[] { "" }, Page.Item("bidNo")).list[0].val);
            }
        }

        [Fact]
        public void RequestParameters_AreUrlEncodedAfterTheRandomRequestKey()
        {
            using (Page page = new Page())
            {
                // The key's + / = must come out as %2b %2f %3d, and the value's space and & as +
                // and %26.
                AppServer.clientData.randomRequestKey = "k+/=";
                page.Call("clearRequestParameter", "");
                page.Call("setRequestParameter", new[] { "" }, Page.Item("back", "a b&c"));
                // Without a RequestID the string starts with mtea:eslogin&; adding RequestID drops
                // that prefix and appends the parameter.
                Assert.Equal("mtea:eslogin&RandomRequestKey=k%2b%2f%3d&back=a+b%26c", page.Call("getRequestParameter", "").message[0]);

                page.Call("setRequestParameter", new[] { "" }, Page.Item("RequestID", "9"));
                Assert.Equal("RandomRequestKey=k%2b%2f%3d&back=a+b%26c&RequestID=9", page.Call("getRequestParameter", "").message[0]);

                page.Call("clearRequestParameter", "");
                // Clearing removes the parameters but keeps RandomRequestKey.
                Assert.Equal("mtea:eslogin&RandomRequestKey=k%2b%2f%3d", page.Call("getRequestParameter", "").message[0]);
            }
        }

        [Fact]
        public void FormatNumber_FollowsItsPatterns()
        {
            using (Page page = new Page())
            {
                // Each item is name, value and pattern, and the reply's list keeps their order.
                CallData reply = page.Call("formatNumber", new[] { "" },
                    Page.Item("a", "1234567", "#,##0"),
                    Page.Item("b", "1234.5", "#,##0.00"),
                    Page.Item("c", "0012", "^0000"),
                    Page.Item("d", "100000001", "u"),
                    Page.Item("e", "123456789", "uU"),
                    Page.Item("f", "0", "#,###"),
                    Page.Item("g", "12", "U#"),
                    Page.Item("h", "x", "0"),
                    Page.Item("i", "-1234", "u"),
                    Page.Item("j", "123", "0,000"));
                // For example "0012" with ^0000 loses its leading zeros, u writes 100000001 as
                // 1億1, uU adds 万 and 円, a zero under #,### and 12 under U# give empty strings, and
                // -1234 under u stays as is.
                Assert.Equal(new[] { "1,234,567", "1,234.50", "12", "1億1", "1億2345万6789円", "", "", "0", "-1234", "0,123" }, reply.list.Select(i => i.val));
            }
        }
    }
}
