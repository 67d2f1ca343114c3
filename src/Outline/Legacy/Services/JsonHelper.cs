/*
 * Parses server JSON with JavaScriptSerializer under a length cap and a nesting depth of 100, and
 * provides lenient readers that turn the loosely typed parse result into maps, lists, strings,
 * numbers and flags. Deserialize and DeserializeCoreFrame differ only in the cap they pass to
 * DeserializeBounded, which rejects blank or oversized input and reports parse failures as
 * FormatException. The readers never throw on unexpected shapes: ObjectMap and ObjectList return
 * null, and the scalar readers fall back to empty, zero or false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace Outline.Legacy.Services
{
    public static class JsonHelper
    {
        /// <summary>
        /// Maximum accepted body size for ordinary OAuth and Server Management responses.
        /// </summary>
        public const int MaximumJsonLength = 1024 * 1024;

        /// <summary>
        /// Upper bound for the protected management-core envelope. A valid request or subscription
        /// response may be longer than an ordinary Outline access-key response.
        /// </summary>
        internal const int MaximumCoreFrameJsonLength = 32 * 1024 * 1024;

        public static string Serialize(object value)
        {
            // Uses the ordinary MaximumJsonLength as its MaxJsonLength, so serializing to a larger
            // result fails inside JavaScriptSerializer.
            return NewSerializer().Serialize(value);
        }

        public static object Deserialize(string json)
        {
            return DeserializeBounded(json, MaximumJsonLength);
        }

        internal static object DeserializeCoreFrame(string json)
        {
            return DeserializeBounded(json, MaximumCoreFrameJsonLength);
        }

        private static object DeserializeBounded(string json, int maximumJsonLength)
        {
            // The length is counted in characters before parsing, so oversized input is rejected
            // without being parsed, and callers see the same FormatException for blank, oversized
            // and malformed input.
            if (string.IsNullOrWhiteSpace(json) || json.Length > maximumJsonLength)
                throw new FormatException("服务器返回的数据格式不正确。");
            try
            {
                return NewSerializer(maximumJsonLength).DeserializeObject(json);
            }
            catch (ArgumentException exception)
            {
                // Only ArgumentException is wrapped here; any other exception type from the
                // serializer propagates unchanged.
                throw new FormatException("服务器返回的数据格式不正确。", exception);
            }
        }

        public static IDictionary<string, object> ObjectMap(object value)
        {
            // DeserializeObject yields Dictionary<string, object> for JSON objects and object[]
            // for arrays, which implements IList, so ObjectList also matches arrays.
            return value as IDictionary<string, object>;
        }

        public static IList ObjectList(object value)
        {
            return value as IList;
        }

        public static string StringValue(object value)
        {
            // Null becomes an empty string and surrounding whitespace is trimmed, so callers can
            // treat an empty result as missing.
            return value == null ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
        }

        public static int IntValue(object value)
        {
            int result;
            // The value goes through invariant text, so a boxed 42 and the string "42" both give
            // 42, while "3.5" or anything outside int range gives 0, which looks the same as a
            // real zero.
            if (value == null
                || !int.TryParse(
                    Convert.ToString(value, CultureInfo.InvariantCulture),
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out result))
            {
                return 0;
            }
            return result;
        }

        public static long LongValue(object value)
        {
            long result;
            // Same rules as IntValue but with a wider range, so 3000000000 parses here while
            // IntValue returns 0 for it.
            if (value == null
                || !long.TryParse(
                    Convert.ToString(value, CultureInfo.InvariantCulture),
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out result))
            {
                return 0L;
            }
            return result;
        }

        public static bool BoolValue(object value)
        {
            if (value is bool)
                return (bool)value;
            // For non-bool values, " Yes " becomes "yes" and returns true, while null, "0", "no"
            // or any unrecognised text returns false.
            var text = StringValue(value).ToLowerInvariant();
            return text == "1" || text == "true" || text == "yes" || text == "on";
        }

        private static JavaScriptSerializer NewSerializer()
        {
            return NewSerializer(MaximumJsonLength);
        }

        private static JavaScriptSerializer NewSerializer(int maximumJsonLength)
        {
            // A nesting depth beyond 100 makes the serializer fail instead of recursing further.
            return new JavaScriptSerializer
            {
                MaxJsonLength = maximumJsonLength,
                RecursionLimit = 100
            };
        }
    }
}
