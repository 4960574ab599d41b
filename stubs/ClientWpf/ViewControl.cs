// Stand-in for the host's WPF base of wizard views.
using System.Windows.Controls;

namespace Finkit.ManicTime.Client.Main.Views
{
    public class ViewControl : UserControl
    {
    }
}
