/*
 * Covers the agent's small tools: JSON parsing with a nesting limit and exact re-serialization,
 * key lookup in trail strings and connection strings, and quantile estimates from a stream of
 * values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using JalveRel.Tool;
using Xunit;

namespace JalveRel.Tests
{
    public class ToolTests : AgentHome
    {
        [Fact]
        public void JsonRoundTripKeepsOrderTypesAndEscapes()
        {
            // The text mixes escapes, a number too big for int, a double, true and null inside an
            // object, and it must come back unchanged after parsing and writing.
            string text = "{\"name\":\"a\\\"b\\\\c\\n\\u0001/d\",\"parent\":\"WebAction/x\",\"n\":[1,4294967296,2.5,true,null]}";
            var obj = (IDictionary<string, object>)JsonDeserializer.Deserialize(text, 3);
            Assert.Equal("a\"b\\c\n\u0001/d", obj["name"]);
            IList list = (IList)obj["n"];
            // Numbers get the smallest fitting type: 1 is int, 4294967296 exceeds int and is long,
            // and 2.5 is double.
            Assert.IsType<int>(list[0]);
            Assert.IsType<long>(list[1]);
            Assert.IsType<double>(list[2]);
            Assert.Equal(true, list[3]);
            Assert.Null(list[4]);
            Assert.Equal(text, JsonSerialize.From(obj));
            Assert.Equal("{\"name\":\"Database MySQL/h:1%2Fdb/SELECT\",\"parent\":\"WebAction/URI/a\"}",
                JsonSerialize.From((IDictionary<string, object>)JsonDeserializer.Deserialize("{ \"name\" : \"Database MySQL/h:1%2Fdb/SELECT\", \"parent\":\"WebAction/URI/a\" }", 2)));
            Assert.Equal(string.Empty, JsonSerialize.From((string)null));
        }

        [Theory]
        [InlineData("[1,2")]
        [InlineData("{\"a\":1} x")]
        [InlineData("[[[1]]]")]
        [InlineData("{'a':1}")]
        public void JsonRejectsBadOrTooDeepText(string text)
        {
            // The second argument is a nesting limit: [[[1]]] has three levels and fails at 2; the
            // other cases are truncated text, trailing text and single quotes.
            Assert.ThrowsAny<Exception>(() => JsonDeserializer.Deserialize(text, 2));
        }

        [Fact]
        public void JsonStackTraceIsAnArrayOfFrames()
        {
            var frames = (IList)JsonDeserializer.Deserialize(JsonSerialize.From(new System.Diagnostics.StackTrace(true)), 2);
            // The first frame is the innermost one, which is this test method.
            Assert.Contains("JsonStackTraceIsAnArrayOfFrames", (string)frames[0]);
        }

        [Fact]
        public void GetParamReadsTrailsAndConnectionStrings()
        {
            string trail = "7#app1;c=1;x=abc123;e=ext;s=1700000000000;f=1";
            // Starting the key with ; matches only a whole key that follows a separator.
            Assert.Equal("abc123", Strings.GetParam(trail, ";x", ';'));
            Assert.Equal("1700000000000", Strings.GetParam(trail, ";s", ';'));
            Assert.Null(Strings.GetParam(trail, ";r", ';'));
            Assert.Null(Strings.GetParam(null, ";x", ';'));

            string conn = "server=db1;hostname=db2;port = 3307;database=shop";
            Assert.Equal("db1", Strings.GetParam(conn, "server", ';'));
            Assert.Equal("db2", Strings.GetParam(conn, "hostname", ';'));
            // host does not match hostname, because only a whole key counts; as port shows, spaces
            // around = are trimmed.
            Assert.Null(Strings.GetParam(conn, "host", ';'));
            Assert.Equal("3307", Strings.GetParam(conn, "port", ';'));
            string tns = "data source=(description=(address=(protocol=tcp)(host=ora1)(port=1522))(connect_data=(SERVICE_NAME=orcl)))";
            // With ) as the terminator, values inside a parenthesized TNS descriptor can be read.
            Assert.Equal("ora1", Strings.GetParam(tns, "host", ')'));
            Assert.Equal("orcl", Strings.GetParam(tns, "SERVICE_NAME", ')'));
        }

        [Fact]
        public void QuartileP2EstimatesAKnownSeries()
        {
            var qp = new QuartileP2(new[] { 0.5, 0.9, 0.99 });
            // 1..10000 in a fixed shuffled order.
            for (long i = 0, v = 1; i < 10000; i++)
            {
                // 10007 is prime and v starts at 1, so v never becomes 0 and stays between 1 and
                // 10006, which is why the last range goes up to 10007.
                v = v * 7919 % 10007;
                qp.Add(v);
            }
            Assert.InRange(qp.Estimate(0), 4800, 5200);
            Assert.InRange(qp.Estimate(1), 8800, 9200);
            Assert.InRange(qp.Estimate(2), 9800, 10007);
            StringBuilder sb = new StringBuilder();
            qp.ToJson(sb);
            // Read at depth 1, the JSON must be a flat array with one value per requested
            // quantile.
            Assert.Equal(3, ((IList)JsonDeserializer.Deserialize(sb.ToString(), 1)).Count);

            var few = new QuartileP2(new[] { 0.5 });
            few.Add(30);
            few.Add(10);
            few.Add(20);
            // With three samples, the median estimate is the middle value, 20.
            Assert.Equal(20, few.Estimate(0));
        }
    }
}
