/*
 * Holds the immutable alias, address and port of a HANA service;
 * AuthenticationClientFactoryProvider reads the address and port to build HTTP clients.
 */
namespace Sap.Plc.Common.Utilities.Settings.HanaConfiguration
{
    public class HanaEndpoint
    {
        public HanaEndpoint(string alias, string address, int port)
        {
            this.Alias = alias;
            this.Address = address;
            this.Port = port;
        }

        public string Alias { get; }

        public string Address { get; }

        public int Port { get; }
    }
}
