using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using CorUI.Controls;
using CorUI.Services.Localization;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Zalralix.Components.Account;
using Zalralix.Components.Legal;
using Zalralix.Components.Open;
using Zalralix.Helpers;
using Zalralix.Services;
using Zalralix.Services.Legal;
using Zalralix.Services.Open;
using Jalsavo.SeltaVex;
using Jalsavo.SeltaVex.Helpers;
using Jalsavo.SeltaVex.Identity;
using Jalsavo.SeltaVex.Logger;
namespace Zalralix.Pages;

/// <summary>
/// First-start wizard: a side rail shows the steps, the stage walks the user through language,
/// terms, the account, a few basic settings and the first measurement file.
/// <para>
/// Terms and the account are required, everything else can be changed later in the settings.
/// </para>
/// </summary>
public partial class FirstStartWizard : ZalralixWindow, IDisposable
{
   public override int Width { get; set; } = 1040;
   public override int Height { get; set; } = 680;
   public override bool CanResize { get; set; } = false;
   public override bool CanMaximize { get; set; } = false;
   public override bool ShowMaximizeButton { get; set; } = false;
   [Inject] private IUserAccountService Accounts { get; set; } = default!;
   [Inject] private WindowDropRouter DropRouter { get; set; } = default!;
   [Inject] private ICultureSwitcher Culture { get; set; } = default!;
   [Inject] private IThemeService Theme { get; set; } = default!;
   [Inject] private IUiPreferencesService UiPreferences { get; set; } = default!;
   [Inject] private IFirstStartService FirstStart { get; set; } = default!;
   [Inject] private ITermsAcceptance Terms { get; set; } = default!;
   [Inject] private ISessionCoordinator Session { get; set; } = default!;
   [Inject] private IMeasurementService MeasurementService { get; set; } = default!;
   [Inject] private SplashService Splash { get; set; } = default!;
   [Inject] private IStringLocalizer<Global> L { get; set; } = default!;

   /// <summary>
   /// Keeps only the part before the first '+', so a version such as "2.1.0+abc" shows as "2.1.0".
   /// </summary>
   private static string AppVersion
      => AppHelpers.GetCurrentVersion(System.Reflection.Assembly.GetEntryAssembly()
         ?? System.Reflection.Assembly.GetExecutingAssembly()).Split('+')[0];

   private enum WizardStep { Welcome, Terms, Account, Preferences, FirstData, Done }

   private static readonly WizardStep[] Steps = Enum.GetValues<WizardStep>();
   /// <summary>
   /// Static so the target step survives the client reload that a culture change triggers; a fresh
   /// instance reads it once in OnInitialized and clears it.
   /// </summary>
   private static WizardStep? _stepAfterCultureChange;

   private WizardStep _step;
   private string _culture = "en-US";

   // First data step.
   private string? _importedBundleId;
   private string? _importedName;
   private string? _importError;

   // Account step.
   private bool _pinSkipped;
   private bool _termsAccepted;
   private bool _entering;

   /// <summary>
   /// The account step blocks Continue until someone is signed in; the PIN stays optional.
   /// </summary>
   private bool CanContinue => _step switch
   {
      WizardStep.Terms => _termsAccepted,
      WizardStep.Account => Accounts.CurrentUser is not null,
      WizardStep.FirstData => true,
      _ => true,
   };

   protected override void OnInitialized()
   {
      DropRouter.FilesDropped = paths =>
      {
         // Drops only import on the first-data step; on every other step they are ignored.
         if (_step != WizardStep.FirstData) return Task.CompletedTask;
         // The drop arrives from outside the render context, so the import runs through
         // InvokeAsync.
         return InvokeAsync(() => Import(paths));
      };
      // Seeds the checkbox from a previous acceptance, so returning to this step keeps it ticked.
      _termsAccepted = Terms.IsAccepted;
      // Matches the current UI culture against the supported list so that one language button
      // shows as selected.
      _culture = UiCultures.Match(System.Globalization.CultureInfo.CurrentUICulture.Name);

      if (_stepAfterCultureChange is { } step)
      {
         _step = step;
         _stepAfterCultureChange = null;
      }
      Accounts.StateChanged += OnAccountsChanged;
   }

   protected override async Task OnAfterRenderAsync(bool firstRender)
   {
      // Only the first render sets up the services; later renders must not subscribe the handlers
      // again.
      if (!firstRender) return;
      // The wizard is the first window after the splash, so the splash leaves here.
      Splash.Close();
      // Both services initialise before the summary and choice buttons read Mode and ExpertMode,
      // and StateHasChanged then redraws them with the loaded values.
      await Theme.Initialize();
      await UiPreferences.Initialize();
      Theme.ModeChanged += OnPreferencesChanged;
      UiPreferences.Changed += OnPreferencesChanged;
      StateHasChanged();
   }

   /// <summary>The three appearance choices, lightest look first.</summary>
   private (ThemeMode Mode, string Icon, string Label)[] ThemeOptions =>
   [
      (ThemeMode.Light, "sun", ThemeLabel(ThemeMode.Light)),
      (ThemeMode.Dark, "moon", ThemeLabel(ThemeMode.Dark)),
      (ThemeMode.System, "monitor", ThemeLabel(ThemeMode.System)),
   ];

   private string ThemeLabel(ThemeMode mode) => mode switch
   {
      ThemeMode.Light => L["Light"],
      ThemeMode.Dark => L["Dark"],
      _ => L["Appearance System"],
   };

   // Theme and mode apply as soon as they are picked, exactly like in the settings, so the
   // wizard previews the look of the app.
   private Task SetTheme(ThemeMode mode) => Theme.SetMode(mode);
   private Task SetExpertMode(bool expertMode) => UiPreferences.SetExpertMode(expertMode);

   /// <summary>
   /// Change events can come from outside the renderer, so the redraw goes through InvokeAsync.
   /// </summary>
   private void OnPreferencesChanged() => InvokeAsync(StateHasChanged);

   public void Dispose()
   {
      // Clears the drop handler so files dropped after the wizard closes no longer reach this
      // instance.
      DropRouter.FilesDropped = null;
      Accounts.StateChanged -= OnAccountsChanged;
      Theme.ModeChanged -= OnPreferencesChanged;
      UiPreferences.Changed -= OnPreferencesChanged;
   }

   private void OnAccountsChanged() => InvokeAsync(StateHasChanged);

   /// <summary>Step labels for the rail.</summary>
   private string StepTitle(WizardStep step) => step switch
   {
      WizardStep.Welcome => L["Welcome"],
      WizardStep.Terms => L["Terms of use"],
      WizardStep.Account => L["Account"],
      WizardStep.Preferences => L["Basic settings"],
      WizardStep.FirstData => L["Measurements"],
      _ => L["Ready"],
   };

   /// <summary>
   /// Relies on declaration order: steps before the current one are done.
   /// </summary>
   private string RailClass(WizardStep step) =>
      step == _step ? "current" : step < _step ? "done" : "";

   private void Next()
   {
      // Done is the last step; without the bound, incrementing past it would give an enum value
      // with no case to render.
      if (!CanContinue || (int)_step >= (int)WizardStep.Done)
         return;
      // Leaving the terms step with the box ticked is what records the acceptance.
      if (_step == WizardStep.Terms && !Terms.IsAccepted)
         Terms.Accept();
      _step++;
   }

   private void Back()
   {
      if (_step > WizardStep.Welcome)
         _step--;
   }

   /// <summary>
   /// Language choice: applying it reloads the client, so the wizard continues afterwards on
   /// the next step instead of starting over.
   /// </summary>
   private void SelectCulture(string culture)
   {
      // Picking the language already in use skips the reload and just advances.
      if (UiCultures.Match(Culture.CurrentCulture.Name) == culture)
      {
         Next();
         return;
      }

      _culture = culture;
      // Store the step to resume on before switching, since SetCulture reloads the client and this
      // instance is gone afterwards. From Welcome this resumes on Terms.
      _stepAfterCultureChange = _step + 1;
      Culture.SetCulture(culture);
   }

   private bool IsSelectedCulture(string culture) => UiCultures.Match(_culture) == culture;

   private void OnSignedIn() => StateHasChanged();
   private void OnPinSaved() => StateHasChanged();
   private void SkipPin() => _pinSkipped = true;

   private Task Import() => Import([]);

   /// <summary>
   /// The optional first import through the open dialog. The first imported table opens with
   /// the workspace when the wizard is finished.
   /// </summary>
   private async Task Import(IReadOnlyList<string> preselected)
   {
      // Clears the previous error so a successful retry no longer shows it.
      _importError = null;
      try
      {
         var result = await OpenDialog.Show(new OpenDialogRequest { Preselected = preselected });
         // An empty result, such as a cancelled dialog, keeps any earlier import.
         if (result.Tables.Count > 0)
         {
            // Only the first table is remembered; any others are not carried into the workspace.
            _importedBundleId = result.Tables[0].BundleId;
            _importedName = result.Tables[0].Name;
         }
      }
      catch (Exception ex)
      {
         RLog.Warning(ex, "Import in the first-start wizard failed");
         // The message is shown as-is under the import buttons on this step.
         _importError = ex.Message;
      }
   }

   private async Task Finish()
   {
      // Guards against a second click while EnterApplication is pending; the flag is never reset,
      // so Finish runs at most once per instance.
      if (_entering)
         return;
      _entering = true;

      // The wizard never shows again from here on; the imported bundle is the first
      // measurement the workspace opens with.
      FirstStart.MarkCompleted();
      // A null bundle id and name mean no import was made, and the workspace starts empty.
      await Session.EnterApplication(_importedBundleId, _importedName);
   }
}
