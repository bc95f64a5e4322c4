namespace Sap.Plc.Common.Utilities.Link
{
    /// <summary>
    /// The name of a launch link's query parameter; an unknown name parses to None, a blank one
    /// to Unspecified.
    /// </summary>
    public enum QueryParameterName
    {
        None = 0,
        Unspecified,
        Id,
    }
}
