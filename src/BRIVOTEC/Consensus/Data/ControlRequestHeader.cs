namespace BRIVOTEC.Consensus.Data
{
    /// <summary>
    /// Names the control action that a request should perform.
    /// </summary>
    public class ControlRequestHeader
    {
        /// <summary>
        /// The Action to perform.
        /// </summary>
        public string Action;
    }
}
