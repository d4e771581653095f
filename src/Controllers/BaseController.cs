/*
 * Base MVC controller whose CheckAccess decrypts the QUERY text into JSON and decides whether the
 * request may go on. It reads keys, IVs, a service address and a dev flag from app settings on
 * every call, so changes to configuration take effect on the next check. It tries several key
 * pairs in turn until one decrypts. The result is then parsed and its ContactId is checked. QUERY
 * must be set before CheckAccess runs, and the fields it writes stay on the controller instance
 * for later use.
 */
using System;
using System.Configuration;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.Script.Serialization;
using IframeMidetec.Models;
using IframeMidetec.Models.DTEDATA;

namespace IframeMidetec.Controllers
{
    public class BaseController : Controller
    {
        
        /// <summary>
        /// This field, MIDETEC_IV and KiV are rewritten on every CheckAccess call, so they only
        /// describe the pair used by the most recent check.
        /// </summary>
        public string MIDETEC_KEY;
        public string MIDETEC_IV;
        public string KiV;
        public string QUERY;
        public MidetecData midetec;
        public DTEDATA2 DTEDATA;
        public string webserviceAddress;
        public string isDev;

        /// <summary>
        /// Tries the key pairs in a fixed order (Dmd, Contract, Test, then the default pair) and
        /// stops at the first that yields text other than empty or "falha". MIDETEC_KEY, MIDETEC_IV and KiV
        /// are left pointing at the pair that was used. Returns true only when a ContactId can be
        /// read from the result.
        /// </summary>
        protected Boolean CheckAccess()
        {
            MIDETEC_KEY = System.Configuration.ConfigurationManager.AppSettings["MIDETEC_Dmd_Key"];
            MIDETEC_IV = System.Configuration.ConfigurationManager.AppSettings["MIDETEC_Dmd_IV"];
            KiV = "MIDETEC_Dmd_Key,MIDETEC_Dmd_IV";
            webserviceAddress = System.Configuration.ConfigurationManager.AppSettings["jarvisUrl"];
            isDev = System.Configuration.ConfigurationManager.AppSettings["isDev"];
            string midetecResgate = System.Configuration.ConfigurationManager.AppSettings["midetecResgate"];
            // TempData carries the link and the query to the view or the next request without
            // adding them to the URL.
            TempData["linkResgate"] = midetecResgate;
        
            //Se não estiver enviando queryStrig e trabalhando local, pega uma default para teste
            if (string.IsNullOrEmpty(QUERY) && isDev == "1")
            {
                QUERY = System.Configuration.ConfigurationManager.AppSettings["fixedQuery2"];
            }
            TempData["QUERY"] = QUERY;


            // Because jsonString starts empty, the first condition is always met and the Dmd pair
            // is always tried first.
            var jsonString = "";

            if (string.IsNullOrEmpty(jsonString) || jsonString.ToLower() == "falha")
            {
                jsonString = AES256.DecryptString(QUERY, AES256.GetBytesFromString(MIDETEC_KEY), AES256.GetBytesFromString(MIDETEC_IV));
            }

            // Each later pair runs only if the previous result is empty or equals "falha" in any
            // letter case.
            if (string.IsNullOrEmpty(jsonString) || jsonString.ToLower() == "falha")
            {
                MIDETEC_KEY = System.Configuration.ConfigurationManager.AppSettings["MIDETEC_Contract_Key"];
                MIDETEC_IV = System.Configuration.ConfigurationManager.AppSettings["MIDETEC_Contract_IV"];
                KiV = "MIDETEC_Contract_Key,MIDETEC_Contract_IV";
                jsonString = AES256.DecryptString(QUERY, AES256.GetBytesFromString(MIDETEC_KEY), AES256.GetBytesFromString(MIDETEC_IV));
            }

            //INTEGRAR TESTE
            if (string.IsNullOrEmpty(jsonString) || jsonString.ToLower() == "falha")
            {
                MIDETEC_KEY = System.Configuration.ConfigurationManager.AppSettings["MIDETEC_Test_Key"];
                MIDETEC_IV = System.Configuration.ConfigurationManager.AppSettings["MIDETEC_Test_IV"];
                KiV = "MIDETEC_Test_Key,MIDETEC_Test_IV";
                jsonString = AES256.DecryptString(QUERY, AES256.GetBytesFromString(MIDETEC_KEY), AES256.GetBytesFromString(MIDETEC_IV));
            }

            //INTEGRAR
            if (string.IsNullOrEmpty(jsonString) || jsonString.ToLower() == "falha")
            {
                MIDETEC_KEY = System.Configuration.ConfigurationManager.AppSettings["MIDETEC_Key"];
                MIDETEC_IV = System.Configuration.ConfigurationManager.AppSettings["MIDETEC_IV"];
                KiV = "MIDETEC_Key,MIDETEC_IV";
                jsonString = AES256.DecryptString(QUERY, AES256.GetBytesFromString(MIDETEC_KEY), AES256.GetBytesFromString(MIDETEC_IV));
            }

            // A final "falha" from the default pair ends the check before any JSON parsing is
            // attempted.
            if (jsonString.ToLower() == "falha")
            {
                return false;
            }

            // The parsed object stays local. It is used only as the second input to
            // ConvertDecrypt.
            var midetecData = new JavaScriptSerializer().Deserialize<DTEDATA2>(jsonString);

            // The raw JSON string is tried first. The typed DTEDATA2 object is converted only when
            // that first attempt yields no ContactId.
            var midetecAcesso = MIDETEC.ConvertDecrypt(jsonString);
            if (midetecAcesso.ContactId == null)
            {
                midetecAcesso = MIDETEC.ConvertDecrypt(midetecData);
            }

            //Verifica se veio Json Valido
            if (midetecAcesso.ContactId == null)
            {
                return false;
            }

            return true;

        }
    }
}
