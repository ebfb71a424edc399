// Replacement for the SimpleJSON script: the members that UpdateHandler calls, with the parsing
// handed on to System.Text.Json.
using System.Text.Json;

namespace SimpleJSON
{
    public static class JSON
    {
        public static JSONNode Parse(string aJSON)
        {
            using (JsonDocument document = JsonDocument.Parse(aJSON))
                return new JSONNode(document.RootElement.Clone());
        }
    }

    /// <summary>
    /// A missing key or index gives an empty node: Value "", Count 0.
    /// </summary>
    public class JSONNode
    {
        readonly JsonElement element;

        internal JSONNode(JsonElement element)
        {
            this.element = element;
        }

        public JSONNode this[string aKey]
        {
            get
            {
                JsonElement child;
                return new JSONNode(element.ValueKind == JsonValueKind.Object && element.TryGetProperty(aKey, out child) ? child : default(JsonElement));
            }
        }

        public JSONNode this[int aIndex]
        {
            get { return new JSONNode(aIndex >= 0 && aIndex < Count ? element[aIndex] : default(JsonElement)); }
        }

        public int Count
        {
            get { return element.ValueKind == JsonValueKind.Array ? element.GetArrayLength() : 0; }
        }

        public string Value
        {
            get
            {
                if (element.ValueKind == JsonValueKind.String)
                    return element.GetString();
                if (element.ValueKind == JsonValueKind.Number)
                    return element.GetRawText();
                return string.Empty;
            }
        }

        public override string ToString()
        {
            return element.ValueKind == JsonValueKind.Undefined ? string.Empty : element.GetRawText();
        }
    }
}
