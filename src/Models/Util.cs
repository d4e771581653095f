/*
 * Reads the jarvisBearer app setting once when the class is first used.
 */
using System.Configuration;

namespace IframeMidetec.Models
{
    public static class Util
    {
        public static string bearer = System.Configuration.ConfigurationManager.AppSettings["jarvisBearer"];
    }
}
