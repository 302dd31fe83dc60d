using System.Windows;
using log4net;

[assembly: log4net.Config.XmlConfigurator]

namespace IxnoVan
{
    public partial class App : Application
    {
    }
}
