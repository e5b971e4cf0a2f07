/*
 * A WPF dialog that collects a license request: contact details, a period in months and, when
 * required, an Owner password. The constructor fills the fields from an earlier request and, in
 * edit mode, also selects its period and relabels the send button. Send_Click checks the input,
 * builds a Request from the trimmed text and closes with DialogResult true. Cancel closes with
 * false, and callers read Result and OwnerPassword afterwards.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace BrariTor;

public partial class LicenseRequestWindow : Window
{
    /// <summary>
    /// Stays null unless Send_Click passes every check, so a cancelled dialog leaves it null.
    /// </summary>
    public Request? Result { get; private set; }
    public string OwnerPassword => OwnerPasswordBox.Password;

    readonly bool requireOwnerPassword;

    public LicenseRequestWindow(string email, Request? previous, bool editing, bool requireOwnerPassword)
    {
        InitializeComponent();
        this.requireOwnerPassword = requireOwnerPassword;
        OwnerPasswordPanel.Visibility = requireOwnerPassword ? Visibility.Visible : Visibility.Collapsed;
        EmailBox.Text = email;
        if (previous != null)
        {
            NameBox.Text = previous.FullName;
            CompanyBox.Text = previous.Company;
            PhoneBox.Text = previous.Phone;
            TaxIdBox.Text = previous.TaxId;
            CountryBox.Text = previous.Country;
            NotesBox.Text = previous.Notes;
        }
        // The period is restored only when editing. Each item's Tag string is compared with Months
        // as text, so Months 3 selects the item tagged "3"; if no tag matches, the selection is
        // left unchanged.
        if (editing && previous != null)
        {
            foreach (ComboBoxItem item in MonthsBox.Items.OfType<ComboBoxItem>())
                if ((string)item.Tag == previous.Months.ToString()) MonthsBox.SelectedItem = item;
        }
        if (editing)
        {
            SendButton.Content = "Save changes";
            IntroText.Text = "Your request is waiting for payment confirmation. You can change the period or your details; the new end date is recalculated from your current end date.";
        }
    }

    void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    void Send_Click(object sender, RoutedEventArgs e)
    {
        if (NameBox.Text.Trim().Length == 0) { MessageText.Text = "Write your name or the contact person."; return; }
        if (PhoneBox.Text.Trim().Length == 0) { MessageText.Text = "Write a phone or WhatsApp so BRIBEVIK can contact you for payment."; return; }
        // Requires a selected ComboBoxItem whose Tag is a non-empty string; any other selection
        // shows the message and keeps the dialog open.
        if (MonthsBox.SelectedItem is not ComboBoxItem selectedMonths || selectedMonths.Tag is not string monthsText || string.IsNullOrEmpty(monthsText))
        {
            MessageText.Text = "Choose the period: 1, 3, 6 or 12 months.";
            return;
        }
        // Only emptiness is checked here.
        if (requireOwnerPassword && OwnerPasswordBox.Password.Length == 0)
        {
            MessageText.Text = "Write the Owner password.";
            return;
        }
        // The Tag must be an integer string, or int.Parse throws.
        var months = int.Parse(monthsText);
        Result = new Request(months, NameBox.Text.Trim(), CompanyBox.Text.Trim(), PhoneBox.Text.Trim(), TaxIdBox.Text.Trim(), CountryBox.Text.Trim(), NotesBox.Text.Trim());
        DialogResult = true;
        Close();
    }

    public sealed record Request(int Months, string FullName, string Company, string Phone, string TaxId, string Country, string Notes);
}
