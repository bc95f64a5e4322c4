namespace Sap.Plc.Common.Utilities.Settings.HanaConfiguration
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Xml.Serialization;
    using Sap.Plc.Common.Utilities.Logger;

    /// <summary>
    /// This class is used to export the settings of a HANA DB connection. The content is stored in a config file and thus it has to a be XML complient form.
    /// </summary>
    [XmlRoot(TypeName)]
    public class HanaDatabaseConnectionSettings : IValidatable
    {
        private static readonly ILogger Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// The XML layout is
        /// &lt;HanaDatabaseConnectionSettings&gt;&lt;ConnectionEntities&gt;&lt;Connection
        /// .../&gt;&lt;/ConnectionEntities&gt;, as set by these names.
        /// </summary>
        [XmlArray(ConnectionEntitiesName)]
        [XmlArrayItem(HanaDatabaseEndpoint.TypeName)]
        public List<HanaDatabaseEndpoint> ConnectionEntities { get; set; } = new List<HanaDatabaseEndpoint>();

        public const string TypeName = "HanaDatabaseConnectionSettings";

        public const string ConnectionEntitiesName = "ConnectionEntities";

        /// <summary>
        /// Valid only when there is at least one endpoint and every endpoint passes its own checks.
        /// </summary>
        public bool IsValid()
        {
            if (!ConnectionEntities.Any())
            {
                Log.Error("No connections maintained in config file.");
                return false;
            }

            // is any invalid
            if (ConnectionEntities.Any(x => !x.IsValid()))
            {
                return false;
            }

            return true;
        }
    }
}
