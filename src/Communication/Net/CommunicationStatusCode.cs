namespace Sap.Plc.Common.Utilities.Communication.Net
{
    /// <summary>
    /// Why a request to the remote server failed.
    /// </summary>
    public enum CommunicationStatusCode
    {
        GeneralUnexpectedError,
        GeneralCommunicationError,
        UnauthorizedError,
        MissingPermission,
        HttpLoginRejectedError,
        SessionExpired,
        ProxyUnauthorizedError,
        ProxyCommunicationError,
        ServerUnavailableError,
        HttpsProtocolError,
        HttpTimeoutError,
    }
}
