// Stands in for Environment.ProcessPath, which .NET Framework lacks. Under Mono the process is the mono
// binary, so the answer is the program's own file: the updater renames this path and starts it again.
using System.Reflection;

namespace System;

internal static class ProcessPathShim
{
	extension(Environment)
	{
		public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
	}
}
