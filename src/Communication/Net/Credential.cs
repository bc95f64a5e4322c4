using System.Security;

namespace Sap.Plc.Common.Utilities.Communication.Net
{
    /// <summary>
    /// A user name and its password, kept as a SecureString; a null password is kept as an empty
    /// one.
    /// </summary>
    public class Credential
    {
        public Credential(string userName, string password)
        {
            this.UserName = userName;
            this.Password = new SecureString();
            foreach (var character in password ?? string.Empty)
            {
                this.Password.AppendChar(character);
            }

            this.Password.MakeReadOnly();
        }

        public string UserName { get; }

        public SecureString Password { get; }
    }
}
