using System.Globalization;
using System.Runtime.CompilerServices;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace CorUI.Controls;

/// <summary>
/// A month grid of 42 day buttons with a roving tabindex; arrow keys are caught by a JS module that
/// calls back through MoveFocusFrom and FocusedDayChanged.
/// </summary>
public class DatePicker : ComponentBase, IAsyncDisposable {
    private DateOnly _visibleMonth;
    private DateOnly? _lastValue;
    private ElementReference _grid;
    private IJSObjectReference? _keys;
    private DotNetObjectReference<DatePicker>? _self;
    private DateOnly? _focusedDay;   // the day that holds the roving tabindex
    private bool _restoreFocus;      // the calendar changed: hand the browser focus back

    [Inject] private IJSRuntime Js { get; set; } = default!;

    [Parameter] public DateOnly? Value { get; set; }
    [Parameter] public EventCallback<DateOnly?> ValueChanged { get; set; }
    [Parameter] public DateOnly Today { get; set; } = DateOnly.FromDateTime(DateTime.Today);
    [Parameter] public string Class { get; set; } = "";

    [Parameter] public string PreviousMonthLabel { get; set; } = "Previous month";
    [Parameter] public string NextMonthLabel { get; set; } = "Next month";
    [Parameter] public string TodayLabel { get; set; } = "Today";

    /// <summary>Days that get a marker dot (appointments, invoices, …).</summary>
    [Parameter] public IReadOnlySet<DateOnly>? MarkedDays { get; set; }

    /// <summary>
    /// Put the keyboard focus on the picker's focusable day once it was
    /// rendered — for a picker the user opened by clicking or tapping a
    /// button. Don't set this for a picker that is on the page from the start.
    /// </summary>
    [Parameter] public bool AutoFocus { get; set; }

    /// <summary>
    /// The week number of a date, by whatever week rule the caller needs.
    /// A common source is
    /// <c>CultureInfo.DateTimeFormat.Calendar.GetWeekOfYear(date.ToDateTime(TimeOnly.MinValue), CalendarWeekRule, FirstDayOfWeek)</c>,
    /// with a <c>CalendarWeekRule</c> chosen per country. The number shown
    /// for a row is the one of its first day. Pass <c>null</c> to hide the column.
    /// </summary>
    [Parameter] public Func<DateOnly, int>? WeekNumber { get; set; }

    /// <summary>
    /// How a week number is announced, as a .NET format string with a single
    /// placeholder for the number: "Week {0}" ("Woche {0}").
    /// </summary>
    [Parameter] public string WeekNumberFormat { get; set; } = "Week {0}";

    /// <summary>
    /// What the corner above the week column says about it ("CW" is the
    /// German calendar week).
    /// </summary>
    [Parameter] public string WeekNumberLabel { get; set; } = "CW";

    /// <summary>
    /// Value and _visibleMonth only ever move to a month's first day, so default (the minimum date)
    /// marks a picker not yet initialized.
    /// </summary>
    protected override void OnParametersSet() {
        // Follow the selection when it changes, and start on the selected
        // month (or today's), without undoing a month the user navigated to
        // by hand while the selection stayed the same.
        if (_visibleMonth == default)
            _visibleMonth = FirstOfMonth(Value ?? Today);
        else if (Value != _lastValue && Value is { } value)
            _visibleMonth = FirstOfMonth(value);

        // Recorded after the comparison so the next parameter pass can tell a changed selection
        // from a re-render.
        _lastValue = Value;
    }

    /// <summary>
    /// The one day of the grid under tabindex=0: a day the user was just on,
    /// else the selected day, else today, else the first of the shown month.
    /// Exactly one day is focusable at a time ("roving tabindex"), so Tab
    /// reaches the grid once instead of at all 42 days.
    /// </summary>
    private DateOnly FocusableDay {
        get {
            // Month and year are both checked, as a day from the previous or next month can appear
            // in the grid but isn't its focusable one.
            if (_focusedDay is { } focused
                && focused.Month == _visibleMonth.Month && focused.Year == _visibleMonth.Year)
                return focused;
            if (Value is { } value
                && value.Month == _visibleMonth.Month && value.Year == _visibleMonth.Year)
                return value;
            if (Today.Month == _visibleMonth.Month && Today.Year == _visibleMonth.Year)
                return Today;
            return _visibleMonth;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder) {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "cor-date-picker " + Class);

        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "cor-date-picker-header");

        __builder.OpenElement(4, "button");
        __builder.AddAttribute(5, "type", "button");
        __builder.AddAttribute(6, "class", "cor-date-picker-nav");
        __builder.AddAttribute<MouseEventArgs>(7, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, PreviousMonth));
        __builder.AddAttribute(8, "aria-label", PreviousMonthLabel);
        __builder.AddAttribute(9, "title", PreviousMonthLabel);
        __builder.OpenComponent<LucideIcon>(10);
        __builder.AddComponentParameter(11, "Name", "chevron-left");
        __builder.AddComponentParameter(12, "Size", 18);
        __builder.CloseComponent();
        __builder.CloseElement();

        __builder.AddMarkupContent(13, "\r\n        ");

        __builder.OpenElement(14, "button");
        __builder.AddAttribute(15, "type", "button");
        __builder.AddAttribute(16, "class", "cor-date-picker-title");
        __builder.AddAttribute<MouseEventArgs>(17, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, GoToToday));
        __builder.AddAttribute(18, "aria-label", MonthTitle + " — " + TodayLabel);
        __builder.AddAttribute(19, "title", TodayLabel);
        __builder.AddContent(20, MonthTitle);
        __builder.CloseElement();

        __builder.AddMarkupContent(21, "\r\n        ");

        __builder.OpenElement(22, "button");
        __builder.AddAttribute(23, "type", "button");
        __builder.AddAttribute(24, "class", "cor-date-picker-nav");
        __builder.AddAttribute<MouseEventArgs>(25, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, NextMonth));
        __builder.AddAttribute(26, "aria-label", NextMonthLabel);
        __builder.AddAttribute(27, "title", NextMonthLabel);
        __builder.OpenComponent<LucideIcon>(28);
        __builder.AddComponentParameter(29, "Name", "chevron-right");
        __builder.AddComponentParameter(30, "Size", 18);
        __builder.CloseComponent();
        __builder.CloseElement();

        __builder.CloseElement();

        __builder.AddMarkupContent(31, "\r\n    ");

        __builder.OpenElement(32, "div");
        // The grid's element reference is handed to the JS module, which attaches its key handling
        // to it.
        __builder.AddAttribute(33, "class", "cor-date-picker-grid " + (ShowsWeekNumbers ? "with-weeks" : ""));
        __builder.AddElementReferenceCapture(34, value => _grid = value);

        if (ShowsWeekNumbers) {
            __builder.OpenElement(35, "span");
            __builder.AddAttribute(36, "class", "cor-date-picker-week-head");
            __builder.AddContent(37, WeekNumberLabel);
            __builder.CloseElement();
        }

        foreach (var name in WeekdayNames) {
            __builder.OpenElement(38, "span");
            __builder.AddAttribute(39, "class", "cor-date-picker-weekday");
            __builder.AddContent(40, name);
            __builder.CloseElement();
        }

        foreach (var week in VisibleWeeks) {
            if (ShowsWeekNumbers) {
                // A null number only happens when the row's first cell lies before
                // DateOnly.MinValue; an empty hidden cell keeps the columns aligned.
                if (WeekNumberOf(week) is { } number) {
                    __builder.OpenElement(41, "span");
                    __builder.AddAttribute(42, "class", "cor-date-picker-week");
                    __builder.AddAttribute(43, "title", string.Format(WeekNumberFormat, number));
                    __builder.AddContent(44, number);
                    __builder.CloseElement();
                } else {
                    __builder.AddMarkupContent(45, "<span class=\"cor-date-picker-week\" aria-hidden=\"true\"></span>");
                }
            }

            foreach (var cell in week) {
                // Out-of-range cells stay as blank spans so the grid keeps seven columns per row.
                if (cell is not { } date) {
                    __builder.AddMarkupContent(46, "<span class=\"cor-date-picker-day cor-date-picker-blank\" aria-hidden=\"true\"></span>");
                    continue;
                }

                var selected = Value is { } value && date == value;
                __builder.OpenElement(47, "button");
                __builder.AddAttribute(48, "type", "button");
                __builder.AddAttribute(49, "class",
                    "cor-date-picker-day "
                    + (date.Month != _visibleMonth.Month ? "outside" : "") + " "
                    + (selected ? "selected" : "") + " "
                    + (date == Today ? "today" : "") + " "
                    + (MarkedDays?.Contains(date) ?? false ? "marked" : ""));
                __builder.AddAttribute(50, "aria-label", FullDate(date));
                __builder.AddAttribute(51, "aria-pressed", selected ? "true" : "false");
                __builder.AddAttribute(52, "aria-current", date == Today ? "date" : null);
                // Exactly one button gets tabindex 0, since FocusableDay always lies in the shown
                // month.
                __builder.AddAttribute(53, "tabindex", date == FocusableDay ? 0 : -1);
                __builder.AddAttribute(54, "autofocus", AutoFocus && date == FocusableDay);
                // The invariant yyyy-MM-dd key is what the JS side sends back; FocusedDayChanged
                // and MoveFocusFrom parse that exact format.
                __builder.AddAttribute(55, "data-day", date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                __builder.AddAttribute<MouseEventArgs>(56, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(() => Select(date))));
                __builder.AddContent(57, date.Day);
                __builder.CloseElement();
            }
        }

        __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>
    /// The module import and attach run once, after the first render has set _grid.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender) {
        if (firstRender) {
            _keys = await Js.InvokeAsync<IJSObjectReference>(
                "import", "./_content/CorUI/Controls/DatePicker.razor.js");
            _self = DotNetObjectReference.Create(this);
            await _keys.InvokeVoidAsync("attach", _grid, _self);
        }

        // Focus is moved only after the render, when the new tabindex-0 button exists in the DOM.
        if (_restoreFocus && _keys is not null) {
            _restoreFocus = false;
            await _keys.InvokeVoidAsync(
                "focusDay", _grid,
                FocusableDay.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// The focus moved to this day (a click, or a previous restore) and is
    /// the one that must stay tabbable.
    /// </summary>
    [JSInvokable]
    public void FocusedDayChanged(string day) {
        // Strings not in the exact invariant format are ignored rather than thrown on.
        if (!DateOnly.TryParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                    DateTimeStyles.None, out var date))
            return;

        _focusedDay = date;
        StateHasChanged();
    }

    /// <summary>
    /// Keyboard navigation in the grid: the arrows move a day, Up/Down a
    /// week, PageUp/PageDown a month. Home/End go to the first and last day
    /// of the week as the culture defines it — the same columns the weekday
    /// row shows.
    /// </summary>
    [JSInvokable]
    public void MoveFocusFrom(string key, string day) {
        if (!DateOnly.TryParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                    DateTimeStyles.None, out var current))
            return;

        var target = key switch {
            "ArrowLeft" => Days(current, -1),
            "ArrowRight" => Days(current, 1),
            "ArrowUp" => Days(current, -7),
            "ArrowDown" => Days(current, 7),
            "Home" => StartOfWeek(current),
            "End" => Days(StartOfWeek(current), 6),
            "PageUp" => AddMonthsKeepingDay(current, -1),
            "PageDown" => AddMonthsKeepingDay(current, 1),
            _ => current,
        };
        // Unknown keys and moves clamped at the range edge leave the current day, so nothing
        // re-renders.
        if (target == current)
            return;

        _focusedDay = target;
        // Stepping across a month boundary switches the shown month so the target is in the grid.
        if (target.Month != _visibleMonth.Month || target.Year != _visibleMonth.Year)
            _visibleMonth = FirstOfMonth(target);
        _restoreFocus = true;
        StateHasChanged();
    }

    private static DateOnly StartOfWeek(DateOnly date) {
        var firstDay = (int)CultureInfo.CurrentUICulture.DateTimeFormat.FirstDayOfWeek;
        // Adding 7 keeps the difference non-negative: Wednesday (3) with a Monday-first culture
        // (1) steps back 2 days.
        return Days(date, -(((int)date.DayOfWeek - firstDay + 7) % 7));
    }

    /// <summary>
    /// Clamps to DateOnly's range instead of throwing, so arrow keys at the very edges stay put.
    /// </summary>
    private static DateOnly Days(DateOnly date, int days) {
        var dayNumber = date.DayNumber + days;
        return dayNumber < DateOnly.MinValue.DayNumber
                   ? DateOnly.MinValue
                   : dayNumber > DateOnly.MaxValue.DayNumber
                       ? DateOnly.MaxValue : DateOnly.FromDayNumber(dayNumber);
    }

    /// <summary>
    /// AddMonths throws past the range; this returns the range edge in the paging direction.
    /// </summary>
    private static DateOnly Months(DateOnly date, int months) {
        try {
            return date.AddMonths(months);
        } catch (ArgumentOutOfRangeException) {
            // Paging past the edge of the range clamps to it.
            return months < 0 ? DateOnly.MinValue : DateOnly.MaxValue;
        }
    }

    private static DateOnly AddMonthsKeepingDay(DateOnly date, int months) {
        var month = Months(FirstOfMonth(date), months);
        // Keeps the day of month but caps it at the target month's length: 31 January plus one
        // month gives 28 or 29 February.
        return Days(month, Math.Min(date.Day, DateTime.DaysInMonth(month.Year, month.Month)) - 1);
    }

    /// <summary>
    /// Detach runs before the module reference is disposed, as the call needs the module alive.
    /// </summary>
    public async ValueTask DisposeAsync() {
        // The JS side can be gone already when the connection closed.
        if (_keys is not null) {
            try {
                await _keys.InvokeVoidAsync("detach", _grid);
                await _keys.DisposeAsync();
            } catch (Exception e) when (e is JSDisconnectedException or TaskCanceledException) { }
        }

        // Disposed last so the JS side cannot call back into a freed reference during detach.
        _self?.Dispose();
    }

    private string MonthTitle => _visibleMonth.ToString("MMMM yyyy", CultureInfo.CurrentUICulture);

    /// <summary>
    /// Starts with the culture's abbreviated first day of the week — the
    /// grid's columns follow that day.
    /// </summary>
    private IEnumerable<string> WeekdayNames {
        get {
            var format = CultureInfo.CurrentUICulture.DateTimeFormat;
            var first = (int)format.FirstDayOfWeek;
            for (int i = 0; i < 7; i++)
                yield return format.AbbreviatedDayNames[(first + i) % 7];
        }
    }

    /// <summary>
    /// The 42 days of the grid, starting on the culture's first day of the
    /// week on or before the first of the shown month. Days outside
    /// <see cref="DateOnly"/>'s range are null.
    /// </summary>
    private IEnumerable<DateOnly?> VisibleDays {
        // Six weeks always cover any month: at most 6 leading days plus 31 days is 37, below 42.
        get {
            var first = (int)CultureInfo.CurrentUICulture.DateTimeFormat.FirstDayOfWeek;
            // Days to back up from the 1st to the week's first column, e.g. a Sunday 1st in a
            // Monday-first culture gives 6.
            var leading = ((int)_visibleMonth.DayOfWeek - first + 7) % 7;
            var start = _visibleMonth.DayNumber - leading;
            for (int i = 0; i < 42; i++) {
                var day = start + i;
                // Days beyond DateOnly's range yield null, as FromDayNumber would throw.
                yield return day >= DateOnly.MinValue.DayNumber && day <= DateOnly.MaxValue.DayNumber
                                 ? DateOnly.FromDayNumber(day) : null;
            }
        }
    }

    private bool ShowsWeekNumbers => WeekNumber is not null;

    /// <summary>
    /// The shown days as one array per calendar week, in column order.
    /// Null cells are days outside <see cref="DateOnly"/>'s range.
    /// </summary>
    private IEnumerable<DateOnly?[]> VisibleWeeks => VisibleDays.Chunk(7);

    private int? WeekNumberOf(DateOnly?[] week)
        => WeekNumber is { } number && week is [{ } first, ..] ? number(first) : null;

    private static string FullDate(DateOnly date)
        => date.ToString("D", CultureInfo.CurrentUICulture);

    private static DateOnly FirstOfMonth(DateOnly date) => new(date.Year, date.Month, 1);

    private void PreviousMonth() => ShowMonth(Months(_visibleMonth, -1));

    private void NextMonth() => ShowMonth(Months(_visibleMonth, 1));

    /// <summary>
    /// Jumps to today's month.
    /// </summary>
    private void GoToToday() => ShowMonth(Today);

    /// <summary>
    /// Only the view changes; the selection stays and Value is not raised.
    /// </summary>
    private void ShowMonth(DateOnly date) {
        _visibleMonth = FirstOfMonth(date);
        _focusedDay = null;   // FocusableDay's fallback (the selection, today, or the 1st) applies
    }

    /// <summary>
    /// Value is set locally first so the grid highlights the choice even if the parent doesn't bind
    /// it back.
    /// </summary>
    private async Task Select(DateOnly date) {
        Value = date;
        _visibleMonth = FirstOfMonth(date);
        _focusedDay = date;
        await ValueChanged.InvokeAsync(date);
    }
}
