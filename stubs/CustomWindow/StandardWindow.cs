// Stand-in for the outside CustomWindow library, which no package registry serves: a plain
// WPF Window with nothing added, so that MainWindow builds and runs on it.
namespace CustomWindow
{
    public class StandardWindow : System.Windows.Window
    {
    }
}
