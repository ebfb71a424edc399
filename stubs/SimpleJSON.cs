// Replacement for the SimpleJSON script: what UpdateHandler calls, parsed by System.Text.Json.
using System.Text.Json;

namespace SimpleJSON {
	public static class JSON {
		public static JSONNode Parse(string aJSON) {
			using (JsonDocument document = JsonDocument.Parse(aJSON))
				return new JSONNode(document.RootElement.Clone());
		}
	}

	// A missing key gives an empty node: Value "", Count 0.
	public class JSONNode {
		readonly JsonElement element;

		internal JSONNode(JsonElement element) {
			this.element = element;
		}

		public JSONNode this[string aKey] => new(element.ValueKind == JsonValueKind.Object && element.TryGetProperty(aKey, out JsonElement child) ? child : default);
		public JSONNode this[int aIndex] => new(element[aIndex]);
		public int Count => element.ValueKind == JsonValueKind.Array ? element.GetArrayLength() : 0;
		public string Value => element.ValueKind == JsonValueKind.String ? element.GetString() : element.ValueKind == JsonValueKind.Number ? element.GetRawText() : string.Empty;

		public override string ToString() => element.GetRawText();
	}
}
