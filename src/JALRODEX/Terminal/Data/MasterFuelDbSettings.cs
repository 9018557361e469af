/*
 * Holds MySQL connection settings and formats them into a connection string with fixed SSL and
 * timeout options.
 */
namespace JALRODEX.Terminal.Data
{
    public class MasterFuelDbSettings
    {
        public string Server { get; set; } = "localhost";
        public int Port { get; set; } = 3306;
        public string Database { get; set; } = "masterfuel_db";
        public string User { get; set; } = "root";
        public string PasswordEncrypted { get; set; } = string.Empty;

        public string BuildConnectionString(string overridePassword = null)
        {
            // Only a null override falls back to decrypting PasswordEncrypted; an empty override
            // is used as is.
            string password = overridePassword ?? (string.IsNullOrEmpty(PasswordEncrypted) ? string.Empty : JALRODEX.Terminal.Core.Engines.SecurityEngine.DecryptSecret(PasswordEncrypted));
            return $"Server={Server};Port={Port};Database={Database};Uid={User};Pwd={password};SslMode=None;ConnectionTimeout=5;DefaultCommandTimeout=10;";
        }
    }
}
