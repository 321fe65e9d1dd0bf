using System.Windows;

namespace lornenix
{
    public partial class App : Application
    {
    }
}
