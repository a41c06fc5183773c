/*
 * Runs a fixed-size sign-in window where a user picks a remembered account tile, types a PIN if
 * the account has one, and is handed to the session coordinator once unlocked. The account service
 * supplies the remembered list and raises StateChanged, which this component turns into a
 * re-render. A timer refreshes the shown time every 15 seconds. Both the unlock path and the
 * browser sign-in path end in EnterApplication, which lets only the first call through. Dispose
 * detaches the event and stops the timer.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Zalralix.Components.Account;
using CorUI.Services.Alert;
using Zalralix.Services;

namespace Zalralix.Pages;

public partial class SignInScreen : ZalralixWindow, IDisposable
{  [Inject]
    private IUserAccountService Accounts { get; set; } = default!;
    [Inject]
    private ISessionCoordinator Session { get; set; } = default!;
    [Inject]
    private SplashService Splash { get; set; } = default!;
    [Inject]
    private IStringLocalizer<Global> L { get; set; } = default!;
    [Inject]
    private IAlertService Alerts { get; set; } = default!;
    public override int Width { get; set; } = 1040;
    public override int Height { get; set; } = 680;
    public override bool CanResize { get; set; }
    public override bool CanMaximize { get; set; }
    public override bool ShowMaximizeButton { get; set; }

    /// <summary>
    /// The remembered accounts.
    /// </summary>
    private IReadOnlyList<RememberedAccount> Remembered => Accounts.RememberedAccounts;

    /// <summary>
    /// Null when nothing is selected or the selected subject is no longer in the remembered list.
    /// </summary>
    private RememberedAccount? SelectedAccount => Remembered.FirstOrDefault(account => account.Subject == _selectedSubject);

    private string _pin = "";
    private string? _selectedSubject;
    private string? _feedback;
    private bool _unlocking;
    private bool _entering;
    private LockMode _mode;
    private DateTime _now = DateTime.Now;
    private System.Threading.Timer? _clock;
    private PinInput? _pinInput;

    protected override void OnInitialized()
    {
        _selectedSubject = Remembered.FirstOrDefault()?.Subject;
        Accounts.StateChanged += OnAccountsChanged;
        // The timer callback runs off the renderer's context, so the update goes through
        // InvokeAsync; the first tick comes after 15 seconds, then one every 15.
        _clock = new System.Threading.Timer(_ => _ = InvokeAsync(() =>
        {
            _now = DateTime.Now;
            StateHasChanged();
        }), null, TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15));
    }

    protected override void OnAfterRender(bool firstRender)
    {
        // The splash closes only after the first render, so this screen is already drawn when it
        // goes.
        if (firstRender) Splash.Close();
    }

    public void Dispose()
    {
        Accounts.StateChanged -= OnAccountsChanged;
        _clock?.Dispose();
    }

    /// <summary>
    /// StateChanged may fire from any thread, hence the re-render is marshalled through
    /// InvokeAsync.
    /// </summary>
    private void OnAccountsChanged() => _ = InvokeAsync(StateHasChanged);

    private void Select(string subject)
    {
        // Picking the tile that is already selected keeps the typed PIN and the feedback.
        if (_selectedSubject == subject) return;
        _selectedSubject = subject;
        _pin = "";
        _feedback = null;
    }

    private void ShowNewAccount()
    {
        _mode = LockMode.NewAccount;
        _feedback = null;
    }

    private void ShowTiles()
    {
        _mode = LockMode.Tiles;
        // An existing selection is kept; the first remembered account is chosen only when none is
        // set.
        _selectedSubject ??= Remembered.FirstOrDefault()?.Subject;
    }

    private async Task Forget(string subject)
    {
        // Falls back to the raw subject when no remembered account with that subject has a display
        // name.
        var name = Remembered.FirstOrDefault(account => account.Subject == subject)?.DisplayName ?? subject;
        if (!await Alerts.ShowConfirm(L["Remove {0} from this computer?", name], L["To use the account here again, sign in once more in the browser; that needs internet. Measurements stay in the database."], new AlertConfirmOptions
            {
                ConfirmButton = L["Remove"],
                CancelButton = L["Cancel"],
                Style = AlertStyle.Danger
            })) return;
        Accounts.Forget(subject);
        // The selection moves to the first remaining account, or to null if none remain.
        _selectedSubject = Remembered.FirstOrDefault()?.Subject;
        _pin = "";
        _feedback = null;
    }

    private async Task Unlock()
    {
        // Returns with no selection or while an unlock is in flight, so repeated presses send one
        // request.
        if (_selectedSubject is not { } subject || _unlocking) return;
        _unlocking = true;
        _feedback = L["Signing in..."];
        StateHasChanged();
        // The typed PIN is sent only for accounts flagged with a PIN; all others pass null.
        var result = await Accounts.Unlock(subject, SelectedAccount?.HasPin == true ? _pin : null);
        _unlocking = false;
        switch (result)
        {
            case UnlockResult.Unlocked:
                _feedback = null;
                await EnterApplication();
                break;
            case UnlockResult.WrongPin:
                _feedback = L["That PIN is not right."];
                if (_pinInput != null) await _pinInput.Reject();
                break;
            // Any other result clears the typed PIN and the feedback without showing a message.
            default:
                _feedback = null;
                _pin = "";
                break;
        }
    }

    /// <summary>
    /// A sign-in with a browser returned to the lock. If the account has a PIN it is usable right away, the new session already proves the person; otherwise the user is offered a PIN for next time.
    /// </summary>
    private async Task OnBrowserSignedIn()
    {
        if (Accounts.CurrentUser is not { } user) return;
        _selectedSubject = user.Subject;
        if (!Accounts.HasPin(user.Subject))
        {
            _mode = LockMode.PinSetup;
            return;
        }
        await EnterApplication();
    }

    private async Task EnterApplication()
    {
        // Set here and never cleared, so later calls return without calling the coordinator again.
        if (_entering) return;
        _entering = true;
        await Session.EnterApplication();
    }

    private enum LockMode
    {
        Tiles,
        NewAccount,
        PinSetup
    }
}
