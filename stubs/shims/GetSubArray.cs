// Stands in for RuntimeHelpers.GetSubArray, which the compiler calls for an array range (array[a..b])
// and which .NET Framework lacks.
namespace System.Runtime.CompilerServices;

internal static class RuntimeHelpers
{
	public static T[] GetSubArray<T>(T[] array, Range range)
	{
		var (offset, length) = range.GetOffsetAndLength(array.Length);
		var result = new T[length];
		Array.Copy(array, offset, result, 0, length);
		return result;
	}
}
