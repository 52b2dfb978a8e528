using System;
using System.Globalization;
using System.IO;
using Newtonsoft.Json.Linq;

namespace DalvaTra {
  /// <summary>
  /// Conversions between plain values and JSON tokens, and the atomic file write.
  /// </summary>
  public static class Values {
    /// <summary>
    /// A token stays as it is; null and non-finite numbers become a JSON null.
    /// </summary>
    public static JToken T(object value) {
      if (value is JToken) return (JToken)value;
      if (value == null || value is double && !Finite((double)value) || value is float && !Finite((float)value)) return JValue.CreateNull();
      return JToken.FromObject(value);
    }
    /// <summary>
    /// A finite number from a number token or from text that parses as an invariant number; else
    /// null.
    /// </summary>
    public static double? N(JToken value) {
      if (value == null) return null;
      double result;
      if (value.Type == JTokenType.Integer || value.Type == JTokenType.Float) result = Convert.ToDouble(((JValue)value).Value, CultureInfo.InvariantCulture);
      else if (value.Type != JTokenType.String || !double.TryParse((string)value, NumberStyles.Float, CultureInfo.InvariantCulture, out result)) return null;
      return Finite(result) ? result : (double?)null;
    }
    public static double Num(JToken value, double fallback) { return N(value) ?? fallback; }
    public static bool B(JToken value) { return value != null && value.Type == JTokenType.Boolean && (bool)value; }
    public static string S(JToken value) {
      if (value == null || value.Type == JTokenType.Null) return "";
      JValue plain = value as JValue;
      return plain != null ? Convert.ToString(plain.Value, CultureInfo.InvariantCulture) : value.ToString(Newtonsoft.Json.Formatting.None);
    }
    /// <summary>
    /// Writes through a temporary file beside the target, so a reader never sees a partial file.
    /// </summary>
    public static void Atomic(string path, string text) {
      string temp = path + ".tmp";
      File.WriteAllText(temp, text);
      if (File.Exists(path)) File.Replace(temp, path, null);
      else File.Move(temp, path);
    }
    static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
  }
}
