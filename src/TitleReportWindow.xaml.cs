/*
 * Builds a printable report of cost totals per title from a project's base rows and shows it in a
 * flow document reader. The constructor picks each title row that has an item or a description,
 * sums the part rows under it, sums all part rows for the project total and hands the results to
 * BuildDocument. The document is built once and reused for the on-screen view, the page preview
 * and printing. PrintReport sends it through the standard print dialog and selects a PDF printer
 * queue first when asked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using MessageBox = System.Windows.MessageBox;

namespace BrariTor;

public partial class TitleReportWindow : Window
{
    private readonly FlowDocument document;
    /// <summary>
    /// The order must match AddAmountCells. The last header, Grand Total, gets the wider final
    /// column that BuildDocument adds.
    /// </summary>
    private static readonly string[] MonetaryHeaders = { "Labor", "Materials", "Equipment", "Rent", "Labor Burden", "Subtotal", "Contingency", "Administration", "VAT", "Taxes", "Municipal Taxes", "Insurance", "Medical Expenses", "Profit", "Grand Total" };

    /// <summary>
    /// Totals is a BaseRow used only to hold summed amounts; Title supplies the item and
    /// description shown.
    /// </summary>
    private sealed record TitleSummary(BaseRow Title, BaseRow Totals);

    public TitleReportWindow(BribevikProject project)
    {
        InitializeComponent();
        Title = "Title Report | " + project.ProjectName + " | BrariTor";
        ProjectNameText.Text = project.ProjectName;
        var baseRows = project.BaseRows ?? [];
        // The index travels with each row so that a title's parts can be found by scanning forward
        // from its position.
        var titleSummaries = baseRows
            .Select((row, index) => (Row: row, Index: index))
            .Where(entry => string.Equals(entry.Row.Type?.Trim(), "T", StringComparison.OrdinalIgnoreCase))
            .Where(entry => !string.IsNullOrWhiteSpace(entry.Row.Item) || !string.IsNullOrWhiteSpace(entry.Row.Description))
            .Select(entry => new TitleSummary(entry.Row, SumTitleParts(baseRows, entry.Index, entry.Row)))
            .ToArray();
        // The project total sums every part row directly, including parts above the first title,
        // so it does not have to equal the sum of the title rows.
        var projectTotals = SumAmounts(baseRows.Where(IsPart));
        document = BuildDocument(project, titleSummaries, projectTotals);
        ReportViewer.Document = document;
        ReportViewer.ViewingMode = FlowDocumentReaderViewingMode.Scroll;
        StatusText.Text = $"{titleSummaries.Length:N0} title rows · Project grand total: {FormatAmount(projectTotals.GrandTotal)}. PDF export uses Microsoft Print to PDF.";
    }

    /// <summary>
    /// Collects part rows after the title until it reaches a title at the same or a shallower depth
    /// that is not the title's child. For title 2.1 the scan stops at 2.2 or 3, while parts under a
    /// nested title 2.1.1 still count toward 2.1.
    /// </summary>
    private static BaseRow SumTitleParts(IReadOnlyList<BaseRow> rows, int titleIndex, BaseRow title)
    {
        int titleDepth = ItemDepth(title.Item);
        List<BaseRow> parts = [];
        for (int index = titleIndex + 1; index < rows.Count; index++)
        {
            BaseRow row = rows[index];
            if (string.Equals(row.Type?.Trim(), "T", StringComparison.OrdinalIgnoreCase) && ItemDepth(row.Item) <= titleDepth && !IsChildItem(title.Item, row.Item)) break;
            if (IsPart(row)) parts.Add(row);
        }
        return SumAmounts(parts);
    }

    private static bool IsPart(BaseRow row) => string.Equals(row.Type?.Trim(), "P", StringComparison.OrdinalIgnoreCase);

    private static BaseRow SumAmounts(IEnumerable<BaseRow> rows)
    {
        BaseRow[] values = rows.ToArray();
        return new BaseRow
        {
            Labor = SumField(values, row => row.Labor), Materials = SumField(values, row => row.Materials), Equipment = SumField(values, row => row.Equipment), Subcontracts = SumField(values, row => row.Subcontracts),
            LaborBurden = SumField(values, row => row.LaborBurden), Subtotal = SumField(values, row => row.Subtotal), Contingency = SumField(values, row => row.Contingency), Administration = SumField(values, row => row.Administration),
            Vat = SumField(values, row => row.Vat), Taxes = SumField(values, row => row.Taxes), MunicipalTaxes = SumField(values, row => row.MunicipalTaxes), Insurance = SumField(values, row => row.Insurance),
            MedicalExpenses = SumField(values, row => row.MedicalExpenses), Profit = SumField(values, row => row.Profit), GrandTotal = SumField(values, row => row.GrandTotal)
        };
    }

    /// <summary>
    /// Returns null rather than zero when no row has a value, so the report cell stays blank
    /// instead of showing 0.00.
    /// </summary>
    private static decimal? SumField(IEnumerable<BaseRow> rows, Func<BaseRow, decimal?> selector)
    {
        var values = rows.Select(selector).Where(value => value.HasValue).Select(value => value!.Value).ToArray();
        return values.Length == 0 ? null : values.Sum();
    }

    /// <summary>
    /// Uses two decimals with the current culture's separators; null gives an empty cell.
    /// </summary>
    private static string FormatAmount(decimal? value) => value?.ToString("N2", CultureInfo.CurrentCulture) ?? string.Empty;
    /// <summary>
    /// Depth is the number of dots: "3" is 0, "3.2.1" is 2, and a blank item is 0.
    /// </summary>
    private static int ItemDepth(string? item) => string.IsNullOrWhiteSpace(item) ? 0 : item.Count(character => character == '.');
    /// <summary>
    /// Matching on the parent plus a dot keeps 2.10 from counting as a child of 2.1.
    /// </summary>
    private static bool IsChildItem(string parent, string candidate) => !string.IsNullOrWhiteSpace(parent) && !string.IsNullOrWhiteSpace(candidate) && candidate.StartsWith(parent.Trim() + ".", StringComparison.OrdinalIgnoreCase);

    private static FlowDocument BuildDocument(BribevikProject project, IReadOnlyList<TitleSummary> titles, BaseRow projectTotals)
    {
        // WPF units are 1/96 inch, so the page is 17 by 11 inches. The column width is the page
        // width minus the 30-unit padding on each side, which keeps the text in one column.
        var document = new FlowDocument
        {
            PageWidth = 17 * 96, PageHeight = 11 * 96, PagePadding = new Thickness(30, 28, 30, 28), ColumnWidth = 17 * 96 - 60,
            FontFamily = new FontFamily("Segoe UI"), FontSize = 9, Foreground = Brushes.Black
        };
        var heading = new Paragraph(new Run("TITLE REPORT"))
        {
            TextAlignment = TextAlignment.Center, FontSize = 18, FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(32, 73, 107)), Margin = new Thickness(0, 0, 0, 4)
        };
        ReportBranding.AddLogoToHeading(heading, project.ReportLogo);
        document.Blocks.Add(heading);
        document.Blocks.Add(new Paragraph(new Run(project.ProjectName))
        {
            TextAlignment = TextAlignment.Center, FontSize = 12, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 3)
        });
        document.Blocks.Add(new Paragraph(new Run($"Generated: {DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}     Titles: {titles.Count:N0}     Project Grand Total: {FormatAmount(projectTotals.GrandTotal)}"))
        {
            TextAlignment = TextAlignment.Center, Foreground = Brushes.Black, Margin = new Thickness(0, 0, 0, 18)
        });
        var table = new Table
        {
            CellSpacing = 0,
            BorderBrush = new SolidColorBrush(Color.FromRgb(98, 116, 128)),
            BorderThickness = new Thickness(0.5)
        };
        // The widths total 55 + 285 + 14 × 78 + 126 = 1558 units, within the 1572 units available
        // between the paddings.
        table.Columns.Add(new TableColumn { Width = new GridLength(55) });
        table.Columns.Add(new TableColumn { Width = new GridLength(285) });
        // Adds one 78-unit column for each monetary header except Grand Total, which gets the
        // wider column added next.
        for (int index = 0; index < MonetaryHeaders.Length - 1; index++) table.Columns.Add(new TableColumn { Width = new GridLength(78) });
        table.Columns.Add(new TableColumn { Width = new GridLength(126) });
        var header = new TableRowGroup();
        var row = new TableRow();
        row.Cells.Add(CreateCell("Item", true, TextAlignment.Center));
        row.Cells.Add(CreateCell("Title Description", true, TextAlignment.Left));
        foreach (string monetaryHeader in MonetaryHeaders) row.Cells.Add(CreateCell(monetaryHeader, true, TextAlignment.Right));
        header.Rows.Add(row);
        table.RowGroups.Add(header);
        var body = new TableRowGroup();
        foreach (var title in titles)
        {
            var detailRow = new TableRow();
            detailRow.Cells.Add(CreateCell(title.Title.Item ?? string.Empty, false, TextAlignment.Center));
            detailRow.Cells.Add(CreateCell(title.Title.Description ?? string.Empty, false, TextAlignment.Left));
            AddAmountCells(detailRow, title.Totals, false);
            body.Rows.Add(detailRow);
        }
        // When there are no titles, a placeholder row still fills all 17 columns, so the table
        // does not show only the header and the total.
        if (titles.Count == 0)
        {
            var emptyRow = new TableRow();
            emptyRow.Cells.Add(CreateCell(string.Empty, false, TextAlignment.Center));
            emptyRow.Cells.Add(CreateCell("No title rows were found in Base.", false, TextAlignment.Left));
            for (int index = 0; index < MonetaryHeaders.Length; index++) emptyRow.Cells.Add(CreateCell(string.Empty, false, TextAlignment.Right));
            body.Rows.Add(emptyRow);
        }
        var totalRow = new TableRow();
        totalRow.Cells.Add(CreateCell(string.Empty, true, TextAlignment.Center));
        totalRow.Cells.Add(CreateCell("PROJECT GRAND TOTAL", true, TextAlignment.Left));
        AddAmountCells(totalRow, projectTotals, true);
        body.Rows.Add(totalRow);
        table.RowGroups.Add(body);
        document.Blocks.Add(table);
        return document;
    }

    /// <summary>
    /// Cell order follows MonetaryHeaders, so Subcontracts fills the column headed Rent.
    /// </summary>
    private static void AddAmountCells(TableRow row, BaseRow amounts, bool emphasize)
    {
        row.Cells.Add(CreateCell(FormatAmount(amounts.Labor), emphasize, TextAlignment.Right));
        row.Cells.Add(CreateCell(FormatAmount(amounts.Materials), emphasize, TextAlignment.Right));
        row.Cells.Add(CreateCell(FormatAmount(amounts.Equipment), emphasize, TextAlignment.Right));
        row.Cells.Add(CreateCell(FormatAmount(amounts.Subcontracts), emphasize, TextAlignment.Right));
        row.Cells.Add(CreateCell(FormatAmount(amounts.LaborBurden), emphasize, TextAlignment.Right));
        row.Cells.Add(CreateCell(FormatAmount(amounts.Subtotal), emphasize, TextAlignment.Right));
        row.Cells.Add(CreateCell(FormatAmount(amounts.Contingency), emphasize, TextAlignment.Right));
        row.Cells.Add(CreateCell(FormatAmount(amounts.Administration), emphasize, TextAlignment.Right));
        row.Cells.Add(CreateCell(FormatAmount(amounts.Vat), emphasize, TextAlignment.Right));
        row.Cells.Add(CreateCell(FormatAmount(amounts.Taxes), emphasize, TextAlignment.Right));
        row.Cells.Add(CreateCell(FormatAmount(amounts.MunicipalTaxes), emphasize, TextAlignment.Right));
        row.Cells.Add(CreateCell(FormatAmount(amounts.Insurance), emphasize, TextAlignment.Right));
        row.Cells.Add(CreateCell(FormatAmount(amounts.MedicalExpenses), emphasize, TextAlignment.Right));
        row.Cells.Add(CreateCell(FormatAmount(amounts.Profit), emphasize, TextAlignment.Right));
        row.Cells.Add(CreateCell(FormatAmount(amounts.GrandTotal), emphasize, TextAlignment.Right));
    }

    /// <summary>
    /// Font weight is set on both the paragraph and the cell; header cells also get the shaded
    /// background.
    /// </summary>
    private static TableCell CreateCell(string value, bool header, TextAlignment alignment)
    {
        return new TableCell(new Paragraph(new Run(value))
        {
            Margin = new Thickness(2, 1, 2, 1),
            TextAlignment = alignment,
            Foreground = Brushes.Black,
            FontWeight = header ? FontWeights.Bold : FontWeights.SemiBold
        })
        {
            Padding = new Thickness(5, 4, 5, 4),
            BorderBrush = new SolidColorBrush(Color.FromRgb(142, 156, 166)),
            BorderThickness = new Thickness(.4),
            Background = header ? new SolidColorBrush(Color.FromRgb(216, 228, 237)) : Brushes.White,
            Foreground = Brushes.Black,
            FontWeight = header ? FontWeights.Bold : FontWeights.SemiBold
        };
    }

    private void Preview_Click(object sender, RoutedEventArgs e)
    {
        // Any mode other than Page counts as not previewing, so the first click always enters the
        // page preview.
        bool enteringPreview = ReportViewer.ViewingMode != FlowDocumentReaderViewingMode.Page;
        ReportViewer.ViewingMode = enteringPreview ? FlowDocumentReaderViewingMode.Page : FlowDocumentReaderViewingMode.Scroll;
        PreviewButton.Content = enteringPreview ? "Return to report" : "Print Preview";
        StatusText.Text = enteringPreview ? "Page preview is active. Use the viewer controls to navigate and zoom." : "Report view is active. Select Print Preview to see the paginated layout.";
    }

    private void ExportPdf_Click(object sender, RoutedEventArgs e) => PrintReport(preferPdf: true);
    private void Print_Click(object sender, RoutedEventArgs e) => PrintReport(preferPdf: false);

    private void PrintReport(bool preferPdf)
    {
        // Printing stops here when ProjectSession.DenyCopy returns true.
        if (ProjectSession.DenyCopy(null)) return;
        try
        {
            var dialog = new System.Windows.Controls.PrintDialog();
            if (preferPdf)
            {
                try
                {
                    // Any failure while listing the print queues is ignored, and the dialog keeps
                    // its default printer.
                    var pdfQueue = new System.Printing.LocalPrintServer().GetPrintQueues().FirstOrDefault(queue => queue.Name.Contains("Microsoft Print to PDF", StringComparison.OrdinalIgnoreCase));
                    if (pdfQueue is not null)
                        dialog.PrintQueue = pdfQueue;
                }
                catch
                {
                }
            }
            // Cancelling the dialog leaves the status text unchanged.
            if (dialog.ShowDialog() != true) return;
            IDocumentPaginatorSource source = ReportViewer.Document;
            var paginator = source.DocumentPaginator;
            dialog.PrintDocument(paginator, "BRIBEVIK Title Report");
            StatusText.Text = preferPdf ? "PDF report sent to the selected printer. Microsoft Print to PDF asks where to save the file." : "Title report sent to the selected printer.";
        }
        catch (Exception exception)
        {
            // Any failure while printing is shown in a message box instead of being raised.
            MessageBox.Show(this, "The report could not be printed. " + exception.Message, "Title Report", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
