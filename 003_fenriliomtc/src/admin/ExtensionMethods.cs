using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace fenrilio.mtc.admin
{
    /// <summary>
    /// Clase métodos extendidos para la clase System.Windows.UIElement
    /// </summary>
    public static class ExtensionMethods
    {
        /// <summary>
        /// Este método actualiza el control UIElement pasado como parámetro.
        /// </summary>
        public static void Refresh(this UIElement uiElement)
        {
            try
            {
                uiElement.Dispatcher.Invoke(EmptyDelegate, DispatcherPriority.Render);
            }
            catch (TaskCanceledException)
            {
                Thread.CurrentThread.Abort();
            }
        }

        private static Action EmptyDelegate = delegate () { };
    }
}
