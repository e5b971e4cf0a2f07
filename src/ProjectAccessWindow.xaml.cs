/*
 * Builds a checklist of the email addresses allowed on a project: one row per active estimator,
 * checked if already authorized, then checked guest rows for authorized addresses outside that
 * set. Addresses are trimmed and lowercased. Typed guests become checked rows, and Save commits
 * any pending guest entry first. The caller reads SelectedEmails, which always includes the owner.
 */
using System.Net.Mail;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BrariTor;
public partial class ProjectAccessWindow : Window
{
    private readonly string ownerEmail;
    private readonly HashSet<string> siteEstimators;
    public IReadOnlyList<string> SelectedEmails => UsersList.Items.OfType<CheckBox>()
        .Where(x => x.IsChecked == true).Select(x => (string)x.Tag!).Append(ownerEmail)
        .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    public ProjectAccessWindow(string ownerEmail, IEnumerable<string> activeOperators, IEnumerable<string> currentlyAuthorized)
    {
        InitializeComponent();
        this.ownerEmail = ownerEmail.Trim().ToLowerInvariant();
        siteEstimators = activeOperators.Select(x => x.Trim().ToLowerInvariant()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var allowed = currentlyAuthorized.Select(x => x.Trim().ToLowerInvariant()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var email in siteEstimators.OrderBy(x => x)) AddRow(email, allowed.Contains(email));
        // Authorized addresses that are neither the owner nor active estimators are listed after
        // the estimators, already checked.
        foreach (var email in allowed.Where(x => x != this.ownerEmail && !siteEstimators.Contains(x)).OrderBy(x => x))
            AddRow(email, true);
        if (UsersList.Items.Count == 0) UsersList.Items.Add(new TextBlock { Text = "No active estimators are available.", Margin = new Thickness(12), Foreground = System.Windows.Media.Brushes.Gray });
    }
    private void AddRow(string email, bool isChecked)
    {
        // Removes the "no estimators" placeholder before the first real row is added.
        if (UsersList.Items.Count == 1 && UsersList.Items[0] is TextBlock) UsersList.Items.Clear();
        string label = siteEstimators.Contains(email) ? email : $"{email}   ·  guest from another site";
        UsersList.Items.Add(new CheckBox { Content = label, Tag = email, IsChecked = isChecked, Margin = new Thickness(12, 9, 12, 9), FontSize = 14 });
    }
    private void AddGuest_Click(object sender, RoutedEventArgs e)
    {
        string email = GuestEmailBox.Text.Trim().ToLowerInvariant();
        AccessMessage.Text = "";
        if (!IsEmail(email))
        {
            AccessMessage.Text = "Write a valid email address.";
            return;
        }
        if (email == ownerEmail)
        {
            AccessMessage.Text = "The owner always has access.";
            return;
        }
        // An address that already has a row is re-checked rather than added twice.
        var existing = UsersList.Items.OfType<CheckBox>().FirstOrDefault(x => string.Equals((string?)x.Tag, email, StringComparison.OrdinalIgnoreCase));
        if (existing != null) existing.IsChecked = true;
        else AddRow(email, true);
        GuestEmailBox.Clear();
        GuestEmailBox.Focus();
    }
    private void GuestEmailBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        AddGuest_Click(sender, e);
    }
    private static bool IsEmail(string value)
    {
        // Addresses must be 6 to 254 characters long and contain no space.
        if (value.Length is < 6 or > 254 || value.Contains(' ')) return false;
        try { return new MailAddress(value).Address == value && value.Split('@')[1].Contains('.'); }
        catch (FormatException) { return false; }
    }
    private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (GuestEmailBox.Text.Trim().Length > 0)
        {
            AddGuest_Click(sender, e);
            // AddGuest_Click clears the message first, so any text here means the pending entry
            // was rejected and the dialog stays open.
            if (AccessMessage.Text.Length > 0) return;
        }
        DialogResult = true; Close();
    }
}
