using System.Windows;
using System.Windows.Controls;
namespace BrariTor;

/// <summary>Collects the name for a new project.</summary>
public partial class NewProjectWindow : Window
{
    /// <summary>Project name entered by the user, trimmed.</summary>
    public string ProjectName => ProjectNameBox.Text.Trim();

    /// <summary>Creates a new instance of this type.</summary>
    public NewProjectWindow()
    {
        InitializeComponent();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
    private void Create_Click(object sender, RoutedEventArgs e)
    {
        // ProjectName is trimmed, so a name made only of spaces is rejected here as well.
        if (ProjectName.Length == 0)
        {
            InputMessageText.Text = "Enter a project name.";
            ProjectNameBox.Focus();
            return;
        }
        // A true result tells the caller that ProjectName holds at least one non-space character.
        DialogResult = true;
        Close();
    }
}
