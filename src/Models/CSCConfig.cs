using System.Web;

namespace velvoVel.Models
{
    /// <summary>
    /// Settings for file exchange: FTP access details plus the IV and key used to decrypt received
    /// files. FTPPort is a string and must be converted before numeric use.
    /// </summary>
    public class CSCConfig
    {
        public string InstitutionNumber { get; set; }
        public string SettlementMethod { get; set; }
        public string InstitutionAcctOfficer { get; set; }
        public string ProviderAcctOfficer { get; set; }
        public string FTPHost  { get; set; }
        public string FTPPort{ get; set; }
        public string FTPUser{ get; set; }
        public string FTPPassword { get; set; }
        /// <summary>
        /// First Encryption IV while decrypting the file
        /// </summary>
        public string EncryptionIV   { get; set; }
        /// <summary>
        /// Second Encryption Key while decrypting the file
        /// </summary>
        public string EncryptionKey { get; set; }
        /// <summary>
        /// Compared with the SSH host key presented when the connection is made.
        /// </summary>
        public string FTPSshHostKeyFingerprint { get; set; }
        public string FTPRootDirectory { get; set; }

    }
}
