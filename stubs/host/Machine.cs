// Part of the WMI and event log stand-ins: the machine they answer for, described in a JSON file named by
// the WMI_MACHINE environment variable (stubs/machine.json is one laptop). The file is read again at each
// query, so a change shows in the next answer. Without it, WMI answers nothing and no event log can be read.
using System.Text.Json.Nodes;

namespace System.Management;

internal static class Machine
{
	public static JsonObject? Read()
	{
		var path = Environment.GetEnvironmentVariable("WMI_MACHINE");
		if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
		return JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
	}

	/// <summary>Namespaces, classes and logs are named without regard to case.</summary>
	public static JsonNode? Find(JsonObject? parent, string name) =>
		parent?.FirstOrDefault(pair => string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase)).Value;

	/// <summary>
	/// A value as WMI types it: text, whole numbers as long, fractions as double, booleans, arrays of whole
	/// numbers as ushort[] (uint16[]), other arrays as string[].
	/// </summary>
	public static object? Value(JsonNode? node)
	{
		switch (node)
		{
			case null:
				return null;
			case JsonArray array:
				if (array.All(item => item is JsonValue value && value.TryGetValue(out long _)))
					return array.Select(item => (ushort)item!.GetValue<long>()).ToArray();
				return array.Select(item => item is JsonValue text && text.TryGetValue(out string? s) ? s : item?.ToJsonString()).ToArray();
			case JsonValue value:
				if (value.TryGetValue(out string? s2)) return s2;
				if (value.TryGetValue(out bool b)) return b;
				if (value.TryGetValue(out long l)) return l;
				return value.GetValue<double>();
			default:
				return node.ToJsonString();
		}
	}
}
