/*
 * Builds a centred stack of a Fluent icon, a title and a wrapped body. Each child is bound to one
 * of the control's styled properties, so setting Icon, Title or Body in markup or by binding
 * updates the matching child. The icon and body colours come from the Brush.TextMuted and
 * Brush.TextSecondary resources through resource observables.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using FluentIcons.Avalonia;
using FluentIcons.Common;

namespace Jalsavo.ElementsHub.ControlPanel.Views;

/// <summary>
/// A centred icon, title and explanation for a page with nothing to list.
/// </summary>
public sealed class EmptyState : UserControl
{
    /// <summary>
    /// Registered as styled properties so pages can set and bind them in XAML, and the child
    /// bindings below observe them.
    /// </summary>
    public static readonly StyledProperty<Icon> IconProperty = AvaloniaProperty.Register<EmptyState, Icon>(nameof(Icon));
    public static readonly StyledProperty<string?> TitleProperty = AvaloniaProperty.Register<EmptyState, string?>(nameof(Title));
    public static readonly StyledProperty<string?> BodyProperty = AvaloniaProperty.Register<EmptyState, string?>(nameof(Body));

    public EmptyState()
    {
        FluentIcon icon = new() { FontSize = 40, HorizontalAlignment = HorizontalAlignment.Center };
        icon.Bind(FluentIcon.IconProperty, this.GetObservable(IconProperty));
        // A resource observable applies the brush again whenever the resource changes, for example
        // on a theme switch.
        icon.Bind(ForegroundProperty, this.GetResourceObservable("Brush.TextMuted"));

        TextBlock title = new() { FontSize = 16, FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center };
        title.Bind(TextBlock.TextProperty, this.GetObservable(TitleProperty));

        // MaxWidth keeps long explanations wrapping inside a narrow centred column instead of
        // spanning the page.
        TextBlock body = new() { FontSize = 13, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, MaxWidth = 420 };
        body.Bind(TextBlock.TextProperty, this.GetObservable(BodyProperty));
        body.Bind(TextBlock.ForegroundProperty, this.GetResourceObservable("Brush.TextSecondary"));

        Content = new StackPanel
        {
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { icon, title, body },
        };
    }

    public Icon Icon { get => GetValue(IconProperty); set => SetValue(IconProperty, value); }
    public string? Title { get => GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public string? Body { get => GetValue(BodyProperty); set => SetValue(BodyProperty, value); }
}
