/*
 * Lists operators from a server endpoint, lets the owner create, suspend or reactivate them, and
 * in transfer-only mode hands ownership to an active operator. Every request goes to the same URL
 * with the session token as a bearer credential, and each write posts a JSON body whose "action"
 * field picks the operation. After the server accepts a status or role change, the same change is
 * written to LocalCredentialStore. The list is then rebuilt, as it is on Loaded, and button
 * enablement follows the selected row's status. A successful transfer sets OwnershipTransferred
 * and NewOwnerEmail and closes the dialog with DialogResult true, so the caller can act on them.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;

namespace BrariTor;

public partial class OperatorManagementWindow : Window
{
    private const string ApiUrl = "https://operators-service.example/desktop/api/operators.php";
    /// <summary>
    /// One client is shared by every instance; a request running past 15 seconds throws, and each
    /// method's catch turns that into its "could not be reached" message.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly string token;
    private readonly string currentOwnerEmail;
    private readonly string ownerFullName;
    private readonly string ownerPhone;
    /// <summary>
    /// In transfer-only mode the create, suspend and activate buttons are hidden, and this is the
    /// only mode in which UpdateButtons can enable Transfer.
    /// </summary>
    private readonly bool transferOnly;
    /// <summary>
    /// Set only after the server accepts a transfer; read it together with NewOwnerEmail once
    /// ShowDialog returns true.
    /// </summary>
    public bool OwnershipTransferred { get; private set; }
    public string? NewOwnerEmail { get; private set; }

    public OperatorManagementWindow(string sessionToken, string ownerEmail, string ownerFullName, string ownerPhone, bool transferOnly = false)
    {
        InitializeComponent(); token = sessionToken; currentOwnerEmail = ownerEmail; this.transferOnly = transferOnly;
        this.ownerFullName = ownerFullName; this.ownerPhone = ownerPhone;
        OwnerSummaryText.Text = $"{ownerFullName} · {ownerEmail} · {ownerPhone} · Owner (read-only)";
        if (transferOnly) { Title = "P08 · TRANSFERIR OWNER | Transfer ownership"; WindowHeading.Text = "Transfer Owner"; WindowDescription.Text = "Select an active operator to become the new Owner. After transfer, you must sign in again."; CreateButton.Visibility = Visibility.Collapsed; SuspendButton.Visibility = Visibility.Collapsed; ActivateButton.Visibility = Visibility.Collapsed; ViewIdText.Text = "P08-V01 · TRANSFERIR OWNER"; }
        // The list is fetched only after the window has loaded; LoadOperatorsAsync catches its own
        // exceptions, so the async lambda does not throw out of the event.
        Loaded += async (_, _) => await LoadOperatorsAsync();
    }

    private ManagedOperator? Selected => OperatorsList.SelectedItem as ManagedOperator;

    /// <summary>
    /// A new message is built for each call because an HttpRequestMessage can be sent only once.
    /// </summary>
    private HttpRequestMessage Request(HttpMethod method) => new(method, ApiUrl)
    {
        Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) }
    };

    private async Task LoadOperatorsAsync()
    {
        try
        {
            using var request = Request(HttpMethod.Get);
            using var response = await Http.SendAsync(request);
            if (!response.IsSuccessStatusCode) { Error("The operator list could not be loaded. Sign in again."); return; }
            // The body must be an object with an "operators" array whose items have id, email,
            // full_name, phone and status; a missing property throws and lands in the catch.
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            OperatorsList.Items.Clear();
            // The owner row is built locally with Id 0 and status "Owner · active", which equals
            // neither "active" nor "disabled", so UpdateButtons leaves every action off for it.
            OperatorsList.Items.Add(new ManagedOperator(0, currentOwnerEmail, string.IsNullOrWhiteSpace(ownerFullName) ? "Owner" : ownerFullName, string.IsNullOrWhiteSpace(ownerPhone) ? "" : ownerPhone, "Owner · active"));
            foreach (var item in document.RootElement.GetProperty("operators").EnumerateArray())
            {
                var email = item.GetProperty("email").GetString() ?? "";
                // Server rows carrying the owner's email, in any letter case, are skipped so the
                // owner appears only once.
                if (string.Equals(email, currentOwnerEmail, StringComparison.OrdinalIgnoreCase)) continue;
                OperatorsList.Items.Add(new ManagedOperator(item.GetProperty("id").GetInt32(), email, item.GetProperty("full_name").GetString() ?? "Profile incomplete", item.GetProperty("phone").GetString() ?? "No phone", item.GetProperty("status").GetString() ?? "unknown"));
            }
            MessageText.Foreground = new SolidColorBrush(Color.FromRgb(82, 102, 115));
            // A count of one means only the locally built owner row is present.
            MessageText.Text = OperatorsList.Items.Count <= 1 ? "No operators are registered." : "Select an operator to suspend, reactivate or transfer ownership. The Owner row is read-only.";
            UpdateButtons();
        }
        catch { Error("The BRIBEVIK server could not be reached."); }
    }

    private void OperatorsList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => UpdateButtons();

    private void UpdateButtons()
    {
        var selected = Selected;
        // With nothing selected each comparison is against null and yields false, so all three
        // buttons are disabled.
        SuspendButton.IsEnabled = selected?.Status == "active";
        ActivateButton.IsEnabled = selected?.Status == "disabled";
        TransferButton.IsEnabled = transferOnly && selected?.Status == "active";
    }

    private async void Create_Click(object sender, RoutedEventArgs e)
    {
        // The dialog receives the server call as a delegate, so it can show the returned message
        // and keep its entries when creation fails.
        var dialog = new OperatorCreateWindow(CreateOperatorOnServerAsync) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        await LoadOperatorsAsync();
        Success("Operator created successfully. The temporary password must be changed by that operator.");
    }

    private async Task<(bool Success, string Message)> CreateOperatorOnServerAsync(string name, string phone, string email, string temporaryPassword)
    {
        try
        {
            using var request = Request(HttpMethod.Post);
            request.Content = JsonContent.Create(new { action = "save", email, full_name = name, phone, password = temporaryPassword });
            using var response = await Http.SendAsync(request);
            var body = await response.Content.ReadAsStringAsync();
            if (response.IsSuccessStatusCode) return (true, "");
            // The body is searched for two error markers rather than parsed; either marker selects
            // the duplicate-email message.
            return (false, body.Contains("operator_exists", StringComparison.OrdinalIgnoreCase) || body.Contains("email_in_use", StringComparison.OrdinalIgnoreCase) ? "Warning: this email is already registered. Use a different address; your other entries remain unchanged." : "The server rejected the registration. Review the information and try again; your entries are retained.");
        }
        catch { return (false, "The BRIBEVIK server could not be reached. Your entries remain unchanged."); }
    }

    private async Task ApplyStatusAsync(string status)
    {
        var selected = Selected;
        if (selected is null) { Error("Select an operator first."); return; }
        try
        {
            using var request = Request(HttpMethod.Post);
            request.Content = JsonContent.Create(new { action = "set_status", id = selected.Id, status });
            using var response = await Http.SendAsync(request);
            if (!response.IsSuccessStatusCode) { Error("The operator status could not be changed."); return; }
            // The local store is changed only after the server accepts; "disabled" becomes false.
            await LocalCredentialStore.SetActiveAsync(selected.Email, status == "active");
            // Reloading comes before Success because LoadOperatorsAsync writes its own message,
            // which would otherwise replace the success text.
            await LoadOperatorsAsync();
            Success(status == "active" ? "Operator reactivated successfully." : "Operator suspended successfully. Existing sessions were closed.");
        }
        catch { Error("The BRIBEVIK server could not be reached. No changes were made."); }
    }

    private async void Suspend_Click(object sender, RoutedEventArgs e) => await ApplyStatusAsync("disabled");
    private async void Activate_Click(object sender, RoutedEventArgs e) => await ApplyStatusAsync("active");

    private async void Transfer_Click(object sender, RoutedEventArgs e)
    {
        var selected = Selected;
        if (selected is null) { Error("Select an active operator first."); return; }
        if (selected.Status != "active") { Error("Only an active operator can become the Owner."); return; }
        if (new TransferOwnershipWindow(selected.FullName) { Owner = this }.ShowDialog() != true) return;
        // Disabled while the request runs so it cannot be sent twice; each failure path turns it
        // back on.
        TransferButton.IsEnabled = false;
        try
        {
            using var request = Request(HttpMethod.Post);
            request.Content = JsonContent.Create(new { action = "transfer_owner", id = selected.Id });
            using var response = await Http.SendAsync(request);
            if (!response.IsSuccessStatusCode) { Error("Ownership could not be transferred."); TransferButton.IsEnabled = true; return; }
            // The old owner is demoted locally before the new one is promoted.
            await LocalCredentialStore.SetRoleAsync(currentOwnerEmail, "operator");
            await LocalCredentialStore.SetRoleAsync(selected.Email, "owner");
            OwnershipTransferred = true; NewOwnerEmail = selected.Email;
            MessageBox.Show($"{selected.FullName} is now the Owner. Sign in again to continue.", "Ownership transferred", MessageBoxButton.OK, MessageBoxImage.Information);
            // Setting DialogResult closes the modal window and makes ShowDialog return true to the
            // caller.
            DialogResult = true;
        }
        catch { Error("The BRIBEVIK server could not be reached. Ownership was not transferred."); TransferButton.IsEnabled = true; }
    }

    private void Success(string message) { MessageText.Foreground = new SolidColorBrush(Color.FromRgb(20, 112, 75)); MessageText.Text = $"✓ {message}"; }
    private void Error(string message) { MessageText.Foreground = new SolidColorBrush(Color.FromRgb(170, 45, 45)); MessageText.Text = message; }
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
