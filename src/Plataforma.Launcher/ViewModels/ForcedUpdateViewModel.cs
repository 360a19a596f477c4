using System.Diagnostics;
using CommunityToolkit.Mvvm.Input;
using Plataforma.Launcher.Core.Updates;
using Plataforma.Launcher.Resources;

namespace Plataforma.Launcher.ViewModels;

/// <summary>
/// Pantalla de actualización obligatoria: esta versión quedó por debajo del mínimo y el launcher no
/// sigue hasta actualizarse. Lee el estado en vivo del servicio; <see cref="Refresh"/> avisa a la vista.
/// </summary>
public sealed partial class ForcedUpdateViewModel : ViewModelBase
{
    private readonly ISelfUpdateService _updates;

    public ForcedUpdateViewModel(ISelfUpdateService updates) => _updates = updates;

    public string VersionsText =>
        Strings.Format(Strings.ForcedVersions, _updates.CurrentVersion, _updates.MinSupported ?? "?");

    /// <summary>Buscando, descargando con su porcentaje, lista, o no disponible.</summary>
    public string StateText => _updates.State switch
    {
        UpdateState.Idle or UpdateState.Checking => Strings.ForcedChecking,
        UpdateState.Downloading => Strings.Format(Strings.ForcedDownloading, _updates.DownloadProgress),
        UpdateState.ReadyToApply => Strings.ForcedReady,
        _ => Strings.ForcedUnavailable,
    };

    public bool IsDownloading => _updates.State == UpdateState.Downloading;

    public int DownloadProgress => _updates.DownloadProgress;

    public bool CanApply => _updates.IsReadyToApply;

    /// <summary>Reintentar solo cuando el último intento terminó sin nada que aplicar.</summary>
    public bool CanRetry => !CanApply && _updates.State is UpdateState.Failed or UpdateState.Unavailable or UpdateState.UpToDate;

    /// <summary>Vuelve a leer el servicio y avisa a la vista.</summary>
    public void Refresh() => OnPropertyChanged(string.Empty);

    [RelayCommand]
    private void Apply() => _updates.ApplyAndRestart();

    [RelayCommand]
    private async Task RetryAsync()
    {
        try
        {
            await _updates.CheckNowAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            // The service reports its own state; a failure here just leaves Retry on offer.
            Trace.TraceWarning("Falló la actualización obligatoria ({0}).", ex.GetType().Name);
        }

        Refresh();
    }
}
