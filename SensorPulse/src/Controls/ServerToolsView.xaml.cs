/*
 * WPF user control code-behind whose constructor only loads the control's XAML markup.
 */
using System.Windows.Controls;

namespace SensorPulse.Controls
{
    public partial class ServerToolsView : UserControl
    {
        public ServerToolsView()
        {
                       InitializeComponent();
        }
    }
}
