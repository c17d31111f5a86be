using System.Windows;

namespace Update
{
    public partial class App : Application
    {
    }
}
