using System;
using System.Diagnostics;
using System.Management;
using System.ServiceModel;
using System.Threading;
using DradaVia.PdbSymbolServer;

/// <summary>
/// This class implements the Visual Assist PDB Symbol Server.
/// </summary>
internal class SymbolServerLauncher
{
	/// <summary>
	/// Set only by CheckParentProcess; its Id names the pipe and its exit stops the server.
	/// </summary>
	private static Process module_visualstudio_process;

	/// <summary>
	/// Starts unsignaled so Main blocks until SignalShutdown sets it.
	/// </summary>
	private static ManualResetEvent stop_event = new ManualResetEvent(false);

	/// <summary>
	/// Main function for the Visual Assist Symbol Server.
	/// It checks if the parent process is an accepted one and creates a unique server connection string.
	/// </summary>
	private static void Main(string[] args)
	{
		// Without an accepted parent there is no process Id for the pipe name, so nothing starts.
		if (!SymbolServerLauncher.CheckParentProcess())
		{
			return;
		}
		ServiceHost serviceHost = new ServiceHost(typeof(PdbSymbolServerImpl));
		// No transport security; access rests on the local named pipe alone.
		NetNamedPipeBinding netNamedPipeBinding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None)
		{
			TransferMode = TransferMode.Streamed
		};
		string pipeAddress = SymbolsServerConstants.symbolsserver_pipe_name_base;
		// One pipe per parent process, so each IDE instance gets its own server.
		pipeAddress += module_visualstudio_process.Id;
		serviceHost.AddServiceEndpoint(typeof(IPdbSymbolsServer), netNamedPipeBinding, pipeAddress);
		try
		{
			serviceHost.Open();
			// Blocks until the parent exits; any failure to open or close ends Main silently.
			stop_event.WaitOne();
			serviceHost.Close();
		}
		catch (Exception)
		{
		}
	}

	internal static void SignalShutdown()
	{
		stop_event.Set();
	}

	private static bool CheckParentProcess()
	{
		try
		{
			uint? parentProcessId = null;
			string queryString = "SELECT ParentProcessId FROM Win32_Process WHERE ProcessId = " + Process.GetCurrentProcess().Id;
			ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("root\\CIMV2", queryString);
			foreach (ManagementBaseObject item in managementObjectSearcher.Get())
			{
				// Only the first result is read; an empty result leaves parentProcessId null and
				// the check fails.
				parentProcessId = (uint)item["ParentProcessId"];
				break;
			}
			if (parentProcessId.HasValue)
			{
				module_visualstudio_process = Process.GetProcessById((int)parentProcessId.Value);
				if (module_visualstudio_process != null)
				{
					string moduleName = module_visualstudio_process.MainModule.ModuleName.ToLower();
					// Shells and the desktop launcher are refused; any other parent is accepted.
					if (moduleName != "explorer.exe" && moduleName != "powershell.exe" && moduleName != "cmd.exe")
					{
						// Exited is raised only when EnableRaisingEvents is true. The handler is
						// attached first, so a parent that exits in between still stops the server.
						module_visualstudio_process.Exited += delegate
						{
							SignalShutdown();
						};
						module_visualstudio_process.EnableRaisingEvents = true;
						return true;
					}
				}
			}
		}
		catch (Exception)
		{
		}
		return false;
	}
}
