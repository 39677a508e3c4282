/*
 * Runs WMI queries and reads their results without throwing. Query turns each returned object into
 * a case-insensitive dictionary of property name to value, and First keeps only the first row. The
 * extension readers Text, Number, Bool and Has return a default ("", 0 or false) for a null row, a
 * missing name or a null value.
 */
using System.Management;

namespace MiteTec.Agent.Hardware;

public static class Wmi {
    /// Rows of a query as dictionaries. A query that fails or finds
    /// nothing yields an empty list, never exceptions.
    public static List<Dictionary<string, object?>> Query(string query, string scope = @"root\cimv2") {
        var rows = new List<Dictionary<string, object?>>();
        try {
            using var searcher = new ManagementObjectSearcher(scope, query);
            // Each query gives up after 20 seconds; a timeout or any other failure ends in the
            // catch below, which returns the rows read so far.
            searcher.Options.Timeout = TimeSpan.FromSeconds(20);
            foreach (ManagementBaseObject obj in searcher.Get()) {
                var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                foreach (PropertyData p in obj.Properties)
                    row[p.Name] = p.Value;
                rows.Add(row);
            }
        } catch (Exception) {
            // WMI class missing or service unavailable: the list stays as it is
        }
        return rows;
    }

    public static Dictionary<string, object?>? First(string query, string scope = @"root\cimv2") {
        var rows = Query(query, scope);
        // The whole query still runs; only the first row is kept, or null when there are none.
        return rows.Count > 0 ? rows[0] : null;
    }

    // ---- reading of values returned by WMI ----

    public static string Text(this Dictionary<string, object?> row, string name) {
        if (row == null || !row.TryGetValue(name, out object? v) || v == null)
            return "";
        // Array values are joined after dropping nulls and trimming, e.g. {" a ", null, "b"} gives
        // "a, b".
        if (v is Array arr) {
            var parts = new List<string>();
            foreach (object? item in arr)
                if (item != null)
                    parts.Add(item.ToString()!.Trim());
            return string.Join(", ", parts);
        }
        return v.ToString()!.Trim();
    }

    public static long Number(this Dictionary<string, object?> row, string name) {
        if (row == null || !row.TryGetValue(name, out object? v) || v == null)
            return 0;
        try {
            // WMI returns UInt64 values as ulong and some numbers as strings
            if (v is ulong u)
                return u > long.MaxValue ? long.MaxValue : (long)u;
            if (v is string s)
                return long.TryParse(s.Trim(), out long num) ? num : 0;
            return Convert.ToInt64(v);
        } catch (Exception) {
            return 0;
        }
    }

    public static bool Bool(this Dictionary<string, object?> row, string name) {
        if (row == null || !row.TryGetValue(name, out object? v) || v == null)
            return false;
        try {
            // Convert.ToBoolean accepts bools, numbers (non-zero gives true) and the strings
            // "True" and "False"; any value it rejects gives false.
            return Convert.ToBoolean(v);
        } catch (Exception) {
            return false;
        }
    }

    public static bool Has(this Dictionary<string, object?> row, string name)
        => row != null && row.TryGetValue(name, out object? v) && v != null;
}
