using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.ServiceModel;

namespace DradaVia.PdbSymbolServer
{
	[ServiceContract]
	public interface IPdbSymbolsServer
	{
		/// <summary>
		/// The symbols of a PDB or executable as JSON: one sorted list, or by unit when split_units.
		/// </summary>
		[OperationContract]
		Stream GetSymbols(string path, bool split_units);
	}

	public class PdbSymbolServerImpl : IPdbSymbolsServer
	{
		/// <summary>
		/// The ';'-separated symbol folders searched for an executable's PDB; null when unset.
		/// </summary>
		public static string cachedir = Environment.GetEnvironmentVariable("_NT_SYMBOL_PATH");

		public Stream GetSymbols(string path, bool split_units)
		{
			Reply reply = new Reply();
			PdbSymbolLoader loader = new PdbSymbolLoader();
			if (loader.LoadSymbols(path))
				loader.ReadCompilandsAndCollect(ref reply.is_managed, !split_units);
			// A .pdb is no PE image, so this fails and leaves both null.
			loader.TryReadPeImage(path, !split_units, ref reply.image_base, ref reply.image_size);
			loader.Dispose();
			if (split_units)
				reply.units = loader.GetSymbolUnits();
			else
				reply.symbols = loader.GetSymbols();

			MemoryStream stream = new MemoryStream();
			new DataContractJsonSerializer(typeof(Reply)).WriteObject(stream, reply);
			stream.Position = 0;
			return stream;
		}

		[DataContract]
		internal class Reply
		{
			[DataMember]
			internal bool? is_managed;
			[DataMember]
			internal ulong? image_base;
			[DataMember]
			internal ulong? image_size;
			[DataMember(EmitDefaultValue = false)]
			internal Symbol[] symbols;
			[DataMember(EmitDefaultValue = false)]
			internal SortedDictionary<string, List<PdbSymbolCache>> units;
		}
	}
}
