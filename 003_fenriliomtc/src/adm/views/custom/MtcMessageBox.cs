/*
 * Wraps Message as a modal dialog, blocking until it closes and returning which button was
 * pressed.
 */
using System.Windows.Interop;

namespace fenrilio.mtc.adm.views.custom
{
    public class MtcMessageBox
    {
        private static Message dialog = null;
        /// <summary>
        /// Reset to Cancel before each dialog, so closing the window without a button returns
        /// Cancel.
        /// </summary>
        private static MsgRes curResp = MsgRes.Cancel;

        public static MsgRes Show(string message, MsgType type = MsgType.None)
        {
            curResp = MsgRes.Cancel;
            dialog = new Message(type, message);
            dialog.Response += Message_Response;       
            // Blocks until Message_Response or the user closes the window.
            dialog.ShowDialog();

            return curResp;
        }           
         
        private static void Message_Response(MsgRes resp)
        {
            curResp = resp;
            // Uses the static field, which holds the dialog most recently opened by Show.
            dialog.Close();
        }
    }

    public enum MsgType
    {
        Error,
        Info,
        Question,
        Warning,
        None
    }

    public enum MsgRes
    {
        Ok,
        Cancel
    }
}
