/*
 * Asks the service about sample images in tests/data and checks the reply read back from its JSON.
 * It checks image base and size, exports and imports as units, and whether a matching PDB's
 * compilands join them. One test sets the static PdbSymbolServerImpl.cachedir and resets it to
 * null in its finally block.
 */
using System.IO;
using System.Linq;
using DradaVia.PdbSymbolServer;
using Xunit;

public class ExecutableTests
{
	/// <summary>
	/// Flattens a unit to sorted "name 0x&lt;rva&gt;" strings so the asserts do not depend on
	/// dictionary order; a symbol named "lib_get @ 1" at rva 0x10C0 becomes "lib_get @ 1 0x10C0".
	/// </summary>
	private static string[] Describe(PdbSymbolCache unit)
	{
		return unit.Symbols.Values.Select(s => s.name + " 0x" + s.address.rva.ToString("X")).OrderBy(s => s).ToArray();
	}

	[Fact]
	public void ReadsADllsImageAndExportsWithItsPdb()
	{
		PdbSymbolServerImpl.Reply reply = Samples.Ask("lib.dll", true);
		Assert.Equal(0x180000000ul, reply.image_base);
		Assert.Equal(24576ul, reply.image_size);
		Assert.Equal(new[] { "lib_get @ 1 0x10C0", "lib_sum @ 2 0x1050", "lib_sum3 @ 3 0x1070" }, Describe(Samples.Unit(reply, "Exports")));
		Assert.Contains("lib.obj", reply.units.Keys);

		reply = Samples.Ask("lib32.dll", true);
		Assert.Equal(0x10000000ul, reply.image_base);
		Assert.Equal(20480ul, reply.image_size);
		Assert.Equal(new[] { "lib32_scale @ 1 0x1010", "lib32_triple @ 2 0x1000" }, Describe(Samples.Unit(reply, "Exports")));
		Assert.Contains("lib32.obj", reply.units.Keys);
	}

	[Fact]
	public void ReadsAnExesImportsWithItsPdb()
	{
		PdbSymbolServerImpl.Reply reply = Samples.Ask("main.exe", true);
		// Imports land in one unit per DLL, keyed by imports_label plus the DLL's name, and their
		// addresses here step by 8 bytes.
		Assert.Equal(new[] { "lib_get @ lib.dll 0x2088", "lib_sum @ lib.dll 0x2090", "lib_sum3 @ lib.dll 0x2098" },
			Describe(Samples.Unit(reply, SymbolsServerConstants.imports_label + "lib.dll")));
		Assert.Contains("main.obj", reply.units.Keys);
		// Base and size alone when units are not split.
		reply = Samples.Ask("main.exe", false);
		Assert.Equal(0x140000000ul, reply.image_base);
		Assert.DoesNotContain(reply.symbols, s => s is ImportSymbol);
	}

	[Fact]
	public void FindsAnExesPdbThroughTheSymbolPathAndOnlyWhereItMatches()
	{
		string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		Directory.CreateDirectory(folder);
		string exe = Path.Combine(folder, "main.exe");
		System.IO.File.Copy(Path.Combine(Samples.folder, "main.exe"), exe);
		try
		{
			// Semicolons separate the search folders; the first does not exist, so main.obj can
			// only come from the PDB in Samples.folder.
			PdbSymbolServerImpl.cachedir = Path.Combine(folder, "none") + ";" + Samples.folder;
			Assert.Contains("main.obj", Samples.Ask(exe, true).units.Keys);

			// Another PDB of that name beside it is not loaded; the image is still read.
			PdbSymbolServerImpl.cachedir = null;
			System.IO.File.Copy(Path.Combine(Samples.folder, "lib.pdb"), Path.Combine(folder, "main.pdb"));
			PdbSymbolServerImpl.Reply reply = Samples.Ask(exe, true);
			Assert.Equal(new[] { SymbolsServerConstants.imports_label + "lib.dll" }, reply.units.Keys);
		}
		finally
		{
			// cachedir is static and read by every later ask, so it is cleared even when an assert
			// fails.
			PdbSymbolServerImpl.cachedir = null;
			Directory.Delete(folder, true);
		}
	}

	[Fact]
	public void AnswersAFileThatIsNoImageWithNoBaseOrSize()
	{
		// Even with split units, a source file yields neither image fields nor units.
		PdbSymbolServerImpl.Reply reply = Samples.Ask("lib.cpp", true);
		Assert.Null(reply.image_base);
		Assert.Null(reply.image_size);
		Assert.Empty(reply.units);
	}
}
