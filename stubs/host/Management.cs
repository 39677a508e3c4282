// A plain stand-in for System.Management, which Mono does not implement: WMI is Windows's own service.
// It answers the WQL the project asks, for real, from the machine description (Machine.cs):
// SELECT with WHERE (=, <>, LIKE, AND, OR), ASSOCIATORS OF, and GetRelated through association classes,
// whose rows hold references such as "Win32_LogicalDisk.DeviceID='E:'".
using System.Collections;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace System.Management
{
	public sealed class EnumerationOptions
	{
		/// <summary>
		/// This stub stores the timeout, but Get never reads it, so a query here cannot time out,
		/// unlike System.Management, where the timeout bounds the enumeration.
		/// </summary>
		public TimeSpan Timeout { get; set; }
	}

	public sealed class PropertyData
	{
		internal PropertyData(string name, object? value)
		{
			Name = name;
			Value = value;
		}

		public string Name { get; }
		public object? Value { get; }
	}

	public class ManagementBaseObject : IDisposable
	{
		private readonly JsonObject _row;
		private readonly string[]? _selected;

		internal ManagementBaseObject(WmiNamespace scope, string className, JsonObject row, string[]? selected)
		{
			Scope = scope;
			ClassName = className;
			_row = row;
			_selected = selected;
		}

		internal WmiNamespace Scope { get; }
		internal string ClassName { get; }

		/// <summary>Only the selected properties the row has; a property it lacks reads as null.</summary>
		public IEnumerable<PropertyData> Properties =>
			_row.Where(pair => Selected(pair.Key)).Select(pair => new PropertyData(pair.Key, Machine.Value(pair.Value))).ToList();

		/// <summary>
		/// A name left out of the SELECT list gives null in this stub, unlike System.Management,
		/// which throws ManagementException (not found) for a property the object does not carry.
		/// </summary>
		public object? this[string name] => Selected(name) ? Machine.Value(Machine.Find(_row, name)) : null;

		private bool Selected(string name) => _selected == null || _selected.Contains(name, StringComparer.OrdinalIgnoreCase);

		public void Dispose()
		{
		}
	}

	public sealed class ManagementObject : ManagementBaseObject
	{
		internal ManagementObject(WmiNamespace scope, string className, JsonObject row, string[]? selected = null)
			: base(scope, className, row, selected)
		{
		}

		/// <summary>The objects of that class that an association row of this namespace ties to this one.</summary>
		public ManagementObjectCollection GetRelated(string relatedClass) =>
			new(Scope.Associated(reference => reference.Names(this), null, relatedClass));
	}

	public sealed class ManagementObjectCollection : IEnumerable<ManagementObject>, IDisposable
	{
		private readonly List<ManagementObject> _objects;

		internal ManagementObjectCollection(List<ManagementObject> objects) => _objects = objects;

		public int Count => _objects.Count;

		public IEnumerator<ManagementObject> GetEnumerator() => _objects.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

		public void Dispose()
		{
		}
	}

	public sealed class ManagementObjectSearcher : IDisposable
	{
		private static readonly Regex Select = new(@"^\s*SELECT\s+(?<properties>.+?)\s+FROM\s+(?<class>\w+)(\s+WHERE\s+(?<where>.+?))?\s*$",
			RegexOptions.IgnoreCase | RegexOptions.Singleline);
		private static readonly Regex Associators = new(@"^\s*ASSOCIATORS\s+OF\s+\{(?<path>.+)\}\s+WHERE\s+AssocClass\s*=\s*(?<assoc>\w+)\s*$",
			RegexOptions.IgnoreCase | RegexOptions.Singleline);

		private readonly string _scope;
		private readonly string _query;

		public ManagementObjectSearcher(string query) : this(@"root\cimv2", query)
		{
		}

		public ManagementObjectSearcher(string scope, string query)
		{
			_scope = scope;
			_query = query;
		}

		public EnumerationOptions Options { get; } = new();

		public ManagementObjectCollection Get()
		{
			// A namespace or class the machine description lacks gives an empty collection in this
			// stub, unlike System.Management, which throws ManagementException for an invalid
			// namespace or class.
			var scope = new WmiNamespace(Machine.Find(Machine.Read(), _scope) as JsonObject);
			var associators = Associators.Match(_query);
			if (associators.Success)
			{
				var path = Reference.Parse(associators.Groups["path"].Value)
					?? throw new ManagementException("Invalid object path " + associators.Groups["path"].Value);
				return new(scope.Associated(reference => reference.Same(path), associators.Groups["assoc"].Value, null));
			}
			var select = Select.Match(_query);
			if (!select.Success) throw new ManagementException("Invalid query " + _query);
			var properties = select.Groups["properties"].Value.Trim();
			string[]? selected = properties == "*" ? null : properties.Split(',').Select(name => name.Trim()).ToArray();
			var where = select.Groups["where"].Success ? new Condition(select.Groups["where"].Value) : null;
			var className = select.Groups["class"].Value;
			return new(scope.Rows(className).Where(row => where == null || where.Matches(row))
				.Select(row => new ManagementObject(scope, className, row, selected)).ToList());
		}

		public void Dispose()
		{
		}
	}

	public sealed class ManagementException : Exception
	{
		public ManagementException(string message) : base(message)
		{
		}
	}

	/// <summary>One namespace of the machine description: its classes and their rows.</summary>
	internal sealed class WmiNamespace
	{
		private readonly JsonObject? _classes;

		public WmiNamespace(JsonObject? classes) => _classes = classes;

		public IEnumerable<JsonObject> Rows(string className) =>
			(Machine.Find(_classes, className) as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>();

		/// <summary>
		/// The other ends of every association row (of one class, or of any) that has an end this test
		/// accepts, kept when they are of the wanted class (or any).
		/// </summary>
		public List<ManagementObject> Associated(Func<Reference, bool> isThisEnd, string? assocClass, string? resultClass)
		{
			var found = new List<ManagementObject>();
			var classes = assocClass != null ? [assocClass] : _classes?.Select(pair => pair.Key).ToList() ?? new List<string>();
			foreach (var association in classes)
			{
				foreach (var row in Rows(association))
				{
					var ends = row.Select(pair => pair.Value is JsonValue value && value.TryGetValue(out string? text) ? Reference.Parse(text) : null)
						.OfType<Reference>().ToList();
					if (ends.Count < 2 || !ends.Any(isThisEnd)) continue;
					foreach (var other in ends.Where(end => !isThisEnd(end)))
					{
						if (resultClass != null && !string.Equals(other.ClassName, resultClass, StringComparison.OrdinalIgnoreCase)) continue;
						found.AddRange(Rows(other.ClassName).Where(other.Names).Select(target => new ManagementObject(this, other.ClassName, target)));
					}
				}
			}
			return found;
		}
	}

	/// <summary>An object path: Class.Key='value' names the rows of Class whose Key has that value.</summary>
	internal sealed class Reference
	{
		private static readonly Regex Path = new(@"^\s*(?<class>\w+)\.(?<key>\w+)\s*=\s*(?<value>'(\\.|[^'\\])*'|""(\\.|[^""\\])*"")\s*$");

		private Reference(string className, string key, string value)
		{
			ClassName = className;
			Key = key;
			Value = value;
		}

		public string ClassName { get; }
		public string Key { get; }
		public string Value { get; }

		public static Reference? Parse(string? text)
		{
			var match = Path.Match(text ?? "");
			if (!match.Success) return null;
			return new Reference(match.Groups["class"].Value, match.Groups["key"].Value, Condition.Unquote(match.Groups["value"].Value));
		}

		public bool Same(Reference other) =>
			string.Equals(ClassName, other.ClassName, StringComparison.OrdinalIgnoreCase)
			&& string.Equals(Key, other.Key, StringComparison.OrdinalIgnoreCase)
			&& string.Equals(Value, other.Value, StringComparison.OrdinalIgnoreCase);

		public bool Names(JsonObject row) =>
			string.Equals(Machine.Value(Machine.Find(row, Key))?.ToString(), Value, StringComparison.OrdinalIgnoreCase);

		public bool Names(ManagementBaseObject item) =>
			string.Equals(item.ClassName, ClassName, StringComparison.OrdinalIgnoreCase)
			&& string.Equals(item[Key]?.ToString(), Value, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>A WHERE clause: comparisons with =, &lt;&gt; and LIKE, joined by AND and OR (AND binds first).</summary>
	internal sealed class Condition
	{
		private static readonly Regex Token = new(@"\s*('(\\.|[^'\\])*'|""(\\.|[^""\\])*""|<>|!=|=|-?\d+(\.\d+)?|\w+)", RegexOptions.Singleline);

		// Each alternative is a list of comparisons that must all hold.
		private readonly List<List<(string Property, string Operator, object Literal)>> _any = new() { new() };

		public Condition(string text)
		{
			var tokens = new List<string>();
			var at = 0;
			while (at < text.Length && text.Substring(at).Trim() != "")
			{
				var match = Token.Match(text, at);
				if (!match.Success || match.Index != at) throw new ManagementException("Invalid query condition " + text);
				tokens.Add(match.Groups[1].Value);
				at += match.Length;
			}
			for (var i = 0; i < tokens.Count; i += 4)
			{
				if (i + 2 >= tokens.Count) throw new ManagementException("Invalid query condition " + text);
				_any[_any.Count - 1].Add((tokens[i], tokens[i + 1].ToUpperInvariant(), Literal(tokens[i + 2])));
				if (i + 3 >= tokens.Count) break;
				var joint = tokens[i + 3].ToUpperInvariant();
				if (joint == "OR") _any.Add(new());
				else if (joint != "AND") throw new ManagementException("Invalid query condition " + text);
			}
		}

		public bool Matches(JsonObject row) =>
			_any.Any(all => all.All(test => Compare(Machine.Value(Machine.Find(row, test.Property)), test.Operator, test.Literal)));

		private static object Literal(string token)
		{
			if (token.StartsWith("'") || token.StartsWith("\"")) return Unquote(token);
			if (token.Equals("TRUE", StringComparison.OrdinalIgnoreCase)) return true;
			if (token.Equals("FALSE", StringComparison.OrdinalIgnoreCase)) return false;
			if (long.TryParse(token, out var whole)) return whole;
			return double.Parse(token, Globalization.CultureInfo.InvariantCulture);
		}

		/// <summary>WQL escapes with a backslash: a doubled backslash is one backslash.</summary>
		public static string Unquote(string quoted)
		{
			var text = new StringBuilder();
			for (var i = 1; i < quoted.Length - 1; i++)
			{
				if (quoted[i] == '\\' && i + 1 < quoted.Length - 1) i++;
				text.Append(quoted[i]);
			}
			return text.ToString();
		}

		// A property that has no value satisfies no comparison.
		private static bool Compare(object? value, string op, object literal)
		{
			if (value == null) return false;
			if (op == "LIKE") return Like(value.ToString() ?? "", (string)literal);
			bool equal;
			if (literal is bool flag) equal = (value is bool b ? b : value is string s ? s.Equals(flag.ToString(), StringComparison.OrdinalIgnoreCase) : Convert.ToDouble(value) != 0) == flag;
			else if (literal is string text) equal = string.Equals(value.ToString(), text, StringComparison.OrdinalIgnoreCase);
			else equal = double.TryParse(Convert.ToString(value, Globalization.CultureInfo.InvariantCulture), Globalization.NumberStyles.Float,
				Globalization.CultureInfo.InvariantCulture, out var number) && number == Convert.ToDouble(literal);
			return op == "=" ? equal : !equal;
		}

		// % is any run of characters and _ any one character.
		private static bool Like(string value, string pattern)
		{
			var regex = "^" + string.Concat(pattern.Select(c => c == '%' ? ".*" : c == '_' ? "." : Regex.Escape(c.ToString()))) + "$";
			return Regex.IsMatch(value, regex, RegexOptions.IgnoreCase | RegexOptions.Singleline);
		}
	}
}
