/*
 * Checks that an int is a usable port number, 1 through 65535 inclusive.
 */
namespace Sap.Plc.Common.Utilities.Extensions
{
    public static class IntExtension
    {
        public static bool IsValidPort(this int port)
        {
            return !(port < 1 || port > 65535);
        }
    }
}
