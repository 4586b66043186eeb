/*
 * Small helpers: JSON parsing and reading a token as text, bytes as hex, and HMAC-SHA1.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Support
{
  public static class SOLNOTECJson
  {
    /// <summary>The parsed value, or null when the text is empty or not JSON.</summary>
    public static JToken parse(string value)
    {
      if (string.IsNullOrWhiteSpace(value)) return null;
      try { return JToken.Parse(value); }
      catch (JsonException) { return null; }
    }

    /// <summary>A token as text: a string or number as is, true/false in lower case; defaultValue when null or empty, trimmed when trim is set.</summary>
    public static string text(JToken token, string defaultValue, bool trim)
    {
      if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined) return defaultValue;
      var value = token.Type == JTokenType.Boolean ? ((bool)token ? "true" : "false")
        : token is JValue plain ? Convert.ToString(plain.Value, System.Globalization.CultureInfo.InvariantCulture) : token.ToString(Formatting.None);
      if (trim) value = (value ?? string.Empty).Trim();
      return string.IsNullOrEmpty(value) ? defaultValue : value;
    }
  }

  public static class SOLNOTECCopy
  {
    public static string ToHex(byte[] bytes, bool upper, string separator)
    {
      var builder = new StringBuilder();
      for (var i = 0; i < bytes.Length; ++i)
      {
        if (i > 0) builder.Append(separator);
        builder.Append(bytes[i].ToString(upper ? "X2" : "x2"));
      }
      return builder.ToString();
    }
  }

  public static class CPLLCSHA1
  {
    public static byte[] hmac(byte[] key, byte[] data)
    {
      using (var h = new HMACSHA1(key)) return h.ComputeHash(data);
    }
  }
}
