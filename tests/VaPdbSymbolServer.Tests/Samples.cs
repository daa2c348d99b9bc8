using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using DradaVia.PdbSymbolServer;

/// <summary>
/// The samples of tests/data, asked for through the service and read back from its JSON.
/// </summary>
internal static class Samples
{
	internal static readonly string folder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../data"));

	internal static PdbSymbolServerImpl.Reply Ask(string path, bool split_units)
	{
		return Read(new PdbSymbolServerImpl().GetSymbols(Path.Combine(folder, path), split_units));
	}

	internal static PdbSymbolServerImpl.Reply Read(Stream json)
	{
		return (PdbSymbolServerImpl.Reply)new DataContractJsonSerializer(typeof(PdbSymbolServerImpl.Reply)).ReadObject(json);
	}

	internal static PdbSymbolCache Unit(PdbSymbolServerImpl.Reply reply, string name)
	{
		return reply.units[name].Single();
	}
}
