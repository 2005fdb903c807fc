namespace IQTool
{
    using System.Windows;

    /// <summary>
    /// Starts the program: App.xaml opens MainWindow.
    /// </summary>
    public partial class App : Application
    {
    }
}
