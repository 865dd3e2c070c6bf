/*
 * Code-behind for the generic device view; it only loads its markup.
 */
using System.Windows.Controls;

namespace pc2.Controls;

public partial class DeviceDetailView : UserControl
{
    public DeviceDetailView() => InitializeComponent();
}
