using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using DradaVia.PdbSymbolServer;
using Xunit;

public class StartTests
{
	private static readonly string folder = AppDomain.CurrentDomain.BaseDirectory;

	[Fact]
	public void ServesTheIdeThatStartedItAndStopsWithIt()
	{
		Process ide = Process.Start(new ProcessStartInfo(Path.Combine(folder, "IdeClient.exe"), Path.Combine(Samples.folder, "lib.pdb"))
		{
			UseShellExecute = false,
			RedirectStandardOutput = true
		});
		PdbSymbolServerImpl.Reply reply = Samples.Read(ide.StandardOutput.BaseStream);
		Assert.True(ide.WaitForExit(60000));
		Assert.Equal(0, ide.ExitCode);
		Assert.Contains(reply.symbols, s => s.name == "lib_sum");

		// The server stops once the IDE, its parent, has exited.
		for (int attempt = 0; ServerRuns(); attempt++)
		{
			Assert.True(attempt < 50, "the server outlived the IDE");
			Thread.Sleep(200);
		}
	}

	/// <summary>
	/// Whether a process runs this folder's server; only this class starts it.
	/// </summary>
	private static bool ServerRuns()
	{
		string server = Path.Combine(folder, "VaPdbSymbolServer.exe");
		return Directory.GetDirectories("/proc").Any(process =>
		{
			try
			{
				return System.IO.File.ReadAllText(Path.Combine(process, "cmdline")).Contains(server);
			}
			catch (Exception)
			{
				return false;
			}
		});
	}

	[Fact]
	public void RefusesAShellAsItsParent()
	{
		string shell = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "cmd.exe");
		Directory.CreateDirectory(Path.GetDirectoryName(shell));
		System.IO.File.Copy("/bin/sh", shell);
		Process parent = Process.Start(new ProcessStartInfo(shell, "-c \"mono '" + Path.Combine(folder, "VaPdbSymbolServer.exe") + "'; :\"")
		{
			UseShellExecute = false
		});
		// A server that served would keep the shell waiting until the shell exits.
		bool exited = parent.WaitForExit(30000);
		if (!exited)
			parent.Kill();
		Directory.Delete(Path.GetDirectoryName(shell), true);
		Assert.True(exited, "the server served a shell");
	}
}
