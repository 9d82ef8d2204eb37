using System.Windows.Interop;

namespace fenrilio.mtc.adm.views.custom
{
    public class MtcMessageBox
    {
        private static Message m = null;
        private static MsgRes curResp = MsgRes.Cancel;

        public static MsgRes Show(string message, MsgType type = MsgType.None)
        {
            curResp = MsgRes.Cancel;
            m = new Message(type, message);
            m.Response += Message_Response;       
            m.ShowDialog();

            return curResp;
        }           
         
        private static void Message_Response(MsgRes resp)
        {
            curResp = resp;
            m.Close();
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
