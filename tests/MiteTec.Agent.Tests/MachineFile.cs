namespace MiteTec.Agent.Tests;

/// <summary>
/// A machine description for the WMI and event log stand-ins, named by WMI_MACHINE while the test runs.
/// The variable is process-wide, so every test that writes one is in the "machine" collection.
/// </summary>
public sealed class MachineFile : IDisposable
{
	private readonly string _file = Path.Combine(Path.GetTempPath(), "mitetec_machine_" + Guid.NewGuid().ToString("N") + ".json");

	public MachineFile(JsonObject machine)
	{
		Write(machine);
		Environment.SetEnvironmentVariable("WMI_MACHINE", _file);
	}

	/// <summary>Replaced whole, so a check reading it meanwhile sees the old machine or the new one.</summary>
	public void Write(JsonObject machine)
	{
		File.WriteAllText(_file + ".new", machine.ToJsonString());
		if (File.Exists(_file)) File.Replace(_file + ".new", _file, null);
		else File.Move(_file + ".new", _file);
	}

	/// <summary>A machine of copies of the classes given for each namespace, and of its event logs.</summary>
	public static JsonObject Of(JsonObject? cimv2 = null, JsonObject? wmi = null, JsonObject? storage = null, JsonObject? events = null) => new()
	{
		["root\\cimv2"] = cimv2?.DeepClone() ?? new JsonObject(),
		["root\\wmi"] = wmi?.DeepClone() ?? new JsonObject(),
		["root\\Microsoft\\Windows\\Storage"] = storage?.DeepClone() ?? new JsonObject(),
		["events"] = events?.DeepClone() ?? new JsonObject(),
	};

	public static JsonArray Rows(params JsonObject[] rows) => new(rows);

	public void Dispose()
	{
		Environment.SetEnvironmentVariable("WMI_MACHINE", null);
		File.Delete(_file);
	}
}

[CollectionDefinition("machine", DisableParallelization = true)]
public class MachineCollection
{
}
