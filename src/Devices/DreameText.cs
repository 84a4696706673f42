using System;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices {

    /// <summary>
    /// Reads JSON values leniently.
    /// </summary>
    public static class DreameText {

        /// <summary>
        /// The token's text, culture-invariant; empty for null, missing or JSON null.
        /// </summary>
        public static string str(JToken b) {
            if (b == null || b.Type == JTokenType.Null || b.Type == JTokenType.Undefined) {
                return string.Empty;
            }
            if (b is JValue v) {
                return Convert.ToString(v.Value, CultureInfo.InvariantCulture) ?? string.Empty;
            }
            return b.ToString(Formatting.None);
        }

        /// <summary>
        /// The token's integer value: numbers and numeric strings truncated toward
        /// zero, booleans 0/1; null when it has none.
        /// </summary>
        public static int? num(JToken b) {
            if (b?.Type == JTokenType.Boolean) {
                return (bool)b ? 1 : 0;
            }
            double d;
            if (!double.TryParse(str(b), NumberStyles.Float, CultureInfo.InvariantCulture, out d) || !(d > int.MinValue - 1.0 && d < int.MaxValue + 1.0)) {
                return null;
            }
            return (int)d;
        }
    }
}
