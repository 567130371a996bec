using System;
using System.Collections.Generic;
using Cydatra.Core;
using Xunit;

namespace Cydatra.Tests
{
    public class JsonTests
    {
        [Fact]
        public void RoundTripKeepsNestedValues()
        {
            // Covers nesting, empty containers, a negative exponent, an integer beyond int range
            // and every escape, including a surrogate pair.
            const string source = "{\"plan\":{\"codes\":[\"m1\",\"y1\"],\"price\":199,\"ratio\":-2.5e-3,"
                + "\"auto\":true,\"trial\":false,\"note\":null},\"rows\":[[],{},[1,[2,[3]]]],"
                + "\"fetchedAtMs\":1700000000123,\"text\":\"q\\\"b\\\\s\\/n\\n\\t\\u0001 \\u00e9 \\ud83d\\ude00\"}";

            Dictionary<string, object> first = Json.ParseObject(source);
            string written = Json.Serialize(first);
            Dictionary<string, object> second = Json.ParseObject(written);

            // Output must be stable: writing the reparsed tree gives the same text.
            Assert.Equal(written, Json.Serialize(second));
            Dictionary<string, object> plan = Json.GetObject(second, "plan");
            Assert.Equal(199, Json.GetInt(plan, "price", 0));
            Assert.Equal(-0.0025, Json.GetNullableDouble(plan, "ratio"));
            Assert.True(Json.GetBool(plan, "auto", false));
            Assert.False(Json.GetNullableBool(plan, "trial").Value);
            Assert.Null(Json.GetString(plan, "note"));
            Assert.Equal(new object[] { "m1", "y1" }, (List<object>)plan["codes"]);
            // 1700000000123 exceeds int.MaxValue, so it must stay a long and be written back
            // without an exponent.
            Assert.Equal(1700000000123L, Json.GetNullableLong(second, "fetchedAtMs"));
            Assert.Equal("1700000000123", Json.GetScalarString(second, "fetchedAtMs"));
            Assert.Equal("q\"b\\s/n\n\t\u0001 \u00e9 \U0001F600", Json.GetString(second, "text"));
            // A null object yields the default instead of throwing.
            Assert.Equal(7, Json.GetInt(null, "price", 7));
        }

        /// <summary>
        /// Each case breaks one rule: a trailing comma, trailing text, a duplicate key, a leading
        /// zero, a bare decimal point, an out-of-range number, a bad escape, a raw line break in a
        /// string, a truncated literal.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("{\"a\":1,}")]
        [InlineData("[1,]")]
        [InlineData("{\"a\":1} x")]
        [InlineData("{\"a\":1,\"a\":2}")]
        [InlineData("01")]
        [InlineData("1.")]
        [InlineData("1e999")]
        [InlineData("\"\\x\"")]
        [InlineData("\"\\u12G4\"")]
        [InlineData("\"line\nbreak\"")]
        [InlineData("tru")]
        public void MalformedTextIsRejected(string text)
        {
            Assert.Throws<FormatException>(() => Json.Parse(text));
        }

        [Fact]
        public void NonObjectAndTooDeepAreRejected()
        {
            Assert.Throws<FormatException>(() => Json.ParseObject("[1,2]"));
            // 500 levels of nesting are past the depth limit and must fail with FormatException.
            Assert.Throws<FormatException>(() => Json.Parse(new string('[', 500) + new string(']', 500)));
        }
    }
}
