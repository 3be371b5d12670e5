using System.Windows;

namespace FenmeNia
{
    public partial class App : Application
    {
    }
}
