using Avalonia;
using Plataforma.Launcher.Core.Instance;
using Plataforma.Launcher.Services;
using System;
using System.Threading;
using Velopack;

namespace Plataforma.Launcher;

static class Program
{
	internal static LauncherHost Host { get; private set; } = default!;
	internal static SingleInstance Instance { get; private set; } = default!;

	// Initialization code. Don't use any Avalonia, third-party APIs or any
	// SynchronizationContext-reliant code before AppMain is called: things
	// aren't initialized yet and stuff might break.
	[STAThread]
	public static int Main(string[] args)
	{
		var scheme = LauncherHost.LoadOptions().ProtocolScheme;
		var app = VelopackApp.Build();
		if (OperatingSystem.IsWindows())
		{
			app = app
				.OnAfterInstallFastCallback(_ => LauncherHost.RegisterProtocol(scheme))
				.OnAfterUpdateFastCallback(_ => LauncherHost.RegisterProtocol(scheme))
				.OnBeforeUninstallFastCallback(_ => LauncherHost.UnregisterProtocol(scheme));
		}

		// Velopack may run its install, update or uninstall hooks here and exit, so this runs
		// before the single-instance check.
		app.Run();

		using var instance = new SingleInstance("Plataforma.Launcher", null);
		if (!instance.TryAcquire())
		{
			// A second copy only forwards its arguments, waiting up to five seconds, then exits.
			instance.SendAsync(args, TimeSpan.FromSeconds(5), CancellationToken.None)
				.GetAwaiter().GetResult();
			return 0;
		}

		LauncherHost.RegisterProtocol(scheme);

		using var host = LauncherHost.Create();
		// Set before the Avalonia lifetime starts; it blocks until the app closes, and only then
		// are host and instance disposed.
		Host = host;
		Instance = instance;
		StartupArgs = args;
		return BuildAvaloniaApp()
			.StartWithClassicDesktopLifetime(args);
	}

	/// <summary>
	/// Constrói o Avalonia AppBuilder.
	/// </summary>
	public static AppBuilder BuildAvaloniaApp()
		=> AppBuilder.Configure<App>()
			.UsePlatformDetect()
			.WithInterFont()
			.LogToTrace();

	/// <summary>
	/// Argumentos de inicialização. Quando o processo é lançado por um link do
	/// protocolo registrado pelo próprio launcher, o argumento chega aqui.
	/// </summary>
	internal static string[] StartupArgs { get; private set; } = Array.Empty<string>();
}
