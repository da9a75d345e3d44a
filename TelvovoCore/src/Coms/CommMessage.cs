/*
 * Holds one request or reply: an ID that pairs a reply with the client that sent the request, the
 * raw request text, the response text and the source.
 */
namespace Telvovo.Core.Coms
{
    public class CommMessage
    {
        /// <summary>
        /// This form leaves RawRequest as an empty string rather than null.
        /// </summary>
        public CommMessage(string msgID)
        {
            this.MsgID = msgID;
            this.RawRequest = string.Empty;
        }

        public CommMessage(string msgID, string message)
        {
            this.MsgID = msgID;
            this.RawRequest = message;
        }

        //message id of broadcast event messages
        public const string EVENT_MSG_ID = "6136212d9d8340d9a4c061bc6ed54680";
        public const string EMPTY_MSG_ID = "00000000000000000000000000000000";
        public const string MSG_SOURCE = "core";

        public string MsgID { get; private set; }
        public string RawRequest { get; private set; }
        public string Response { get; set; }
        public Partner.InitSource Source { get; set; }
    }
}
