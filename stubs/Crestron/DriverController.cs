/*
 * Stand-in for the part of Crestron's SDK that creates a driver (Crestron's SDK cannot be had
 * here): the arguments and resources the host hands a driver's constructor.
 */
namespace Crestron.DeviceDrivers.SDK
{
    public class DriverControllerCreationArgs
    {
    }

    public class DriverImplementationResources
    {
        public InitLogger InitLogger { get; set; } = new InitLogger();
    }

    /// <summary>
    /// The host's start-up logger; DebugEnabled is the host's debug flag.
    /// </summary>
    public class InitLogger
    {
        public bool DebugEnabled { get; set; }
    }
}
