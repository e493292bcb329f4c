/*
 * Builds JSON text by hand so each run-file line can be assembled as a string. Strings are
 * escaped, floats are forced finite and culture-independent, and vectors, string arrays and
 * dictionaries are composed from those two helpers.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.CameraSim;

internal static class Json {
    public static string Quote(string value) {
        if (string.IsNullOrEmpty(value)) {
            return "\"\"";
        }

        var sb = new StringBuilder(value.Length + 2);
        sb.Append('"');
        foreach (var c in value) {
            switch (c) {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < 32) {
                        sb.Append("\\u").Append(((int) c).ToString("x4", CultureInfo.InvariantCulture));
                    } else {
                        sb.Append(c);
                    }
                    break;
            }
        }
        sb.Append('"');
        return sb.ToString();
    }

    /// <summary>
    /// NaN and infinities become 0 because JSON has no literal for them. The "R" format with
    /// invariant culture round-trips the value and always uses a dot as the decimal separator.
    /// </summary>
    public static string Number(float value) {
        if (float.IsNaN(value) || float.IsInfinity(value)) {
            return "0";
        }
        return value.ToString("R", CultureInfo.InvariantCulture);
    }

    public static string Vector(Vector2 value) {
        return $"[{Number(value.X)},{Number(value.Y)}]";
    }

    /// <summary>
    /// Elements keep the order in which the input enumerates them.
    /// </summary>
    public static string StringArray(IEnumerable<string> values) {
        return "[" + string.Join(",", values.Select(Quote)) + "]";
    }

    public static string IntDictionary(Dictionary<string, int> values) {
        return "{" + string.Join(",", values.Select(pair =>
            Quote(pair.Key) + ":" + pair.Value.ToString(CultureInfo.InvariantCulture))) + "}";
    }

    public static string FloatDictionary(Dictionary<string, float> values) {
        return "{" + string.Join(",", values.Select(pair =>
            Quote(pair.Key) + ":" + Number(pair.Value))) + "}";
    }
}
