/*
 * Extension helpers on string: one turns JSON text into a typed object using camelCase names and
 * signals failure through its return value, and one Base64-encodes text as UTF-8.
 */
using System;
using System.Text;
using System.Text.Json;

namespace MelleVo.Proctoring.Extensions;

public static class StringExtensions
{
    /// <summary>
    /// Any exception, such as malformed JSON, a type mismatch or null text, gives false with obj
    /// set to default. The JSON literal null still returns true with obj null, so callers should
    /// check obj as well.
    /// </summary>
    public static bool TryParseAsJson<T>(this string text, out T obj)
    {
        try
        {
            obj = JsonSerializer.Deserialize<T>(text, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
            return true;
        }
        catch
        {
            obj = default;
            return false;
        }
    }

    public static string ToBase64(this string text)
    {
        // Example: "hi" becomes the UTF-8 bytes 0x68 0x69, and those become "aGk=".
        var textBytes = Encoding.UTF8.GetBytes(text);

        return Convert.ToBase64String(textBytes);
    }
}
