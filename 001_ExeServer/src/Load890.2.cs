namespace ExeServer
{
    public partial class Load890
    {
        /// <summary>
        /// Answers a query message (MsgBase) with its reply. Placeholder until the queries are
        /// handled (issue 4).
        /// </summary>
        public string UniMsg(string aMsg)
        {
            return $"Message not handled: {aMsg}";
        }
    }
}
