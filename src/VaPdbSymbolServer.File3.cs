using System;
using System.Collections.Generic;
using TelvoVanSoftware.PdbSymbolServer;

/// <summary>
/// This corresponds to an indexed pdb file.
/// </summary>
internal class PdbSymbolCache
{
	/// <summary>
	/// Primary and Secondary can be combined as bit flags.
	/// </summary>
	internal SymbolFlags Flags;

	internal string Name;

	internal string Path;

	/// <summary>
	/// Keyed by name, so each name maps to at most one Symbol.
	/// </summary>
	internal readonly Dictionary<string, Symbol> Symbols = new Dictionary<string, Symbol>();

	internal LinkedList<File> Files;

	[Flags]
	internal enum SymbolFlags : uint
	{
		Primary = 1u,
		Secondary = 2u
	}
}
