// Stand-in for DIA's data source: a small reader of the PDB (MSF 7.0) format that answers the
// loader's questions from what the file holds: the DBI modules and their symbol streams, the
// global symbol stream, the TPI type records, the section headers and the /names string table.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Dia2Lib
{
	public class DiaSource : IDiaDataSource
	{
		private PdbReader pdb;

		public void loadDataFromPdb(string pdbPath)
		{
			pdb = new PdbReader(System.IO.File.ReadAllBytes(pdbPath));
		}

		/// <summary>
		/// Loads the first PDB whose GUID and age match the executable's CodeView record: at the
		/// recorded path, then by its file name in each folder of searchPath, then beside the exe.
		/// </summary>
		public void loadDataForExe(string executable, string searchPath, object pCallback)
		{
			byte[] exe = System.IO.File.ReadAllBytes(executable);
			byte[] rsds = ReadCodeViewRecord(exe);
			Guid guid = new Guid(rsds.Skip(4).Take(16).ToArray());
			uint age = BitConverter.ToUInt32(rsds, 20);
			string recorded = PdbReader.CString(rsds, 24);
			string file_name = recorded.Substring(recorded.LastIndexOfAny(new[] { '\\', '/' }) + 1);

			List<string> candidates = new List<string> { recorded };
			foreach (string folder in (searchPath ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
				candidates.Add(Path.Combine(folder, file_name));
			candidates.Add(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(executable)), file_name));
			foreach (string candidate in candidates)
			{
				try
				{
					PdbReader found = new PdbReader(System.IO.File.ReadAllBytes(candidate));
					if (found.guid == guid && found.age == age)
					{
						pdb = found;
						return;
					}
				}
				catch (Exception)
				{
				}
			}
			throw new FileNotFoundException("No matching PDB for " + executable);
		}

		public void openSession(out IDiaSession ppSession)
		{
			if (pdb == null)
				throw new InvalidOperationException("No PDB is loaded.");
			ppSession = new DiaSession(pdb);
		}

		/// <summary>
		/// The RSDS record that the PE debug directory's CodeView entry points at.
		/// </summary>
		private static byte[] ReadCodeViewRecord(byte[] exe)
		{
			int nt = BitConverter.ToInt32(exe, 0x3c);
			if (BitConverter.ToUInt16(exe, 0) != 0x5A4D || BitConverter.ToUInt32(exe, nt) != 0x4550)
				throw new InvalidDataException("Not a PE image.");
			int sections = BitConverter.ToUInt16(exe, nt + 6);
			int optional = nt + 24;
			int section_table = optional + BitConverter.ToUInt16(exe, nt + 20);
			// The data directories follow 96 bytes of PE32 fields or 112 of PE32+; debug is the 7th.
			int directories = optional + (BitConverter.ToUInt16(exe, optional) == 0x20b ? 112 : 96);
			uint debug_rva = BitConverter.ToUInt32(exe, directories + 6 * 8);
			uint debug_size = BitConverter.ToUInt32(exe, directories + 6 * 8 + 4);
			for (int i = 0; i < sections; i++)
			{
				int header = section_table + i * 40;
				uint virtual_address = BitConverter.ToUInt32(exe, header + 12);
				uint raw_size = BitConverter.ToUInt32(exe, header + 16);
				if (debug_rva < virtual_address || debug_rva >= virtual_address + raw_size)
					continue;
				int directory = (int)(debug_rva - virtual_address + BitConverter.ToUInt32(exe, header + 20));
				for (int entry = directory; entry < directory + debug_size; entry += 28)
				{
					int data = BitConverter.ToInt32(exe, entry + 24);
					if (BitConverter.ToUInt32(exe, entry + 12) == 2 && BitConverter.ToUInt32(exe, data) == 0x53445352)
						return exe.Skip(data).Take(BitConverter.ToInt32(exe, entry + 16)).ToArray();
				}
			}
			throw new InvalidDataException("No CodeView record.");
		}
	}

	internal class DiaSession : IDiaSession
	{
		private readonly PdbReader pdb;

		internal DiaSession(PdbReader pdb)
		{
			this.pdb = pdb;
			global = pdb.ReadGlobalScope();
		}

		private readonly DiaSymbol global;

		public IDiaSymbol globalScope
		{
			get { return global; }
		}

		public void getEnumTables(out IDiaEnumTables ppEnumTables)
		{
			ppEnumTables = new DiaEnum(new[] { new DiaEnum(global.children) });
		}

		public void findFile(IDiaSymbol pCompiland, string name, uint compareFlags, out IDiaEnumSourceFiles ppResult)
		{
			ppResult = new DiaEnum(pdb.ReadSourceFiles(((DiaSymbol)pCompiland).module));
		}
	}
}
