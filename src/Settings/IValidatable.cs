namespace Sap.Plc.Common.Utilities.Settings
{
    /// <summary>
    /// A settings object that can check its own values after it was read.
    /// </summary>
    public interface IValidatable
    {
        bool IsValid();
    }
}
