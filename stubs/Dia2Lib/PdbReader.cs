// Stand-in for DIA: reads the streams of a PDB (MSF 7.0) file and turns its CodeView records into
// the symbols that DiaSource.cs hands out. Layouts: LLVM's PDB file format documentation.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Dia2Lib
{
	internal class PdbReader
	{
		private const string msf_magic = "Microsoft C/C++ MSF 7.00\r\n\x1a" + "DS\0\0\0";

		// CodeView symbol record kinds.
		private const ushort S_FRAMEPROC = 0x1012, S_THUNK32 = 0x1102, S_BLOCK32 = 0x1103,
			S_WITH32 = 0x1104, S_CONSTANT = 0x1107, S_LDATA32 = 0x110c, S_GDATA32 = 0x110d, S_PUB32 = 0x110e,
			S_LPROC32 = 0x110f, S_GPROC32 = 0x1110, S_LTHREAD32 = 0x1112, S_GTHREAD32 = 0x1113,
			S_PROCREF = 0x1125, S_LPROCREF = 0x1127, S_SEPCODE = 0x1132, S_COMPILE3 = 0x113c,
			S_ENVBLOCK = 0x113d, S_LOCAL = 0x113e, S_LPROC32_ID = 0x1146, S_GPROC32_ID = 0x1147,
			S_INLINESITE = 0x114d, S_INLINESITE2 = 0x115d;

		/// <summary>
		/// The records that open a scope; their End field points at the record that closes it.
		/// </summary>
		private static readonly HashSet<ushort> scope_openers = new HashSet<ushort>
		{
			S_THUNK32, S_BLOCK32, S_WITH32, S_LPROC32, S_GPROC32, S_SEPCODE, S_LPROC32_ID, S_GPROC32_ID,
			S_INLINESITE, S_INLINESITE2
		};

		/// <summary>
		/// The simple type indices' kinds (the low byte) as DIA's base types.
		/// </summary>
		private static readonly Dictionary<uint, (BasicType type, uint length)> base_types = new Dictionary<uint, (BasicType, uint)>
		{
			{ 0x03, (BasicType.btVoid, 0) }, { 0x08, (BasicType.btHresult, 4) },
			{ 0x10, (BasicType.btChar, 1) }, { 0x70, (BasicType.btChar, 1) }, { 0x20, (BasicType.btUInt, 1) },
			{ 0x68, (BasicType.btInt, 1) }, { 0x69, (BasicType.btUInt, 1) },
			{ 0x11, (BasicType.btInt, 2) }, { 0x72, (BasicType.btInt, 2) },
			{ 0x21, (BasicType.btUInt, 2) }, { 0x73, (BasicType.btUInt, 2) },
			{ 0x12, (BasicType.btLong, 4) }, { 0x22, (BasicType.btULong, 4) },
			{ 0x74, (BasicType.btInt, 4) }, { 0x75, (BasicType.btUInt, 4) },
			{ 0x13, (BasicType.btInt, 8) }, { 0x76, (BasicType.btInt, 8) },
			{ 0x23, (BasicType.btUInt, 8) }, { 0x77, (BasicType.btUInt, 8) },
			{ 0x14, (BasicType.btInt, 16) }, { 0x78, (BasicType.btInt, 16) },
			{ 0x24, (BasicType.btUInt, 16) }, { 0x79, (BasicType.btUInt, 16) },
			{ 0x71, (BasicType.btWChar, 2) }, { 0x7a, (BasicType.btChar16, 2) },
			{ 0x7b, (BasicType.btChar32, 4) }, { 0x7c, (BasicType.btChar8, 1) },
			{ 0x30, (BasicType.btBool, 1) },
			{ 0x40, (BasicType.btFloat, 4) }, { 0x41, (BasicType.btFloat, 8) }, { 0x42, (BasicType.btFloat, 10) },
		};

		private struct Module
		{
			internal string name;
			internal int stream;
			internal int symbol_bytes;
			internal int c11_bytes;
			internal int c13_bytes;
		}

		internal readonly Guid guid;
		internal readonly uint age;
		private readonly byte[][] streams;
		private readonly List<Module> modules = new List<Module>();
		private readonly byte[] symbol_records;
		private readonly uint[] section_rvas = new uint[0];
		private readonly byte[] names;
		private readonly Dictionary<uint, int> type_records = new Dictionary<uint, int>();
		private readonly Dictionary<uint, DiaSymbol> types = new Dictionary<uint, DiaSymbol>();

		internal PdbReader(byte[] file)
		{
			if (file.Length < 56 || Encoding.ASCII.GetString(file, 0, msf_magic.Length) != msf_magic)
				throw new InvalidDataException("Not a PDB (MSF 7.0) file.");
			int block_size = I32(file, 32);
			int block_map = I32(file, 52) * block_size;
			byte[] directory = Gather(file, block_size, I32(file, 44), i => U32(file, block_map + 4 * i));

			streams = new byte[I32(directory, 0)][];
			int blocks = 4 + 4 * streams.Length;
			for (int s = 0; s < streams.Length; s++)
			{
				uint size = U32(directory, 4 + 4 * s);
				if (size == uint.MaxValue)
					size = 0;
				int first = blocks;
				streams[s] = Gather(file, block_size, (int)size, i => U32(directory, first + 4 * i));
				blocks += 4 * (int)((size + block_size - 1) / block_size);
			}

			// The PDB info stream: version, signature, age, GUID, then the named stream map.
			byte[] info = streams[1];
			age = U32(info, 8);
			guid = new Guid(info.Skip(12).Take(16).ToArray());
			int at = 32 + I32(info, 28);
			int entries = I32(info, at);
			at += 8;
			at += 4 + 4 * I32(info, at);
			at += 4 + 4 * I32(info, at);
			for (int i = 0; i < entries; i++, at += 8)
				if (CString(info, 32 + I32(info, at)) == "/names")
					names = streams[I32(info, at + 4)];

			byte[] dbi = streams[3];
			symbol_records = Stream(U16(dbi, 20));
			int module_end = 64 + I32(dbi, 24);
			for (int o = 64; o < module_end; )
			{
				Module m = new Module
				{
					stream = U16(dbi, o + 34),
					symbol_bytes = I32(dbi, o + 36),
					c11_bytes = I32(dbi, o + 40),
					c13_bytes = I32(dbi, o + 44),
					name = CString(dbi, o + 64, out o)
				};
				CString(dbi, o, out o);
				o = (o + 3) & ~3;
				modules.Add(m);
			}
			// The optional debug header follows the other substreams; its 6th entry is the section
			// headers' stream.
			int debug_header = module_end + I32(dbi, 28) + I32(dbi, 32) + I32(dbi, 36) + I32(dbi, 40) + I32(dbi, 52);
			if (I32(dbi, 48) > 10)
			{
				byte[] headers = Stream(U16(dbi, debug_header + 10));
				section_rvas = new uint[headers.Length / 40];
				for (int i = 0; i < section_rvas.Length; i++)
					section_rvas[i] = U32(headers, i * 40 + 12);
			}

			byte[] tpi = streams[2];
			int record = I32(tpi, 4);
			for (uint index = U32(tpi, 8); index < U32(tpi, 12); index++, record += 2 + U16(tpi, record))
				type_records[index] = record;
		}

		/// <summary>
		/// The executable's symbol: a compiland for each DBI module, then the publics, data and
		/// function references of the global symbol stream.
		/// </summary>
		internal DiaSymbol ReadGlobalScope()
		{
			// Only the tag is set, so the global scope's name reads null here, while DIA names it
			// after the executable.
			DiaSymbol exe = new DiaSymbol { symTag = 1 };
			for (int i = 0; i < modules.Count; i++)
				exe.children.Add(ReadCompiland(i));
			byte[] b = symbol_records;
			foreach (int o in Scope(b, 0, b.Length))
			{
				ushort kind = U16(b, o + 2);
				// A public gets only a name and an address here, and its undecoratedName stays
				// null, while DIA undecorates a public's name.
				if (kind == S_PUB32)
					exe.children.Add(At(new DiaSymbol { symTag = (uint)SymTagEnum.SymTagPublicSymbol, name = CString(b, o + 14) }, U16(b, o + 12), U32(b, o + 8)));
				else if (kind == S_PROCREF || kind == S_LPROCREF)
					exe.children.Add(ReadProc(Stream(modules[U16(b, o + 12) - 1].stream), I32(b, o + 8)));
				else
					AddData(exe, b, o, false);
			}
			return exe;
		}

		/// <summary>
		/// A compiland and its children, from the module stream's top-level records.
		/// </summary>
		private DiaSymbol ReadCompiland(int module)
		{
			Module m = modules[module];
			DiaSymbol compiland = new DiaSymbol { symTag = (uint)SymTagEnum.SymTagCompiland, name = m.name, module = module };
			byte[] b = Stream(m.stream);
			foreach (int o in Scope(b, 4, m.symbol_bytes))
			{
				switch (U16(b, o + 2))
				{
					case S_GPROC32:
					case S_LPROC32:
					case S_GPROC32_ID:
					case S_LPROC32_ID:
						compiland.children.Add(ReadProc(b, o));
						break;
					// The target fields are never set and read 0, while DIA fills them with the
					// thunk's target where it has one.
					case S_THUNK32:
						compiland.children.Add(At(new DiaSymbol
						{
							symTag = (uint)SymTagEnum.SymTagThunk,
							name = CString(b, o + 25),
							length = U16(b, o + 22)
						}, U16(b, o + 20), U32(b, o + 16)));
						break;
					case S_COMPILE3:
						DiaSymbol details = ReadCompile3(b, o);
						compiland.isHotpatchable = details.isHotpatchable;
						compiland.isLTCG = details.isLTCG;
						compiland.children.Add(details);
						break;
					case S_ENVBLOCK:
						// Flags, then name and value strings in turn up to an empty one.
						List<string> pairs = new List<string>();
						for (int s = o + 5; s < o + 2 + U16(b, o); )
						{
							string text = CString(b, s, out s);
							if (text.Length == 0)
								break;
							pairs.Add(text);
						}
						for (int i = 0; i + 1 < pairs.Count; i += 2)
							compiland.children.Add(new DiaSymbol { symTag = (uint)SymTagEnum.SymTagCompilandEnv, name = pairs[i], value = pairs[i + 1] });
						break;
					default:
						AddData(compiland, b, o, false);
						break;
				}
			}
			return compiland;
		}

		private static DiaSymbol ReadCompile3(byte[] b, int o)
		{
			uint flags = U32(b, o + 4);
			return new DiaSymbol
			{
				symTag = (uint)SymTagEnum.SymTagCompilandDetails,
				language = flags & 0xff,
				editAndContinueEnabled = Bit(flags, 8),
				hasDebugInfo = 1 - Bit(flags, 9),
				isLTCG = Bit(flags, 10),
				isDataAligned = 1 - Bit(flags, 11),
				hasManagedCode = Bit(flags, 12),
				hasSecurityChecks = Bit(flags, 13),
				isHotpatchable = Bit(flags, 14),
				isCVTCIL = Bit(flags, 15),
				isMSILNetmodule = Bit(flags, 16),
				isSdl = Bit(flags, 17),
				platform = U16(b, o + 8),
				frontEndMajor = U16(b, o + 10),
				frontEndMinor = U16(b, o + 12),
				frontEndBuild = U16(b, o + 14),
				frontEndQFE = U16(b, o + 16),
				backEndMajor = U16(b, o + 18),
				backEndMinor = U16(b, o + 20),
				backEndBuild = U16(b, o + 22),
				backEndQFE = U16(b, o + 24),
				compilerName = CString(b, o + 26)
			};
		}

		/// <summary>
		/// A function from its S_*PROC32 record, with its S_FRAMEPROC flags, and its locals and
		/// static locals as children.
		/// </summary>
		private DiaSymbol ReadProc(byte[] b, int o)
		{
			// Only the name, length, address and frame flags are set. undecoratedName, intro and
			// compilerGenerated stay null or 0, while DIA reports them for functions.
			DiaSymbol function = At(new DiaSymbol
			{
				symTag = (uint)SymTagEnum.SymTagFunction,
				name = CString(b, o + 39),
				length = U32(b, o + 16)
			}, U16(b, o + 36), U32(b, o + 32));
			// Records inside nested blocks are skipped and no block symbols are made, so their
			// locals are missing. DIA gives them as children of SymTagBlock children of the
			// function.
			foreach (int c in Scope(b, o + 2 + U16(b, o), I32(b, o + 8)))
			{
				if (U16(b, c + 2) != S_FRAMEPROC)
				{
					AddData(function, b, c, true);
					continue;
				}
				uint flags = U32(b, c + 26);
				function.hasAlloca = Bit(flags, 0);
				function.hasSetJump = Bit(flags, 1);
				function.hasLongJump = Bit(flags, 2);
				function.hasInlAsm = Bit(flags, 3);
				function.hasEH = Bit(flags, 4);
				function.inlSpec = Bit(flags, 5);
				function.hasSEH = Bit(flags, 6);
				function.isNaked = Bit(flags, 7);
				function.hasSecurityChecks = Bit(flags, 8);
				function.hasEHa = Bit(flags, 9);
				function.noStackOrdering = Bit(flags, 10);
				function.strictGSCheck = Bit(flags, 12);
				function.isSafeBuffers = Bit(flags, 13);
			}
			return function;
		}

		/// <summary>
		/// Adds a data symbol to parent where the record at o is one; any other record is passed over.
		/// </summary>
		private void AddData(DiaSymbol parent, byte[] b, int o, bool in_function)
		{
			DataKind kind = in_function ? DataKind.DataIsStaticLocal : DataKind.DataIsFileStatic;
			LocationType location = LocationType.LocIsStatic;
			int name = o + 14;
			object value = null;
			switch (U16(b, o + 2))
			{
				case S_GDATA32:
					kind = DataKind.DataIsGlobal;
					break;
				case S_LDATA32:
					break;
				case S_GTHREAD32:
					kind = DataKind.DataIsGlobal;
					location = LocationType.LocIsTLS;
					break;
				case S_LTHREAD32:
					location = LocationType.LocIsTLS;
					break;
				case S_CONSTANT:
					kind = DataKind.DataIsConstant;
					location = LocationType.LocIsConstant;
					name = o + 8;
					value = Numeric(b, ref name);
					break;
				// Locals get no location here (LocIsNull), while DIA works out their register or
				// frame-relative location.
				case S_LOCAL:
					kind = (U16(b, o + 8) & 1) != 0 ? DataKind.DataIsParam : DataKind.DataIsLocal;
					location = LocationType.LocIsNull;
					name = o + 10;
					break;
				// S_REGREL32, S_BPREL32 and register locals also end here and are dropped, while
				// DIA reports them as data.
				default:
					return;
			}
			DiaSymbol type = Type(U32(b, o + 4));
			DiaSymbol data = new DiaSymbol
			{
				symTag = (uint)SymTagEnum.SymTagData,
				name = CString(b, name),
				dataKind = (uint)kind,
				locationType = (uint)location,
				value = value,
				type = type,
				length = type != null ? type.length : 0
			};
			if (location == LocationType.LocIsStatic || location == LocationType.LocIsTLS)
				At(data, U16(b, o + 12), U32(b, o + 8));
			parent.children.Add(data);
		}

		/// <summary>
		/// The type of a type index: a simple type, or the TPI record that it names.
		/// </summary>
		private DiaSymbol Type(uint index)
		{
			DiaSymbol type;
			if (!types.TryGetValue(index, out type))
				types[index] = type = ReadType(index);
			return type;
		}

		private DiaSymbol ReadType(uint index)
		{
			if (index < 0x1000)
			{
				// Bits 8 to 10 are the pointer mode: 4 is a 32-bit pointer, 6 a 64-bit one.
				uint mode = (index >> 8) & 7;
				if (mode != 0)
					return new DiaSymbol { symTag = (uint)SymTagEnum.SymTagPointerType, length = mode == 6 ? 8u : mode >= 4 ? 4u : 2u, type = Type(index & 0xff) };
				(BasicType type, uint length) simple;
				// A simple kind missing from base_types gives no type here, while DIA has a base
				// type for each simple type.
				if (!base_types.TryGetValue(index, out simple))
					return null;
				return new DiaSymbol { symTag = (uint)SymTagEnum.SymTagBaseType, baseType = (uint)simple.type, length = simple.length };
			}
			int o;
			if (!type_records.TryGetValue(index, out o))
				return null;
			byte[] b = streams[2];
			int at;
			switch (U16(b, o + 2))
			{
				case 0x1001: // LF_MODIFIER
					DiaSymbol modified = Type(U32(b, o + 4));
					if (modified == null)
						return null;
					modified = modified.Clone();
					modified.constType = Bit(U16(b, o + 8), 0);
					modified.volatileType = Bit(U16(b, o + 8), 1);
					modified.unalignedType = Bit(U16(b, o + 8), 2);
					return modified;
				case 0x1002: // LF_POINTER
					uint attributes = U32(b, o + 8);
					// Mode 4, an rvalue reference, sets reference to 1 just as mode 1 does, while
					// DIA keeps reference for lvalue references and reports the other kind through
					// RValueReference.
					uint pointer_mode = (attributes >> 5) & 7;
					return new DiaSymbol
					{
						symTag = (uint)SymTagEnum.SymTagPointerType,
						type = Type(U32(b, o + 4)),
						length = (attributes >> 13) & 0x3f,
						reference = pointer_mode == 1 || pointer_mode == 4 ? 1 : 0,
						volatileType = Bit(attributes, 9),
						constType = Bit(attributes, 10),
						unalignedType = Bit(attributes, 11)
					};
				case 0x1503: // LF_ARRAY
					at = o + 12;
					DiaSymbol element = Type(U32(b, o + 4));
					ulong size = Convert.ToUInt64(Numeric(b, ref at));
					return new DiaSymbol
					{
						symTag = (uint)SymTagEnum.SymTagArrayType,
						type = element,
						length = size,
						count = element != null && element.length != 0 ? (uint)(size / element.length) : 0
					};
				case 0x1504: // LF_CLASS
				case 0x1505: // LF_STRUCTURE
				case 0x1519: // LF_INTERFACE
				case 0x1506: // LF_UNION
					ushort leaf = U16(b, o + 2);
					at = leaf == 0x1506 ? o + 12 : o + 20;
					return new DiaSymbol
					{
						symTag = (uint)SymTagEnum.SymTagUDT,
						length = Convert.ToUInt64(Numeric(b, ref at)),
						name = CString(b, at),
						udtKind = (uint)(leaf == 0x1504 ? UdtKind.UdtClass : leaf == 0x1519 ? UdtKind.UdtInterface : leaf == 0x1506 ? UdtKind.UdtUnion : UdtKind.UdtStruct)
					};
				case 0x1507: // LF_ENUM
					DiaSymbol underlying = Type(U32(b, o + 8));
					return new DiaSymbol
					{
						symTag = (uint)SymTagEnum.SymTagEnum,
						name = CString(b, o + 16),
						type = underlying,
						length = underlying != null ? underlying.length : 0
					};
			}
			// Other type records, procedure types and bit fields among them, give no type here,
			// while DIA gives a symbol for each.
			return null;
		}

		/// <summary>
		/// The module's source files, from the file checksums subsection of its C13 line information.
		/// </summary>
		internal List<DiaSourceFile> ReadSourceFiles(int module)
		{
			// No name is matched, because the session's findFile returns every file of the module
			// from here. DIA filters by name when one is given.
			List<DiaSourceFile> files = new List<DiaSourceFile>();
			Module m = modules[module];
			byte[] b = Stream(m.stream);
			int end = m.symbol_bytes + m.c11_bytes + m.c13_bytes;
			for (int o = m.symbol_bytes + m.c11_bytes; o + 8 <= end; o += 8 + ((I32(b, o + 4) + 3) & ~3))
			{
				if (U32(b, o) != 0xF4) // DEBUG_S_FILECHKSMS
					continue;
				for (int e = o + 8; e + 6 <= o + 8 + I32(b, o + 4); e = (e + 6 + b[e + 4] + 3) & ~3)
					files.Add(new DiaSourceFile
					{
						fileName = names != null ? CString(names, 12 + I32(b, e)) : null,
						checksumType = b[e + 5],
						checksum = b.Skip(e + 6).Take(b[e + 4]).ToArray()
					});
			}
			return files;
		}

		/// <summary>
		/// A stream's bytes; none for the nil index 0xFFFF.
		/// </summary>
		private byte[] Stream(int index)
		{
			return index < streams.Length ? streams[index] : new byte[0];
		}

		private DiaSymbol At(DiaSymbol symbol, uint section, uint offset)
		{
			symbol.addressSection = section;
			symbol.addressOffset = offset;
			if (section >= 1 && section <= section_rvas.Length)
				symbol.relativeVirtualAddress = section_rvas[section - 1] + offset;
			return symbol;
		}

		/// <summary>
		/// The offsets of the records in [start, end) outside any nested scope.
		/// </summary>
		private static IEnumerable<int> Scope(byte[] b, int start, int end)
		{
			for (int o = start; o + 4 <= end; o += 2 + U16(b, o))
			{
				yield return o;
				if (scope_openers.Contains(U16(b, o + 2)))
					o = I32(b, o + 8);
			}
		}

		/// <summary>
		/// A numeric leaf: the value itself below 0x8000, else a leaf kind and a value of its width.
		/// </summary>
		private static object Numeric(byte[] b, ref int at)
		{
			ushort leaf = U16(b, at);
			at += 2;
			switch (leaf)
			{
				case 0x8000: at += 1; return (sbyte)b[at - 1];
				case 0x8001: at += 2; return BitConverter.ToInt16(b, at - 2);
				case 0x8002: at += 2; return BitConverter.ToUInt16(b, at - 2);
				case 0x8003: at += 4; return BitConverter.ToInt32(b, at - 4);
				case 0x8004: at += 4; return BitConverter.ToUInt32(b, at - 4);
				case 0x8009: at += 8; return BitConverter.ToInt64(b, at - 8);
				case 0x800a: at += 8; return BitConverter.ToUInt64(b, at - 8);
			}
			// Other leaves, such as LF_REAL32, throw here, and the exception leaves the reading of
			// the whole scope; DIA reads such constants.
			if (leaf >= 0x8000)
				throw new InvalidDataException("Unknown numeric leaf.");
			return leaf;
		}

		private static byte[] Gather(byte[] file, int block_size, int size, Func<int, uint> block)
		{
			byte[] data = new byte[size];
			for (int i = 0; i * block_size < size; i++)
				Array.Copy(file, block(i) * block_size, data, i * block_size, Math.Min(block_size, size - i * block_size));
			return data;
		}

		internal static string CString(byte[] b, int at)
		{
			return CString(b, at, out at);
		}

		private static string CString(byte[] b, int at, out int end)
		{
			int zero = Array.IndexOf(b, (byte)0, at);
			end = zero + 1;
			return Encoding.UTF8.GetString(b, at, zero - at);
		}

		private static int Bit(uint value, int bit)
		{
			return (int)((value >> bit) & 1);
		}

		private static ushort U16(byte[] b, int at)
		{
			return BitConverter.ToUInt16(b, at);
		}

		private static uint U32(byte[] b, int at)
		{
			return BitConverter.ToUInt32(b, at);
		}

		private static int I32(byte[] b, int at)
		{
			return BitConverter.ToInt32(b, at);
		}
	}
}
