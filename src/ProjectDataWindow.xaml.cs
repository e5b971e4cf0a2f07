/*
 * Shows owner, contractor and estimate-factor fields as editable grids in a modal WPF dialog, and
 * on save checks them and hands back edited copies of the party data and calculation factors. The
 * constructor copies the inputs, then BuildSections turns the static Sections table into Entry
 * rows and one DataGrid per section. Factor rows display percentages read by reflection from
 * CalculationFactors, while other rows show text from the party data. Save first commits any
 * pending cell edit, then parses every row into fresh copies and closes the dialog only if every
 * factor is valid; Cancel leaves the constructor's copies in place.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BrariTor
{
    public partial class ProjectDataWindow : Window
    {
        /// <summary>
        /// Baseline for display and for Save; Save builds its result from new copies of these, so a
        /// save rejected partway leaves them untouched.
        /// </summary>
        private readonly ProjectPartyData initialData;
        private readonly CalculationFactors initialFactors;

        /// <summary>
        /// Pairs each spec with its rows; the same ObservableCollection is the DataGrid's
        /// ItemsSource, so edits bound to Entry.Value land here and Save reads them back in
        /// on-screen order.
        /// </summary>
        private readonly ObservableCollection<(SectionSpec Spec, ObservableCollection<Entry> Entries)> sections
            = new ObservableCollection<(SectionSpec, ObservableCollection<Entry>)>();

        /// <summary>
        /// Holds an unedited copy of the input until a successful Save replaces it, so callers
        /// never read null after Cancel.
        /// </summary>
        public ProjectPartyData UpdatedPartyData { get; private set; }
        public CalculationFactors UpdatedFactors { get; private set; }

        public ProjectDataWindow(string projectName, ProjectPartyData data, CalculationFactors factors)
        {
            InitializeComponent();

            ProjectNameText.Text = projectName;
            // The window works on copies from Copy rather than on the caller's instances.
            initialData = data.Copy();
            initialFactors = factors.Copy();

            // Set before any save so that closing without saving still yields the input values.
            UpdatedPartyData = initialData.Copy();
            UpdatedFactors = initialFactors.Copy();

            // Must run after initialData and initialFactors are assigned, because it reads both.
            BuildSections();
        }

        private void BuildSections()
        {
            foreach (var spec in Sections)
            {
                var entries = new ObservableCollection<Entry>();

                foreach (var field in spec.Fields)
                {
                    string factorProperty = FactorProperty(field.Key);
                    // An empty property name from FactorProperty marks an ordinary text field.
                    bool isFactor = factorProperty.Length > 0;

                    // Factors appear as percentages with up to four decimals in the current
                    // culture, e.g. a stored 0.16 shows as "16"; text fields show what
                    // initialData.Get returns for the key.
                    string displayValue = isFactor
                        ? GetFactorPercent(factorProperty).ToString("0.####", System.Globalization.CultureInfo.CurrentCulture)
                        : initialData.Get(field.Key);

                    entries.Add(new Entry
                    {
                        Key = field.Key,
                        Field = field.Name,
                        Unit = field.Unit,
                        Instruction = field.Instruction,
                        Value = displayValue,
                        IsFactor = isFactor,
                        FactorProperty = factorProperty
                    });
                }

                sections.Add((spec, entries));
                SectionsHost.Children.Add(BuildSection(spec, entries));
            }
        }

        /// <summary>
        /// Builds one section card: a green title bar above a DataGrid whose Value column is the
        /// only editable one.
        /// </summary>
        private static Border BuildSection(SectionSpec spec, ObservableCollection<Entry> entries)
        {
            var stack = new StackPanel();

            stack.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(79, 129, 57)),
                Padding = new Thickness(10, 7, 10, 7),
                Child = new TextBlock
                {
                    Text = spec.Title,
                    Foreground = Brushes.White,
                    FontWeight = FontWeights.Bold,
                    FontSize = 14
                }
            });

            // Height fits the rows: 44 for the header plus 34 per row, capped at 520, e.g. 9
            // factor rows give 44 + 306 = 350, while 18 owner rows would give 656 and are capped
            // to 520 and scroll.
            var grid = new DataGrid
            {
                ItemsSource = entries,
                AutoGenerateColumns = false,
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                GridLinesVisibility = DataGridGridLinesVisibility.All,
                HorizontalGridLinesBrush = new SolidColorBrush(Color.FromRgb(112, 126, 137)),
                VerticalGridLinesBrush = new SolidColorBrush(Color.FromRgb(112, 126, 137)),
                CellStyle = CreateSeparatedCellStyle(),
                SelectionUnit = DataGridSelectionUnit.CellOrRowHeader,
                RowHeight = 34,
                MinHeight = 80,
                MaxHeight = Math.Min(520, 44 + (entries.Count * 34)),
                Margin = new Thickness(0, 0, 0, 14),
                BorderBrush = new SolidColorBrush(Color.FromRgb(190, 203, 211)),
                BorderThickness = new Thickness(1),
                FontSize = 13
            };

            grid.Columns.Add(new DataGridTextColumn
            {
                Header = "Field",
                Binding = new System.Windows.Data.Binding("Field"),
                IsReadOnly = true,
                Width = new DataGridLength(250)
            });

            // PropertyChanged pushes the text into Entry.Value while typing instead of only when
            // the cell loses focus.
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = "Value",
                Binding = new System.Windows.Data.Binding("Value")
                {
                    UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged
                },
                Width = new DataGridLength(300)
            });

            grid.Columns.Add(new DataGridTextColumn
            {
                Header = "Unit",
                Binding = new System.Windows.Data.Binding("Unit"),
                IsReadOnly = true,
                Width = new DataGridLength(65)
            });

            grid.Columns.Add(new DataGridTextColumn
            {
                Header = "Instruction",
                Binding = new System.Windows.Data.Binding("Instruction"),
                IsReadOnly = true,
                Width = new DataGridLength(1, DataGridLengthUnitType.Star)
            });

            stack.Children.Add(grid);

            return new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(190, 203, 211)),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 0, 14),
                Padding = new Thickness(8),
                Child = stack
            };
        }

        /// <summary>
        /// Gives every cell its own border and keeps the system highlight colours for selected
        /// cells, since a plain Setter-based style would otherwise govern their look.
        /// </summary>
        private static Style CreateSeparatedCellStyle()
        {
            var style = new Style(typeof(DataGridCell));

            style.Setters.Add(new Setter(Control.BorderBrushProperty,
                new SolidColorBrush(Color.FromRgb(112, 126, 137))));

            style.Setters.Add(new Setter(Control.BorderThicknessProperty,
                new Thickness(1)));

            var selectedTrigger = new Trigger
            {
                Property = DataGridCell.IsSelectedProperty,
                Value = true
            };

            selectedTrigger.Setters.Add(new Setter(Control.BackgroundProperty, SystemColors.HighlightBrush));
            selectedTrigger.Setters.Add(new Setter(Control.ForegroundProperty, SystemColors.HighlightTextBrush));
            style.Triggers.Add(selectedTrigger);

            return style;
        }

        /// <summary>
        /// The boxed value is unboxed as decimal?, so each mapped property must be a decimal; a
        /// missing property or null reads as 0. Magnitudes below 1 are taken as fractions and
        /// scaled, e.g. 0.05 becomes 5, while 1 or more is already a percent, so a stored 100 shows
        /// as 100.
        /// </summary>
        private decimal GetFactorPercent(string property)
        {
            decimal decimalValue = (decimal?)typeof(CalculationFactors)
                .GetProperty(property)
                ?.GetValue(initialFactors) ?? 0m;

            return Math.Abs(decimalValue) < 1m
                ? decimalValue * 100m
                : decimalValue;
        }

        /// <summary>
        /// Maps factor row keys to CalculationFactors property names; any other key, including
        /// PROP_ANTICIPO despite its "%" unit, maps to empty and is stored as text.
        /// </summary>
        private static string FactorProperty(string key) => key switch
        {
            "FAC_SC_LABOR" => nameof(CalculationFactors.LaborBurden),
            "FAC_CONTINGENCIA" => nameof(CalculationFactors.Contingency),
            "FAC_ADMINISTRACION" => nameof(CalculationFactors.Administration),
            "FAC_IVA" => nameof(CalculationFactors.Vat),
            "FAC_IMP_GUBERNAMENTAL" => nameof(CalculationFactors.Taxes),
            "FAC_IMP_MUNICIPAL" => nameof(CalculationFactors.MunicipalTaxes),
            "FAC_SEGUROS" => nameof(CalculationFactors.Insurance),
            "FAC_GASTOS_MEDICOS" => nameof(CalculationFactors.MedicalExpenses),
            "FAC_BENEFICIO" => nameof(CalculationFactors.Profit),
            _ => string.Empty
        };

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // A cell still in edit mode has not finished updating its binding, so committing the
            // cell and then the row on every grid makes each Entry.Value current before it is
            // read.
            foreach (var grid in FindVisualChildren<DataGrid>(SectionsHost))
            {
                grid.CommitEdit(DataGridEditingUnit.Cell, true);
                grid.CommitEdit(DataGridEditingUnit.Row, true);
            }

            // Fresh copies keep any rejected save from leaving partial changes in the baseline or
            // the Updated properties.
            var data = initialData.Copy();
            var factors = initialFactors.Copy();

            foreach (var section in sections)
            {
                foreach (var entry in section.Entries)
                {
                    string value = entry.Value.Trim();

                    if (entry.IsFactor)
                    {
                        // The "%" sign is stripped and the rest parsed with
                        // ResourceClipboard.TryReadDecimal in the current culture; a result is
                        // accepted only if it lies from 0 to 100 inclusive, e.g. "15 %" gives 15,
                        // while "120" and "-1" are rejected.
                        bool valid = ResourceClipboard.TryReadDecimal(
                            value.Replace("%", "", StringComparison.Ordinal).Trim(),
                            System.Globalization.CultureInfo.CurrentCulture,
                            out decimal percent)
                            && percent >= 0m
                            && percent <= 100m;

                        // The first invalid factor stops the save: the warning names the field,
                        // the dialog stays open, and the local copies are dropped.
                        if (!valid)
                        {
                            MessageBox.Show(
                                this,
                                $"Enter a percentage from 0 to 100 for {entry.Field}.",
                                "Invalid factor",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);

                            return;
                        }

                        // MatrixCalculator.Rate reads a factor of 1 or more as a percent, so 100% stays 100.
                        typeof(CalculationFactors)
                            .GetProperty(entry.FactorProperty)
                            ?.SetValue(factors, percent < 100m ? percent / 100m : percent);
                    }
                    else
                    {
                        // Text fields are stored trimmed under their key; an empty value is kept
                        // as an empty string.
                        data.Values[entry.Key] = value;
                    }
                }
            }

            // Reached only when every factor passed; setting DialogResult closes a dialog opened
            // with ShowDialog and reports success to the caller.
            UpdatedPartyData = data;
            UpdatedFactors = factors;
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Leaves UpdatedPartyData and UpdatedFactors as the constructor's copies.
            DialogResult = false;
        }

        /// <summary>
        /// Walks the visual tree depth-first, yielding each match and still descending into it, so
        /// nested matches are found too; it is lazy, so the tree must already be built and rendered
        /// when enumerated.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent)
            where T : DependencyObject
        {
            int count = VisualTreeHelper.GetChildrenCount(parent);

            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);

                if (child is T match)
                {
                    yield return match;
                }

                foreach (var descendant in FindVisualChildren<T>(child))
                {
                    yield return descendant;
                }
            }
        }

        /// <summary>
        /// Defines the section order, row order, keys, labels, units and hints; keys handled by
        /// FactorProperty become factor rows, and all others are read from and written to the party
        /// data under the same key.
        /// </summary>
        private static readonly SectionSpec[] Sections =
        [
            new SectionSpec("OWNER", "3. OWNER INFORMATION", new[]
            {
                new FieldSpec("PROP_NOMBRE", "Legal Name", "", "Full name according to its legal registration."),
                new FieldSpec("PROP_SIGLAS", "Acronym", "", "Official acronym."),
                new FieldSpec("PROP_REPRESENTANTE", "Legal Representative", "", "Person authorized to represent the owner."),
                new FieldSpec("PROP_TELEFONO_REP", "Legal Representative Phone", "", "Primary contact phone number."),
                new FieldSpec("PROP_RIF", "R.I.F. / NIT / Tax ID", "", "Unique tax identification number."),
                new FieldSpec("PROP_DIRECCION_FISCAL", "Tax Address", "", "Must match the tax registration records."),
                new FieldSpec("PROP_DIRECCION_SEDE", "Headquarters Address", "", "City, state, municipality, and country."),
                new FieldSpec("PROP_INSPECTOR", "Inspection Engineer", "", "Professional responsible for approving project progress valuations."),
                new FieldSpec("PROP_TELEFONO_INSPECTOR", "Inspection Engineer Phone", "", "Primary contact phone number."),
                new FieldSpec("PROP_REGISTRO_MERCANTIL", "Commercial Registration", "", "Volume, folio, and incorporation date."),
                new FieldSpec("PROP_ADMIN_CONTRATO", "Contract Administrator", "", "Person responsible for payments, bonds, and contract administration."),
                new FieldSpec("PROP_NUM_CONTRATO", "Contract Number", "", "Contractual reference for the project."),
                new FieldSpec("PROP_SOLVENCIAS", "Compliance Certificates", "", "Identification or status of applicable compliance certificates."),
                new FieldSpec("PROP_ANTICIPO", "Advance Payment Percentage", "%", "Contractual advance payment percentage."),
                new FieldSpec("PROP_RETENCIONES", "Statutory Withholdings", "", "Contractual, labor, or tax withholdings."),
                new FieldSpec("PROP_EMAIL", "Corporate Email", "", "Owner's corporate email address."),
                new FieldSpec("PROP_WEB", "Website", "", "Official website address."),
                new FieldSpec("PROP_OTROS", "Other Owner Information", "", "Additional relevant information.")
            }),

            new SectionSpec("CONTRACTOR", "4. CONTRACTOR INFORMATION", new[]
            {
                new FieldSpec("CONT_NOMBRE", "Legal Name", "", "Full name according to the company's legal registration."),
                new FieldSpec("CONT_SIGLAS", "Acronym", "", "Commercial acronym."),
                new FieldSpec("CONT_REPRESENTANTES", "Representatives", "", "Representatives authorized to sign the proposal."),
                new FieldSpec("CONT_RIF", "R.I.F. / NIT / Tax ID", "", "Unique tax identification number."),
                new FieldSpec("CONT_REGISTRO_MERCANTIL", "Commercial Registration", "", "Volume, folio, and incorporation date."),
                new FieldSpec("CONT_CAPITAL", "Share Capital", "", "Subscribed and paid-in capital."),
                new FieldSpec("CONT_RNC", "RNC", "", "Certificate number and validity period."),
                new FieldSpec("CONT_SOLVENCIAS", "Compliance Certificates", "", "IVSS, INCES, Banavih, or equivalent certifications."),
                new FieldSpec("CONT_ISO", "ISO Certifications", "", "Quality, environmental, or safety certifications."),
                new FieldSpec("CONT_NIVEL", "Contracting Level", "", "Maximum authorized contracting amount."),
                new FieldSpec("CONT_ESPECIALIDAD", "Primary Specialty", "", "Company's primary area of expertise."),
                new FieldSpec("CONT_EMAIL", "Corporate Email", "", "Contractor's corporate email address."),
                new FieldSpec("CONT_WEB", "Website", "", "Official website address."),
                new FieldSpec("CONT_BANCO", "Primary Bank", "", "Primary banking institution."),
                new FieldSpec("CONT_CUENTA", "Account Number", "", "Account used for contractual transactions."),
                new FieldSpec("CONT_TIPO_CUENTA", "Account Type", "", "Checking, savings, or other account type."),
                new FieldSpec("CONT_SWIFT", "SWIFT / IBAN", "", "Identifier for international transactions."),
                new FieldSpec("CONT_OTROS", "Other Contractor Information", "", "Additional relevant information.")
            }),

            new SectionSpec("FACTORS", "5. GENERAL ESTIMATE FACTORS", new[]
            {
                new FieldSpec("FAC_SC_LABOR", "Direct Labor Burden", "%", "Burden applied to direct labor."),
                new FieldSpec("FAC_CONTINGENCIA", "Contingency", "%", "Overall contingency factor."),
                new FieldSpec("FAC_ADMINISTRACION", "Administration", "%", "Overall administration factor."),
                new FieldSpec("FAC_IVA", "VAT", "%", "Value-added tax."),
                new FieldSpec("FAC_IMP_GUBERNAMENTAL", "Government Taxes", "%", "National or state taxes."),
                new FieldSpec("FAC_IMP_MUNICIPAL", "Municipal Taxes", "%", "Applicable municipal taxes."),
                new FieldSpec("FAC_SEGUROS", "Insurance", "%", "Overall insurance factor."),
                new FieldSpec("FAC_GASTOS_MEDICOS", "Medical Expenses", "%", "Medical or labor-related expense factor."),
                new FieldSpec("FAC_BENEFICIO", "Profit", "%", "Profit margin applied to the estimate.")
            })
        ];

        /// <summary>
        /// Row model for the grids; only Value has a setter, so the binding can change nothing
        /// else, and it raises no change notifications, so the grid reads other fields once.
        /// </summary>
        private sealed class Entry
        {
            public string Key { get; init; } = "";
            public string Field { get; init; } = "";
            public string Unit { get; init; } = "";
            public string Instruction { get; init; } = "";
            public string Value { get; set; } = "";
            public bool IsFactor { get; init; }
            public string FactorProperty { get; init; } = "";
        }

        /// <summary>
        /// Unit and Instruction are shown as read-only columns and do not affect parsing.
        /// </summary>
        private sealed record FieldSpec(string Key, string Name, string Unit = "", string Instruction = "");

        /// <summary>
        /// Title becomes the section header, and the order of Fields becomes the order of the grid
        /// rows.
        /// </summary>
        private sealed record SectionSpec(string Key, string Title, FieldSpec[] Fields);
    }
}
