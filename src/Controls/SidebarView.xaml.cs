/*
 * Sidebar listing the saved devices, followed by one trailing "add device" row, plus a settings
 * button. It does not change pages itself; it raises AddDeviceClicked, SettingsClicked or
 * DeviceSelected, and the host calls SelectDevice, ClearSelection or SetSettingsActive to mirror
 * the current page. Mouse-down and mouse-up handlers catch clicks on a row that is already
 * selected. Those clicks raise no SelectionChanged, so a device can be reopened after navigating
 * away.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using pc2.Models;
using pc2.Settings;

namespace pc2.Controls
{
    public partial class SidebarView : UserControl
    {
        /// <summary>
        /// Shared static brushes used by SetSettingsActive for the highlighted and normal states of
        /// the settings button.
        /// </summary>
        private static readonly Brush _activeBg = new SolidColorBrush(Color.FromRgb(0xDC, 0xE7, 0xF7));
        private static readonly Brush _activeFg = new SolidColorBrush(Color.FromRgb(0x1A, 0x6F, 0xC4));
        private static readonly Brush _inactiveBg = Brushes.Transparent;
        private static readonly Brush _inactiveFg = new SolidColorBrush(Color.FromRgb(0x44, 0x44, 0x44));

        public SidebarView()
        {
            InitializeComponent();
            // CollectionContainer follows the live Devices collection, so added or removed devices
            // appear in the list while the placeholder row stays last.
            var items = new CompositeCollection
            {
                new CollectionContainer { Collection = AppSettings.Instance.Devices },
                new AddDevicePlaceholder()
            };
            DeviceList.ItemsSource = items;
        }

        public event EventHandler? AddDeviceClicked;
        public event EventHandler? SettingsClicked;

        public event EventHandler<Device>? DeviceSelected;

        private void AddDeviceButton_Click(object sender, RoutedEventArgs e)
        {
            AddDeviceClicked?.Invoke(this, EventArgs.Empty);
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            SettingsClicked?.Invoke(this, EventArgs.Empty);
        }

        private void DeviceList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DeviceList.SelectedItem is Device device)
            {
                DeviceSelected?.Invoke(this, device);
            }
            else if (DeviceList.SelectedItem is AddDevicePlaceholder)
            {
                // Clearing the selection lets the add row be picked again. The resulting
                // SelectionChanged has a null item and matches neither branch.
                DeviceList.SelectedItem = null;
                AddDeviceClicked?.Invoke(this, EventArgs.Empty);
            }
        }

        // Whether the row under the mouse was already selected when the button went down; the
        // list selects a new row on mouse down and raises SelectionChanged for it then.
        private bool _pressedOnSelected;

        private void DeviceList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // ContainerFromElement maps the clicked visual to its row; clicks on empty list space
            // give null, which counts as not pressed on a selected row.
            var item = DeviceList.ContainerFromElement(e.OriginalSource as DependencyObject) as ListBoxItem;
            _pressedOnSelected = item?.IsSelected == true;
        }

        private void DeviceList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Returns when the press landed on a row that was not already selected, because that
            // press already raised SelectionChanged and the event must not fire twice.
            if (DeviceList.SelectedItem == null || !_pressedOnSelected) return;

            var item = DeviceList.ContainerFromElement(e.OriginalSource as DependencyObject) as ListBoxItem;
            if (item == null || !item.IsSelected) return;

            switch (item.DataContext)
            {
                case Device device:
                    DeviceSelected?.Invoke(this, device);
                    break;
                case AddDevicePlaceholder:
                    DeviceList.SelectedItem = null;
                    AddDeviceClicked?.Invoke(this, EventArgs.Empty);
                    break;
            }
        }

        /// <summary>
        /// Setting the selection to null raises SelectionChanged, but neither branch of that
        /// handler runs for a null item.
        /// </summary>
        public void ClearSelection()
        {
            DeviceList.SelectedItem = null;
        }

        public void SelectDevice(Device device)
        {
            // Selecting a different device this way raises SelectionChanged and so also raises
            // DeviceSelected.
            DeviceList.SelectedItem = device;
        }

        public void SetSettingsActive(bool active)
        {
            SettingsButton.Background = active ? _activeBg : _inactiveBg;
            SettingsButton.Foreground = active ? _activeFg : _inactiveFg;
        }
    }

    /// <summary>
    /// Marker object for the trailing "add device" row; the handlers match it by type only.
    /// </summary>
    public sealed class AddDevicePlaceholder { }
}
