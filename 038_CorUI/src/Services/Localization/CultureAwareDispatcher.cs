/*
 * Wraps another Blazor Dispatcher so that each work item first applies the culture switcher's
 * current culture to the thread it runs on, and then runs the item. CheckAccess and the actual
 * scheduling are left to the inner dispatcher. The culture is applied inside the delegate, so it
 * lands on the inner dispatcher's thread rather than the caller's.
 */
using Microsoft.AspNetCore.Components;

namespace CorUI.Services.Localization;

public sealed class CultureAwareDispatcher : Dispatcher
{
    private readonly Dispatcher _inner;
    private readonly ICultureSwitcher _culture;

    public CultureAwareDispatcher(Dispatcher inner, ICultureSwitcher culture)
    {
        _inner = inner;
        _culture = culture;
    }

    public override bool CheckAccess() => _inner.CheckAccess();

    public override Task InvokeAsync(Action workItem) =>
        _inner.InvokeAsync(() =>
        {
            // Runs before workItem so that formatting and localized lookups inside the item see
            // the switched culture.
            _culture.ApplyToCurrentThread();
            workItem();
        });

    public override Task InvokeAsync(Func<Task> workItem) =>
        _inner.InvokeAsync(() =>
        {
            _culture.ApplyToCurrentThread();
            return workItem();
        });

    public override Task<TResult> InvokeAsync<TResult>(Func<TResult> workItem) =>
        _inner.InvokeAsync(() =>
        {
            _culture.ApplyToCurrentThread();
            return workItem();
        });

    public override Task<TResult> InvokeAsync<TResult>(Func<Task<TResult>> workItem) =>
        _inner.InvokeAsync(() =>
        {
            _culture.ApplyToCurrentThread();
            return workItem();
        });
}
