/*
 * Serves the contract iframe pages: a test entry for dev, a POST that passes an encrypted QUERY
 * token on to the IndexLT view, and IndexL. IndexL decrypts the token and fetches the contact's
 * contracts, acceptance records and top-N images from the Jarvis API, then fills TempData and
 * ViewBag for the IndexLV2 partial. ContractAccept decrypts the same kind of token to find the
 * caller's contact, checks that contact against the acceptance records, then posts the signature
 * to the API. A Jarvis session is cached in the ASP.NET Session under "JarvisSession" and renewed
 * when it expires or a renewal is forced. The isDev app setting equal to "1" unlocks HiddenLink, a
 * fixed QUERY fallback and explicit contract lookups.
 */
using IframeMidetec.Models;
using IframeMidetec.Models.DTEDATA;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using Newtonsoft.Json;

namespace IframeMidetec.Controllers
{
    public class ContratosController : Controller
    {
        /// <summary>
        /// Sets both the formatting culture and the resource culture of the current request thread
        /// to pt-BR. IndexL calls it before decrypting and building view data, so later
        /// culture-sensitive formatting uses pt-BR.
        /// </summary>
        private void initCulture()
        {
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("pt-BR");
            System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("pt-BR");
        }

        /// <summary>
        /// Test entry point that answers 404 unless isDev is "1". It passes the lookup parameters
        /// unchanged to the Teste view, with nv fixed at 1.
        /// </summary>
        public ActionResult HiddenLink(
            int d = 0,
            long contract = 0,
            long sap = 0,
            string contact = ""
            )
        {
            if (ConfigurationManager.AppSettings["isDev"] != "1")
                return this.HttpNotFound();

            ViewBag.QUERY = "ENCRYPTED_TEST_QUERY_PLACEHOLDER";

            ViewBag.d = d;
            ViewBag.contract = contract;
            ViewBag.contact = contact;
            ViewBag.sap = sap;
            ViewBag.nv = 1;
            return View("Teste");
        }

        /// <summary>
        /// Takes the encrypted QUERY from a form post and hands it, with the optional lookup
        /// parameters, to IndexLT; no decryption happens here. The form must contain QUERY, because
        /// ToString is called on the value the indexer returns.
        /// </summary>
        [HttpPost]
        public ActionResult Index(
            FormCollection form,
            int d = 0,
            long contract = 0,
            long sap = 0,
            string contact = ""
            )
        {
            ViewBag.QUERY = form["QUERY"].ToString();
            ViewBag.QUERYIndex = ViewBag.QUERY;
            ViewBag.Page = "Index";
            ViewBag.d = d;

            ViewBag.contract = contract;
            ViewBag.contact = contact;
            ViewBag.sap = sap;

            ViewBag.nv = 1;
            return View("IndexLT");
        }

        /// <summary>
        /// Main data load for the contract panel. The order matters: the contact id found in the
        /// first lookup drives the acceptance call, and the contracts supply the SKUs for the image
        /// call.
        /// </summary>
        [HttpPost]
        public ActionResult IndexL(FormCollection form)
        {
            string QUERY = form["QUERY"].ToString();
            ViewBag.QueryIndexL = QUERY;

            // Convert.ToInt32 and Convert.ToInt64 return 0 for a missing (null) field, so an
            // absent d, contract, sap or nv becomes zero. contact, however, must be posted.
            int d = Convert.ToInt32(form["d"]);
            long contract = Convert.ToInt64(form["contract"]);
            string contact = form["contact"].ToString();
            long sap = Convert.ToInt64(form["sap"]);
            ViewBag.nv = Convert.ToInt32(form["nv"]);
            string JarvisBearer = ConfigurationManager.AppSettings["jarvisBearer"];
            initCulture();

            string MIDETEC_Key = ConfigurationManager.AppSettings["MIDETEC_Contract_Key"];
            string MIDETEC_IV = ConfigurationManager.AppSettings["MIDETEC_Contract_IV"];

            TempData["linkResgate"] = ConfigurationManager.AppSettings["midetecResgate"];
            string urlJarvis = ConfigurationManager.AppSettings["jarvisUrl"];
            string isDev = ConfigurationManager.AppSettings["isDev"];

            // In dev, an empty token is replaced by the fixedQuery setting, so the page can be
            // opened without a real token.
            if (string.IsNullOrEmpty(QUERY) && isDev == "1")
            {
                QUERY = ConfigurationManager.AppSettings["fixedQuery"];
            }

            TempData["QUERY"] = QUERY;
            TempData["d"] = d;

            string dec = "";
            if (string.IsNullOrEmpty(dec) || dec.ToLower() == "falha")
            {
                // Decryption is tried first with the contract key pair. An empty result or "falha"
                // counts as failure and leads to a second try below with the test key pair.
                dec = IframeMidetec.Models.AES256.DecryptString(QUERY, IframeMidetec.Models.AES256.GetBytesFromString(MIDETEC_Key), IframeMidetec.Models.AES256.GetBytesFromString(MIDETEC_IV));
            }

            if (string.IsNullOrEmpty(dec) || dec.ToLower() == "falha")
            {
                MIDETEC_Key = ConfigurationManager.AppSettings["MIDETEC_Test_Key"];
                MIDETEC_IV = ConfigurationManager.AppSettings["MIDETEC_Test_IV"];

                dec = IframeMidetec.Models.AES256.DecryptString(QUERY, IframeMidetec.Models.AES256.GetBytesFromString(MIDETEC_Key), IframeMidetec.Models.AES256.GetBytesFromString(MIDETEC_IV));
            }

            // If the result is still "falha" after both key pairs, the answer is 403 Forbidden.
            if (dec.ToLower() == "falha")
            {
                return new HttpStatusCodeResult(HttpStatusCode.Forbidden);
            }

            // The decrypted JSON is read two ways: as DTEDATA2 through JavaScriptSerializer, and
            // as MidetecData through ConvertDecrypt on the raw string. When MidetecData has no
            // ContactId, it is rebuilt from the DTEDATA2 object. ViewBag.MidetecData always
            // carries the DTEDATA2 form.
            DTEDATA2 decMIDETEC2 = new JavaScriptSerializer().Deserialize<DTEDATA2>(dec);
            MidetecData decMIDETEC = IframeMidetec.Models.MIDETEC.ConvertDecrypt(dec);

            if (decMIDETEC.ContactId == null)
            {
                decMIDETEC = IframeMidetec.Models.MIDETEC.ConvertDecrypt(decMIDETEC2);
            }

            ViewBag.MidetecData = new JavaScriptSerializer().Serialize(decMIDETEC2);

            // Gets the cached Jarvis session, logging in if none is cached or the cached one has
            // expired. .Result blocks the request thread until that finishes.
            JarvisSession jarvisSession = LoadJarvisSessionAsync().Result;

            Dictionary<string, string> args = new Dictionary<string, string>();
            // Picks exactly one lookup key. Outside dev, the contact id from the token is always
            // used. In dev, a posted contact other than "x" wins, then contract > 0, then sap > 0.
            // Example: in dev with contact "x", contract 0 and sap 123, the request sends
            // ContractCodigoSap=123. In the dev branches, contact keeps its posted value, and the
            // acceptance lookup below uses that value.
            if (!string.IsNullOrEmpty(contact) && contact != "x" && isDev == "1")
            {
                args.Add("ContractContactId", contact);
            }
            else if (contract > 0 && isDev == "1")
            {
                args.Add("ContracInfoId", contract.ToString());
            }
            else if (sap > 0 && isDev == "1")
            {
                args.Add("ContractCodigoSap", sap.ToString());
            }
            else
            {
                args.Add("ContractContactId", decMIDETEC.ContactId);
                contact = decMIDETEC.ContactId;
            }

            ViewBag.ContactID = contact;
            string ContractResult = IframeMidetec.Models.Jarvis.GetP4PRequest(
                urlJarvis,
                args,
                JarvisBearer, false);

            // The first attempt uses the static jarvisBearer setting. An empty reply or the text
            // "FAIL" triggers one retry with the session's bearer.
            if (ContractResult == "FAIL" || string.IsNullOrEmpty(ContractResult))
            {
                jarvisSession = LoadJarvisSessionAsync(false).Result;
                ContractResult = IframeMidetec.Models.Jarvis.GetP4PRequest(
                    urlJarvis,
                    args,
                    jarvisSession.Bearer, true);
            }


            // A reply that does not parse as a list of IframeP4p leaves an empty list, so the page
            // renders without contracts.
            List<IframeP4p> deserialized;
            try
            {
                deserialized = new JavaScriptSerializer().Deserialize<List<IframeP4p>>(ContractResult);
            }
            catch (Exception)
            {
                deserialized = new List<IframeP4p>();
            }
            string contactid = contact.ToString();

            string AcceptsResult = IframeMidetec.Models.Jarvis.GetP4PAcceptRequest(
    urlJarvis,
    contactid);

            // Each acceptance record is tagged with the slot the current contact fills: Aprovador
            // 1 when the contact matches ContactID, 2 when it matches ContactID2. Otherwise the
            // deserialized value stays. ContractAccept checks the same pairing.
            List<IframeRequisicaoEspaider> Accepts = ReadAccepts(AcceptsResult);

            foreach (IframeRequisicaoEspaider acc in Accepts)
            {
                if (acc.ContactID == contactid)
                {
                    acc.Aprovador = 1;
                }
                else if (acc.ContactID2 == contactid)
                {
                    acc.Aprovador = 2;
                }
            }

            ViewBag.AcceptsList = Accepts;

            // The months of all contracts are flattened into Meses, so the default month is chosen
            // across every contract.
            List<IframeP4pView> viewContratos = IframeP4pView.ConvertFromJarvis(deserialized);
            TempData["Contratos"] = viewContratos;

            TempData["deserialized"] = deserialized;

            List<IframeP4pViewMes> Meses = new List<IframeP4pViewMes>();
            foreach (var contrato in viewContratos)
            {
                Meses.AddRange(contrato.Meses);
            }

            // The default month is chosen in this order: the month starting on the first day of
            // the current UTC month, else the latest earlier month, else the earliest later month.
            // First throws when nothing matches, which is why each step is wrapped in a catch.
            // Example: with entries two months back, one month back and two months ahead, the
            // one-month-back entry is chosen. If Meses is empty, the value stays "".
            string defaultMonth = "";
            var firstDayOfMonth = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1);
            try
            {
                defaultMonth = Meses.Where(x => x.MesPrimeiroDia == firstDayOfMonth).Select(x => x.MesNome).First();
            }
            catch (Exception e)
            {
                //Sem mês atual (firstDayOfMonth), busca mês anterior(MesPrimeiroDia < firstDayOfMonth), como fallback
            }

            if (String.IsNullOrEmpty(defaultMonth))
            {
                try
                {
                    defaultMonth = Meses.Where(x => x.MesPrimeiroDia < firstDayOfMonth).OrderByDescending(x => x.MesPrimeiroDia).Select(x => x.MesNome).First();
                }
                catch (Exception e)
                {
                    //Sem mês que anterior(MesPrimeiroDia < firstDayOfMonth), busca mês o mais antigo(firstDayOfMonth), como fallback
                }
            }

            if (String.IsNullOrEmpty(defaultMonth))
            {
                try
                {
                    defaultMonth = Meses.Where(x => x.MesPrimeiroDia > firstDayOfMonth).OrderBy(x => x.MesPrimeiroDia).Select(x => x.MesNome).First();
                }
                catch (Exception e)
                {
                    //Sem mais mês o mais antigo(firstDayOfMonth), está sem defaultMonth
                }
            }

            TempData["defaultMonth"] = defaultMonth;

            // mesDestaque is null when defaultMonth is empty or matches no month name.
            IframeP4pViewMes mesDestaque = Meses.Where(x => x.MesNome == defaultMonth).FirstOrDefault();
            TempData["mesDestaque"] = mesDestaque;

            // For each contract, the monthly target of the default month is packed with the
            // contract number and points per package. The target is 0 when the contract has no
            // entry for that month.
            List<IframeP4pResumed> jsonData = new List<IframeP4pResumed>();
            foreach (var contrato in viewContratos)
            {
                Decimal metaMensal = contrato.Meses.Where(x => x.MesNome == defaultMonth).Select(x => x.MesVolumeMeta).FirstOrDefault();
                jsonData.Add(new IframeP4pResumed { ContractNumber = contrato.ContractNumber, pontosPacote = contrato.PontosPorPacote, metaMensal = metaMensal });
            }

            JavaScriptSerializer jss = new JavaScriptSerializer();
            string jsonContratos = jss.Serialize(jsonData);
            // The wrapper text is joined by hand around the serialized list. Its metaMensal and
            // pontosPacote entries are bare identifiers, not serializer output.
            string serializedContracts = "{metaMensal:metaMensal, pontosPacote:pontosPacote, contratos: " + jsonContratos + "}";

            TempData["fullJsonData"] = serializedContracts;

            // When there are several contracts and at least one has status "S", only the "S"
            // contracts are kept for display and for SKU collection. fullJsonData and allMeses are
            // built earlier from the full list.
            if (viewContratos.Count > 1)
            {
                if (viewContratos.Where(x => x.ContractStatus == "S").Count() > 0)
                {
                    viewContratos = viewContratos.Where(x => x.ContractStatus == "S").ToList();
                }
            }

            // Collects the distinct SKUs from every top-N entry of every month of the kept
            // contracts, in the order first seen.
            List<string> skus = new List<string>();
            foreach (IframeP4pView contrato in viewContratos)
            {
                foreach (IframeP4pViewMes mes in contrato.Meses)
                {
                    foreach (IframeMidetec.Models.TopNGraph topngraph in mes.ListaTopN)
                    {
                        if (!skus.Contains(topngraph.Sku))
                        {
                            skus.Add(topngraph.Sku);
                        }
                    }
                }
            }

            // Aggregate starts from "" and puts a comma before each SKU, so SKUs A and B give
            // ",A,B" before URL encoding.
            string codes = skus.Aggregate("", (current, next) => current + "," + next);
            codes = HttpUtility.UrlEncode(codes);

            args = new Dictionary<string, string>();
            args.Add("Code", codes);

            // The image lookup uses the current session, which may be the renewed one. An
            // unparsable reply gives an empty image list.
            string ImagensResult = IframeMidetec.Models.Jarvis.GetRequest2(urlJarvis + "IframeFamiliaTopN",
                args, jarvisSession, false);

            List<TopNImagens> Imagens = new List<TopNImagens>();
            try
            {
                Imagens = new JavaScriptSerializer().Deserialize<List<TopNImagens>>(ImagensResult);
            }
            catch (Exception ex)
            {
                Imagens = new List<TopNImagens>();
            }

            TempData["allImages"] = Imagens;
            TempData["allMeses"] = Meses;

            // The filtered contracts are the model; the other data reaches IndexLV2 through
            // TempData and ViewBag.
            return PartialView("IndexLV2", viewContratos);
        }

        /// <summary>
        /// Records a signature on one acceptance record. The contact id comes from the decrypted
        /// QUERY, not from the posted body. A failed check gives 403 with a null body.
        /// </summary>
        [HttpPost]
        public async Task<IframeP4pAccept> ContractAccept(IframeP4pAccept accept, string QUERY)
        {
            string urlJarvis = System.Configuration.ConfigurationManager.AppSettings["jarvisUrl"];
            string bearer = System.Configuration.ConfigurationManager.AppSettings["jarvisBearer"];

            // Only the record's approver, by the token IndexL reads (Contract, then Test keys), signs it outside dev.
            string dec = IframeMidetec.Models.MIDETEC.DecryptWithFirstKey(QUERY, "MIDETEC_Contract", "MIDETEC_Test");
            // A null here means neither key pair worked. The status is set on Response directly
            // because the action returns data, not an ActionResult.
            if (dec == null)
            {
                Response.StatusCode = (int)HttpStatusCode.Forbidden;
                return null;
            }
            string contactid = IframeMidetec.Models.MIDETEC.ConvertDecrypt(new JavaScriptSerializer().Deserialize<DTEDATA2>(dec)).ContactId;
            List<IframeRequisicaoEspaider> Accepts = ReadAccepts(IframeMidetec.Models.Jarvis.GetP4PAcceptRequest(urlJarvis, contactid));
            // Example: ContractNumber "42" with Aprovador 2 passes only if a record with
            // IDRequisicaoEspaider 42 has ContactID2 equal to the token's contact. Aprovador
            // values other than 1 or 2 never match. In dev the check is skipped.
            if (!Accepts.Any(x => x.IDRequisicaoEspaider == Convert.ToInt64(accept.ContractNumber) && ((accept.Aprovador == 1 && x.ContactID == contactid) || (accept.Aprovador == 2 && x.ContactID2 == contactid)))
                && ConfigurationManager.AppSettings["isDev"] != "1")
            {
                Response.StatusCode = (int)HttpStatusCode.Forbidden;
                return null;
            }

            // Only the signing slot's date is set: Aprovador 1 fills DataAssinatura and 2 fills
            // DataAssinatura2. Any other value sets neither date, but Aceite is still sent.
            IframeRequisicaoEspaider obj = new IframeRequisicaoEspaider();
            obj.IDRequisicaoEspaider = Convert.ToInt64(accept.ContractNumber);
            if (accept.Aprovador == 1)
            {
                obj.DataAssinatura = DateTime.UtcNow;
            }
            else if (accept.Aprovador == 2)
            {
                obj.DataAssinatura2 = DateTime.UtcNow;
            }
            obj.Aceite = accept.Aceite;


            // Serialized with Newtonsoft.Json and authenticated with the static jarvisBearer
            // setting, not with the session bearer.
            var json = JsonConvert.SerializeObject(obj);
            var url = new Uri(urlJarvis + @"IframeRequisicaoEspaider/accept");
            var data = new StringContent(json, Encoding.UTF8, "application/json");
            using (HttpClient client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromMinutes(10);

                // For https targets, the process-wide ServicePointManager protocol set is set to
                // TLS 1.0, 1.1 and 1.2. This affects every later connection in the process.
                if (url.AbsoluteUri.ToLower().StartsWith("https"))
                {
                    System.Net.ServicePointManager.SecurityProtocol =
                        System.Net.SecurityProtocolType.Tls |
                        System.Net.SecurityProtocolType.Tls11 |
                        System.Net.SecurityProtocolType.Tls12;
                }

                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + bearer);
                var response = client.PostAsync(url.AbsoluteUri, data);
                // .Result blocks until the post completes. A non-success status throws, so the
                // caller gets an error instead of the echoed accept.
                if (!response.Result.IsSuccessStatusCode)
                {
                    throw new Exception("Erro de aceite");
                }
            }

            return accept;
        }

        /// <summary>
        /// The acceptance records of the API's reply; an empty list when the reply is empty or not a list.
        /// </summary>
        private static List<IframeRequisicaoEspaider> ReadAccepts(string AcceptsResult)
        {
            try
            {
                return new JavaScriptSerializer().Deserialize<List<IframeRequisicaoEspaider>>(AcceptsResult) ?? new List<IframeRequisicaoEspaider>();
            }
            catch (Exception)
            {
                return new List<IframeRequisicaoEspaider>();
            }
        }

        /// <summary>
        /// Returns the session cached under "JarvisSession". The cached session is dropped first
        /// when ForceNew is set, or when Expires is earlier than the current UTC time, so Expires
        /// must be in UTC. A dropped or missing session is replaced by a new login.
        /// </summary>
        private async Task<JarvisSession> LoadJarvisSessionAsync(bool ForceNew = false)
        {
            if (ForceNew == true)
            {
                Session["JarvisSession"] = null;
            }

            JarvisSession jarvisSession = null;
            if (Session["JarvisSession"] != null)
            {
                jarvisSession = (JarvisSession)Session["JarvisSession"];
                if (jarvisSession.Expires < DateTime.UtcNow)
                {
                    Session["JarvisSession"] = null;
                }
            }

            if (Session["JarvisSession"] == null)
            {
                // The login blocks on .Result, and the new session replaces the cache entry for
                // later requests.
                jarvisSession = Jarvis.JarvisLoginAsync().Result;
                Session["JarvisSession"] = jarvisSession;
            }

            return jarvisSession;
        }
    }
}
