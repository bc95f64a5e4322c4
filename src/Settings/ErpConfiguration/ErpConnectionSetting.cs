/*
 * Holds one ERP connection entry read from XML attributes and decides whether it is complete.
 * IsValid chains its checks with short-circuit &&, so validation stops at the first failing check
 * and only that check logs an error. Alias, system, client and connection type are required for
 * every entry. The connection type then selects a second group of required fields: Host and
 * Instance for type A, or MsHost, MsServ and Group for type B. Every string check treats null,
 * empty or whitespace-only values as missing.
 */
namespace Sap.Plc.Common.Utilities.Settings.ErpConfiguration
{
    using System.Reflection;
    using System.Xml.Serialization;
    using Sap.Plc.Common.Utilities.Logger;

    /// <summary>
    /// This class is used to contain and represents a <see cref="ErpConnectionSettings"/>'s alias, client and system.
    /// </summary>
    [XmlType(TypeName)]
    public class ErpConnectionSetting : IValidatable
    {
        /// <summary>
        /// A single logger, named after this class, is shared by all instances and written to by
        /// every failing check.
        /// </summary>
        private static readonly ILogger Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #region Properties
        [XmlAttribute(AttributeNameAlias)]
        public string Alias { get; set; }

        [XmlAttribute(AttributeNameClient)]
        public string Client { get; set; }

        [XmlAttribute(AttributeNameSystem)]
        public string ErpSystem { get; set; }

        /// <summary>
        /// SncMode, SncPartnerName and Router are read from the XML, but no check in IsValid reads
        /// them, so they may be absent.
        /// </summary>
        [XmlAttribute(AttributeNameSncMode)]
        public string SncMode { get; set; }

        [XmlAttribute(AttributeNameSncParterName)]
        public string SncPartnerName { get; set; }

        [XmlAttribute(AttributeNameRouter)]
        public string Router { get; set; }

        /// <summary>
        /// The backing field is kept separate so that a missing attribute, which leaves it null,
        /// reads back as type A.
        /// </summary>
        private string _connectionType;

        [XmlAttribute(AttributeNameConnectionType)]
        /// <summary>
        /// gets or sets the Connection Type
        /// </summary>
        /// <remarks>if the value is not set we will asume the default value of "a"</remarks>
        public string ConnectionType
        {
            // Only null falls back to "a"; an empty attribute stays empty and fails
            // IsConnectionTypeValid.
            get => _connectionType ?? "a";
            set => _connectionType = value;
        }

        [XmlAttribute(AttributeNameHost)]
        public string Host { get; set; }

        [XmlAttribute(AttributeNameInstance)]
        public string Instance { get; set; }

        [XmlAttribute(AttributeNameMsHost)]
        public string MsHost { get; set; }

        [XmlAttribute(AttributeNameMsServ)]
        public string MsServ { get; set; }

        [XmlAttribute(AttributeNameGroup)]
        public string Group { get; set; }

        /// <summary>
        /// This is a plain bool, so an absent attribute leaves it false.
        /// </summary>
        [XmlAttribute(AttributeNameDefaultConnection)]
        /// <summary>
        /// Gets or sets a value indicating whether the default connection is used.
        /// </summary>
        public bool DefaultConnection { get; set; }
        #endregion Proerties

        #region Const
        public const string TypeName = "ErpConnection";
        public const string AttributeNameAlias = "alias";
        public const string AttributeNameClient = "client";
        public const string AttributeNameSystem = "system";
        public const string AttributeNameSncMode = "sncMode";
        public const string AttributeNameSncParterName = "sncPartnerName";
        public const string AttributeNameRouter = "router";
        public const string AttributeNameConnectionType = "connectionType";
        public const string AttributeNameHost = "host";
        public const string AttributeNameInstance = "instance";
        public const string AttributeNameMsHost = "msHost";
        public const string AttributeNameMsServ = "msServ";
        public const string AttributeNameGroup = "group";
        public const string AttributeNameDefaultConnection = "defaultConnection";

        /// <summary>
        /// This is the inclusive upper limit for Alias: 20 characters pass and 21 fail.
        /// </summary>
        private const int MaxAliasLength = 20;
        #endregion Const

        #region Public Methods

        /// <summary>
        /// Gets the value indicating whether the connection specified by this connection entry is valid, that is, whether all required parameters are specified.
        /// </summary>
        /// <returns><c>true</c> if the connection is valid; otherwise, <c>false</c>.</returns>
        public bool IsValid()
        {
            // Order matters for logging: a bad alias stops the chain, so later fields are neither
            // checked nor reported in the same call.
            return this.IsAliasValid()
                && this.IsDefaultValid()
                && this.IsSystemValid()
                && this.IsClientValid()
                && this.IsConnectionTypeValid()
                && this.ValidateRfcConnectionSpecificParameters();
        }

        #endregion Public Methods

        #region Private Methods

        private bool IsAliasValid()
        {
            // Whitespace-only aliases fail like empty ones, and the length is measured on the raw
            // string, so surrounding spaces count toward the 20.
            if (string.IsNullOrWhiteSpace(this.Alias) || this.Alias.Length > MaxAliasLength)
            {
                Log.Error($"The value '{this.Alias}' for connection setting '{AttributeNameAlias}' is invalid. The value is mandatory and should have at least 1 and at most '{MaxAliasLength}' characters.");
                return false;
            }

            return true;
        }

        private bool IsDefaultValid()
        {
            if (!bool.TryParse(this.DefaultConnection.ToString(), out var _))
            {
                Log.Error($"The value '{this.DefaultConnection}' for connection setting '{AttributeNameDefaultConnection}' is invalid");
                return false;
            }

            return true;
        }

        private bool IsSystemValid()
        {
            return this.IsStringValid(this.ErpSystem, AttributeNameSystem);
        }

        private bool IsClientValid()
        {
            return this.IsStringValid(this.Client, AttributeNameClient);
        }

        private bool IsConnectionTypeValid()
        {
            return this.IsStringValid(this.ConnectionType, AttributeNameConnectionType);
        }

        /// <summary>
        /// Picks the field group by connection type; any value other than A or B, in either case,
        /// is rejected and logged.
        /// </summary>
        private bool ValidateRfcConnectionSpecificParameters()
        {
            if (this.IsRFCTypeAConnection())
            {
                return this.ValidateConnectionTypeAProperties();
            }

            if (this.IsRFCTypeBConnection())
            {
                return this.ValidateConnectionTypeBProperties();
            }

            Log.Error("Invalid ERP connection type. connectionType attribute possible values: 'A', 'B'");

            return false;
        }

        /// <summary>
        /// The comparison ignores case, so "A" and "a" both match, and a null backing field also
        /// counts as A through the getter.
        /// </summary>
        public bool IsRFCTypeAConnection()
        {
            return string.Compare(this.ConnectionType, "a", true) == 0;
        }

        private bool ValidateConnectionTypeAProperties()
        {
            return this.IsHostValid()
                && this.IsInstanceValid();
        }

        private bool IsHostValid()
        {
            return this.IsStringValid(this.Host, AttributeNameHost);
        }

        private bool IsInstanceValid()
        {
            return this.IsStringValid(this.Instance, AttributeNameInstance);
        }

        /// <summary>
        /// Uses the same case-insensitive comparison as type A, against "b".
        /// </summary>
        public bool IsRFCTypeBConnection()
        {
            return string.Compare(this.ConnectionType, "b", true) == 0;
        }

        /// <summary>
        /// MsHost, MsServ and Group must all be non-blank and are checked in that order.
        /// </summary>
        private bool ValidateConnectionTypeBProperties()
        {
            return this.IsMsHostValid()
                && this.IsMsServValid()
                && this.IsGroupValid();
        }

        private bool IsMsHostValid()
        {
            return this.IsStringValid(this.MsHost, AttributeNameMsHost);
        }

        private bool IsMsServValid()
        {
            return this.IsStringValid(this.MsServ, AttributeNameMsServ);
        }

        private bool IsGroupValid()
        {
            return this.IsStringValid(this.Group, AttributeNameGroup);
        }

        /// <summary>
        /// Every required string goes through this shared non-blank check. The attribute name goes
        /// into the log so the failing field can be found; for example, a blank Host logs 'host'.
        /// </summary>
        private bool IsStringValid(string stringToValidate, string attributeName)
        {
            var result = !string.IsNullOrWhiteSpace(stringToValidate);
            if (!result)
            {
                Log.Error("The value " + stringToValidate + " for connection setting '" + attributeName + "' is invalid");
            }

            return result;
        }

        #endregion Private Methods
    }
}
