namespace Sap.Plc.Common.Utilities.Link
{
    /// <summary>
    /// The action of a launch link, its path; an unknown action parses to Undefined.
    /// </summary>
    public enum LaunchUriAction
    {
        Undefined = 0,
        None,
        OpenVersion,
    }
}
