/*
 * Asks the user to confirm handing the Owner role to the named account and reports the choice
 * through DialogResult.
 */
using System.Windows;
using MessageBox = System.Windows.MessageBox;

namespace BrariTor;

public partial class TransferOwnershipWindow : Window
{
    public TransferOwnershipWindow(string newOwnerName)
    {
        InitializeComponent();
        ExplanationText.Text = newOwnerName + " will become the only Owner. Your current account will immediately continue inside BRIBEVIK as an operator.";
    }

    private void Transfer_Click(object sender, RoutedEventArgs e)
    {
        // Answering No returns without setting DialogResult, so the window stays open and the user
        // can still cancel.
        if (MessageBox.Show("Transfer the Owner role now?", "BrariTor", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
