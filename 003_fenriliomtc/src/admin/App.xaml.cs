/*
 * Starts the admin application as a single instance and fixes its culture. Main exits at once if
 * another instance holds the exclusive lock. Otherwise OnStartup sets es-AR for the current
 * thread, for threads created later and for WPF element language before normal startup runs.
 */
using fenrilio.mtc.admin.view;
using System;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Markup;

namespace fenrilio.mtc.admin
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            CultureInfo culture = new CultureInfo("es-AR");

            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;

            // The two lines above cover only the current thread; these defaults make threads
            // created later use es-AR too.
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;

            // WPF bindings format values with the element Language, not the thread culture, so
            // this override makes dates and numbers shown in XAML follow es-AR.
            FrameworkElement.LanguageProperty.OverrideMetadata(
              typeof(FrameworkElement),
              new FrameworkPropertyMetadata(
                  XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));

            base.OnStartup(e);
        }

        [STAThread]
        public static void Main()
        {
            // The lock lives until Run returns, so it is released only when the application exits.
            using (SingleInstanceApplicationLock myLock = new SingleInstanceApplicationLock())
            {
                if (!myLock.TryAcquireExclusiveLock())
                    // Already running an instance...
                    return;

                App app = new App();

                app.InitializeComponent();
                app.Run();
            }
        }
    }
}
