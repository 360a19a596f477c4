using System.Diagnostics;
using System.Threading.Channels;
using Plataforma.Launcher.Core.Auth;

namespace Plataforma.Launcher.Core.Games;

/// <summary>
/// Los fallos conocidos durante una instalación, una actualización o una verificación. El mensaje es el que verá quien
/// lanza: en español y sin detalles técnicos ni rutas del equipo.
/// </summary>
public sealed class GameInstallException : Exception
{
  public GameInstallException(GameInstallError error, string message, Exception? inner = null)
    : base(message, inner)
  {
    Error = error;
  }

  public GameInstallError Error { get; }
}

/// <summary>
/// Una instalación, actualización o verificación en curso. La interfaz obtiene de aquí el porcentaje, la velocidad y el
/// tiempo restante, y desde aquí se pausa, se reanuda o se cancela.
/// </summary>
public sealed class DownloadJob
{
  private readonly Lock _lock = new();
  private JobState _state;
  private TransferProgress? _progress;
  private GameInstallError? _error;
  private string? _errorMessage;
  private InstallOutcome? _outcome;

  public DownloadJob(string slug, string title, JobKind kind)
  {
    Slug = slug;
    Title = title;
    Kind = kind;
    Control = new();
  }

  public Guid Id { get; } = Guid.NewGuid();

  public string Slug { get; }

  public string Title { get; }

  public JobKind Kind { get; }

  public TransferControl Control { get; }

  public CancellationTokenSource Cancellation { get; } = new();

  public JobState State => Read(() => _state);

  public TransferProgress? Progress => Read(() => _progress);

  public GameInstallError? Error => Read(() => _error);

  public string? ErrorMessage => Read(() => _errorMessage);

  public InstallOutcome? Outcome => Read(() => _outcome);

  public bool IsActive => State is JobState.Queued or JobState.Running or JobState.Paused;

  /// <summary>
  /// Null arguments keep the previous value, so a state change alone does not erase progress, error
  /// or outcome; a field can never be cleared back to null this way.
  /// </summary>
  public void Set(JobState state, TransferProgress? progress = null, GameInstallError? error = null, string? message = null, InstallOutcome? outcome = null)
  {
    using (_lock.EnterScope())
    {
      _state = state;
      _progress = progress ?? _progress;
      _error = error ?? _error;
      _errorMessage = message ?? _errorMessage;
      _outcome = outcome ?? _outcome;
    }
  }

  /// <summary>
  /// Changes only the progress, leaving the state as the pause or resume calls set it.
  /// </summary>
  public void SetProgress(TransferProgress progress)
  {
    using (_lock.EnterScope())
    {
      _progress = progress;
    }
  }

  private T Read<T>(Func<T> read)
  {
    using (_lock.EnterScope())
    {
      return read();
    }
  }
}

/// <summary>
/// Instala, actualiza, verifica, desinstala y lanza los juegos. Las instalaciones, actualizaciones y verificaciones pasan
/// por una cola que atienden tantos trabajadores como indique la configuración, y cada juego tiene como mucho un trabajo
/// en marcha.
/// </summary>
/// <remarks>
/// Las comprobaciones de actualización y las preguntas de estado, en cambio, pueden ir todas a la vez y no entran en la
/// cola: ninguna descarga un juego.
/// </remarks>
public sealed class GameManager : IGameManager, IAsyncDisposable
{
  private const int MaxFinishedJobs = 20;

  private readonly InstallService _install;
  private readonly GameUpdateService _updates;
  private readonly VerifyService _verify;
  private readonly UninstallService _uninstall;
  private readonly GameProcessService _process;
  private readonly InstallRegistry _registry;
  private readonly Lock _lock = new();
  private readonly List<DownloadJob> _jobs = [];
  private readonly Channel<DownloadJob> _queue = Channel.CreateUnbounded<DownloadJob>();
  private readonly CancellationTokenSource _stop = new();
  private readonly List<Task> _workers = [];
  private IReadOnlyDictionary<string, InstalledGame> _installed = new Dictionary<string, InstalledGame>();

  public GameManager(
    InstallService install,
    GameUpdateService updates,
    VerifyService verify,
    UninstallService uninstall,
    GameProcessService process,
    InstallRegistry registry,
    GamesOptions options)
  {
    _install = install;
    _updates = updates;
    _verify = verify;
    _uninstall = uninstall;
    _process = process;
    _registry = registry;
    Refresh();

    // El estado de un juego cambia cuando su proceso arranca o termina, o cuando se detecta que hay una actualización.
    _process.StateChanged += slug => StatusChanged?.Invoke(slug);
    // An empty slug tells listeners that more than one game may have changed.
    _updates.Changed += () => StatusChanged?.Invoke(string.Empty);
    // Discarded on purpose: NotifyAsync catches its own failures, so the event handler does not
    // wait for the running game.
    _updates.UpdateDetected += (slug, version) => _ = NotifyAsync(slug, version);

    // At least one worker always runs, even when ConcurrentJobs is zero or negative, so the queue
    // is never left unattended.
    for (int worker = 0; worker < Math.Max(1, options.ConcurrentJobs); worker++)
    {
      _workers.Add(Task.Run(() => WorkerAsync(_stop.Token)));
    }
  }

  public event Action<string>? StatusChanged;

  public event Action? JobsChanged;

  /// <summary>Mira si hay versiones nuevas, sin descargar nada. Pregunta sólo por esto, así que no pasa por la cola.</summary>
  public Task CheckUpdatesAsync(CancellationToken cancellationToken) => _updates.CheckAsync(cancellationToken);

  /// <summary>Dónde está instalado un juego, o nada si no lo está.</summary>
  public string? FolderOf(string slug) => InstalledGameFor(slug) is null ? null : _registry.FolderFor(slug);

  public IReadOnlyList<DownloadJob> Jobs
  {
    get
    {
      using (_lock.EnterScope())
      {
        // A copy, so callers can enumerate while workers add or trim jobs.
        return [.. _jobs];
      }
    }
  }

  /// <summary>La instalación registrada de un juego, o nada si no está instalado.</summary>
  public InstalledGame? InstalledGameFor(string slug)
  {
    using (_lock.EnterScope())
    {
      return _installed.GetValueOrDefault(slug);
    }
  }

  public DownloadJob? ActiveJob(string slug)
  {
    using (_lock.EnterScope())
    {
      return _jobs.LastOrDefault(job => job.Slug == slug && job.IsActive);
    }
  }

  public DownloadJob? LastJob(string slug)
  {
    using (_lock.EnterScope())
    {
      return _jobs.LastOrDefault(job => job.Slug == slug);
    }
  }

  public GameStatus GetStatus(string slug)
  {
    // A running process wins over everything else, then an active job, then installation and
    // update state.
    if (_process.IsRunning(slug))
    {
      return GameStatus.Playing;
    }

    if (ActiveJob(slug) is { } job)
    {
      return job.Kind switch
      {
        JobKind.Install => GameStatus.Installing,
        JobKind.Update => GameStatus.Updating,
        _ => GameStatus.Verifying
      };
    }

    if (InstalledGameFor(slug) is null)
    {
      return GameStatus.NotInstalled;
    }

    return _updates.AvailableFor(slug) is null ? GameStatus.Ready : GameStatus.UpdateAvailable;
  }

  public void Refresh()
  {
    IReadOnlyDictionary<string, InstalledGame> installed = _registry.Installed();
    using (_lock.EnterScope())
    {
      _installed = installed;
    }
  }

  public DownloadJob Install(string slug, string title) => Enqueue(slug, title, JobKind.Install);

  public DownloadJob Update(string slug, string title) => Enqueue(slug, title, JobKind.Update);

  public DownloadJob Verify(string slug, string title) => Enqueue(slug, title, JobKind.Verify);

  public async Task UninstallAsync(string slug)
  {
    // Uninstalling while a job writes into the same folder would leave both half done.
    if (ActiveJob(slug) is not null)
    {
      throw new GameInstallException(GameInstallError.Failed, "Espera a que termine la descarga o cancélala antes de desinstalar.");
    }

    // Sin tope a lo que tarde: no debe quedar a medias.
    await _uninstall.UninstallAsync(slug, CancellationToken.None);
    _updates.Forget(slug);
    Refresh();
    StatusChanged?.Invoke(slug);
  }

  public async Task<LaunchedGame> LaunchAsync(string slug)
  {
    if (ActiveJob(slug) is not null)
    {
      throw new GameInstallException(GameInstallError.Failed, "El juego se está instalando o actualizando.");
    }

    return await _process.LaunchAsync(slug);
  }

  public void Pause(Guid id)
  {
    if (Find(id) is { IsActive: true } job)
    {
      job.Control.Pause();
      // Only a running job becomes Paused; a queued job keeps Queued and starts paused when a
      // worker picks it up.
      if (job.State == JobState.Running)
      {
        job.Set(JobState.Paused);
      }

      JobsChanged?.Invoke();
    }
  }

  public void Resume(Guid id)
  {
    if (Find(id) is { IsActive: true } job)
    {
      job.Control.Resume();
      if (job.State == JobState.Paused)
      {
        job.Set(JobState.Running);
      }

      JobsChanged?.Invoke();
    }
  }

  public void Cancel(Guid id)
  {
    if (Find(id) is not { IsActive: true } job)
    {
      return;
    }

    // The control is resumed after cancelling so a paused transfer wakes up, sees the token and
    // ends.
    job.Cancellation.Cancel();
    job.Control.Resume();

    // Si todavía espera hueco, el trabajador no verá la señal: se da por cancelado aquí mismo.
    if (job.State == JobState.Queued)
    {
      job.Set(JobState.Cancelled);
      OnFinished(job);
    }
  }

  public void Remove(Guid id)
  {
    using (_lock.EnterScope())
    {
      // Active jobs are never removed, since a worker still holds them and would report into a job
      // no longer listed.
      _jobs.RemoveAll(job => job.Id == id && !job.IsActive);
    }

    JobsChanged?.Invoke();
  }

  public async ValueTask DisposeAsync()
  {
    // Workers stop taking new jobs first; then running jobs are cancelled and woken from pause.
    await _stop.CancelAsync();
    _queue.Writer.TryComplete();
    foreach (DownloadJob job in Jobs.Where(job => job.IsActive))
    {
      job.Cancellation.Cancel();
      job.Control.Resume();
    }

    try
    {
      // Waits at most five seconds for workers to finish.
      await Task.WhenAll(_workers).WaitAsync(TimeSpan.FromSeconds(5));
    }
    catch (Exception exception) when (exception is TimeoutException or OperationCanceledException)
    {
      // Una instalación remisa no debe impedir cerrar el launcher.
    }

    // The process service is disposed only after the workers stop or the wait runs out.
    await _process.DisposeAsync();
    _stop.Dispose();
  }

  private DownloadJob Enqueue(string slug, string title, JobKind kind)
  {
    DownloadJob job;
    using (_lock.EnterScope())
    {
      // Ya hay algo en marcha para este juego: no se duplica el trabajo ni el disco.
      if (_jobs.LastOrDefault(candidate => candidate.Slug == slug && candidate.IsActive) is { } active)
      {
        return active;
      }

      // Old finished jobs of this game are dropped so LastJob reports the new one.
      _jobs.RemoveAll(candidate => candidate.Slug == slug && !candidate.IsActive);
      job = new DownloadJob(slug, title, kind);
      _jobs.Add(job);
    }

    // Subscribed outside the lock so the handler never runs while the list is held.
    job.Control.PausedChanged += () => JobsChanged?.Invoke();
    // The channel is unbounded, so TryWrite only fails once DisposeAsync has completed the writer.
    _queue.Writer.TryWrite(job);
    JobsChanged?.Invoke();
    StatusChanged?.Invoke(slug);

    return job;
  }

  private DownloadJob? Find(Guid id)
  {
    using (_lock.EnterScope())
    {
      return _jobs.FirstOrDefault(job => job.Id == id);
    }
  }

  private async Task WorkerAsync(CancellationToken stop)
  {
    try
    {
      await foreach (DownloadJob job in _queue.Reader.ReadAllAsync(stop))
      {
        // A job cancelled while queued was already finished by Cancel and must not run.
        if (job.State != JobState.Cancelled)
        {
          await RunAsync(job, stop);
        }
      }
    }
    catch (OperationCanceledException)
    {
      // Al cerrar el launcher se deja de atender la cola.
    }
  }

  private async Task RunAsync(DownloadJob job, CancellationToken stop)
  {
    // Either closing the launcher or cancelling this job stops the operation.
    CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(stop, job.Cancellation.Token);
    try
    {
      // A job paused while still queued starts as Paused instead of flipping to Running.
      job.Set(job.Control.IsPaused ? JobState.Paused : JobState.Running, TransferProgress.Start(TransferPhase.Preparing));
      JobsChanged?.Invoke();

      SynchronousProgress progress = new(value =>
      {
        job.SetProgress(value);
        JobsChanged?.Invoke();
      });

      try
      {
        InstallOutcome? outcome = null;
        switch (job.Kind)
        {
          case JobKind.Install:
            outcome = await _install.InstallAsync(job.Slug, job.Control, progress, linked.Token);
            _updates.Forget(job.Slug);
            break;
          case JobKind.Update:
            outcome = await _updates.UpdateAsync(job.Slug, job.Control, progress, linked.Token);
            break;
          default:
            // la cuenta de lo encontrado no va a la interfaz
            outcome = (await _verify.VerifyAsync(job.Slug, true, job.Control, progress, linked.Token)).Repair;
            break;
        }

        // A completed job reports a full progress of 1 out of 1 regardless of the last reported
        // value.
        Finish(job, JobState.Completed, new TransferProgress(TransferPhase.Done, 1, 1, 0d, null, 0, 0), outcome: outcome);
      }
      catch (OperationCanceledException)
      {
        Finish(job, JobState.Cancelled);
      }
      catch (GameInstallException exception)
      {
        Finish(job, JobState.Failed, error: exception.Error, message: exception.Message);
      }
      catch (SessionExpiredException exception)
      {
        // La sesión caducó: hay que volver a entrar.
        Finish(job, JobState.Failed, error: GameInstallError.Network, message: exception.Message);
      }
      catch (Exception exception)
      {
        Trace.TraceError("Falló un trabajo de {0} para {1}: {2}", job.Kind, job.Slug, exception.GetType().Name);
        Finish(job, JobState.Failed, error: GameInstallError.Failed, message: exception.Message);
      }
    }
    finally
    {
      linked.Dispose();
    }
  }

  private void Finish(DownloadJob job, JobState state, TransferProgress? progress = null, GameInstallError? error = null, string? message = null, InstallOutcome? outcome = null)
  {
    // The registry is reread before the final state is published, so listeners reacting to the
    // finish see the new installation.
    Refresh();
    job.Set(state, progress, error, message, outcome);
    OnFinished(job);
  }

  private void OnFinished(DownloadJob job)
  {
    using (_lock.EnterScope())
    {
      // Keeps only the last 20 finished jobs, dropping the oldest; with 23 finished, the first 3
      // go.
      List<DownloadJob> finished = _jobs.Where(candidate => !candidate.IsActive).ToList();
      foreach (DownloadJob old in finished.Take(Math.Max(0, finished.Count - MaxFinishedJobs)))
      {
        _jobs.Remove(old);
      }
    }

    JobsChanged?.Invoke();
    StatusChanged?.Invoke(job.Slug);
  }

  private async Task NotifyAsync(string slug, string version)
  {
    try
    {
      await _process.NotifyUpdateRequiredAsync(slug, version);
    }
    catch (Exception exception) when (exception is not OperationCanceledException)
    {
      // Only the exception type is logged, keeping messages and paths out of the trace.
      Trace.TraceWarning("No se pudo avisar al juego de la actualización ({0}).", exception.GetType().Name);
    }
  }

  /// <summary>Informa del progreso en el mismo hilo que lo emite, sin pasar por el planificador, para que la interfaz al
  /// volver a pintar ya tenga la cifra nueva.</summary>
  private sealed class SynchronousProgress(Action<TransferProgress> report) : IProgress<TransferProgress>
  {
    public void Report(TransferProgress value) => report(value);
  }
}
