/*
 * Builds and owns every long-lived service the launcher uses, from configuration loaded once at
 * startup. The constructor creates separate HttpClient instances for identity, authenticated API,
 * anonymous API, downloads and media. All of them share one HTTP policy built from the options,
 * and the game and update services are wired on top of them. The host is then asked for the main
 * view model, and Dispose releases the clients in an order that lets pending game work finish
 * first. Protocol registration is static and runs independently of any host instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Plataforma.Contracts.Net;
using Plataforma.Launcher.Core;
using Plataforma.Launcher.Core.Api;
using Plataforma.Launcher.Core.Auth;
using Plataforma.Launcher.Core.Games;
using Plataforma.Launcher.Core.Images;
using Plataforma.Launcher.Core.Protocol;
using Plataforma.Launcher.Core.Settings;
using Plataforma.Launcher.Core.Tokens;
using Plataforma.Launcher.Core.Updates;
using Plataforma.Launcher.ViewModels;

namespace Plataforma.Launcher.Services;

/// <summary>
/// Composition root: loads options, wires services, builds the shell view model and
/// handles protocol registration.
/// </summary>
internal sealed class LauncherHost : IDisposable
{
    /// <summary>
    /// The host owns these five clients and the key set; nothing else disposes them.
    /// </summary>
    private readonly HttpClient _identityHttp;
    private readonly HttpClient _apiHttp;
    private readonly HttpClient _anonymousApiHttp;
    private readonly HttpClient _downloadHttp;
    private readonly HttpClient _mediaHttp;
    private readonly TrustedManifestKeys _trustedKeys;

    private LauncherHost(LauncherOptions options)
    {
        Options = options;
        Protocol = new ProtocolHandler(options.ProtocolScheme);
        Settings = new JsonSettingsStore();
        Browser = new SystemBrowserLauncher();

        // The single policy object is reused by every handler below and by the image cache, so one
        // set of rules decides which URIs any client may reach.
        HttpPolicy policy = LauncherHttpPolicy.FromOptions(options);

        // Cada cliente HTTP tiene su propio handler envuelto en la misma política.
        _identityHttp = new HttpClient(new HttpPolicyHandler(policy, new SocketsHttpHandler()))
        {
            Timeout = TimeSpan.FromSeconds(20)
        };
        // Discovery and the token manager share the identity client, so a token refresh is subject
        // to the same 20-second timeout and policy as login.
        OidcDiscovery discovery = new(_identityHttp, options);
        TokenManager tokenManager = new(_identityHttp, discovery, new DpapiTokenStore());
        Auth = new AuthService(_identityHttp, discovery, Browser, tokenManager, options, TimeProvider.System);

        // AuthenticatedHandler is the outermost handler and the policy handler its inner one, so
        // the token is attached before the policy check sees the request.
        AuthenticatedHandler apiHandler = new(tokenManager)
        {
            InnerHandler = new HttpPolicyHandler(policy, new SocketsHttpHandler())
        };
        _apiHttp = new HttpClient(apiHandler)
        {
            BaseAddress = options.ApiUri,
            Timeout = TimeSpan.FromSeconds(20)
        };
        // Same base address as _apiHttp but with no token handler, for calls that must go out
        // without credentials.
        _anonymousApiHttp = new HttpClient(new HttpPolicyHandler(policy, new SocketsHttpHandler()))
        {
            BaseAddress = options.ApiUri,
            Timeout = TimeSpan.FromSeconds(20)
        };
        Api = new ApiClient(_apiHttp, _anonymousApiHttp);

        // Una fuente http(s) debe estar permitida por la política; las demás fuentes
        // (p. ej. carpetas locales) se aceptan tal cual.
        bool updatesAllowed = !Uri.TryCreate(options.Updates.Source, UriKind.Absolute, out Uri? updateUri)
            || updateUri.Scheme is not ("http" or "https")
            || policy.IsAllowed(updateUri);
        // Worked cases: an empty or whitespace Source gives the disabled client even though
        // updatesAllowed is true. A local path such as C:\Updates parses as a file URI, so it is
        // not http(s) and is accepted. An https Source that policy.IsAllowed rejects also falls
        // back to the disabled client.
        IUpdateClient updateClient = !string.IsNullOrWhiteSpace(options.Updates.Source) && updatesAllowed
            ? new VelopackUpdateClient(options.Updates.Source)
            : new DisabledUpdateClient();

        // Descargas de instalación/actualización: sin redirecciones.
        _downloadHttp = new HttpClient(new HttpPolicyHandler(
            policy,
            new SocketsHttpHandler { AllowAutoRedirect = false }))
        {
            Timeout = TimeSpan.FromMinutes(2)
        };

        _mediaHttp = new HttpClient(new HttpPolicyHandler(
            policy,
            new SocketsHttpHandler { AllowAutoRedirect = false }))
        {
            Timeout = TimeSpan.FromSeconds(30)
        };
        Covers = new CoverProvider(new ImageCache(_mediaHttp, options.Media, policy));

        _trustedKeys = LoadTrustedKeys(options);
        // The registry receives Settings, so install locations can depend on user settings read
        // through it.
        InstallRegistry installRegistry = new(null, options, Settings);
        GameInstaller installer = new(
            Api, _downloadHttp, _trustedKeys, options.Games, TimeProvider.System, null, null, policy);
        // Auth.CurrentUser is read through a lambda each time it is needed, so the launched game
        // sees whoever is signed in then, not at construction.
        GameProcessService processes = new(
            installRegistry,
            new SystemProcessLauncher(),
            Api,
            () => Auth.CurrentUser,
            VelopackUpdateClient.AssemblyVersion());
        GameUpdates = new(
            installer, installRegistry, Api, options.Games);
        Games = new GameManager(
            new InstallService(installer, installRegistry, options.Games),
            GameUpdates,
            new VerifyService(installer, installRegistry),
            new UninstallService(installRegistry, processes.IsRunning),
            processes,
            installRegistry,
            options.Games);
        // Settings.Load() runs on each channel request, so toggling BetaChannel takes effect
        // without restarting. For example, BetaChannel true gives "beta", otherwise
        // options.Updates.Channel.
        Updates = new SelfUpdateService(updateClient, Api, options, () =>
            Settings.Load().BetaChannel ? "beta" : options.Updates.Channel);
    }

    public LauncherOptions Options { get; }
    public ProtocolHandler Protocol { get; }
    public ISettingsStore Settings { get; }
    public IBrowserLauncher Browser { get; }
    public IAuthService Auth { get; }
    public ILauncherApi Api { get; }
    public ISelfUpdateService Updates { get; }
    public ICoverProvider Covers { get; }
    public GameManager Games { get; }
    public GameUpdateService GameUpdates { get; }

    /// <summary>
    /// Lee la configuración del arranque: appsettings.json junto al ejecutable y
    /// variables de entorno PLATAFORMA_* al final (tienen preferencia).
    /// </summary>
    public static LauncherOptions LoadOptions()
    {
        // Environment variables are added last, so they override the JSON file. The prefix is
        // stripped and "__" separates sections, so PLATAFORMA_Updates__Source sets Updates:Source.
        IConfiguration configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .AddEnvironmentVariables("PLATAFORMA_")
            .Build();
        // Get returns null when no configuration values bind at all, in which case defaults from
        // the parameterless constructor apply.
        return configuration.Get<LauncherOptions>() ?? new LauncherOptions();
    }

    public static LauncherHost Create() => new(LoadOptions());

    /// <summary>
    /// Each call builds a fresh view model over the same shared services.
    /// </summary>
    public MainWindowViewModel CreateMainViewModel() =>
        new MainWindowViewModel(
            Auth, Api, Updates, Settings, Browser, Options, Games,
            new ShellFolderOpener(), covers: Covers);

    public static void RegisterProtocol(string scheme)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        // La entrada registrada es el ejecutable actual.
        string? exe = Environment.ProcessPath;
        // ProcessPath can be null, and without an executable path there is nothing to register.
        if (exe is null)
        {
            return;
        }

        // Only access, security and IO failures are swallowed; anything else still propagates to
        // the caller.
        try
        {
            new ProtocolRegistrar(new WindowsRegistryStore("Software\\Classes"), scheme).EnsureRegistered(exe);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException or IOException)
        {
            // Un protocolo incompleto no impide abrir el portal.
            System.Diagnostics.Trace.TraceWarning("No se pudo registrar el protocolo: " + ex.GetType().Name);
        }
    }

    public static void UnregisterProtocol(string scheme)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }
        try
        {
            new ProtocolRegistrar(new WindowsRegistryStore("Software\\Classes"), scheme).Unregister();
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException or IOException)
        {
            System.Diagnostics.Trace.TraceWarning("No se pudo borrar el protocolo: " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// The wait on Games blocks the calling thread until game operations complete, and it must come
    /// before the download client and keys are released because those operations use them.
    /// </summary>
    public void Dispose()
    {
        _identityHttp.Dispose();
        _apiHttp.Dispose();
        _anonymousApiHttp.Dispose();

        // Espera a que las operaciones de juegos terminen antes de liberar los
        // clientes de descarga.
        Games.DisposeAsync().AsTask().GetAwaiter().GetResult();

        _downloadHttp.Dispose();
        _mediaHttp.Dispose();
        _trustedKeys.Dispose();
    }

    /// <summary>
    /// Only FormatException is caught; other failures from FromOptions stop host construction.
    /// </summary>
    private static TrustedManifestKeys LoadTrustedKeys(LauncherOptions options)
    {
        try
        {
            return TrustedManifestKeys.FromOptions(options);
        }
        catch (FormatException ex)
        {
            // Sin ninguna llave utilizable las descargas quedan bloqueadas en el núcleo
            // (ErrorNoTrustedKeys), pero el portal sigue arrancando para informar.
            System.Diagnostics.Trace.TraceError("Las llaves de firma configuradas no son válidas: {0}", ex.Message);
            // An empty key set lets startup continue while any manifest verification has no key to
            // accept.
            return new TrustedManifestKeys(Array.Empty<KeyValuePair<string, string>>());
        }
    }

    /// <summary>Sin fuente de actualizaciones configurada; actualizar lo bloquea.</summary>
    private sealed class DisabledUpdateClient : IUpdateClient
    {
        /// <summary>
        /// Reporting not installed lets callers treat the launcher as not updatable.
        /// </summary>
        public bool IsInstalled => false;

        public string CurrentVersion => VelopackUpdateClient.AssemblyVersion();

        /// <summary>
        /// A null result means no update is available for any channel.
        /// </summary>
        public Task<PendingUpdate?> CheckAsync(string channel, CancellationToken cancellationToken) =>
            Task.FromResult<PendingUpdate?>(null);

        /// <summary>
        /// Completes immediately without ever invoking progress.
        /// </summary>
        public Task DownloadAsync(
            PendingUpdate update,
            Action<int> progress,
            CancellationToken cancellationToken) => Task.CompletedTask;

        /// <summary>
        /// Reaching this means a caller tried to apply an update that CheckAsync never produced.
        /// </summary>
        public void ApplyAndRestart(PendingUpdate update) =>
            throw new InvalidOperationException("No hay fuente de actualizaciones.");
    }
}
