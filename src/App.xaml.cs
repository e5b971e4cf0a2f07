using System.Windows;

namespace BrariTor;

public partial class App : Application
{
}
