/*
 * Named stages of an update, from idle through checking and downloading to ready to apply, failed
 * or unavailable.
 */
namespace Plataforma.Launcher.Core.Updates;

public enum UpdateState
{
    Idle,
    Checking,
    UpToDate,
    Downloading,
    ReadyToApply,
    Failed,
    Unavailable,
}
