using Avalonia;
using Avalonia.Threading;
using Jalsavo.ElementsHub.ControlPanel.ViewModels;

namespace Jalsavo.ElementsHub.ControlPanel.Views;

/// <summary>
/// The hub's live console output; new lines keep the view scrolled to the end.
/// </summary>
public partial class ConsolePage : PageBase
{
    private ConsoleViewModel? _console;

    public ConsolePage()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        if (_console is not null)
            _console.LinesAppended -= ScrollToEnd;

        _console = Shell?.Console;

        if (_console is not null)
            _console.LinesAppended += ScrollToEnd;
    }

    private void ScrollToEnd() => Dispatcher.UIThread.Post(() => Scroller.ScrollToEnd(), DispatcherPriority.Background);
}
