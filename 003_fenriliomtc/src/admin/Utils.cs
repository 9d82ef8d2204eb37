/*
 * Builds a BitmapImage from a WPF resource through a pack URI naming the assembly and the path
 * inside it.
 */
using System;
using System.Reflection;
using System.Windows.Media.Imaging;

namespace fenrilio.mtc.admin
{
    public class Utils
    {
        public static BitmapImage LoadBitmapFromResource(string pathInApplication, Assembly assembly = null)
        {
            if (assembly == null)
            {
                // With no assembly given, the resource is looked up in the assembly that called
                // this method.
                assembly = Assembly.GetCallingAssembly();
            }

            // A leading slash is dropped, so "/img/a.png" and "img/a.png" give the same URI. An
            // empty path throws at index 0.
            if (pathInApplication[0] == '/')
            {
                pathInApplication = pathInApplication.Substring(1);
            }
            return new BitmapImage(new Uri(@"pack://application:,,,/" + assembly.GetName().Name + ";component/" + pathInApplication, UriKind.Absolute));
        }
    }
}
