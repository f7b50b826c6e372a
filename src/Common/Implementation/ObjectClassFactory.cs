using Common.Exceptions;
using System;
using System.Reflection;

namespace Common.Implementation
{
    /// <summary>
    /// Creates instances of one type, either anew per call or as a single shared instance,
    /// according to the mode read from the type's factory attribute.
    /// </summary>
    internal class ObjectClassFactory
    {
        private readonly Lazy<Type> _instancetype;

        /// <summary>
        /// Singleton instance is object's singleton.
        /// </summary>
        private readonly Lazy<object> _singletoninstance;

        /// <summary>
        /// Mode.
        /// </summary>
        private readonly Lazy<ObjectFactoryMode> _mode;

        /// <summary>
        /// Object type for instanciation.
        /// </summary>
        /// <remarks>
        /// <para>
        /// This property returns the type of a registered object, whose life time is
        /// maintained by the object factory.
        /// </para>
        /// <para>
        /// This property is provided mainly for testing
        /// purposes for verifying that the factory properly
        /// initialized and operational. User code is not required
        /// to access this property.
        /// </para>
        /// </remarks>
        public Type InstanceType => _instancetype.Value;

        /// <summary>
        /// Qualified name of type.
        /// </summary>
        public string QualifiedName { get; }

        /// <summary>
        /// True if this registered class factory provides only
        /// a signle instance.
        /// </summary>
        public bool IsSingleton => ObjectFactoryMode.MultipleInstance != Mode;

        /// <summary>
        /// Instance for objects based on singleton pattern only.
        /// </summary>
        protected object SingletonInstance => _singletoninstance.Value;

        /// <summary>
        /// Can an singleton instance be reconfigured.
        /// </summary>
        public bool IsConfigurable { get; set; }

        /// <summary>
        /// Factory mode of this class
        /// </summary>
        public ObjectFactoryMode Mode => _mode.Value;

        /// <summary>
        /// Type, mode and singleton are all lazy, so resolving a type name or reading its attribute
        /// happens on first use, not at construction.
        /// </summary>
        private ObjectClassFactory
        (
            Func<Type> classtypefactory
        )
        {
            _instancetype = new Lazy<Type>(classtypefactory);
            _singletoninstance = new Lazy<object>(ValidateSingleton);
            // Mode depends on InstanceType, so reading Mode forces type resolution as well.
            _mode = new Lazy<ObjectFactoryMode>(ValidateMode);
        }

        /// <summary>
        /// Construct Class Object for a fixed (known) type.
        /// </summary>
        /// <param name="instancetype">A non-abstract class type.</param>
        public ObjectClassFactory(Type instancetype) : this(() => instancetype)
        {
        }

        /// <summary>
        /// Construct class factory for qualified name in string form.
        /// </summary>
        /// <param name="qname"></param>
        public ObjectClassFactory(string qname) : this(() => ResolveInstanceType(qname))
        {
            this.QualifiedName = qname;
            // Reading IsSingleton here forces the type and mode to resolve during construction, so
            // an unresolvable name throws from the constructor.
            if (IsSingleton)
            {
                // For a name-based singleton, the shared instance is obtained as per mode: from
                // the type's constructor, or from its Instance property.
                _singletoninstance = new Lazy<object>(ValidateSingleton);
            }
        }

        /// <summary>
        /// Validate mode of this factory.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        private ObjectFactoryMode ValidateMode()
        {
            var attr = ObjectFactory.GetFactoryAttribute(InstanceType);
            return attr.Mode;
        }

        /// <summary>
        /// Validate singleton instance as per mode if this factory.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        /// <exception cref="InvalidOperationException"></exception>
        private object ValidateSingleton()
        {
            // Reached only through SingletonInstance; MultipleInstance never gets here from
            // CreateInstance because IsSingleton is false for it.
            switch (Mode)
            {
                case ObjectFactoryMode.MultipleInstance:
                    throw new InvalidOperationException("E4259-12: not a singleton.");

                case ObjectFactoryMode.SingletonInstance:
                    return CreateSomeInstance();

                case ObjectFactoryMode.InstanceProperty:
                    return GetInstanceProperty();

                default:
                    throw new ArgumentException("E4259-11: object factory mode " + Mode.ToString() + " was not accepted.");
            }
        }

        /// <summary>
        /// Create instance.
        /// </summary>
        /// <param name="ctorarguments"></param>
        /// <remarks>
        /// <para>
        /// This function either returns a new instance of the associated
        /// object type, or it returns a singleton instance that might be maintained
        /// by the class factory object, or by the type itself.
        /// </para>
        /// <para>
        /// If the type does not have a default constructor, then a constructor that
        /// best matches the provided sets of arguments is being used by the object factory.
        /// Beware of ambiguous constructors. If an arbitrary constructor is used
        /// then the expected behavior of this function is not guaranteed. Application
        /// code still has to resolve ambiguity situations for itself.
        /// </para>
        /// <para>
        /// To reset a singleton instance, call <see cref="ObjectFactory.Reset(bool)"/>
        /// on the class factory.
        /// </para>
        /// </remarks>
        /// <returns>An new instance, or the singleton instance.</returns>
        public object CreateInstance(params object[] ctorarguments)
        {
            // For singletons the ctorarguments are ignored; the first created instance is returned
            // on every call.
            return IsSingleton ? SingletonInstance : CreateSomeInstance(ctorarguments);
        }

        /// <summary>
        /// Resolve instance partial type reference.
        /// </summary>
        /// <param name="qname"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        private static Type ResolveInstanceType(string qname)
        {
            Type classtype;
            // No second argument is passed to the resolver; an unresolved name becomes an
            // ArgumentException rather than a null type.
            if (!PartialTypeResolver.TryResolve(qname, null, out classtype))
                throw new ArgumentException("E2060-01: object factory could not resolve type reference " + qname.SQLIDQuote() + ".");
            return classtype;
        }

        /// <summary>
        /// Create some instance.
        /// </summary>
        /// <param name="ctorarguments"></param>
        /// <returns></returns>
        /// <exception cref="ObjectFactoryException"></exception>
        private object CreateSomeInstance(params object[] ctorarguments)
        {
            // https://msdn.microsoft.com/en-us/library/d133hta4%28v=vs.110%29.aspx
            // this creates new instances each time.
            // Watch out to register either singletons or new instances
            // in the right way.
            return Activator.CreateInstance(InstanceType, ctorarguments);
        }

        /// <summary>
        /// Get instance as per static property instance member.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="ObjectFactoryException"></exception>
        /// <exception cref="ArgumentException"></exception>
        private object GetInstanceProperty()
        {
            var bindingflags = BindingFlags.Public | BindingFlags.Static;
            object instance;
            // Only a public static property named exactly Instance qualifies; fields or non-public
            // properties are not found.
            var property = InstanceType.GetProperty("Instance", bindingflags);
            if (property != null)
            {
                instance = property.GetValue(null);
                // A property that exists but returns null is reported with a different error from
                // a missing property.
                if (instance == null)
                    throw new ObjectFactoryException("E4259-15: object-factory class-type " + InstanceType.FullName.SQLIDQuote() + " instance unavailable.");
            }
            else throw new ArgumentException("E4259-14: object-factory class-type " + InstanceType.FullName.SQLIDQuote() + " does not have a " + "Instance".Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " property.");
            return instance;
        }
    }
}
