using System.Windows;
using log4net;

namespace IxnoVan
{
    public partial class App : Application
    {
    }
}
