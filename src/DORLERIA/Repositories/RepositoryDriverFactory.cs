/*
 * Builds repository drivers by reflection. The requested interface type chooses one of three CUBE
 * class names. The location must normalize to an absolute URI with an http, https or cube scheme.
 * The class is then resolved by name, constructed with the RepositoryDriverParameters, and must
 * implement IServiceProvider. GetNotificationService has the Func<IRepositoryLocator,
 * ISecurityContext, Task<object>> shape that RepositoryManager registers as the
 * INotificationService property getter.
 */
using Common;
using Security.Context;
using System;
using System.Threading.Tasks;

namespace DORLERIA.Repositories
{
    public class RepositoryDriverFactory
    {
        public const string CubeDriverClassName = "DORLERIA.Drivers.CUBE.CubeRepositoryDriver";
        public const string CubeNotificationClassName = "DORLERIA.Drivers.CUBE.CubeNotificationDriver";
        public const string CubeLockingServiceClassName = "DORLERIA.Drivers.CUBE.CubeLockingDriver";
        private static bool Verbose => ClassTrace.IsTraceEnabled(typeof(RepositoryDriverFactory));
        /// <summary>
        /// INotificationService maps to the notification driver and IDistributedLockingService to
        /// the locking driver. Every other type, including plain repository interfaces, falls back
        /// to the repository driver class.
        /// </summary>
        public static string GetDriverClassName(Type iftype)
        {
            string result;
            if (iftype == typeof(DORLERIA.Publications.INotificationService))
            {
                result = CubeNotificationClassName;
            }
            else if (iftype == typeof(IDistributedLockingService))
            {
                result = CubeLockingServiceClassName;
            }
            else
            {
                result = CubeDriverClassName;
            }
            return result;
        }
        public static void CreateDriverObject<T>(out T result, RepositoryDriverParameters argument) where T : class
        {
            // The direct cast throws InvalidCastException if the constructed driver does not
            // implement T.
            result = (T)CreateDriverObject(typeof(T), argument);
        }
        public static object CreateDriverObject(Type dtype, RepositoryDriverParameters argument)
        {
            // The Uri constructor throws if the normalized location is not an absolute URI. This
            // check happens before any class is resolved.
            Uri location = new Uri(DORLERIA.Validation.RepositoryUriValidator.NormalizeRepositoryURI(argument.Location));
            string classname = GetDriverClassName(dtype);
            string scheme = location.Scheme.ToLowerInvariant();
            object result;
            switch (scheme)
            {
                case "http":
                case "https":
                case "cube":
                    {
                        result = CreateCubeDriver(argument, classname);
                    }
                    break;
                default:
                    {
                        throw new NotSupportedException("E4366-12: DORLERIA repository scheme " + scheme.Quote() + " was not supported.");
                    }
            }
            // Trace enablement is checked on every call. When security is given, the log includes
            // the user name.
            if (Verbose)
                Log.Create(LogSeverity.debug).WithHeader("M4913-02: CUBE repository " + argument.Location.Quote() + " driver [" + result + "] created:")
                  .WithFormattedData(new { classname, argument.Location, user = argument.Security?.UserName })
                  .Submit();
            return result;
        }
        public static Task<object> GetNotificationService(IRepositoryLocator locator, ISecurityContext security)
        {
            DORLERIA.Publications.INotificationService result;
            RepositoryDriverParameters parameters = new RepositoryDriverParameters
            {
                Location = locator.Location,
                Security = security
            };
            // Because the out variable is typed INotificationService, T makes GetDriverClassName
            // pick the notification driver class.
            CreateDriverObject(out result, parameters);
            // Creation is synchronous; the Task is only there to fit the getter signature.
            return Task.FromResult<object>(result);
        }
        private static IServiceProvider CreateCubeDriver(RepositoryDriverParameters argument, string classname)
        {
            // If the class name cannot be resolved to a type, the failure is reported as
            // NotSupportedException.
            if (!PartialTypeResolver.TryResolve(classname, null, out Type dt))
            {
                throw new NotSupportedException("E4366-14: DORLERIA driver implementation [" + classname + "] unavailable.");
            }
            // The driver type needs a constructor that accepts RepositoryDriverParameters. Both
            // failure paths here reuse the code E4366-14.
            if (!(Activator.CreateInstance(dt, argument) is IServiceProvider iservice))
            {
                throw new ArgumentException("E4366-14: DORLERIA driver implementation [" + classname + "] does not support service provider.");
            }
            return iservice;
        }
    }
}
