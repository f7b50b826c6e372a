namespace SOLDATRA.Engine.Implementation
{
    /// <summary>
    /// The <see cref="Engine07Credentials"/> class ...
    /// </summary>
    internal abstract class Engine07Credentials : Engine06Parser
    {
        /// <summary>
        /// The argument is ignored.
        /// </summary>
        public void SetCredential(object argument)
        {
        }     

        /// <summary>
        /// Constructs a new <see cref="Engine07Credentials"/> instance. ...
        /// </summary>
        protected Engine07Credentials()
        {

        }
    }

}
