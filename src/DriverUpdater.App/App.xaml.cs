using System.Windows;

namespace DriverUpdater.App;

public partial class App : Application
{
}
