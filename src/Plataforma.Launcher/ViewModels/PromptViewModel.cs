using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Plataforma.Launcher.Resources;

namespace Plataforma.Launcher.ViewModels;

/// <summary>
///     The confirm‑action slot's view model — a two‑button prompt that asks before doing what it names.
///
///     Reusable by design. Handing it a question and an action to run, so the next two‑button prompt is
///     a new <c>PromptView</c> slot wired to a new pair of messages, not a new piece of machinery. Fully
///     localised: <see cref="Text" /> is handed in already translated, and the two buttons share one
///     resource identity across every prompt, since they mean the same thing wherever they appear.
/// </summary>
public sealed class PromptViewModel : ViewModelBase
{
    /// <summary>
    ///     Builds a prompt.
    /// </summary>
    /// <param name="text">The question, already localised by the caller.</param>
    /// <param name="accept">Runs when the player confirms.</param>
    /// <param name="close">Puts the prompt away. Runs before <paramref name="accept"/> starts, so the
    /// dialog is already closed rather than still open over the work it began.</param>
    public PromptViewModel(string text, Func<Task> accept, Action close)
    {
        // The text is stored as given. An empty string shows an empty question with working
        // buttons.
        Text = text;
        AcceptCommand = new AsyncRelayCommand(async () =>
        {
            // Closing first takes the prompt down before the action's first await, so it never
            // stays open over the work. If the action throws, the prompt is already gone.
            close();
            // AsyncRelayCommand reports itself as not executable while this runs, which blocks a
            // second accept from starting overlapping work.
            await accept();
        });
        // Cancel shares the same close delegate, so both buttons put the prompt away the same way.
        CancelCommand = new RelayCommand(close);
    }

    /// <summary>The question itself, already phrased and translated.</summary>
    public string Text { get; }

    /// <summary>The accepting button's caption — the same for every prompt, because it names the
    /// choice rather than its subject.</summary>
    public string AcceptText => Strings.ConfirmAccept;

    /// <summary>The backing-out button's caption — the same for every prompt, because it names the
    /// choice rather than its subject.</summary>
    public string CancelText => Strings.ConfirmCancel;

    /// <summary>Confirms: puts the prompt away, then runs the action the player asked for.</summary>
    public IAsyncRelayCommand AcceptCommand { get; }

    /// <summary>Backs out without doing anything — just puts the prompt away.</summary>
    public IRelayCommand CancelCommand { get; }
}
