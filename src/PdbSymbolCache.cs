/*
 * Holds serializable data-contract state for one cached PDB: flags, name, path, a string-keyed
 * symbol map and a linked list of files.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using DradaVia.PdbSymbolServer;

/// <summary>
/// This corresponds to an indexed pdb file.
/// </summary>
[DataContract]
internal class PdbSymbolCache
{
	[DataMember]
	internal SymbolFlags Flags;

	[DataMember]
	internal string Name;

	[DataMember]
	internal string Path;

	[DataMember]
	internal readonly Dictionary<string, Symbol> Symbols = new Dictionary<string, Symbol>();

	[DataMember]
	internal LinkedList<File> Files;

	/// <summary>
	/// Each member is a distinct bit, so values combine; for example, Primary | is_ltcg gives 9.
	/// </summary>
	[Flags]
	internal enum SymbolFlags : uint
	{
		Primary = 1u,
		Secondary = 2u,
		is_hotpatchable = 4u,
		is_ltcg = 8u
	}
}
