// Stand-in for DIA: the symbols, enumerations and source files that DiaSource.cs hands out. A
// property that a symbol lacks answers 0 or null, as DIA does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Dia2Lib
{
	internal class DiaSymbol : IDiaSymbol
	{
		internal readonly List<DiaSymbol> children = new List<DiaSymbol>();
		/// <summary>
		/// A compiland's DBI module index.
		/// </summary>
		internal int module;

		public void findChildren(SymTagEnum symtag, string name, uint compareFlags, out IDiaEnumSymbols ppResult)
		{
			// The name and compareFlags are ignored, and SymTagNull matches only children whose
			// tag is 0. DIA filters by name when one is given and returns every child for
			// SymTagNull.
			ppResult = new DiaEnum(children.Where(c => c.symTag == (uint)symtag).ToList());
		}

		public void get_undecoratedNameEx(uint undecorateOptions, out string name)
		{
			// The options are ignored and undecoratedName comes back as it is, while DIA
			// undecorates the name by the options; the reader never sets undecoratedName, so this
			// gives null.
			name = undecoratedName;
		}

		internal DiaSymbol Clone()
		{
			return (DiaSymbol)MemberwiseClone();
		}

		public uint symTag { get; set; }
		public string name { get; set; }
		public string undecoratedName { get; set; }
		public uint relativeVirtualAddress { get; set; }
		public uint addressSection { get; set; }
		public uint addressOffset { get; set; }
		public uint targetRelativeVirtualAddress { get; set; }
		public uint targetSection { get; set; }
		public uint targetOffset { get; set; }
		public ulong length { get; set; }
		public uint dataKind { get; set; }
		public uint locationType { get; set; }
		public object value { get; set; }
		public IDiaSymbol type { get; set; }
		public string sourceFileName { get; set; }

		public uint baseType { get; set; }
		public int constType { get; set; }
		public int volatileType { get; set; }
		public int unalignedType { get; set; }
		public int reference { get; set; }
		public uint udtKind { get; set; }
		public uint rank { get; set; }
		public uint count { get; set; }
		public IDiaSymbol lowerBound { get; set; }
		public IDiaSymbol upperBound { get; set; }

		public uint callingConvention { get; set; }
		public uint access { get; set; }
		public int constructor { get; set; }
		public int isConstructorVirtualBase { get; set; }
		public int hasAlloca { get; set; }
		public int hasSetJump { get; set; }
		public int hasLongJump { get; set; }
		public int hasInlAsm { get; set; }
		public int hasEH { get; set; }
		public int hasEHa { get; set; }
		public int inlSpec { get; set; }
		public int hasSEH { get; set; }
		public int isNaked { get; set; }
		public int hasSecurityChecks { get; set; }
		public int strictGSCheck { get; set; }
		public int isSafeBuffers { get; set; }
		public int noStackOrdering { get; set; }
		public int msil { get; set; }
		public int intro { get; set; }
		public int compilerGenerated { get; set; }

		public uint language { get; set; }
		public uint platform { get; set; }
		public int editAndContinueEnabled { get; set; }
		public int hasDebugInfo { get; set; }
		public int isLTCG { get; set; }
		public int isDataAligned { get; set; }
		public int hasManagedCode { get; set; }
		public int isSdl { get; set; }
		public int isHotpatchable { get; set; }
		public int isCVTCIL { get; set; }
		public int isMSILNetmodule { get; set; }
		public uint frontEndMajor { get; set; }
		public uint frontEndMinor { get; set; }
		public uint frontEndBuild { get; set; }
		public uint frontEndQFE { get; set; }
		public uint backEndMajor { get; set; }
		public uint backEndMinor { get; set; }
		public uint backEndBuild { get; set; }
		public uint backEndQFE { get; set; }
		public string compilerName { get; set; }
	}

	/// <summary>
	/// One list behind each of DIA's enumerations; the session's one table is also a symbol list.
	/// </summary>
	internal class DiaEnum : IDiaEnumSymbols, IDiaEnumTables, IDiaEnumSourceFiles, IDiaTable
	{
		private readonly IList items;

		internal DiaEnum(IList items)
		{
			this.items = items;
		}

		public IEnumerator GetEnumerator()
		{
			return items.GetEnumerator();
		}
	}

	internal class DiaSourceFile : IDiaSourceFile
	{
		internal byte[] checksum;

		public string fileName { get; set; }
		public uint checksumType { get; set; }

		/// <summary>
		/// Writes the bytes from the element it is handed on, as the COM marshaller does.
		/// </summary>
		public unsafe void get_checksum(uint cbData, out uint pcbData, out byte pbData)
		{
			pbData = 0;
			pcbData = (uint)Math.Min(cbData, checksum.Length);
			fixed (byte* data = &pbData)
				for (int i = 0; i < pcbData; i++)
					data[i] = checksum[i];
		}
	}
}
