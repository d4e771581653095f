/*
 * MVC controller whose default action redirects to Index on the Contratos controller and whose DMD
 * action returns fixed text. Private helpers pass a query string to MIDETEC for decryption and
 * conversion into MidetecData. A JarvisSession is cached in session state and reused until its
 * Expires time passes; then a new login replaces it.
 */
using System;
using System.Web;
using System.Web.Mvc;


using IframeMidetec.Models;

using System.Threading;
using System.Threading.Tasks;
using System.Net.Http.Headers;
using Newtonsoft.Json;

namespace IframeMidetec.Controllers
{
    public class HomeController : Controller
    {
        private void initCulture()
        {
            // cria um Obj do CultureInfo com a Cultura pt-BR
            System.Globalization.CultureInfo br = new System.Globalization.CultureInfo("pt-BR");
            // seta a cultura como pt-BR
            Thread.CurrentThread.CurrentCulture = br;
            Thread.CurrentThread.CurrentUICulture = br;
        }

        public ActionResult Index()
        {
            return RedirectToAction("Index", "Contratos");
        }

        public ActionResult DMD()
        {
            return Content("XXX");
        }

        private string ConvertQUERYtoString(string QUERY)
        {
            return MIDETEC.MIDETEC_Decrypt(QUERY,"","");
        }

        private MidetecData GenerateDTEdata(string QUERYDECRYPT)
        {
            return MIDETEC.ConvertDecrypt(QUERYDECRYPT);
        }

        /// <summary>
        /// ForceNew clears the cached entry first, so the login branch below runs even for an
        /// unexpired session.
        /// </summary>
        private async Task<JarvisSession> LoadJarvisSessionAsync(bool ForceNew = false)
        {
            if (ForceNew) {
                Session["JarvisSession"] = null;
            }

            JarvisSession JS = null;

            if (Session["JarvisSession"] != null) {

                JS = (JarvisSession)Session["JarvisSession"];

                // Expires is compared with UtcNow, so it must hold UTC time; clearing the entry
                // makes the next check log in again.
                if (JS.Expires < DateTime.UtcNow) {

                    Session["JarvisSession"] = null;
                }
            }

            if (Session["JarvisSession"] == null) {
                JS = Jarvis.JarvisLoginAsync().Result;
                Session["JarvisSession"] = JS;
            }

            return JS;
        }
    }
}
