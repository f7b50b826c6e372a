/*
 * A plain holder of startup settings as public string fields, with only Repository declared
 * nullable; it has no methods, so nothing here fills or checks them.
 */
namespace Applications.Chat.App;

public class ApplicationParameters
{

        public string ApplicationSource;


        public string ApplicationMountPath;

        public string LogServer;



        public string ProjectDirectory;

        public string? Repository;


        public string ServerClass;

        public string ServerAddress;

        public string ServerPort;

        public string TraceFlags;
}
