namespace Zalralix.Helpers;

using System;

/// <summary>Telling a double click on a row from two single ones, shared by the workspace's list and grid renderers.</summary>
public sealed class RowDoubleClick
{
    private TimeSpan _threshold;

    public RowDoubleClick(TimeSpan threshold) => _threshold = threshold;

    private string _row;
    private DateTime _last;

    /// <summary>Whether this click completes a double click: the same row clicked again within the threshold. A completed pair is forgotten, so a third click starts a new one.</summary>
    public bool Click(string row, DateTime now)
    {
        // The first click never completes a pair, because _row starts null. A null row can pair
        // with a later null row.
        bool double_click = row == _row && now - _last <= _threshold;

        _row = row;
        // MinValue makes the next click's gap huge, so a third quick click cannot pair with the
        // second.
        _last = double_click ? DateTime.MinValue : now;

        return double_click;
    }
}
