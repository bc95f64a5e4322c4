/*
 * Forms the root of the ERP connection list in the configuration XML and validates the list as a
 * whole. IsValid runs each entry's own check without stopping early, so every bad entry logs its
 * errors. It then rejects the list when two entries share an alias or when more than one entry is
 * marked as default.
 */
namespace Sap.Plc.Common.Utilities.Settings.ErpConfiguration
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Serialization;

    /// <summary>
    /// This class is used to export the settings of a ERP connections. The content is stored in a config file and thus it has to a be XML complient form.
    /// </summary>
    [XmlRoot(TypeName)]
    public class ErpConnectionSettings : IValidatable
    {
        [XmlArray(ConnectionEntitiesName)]
        [XmlArrayItem(ErpConnectionSetting.TypeName)]
        public List<ErpConnectionSetting> ConnectionEntities { get; set; } = new List<ErpConnectionSetting>();

        #region Const
        public const string TypeName = "ErpConnectionSettings";
        public const string ConnectionEntitiesName = "ErpConnectionEntities";
        #endregion Const

        #region Public Methods

        public bool IsValid()
        {
            bool anyInvalid = false;
            int defaultCount = 0;
            foreach (var connection in ConnectionEntities)
            {
                if (!connection.IsValid())
                {
                    anyInvalid = true;
                }

                if (connection.DefaultConnection)
                {
                    defaultCount++;
                }
            }

            if (HasDuplicateAlias())
            {
                return false;
            }

            // Zero or one default entry is accepted, and an empty list passes because both counts
            // stay at zero.
            return anyInvalid == false && defaultCount < 2;
        }

        private bool HasDuplicateAlias()
        {
            // Aliases are grouped by exact, case-sensitive value, so "Dev" and "dev" do not clash,
            // while two entries with a null alias do count as duplicates.
            if (ConnectionEntities
                .GroupBy(x => x.Alias)
                .Any(g => g.Count() > 1))
            {
                return true;
            }

            return false;
        }
        #endregion Public Methods
    }
}
