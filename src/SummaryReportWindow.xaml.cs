/*
 * Builds a printable estimate submission letter from a project's rows whose Type is "P" and shows
 * it in a FlowDocument reader, with page preview, printing, and printing toward a PDF printer
 * queue. The constructor sums the rows into fourteen labelled cost entries and a grand total. It
 * passes these same figures to the document builder and to a query-string URL that encodes them.
 * The letter is built once with a placeholder grid for the QR code. After the window loads, an
 * HTTP call fetches a PNG for that URL and swaps it into the grid, so printing before then shows
 * the placeholder text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Printing;

namespace BrariTor;

public partial class SummaryReportWindow : Window
{
    /// <summary>
    /// Holds the built letter. The viewer gets this same instance, and printing reads it back
    /// through ReportViewer.Document.
    /// </summary>
    private readonly FlowDocument document;
    /// <summary>
    /// Placeholder embedded in the letter's QR cell. It starts out holding qrStatus, and on success
    /// LoadQrCodeAsync replaces its children with the downloaded image.
    /// </summary>
    private readonly Grid qrHost = new();
    /// <summary>
    /// Text shown inside qrHost until the image arrives. If the download fails, its text is changed
    /// to say the QR code is unavailable.
    /// </summary>
    private readonly TextBlock qrStatus = new();
    /// <summary>
    /// Shared by every window instance. Its 18-second timeout matches the per-request cancellation
    /// token in LoadQrCodeAsync, so whichever fires first ends the download.
    /// </summary>
    private static readonly HttpClient QrClient = new()
    {
        Timeout = TimeSpan.FromSeconds(18)
    };

    public SummaryReportWindow(BribevikProject project)
    {
        InitializeComponent();
        Title = $"Total Summary | {project.ProjectName} | BrariTor";
        ProjectNameText.Text = project.ProjectName;
        // Keeps only rows whose trimmed Type equals "P", ignoring case. A null BaseRows becomes an
        // empty array and rows with a null Type are dropped, so an empty project yields all-zero
        // entries and a total of 0.
        var parts = (project.BaseRows ?? Array.Empty<BaseRow>()).Where(row => string.Equals(row.Type?.Trim(), "P", StringComparison.OrdinalIgnoreCase)).ToArray();
        var entries = BuildCostEntries(parts);
        // The total comes from each row's GrandTotal, not from the entries, so it need not equal
        // the sum of the entry amounts.
        var total = Sum(parts, row => row.GrandTotal);
        // Built from the same entries and total that the table shows. Its timestamp is taken here,
        // when the window is created.
        var digitalSignatureUrl = BuildDigitalSignatureUrl(project, entries, total);
        // The instance's placeholder controls are handed to the static builder so the letter
        // contains the exact grid that LoadQrCodeAsync later fills.
        document = BuildDocument(project, entries, total, qrHost, qrStatus);
        ReportViewer.Document = document;
        ReportViewer.ViewingMode = FlowDocumentReaderViewingMode.Scroll;
        StatusText.Text = "Estimate total summary is ready. Preparing QR code…";
        // The QR download starts only after the window has loaded, so the letter first appears
        // with the placeholder. LoadQrCodeAsync catches its own failures, so this handler does not
        // throw.
        Loaded += async (_, _) => await LoadQrCodeAsync(digitalSignatureUrl);
    }

    /// <summary>
    /// Returns fourteen entries in a fixed order. The order matters because
    /// BuildDigitalSignatureUrl encodes the amounts by position only, without labels. Each amount
    /// sums one nullable column across the given rows.
    /// </summary>
    internal static CostEntry[] BuildCostEntries(IReadOnlyCollection<BaseRow> rows)
    {
        return new[]
        {
            new CostEntry("Labor", Sum(rows, row => row.Labor)),
            new CostEntry("Materials", Sum(rows, row => row.Materials)),
            new CostEntry("Equipment", Sum(rows, row => row.Equipment)),
            new CostEntry("Rent", Sum(rows, row => row.Subcontracts)),
            new CostEntry("SC-Labor", Sum(rows, row => row.LaborBurden)),
            new CostEntry("Sub-total", Sum(rows, row => row.Subtotal)),
            new CostEntry("Contingency", Sum(rows, row => row.Contingency)),
            new CostEntry("Administration", Sum(rows, row => row.Administration)),
            new CostEntry("VAT", Sum(rows, row => row.Vat)),
            new CostEntry("Taxes", Sum(rows, row => row.Taxes)),
            new CostEntry("Municipal Taxes", Sum(rows, row => row.MunicipalTaxes)),
            new CostEntry("Insurance", Sum(rows, row => row.Insurance)),
            new CostEntry("Medical Expenses", Sum(rows, row => row.MedicalExpenses)),
            new CostEntry("Profit", Sum(rows, row => row.Profit))
        };
    }

    /// <summary>
    /// A null selector result counts as zero, so an empty collection or an all-null column sums to
    /// 0m.
    /// </summary>
    private static decimal Sum(IEnumerable<BaseRow> rows, Func<BaseRow, decimal?> selector) => rows.Sum(row => selector(row) ?? 0);

    /// <summary>
    /// Adds blocks from top to bottom: logo, boxed title, date, addressee lines, subject and intro.
    /// Next comes a two-column table with the cost table on the left and the QR placeholder on the
    /// right. The total in words, a closing, the signature block and footer lines follow. Party
    /// details come from Data, so a missing value prints as blank after its label.
    /// </summary>
    private static FlowDocument BuildDocument(BribevikProject project, IReadOnlyList<CostEntry> entries, decimal total, Grid qrHost, TextBlock qrStatus)
    {
        // Sizes are WPF device-independent units of 1/96 inch, so 816 x 1056 is an 8.5 x 11 inch
        // page. Subtracting 48 of padding on each side leaves 720, which matches ColumnWidth so
        // the text flows in a single column.
        var doc = new FlowDocument
        {
            PageWidth = 816,
            PageHeight = 1056,
            PagePadding = new Thickness(48, 36, 48, 36),
            ColumnWidth = 720,
            FontFamily = new FontFamily("Arial"),
            FontSize = 10.0,
            Foreground = Brushes.Black
        };

        var logo = ReportBranding.ResolveLogo(project.ReportLogo);
        // The logo is capped at 80 high by 300 wide with uniform stretch, so any source image
        // keeps its aspect ratio.
        doc.Blocks.Add(new BlockUIContainer(new Image { Source = logo, MaxHeight = 80, MaxWidth = 300, Stretch = System.Windows.Media.Stretch.Uniform }) { Margin = new Thickness(0, 0, 0, 8), TextAlignment = TextAlignment.Center });
        doc.Blocks.Add(new Paragraph(new Run("ESTIMATE SUBMISSION LETTER")) { TextAlignment = TextAlignment.Center, FontSize = 17, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(31, 78, 121)), BorderBrush = Brushes.Black, BorderThickness = new Thickness(0.8), Padding = new Thickness(4), Margin = new Thickness(0, 0, 0, 24) });
        // Uses the local time when the letter is built, formatted with invariant culture so the
        // month abbreviation is English whatever the system culture.
        doc.Blocks.Add(new Paragraph(new Run($"Date: {DateTime.Now.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture)}")) { TextAlignment = TextAlignment.Right, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 12) });
        AddParagraph(doc, $"Dear: {Data(project, "PROP_NOMBRE")}", 4);
        AddParagraph(doc, $"Attention: {Data(project, "PROP_REPRESENTANTE")}", 4);
        // When the PROP_DIRECCION_SEDE value is blank, the line reads "Present." instead of being
        // left empty.
        AddParagraph(doc, string.IsNullOrWhiteSpace(Data(project, "PROP_DIRECCION_SEDE")) ? "Present." : Data(project, "PROP_DIRECCION_SEDE"), 16);
        doc.Blocks.Add(new Paragraph(new Run($"Subject: Estimate Submission - {project.ProjectName}")) { FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 16) });
        AddParagraph(doc, $"Please accept this estimate submitted by {Data(project, "CONT_NOMBRE")} for the referenced project. The amount is presented in consolidated form and was calculated using the current estimate data.", 20);

        // The outer columns, 450 + 270 = 720, fill the page's text width.
        var contentTable = new Table { CellSpacing = 0, BorderBrush = new SolidColorBrush(Color.FromRgb(105, 118, 128)), BorderThickness = new Thickness(0.5) };
        contentTable.Columns.Add(new TableColumn { Width = new GridLength(450) });
        contentTable.Columns.Add(new TableColumn { Width = new GridLength(270) });
        var contentGroup = new TableRowGroup();
        var contentRow = new TableRow();
        var costCell = new TableCell { Padding = new Thickness(0), BorderThickness = new Thickness(0) };
        // The cost table's own columns, 310 + 132 = 442, fit inside the 450-wide left column.
        costCell.Blocks.Add(BuildCostTable(entries, total));
        contentRow.Cells.Add(costCell);
        // The grid has a fixed 230 x 250 size, so the row keeps its height when the 190 x 190
        // image replaces the status text.
        qrHost.Width = 230;
        qrHost.Height = 250;
        qrHost.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        qrHost.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        // A WPF element can have only one parent, so these instance controls can be placed in only
        // one document.
        qrHost.Children.Add(qrStatus);
        qrStatus.Text = "QR code is being generated";
        qrStatus.TextWrapping = TextWrapping.Wrap;
        qrStatus.TextAlignment = TextAlignment.Center;
        qrStatus.Foreground = new SolidColorBrush(Color.FromRgb(80, 91, 100));
        qrStatus.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        var qrCell = new TableCell { Padding = new Thickness(8), BorderThickness = new Thickness(0) };
        qrCell.Blocks.Add(new BlockUIContainer(qrHost));
        contentRow.Cells.Add(qrCell);
        contentGroup.Rows.Add(contentRow);
        contentTable.RowGroups.Add(contentGroup);
        doc.Blocks.Add(contentTable);
        // Spells out the grand total, not any single entry.
        doc.Blocks.Add(new Paragraph(new Run($"TOTAL AMOUNT IN WORDS: {AmountInWords(total)}")) { FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Left, Margin = new Thickness(0, 10, 0, 14) });
        AddParagraph(doc, "Thank you for the opportunity to present this proposal. We remain available for any technical, administrative, or financial clarification related to this estimate.", 30);

        // The columns here also total 390 + 330 = 720. The left column carries the signature line
        // and name, and the right column is empty spacing.
        var signTable = new Table { CellSpacing = 0, BorderThickness = new Thickness(0) };
        signTable.Columns.Add(new TableColumn { Width = new GridLength(390) });
        signTable.Columns.Add(new TableColumn { Width = new GridLength(330) });
        var signGroup = new TableRowGroup();
        var signLineRow = new TableRow();
        // The single-space run keeps the paragraph non-empty, giving the cell a line of height
        // above its bottom border, which draws the signature line.
        signLineRow.Cells.Add(new TableCell(new Paragraph(new Run(" "))) { BorderBrush = Brushes.Black, BorderThickness = new Thickness(0, 0, 0, .8), Padding = new Thickness(0, 0, 0, 7) });
        signLineRow.Cells.Add(new TableCell(new Paragraph(new Run(" "))) { BorderThickness = new Thickness(0) });
        signGroup.Rows.Add(signLineRow);
        var signNameRow = new TableRow();
        signNameRow.Cells.Add(new TableCell(new Paragraph(new Run(Data(project, "CONT_REPRESENTANTES"))) { TextAlignment = TextAlignment.Center, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 7, 0, 0) }) { BorderThickness = new Thickness(0) });
        signNameRow.Cells.Add(new TableCell(new Paragraph(new Run(""))) { BorderThickness = new Thickness(0) });
        signGroup.Rows.Add(signNameRow);
        var signTitleRow = new TableRow();
        signTitleRow.Cells.Add(new TableCell(new Paragraph(new Run("Authorized Representative")) { TextAlignment = TextAlignment.Center, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 2, 0, 0) }) { BorderThickness = new Thickness(0) });
        signTitleRow.Cells.Add(new TableCell(new Paragraph(new Run(""))) { BorderThickness = new Thickness(0) });
        signGroup.Rows.Add(signTitleRow);
        signTable.RowGroups.Add(signGroup);
        doc.Blocks.Add(signTable);
        doc.Blocks.Add(new Paragraph(new Run("Scan the QR code to view the complete detailed estimate information.")) { FontSize = 8, FontStyle = FontStyles.Italic, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 12, 0, 2) });
        doc.Blocks.Add(new Paragraph(new Run($"Contract: {Data(project, "PROP_NUM_CONTRATO")}    |    RNC: {Data(project, "CONT_RNC")}")) { FontSize = 8, TextAlignment = TextAlignment.Center, Margin = new Thickness(0) });
        return doc;
    }

    /// <summary>
    /// Produces a header row, one row per entry in the given order, and a shaded total row. Amounts
    /// are right-aligned in the 132-wide column.
    /// </summary>
    private static Table BuildCostTable(IReadOnlyList<CostEntry> entries, decimal total)
    {
        var table = new Table { CellSpacing = 0, BorderBrush = Brushes.Black, BorderThickness = new Thickness(.5) };
        table.Columns.Add(new TableColumn { Width = new GridLength(310) });
        table.Columns.Add(new TableColumn { Width = new GridLength(132) });
        var group = new TableRowGroup();
        var head = new TableRow();
        head.Cells.Add(ReportCell("ESTIMATE COST SUMMARY", true, TextAlignment.Left, true, false));
        head.Cells.Add(ReportCell("AMOUNT", true, TextAlignment.Left, true, false));
        group.Rows.Add(head);
        foreach (var entry in entries)
        {
            var row = new TableRow();
            row.Cells.Add(ReportCell(entry.Label, false, TextAlignment.Left, false, false));
            row.Cells.Add(ReportCell(FormatAmount(entry.Amount), false, TextAlignment.Right, false, false));
            group.Rows.Add(row);
        }
        var totalRow = new TableRow();
        totalRow.Cells.Add(ReportCell("TOTAL ESTIMATE AMOUNT", true, TextAlignment.Left, false, true));
        totalRow.Cells.Add(ReportCell(FormatAmount(total), true, TextAlignment.Right, false, true));
        group.Rows.Add(totalRow);
        table.RowGroups.Add(group);
        return table;
    }

    /// <summary>
    /// When header is set, it takes precedence: white bold text on dark blue. A total row gets a
    /// light blue fill, and any other cell is white. Every cell gets the same padding and a 0.45
    /// black border.
    /// </summary>
    private static TableCell ReportCell(string value, bool bold, TextAlignment alignment, bool header = false, bool total = false)
    {
        var paragraph = new Paragraph(new Run(value)) { Margin = new Thickness(0), TextAlignment = alignment, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, Foreground = header ? Brushes.White : Brushes.Black };
        return new TableCell(paragraph)
        {
            Padding = new Thickness(5, 4, 5, 4),
            Background = header
                ? new SolidColorBrush(Color.FromRgb(31, 78, 121))
                : total
                    ? new SolidColorBrush(Color.FromRgb(220, 230, 241))
                    : Brushes.White,
            Foreground = header ? Brushes.White : Brushes.Black,
            BorderBrush = Brushes.Black,
            BorderThickness = new Thickness(.45)
        };
    }

    /// <summary>
    /// bottom is the space below the paragraph in device-independent units; the other margins are
    /// zero.
    /// </summary>
    private static void AddParagraph(FlowDocument doc, string text, double bottom) => doc.Blocks.Add(new Paragraph(new Run(text)) { Margin = new Thickness(0, 0, 0, bottom), Foreground = Brushes.Black });

    private static string Data(BribevikProject project, string key)
    {
        // Returns the trimmed value, or an empty string when the party data is null, the lookup
        // gives null, or the value is blank. Callers can therefore interpolate the result without
        // null checks.
        var value = project.ProjectPartyData?.Get(key)?.Trim();
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value;
    }

    /// <summary>
    /// Uses the current culture, so separators follow the user's settings: 1234.5 gives "1,234.50"
    /// under en-US.
    /// </summary>
    private static string FormatAmount(decimal amount) => amount.ToString("N2", CultureInfo.CurrentCulture);

    internal static string BuildDigitalSignatureUrl(BribevikProject project, IReadOnlyCollection<BaseRow> parts)
    {
        // Recomputes the entries and total from the given rows without the "P" filter, so callers
        // must pass rows already filtered. Each call stamps a new timestamp, so two calls give
        // different URLs.
        return BuildDigitalSignatureUrl(project, BuildCostEntries(parts), Sum(parts, row => row.GrandTotal));
    }

    private static string BuildDigitalSignatureUrl(BribevikProject project, IReadOnlyList<CostEntry> entries, decimal total)
    {
        // Produces the fourteen entry amounts plus the total, fifteen invariant "0.00" values
        // joined by "|". For example, entries of 100 and 0.5 followed by zeros start
        // "100.00|0.50|0.00".
        var amountsEncoded = string.Join("|", entries.Select(entry => entry.Amount.ToString("0.00", CultureInfo.InvariantCulture)).Append(total.ToString("0.00", CultureInfo.InvariantCulture)));
        var location = Data(project, "PROP_DIRECCION_SEDE");
        // Falls back to the PROP_DIRECCION_FISCAL value when the first address is blank. Both may
        // be blank, giving an empty l parameter.
        if (string.IsNullOrWhiteSpace(location)) location = Data(project, "PROP_DIRECCION_FISCAL");
        var values = new (string Key, string Value)[]
        {
            ("o", project.ProjectName),
            ("p", Data(project, "PROP_NOMBRE")),
            ("rp", Data(project, "PROP_REPRESENTANTE")),
            ("c", Data(project, "CONT_NOMBRE")),
            ("rc", Data(project, "CONT_REPRESENTANTES")),
            ("ip", Data(project, "PROP_RIF")),
            ("ic", Data(project, "CONT_RNC")),
            ("l", location),
            ("k", Data(project, "PROP_NUM_CONTRATO")),
            ("s", amountsEncoded),
            ("t", total.ToString("0.00", CultureInfo.InvariantCulture)),
            ("f", DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))
        };
        // Each value is escaped with Uri.EscapeDataString, so "|" becomes %7C and spaces become
        // %20. The keys are appended unescaped, in array order.
        var query = string.Join("&", values.Select(value => value.Key + "=" + Uri.EscapeDataString(value.Value)));
        return "https://signatures.example/qr_assets/firma_digital.php?" + query;
    }

    private async Task LoadQrCodeAsync(string digitalSignatureUrl)
    {
        try
        {
            // Requests a 900 x 900 PNG with a margin of 20 and error-correction level M. The whole
            // signature URL is escaped again as the data parameter.
            var qrApiUrl = "https://api.qrserver.com/v1/create-qr-code/?size=900x900&margin=20&ecc=M&format=png&data=" + Uri.EscapeDataString(digitalSignatureUrl);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(18));
            // Both the client timeout and this token cap the request at 18 seconds. Cancellation
            // surfaces as an exception handled below.
            var bytes = await QrClient.GetByteArrayAsync(qrApiUrl, timeout.Token);
            var image = new BitmapImage();
            using (var memory = new MemoryStream(bytes))
            {
                image.BeginInit();
                // OnLoad reads the whole stream during EndInit, which is why the MemoryStream can
                // be disposed when the using block ends. Freeze then makes the bitmap immutable.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = memory;
                image.EndInit();
                image.Freeze();
            }
            var qrImage = new Image { Source = image, Width = 190, Height = 190, Stretch = System.Windows.Media.Stretch.Uniform };
            // This continuation resumes on the UI thread that raised Loaded, so the grid can be
            // changed here. Clearing it removes qrStatus.
            qrHost.Children.Clear();
            qrHost.Children.Add(qrImage);
            StatusText.Text = "Summary ready. QR signature is included in the report.";
        }
        catch
        {
            // Reached on any failure, including network errors, timeout cancellation, a
            // non-success HTTP status or an image that cannot be decoded. The placeholder stays in
            // the letter with this new text.
            qrStatus.Text = "QR code unavailable. Connect to the Internet and reopen the report to generate it.";
            StatusText.Text = "Summary ready. QR code could not be generated; check the Internet connection and reopen the report.";
        }
    }

    private static string AmountInWords(decimal value)
    {
        var amount = Math.Abs(value);
        // Works on the absolute value, with the sign handled after conversion. For 1234.567, whole
        // is 1234 and the fraction 0.567 rounds to 57 cents.
        var whole = (long)decimal.Truncate(amount);
        var cents = (int)decimal.Round((amount - whole) * 100m, 0, MidpointRounding.AwayFromZero);
        // Rounding can reach a full unit. For 2.996, the fraction 0.996 × 100 = 99.6 rounds to
        // 100, so the result becomes 3 and 00.
        if (cents == 100)
        {
            whole += 1;
            cents = 0;
        }

        var wholeText = NumberWords(whole);
        if (value < 0)
        {
            wholeText = "MINUS " + wholeText;
        }

        // For 1234.567 this returns "ONE THOUSAND TWO HUNDRED THIRTY-FOUR AND 57/100".
        return $"{wholeText} AND {cents:00}/100";
    }

    /// <summary>
    /// Takes scales from largest to smallest, and each scale present adds a three-digit chunk plus
    /// its label. For example, 1_000_005 gives "ONE MILLION FIVE" and 1_234_567 gives "ONE MILLION
    /// TWO HUNDRED THIRTY-FOUR THOUSAND FIVE HUNDRED SIXTY-SEVEN".
    /// </summary>
    private static string NumberWords(long number)
    {
        if (number == 0)
        {
            return "ZERO";
        }

        var parts = new List<string>();
        var scales = new[]
        {
            (1_000_000_000_000L, "TRILLION"),
            (1_000_000_000L, "BILLION"),
            (1_000_000L, "MILLION"),
            (1_000L, "THOUSAND")
        };

        foreach (var (scale, label) in scales)
        {
            if (number >= scale)
            {
                parts.Add(Chunk(number / scale) + " " + label);
                number %= scale;
            }
        }

        // A remainder of zero adds nothing, so 2000 ends as "TWO THOUSAND".
        if (number > 0)
        {
            parts.Add(WordsUnderOneThousand((int)number));
        }

        return string.Join(" ", parts);
    }

    private static string Chunk(long number) => WordsUnderOneThousand((int)number);

    /// <summary>
    /// Builds the hundreds word, then the tens with a hyphenated unit, then 1–19 from the ones
    /// table. For example, 342 gives "THREE HUNDRED FORTY-TWO" and 115 gives "ONE HUNDRED FIFTEEN".
    /// </summary>
    private static string WordsUnderOneThousand(int number)
    {
        var ones = new[]
        {
            "ZERO", "ONE", "TWO", "THREE", "FOUR", "FIVE", "SIX", "SEVEN", "EIGHT", "NINE",
            "TEN", "ELEVEN", "TWELVE", "THIRTEEN", "FOURTEEN", "FIFTEEN", "SIXTEEN", "SEVENTEEN", "EIGHTEEN", "NINETEEN"
        };
        var tens = new[] { "", "", "TWENTY", "THIRTY", "FORTY", "FIFTY", "SIXTY", "SEVENTY", "EIGHTY", "NINETY" };
        var result = "";

        if (number >= 100)
        {
            result = ones[number / 100] + " HUNDRED";
            number %= 100;
            if (number > 0)
            {
                result += " ";
            }
        }

        if (number >= 20)
        {
            result += tens[number / 10];
            number %= 10;
            if (number > 0)
            {
                result += "-" + ones[number];
            }
        }
        else if (number > 0 || result.Length == 0)
        {
            // Reached for remainders 1–19, or for 0 when nothing has been written yet, which
            // yields "ZERO". A zero remainder after hundreds adds nothing, so 300 gives "THREE
            // HUNDRED".
            result += ones[number];
        }

        return result;
    }

    private void Preview_Click(object sender, RoutedEventArgs e)
    {
        // Toggles the reader between Page and Scroll modes. Any mode other than Page counts as the
        // scroll view, so the next click enters the preview.
        var enteringPreview = ReportViewer.ViewingMode != FlowDocumentReaderViewingMode.Page;
        ReportViewer.ViewingMode = enteringPreview ? FlowDocumentReaderViewingMode.Page : FlowDocumentReaderViewingMode.Scroll;
        PreviewButton.Content = enteringPreview ? "Return to report" : "Print Preview";
        StatusText.Text = enteringPreview
            ? "Page preview is active. Use the viewer controls to navigate and zoom."
            : "Report view is active. Select Print Preview to see the paginated layout.";
    }

    private void ExportPdf_Click(object sender, RoutedEventArgs e) => PrintReport(true);
    private void Print_Click(object sender, RoutedEventArgs e) => PrintReport(false);

    /// <summary>
    /// Shared by both buttons. preferPdf only preselects a PDF printer queue, and the native print
    /// dialog still decides where the output goes.
    /// </summary>
    private void PrintReport(bool preferPdf)
    {
        // When ProjectSession.DenyCopy returns true, the method returns without opening a dialog
        // or printing.
        if (ProjectSession.DenyCopy(null))
        {
            return;
        }

        try
        {
            var dialog = new PrintDialog();
            if (preferPdf)
            {
                try
                {
                    // Picks the first local queue whose name contains "Microsoft Print to PDF". If
                    // none exists, the dialog keeps its default queue.
                    var pdfQueue = new LocalPrintServer().GetPrintQueues()
                        .FirstOrDefault(queue => queue.Name.Contains("Microsoft Print to PDF", StringComparison.OrdinalIgnoreCase));
                    if (pdfQueue is not null)
                    {
                        dialog.PrintQueue = pdfQueue;
                    }
                }
                catch
                {
                    // The native dialog still opens with the installed printers and lets the user save as PDF.
                }
            }

            // Cancelling or closing the dialog returns without printing or changing the status.
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            // Prints the document the viewer holds. The QR cell prints whatever qrHost contains at
            // that moment, either the image or the status text.
            var paginator = ((System.Windows.Documents.IDocumentPaginatorSource)ReportViewer.Document).DocumentPaginator;
            dialog.PrintDocument(paginator, "BRIBEVIK Estimate Submission Letter");
            StatusText.Text = preferPdf
                ? "Report sent to the selected printer. Microsoft Print to PDF asks where to save the file."
                : "Estimate submission letter sent to the selected printer.";
        }
        catch (Exception error)
        {
            // Any failure in the dialog or in printing is reported in a modal message box owned by
            // this window.
            MessageBox.Show(this, $"The report could not be printed. {error.Message}", "Total Summary", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// A label and an amount; BuildCostEntries creates fourteen of them in the order the URL relies
    /// on.
    /// </summary>
    internal sealed record CostEntry(string Label, decimal Amount);
}
