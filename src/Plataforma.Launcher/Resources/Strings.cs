/*
 * Exposes the launcher's interface text as static string properties that are looked up in the
 * embedded resources on every read rather than cached in fields. Every lookup goes through one
 * shared ResourceManager against the UI culture current at that moment, so changing
 * CultureInfo.CurrentUICulture affects the next read without any reset. A key with no entry in any
 * culture yields a bracketed marker instead of null. Format is the companion for text with
 * placeholders: it formats values with CurrentCulture, while the lookup itself uses
 * CurrentUICulture, and the two can differ.
 */
using System.Globalization;
using System.Resources;
using System.Runtime.CompilerServices;

namespace Plataforma.Launcher.Resources;

/// <summary>
/// Recursos del launcher: Strings.resx embebido como idioma base y
/// *.{culture}.resx satélite según la cultura de la interfaz.
/// Cada propiedad usa su propio nombre como clave.
/// </summary>
public static class Strings
{
    /// <summary>
    /// Created once per process and shared by every property; ResourceManager keeps the resource
    /// sets it loads per culture, so repeated reads do not reload them. The base name must match
    /// the manifest name of the embedded Strings.resx in this assembly, or lookups cannot resolve
    /// at all.
    /// </summary>
    private static readonly ResourceManager Manager = new(
        "Plataforma.Launcher.Resources.Strings", typeof(Strings).Assembly);

    /// <summary>
    /// The compiler passes "AppTitle" to Get through CallerMemberName, so renaming this or any
    /// sibling property silently changes its resource key. The .resx entries must be renamed with
    /// it, otherwise the interface shows "[AppTitle]" because GetString returns null and Get
    /// substitutes the marker.
    /// </summary>
    public static string AppTitle => Get();

    public static string Loading => Get();

    public static string LoginTitle => Get();

    public static string LoginSubtitle => Get();

    public static string LoginButton => Get();

    public static string LoginWaiting => Get();

    public static string LoginWaitingHelp => Get();

    public static string LoginCancel => Get();

    public static string LoginError => Get();

    public static string LoginSessionEnded => Get();

    public static string LoginOffline => Get();

    public static string LoginStartupFailed => Get();

    public static string LoginUnexpected => Get();

    public static string LibraryTitle => Get();

    public static string LibraryEmpty => Get();

    public static string LibraryLoading => Get();

    public static string LibraryError => Get();

    public static string LibraryRetry => Get();

    public static string CatalogTitle => Get();

    public static string CatalogHint => Get();

    public static string CatalogAdd => Get();

    public static string CatalogAdding => Get();

    public static string CatalogAddError => Get();

    public static string GameInstall => Get();

    public static string InstallUnavailable => Get();

    public static string OpenGame => Get();

    public static string NoticeDismiss => Get();

    public static string MenuProfile => Get();

    public static string MenuSettings => Get();

    public static string MenuSignOut => Get();

    public static string SettingsTitle => Get();

    public static string SettingsBeta => Get();

    public static string SettingsBetaHelp => Get();

    public static string SettingsVersion => Get();

    public static string SettingsBack => Get();

    public static string ForcedTitle => Get();

    public static string ForcedMessage => Get();

    public static string ForcedVersions => Get();

    public static string UpdateBanner => Get();

    public static string UpdateBannerApply => Get();

    public static string ForcedDownloading => Get();

    public static string ForcedReady => Get();

    public static string ForcedChecking => Get();

    public static string ForcedUnavailable => Get();

    public static string ForcedApply => Get();

    public static string ForcedRetry => Get();

    public static string GameUpdate => Get();

    public static string GamePlay => Get();

    public static string GamePlaying => Get();

    public static string GameInstalling => Get();

    public static string GameUpdating => Get();

    public static string GameVerifying => Get();

    public static string GameQueued => Get();

    public static string GamePaused => Get();

    public static string GameMenu => Get();

    public static string MenuVerify => Get();

    public static string MenuUninstall => Get();

    public static string MenuOpenFolder => Get();

    public static string NavLibrary => Get();

    public static string NavDownloads => Get();

    public static string DownloadsTitle => Get();

    public static string DownloadsEmpty => Get();

    public static string DownloadPause => Get();

    public static string DownloadResume => Get();

    public static string DownloadCancel => Get();

    public static string DownloadRemove => Get();

    public static string DownloadKindInstall => Get();

    public static string DownloadKindUpdate => Get();

    public static string DownloadKindVerify => Get();

    public static string DownloadStateQueued => Get();

    public static string DownloadStatePaused => Get();

    public static string DownloadStateCompleted => Get();

    public static string DownloadStateFailed => Get();

    public static string DownloadStateCancelled => Get();

    public static string DownloadSpeed => Get();

    public static string DownloadEta => Get();

    public static string DownloadBytes => Get();

    public static string DownloadPercent => Get();

    public static string PhasePreparing => Get();

    public static string PhaseDownloading => Get();

    public static string PhaseBuilding => Get();

    public static string PhaseApplying => Get();

    public static string PhaseVerifying => Get();

    /// <summary>
    /// The Error* values are plain text lookups like the rest; mapping a failure to one of them
    /// happens outside this class.
    /// </summary>
    public static string ErrorManifestRejected => Get();

    public static string ErrorNoTrustedKeys => Get();

    public static string ErrorChunkCorrupt => Get();

    public static string ErrorNetwork => Get();

    public static string ErrorNotFound => Get();

    public static string ErrorNoAccess => Get();

    public static string ErrorDisk => Get();

    public static string ErrorInvalidPath => Get();

    public static string ErrorFileInUse => Get();

    public static string ErrorGameRunning => Get();

    public static string ErrorNotInstalled => Get();

    public static string ErrorFailed => Get();

    public static string ConfirmInstall => Get();

    public static string ConfirmLaunchInstall => Get();

    public static string ConfirmUpdate => Get();

    public static string ConfirmUninstall => Get();

    public static string ConfirmAccept => Get();

    public static string ConfirmCancel => Get();

    public static string NotInLibrary => Get();

    public static string SettingsInstallFolder => Get();

    public static string SettingsInstallFolderHelp => Get();

    public static string SettingsBrowse => Get();

    public static string SettingsSave => Get();

    public static string SettingsFolderSaved => Get();

    public static string SettingsParallel => Get();

    public static string SettingsParallelHelp => Get();

    public static string GameAlreadyInstalled => Get();

    public static string GameBusy => Get();

    /// <summary>
    /// Uses CurrentCulture, not CurrentUICulture, so numbers and dates follow regional settings.
    /// For example, 1.5 renders as "1,5" under es-ES. string.Format throws FormatException when the
    /// template references an index beyond args, for example "{1}" with one argument. Doubled
    /// braces in a template collapse to single ones.
    /// </summary>
    public static string Format(string template, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, template, args);

    /// <summary>Resuelve por clave C#; ausente → marcador visible (nunca crash).</summary>
    private static string Get([CallerMemberName] string key = "") =>
        Manager.GetString(key, CultureInfo.CurrentUICulture) ?? $"[{key}]";
}
