/*
 * Handles edits, recalculation and saving in the window that links Base items, Matrix rows and
 * shared Resources. Matrix rows copy their values from a Resource and point to a Base row through
 * BaseRowId. After a change, the affected Base rows are recomputed with
 * MatrixCalculator.RecalculateItem. ParetoCalculator.ApplyToBaseRows and ApplyTitleTotals then run
 * over all Base rows, and the grids and summary are refreshed. The flags restoringUndo,
 * synchronizingNavigation and selectingBaseFromMatrix stop the selection handlers from reacting
 * while code moves the selection itself. Saving clears the undo history and the changed flag.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace BrariTor;

public partial class MatrixWindow
{
    /// <summary>
    /// Copies the resource's description, unit, type and cost into every Matrix row linked by
    /// ResourceId, ignoring case. It then recomputes only the Base rows that own those Matrix rows.
    /// Example: linked rows under Base A, A and B give affected = {A, B}, so there are two
    /// RecalculateItem calls.
    /// </summary>
    private void SynchronizeResource(ResourceRow resource)
    {
        var linkedRows = matrixRows
            .Where(row => string.Equals(row.ResourceId, resource.ResourceId, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // With no linked rows nothing is recalculated and no grid is refreshed.
        if (linkedRows.Length == 0) return;

        // The set removes duplicates, so a Base row holding several rows for this resource is
        // recomputed once.
        var affected = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in linkedRows)
        {
            row.ResourceDescription = resource.Description;
            row.Unit = resource.Unit;
            row.ResourceType = resource.ResourceType;
            row.Cost = resource.Cost;
            if (row.BaseRowId is not null) affected.Add(row.BaseRowId);
        }

        foreach (var baseRow in baseRows.Where(row => row.RowId is not null && affected.Contains(row.RowId)))
            MatrixCalculator.RecalculateItem(baseRow, matrixRows, factors);
        // These passes read the whole baseRows list, so they must follow the per-item
        // recalculation.
        ParetoCalculator.ApplyToBaseRows(baseRows);
        ApplyTitleTotals();
        matrixView.Refresh();
        MatrixGrid.Items.Refresh();
        BaseGrid.Items.Refresh();
        UpdateMatrixSummary();
    }

    private void AddResourceRow_Click(object sender, RoutedEventArgs e)
    {
        // A read-only window, or a pending edit that fails to commit, stops the handler before an
        // undo snapshot is taken.
        if (readOnly || !CommitUpaEdits()) return;

        // The snapshot is taken before the add, so undo removes the new row.
        PushUndoSnapshot();
        // The "N" format gives 32 hex digits with no hyphens. A new row's type defaults to
        // Materials.
        var resource = new ResourceRow { ResourceId = Guid.NewGuid().ToString("N"), ResourceType = "Materials" };
        resources.Add(resource);
        changed = true;
        resourceView.Refresh();
        ResourcesGrid.SelectedItem = resource;
        ResourcesGrid.ScrollIntoView(resource);
        // The current cell is set to the first column so that BeginEdit opens an editor on the new
        // row.
        ResourcesGrid.CurrentCell = new DataGridCellInfo(resource, ResourcesGrid.Columns.FirstOrDefault());
        ResourcesGrid.Focus();
        ResourcesGrid.BeginEdit();
    }

    private void DeleteResourceRows_Click(object sender, RoutedEventArgs e)
    {
        if (readOnly || !CommitUpaEdits()) return;
        // Distinct keeps a row from being counted or removed twice when several of its cells are
        // selected.
        var selected = SelectedTableRows<ResourceRow>(ResourcesGrid).Distinct().ToArray();
        if (selected.Length == 0) return;
        if (MessageBox.Show(this, $"Delete {selected.Length:N0} selected Resource row(s)? Assigned Matrix rows will keep their copied values.",
            "BrariTor", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;

        PushUndoSnapshot();
        var ids = selected.Select(resource => resource.ResourceId).Where(id => id is not null).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Matrix rows keep their copied values but lose the link, so later Resource edits no
        // longer reach them. ToArray fixes the set before rows are changed.
        foreach (var row in matrixRows.Where(row => row.ResourceId is not null && ids.Contains(row.ResourceId)).ToArray()) row.ResourceId = null;
        foreach (var row in selected) resources.Remove(row);
        changed = true;
        resourceView.Refresh();
        matrixView.Refresh();
        UpdateMatrixSummary();
        StatusText.Text = $"Deleted {selected.Length:N0} Resource row(s). Save Matrix to keep the changes.";
    }

    private void BaseGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes made by an undo restore or by programmatic navigation are ignored. The
        // current cell's row is preferred, with SelectedItem as the fallback.
        if (restoringUndo || synchronizingNavigation) return;
        RefreshActiveBase((BaseGrid.CurrentCell.Item as BaseRow) ?? BaseGrid.SelectedItem as BaseRow);
    }

    /// <summary>
    /// activeBase is set before the suppression check, so even a suppressed call records the
    /// choice. In navigation by Resource, only the label, Matrix filter and summary are updated.
    /// Otherwise the label shows one of three states: nothing selected, a non-P (Title) row, or a
    /// Part with its quantity.
    /// </summary>
    private void RefreshActiveBase(BaseRow? row)
    {
        activeBase = row;
        if (selectingBaseFromMatrix || synchronizingNavigation || restoringUndo) return;
        if (navigationByResource)
        {
            UpdateResourceNavigationLabel();
            matrixView?.Refresh();
            UpdateMatrixSummary();
            return;
        }
        if (activeBase is null)
            ActiveItemText.Text = "No Base item selected";
        else if (!string.Equals(activeBase.Type?.Trim(), "P", StringComparison.OrdinalIgnoreCase))
            ActiveItemText.Text = $"{activeBase.Item} · {activeBase.Description} · Title rows do not have resources";
        else
            ActiveItemText.Text = $"{activeBase.Item} · {activeBase.Description} · {activeBase.Quantity:N2} {activeBase.Unit}";
        matrixView?.Refresh();
        if (!selectingBaseFromMatrix)
        {
            var baseId = activeBase?.RowId;
            if (baseId is not null)
            {
                // Takes the first Matrix row of this Base in the view's current filter and sort
                // order.
                var first = matrixView?.OfType<MatrixRow>().FirstOrDefault(candidate => candidate.BaseRowId == baseId);
                SetFocusedMatrixAssignment(first);
                if (first is not null)
                {
                    MatrixGrid.ScrollIntoView(first);
                    // Moves the Resources panel to the resource of that first Matrix row.
                    FocusMasterResource(FindMasterResource(first));
                }
                else
                {
                    // When the Base has no visible Matrix rows, resource focus is cleared so no
                    // stale resource stays highlighted.
                    SetFocusedMatrixAssignment(null);
                    focusedResourceId = null;
                    ResourcesGrid.UnselectAllCells();
                    resourceView?.Refresh();
                }
            }
        }
        UpdateMatrixSummary();
    }

    /// <summary>
    /// Selects in BaseGrid the Base row that owns the clicked Matrix row. If that row is already
    /// the current cell, only activeBase is updated.
    /// </summary>
    private void UpdateActiveBaseFromMatrixRow(MatrixRow row)
    {
        var target = baseRows.FirstOrDefault(candidate => candidate.RowId == row.BaseRowId);
        if (target is null) return;
        if (ReferenceEquals(BaseGrid.CurrentCell.Item, target))
        {
            activeBase = target;
            return;
        }

        // While this flag is set, the SelectionChanged handler reaches RefreshActiveBase, which
        // records activeBase and returns early. This keeps it from jumping the Matrix focus back
        // to the Base's first row.
        selectingBaseFromMatrix = true;
        try
        {
            activeBase = target;
            // A Base row hidden by the search filter cannot be selected. The finally block still
            // resets the flag.
            if (!baseView.Contains(target)) return;
            BaseGrid.UnselectAllCells();
            var cell = new DataGridCellInfo(target, BaseGrid.Columns[0]);
            BaseGrid.CurrentCell = cell;
            BaseGrid.SelectedCells.Add(cell);
            BaseGrid.ScrollIntoView(target);
        }
        finally { selectingBaseFromMatrix = false; }
    }

    private void SetActiveBase_Click(object sender, RoutedEventArgs e)
    {
        if (!CommitUpaEdits()) return;
        // When the current cell is not on a Base row, the existing active Base is kept and
        // refreshed.
        RefreshActiveBase((BaseGrid.CurrentCell.Item as BaseRow) ?? activeBase);
    }

    private void ClearBaseSearch_Click(object sender, RoutedEventArgs e) => BaseSearchBox.Clear();
    private void ClearResourceSearch_Click(object sender, RoutedEventArgs e) => ResourceSearchBox.Clear();

    private void AddResources_Click(object sender, RoutedEventArgs e)
    {
        if (navigationByResource)
        {
            StatusText.Text = "Switch to Navigator by Item and select a Part before adding Resources.";
            return;
        }
        // Resources can only be assigned to a Part, meaning a Type of "P" after trimming, ignoring
        // case.
        if (readOnly || activeBase is null || !string.Equals(activeBase.Type?.Trim(), "P", StringComparison.OrdinalIgnoreCase))
        {
            StatusText.Text = "Select a Part (P) in Base before assigning Resources.";
            return;
        }
        if (!CommitUpaEdits()) return;
        var selected = SelectedTableRows<ResourceRow>(ResourcesGrid).ToHashSet();
        // Targets follow the Resource view's order and include only selected rows the current
        // search still shows.
        var targets = resourceView.OfType<ResourceRow>().Where(selected.Contains).ToArray();
        if (targets.Length == 0)
        {
            StatusText.Text = "Select one or more Resources in the lower panel.";
            return;
        }
        AddResourceRows(targets);
    }

    private void ResourcesGrid_RightButtonDown(object sender, MouseButtonEventArgs e) => KeepTableSelection(ResourcesGrid, e);

    private void BaseGrid_RightButtonDown(object sender, MouseButtonEventArgs e) => KeepTableSelection(BaseGrid, e);

    private void MatrixGrid_RightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject source) return;
        // Only right-clicks that land on a Matrix data row are handled.
        if (ItemsControl.ContainerFromElement(MatrixGrid, source) is not DataGridRow gridRow || gridRow.Item is not MatrixRow row) return;
        // Uses the clicked cell's column, or the first column if the click was outside a cell.
        var column = FindVisualAncestor<DataGridCell>(source)?.Column ?? MatrixGrid.Columns.FirstOrDefault();
        if (column is null) return;
        var cell = new DataGridCellInfo(row, column);
        // An existing multi-cell selection is kept when the clicked cell is already part of it, so
        // context-menu actions apply to the whole selection.
        if (!MatrixGrid.SelectedCells.Contains(cell))
        {
            MatrixGrid.UnselectAllCells();
            MatrixGrid.SelectedCells.Add(cell);
        }
        MatrixGrid.CurrentItem = row;
        MatrixGrid.CurrentCell = cell;
        if (navigationByResource) ActivateResourceFromMatrix(row);
        else
        {
            UpdateActiveBaseFromMatrixRow(row);
            FocusMasterResource(FindMasterResource(row));
        }
    }

    private void MatrixGrid_BeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
    {
        // Editing is allowed only for fields CanEditMatrixField permits, plus Unit on RENTAL rows.
        if (readOnly || e.Row.Item is not MatrixRow row ||
            (!CanEditMatrixField(row, e.Column.SortMemberPath) &&
             !(e.Column.SortMemberPath == nameof(MatrixRow.Unit) &&
               MatrixCalculator.NormalizeResourceType(row.ResourceType) == "RENTAL")))
        {
            e.Cancel = true;
            return;
        }
        // Blank lines without a type or description cannot be edited cell by cell. They must be
        // filled by adding or pasting.
        if (string.IsNullOrWhiteSpace(row.ResourceType) || string.IsNullOrWhiteSpace(row.ResourceDescription))
        {
            e.Cancel = true;
            StatusText.Text = "Use Add selected resources, or paste complete Matrix resource rows into this blank line.";
            return;
        }
        BeginUpaCellEdit(e);
    }

    /// <summary>
    /// Quantity and Cost are editable for every type. LABOR adds four productivity fields, and
    /// EQUIPMENTS or RENTAL add HoursPerDay and Days. Example: Days on a MATERIALS row returns
    /// false.
    /// </summary>
    private static bool CanEditMatrixField(MatrixRow row, string property)
    {
        var type = MatrixCalculator.NormalizeResourceType(row.ResourceType);
        if (property is nameof(MatrixRow.Quantity) or nameof(MatrixRow.Cost)) return true;
        if (type == "LABOR") return property is nameof(MatrixRow.HoursPerDay) or nameof(MatrixRow.UnitsPerDay)
            or nameof(MatrixRow.MinutesPerUnit) or nameof(MatrixRow.Days);
        if (type is "EQUIPMENTS" or "RENTAL") return property is nameof(MatrixRow.HoursPerDay) or nameof(MatrixRow.Days);
        return false;
    }

    private void MatrixGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        if (e.EditAction != DataGridEditAction.Commit || e.Row.Item is not MatrixRow row) return;
        var property = e.Column.SortMemberPath;
        // For Unit edits, a non-hourly rent unit is rejected and the editor stays open. Any
        // accepted value is rewritten to "HR" before the binding stores it.
        if (property == nameof(MatrixRow.Unit) && e.EditingElement is TextBox unitEditor)
        {
            if (MatrixCalculator.IsNonHourlyRent(row.ResourceType, unitEditor.Text))
            {
                e.Cancel = true;
                StatusText.Text = "Enter HR as the Rent unit. Cost must be the hourly rate.";
                return;
            }
            unitEditor.Text = "HR";
        }
        // CellEditEnding runs before WPF writes the edited value to the row. Deferring to
        // Background priority lets the binding update first, and the catch shows failures in the
        // status bar instead of letting them escape the dispatcher.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            try { ApplyMatrixEdit(row, property); }
            catch (Exception ex) { StatusText.Text = "Matrix recalculation failed. " + ex.Message; }
        });
    }

    private void ApplyMatrixEdit(MatrixRow row, string? property)
    {
        // Returns if the row was removed in the meantime, for example by an undo, or if pending
        // edits do not commit.
        if (property is null || restoringUndo || !matrixRows.Contains(row) || !CommitUpaEdits()) return;
        var matrixProperty = typeof(MatrixRow).GetProperty(property);
        if (matrixProperty is null) return;
        // The property is found by the column's SortMemberPath name. A negative decimal is reset
        // to null. Example: Days = -2 becomes null. A null value does not match the decimal
        // pattern and is left as it is.
        var negative = matrixProperty.GetValue(row) is decimal number && number < 0;
        if (negative)
        {
            matrixProperty.SetValue(row, null);
            StatusText.Text = "Matrix quantities, hours, days and costs must be zero or positive.";
        }
        if (property == nameof(MatrixRow.Unit))
        {
            // Unit is forced to HR. If the linked Resource is RENTAL, the unit goes to the
            // Resource and through SynchronizeResource to every row sharing it.
            row.Unit = "HR";
            var sharedResource = resources.FirstOrDefault(item => string.Equals(item.ResourceId, row.ResourceId, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(row.ResourceId) && sharedResource is not null &&
                MatrixCalculator.NormalizeResourceType(sharedResource.ResourceType) == "RENTAL")
            {
                sharedResource.Unit = row.Unit;
                SynchronizeResource(sharedResource);
            }
            else
            {
                var affectedBase = baseRows.FirstOrDefault(candidate => candidate.RowId == row.BaseRowId);
                if (affectedBase is not null) RecalculateBase(affectedBase, row, property);
            }
        }
        else if (property == nameof(MatrixRow.Cost))
        {
            // A Cost edit on a row with a Resource becomes the shared Resource cost, and every
            // linked Matrix row is updated. Rows without a Resource only recalculate their own
            // Base.
            var resource = resources.FirstOrDefault(item => item.ResourceId == row.ResourceId);
            if (resource is not null)
            {
                resource.Cost = row.Cost;
                RecalculateResourceCost(row.ResourceId, row.Cost);
            }
            else
            {
                var affectedBase = baseRows.FirstOrDefault(candidate => candidate.RowId == row.BaseRowId);
                if (affectedBase is not null) RecalculateBase(affectedBase, row, property);
            }
        }
        else
        {
            var affectedBase = baseRows.FirstOrDefault(candidate => candidate.RowId == row.BaseRowId);
            // The edited row and field are passed so the calculator knows which input changed.
            if (affectedBase is not null) RecalculateBase(affectedBase, row, property);
        }
        // The window is marked changed even when a negative value was cleared.
        changed = true;
        MatrixGrid.Items.Refresh();
        BaseGrid.Items.Refresh();
        ResourcesGrid.Items.Refresh();
        resourceView.Refresh();
        UpdateMatrixSummary();
        // The rental hint takes precedence. When a negative value was cleared, its message is left
        // in place.
        if (MatrixCalculator.IsNonHourlyRent(row.ResourceType, row.Unit))
            StatusText.Text = "Set Cost to the hourly rate, then set Unit to HR to calculate this rental.";
        else if (!negative)
            StatusText.Text = "Matrix recalculated for the affected Base item. Save Matrix to keep the changes.";
    }

    private void RecalculateActiveItem(MatrixRow? editedRow = null, string? editedField = null)
    {
        // Does nothing without an active Base.
        if (activeBase is null) return;
        RecalculateBase(activeBase, editedRow, editedField);
    }

    /// <summary>
    /// Recomputes one Base item, then reruns the passes that read every Base row.
    /// </summary>
    private void RecalculateBase(BaseRow row, MatrixRow? editedRow = null, string? editedField = null)
    {
        MatrixCalculator.RecalculateItem(row, matrixRows, factors, editedRow, editedField);
        ParetoCalculator.ApplyToBaseRows(baseRows);
        ApplyTitleTotals();
    }

    private void RecalculateResourceCost(string? resourceId, decimal? cost)
    {
        // A blank id links nothing, so nothing is recalculated.
        if (string.IsNullOrWhiteSpace(resourceId)) return;
        var linkedRows = matrixRows.Where(row =>
            string.Equals(row.ResourceId, resourceId, StringComparison.OrdinalIgnoreCase)).ToArray();
        // The edited row is included, so all rows sharing the Resource end up with the same cost.
        foreach (var row in linkedRows) row.Cost = cost;
        // Recomputes each Base row that owns at least one linked row. ToArray fixes that list
        // before recalculating.
        foreach (var row in baseRows.Where(candidate => linkedRows.Any(link => link.BaseRowId == candidate.RowId)).ToArray())
            MatrixCalculator.RecalculateItem(row, matrixRows, factors);
        ParetoCalculator.ApplyToBaseRows(baseRows);
        ApplyTitleTotals();
        MatrixGrid.Items.Refresh();
        BaseGrid.Items.Refresh();
        ResourcesGrid.Items.Refresh();
        resourceView.Refresh();
        UpdateMatrixSummary();
    }

    /// <summary>
    /// Unlike RecalculateResourceCost, this does not refresh the grids or the summary. Callers must
    /// do that.
    /// </summary>
    private void RecalculateAffectedBaseRows(IEnumerable<MatrixRow> affectedRows)
    {
        var baseIds = affectedRows
            .Select(row => row.BaseRowId)
            .Where(id => id is not null)
            .ToHashSet(StringComparer.Ordinal);
        foreach (var row in baseRows.Where(row => row.RowId is not null && baseIds.Contains(row.RowId)))
            MatrixCalculator.RecalculateItem(row, matrixRows, factors);
        ParetoCalculator.ApplyToBaseRows(baseRows);
        ApplyTitleTotals();
    }

    private void RecalculateItem_Click(object sender, RoutedEventArgs e)
    {
        if (!CommitUpaEdits()) return;
        // Recalculation is limited to Parts. Title rows have no Matrix of their own.
        if (activeBase is null || !string.Equals(activeBase.Type?.Trim(), "P", StringComparison.OrdinalIgnoreCase))
        {
            StatusText.Text = "Select a Part (P) to recalculate its Matrix.";
            return;
        }
        // The snapshot is taken before recalculating, so undo restores the earlier values.
        PushUndoSnapshot();
        RecalculateActiveItem();
        changed = true;
        MatrixGrid.Items.Refresh();
        BaseGrid.Items.Refresh();
        UpdateMatrixSummary();
        StatusText.Text = "Item " + activeBase.Item + " recalculated. Save Matrix to keep the changes.";
    }

    private void RecalculateAll_Click(object sender, RoutedEventArgs e)
    {
        if (!CommitUpaEdits()) return;
        PushUndoSnapshot();
        // Recomputes every Base row and Matrix row in one call before the Pareto and Title passes.
        MatrixCalculator.RecalculateAll(baseRows, matrixRows, factors);
        ParetoCalculator.ApplyToBaseRows(baseRows);
        ApplyTitleTotals();
        changed = true;
        MatrixGrid.Items.Refresh();
        BaseGrid.Items.Refresh();
        UpdateMatrixSummary();
        StatusText.Text = "All Matrix rows and Base Parts recalculated. Save Matrix to keep the changes.";
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        await SaveChangesAsync();
    }

    /// <summary>
    /// Returns true only after a successful save. The saving flag blocks a second save while one is
    /// in progress.
    /// </summary>
    private async Task<bool> SaveChangesAsync()
    {
        if (readOnly || saving) return false;
        // Commits the cell and row edits of all three grids. The first commit that fails stops the
        // save so an invalid value is never written.
        if (!BaseGrid.CommitEdit(DataGridEditingUnit.Cell, true) || !BaseGrid.CommitEdit(DataGridEditingUnit.Row, true) ||
            !ResourcesGrid.CommitEdit(DataGridEditingUnit.Cell, true) || !ResourcesGrid.CommitEdit(DataGridEditingUnit.Row, true) ||
            !MatrixGrid.CommitEdit(DataGridEditingUnit.Cell, true) || !MatrixGrid.CommitEdit(DataGridEditingUnit.Row, true))
        {
            StatusText.Text = "Correct the highlighted Base, Matrix or Resources cell before saving.";
            return false;
        }

        try
        {
            saving = true;
            SaveButton.IsEnabled = false;
            // The whole window is disabled while awaiting, so data cannot change during the save.
            IsEnabled = false;
            var project = await save(baseRows, matrixRows, resources, factors, projectPartyData);
            // Keeps copies of the factors and party data returned by save. The current values stay
            // when the project returns null.
            factors = project.CalculationFactors?.Copy() ?? factors;
            projectPartyData = project.ProjectPartyData?.Copy() ?? projectPartyData;
            changed = false;
            // After saving, undo cannot go back past this point.
            undoHistory.Clear();
            StatusText.Text = "Matrix, Resources and calculated Base values saved.";
            return true;
        }
        catch (Exception ex)
        {
            StatusText.Text = "Matrix could not be saved. " + ex.Message;
            return false;
        }
        finally
        {
            // Controls are re-enabled on both success and failure.
            IsEnabled = true;
            SaveButton.IsEnabled = !readOnly;
            saving = false;
        }
    }

    private void UpdateBaseTotals()
    {
        // Only Parts are summed. Title rows are counted but their values never enter the footer
        // totals, and null values count as zero.
        var parts = baseRows.Where(r => string.Equals(r.Type?.Trim(), "P", StringComparison.OrdinalIgnoreCase)).ToArray();
        var titles = baseRows.Count(r => string.Equals(r.Type?.Trim(), "T", StringComparison.OrdinalIgnoreCase));
        TotalDescLabel.Text = $"{parts.Length} Part(s)  •  {titles} Title(s)";
        TotalDays.Text       = parts.Sum(r => r.Days ?? 0m).ToString("N2");
        TotalLabor.Text      = parts.Sum(r => r.Labor ?? 0m).ToString("N2");
        TotalMaterials.Text  = parts.Sum(r => r.Materials ?? 0m).ToString("N2");
        TotalEquipment.Text  = parts.Sum(r => r.Equipment ?? 0m).ToString("N2");
        TotalRent.Text       = parts.Sum(r => r.Subcontracts ?? 0m).ToString("N2");
        TotalLaborBurden.Text= parts.Sum(r => r.LaborBurden ?? 0m).ToString("N2");
        TotalSubtotal.Text   = parts.Sum(r => r.Subtotal ?? 0m).ToString("N2");
        TotalContingency.Text= parts.Sum(r => r.Contingency ?? 0m).ToString("N2");
        TotalAdministration.Text = parts.Sum(r => r.Administration ?? 0m).ToString("N2");
        TotalVat.Text             = parts.Sum(r => r.Vat ?? 0m).ToString("N2");
        TotalTaxes.Text           = parts.Sum(r => r.Taxes ?? 0m).ToString("N2");
        TotalMunicipalTaxes.Text  = parts.Sum(r => r.MunicipalTaxes ?? 0m).ToString("N2");
        TotalInsurance.Text       = parts.Sum(r => r.Insurance ?? 0m).ToString("N2");
        TotalMedicalExpenses.Text = parts.Sum(r => r.MedicalExpenses ?? 0m).ToString("N2");
        TotalProfit.Text     = parts.Sum(r => r.Profit ?? 0m).ToString("N2");
        TotalGrandTotal.Text = parts.Sum(r => r.GrandTotal ?? 0m).ToString("N2");
    }
}
