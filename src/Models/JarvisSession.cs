/*
 * Holds the login reply that Jarvis deserializes and derives the token that the other calls send
 * after "Bearer ".
 */
using System;
using System.Text;

namespace IframeMidetec.Models
{
    public class JarvisSession
    {
        public string Bearer
        {
            get
            {
                // Recomputed on every read. With Query null or empty, the token is Base64 of the
                // sessionId digits, so 42 gives "NDI=". Otherwise it is Base64 of KiV + "|" +
                // Query.
                return string.IsNullOrEmpty(Query) ? Convert.ToBase64String(Encoding.ASCII.GetBytes(sessionId.ToString())) : Convert.ToBase64String(Encoding.ASCII.GetBytes(this.KiV + "|" + Query));
            }
        }
        /// <summary>
        /// JarvisLogin sets this to one hour after login; JarvisLoginAsync leaves it null.
        /// </summary>
        public Nullable<DateTime> Expires { get; set; }

        //login data:
        public int sessionId { get; set; }
        public int userId { get; set; }
        public string name { get; set; }
        public string username { get; set; }
        public string email { get; set; }
        public bool firstAccess { get; set; }
        public int ezdId { get; set; }
        public string ezdName { get; set; }
        public int profileId { get; set; }
        public string profileName { get; set; }
        public string Query { get; set; }
        public string KiV { get; set; }
    }
}
