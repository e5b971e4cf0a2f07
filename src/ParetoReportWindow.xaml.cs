/*
 * Builds a printable Pareto (ABC) report for one project and shows it in a FlowDocumentReader,
 * with a toggle for page preview and a print path. The constructor passes the project's base rows
 * to ParetoCalculator. BuildDocument then turns the ranked entries into one FlowDocument, using
 * Cell, AddParagraph and Amount for styling and number text. That FlowDocument stays in
 * ReportViewer and is the same object Preview_Click re-lays out and PrintReport paginates, so a
 * change to it shows in both the view and the print.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Printing = System.Printing;
namespace BrariTor;

public partial class ParetoReportWindow : Window
{
    public ParetoReportWindow(BribevikProject project)
    {
        InitializeComponent();
        Title = $"Pareto Report | {project.ProjectName} | BrariTor";
        ProjectNameText.Text = project.ProjectName;

        // A null BaseRows list is treated as empty, and each row reaches the calculator through
        // Copy(). The returned list drives both the table and the count in the status line.
        var parts = ParetoCalculator.Calculate((project.BaseRows ?? Array.Empty<BaseRow>()).Select(row => row.Copy()));
        ReportViewer.Document = BuildDocument(project, parts);
        ReportViewer.ViewingMode = FlowDocumentReaderViewingMode.Scroll;
        StatusText.Text = $"{parts.Count:N0} Parts ranked by Grand Total. A: cumulative up to 80%; B: 80–95%; C: above 95%.";
    }

    private static FlowDocument BuildDocument(BribevikProject project, IReadOnlyList<ParetoEntry> entries)
    {
        // At 96 units per inch, 1122 by 793 is about 297 by 210 mm, an A4 landscape page.
        // ColumnWidth 1050 equals the usable width 1122 − 2×36, so text flows in one column.
        var document = new FlowDocument
        {
            PageWidth = 1122,
            PageHeight = 793,
            PagePadding = new Thickness(36),
            ColumnWidth = 1050,
            FontFamily = new FontFamily("Arial"),
            FontSize = 10,
            Foreground = Brushes.Black
        };

        AddParagraph(document, "PARETO ANALYSIS", 18, FontWeights.Bold, TextAlignment.Center, "#20496B", 3);
        // The pattern match succeeds because the title paragraph was just added as the last block,
        // so the logo attaches to that heading.
        if (document.Blocks.LastBlock is Paragraph heading) ReportBranding.AddLogoToHeading(heading, project.ReportLogo);
        AddParagraph(document, project.ProjectName, 12, FontWeights.SemiBold, TextAlignment.Center, "Black", 2);
        // Grand Total is the sum of all entry amounts, so it shows zero when there are no entries.
        // The date uses the invariant culture so its layout ignores regional settings.
        AddParagraph(document,
            $"Generated: {DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}     Parts: {entries.Count:N0}     Grand Total: {Amount(entries.Sum(entry => entry.Amount))}",
            9,
            FontWeights.Normal,
            TextAlignment.Center,
            "Black",
            14);

        var table = new Table { CellSpacing = 0 };
        table.BorderBrush = Brushes.Black;
        table.BorderThickness = new Thickness(0.5);
        // These widths total 912 units, inside the 1050-unit page. Their order must match the
        // eight header titles and the eight cells added per entry.
        foreach (double width in new double[] { 42, 64, 82, 350, 126, 92, 92, 64 })
            table.Columns.Add(new TableColumn { Width = new GridLength(width) });

        var group = new TableRowGroup();
        var header = new TableRow();
        foreach (string title in new[] { "Rank", "Order", "Item", "Description", "Grand Total", "Weight %", "Cum. %", "ABC" })
            header.Cells.Add(Cell(title, true, title == "Description" ? TextAlignment.Left : TextAlignment.Center));
        group.Rows.Add(header);

        foreach (var entry in entries)
        {
            var row = new TableRow();
            row.Cells.Add(Cell(entry.Rank.ToString("N0"), false, TextAlignment.Center));
            row.Cells.Add(Cell(entry.Order, false, TextAlignment.Center));
            row.Cells.Add(Cell(entry.Item, false, TextAlignment.Center));
            row.Cells.Add(Cell(entry.Description, false, TextAlignment.Left));
            row.Cells.Add(Cell(Amount(entry.Amount), false, TextAlignment.Right));
            // P2 multiplies by 100, so these values are fractions: 0.1234 shows as 12.34 %, with
            // spacing set by the culture.
            row.Cells.Add(Cell(entry.WeightPercent.ToString("P2", CultureInfo.CurrentCulture), false, TextAlignment.Right));
            row.Cells.Add(Cell(entry.CumulativePercent.ToString("P2", CultureInfo.CurrentCulture), false, TextAlignment.Right));
            // The ABC cell is bold but passes its own background, so it skips the header fill. Any
            // code other than A or B, C included, gets the third colour.
            row.Cells.Add(Cell(entry.Code, true, TextAlignment.Center, entry.Code switch
            {
                "A" => "#DCEAD6",
                "B" => "#FFF0C2",
                _ => "#F3D9D8"
            }));
            group.Rows.Add(row);
        }

        // A single row of eight cells keeps the column layout and puts the message under
        // Description, index 3.
        if (entries.Count == 0)
        {
            var empty = new TableRow();
            for (int i = 0; i < 8; i++) empty.Cells.Add(Cell(i == 3 ? "No Parts with a positive Grand Total were found." : "", false, TextAlignment.Left));
            group.Rows.Add(empty);
        }

        table.RowGroups.Add(group);
        document.Blocks.Add(table);
        var rule = new Paragraph(new Run("ABC rule: A = first 80% of project cost; B = next 15%; C = remaining cost. Parts are ranked from highest to lowest Grand Total."))
        {
            Margin = new Thickness(0, 10, 0, 0),
            FontStyle = FontStyles.Italic,
            Foreground = Brushes.Black
        };
        document.Blocks.Add(rule);
        return document;
    }

    private static TableCell Cell(string text, bool bold, TextAlignment alignment, string? background = null)
    {
        var paragraph = new Paragraph(new Run(text))
        {
            Margin = new Thickness(1),
            TextAlignment = alignment,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            Foreground = Brushes.Black
        };

        // With no background given, bold cells (the header) get a blue-grey fill and others white.
        // A given colour string is parsed by BrushConverter.
        var cell = new TableCell(paragraph)
        {
            Padding = new Thickness(4),
            BorderBrush = new SolidColorBrush(Color.FromRgb(120, 135, 145)),
            BorderThickness = new Thickness(.5),
            Background = background is null
                ? (bold ? new SolidColorBrush(Color.FromRgb(216, 228, 237)) : Brushes.White)
                : (SolidColorBrush)new BrushConverter().ConvertFromString(background)
        };
        return cell;
    }

    private static void AddParagraph(FlowDocument document, string text, double size, FontWeight weight, TextAlignment alignment, string color, double bottom)
    {
        var paragraph = new Paragraph(new Run(text))
        {
            FontSize = size,
            FontWeight = weight,
            TextAlignment = alignment,
            Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString(color),
            Margin = new Thickness(0, 0, 0, bottom)
        };
        document.Blocks.Add(paragraph);
    }

    /// <summary>
    /// Two decimals with group separators: 1234.5 becomes 1,234.50 under en-US.
    /// </summary>
    private static string Amount(decimal value) => value.ToString("N2", CultureInfo.CurrentCulture);

    private void Preview_Click(object sender, RoutedEventArgs e)
    {
        // Page mode returns to Scroll; any other mode enters Page preview.
        bool enteringPreview = ReportViewer.ViewingMode != FlowDocumentReaderViewingMode.Page;
        ReportViewer.ViewingMode = enteringPreview ? FlowDocumentReaderViewingMode.Page : FlowDocumentReaderViewingMode.Scroll;
        PreviewButton.Content = enteringPreview ? "Return to report" : "Print Preview";
        StatusText.Text = enteringPreview ? "Page preview is active. Use the viewer controls to navigate and zoom." : "Report view is active.";
    }

    private void ExportPdf_Click(object sender, RoutedEventArgs e) => PrintReport(preferPdf: true);
    private void Print_Click(object sender, RoutedEventArgs e) => PrintReport(preferPdf: false);

    private void PrintReport(bool preferPdf)
    {
        // Printing and PDF export both stop when ProjectSession.DenyCopy() returns true.
        if (ProjectSession.DenyCopy()) return;
        try
        {
            var dialog = new PrintDialog();
            if (preferPdf)
            {
                try
                {
                    // For PDF export only, this preselects the first local queue whose name
                    // contains the PDF printer's name. Lookup errors are swallowed, so the dialog
                    // still opens on its default queue.
                    var queue = new Printing.LocalPrintServer().GetPrintQueues()
                        .FirstOrDefault(printQueue => printQueue.Name.Contains("Microsoft Print to PDF", StringComparison.OrdinalIgnoreCase));
                    if (queue != null) dialog.PrintQueue = queue;
                }
                catch { }
            }

            if (dialog.ShowDialog() != true) return;
            // Paginates the displayed document, so page size comes from BuildDocument. Any
            // exception here or in the dialog ends in the error box.
            dialog.PrintDocument(((IDocumentPaginatorSource)ReportViewer.Document).DocumentPaginator, "BRIBEVIK Pareto Report");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "The Pareto report could not be printed. " + ex.Message, "Pareto Report", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
