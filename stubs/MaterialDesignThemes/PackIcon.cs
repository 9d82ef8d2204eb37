// Stand-in for MaterialDesignThemes' PackIcon: draws the icon of its Kind with the path data of the Material.Icons package.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Material.Icons;

namespace MaterialDesignThemes.Wpf
{
    public enum PackIconKind
    {
        Alert, AlertCircle, HelpCircle, Information, LanConnect, LanDisconnect, Play, SerialPort, Stop, WindowMinimize
    }

    public class PackIcon : Control
    {
        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
            "Kind", typeof(PackIconKind), typeof(PackIcon), new PropertyMetadata(PackIconKind.Alert, (d, e) => ((PackIcon)d).UpdateData()));

        private static readonly DependencyPropertyKey DataPropertyKey = DependencyProperty.RegisterReadOnly(
            "Data", typeof(Geometry), typeof(PackIcon), new PropertyMetadata(null));

        public static readonly DependencyProperty DataProperty = DataPropertyKey.DependencyProperty;

        static PackIcon()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(typeof(PackIcon)));
        }

        public PackIcon()
        {
            UpdateData();
        }

        public PackIconKind Kind
        {
            get { return (PackIconKind)GetValue(KindProperty); }
            set { SetValue(KindProperty, value); }
        }

        public Geometry Data
        {
            get { return (Geometry)GetValue(DataProperty); }
        }

        private void UpdateData()
        {
            MaterialIconKind kind = (MaterialIconKind)Enum.Parse(typeof(MaterialIconKind), Kind.ToString());
            SetValue(DataPropertyKey, Geometry.Parse(MaterialIconDataProvider.GetData(kind)));
        }
    }
}
