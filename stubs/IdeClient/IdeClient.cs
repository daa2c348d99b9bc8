// Stand-in for the IDE that starts the symbol server: it starts VaPdbSymbolServer.exe from its own
// folder as its child, asks it over its pipe for a path's symbols and writes the JSON to standard
// output. The server stops by itself once this, its parent, has exited.
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using System.Threading;
using System.Xml;
using DradaVia.PdbSymbolServer;

internal static class IdeClient
{
	private static int Main(string[] args)
	{
		if (args.Length < 1)
		{
			Console.Error.WriteLine("usage: IdeClient <path> [--split]");
			return 2;
		}
		ProcessStartInfo start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VaPdbSymbolServer.exe"))
		{
			UseShellExecute = false,
			RedirectStandardOutput = true
		};
		// The server's own output is not the answer: it is read and dropped.
		Process server = Process.Start(start);
		server.OutputDataReceived += delegate { };
		server.BeginOutputReadLine();

		NetNamedPipeBinding binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None)
		{
			TransferMode = TransferMode.Streamed,
			// Large answers: Mono reads the streamed reply within these limits.
			MaxReceivedMessageSize = long.MaxValue,
			ReaderQuotas = XmlDictionaryReaderQuotas.Max
		};
		EndpointAddress address = new EndpointAddress(SymbolsServerConstants.symbolsserver_pipe_name_base + Process.GetCurrentProcess().Id);
		ChannelFactory<IPdbSymbolsServer> factory = new ChannelFactory<IPdbSymbolsServer>(binding, address);
		// The server needs a moment to open its pipe.
		for (int attempt = 0; ; attempt++)
		{
			try
			{
				using (Stream symbols = factory.CreateChannel().GetSymbols(Path.GetFullPath(args[0]), args.Length > 1 && args[1] == "--split"))
				using (Stream output = Console.OpenStandardOutput())
					symbols.CopyTo(output);
				return 0;
			}
			catch (CommunicationException) when (attempt < 50 && !server.HasExited)
			{
				Thread.Sleep(200);
			}
		}
	}
}
