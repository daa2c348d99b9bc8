using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace DradaVia.PdbSymbolServer
{
	public static class SymbolsServerConstants
	{
		/// <summary>
		/// The unit of the global-scope pass, which belongs to no compiland.
		/// </summary>
		public const string unit_none = "<global>";

		/// <summary>
		/// Stands before a DLL's name in the unit of its imports.
		/// </summary>
		public const string imports_label = "Imports: ";

		/// <summary>
		/// An absolute address: Main adds the parent's process id and opens it with no base address.
		/// </summary>
		public const string symbolsserver_pipe_name_base = "net.pipe://localhost/PdbSymbolServer_";
	}

	internal static class SymbolHelpers
	{
		/// <summary>
		/// The elements of first, then those of second.
		/// </summary>
		internal static IEnumerable Concat(IEnumerator first, IEnumerator second)
		{
			while (first.MoveNext())
				yield return first.Current;
			while (second.MoveNext())
				yield return second.Current;
		}

		internal static bool IsDefined<T>(long value)
		{
			return Enum.IsDefined(typeof(T), Enum.ToObject(typeof(T), value));
		}

		internal static bool IsNullOrEmpty(string value)
		{
			return String.IsNullOrEmpty(value);
		}

		internal static string NullIfEmpty(string value)
		{
			return String.IsNullOrEmpty(value) ? null : value;
		}

		/// <summary>
		/// The value as T where T defines it, else default_value.
		/// </summary>
		internal static T EnsureValue<T>(long value, T default_value)
		{
			return IsDefined<T>(value) ? (T)Enum.ToObject(typeof(T), value) : default_value;
		}

		/// <summary>
		/// Every element of the sequences once, ascending: before(first, second) is true when second
		/// sorts before first. The sequences need not be sorted; equal elements keep their order.
		/// </summary>
		internal static IEnumerable<T> MergeSorted<T>(Func<T, T, bool> before, params IEnumerable<T>[] sequences)
		{
			return sequences.SelectMany(s => s).OrderBy(e => e, Comparer<T>.Create(
				(first, second) => before(first, second) ? 1 : before(second, first) ? -1 : 0));
		}

		/// <summary>
		/// Releases each one that is a COM object and nulls all three, so it can run twice.
		/// </summary>
		internal static void ReleaseComObjects<T1, T2, T3>(ref T1 first, ref T2 second, ref T3 third)
			where T1 : class where T2 : class where T3 : class
		{
			Release(first);
			Release(second);
			Release(third);
			first = null;
			second = null;
			third = null;
		}

		private static void Release(object value)
		{
			if (value != null && Marshal.IsComObject(value))
				Marshal.ReleaseComObject(value);
		}
	}

	/// <summary>
	/// The base of the symbol loaders.
	/// </summary>
	internal abstract class SymbolLoaderBase
	{
	}
}
