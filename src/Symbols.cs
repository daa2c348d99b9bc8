using System;
using System.Runtime.Serialization;
using Dia2Lib;

namespace DradaVia.PdbSymbolServer
{
	/// <summary>
	/// Where a symbol sits: its RVA and its section:offset pair.
	/// </summary>
	public struct Address
	{
		public uint rva;
		public uint seg;
		public uint offset;

		/// <summary>
		/// Part of the thunk keys, so thunks of one name at different addresses differ.
		/// </summary>
		public override string ToString()
		{
			return String.Format("[{0:X4}:{1:X8}]", seg, offset);
		}
	}

	/// <summary>
	/// The known types let the JSON writer name each symbol's kind.
	/// </summary>
	[KnownType(typeof(Function))]
	[KnownType(typeof(Data))]
	[KnownType(typeof(PublicSymbol))]
	[KnownType(typeof(Thunk))]
	[KnownType(typeof(ExportSymbol))]
	[KnownType(typeof(ImportSymbol))]
	public class Symbol
	{
		public string name;
		public string unitname;
		public Address address;
	}

	public class DuplicatedSymbol : Symbol
	{
		/// <summary>
		/// Shared by all copies of one name; null while the name has no copy.
		/// </summary>
		public Stat dupstat;

		public class Stat
		{
			public int count;
		}

		public class DuplicateSymbolException : Exception
		{
			public DuplicatedSymbol Duplicate;
		}
	}

	public class UndecoratedSymbol : DuplicatedSymbol
	{
		public string undecorated_name;
	}

	public class Function : UndecoratedSymbol
	{
		public string source_filename;
		public ulong length;
		public CV_call_e calling_convention;
		public CV_access_e access;
		public Flags flags;
		public string @params;

		[System.Flags]
		public enum Flags : uint
		{
			is_constructor = 0x1,
			is_constructor_virtual_base = 0x2,
			has_alloca = 0x4,
			has_setjmp = 0x8,
			has_longjmp = 0x10,
			has_inlasm = 0x20,
			has_eh = 0x40,
			has_eha = 0x80,
			is_inline = 0x100,
			has_seh = 0x200,
			is_sdl = 0x400,
			is_naked = 0x800,
			has_gschecks = 0x1000,
			has_strict_gschecks = 0x2000,
			is_safebuffers = 0x4000,
			no_stack_ordering = 0x8000,
			has_managed_code = 0x10000,
			is_virtual = 0x20000,
			is_compiler_generated = 0x40000
		}
	}

	public class Data : UndecoratedSymbol
	{
		public string kind;
		public ulong length;
		public Location location;
		public string type;

		[System.Flags]
		public enum Location : uint
		{
			Const = 0x1,
			TLS = 0x2
		}
	}

	public class PublicSymbol : UndecoratedSymbol
	{
		public ulong length;
	}

	public class Thunk : DuplicatedSymbol
	{
		public Address target_address;
	}

	public class ExportSymbol : Symbol
	{
	}

	public class ImportSymbol : Symbol
	{
	}

	/// <summary>
	/// A source file of a compiland.
	/// </summary>
	public class File
	{
		public string filename;
		public ChecksumType checksum_type;
		public byte[] checksum;

		public enum ChecksumType
		{
			None,
			MD5,
			SHA1
		}
	}
}
