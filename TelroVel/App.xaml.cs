using System.Windows;

namespace TelroVel
{
    public partial class App : Application
    {
    }
}
