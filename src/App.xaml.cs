using System.Windows;

namespace IOMux
{
    public partial class App : Application
    {
    }
}
