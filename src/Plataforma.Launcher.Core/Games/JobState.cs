namespace Plataforma.Launcher.Core.Games;

/// <summary>
/// Estado de un trabajo de la lista.
/// </summary>
public enum JobState
{
    /// <summary>
    /// Completed, Failed and Cancelled are the states that end a job.
    /// </summary>
    Queued,
    Running,
    Paused,
    Completed,
    Failed,
    Cancelled,
}
