/*
 * Shows one dialog panel chosen by message type, with a matching system sound and button row, and
 * reports the clicked button through the Response event. The window does not close itself when a
 * button is clicked; MtcMessageBox handles the event and closes it.
 */
using System;
using System.Windows;

namespace fenrilio.mtc.adm.views.custom
{
    public partial class Message : Window
    {
        /// <summary>
        /// Raised with Ok or Cancel when a button is clicked.
        /// </summary>
        public event Action<MsgRes> Response;

        public Message(MsgType type, string message)
        {
            InitializeComponent();
            // Everything starts collapsed so PerformType only has to reveal one panel and one
            // button row.
            Error.Visibility = Visibility.Collapsed;
            Info.Visibility = Visibility.Collapsed;
            Question.Visibility = Visibility.Collapsed;
            Warning.Visibility = Visibility.Collapsed;
            RespOk.Visibility = Visibility.Collapsed;
            RespOkCancel.Visibility = Visibility.Collapsed;
            PerformType(type, message);
        }

        private void PerformType(MsgType type, string message)
        {
            switch (type)
            {
                case MsgType.Error:
                    MsgError.Content = message;
                    Error.Visibility = Visibility.Visible;
                    RespOk.Visibility = Visibility.Visible;
                    System.Media.SystemSounds.Hand.Play();
                    break;
                case MsgType.Info:
                    MsgInfo.Content = message;
                    Info.Visibility = Visibility.Visible;
                    RespOk.Visibility = Visibility.Visible;
                    System.Media.SystemSounds.Asterisk.Play();
                    break;
                // Question is the only type given the Ok/Cancel row; the others show only Ok.
                case MsgType.Question:
                    MsgQuestion.Content = message;
                    Question.Visibility = Visibility.Visible;
                    RespOkCancel.Visibility = Visibility.Visible;
                    System.Media.SystemSounds.Hand.Play();
                    break;
                case MsgType.Warning:
                    MsgWarning.Content = message;
                    Warning.Visibility = Visibility.Visible;
                    RespOk.Visibility = Visibility.Visible;
                    System.Media.SystemSounds.Exclamation.Play();
                    break;
                default:
                    // None and any unlisted value reuse the Info panel with its icon hidden and a
                    // plain beep.
                    IconInfo.Visibility = Visibility.Collapsed;
                    MsgInfo.Content = message;
                    Info.Visibility = Visibility.Visible;
                    RespOk.Visibility = Visibility.Visible;
                    System.Media.SystemSounds.Beep.Play();
                    break;
            }
        }

        private void ButtonOk_Click(object sender, RoutedEventArgs e)
        {
            // With no subscriber the click has no effect, since nothing here closes the window.
            Response?.Invoke(MsgRes.Ok);
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            Response?.Invoke(MsgRes.Cancel);
        }
    }
}
