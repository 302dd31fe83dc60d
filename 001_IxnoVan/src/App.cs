using System.Windows;

[assembly: log4net.Config.XmlConfigurator]

namespace IxnoVan
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }
}
