using System.Windows;

namespace LoxoneC4AutoConfig
{
    public partial class App : Application
    {
    }
}
