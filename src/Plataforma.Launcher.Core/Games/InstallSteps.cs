/*
 * Holds fixed string names for install steps: file staging and three commit steps.
 */
namespace Plataforma.Launcher.Core.Games;

public static class InstallSteps
{
    public const string StageFile = "stage-file";
    public const string CommitBackup = "commit-backup";
    public const string CommitPlace = "commit-place";
    public const string CommitState = "commit-state";
}
