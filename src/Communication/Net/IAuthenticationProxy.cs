using System;
using System.Collections.Generic;
using System.Net;

namespace Sap.Plc.Common.Utilities.Communication.Net
{
    /// <summary>
    /// A browser of the caller's that navigates for the client and reports the cookies of the page
    /// it reached, or that the user aborted.
    /// </summary>
    public interface IAuthenticationProxy
    {
        event EventHandler<IEnumerable<Cookie>> Navigated;

        event EventHandler Aborted;

        void Navigate(string url);
    }
}
