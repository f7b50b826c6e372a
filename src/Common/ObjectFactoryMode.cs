namespace Common
{
    /// <summary>
    /// How the object factory provides the instances of an implementation class.
    /// </summary>
    public enum ObjectFactoryMode
    {
        /// <summary>
        /// A new instance for every request (the default).
        /// </summary>
        MultipleInstance,

        /// <summary>
        /// One instance, created by the factory on first request and shared afterwards.
        /// </summary>
        SingletonInstance,

        /// <summary>
        /// One instance, provided by the class through its public static <c>Instance</c> property.
        /// </summary>
        InstanceProperty,
    }
}
