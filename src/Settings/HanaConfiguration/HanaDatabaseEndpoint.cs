/*
 * Describes one HANA database connection read from XML attributes, with its validation and an
 * HTTPS address derived from it. IsValid checks alias, address and port in that order and stops at
 * the first failure, logging only that one. HanaDatabaseConnectionSettings uses it to accept or
 * reject its whole list. IsEquivalent compares address and port only, so two entries that differ
 * just in alias count as the same target.
 */
namespace Sap.Plc.Common.Utilities.Settings.HanaConfiguration
{
    using System;
    using System.Reflection;
    using System.Xml.Serialization;
    using Sap.Plc.Common.Utilities.Logger;

    /// <summary>
    /// This class is used to contain and represents a <see cref="HanaDatabaseConnectionSettings"/>'s alias, host and port.
    /// </summary>
    [XmlType(TypeName)]
    public class HanaDatabaseEndpoint
    {
        private static readonly ILogger Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// XmlSerializer needs this parameterless constructor to create instances before it fills
        /// in the attributes.
        /// </summary>
        public HanaDatabaseEndpoint()
        {
        }

        public HanaDatabaseEndpoint(string alias, string host, int port)
        {
            this.Alias = alias;
            this.Address = host;
            this.Port = port;
        }

        [XmlAttribute(AttributeNameAlias)]
        public string Alias { get; set; }

        [XmlAttribute(AttributeNameAddress)]
        public string Address { get; set; }

        [XmlAttribute(AttributeNamePort)]
        public int Port { get; set; }

        public Uri HanaServiceEndpoint
        {
            get
            {
                UriBuilder builder = new UriBuilder("https", this.Address, this.Port);
                return builder.Uri;
            }
        }

        public const string TypeName = "Connection";

        public const string AttributeNameAlias = "alias";

        public const string AttributeNameAddress = "address";

        public const string AttributeNamePort = "port";

        /// <summary>
        /// This is the inclusive alias limit: 20 characters pass and 21 fail, the same as for ERP
        /// entries.
        /// </summary>
        private const int MaxAliasLength = 20;

        private const int MaxPortValue = 65535;

        internal bool IsValid()
        {
            if (this.IsAliasValid()
                && this.IsAddressValid()
                && this.IsPortValid())
            {
                return true;
            }

            return false;
        }

        private bool IsAliasValid()
        {
            // Null, empty and whitespace-only aliases all fail.
            if (!string.IsNullOrWhiteSpace(this.Alias) && this.Alias.Length <= MaxAliasLength)
            {
                return true;
            }

            Log.Error($"The value '{this.Alias}' for connection setting '{AttributeNameAlias}' is invalid. The value is mandatory and should have at least 1 and at most '{MaxAliasLength}' characters.");
            return false;
        }

        private bool IsAddressValid()
        {
            // Only blankness is checked; the address is not parsed as a host name here.
            if (string.IsNullOrWhiteSpace(this.Address))
            {
                Log.Error("The value '" + this.Address + "' for connection setting 'address' is invalid");
                return false;
            }

            return true;
        }

        private bool IsPortValid()
        {
            // Both limits are inclusive: 1 to 65535 pass, as the message says.
            if (this.Port >= 1 && this.Port <= MaxPortValue)
            {
                return true;
            }

            Log.Error($"The value '{this.Port}' for connection setting '{AttributeNamePort}' is invalid. The value should be an integer between 1 and {MaxPortValue}.");
            return false;
        }

        public bool IsEquivalent(HanaDatabaseEndpoint endpoint)
        {
            // The address comparison is ordinal and case-sensitive, so "HANA1" and "hana1" differ;
            // the endpoint argument must not be null.
            return this.Address == endpoint.Address && this.Port == endpoint.Port;
        }
    }
}
