using System.Windows;

namespace HamsterSync2
{
    /// <summary>
    /// App
    /// </summary>
    public partial class App : Application
    {
    }
}
