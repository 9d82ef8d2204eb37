using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace fenrilio.mtc.admin.view
{
    /// <summary>
    /// Interaction logic for Help.xaml: the program's name and version.
    /// </summary>
    public partial class Help : Window
    {
        public Help()
        {
            InitializeComponent();
            txtVersion.Text = "Versión " + Assembly.GetExecutingAssembly().GetName().Version;
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (Mouse.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
            e.Handled = true;
        }

        private void MenuItem_Click_Exit(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
