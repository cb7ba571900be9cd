using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace MelmeMex;

public partial class App : Application
{
	// kept here so the GC doesn't close the named mutex
	private Mutex? singleInstance;

	protected override void OnStartup(StartupEventArgs e)
	{
		base.OnStartup(e);

		// Protocol self-test peer: run it and exit.
		if (e.Args.Contains("--protocol-test"))
		{
			JsonProcess.TestPeer();
			// Shutdown does not end OnStartup; the return keeps the window from being created.
			Shutdown(0);
			return;
		}
		// Detached child: wait for the parent to exit (capped 30s).
		if (e.Args.Length == 2 && e.Args[0] == "--wait-parent")
		{
			try {
				using Process p = Process.GetProcessById(int.Parse(e.Args[1]));
				// No return: once the parent exits or 30 s pass, startup continues, so the
				// single-instance check runs after the parent's exit.
				p.WaitForExit(30000);
			}
			catch (ArgumentException) { /* parent already gone — success path */ }
		}
		// Detached child: watch the boost session, then exit.
		if (e.Args.Length == 5 && e.Args[0] == "--boost-watch")
		{
			// Task.Run keeps Watch off the UI thread, so blocking on GetResult cannot deadlock on
			// the dispatcher.
			Task.Run(() => Boost.Watch(e.Args)).GetAwaiter().GetResult();
			Shutdown(0);
			return;
		}
		// GPU guard: exit with the guard's result code.
		if (e.Args.Length == 2 && e.Args[0] == "--gpu-guard")
		{
			int code = Task.Run(() => Gpu.Guard(int.Parse(e.Args[1]))).GetAwaiter().GetResult();
			Shutdown(code);
			return;
		}
		// Self-test: write the results to test-results.txt and exit.
		if (e.Args.Contains("--self-test"))
		{
			try
			{
				string text = SelfTests.Run();
				File.WriteAllText("test-results.txt", text);
				Shutdown(0);
			}
			catch (Exception ex)
			{
				File.WriteAllText("test-results.txt", ex.ToString());
				Shutdown(1);
			}
			return;
		}

		// Single instance (per-user local mutex)
		singleInstance = new Mutex(true, @"Local\MelmeMexOptimizer_" + Environment.UserName, out bool createdNew);
		if (!createdNew)
		{
			MessageBox.Show("ZENRIVIO Optimizer is already running.");
			Shutdown();
			return;
		}

		DispatcherUnhandledException += (_, args) =>
		{
			MessageBox.Show(args.Exception.Message, "ZENRIVIO — error");
			// Marked handled so the app keeps running.
			args.Handled = true;
		};
		// --classic starts the older native window instead of the web interface.
		Window window = e.Args.Contains("--classic") ? new MainWindow { RenderPreview = e.Args.Contains("--render") } : new BrowserWindow(e.Args.Contains("--render"));
		MainWindow = window;
		window.Show();
	}
}
