/*
 * Reads the sample PDBs through the service, once as one flat list and once split by compiland. It
 * checks sort order, parameter lists, addresses, data kinds, types and locations, thunks,
 * compiland details, source checksums and the managed flag. The last test shows that a missing
 * file, or one that is no PDB, yields empty lists rather than an exception.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using DradaVia.PdbSymbolServer;
using Xunit;

public class PdbSymbolsTests
{
	[Fact]
	public void ListsAPdbsSymbolsInOneSortedList()
	{
		PdbSymbolServerImpl.Reply reply = Samples.Ask("lib.pdb", false);
		Assert.False(reply.is_managed);
		Assert.Null(reply.image_base);
		Symbol[] symbols = reply.symbols;
		// Each neighbouring pair is compared ignoring case, so the flat list must be sorted
		// case-insensitively; a failure names the later symbol.
		for (int i = 1; i < symbols.Length; i++)
			Assert.True(String.Compare(symbols[i - 1].name, symbols[i].name, true) <= 0, symbols[i].name);

		// Names repeat across units, so the unit is part of the match.
		Function lib_sum = symbols.OfType<Function>().Single(f => f.name == "lib_sum" && f.unitname == "lib.obj");
		Assert.Equal("first, second", lib_sum.@params);
		Assert.Equal(0x1050u, lib_sum.address.rva);
		// The second overload of add is kept under a numbered key.
		Assert.Equal(new[] { "a, b", "a, b, c" },
			symbols.OfType<Function>().Where(f => f.name == "add" && f.unitname == "lib.obj").Select(f => f.@params));
		// Besides the two overloads in lib.obj, exactly one add stands under unit_none.
		Assert.Single(symbols.OfType<Function>(), f => f.name == "add" && f.unitname == SymbolsServerConstants.unit_none);

		Data global_counter = symbols.OfType<Data>().Single(d => d.name == "global_counter");
		Assert.Equal(new[] { "DataIsGlobal", "int", SymbolsServerConstants.unit_none }, new[] { global_counter.kind, global_counter.type, global_counter.unitname });
		// Length is in bytes: an int gives 4.
		Assert.Equal(4ul, global_counter.length);
		Assert.Equal("DataIsFileStatic", symbols.OfType<Data>().Single(d => d.name == "file_static" && d.unitname == "lib.obj").kind);
		Data answer = symbols.OfType<Data>().Single(d => d.name == "answer");
		Assert.Equal(new[] { "DataIsConstant", "const int" }, new[] { answer.kind, answer.type });
		Assert.Equal(Data.Location.Const, answer.location);
		Assert.Equal(Data.Location.TLS, symbols.OfType<Data>().Single(d => d.name == "tls_value").location);
		Assert.Equal("struct Point", symbols.OfType<Data>().Single(d => d.name == "origin").type);
		Assert.Equal("int *", symbols.OfType<Data>().Single(d => d.name == "global_pointer").type);
		Assert.StartsWith("int", symbols.OfType<Data>().Single(d => d.name == "global_array").type);
		Assert.Equal(0x1000u, symbols.OfType<PublicSymbol>().Single(p => p.name == "?add@@YAHHH@Z").address.rva);

		// The trailing space keeps lib_sum3 out of the match; the thunk's unit names the DLL it
		// imports from.
		Thunk thunk = Samples.Ask("main.pdb", false).symbols.OfType<Thunk>().Single(t => t.name.StartsWith("lib_sum "));
		Assert.Equal("Import:lib.dll", thunk.unitname);
	}

	[Fact]
	public void ListsAPdbsSymbolsByCompiland()
	{
		PdbSymbolCache unit = Samples.Unit(Samples.Ask("lib.pdb", true), "lib.obj");
		// Name carries the compiland's details as lines joined by Environment.NewLine.
		Assert.Contains("Language: CV_CFL_CXX" + Environment.NewLine + "Target processor: CV_CFL_AMD64", unit.Name);
		Assert.Contains("Version string: Debian clang", unit.Name);
		// Duplicates are dropped; a function's static local is no child of the compiland.
		Assert.Equal(new[] { "add", "file_static", "lib_get", "lib_sum", "lib_sum3" }, unit.Symbols.Keys.OrderBy(k => k));
		Assert.All(unit.Symbols.Values, s => Assert.Equal("lib.obj", s.unitname));
		DradaVia.PdbSymbolServer.File source = unit.Files.Single();
		Assert.Equal("lib.cpp", source.filename);
		Assert.Equal(DradaVia.PdbSymbolServer.File.ChecksumType.MD5, source.checksum_type);
		// The checksum is the raw MD5 of the sample source's bytes, compared byte for byte.
		Assert.Equal(MD5.Create().ComputeHash(System.IO.File.ReadAllBytes(Path.Combine(Samples.folder, "lib.cpp"))), source.checksum);

		PdbSymbolServerImpl.Reply env = Samples.Ask("env.pdb", true);
		// Path lists the compiland's environment as "key = value" lines, each ended by a newline.
		Assert.Equal("cwd = ." + Environment.NewLine + "src = env.cpp" + Environment.NewLine, Samples.Unit(env, "env.obj").Path);
		// A native compiland after a managed one leaves the module managed.
		Assert.True(env.is_managed);
	}

	[Fact]
	public void AnswersAMissingOrForeignFileWithNoSymbols()
	{
		string foreign = Path.GetTempFileName() + ".pdb";
		// Plain text under a .pdb extension stands for a file in a foreign format.
		System.IO.File.WriteAllText(foreign, "not a PDB");
		Assert.Empty(Samples.Ask(foreign, false).symbols);
		Assert.Empty(Samples.Ask("missing.pdb", true).units);
		System.IO.File.Delete(foreign);
	}
}
