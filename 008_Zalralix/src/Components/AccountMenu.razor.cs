using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Zalralix.Services;

namespace Zalralix.Components
{
    /// <summary>
    /// Account control for the top navbar. Signed out it shows an account
    /// icon with a panel offering sign-in and account creation; signed in it
    /// shows the user's initials with a panel carrying the profile portal,
    /// user switching and sign-out actions. Visibility is owned by the shared
    /// <see cref="IUserAccountService"/>, so no page needs to be told when the
    /// state changes.
    /// </summary>
    public partial class AccountMenu : ComponentBase, IDisposable
    {
        [Parameter]
        public string ButtonClass { get; set; } = "nav icon";

        /// <summary>
        /// When true, the signed-in control shows the user's display name and
        /// account email beside the icon, so the chip identifies who is
        /// working. It makes the control wider, so it only belongs where there
        /// is room for it.
        /// </summary>
        [Parameter]
        public bool ShowIdentity { get; set; }

        [Inject] private IUserAccountService Accounts { get; set; } = null!;
        [Inject] private CorUI.Services.Alert.IAlertService AlertService { get; set; } = null!;
        [Inject] private ISessionCoordinator Session { get; set; } = null!;
        [Inject] private IStringLocalizer<Global> L { get; set; } = null!;

        protected override void OnInitialized()
        {
            // The service is shared and outlives this component, so the handler must be removed in
            // Dispose or the service keeps the menu alive and calls into a disposed component.
            Accounts.StateChanged += OnAccountsChanged;
        }

        public void Dispose()
        {
            Accounts.StateChanged -= OnAccountsChanged;
        }

        private void OnAccountsChanged()
        {
            // The event may be raised off the renderer's thread, so the re-render is marshalled
            // through InvokeAsync rather than called directly.
            _ = InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// The secondary line for the signed-in user, or null when there is no
        /// email to show.
        /// </summary>
        private static string? SecondaryEmail(Jalsavo.SeltaVex.Identity.UserProfile user)
        {
            return Helpers.AccountLabels.SecondaryEmail(user.DisplayName, user.Email);
        }

        private Task SwitchUser()
        {
            return Session.SwitchUser();
        }

        private bool _busy;

        private async Task SignIn()
        {
            if (_busy) return;
            _busy = true;
            try
            {
                await Accounts.SignInAsync();
            }
            catch (Exception ex)
            {
                await AlertService.ShowError(L["Sign in"], ex.Message);
            }
            finally
            {
                _busy = false;
                await InvokeAsync(StateHasChanged);
            }
        }

        private async Task SignOut()
        {
            // Repeated clicks while a sign-out is in flight return here instead of starting a
            // second one; the same flag disables the switch-user and sign-in buttons.
            if (_busy) return;
            _busy = true;
            try
            {
                await Session.SignOut();
            }
            catch (Exception ex)
            {
                // A failed sign-out is reported to the user rather than thrown, so the menu stays
                // usable and the busy flag is still cleared below.
                await AlertService.ShowError(L["Sign out"], ex.Message);
            }
            finally
            {
                _busy = false;
                // Re-render after the await so the buttons re-enable even when the call finished
                // outside an event handler's render cycle.
                await InvokeAsync(StateHasChanged);
            }
        }
    }
}
