/*
 * Builds a printable WPF FlowDocument with one Unit Price Analysis sheet for each base part of a
 * project, and lets the user print it or export it to PDF. The constructor keeps only part rows,
 * builds the document, and puts any mismatch warnings found during the build into checkNote, which
 * is appended to later status messages. While the document is built, every sheet header adds its
 * logo image to reportLogos and its QR placeholder grid to qrHosts. Changing the logo later
 * updates those images in place. Once the window has loaded, a single QR download fills every
 * placeholder.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BrariTor;

public partial class UpaReportWindow : Window
{
    /// <summary>
    /// Shared client for QR downloads. LoadQrCodesAsync also passes its own 18-second cancellation
    /// token, so either limit ends a slow request.
    /// </summary>
    private static readonly HttpClient QrClient = new() { Timeout = TimeSpan.FromSeconds(18) };
    /// <summary>
    /// Price-buildup rows in display order: label, the part's computed amount, and the percentage
    /// taken from the factors. AddFinancialSection inserts the SUBTOTAL row right after the "Labor
    /// Burden" entry, so that entry's position decides where the subtotal appears.
    /// </summary>
    private static readonly (string, Func<BaseRow, decimal?>, Func<CalculationFactors, decimal>)[] Factors =
    {
        ("Labor Burden", row => row.LaborBurden, factor => factor.LaborBurden),
        ("Contingency", row => row.Contingency, factor => factor.Contingency),
        ("Administration", row => row.Administration, factor => factor.Administration),
        ("VAT", row => row.Vat, factor => factor.Vat),
        ("Taxes", row => row.Taxes, factor => factor.Taxes),
        ("Municipal Taxes", row => row.MunicipalTaxes, factor => factor.MunicipalTaxes),
        ("Insurance", row => row.Insurance, factor => factor.Insurance),
        ("Medical Expenses", row => row.MedicalExpenses, factor => factor.MedicalExpenses),
        ("Profit", row => row.Profit, factor => factor.Profit)
    };
    /// <summary>
    /// Widths for the price-buildup table: 52+280+46+62+84 = 524. With its 152 indent this reaches
    /// 676, the body width, so its right edge lines up with the full-width tables.
    /// </summary>
    private static readonly double[] FiveColumns = { 52d, 280d, 46d, 62d, 84d };
    /// <summary>
    /// Optional callback that stores logo bytes, with null meaning reset. When the callback itself
    /// is null, both logo buttons stay disabled and SaveLogoAsync does nothing.
    /// </summary>
    private readonly Func<byte[], Task>? saveLogoAsync;
    private bool hasCustomLogo;
    private readonly List<Grid> qrHosts = new();
    private readonly List<Image> reportLogos = new();
    /// <summary>
    /// Starts empty, so status messages carry no warning unless BuildDocument finds a mismatch.
    /// </summary>
    private string checkNote = "";

    public UpaReportWindow(BribevikProject project, Func<byte[], Task>? saveLogoAsync)
    {
        InitializeComponent();
        this.saveLogoAsync = saveLogoAsync;
        // A null or zero-length stored logo counts as no custom logo, so Reset starts disabled.
        hasCustomLogo = project.ReportLogo is { Length: > 0 };
        UpdateLogoButtons();
        Title = $"UPA Report | {project.ProjectName} | BrariTor";
        ProjectNameText.Text = project.ProjectName;

        // Only rows whose trimmed Type equals "P", ignoring case, become sheets. A null BaseRows
        // gives zero sheets and the single "no Base Parts" message.
        var parts = (project.BaseRows ?? Array.Empty<BaseRow>()).Where(IsPart).ToArray();
        var matrix = project.MatrixRows ?? Array.Empty<MatrixRow>();
        var qrUrl = SummaryReportWindow.BuildDigitalSignatureUrl(project, parts);
        // Must run before StatusText is set below, because BuildDocument appends the mismatch
        // warnings to checkNote. Missing factors fall back to a default CalculationFactors
        // instance.
        ReportViewer.Document = BuildDocument(project, parts, matrix, project.CalculationFactors ?? new CalculationFactors(), DateTime.Today);
        ReportViewer.ViewingMode = FlowDocumentReaderViewingMode.Scroll;
        StatusText.Text = $"{parts.Length:N0} UPA sheets, one for each Base Part. Use Print Preview or export to PDF to review the pages.{checkNote}";
        // The QR download waits until the window is shown. LoadQrCodesAsync catches its own
        // failures, so this async handler does not throw.
        Loaded += async (_, _) => await LoadQrCodesAsync(qrUrl);
    }

    /// <summary>
    /// Adds one page-breaking Section per part containing header, metadata, quantities, up to four
    /// resource tables, price buildup, totals, signature space and footer. It also accumulates the
    /// sheet and line problem counts into checkNote.
    /// </summary>
    private FlowDocument BuildDocument(
        BribevikProject project,
        IReadOnlyList<BaseRow> parts,
        IReadOnlyCollection<MatrixRow> matrix,
        CalculationFactors factors,
        DateTime reportDate)
    {
        // 676 is the 816 page width minus 70 padding on each side. The column widths below add up
        // to it.
        const double bodyWidth = 676;
        const double subtotalWidth = 84;
        const double qrSize = 78;
        const double blockIndent = 152;
        var document = new FlowDocument
        {
            PageWidth = 816,
            PageHeight = 1056,
            PagePadding = new Thickness(70, 26, 70, 26),
            ColumnWidth = bodyWidth,
            FontFamily = new FontFamily("Arial"),
            FontSize = 8.5,
            Foreground = Brushes.Black
        };
        // With no parts the document holds only a message, so no logos or QR hosts are registered.
        if (parts.Count == 0)
        {
            AddParagraph(document.Blocks, "No Base Parts were found for the UPA report.", 12, FontWeights.Bold, TextAlignment.Center, 20);
            return document;
        }

        // Matrix lines with a blank BaseRowId are dropped. The rest are grouped by exact (ordinal)
        // id and sorted by LineOrder, so table rows follow line order and not input order.
        var linesByPart = matrix
            .Where(row => !string.IsNullOrWhiteSpace(row.BaseRowId))
            .GroupBy(row => row.BaseRowId!, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.OrderBy(row => row.LineOrder).ToArray(), StringComparer.Ordinal);
        var logo = ReportBranding.ResolveLogo(project.ReportLogo);
        var incompleteSheets = new List<string>();
        var incompleteLines = 0;
        for (var partIndex = 0; partIndex < parts.Count; partIndex++)
        {
            var part = parts[partIndex];
            // A part with a null RowId or no matching lines gets an empty array. Its resource
            // sections are skipped, but CheckSheet still compares its category totals against
            // zero.
            var lines = part.RowId != null && linesByPart.TryGetValue(part.RowId, out var partLines)
                ? partLines
                : Array.Empty<MatrixRow>();
            // Every part after the first starts on a new page.
            Section section = new() { BreakPageBefore = partIndex > 0 };
            Section header = new();
            AddParagraph(header.Blocks, "UNIT PRICE ANALYSIS (UPA)", 15, FontWeights.Bold, TextAlignment.Center, 3, "#20496B");
            header.Blocks.Add(BuildProjectHeader(project, logo, reportDate));
            section.Blocks.Add(header);

            var metadata = CreateTable(new[] { 48d, 82d, 474d, 72d });
            AddRow(metadata, new[] { "Order", "Item", "Item Description", "Unit" }, true, true);
            AddRow(metadata, new[] { part.Order ?? "", part.Item ?? "", part.Description ?? "", part.Unit ?? "" }, false, leftAlignColumns: [2]);
            section.Blocks.Add(metadata);

            var check = CheckSheet(part, lines, out var sheetIncompleteLines);
            incompleteLines += sheetIncompleteLines;
            if (check != null)
            {
                // The warning list names the sheet by Item, then Order, then "?".
                incompleteSheets.Add(part.Item ?? part.Order ?? "?");
                AddParagraph(section.Blocks, check, 8, FontWeights.Bold, TextAlignment.Left, 3, "#FFE0E0");
            }

            var quantityAndDuration = CreateTable(new[] { 338d, 338d });
            AddRow(quantityAndDuration, new[] { "Base Quantity", "Duration (Days)" }, true, true);
            AddRow(quantityAndDuration, new[] { Amount(part.Quantity), Amount(part.Days) }, false);
            section.Blocks.Add(quantityAndDuration);

            // Lines are keyed by normalized resource type. A missing key yields an empty sequence,
            // so that category's table is skipped. Lines of any other type appear in no table.
            var lookup = lines.ToLookup(row => MatrixCalculator.NormalizeResourceType(row.ResourceType));
            var rentalRows = lookup["RENTAL"];

            Section labor = new();
            AddResourceSection(labor.Blocks, "LABOR", lookup["LABOR"], part.Labor, "TOTAL LABOR");
            // AddResourceSection adds nothing for an empty category, so the empty Section is left
            // out.
            if (labor.Blocks.Count > 0) section.Blocks.Add(labor);

            Section equipment = new();
            AddResourceSection(equipment.Blocks, "EQUIPMENT", lookup["EQUIPMENTS"], part.Equipment, "TOTAL EQUIPMENT");
            if (equipment.Blocks.Count > 0) section.Blocks.Add(equipment);

            Section rent = new();
            // The rent table's total comes from the part's Subcontracts value.
            AddResourceSection(rent.Blocks, "RENT", rentalRows, part.Subcontracts, "TOTAL RENT");
            if (rent.Blocks.Count > 0) section.Blocks.Add(rent);

            Section materials = new();
            AddResourceSection(materials.Blocks, "MATERIALS", lookup["MATERIALS"], part.Materials, "TOTAL MATERIALS");
            if (materials.Blocks.Count > 0) section.Blocks.Add(materials);
            Section final = new();
            AddFinancialSection(final.Blocks, part, factors);
            AddFinalTotals(final.Blocks, part);
            AddSignatureArea(final.Blocks);
            final.Blocks.Add(new BlockUIContainer(BuildFooter(project, partIndex + 1, parts.Count)));
            section.Blocks.Add(final);
            document.Blocks.Add(section);
        }
        // Lists at most eight item labels: with 10 bad sheets the note shows eight names followed
        // by "…".
        if (incompleteSheets.Count > 0)
            checkNote += $" WARNING: {incompleteSheets.Count:N0} sheet(s) do not match their Matrix lines " +
                $"(items {string.Join(", ", incompleteSheets.Take(8))}{(incompleteSheets.Count > 8 ? "…" : "")}). " +
                "Open UPA, press Recalculate all, save, and reopen this report.";
        if (incompleteLines > 0)
            checkNote += $" {incompleteLines:N0} Matrix line(s) have no subtotal (missing Qty, Hr/Day, Days or Cost).";
        return document;

        // Three columns of 68 + 530 + 78 = 676. The logo image is recorded in reportLogos so a
        // later logo change reaches every sheet.
        Table BuildProjectHeader(BribevikProject project, ImageSource? logo, DateTime reportDate)
        {
            var table = new Table { CellSpacing = 0, BorderThickness = new Thickness(0), Margin = new Thickness(0, 0, 0, 6) };
            table.Columns.Add(new TableColumn { Width = new GridLength(68) });
            table.Columns.Add(new TableColumn { Width = new GridLength(530) });
            table.Columns.Add(new TableColumn { Width = new GridLength(qrSize) });
            var image = new Image { Source = logo, Width = 62, Height = 62, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left };
            reportLogos.Add(image);
            var row = new TableRow();
            row.Cells.Add(new TableCell(new BlockUIContainer(image)) { Padding = new Thickness(0), BorderThickness = new Thickness(0) });

            var details = new TableCell { Padding = new Thickness(0, 2, 7, 0), BorderThickness = new Thickness(0) };
            AddParagraph(details.Blocks, "REPORT DATE: " + reportDate.ToString("d", CultureInfo.CurrentCulture), 8, FontWeights.Normal, TextAlignment.Right, 3);
            details.Blocks.Add(new Paragraph(new Run("PROJECT: " + project.ProjectName)) { Margin = new Thickness(0, 0, 0, 5), FontSize = 9, FontWeight = FontWeights.Bold, Foreground = Brushes.Black, TextAlignment = TextAlignment.Left });
            details.Blocks.Add(new Paragraph(new Run("OWNER: " + Data(project, "PROP_NOMBRE") + "     CONTRACTOR: " + Data(project, "CONT_NOMBRE")))
            { Margin = new Thickness(0, 0, 0, 5), FontSize = 8.5, Foreground = Brushes.Black, TextAlignment = TextAlignment.Left });
            details.Blocks.Add(new Paragraph(new Run("OWNER REPRESENTATIVE: " + Data(project, "PROP_REPRESENTANTE") + "     CONTRACTOR REPRESENTATIVE: " + Data(project, "CONT_REPRESENTANTES")))
            { Margin = new Thickness(0), FontSize = 8, Foreground = Brushes.Black, TextAlignment = TextAlignment.Left });
            row.Cells.Add(details);

            row.Cells.Add(new TableCell(new BlockUIContainer(CreateQrHost())) { Padding = new Thickness(0), BorderThickness = new Thickness(0) });
            var group = new TableRowGroup();
            group.Rows.Add(row);
            table.RowGroups.Add(group);
            return table;
        }

        // Placeholder showing "QR". LoadQrCodesAsync later either replaces its children with the
        // image or relabels this TextBlock.
        Grid CreateQrHost()
        {
            var host = new Grid
            {
                Width = qrSize,
                Height = qrSize,
                Background = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            host.Children.Add(new TextBlock
            {
                Text = "QR",
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Brushes.Black,
                FontWeight = FontWeights.Bold
            });
            qrHosts.Add(host);
            return host;
        }

        // pageNumber counts sheets, not printed pages, so a sheet that runs over two pages still
        // reads "UPA sheet n of m". Missing party values print as empty text.
        Grid BuildFooter(BribevikProject project, int pageNumber, int pageCount)
        {
            var grid = new Grid { Width = bodyWidth, Margin = new Thickness(0, 5, 0, 5) };
            var text = new TextBlock
            {
                Text = $"Digitally signed estimate  |  Tax ID: {Data(project, "PROP_RIF")}  |  RNC: {Data(project, "CONT_RNC")}  |  Contract: {Data(project, "PROP_NUM_CONTRATO")}  |  UPA sheet {pageNumber} of {pageCount}",
                Foreground = Brushes.Black,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 7.5,
                TextWrapping = TextWrapping.Wrap
            };
            grid.Children.Add(text);
            return grid;
        }

        // Writes a titled table for one resource category, or nothing when there are no resources.
        // The layout depends on the title: labor widths add up to 676 and other equipment-style
        // widths also to 676. Materials use 524, plus a 152 indent.
        static void AddResourceSection(
            BlockCollection blocks,
            string title,
            IEnumerable<MatrixRow> resources,
            decimal? categoryTotal,
            string? totalLabel)
        {
            if (!resources.Any()) return;
            var isMaterial = title == "MATERIALS";
            string[] headers = title switch
            {
                "LABOR" => new[] { "Workers", "Hr/Day", "Days", "MH/Day", "Total MH", "Description", "Unit", "Cost", "Subtotal" },
                "MATERIALS" => new[] { "Qty", "Description", "Unit", "Cost", "Subtotal" },
                _ => new[] { "Qty", "Hr/Day", "Days", "Hours", "Description", "Unit", "Cost", "Subtotal" }
            };
            var widths = title switch
            {
                "LABOR" => new[] { 40d, 40, 36, 44, 44, 280, 46, 62, subtotalWidth },
                "MATERIALS" => new[] { 52d, 280, 46, 62, subtotalWidth },
                _ => new[] { 46d, 50, 46, 62, 280, 46, 62, subtotalWidth }
            };
            var indent = isMaterial ? blockIndent : 0;
            AddParagraph(blocks, title, 9, FontWeights.Bold, TextAlignment.Left, 2, "#D9D9D9", indent);
            // Headers.Length − 4 points at "Description" in every layout: 9−4 = 5 for labor, 5−4 =
            // 1 for materials, 8−4 = 4 otherwise. The last two columns, Cost and Subtotal, are
            // right-aligned.
            var descriptionColumn = headers.Length - 4;
            var leftAlignedColumns = new[] { descriptionColumn };
            var rightAlignedColumns = new[] { headers.Length - 2, headers.Length - 1 };
            var table = CreateTable(widths);
            table.Margin = new Thickness(indent, 0, 0, 4);
            AddRow(table, headers, true, true, leftAlignColumns: leftAlignedColumns, rightAlignColumns: rightAlignedColumns);
            foreach (var resource in resources)
            {
                var quantity = Amount(resource.Quantity);
                var description = resource.ResourceDescription ?? "";
                // Rent rows always show the unit "HR", and their cost uses UnitRate so it can keep
                // up to six decimals.
                var unit = title == "RENT" ? "HR" : resource.Unit ?? "";
                var cost = title == "RENT" ? UnitRate(resource.Cost) : Amount(resource.Cost);
                var subtotal = Amount(resource.Total);
                var values = title switch
                {
                    "LABOR" => new[] { quantity, Amount(resource.HoursPerDay), Amount(resource.Days), Amount(resource.ManHours), Amount(resource.QuantityHours), description, unit, cost, subtotal },
                    "MATERIALS" => new[] { quantity, description, unit, cost, subtotal },
                    _ => new[] { quantity, Amount(resource.HoursPerDay), Amount(resource.Days), Amount(resource.QuantityHours), description, unit, cost, subtotal }
                };
                AddRow(table, values, false, leftAlignColumns: leftAlignedColumns, rightAlignColumns: rightAlignedColumns);
            }
            if (totalLabel != null)
            {
                // Three cells span headers.Length−3, 2 and 1 columns. For labor that is 6+2+1 = 9,
                // which puts the label under Unit and Cost and the amount under Subtotal.
                AddRow(
                    table,
                    new[] { "", totalLabel, Amount(categoryTotal) },
                    true,
                    background: "#E5E5E5",
                    rightAlignColumns: [1, 2],
                    columnSpans: [headers.Length - 3, 2, 1],
                    horizontalRulesOnly: true);
            }
            blocks.Add(table);
        }

        // Rows are percentage, factor label, basis and amount. Spans {1,1,2,1} over five columns
        // make "Applied to" 46+62 = 108 wide. The alignment indexes below refer to cells, not
        // columns.
        static void AddFinancialSection(BlockCollection blocks, BaseRow part, CalculationFactors factors)
        {
            AddParagraph(blocks, "PRICE BUILDUP", 9, FontWeights.Bold, TextAlignment.Left, 2, "#D9D9D9", 152);
            var table = CreateTable(FiveColumns);
            table.Margin = new Thickness(152, 0, 0, 4);
            var columnSpans = new[] { 1, 1, 2, 1 };
            var leftAlign = new[] { 1 };
            var rightAlign = new[] { 2, 3 };
            AddRow(table, ["%", "Factor", "Applied to", "Amount"], true, true, leftAlignColumns: leftAlign, rightAlignColumns: rightAlign, columnSpans: columnSpans);
            var laborTotal = part.Labor ?? 0m;
            var subtotal = part.Subtotal ?? 0m;
            // Direct cost is the subtotal minus the labor burden. For example, a subtotal of
            // 1,150.00 with a burden of 150.00 shows 1,000.00, and a zero result shows blank.
            var directCost = subtotal - part.LaborBurden.GetValueOrDefault();
            AddRow(table, ["", "Direct cost (Labor + Equipment + Rent + Materials)", "", Amount(EmptyIfZero(directCost))], false, leftAlignColumns: leftAlign, rightAlignColumns: rightAlign, columnSpans: columnSpans);
            foreach (var (label, amount, rate) in Factors)
            {
                var value = amount(part);
                // Labor Burden and Medical Expenses are shown as applied to the labor total; every
                // other factor is shown as applied to the subtotal. When the amount is null, the
                // percentage and basis cells stay blank.
                var basis = label is "Labor Burden" or "Medical Expenses"
                    ? "Labor " + Amount(EmptyIfZero(laborTotal))
                    : "Subtotal " + Amount(EmptyIfZero(subtotal));
                AddRow(table, [DisplayFactor(rate(factors), value), label, value is null ? "" : basis, Amount(value)], false, leftAlignColumns: leftAlign, rightAlignColumns: rightAlign, columnSpans: columnSpans);
                if (label == "Labor Burden")
                    AddRow(table, ["", "SUBTOTAL", "", Amount(part.Subtotal)], true, background: "#E5E5E5", leftAlignColumns: leftAlign, rightAlignColumns: rightAlign, columnSpans: columnSpans);
            }
            blocks.Add(table);
        }

        static decimal? EmptyIfZero(decimal value) => value == 0 ? null : value;

        // An empty 676 × 150 border that only reserves blank space for signatures.
        static void AddSignatureArea(BlockCollection blocks)
        {
            var border = new Border { Width = 676, Height = 150 };
            var signature = new BlockUIContainer(border) { Margin = new Thickness(0) };
            blocks.Add(signature);
        }

        static void AddFinalTotals(BlockCollection blocks, BaseRow part)
        {
            // Widths 372+110+110+84 = 676. All four cells are right-aligned.
            var table = CreateTable(new[] { 372d, 110, 110, 84 });
            AddRow(table, new[] { "UNIT COST", Amount(part.UnitCost), "GRAND TOTAL", Amount(part.GrandTotal) }, true, background: "#D8E4ED",
                rightAlignColumns: [0, 1, 2, 3], horizontalRulesOnly: true);
            blocks.Add(table);
        }
    }

    /// <summary>
    /// Creates a bordered table with one fixed-width column for each entry in widths. Callers add
    /// rows through AddRow.
    /// </summary>
    private static Table CreateTable(double[] widths)
    {
        var table = new Table
        {
            CellSpacing = 0,
            BorderBrush = Brushes.Black,
            BorderThickness = new Thickness(0.45),
            Margin = new Thickness(0, 0, 0, 4)
        };
        foreach (var width in widths) table.Columns.Add(new TableColumn { Width = new GridLength(width) });
        return table;
    }

    /// <summary>
    /// Adds one row in its own TableRowGroup. Alignment gives right priority over left, then falls
    /// back to centered. When columnSpans is given, it is read by value index and needs at least as
    /// many entries as values. The background is the given hex color, the header blue, or white.
    /// </summary>
    private static void AddRow(Table table, IReadOnlyList<string> values, bool bold, bool header = false, string? background = null, int[]? leftAlignColumns = null, int[]? rightAlignColumns = null, int[]? columnSpans = null, bool horizontalRulesOnly = false, int[]? boldColumns = null)
    {
        var row = new TableRow();
        for (var index = 0; index < values.Count; index++)
        {
            var alignment = rightAlignColumns != null && rightAlignColumns.Contains(index)
                ? TextAlignment.Right
                : leftAlignColumns != null && leftAlignColumns.Contains(index) ? TextAlignment.Left : TextAlignment.Center;
            var paragraph = new Paragraph(new Run(values[index]))
            {
                Margin = new Thickness(1),
                TextAlignment = alignment,
                FontSize = 7.7,
                LineHeight = 10,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                FontWeight = bold || boldColumns != null && boldColumns.Contains(index) ? FontWeights.Bold : FontWeights.Normal,
                Foreground = Brushes.Black
            };
            row.Cells.Add(new TableCell(paragraph)
            {
                ColumnSpan = columnSpans != null ? columnSpans[index] : 1,
                Padding = new Thickness(3, 2, 3, 2),
                BorderBrush = new SolidColorBrush(Color.FromRgb(110, 125, 135)),
                BorderThickness = horizontalRulesOnly ? new Thickness(0, 0.4, 0, 0.4) : new Thickness(0.4),
                Background = background != null
                    ? (SolidColorBrush)new BrushConverter().ConvertFromString(background)!
                    : header ? new SolidColorBrush(Color.FromRgb(216, 228, 237)) : Brushes.White
            });
        }
        var group = new TableRowGroup();
        group.Rows.Add(row);
        table.RowGroups.Add(group);
    }

    /// <summary>
    /// Text turns white only on the dark title color "#20496B", and black on any other background.
    /// Background strings are parsed by BrushConverter.
    /// </summary>
    private static void AddParagraph(BlockCollection blocks, string text, double fontSize, FontWeight weight, TextAlignment alignment, double bottom, string? background = null, double leftIndent = 0, double rightIndent = 0)
    {
        var paragraph = new Paragraph(new Run(text))
        {
            FontSize = fontSize,
            FontWeight = weight,
            TextAlignment = alignment,
            Foreground = string.Equals(background, "#20496B", StringComparison.OrdinalIgnoreCase) ? Brushes.White : Brushes.Black,
            Margin = new Thickness(leftIndent, 0, rightIndent, bottom)
        };
        if (background != null) paragraph.Background = (SolidColorBrush)new BrushConverter().ConvertFromString(background)!;
        blocks.Add(paragraph);
    }

    private static string? CheckSheet(BaseRow part, IReadOnlyCollection<MatrixRow> lines, out int incompleteLines)
    {
        incompleteLines = lines.Count(line => MatrixCalculator.NormalizeResourceType(line.ResourceType).Length > 0 && line.Total == null);
        var lookup = lines.ToLookup(line => MatrixCalculator.NormalizeResourceType(line.ResourceType));
        var suspects = new[]
        {
            ("Labor", lookup["LABOR"].Sum(line => line.Total ?? 0), part.Labor),
            ("Equipment", lookup["EQUIPMENTS"].Sum(line => line.Total ?? 0), part.Equipment),
            ("Rent", lookup["RENTAL"].Sum(line => line.Total ?? 0), part.Subcontracts),
            ("Materials", lookup["MATERIALS"].Sum(line => line.Total ?? 0), part.Materials)
        }.Where(group => Math.Abs(group.Item2 - (group.Item3 ?? 0m)) > 0.01m).Select(group => group.Item1).ToArray();
        return suspects.Length == 0
            ? null
            : "CHECK: " + string.Join(", ", suspects) + " total(s) on this sheet do not match the sum of its lines. Recalculate all in UPA, save, and print again.";
    }

    private static bool IsPart(BaseRow row) => string.Equals(row.Type?.Trim(), "P", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A missing party-data object or key gives an empty string.
    /// </summary>
    private static string Data(BribevikProject project, string key) => project.ProjectPartyData?.Get(key)?.Trim() ?? "";
    /// <summary>
    /// Two decimals with current-culture grouping; null prints as empty text.
    /// </summary>
    private static string Amount(decimal? value) => value?.ToString("N2", CultureInfo.CurrentCulture) ?? "";
    /// <summary>
    /// At least two and at most six decimals, so 12.5 prints as 12.50 and 0.123456 keeps every
    /// digit.
    /// </summary>
    private static string UnitRate(decimal? value) => value?.ToString("#,##0.00####", CultureInfo.CurrentCulture) ?? "";

    /// <summary>
    /// Blank when the factor is zero or the amount is null. Otherwise the "P2" format multiplies
    /// MatrixCalculator.Rate's result by 100 and appends a percent sign.
    /// </summary>
    private static string DisplayFactor(decimal value, decimal? amount) => value == 0 || amount == null
    ? ""
        : MatrixCalculator.Rate(value).ToString("P2", CultureInfo.CurrentCulture);

    /// <summary>
    /// Reads the chosen file whole after checking that its length is above zero and at most
    /// ReportBranding.MaxLogoBytes. It decodes the image before saving, so an unreadable image is
    /// reported here and the callback never receives it.
    /// </summary>
    private async void ChangeLogo_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose a contractor logo",
            Filter = "Logo images (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            using var file = File.OpenRead(dialog.FileName);
            if (file.Length is <= 0 or > ReportBranding.MaxLogoBytes)
                throw new InvalidDataException("Choose a PNG or JPEG image up to 2 MB.");
            var bytes = new byte[(int)file.Length];
            file.ReadExactly(bytes);
            using var imageStream = new MemoryStream(bytes, writable: false);
            await SaveLogoAsync(bytes, ReportBranding.DecodeLogo(imageStream));
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, "The logo could not be loaded. " + exception.Message, "Report Logo", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Null bytes clear the stored logo, and the default logo replaces every sheet image.
    /// </summary>
    private async void ResetLogo_Click(object sender, RoutedEventArgs e) => await SaveLogoAsync(null, ReportBranding.DefaultLogo);

    /// <summary>
    /// Both buttons are disabled while the callback runs, so saves cannot overlap. Sheet images and
    /// hasCustomLogo change only after the callback succeeds, and the finally block restores the
    /// buttons either way.
    /// </summary>
    private async Task SaveLogoAsync(byte[]? bytes, ImageSource logo)
    {
        if (saveLogoAsync == null) return;
        ChangeLogoButton.IsEnabled = ResetLogoButton.IsEnabled = false;
        try
        {
            await saveLogoAsync(bytes);
            hasCustomLogo = bytes != null;
            foreach (var image in reportLogos) image.Source = logo;
            StatusText.Text = hasCustomLogo ? "Contractor logo saved for this project." : "DEMO logo restored for this project.";
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, "The logo could not be saved. " + exception.Message, "Report Logo", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            UpdateLogoButtons();
        }
    }

    private void UpdateLogoButtons()
    {
        ChangeLogoButton.IsEnabled = saveLogoAsync != null;
        ResetLogoButton.IsEnabled = saveLogoAsync != null && hasCustomLogo;
    }

    /// <summary>
    /// Downloads one QR image for the signature URL and shares it across every sheet. Any failure,
    /// including a timeout, leaves the placeholders relabeled "QR unavailable" and the document
    /// otherwise ready.
    /// </summary>
    private async Task LoadQrCodesAsync(string digitalSignatureUrl)
    {
        try
        {
            // The signature URL is escaped so it travels as a single query value.
            var requestUri = $"https://api.qrserver.com/v1/create-qr-code/?size=480x480&margin=24&ecc=M&format=png&data={Uri.EscapeDataString(digitalSignatureUrl)}";
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(18));
            var bytes = await QrClient.GetByteArrayAsync(requestUri, timeout.Token);
            var image = new BitmapImage();
            using (var stream = new MemoryStream(bytes))
            {
                image.BeginInit();
                // OnLoad reads the pixels before the stream is disposed. Freeze makes the bitmap
                // read-only so every host can share it.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
            }
            foreach (var host in qrHosts)
            {
                host.Children.Clear();
                host.Children.Add(new Image
                {
                    Source = image,
                    Width = 78,
                    Height = 78,
                    Stretch = Stretch.Uniform
                });
            }
            // qrHosts holds one host per sheet, so this count equals the number of sheets; with no
            // parts it reads 0.
            StatusText.Text = $"{qrHosts.Count:N0} UPA sheets ready. Project digital-signature QR code included on each sheet.{checkNote}";
        }
        catch
        {
            foreach (var host in qrHosts)
            {
                if (host.Children.OfType<TextBlock>().FirstOrDefault() is { } label) label.Text = "QR unavailable";
            }
            StatusText.Text = "UPA report is ready. QR could not be downloaded; connect to the Internet and reopen the report to include it." + checkNote;
        }
    }

    /// <summary>
    /// Toggles between paged preview and scrolling, keeping the button text and status message in
    /// step with the mode.
    /// </summary>
    private void Preview_Click(object sender, RoutedEventArgs e)
    {
        var enteringPreview = ReportViewer.ViewingMode != FlowDocumentReaderViewingMode.Page;
        ReportViewer.ViewingMode = enteringPreview ? FlowDocumentReaderViewingMode.Page : FlowDocumentReaderViewingMode.Scroll;
        PreviewButton.Content = enteringPreview ? "Return to report" : "Print Preview";
        StatusText.Text = enteringPreview ? "Page preview is active. Use the viewer controls to navigate and zoom." : "Report view is active.";
    }

    private void ExportPdf_Click(object sender, RoutedEventArgs e) => PrintReport(true);
    private void Print_Click(object sender, RoutedEventArgs e) => PrintReport(false);

    /// <summary>
    /// Prints the whole document through its paginator using the FlowDocument's page size. For PDF,
    /// it preselects a queue whose name contains "Microsoft Print to PDF". If queues cannot be
    /// listed, that error is ignored and the dialog's default printer is kept.
    /// </summary>
    private void PrintReport(bool preferPdf)
    {
        // When ProjectSession.DenyCopy returns true, nothing is printed.
        if (ProjectSession.DenyCopy(null)) return;
        try
        {
            var dialog = new PrintDialog();
            if (preferPdf)
            {
                try
                {
                    var pdfPrinter = new LocalPrintServer().GetPrintQueues().FirstOrDefault(queue => queue.Name.Contains("Microsoft Print to PDF", StringComparison.OrdinalIgnoreCase));
                    if (pdfPrinter != null) dialog.PrintQueue = pdfPrinter;
                }
                catch { }
            }
            if (dialog.ShowDialog() != true) return;
            dialog.PrintDocument(((IDocumentPaginatorSource)ReportViewer.Document).DocumentPaginator, "BRIBEVIK UPA Report");
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, "The UPA report could not be printed. " + exception.Message, "UPA Report", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
