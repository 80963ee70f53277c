namespace AppLib
{
    /// <summary>
    /// Web api call that sends a public text message.
    /// </summary>
    public class SendPublicMsg : AppWebApi<SendPublicMsgInput, SendPublicMsgOutput>
    {
        /// <summary>
        /// Version is placed on a new input, and a fresh output object is created alongside it.
        /// </summary>
        public SendPublicMsg(string apiUrl, int version) : base(apiUrl, "createMsgResource")
        {
            this.Input = new SendPublicMsgInput { version = version };
            this.Output = new SendPublicMsgOutput();
        }
    }
}
