/*
 * Holds the saved shape of the matrix window's view: navigation mode, active rows, search texts,
 * per-grid filters, and each grid's cursor, top-row and sort state. It also holds the handlers
 * that keep the grids, totals bars and that state in step. The restoringUndo and
 * synchronizingNavigation flags are shared guards: handlers return early while either is set, so
 * moves made by code do not start more navigation. Window_Loaded builds the totals bars and links
 * their horizontal scrolling to the grids. RestorePendingView applies a saved ViewState once,
 * deferred through the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Text.Json;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Printing;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace BrariTor;

public partial class MatrixWindow : Window
{
    public sealed class ViewState
    {
        public bool NavigationByResource { get; set; }
        public string ActiveBaseRowId { get; set; }
        public string ActiveResourceKey { get; set; }
        public string LastFocusedGrid { get; set; }
        public string BaseSearch { get; set; }
        public string MatrixSearch { get; set; }
        public string ResourceSearch { get; set; }
        /// <summary>
        /// Filter maps use ordinal key comparison, so column keys that differ only in case stay
        /// separate entries; each key maps to an array of strings.
        /// </summary>
        public Dictionary<string, string[]> BaseFilters { get; set; } = new Dictionary<string, string[]>(StringComparer.Ordinal);
        public Dictionary<string, string[]> MatrixFilters { get; set; } = new Dictionary<string, string[]>(StringComparer.Ordinal);
        public Dictionary<string, string[]> ResourceFilters { get; set; } = new Dictionary<string, string[]>(StringComparer.Ordinal);
        public GridViewState Base { get; set; } = new GridViewState();
        public GridViewState Matrix { get; set; } = new GridViewState();
        public GridViewState Resources { get; set; } = new GridViewState();
    }

    public sealed class GridViewState
    {
        /// <summary>
        /// Rows, including the top visible row, are referred to by string id rather than by index.
        /// </summary>
        public string CurrentRowId { get; set; }
        public string CurrentColumn { get; set; }
        public string SelectedRowId { get; set; }
        public string TopRowId { get; set; }
        public List<SortViewState> Sorts { get; set; } = new List<SortViewState>();
    }

    public sealed class SortViewState
    {
        public string Property { get; set; } = "";
        public ListSortDirection Direction { get; set; }
    }

    /// <summary>
    /// Groups the row arrays, calculation factors and party data that one undo step restores
    /// together.
    /// </summary>
    sealed record MatrixUndoSnapshot(BaseRow[] BaseRows, MatrixRow[] MatrixRows, ResourceRow[] Resources, CalculationFactors Factors, ProjectPartyData PartyData);

    static readonly string[] MatrixTotalColumns = { "Quantity", "ManHours", "Days", "QuantityHours", "Total" };
    static readonly Dictionary<string, string> ResourceHeaderAliases = BuildResourceHeaderAliases();

    void BaseCurrentCellChanged(object? sender, EventArgs e)
    {
        if (restoringUndo || synchronizingNavigation) return;
        // The reference check skips the refresh when the cursor only moves between cells of the
        // BaseRow that is already active.
        if (BaseGrid.CurrentCell.Item is BaseRow row && !object.ReferenceEquals(row, activeBase))
            RefreshActiveBase(row);
    }

    void ResourcesGrid_CurrentCellChanged(object? sender, EventArgs e)
    {
        // Acts only in resource-navigation mode, and ignores cell changes made while selection is
        // being synced, navigation is running or an undo is being restored.
        if (syncingResourceSelection || synchronizingNavigation || restoringUndo || !navigationByResource) return;
        if (ResourcesGrid.CurrentCell.Item is ResourceRow row)
        {
            // The flag stays set during activation, so cell changes it causes on other grids are
            // ignored by these handlers; finally clears it even if activation throws.
            synchronizingNavigation = true;
            try { ActivateResourceFromMaster(row); }
            finally { synchronizingNavigation = false; }
        }
    }

    void InsertTableCommand(string label, Action action, ContextMenu menu, ref int offset)
    {
        // offset is post-incremented through the ref, so repeated calls insert in call order:
        // starting from 2, items land at 2, 3 and 4.
        menu.Items.Insert(offset++, NewTableCommand(label, (_, _) => RunTableCommand(action)));
    }

    void Window_Loaded(object? sender, RoutedEventArgs e)
    {
        ApplyTitleTotals();
        AlignBaseTotalsBar();
        BuildMatrixTotalsBar();
        // Only horizontal changes are mirrored, so the totals bar stays aligned under the grid
        // columns; if no ScrollViewer is found, no link is attached.
        ScrollViewer? baseScroll = FindVisualChild<ScrollViewer>(BaseGrid);
        if (baseScroll != null)
        {
            baseScroll.ScrollChanged += (_, args) =>
            {
                if (args.HorizontalChange != 0)
                    BaseTotalsScroller.ScrollToHorizontalOffset(baseScroll.HorizontalOffset);
            };
        }
        ScrollViewer? matrixScroll = FindVisualChild<ScrollViewer>(MatrixGrid);
        if (matrixScroll != null)
        {
            matrixScroll.ScrollChanged += (_, args) =>
            {
                if (args.HorizontalChange != 0)
                    MatrixTotalsScroller.ScrollToHorizontalOffset(matrixScroll.HorizontalOffset);
            };
        }
        UpdateMatrixSummary();
        // The status text is replaced only when the window is read-only and a reason is also set.
        if (readOnly && ReadOnlyReason != null)
            StatusText.Text = ReadOnlyReason;
        if (InitialView != null)
            ApplyViewTab(InitialView);
    }

    void RestorePendingView(object? sender, RoutedEventArgs e)
    {
        if (pendingViewRestore == null) return;
        ViewState state = pendingViewRestore;
        // The field is cleared before dispatch so a repeated event cannot restore the same state
        // twice; Loaded priority runs the restore after higher-priority layout and render work.
        pendingViewRestore = null;
        Dispatcher.BeginInvoke(new Action(() => RestoreGridPositions(state)), DispatcherPriority.Loaded);
    }
}
