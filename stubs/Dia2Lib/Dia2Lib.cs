// Stand-in for DIA (the Debug Interface Access COM library), which cannot be had here: the
// interfaces and enumerations that the loader uses, typed as DIA's COM interop types them.
// DiaSource.cs reads the PDB behind them. Numbers follow cvconst.h.
using System.Collections;

namespace Dia2Lib
{
	public interface IDiaDataSource
	{
		void loadDataFromPdb(string pdbPath);
		void loadDataForExe(string executable, string searchPath, object pCallback);
		void openSession(out IDiaSession ppSession);
	}

	/// <summary>
	/// Only three members here; DIA's session also offers many other lookups.
	/// </summary>
	public interface IDiaSession
	{
		IDiaSymbol globalScope { get; }
		void getEnumTables(out IDiaEnumTables ppEnumTables);
		void findFile(IDiaSymbol pCompiland, string name, uint compareFlags, out IDiaEnumSourceFiles ppResult);
	}

	/// <summary>
	/// Only enumeration is offered here; DIA's symbol enumerator also has count, Item, Next, Skip,
	/// Reset and Clone.
	/// </summary>
	public interface IDiaEnumSymbols
	{
		IEnumerator GetEnumerator();
	}

	/// <summary>
	/// Empty here, while DIA's table also gives its name, count and items.
	/// </summary>
	public interface IDiaTable
	{
	}

	public interface IDiaEnumTables
	{
		IEnumerator GetEnumerator();
	}

	public interface IDiaEnumSourceFiles
	{
		IEnumerator GetEnumerator();
	}

	public interface IDiaSourceFile
	{
		string fileName { get; }
		uint checksumType { get; }
		void get_checksum(uint cbData, out uint pcbData, out byte pbData);
	}

	public interface IDiaSymbol
	{
		uint symTag { get; }
		string name { get; }
		string undecoratedName { get; }
		void get_undecoratedNameEx(uint undecorateOptions, out string name);
		void findChildren(SymTagEnum symtag, string name, uint compareFlags, out IDiaEnumSymbols ppResult);

		uint relativeVirtualAddress { get; }
		uint addressSection { get; }
		uint addressOffset { get; }
		uint targetRelativeVirtualAddress { get; }
		uint targetSection { get; }
		uint targetOffset { get; }
		ulong length { get; }
		uint dataKind { get; }
		uint locationType { get; }
		object value { get; }
		IDiaSymbol type { get; }
		string sourceFileName { get; }

		uint baseType { get; }
		int constType { get; }
		int volatileType { get; }
		int unalignedType { get; }
		int reference { get; }
		uint udtKind { get; }
		uint rank { get; }
		uint count { get; }
		IDiaSymbol lowerBound { get; }
		IDiaSymbol upperBound { get; }

		uint callingConvention { get; }
		uint access { get; }
		int constructor { get; }
		int isConstructorVirtualBase { get; }
		int hasAlloca { get; }
		int hasSetJump { get; }
		int hasLongJump { get; }
		int hasInlAsm { get; }
		int hasEH { get; }
		int hasEHa { get; }
		int inlSpec { get; }
		int hasSEH { get; }
		int isNaked { get; }
		int hasSecurityChecks { get; }
		int strictGSCheck { get; }
		int isSafeBuffers { get; }
		int noStackOrdering { get; }
		int msil { get; }
		int intro { get; }
		int compilerGenerated { get; }

		uint language { get; }
		uint platform { get; }
		int editAndContinueEnabled { get; }
		int hasDebugInfo { get; }
		int isLTCG { get; }
		int isDataAligned { get; }
		int hasManagedCode { get; }
		int isSdl { get; }
		int isHotpatchable { get; }
		int isCVTCIL { get; }
		int isMSILNetmodule { get; }
		uint frontEndMajor { get; }
		uint frontEndMinor { get; }
		uint frontEndBuild { get; }
		uint frontEndQFE { get; }
		uint backEndMajor { get; }
		uint backEndMinor { get; }
		uint backEndBuild { get; }
		uint backEndQFE { get; }
		string compilerName { get; }
	}

	/// <summary>
	/// Only some tags are listed here. DIA's SymTagExe, numbered 1, is missing, so a tag of 1 has
	/// no member of this enum.
	/// </summary>
	public enum SymTagEnum
	{
		SymTagNull = 0,
		SymTagCompiland = 2,
		SymTagCompilandDetails = 3,
		SymTagCompilandEnv = 4,
		SymTagFunction = 5,
		SymTagBlock = 6,
		SymTagData = 7,
		SymTagAnnotation = 8,
		SymTagLabel = 9,
		SymTagPublicSymbol = 10,
		SymTagUDT = 11,
		SymTagEnum = 12,
		SymTagPointerType = 14,
		SymTagArrayType = 15,
		SymTagBaseType = 16,
		SymTagTypedef = 17,
		SymTagThunk = 27,
		SymTagCustomType = 28,
		SymTagDimension = 30
	}

	public enum CV_CFL_LANG
	{
		CV_CFL_C = 0x00,
		CV_CFL_CXX = 0x01,
		CV_CFL_FORTRAN = 0x02,
		CV_CFL_MASM = 0x03,
		CV_CFL_PASCAL = 0x04,
		CV_CFL_BASIC = 0x05,
		CV_CFL_COBOL = 0x06,
		CV_CFL_LINK = 0x07,
		CV_CFL_CVTRES = 0x08,
		CV_CFL_CVTPGD = 0x09,
		CV_CFL_CSHARP = 0x0A,
		CV_CFL_VB = 0x0B,
		CV_CFL_ILASM = 0x0C,
		CV_CFL_JAVA = 0x0D,
		CV_CFL_JSCRIPT = 0x0E,
		CV_CFL_MSIL = 0x0F,
		CV_CFL_HLSL = 0x10
	}

	public enum CV_CPU_TYPE_e
	{
		CV_CFL_8080 = 0x00,
		CV_CFL_8086 = 0x01,
		CV_CFL_80286 = 0x02,
		CV_CFL_80386 = 0x03,
		CV_CFL_80486 = 0x04,
		CV_CFL_PENTIUM = 0x05,
		CV_CFL_PENTIUMPRO = 0x06,
		CV_CFL_PENTIUMIII = 0x07,
		CV_CFL_IA64 = 0x80,
		CV_CFL_AMD64 = 0xD0,
		CV_CFL_ARMNT = 0xF4,
		CV_CFL_ARM64 = 0xF6
	}

	/// <summary>
	/// Only two members here; DIA lists the other calling conventions as well, so their numbers
	/// fall outside this enum.
	/// </summary>
	public enum CV_call_e
	{
		CV_CALL_NEAR_C = 0x00,
		CV_CALL_CLRCALL = 0x16
	}

	public enum CV_access_e
	{
		CV_none = 0,
		CV_private = 1,
		CV_protected = 2,
		CV_public = 3
	}

	public enum LocationType
	{
		LocIsNull = 0,
		LocIsStatic = 1,
		LocIsTLS = 2,
		LocInMetaData = 9,
		LocIsConstant = 10
	}

	public enum DataKind
	{
		DataIsUnknown = 0,
		DataIsLocal = 1,
		DataIsStaticLocal = 2,
		DataIsParam = 3,
		DataIsObjectPtr = 4,
		DataIsFileStatic = 5,
		DataIsGlobal = 6,
		DataIsMember = 7,
		DataIsStaticMember = 8,
		DataIsConstant = 9
	}

	public enum UdtKind
	{
		UdtStruct = 0,
		UdtClass = 1,
		UdtUnion = 2,
		UdtInterface = 3,
		UdtTaggedUnion = 4
	}

	public enum BasicType
	{
		btNoType = 0,
		btVoid = 1,
		btChar = 2,
		btWChar = 3,
		btInt = 6,
		btUInt = 7,
		btFloat = 8,
		btBCD = 9,
		btBool = 10,
		btLong = 13,
		btULong = 14,
		btCurrency = 25,
		btDate = 26,
		btVariant = 27,
		btComplex = 28,
		btBit = 29,
		btBSTR = 30,
		btHresult = 31,
		btChar16 = 32,
		btChar32 = 33,
		btChar8 = 34,
		// Not in cvconst.h: numbered after its last.
		btShort = 35,
		btUShort = 36,
		btInt8 = 37,
		btInt16 = 38,
		btInt32 = 39,
		btInt64 = 40,
		btInt128 = 41,
		btUInt8 = 42,
		btUInt16 = 43,
		btUInt32 = 44,
		btUInt64 = 45,
		btUInt128 = 46,
		btChar8u = 47
	}
}
