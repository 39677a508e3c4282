// Stands in for the few runtime members the program calls that .NET Framework lacks:
// GC.AllocateArray, HttpStatusCode.UnprocessableEntity and nuint.ToUInt64.
using System.Net;
using System.Runtime.InteropServices;

namespace System;

internal static class RuntimeMembersShim
{
	extension(GC)
	{
		/// <summary>
		/// A pinned array is held by a handle that is never freed, so it stays where it is for the life
		/// of the process, as on the pinned heap.
		/// </summary>
		public static T[] AllocateArray<T>(int length, bool pinned = false)
		{
			var array = new T[length];
			if (pinned) GCHandle.Alloc(array, GCHandleType.Pinned);
			return array;
		}
	}

	extension(HttpStatusCode)
	{
		public static HttpStatusCode UnprocessableEntity => (HttpStatusCode)422;
	}

	public static ulong ToUInt64(this nuint value) => value;
}
