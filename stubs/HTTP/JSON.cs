// Replacement for the HTTP client library's JSON class, written from its callers in GameLogic.cs: objects
// are Hashtables, arrays ArrayLists, whole numbers ints; System.Text.Json parses and writes.
using System.Collections;
using System.Linq;
using System.Text.Json;

namespace HTTP {

  public static class JSON {

    public static string JsonEncode(object json) {
      return JsonSerializer.Serialize(json);
    }

    // Null when the text is not JSON.
    public static object JsonDecode(string json) {
      bool success = false;
      return JsonDecode(json, ref success);
    }

    public static object JsonDecode(string json, ref bool success) {
      try {
        using(JsonDocument document = JsonDocument.Parse(json)) {
          object value = Value(document.RootElement);
          success = true;
          return value;
        }
      } catch(JsonException) {
        success = false;
        return null;
      }
    }

    static object Value(JsonElement element) {
      switch(element.ValueKind) {
        case JsonValueKind.Object:
          Hashtable table = new Hashtable();
          foreach(JsonProperty property in element.EnumerateObject()) table[property.Name] = Value(property.Value);
          return table;
        case JsonValueKind.Array:
          return new ArrayList(element.EnumerateArray().Select(Value).ToArray());
        case JsonValueKind.String:
          return element.GetString();
        case JsonValueKind.Number:
          return element.TryGetInt32(out int whole) ? (object)whole : element.GetDouble();
        case JsonValueKind.True:
        case JsonValueKind.False:
          return element.GetBoolean();
        default:
          return null;
      }
    }
  }
}
