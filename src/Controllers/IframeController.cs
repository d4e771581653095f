/*
 * Serves the embedded challenge pages. An encrypted QUERY token is decrypted into contact data,
 * that contact's challenges are fetched from a remote web service through Jarvis.GetRequest, and a
 * calendar, dropdown lists and a starting tab are handed to the views through TempData and
 * ViewBag. Dmd and DmdV2 share that path: decrypt, choose a lookup filter, request, retry once
 * with a fresh login, deserialize, then derive the view data. They differ in how the key pair is
 * picked and how account labels look. AcceptDesafio and AcceptBonificacao fetch one challenge by
 * id, match its ContactId against the token and post it back as joined. The login session is
 * cached in the ASP.NET Session until it expires or a retry forces a new one.
 */
namespace IframeMidetec.Controllers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Web.Mvc;
    using IframeMidetec.Models;
    using System.Configuration;
    using System.Web.Security;
    using System.Threading.Tasks;
    using System.Web.Script.Serialization;
    using DTEDATA = IframeMidetec.Models.DTEDATA;

    /// <summary>
    /// The QUERY, DTEDATA and webserviceAddress members and CheckAccess are not declared in this
    /// non-partial class, so they come from BaseController. DmdV2 and AcceptBonificacao assign
    /// QUERY, so it carries the token for the rest of the request.
    /// </summary>
    public class IframeController : BaseController
    {
        /// <summary>
        /// Sets both the formatting culture and the UI culture of the request thread to pt-BR. Dmd
        /// and DmdV2 call it first, so later culture-sensitive formatting, such as the "/"
        /// separator in the "MM/yyyy" calendar labels, follows Brazilian conventions.
        /// </summary>
        private void initCulture()
        {
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("pt-BR");
            System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("pt-BR");
        }

        /// <summary>
        /// Reachable only when the isDev setting is exactly "1". Any other value, or a missing
        /// setting, gives 404. The caller's d, contract, sap and contact are passed to the TesteDMD
        /// view unchanged, and contract is used nowhere else here.
        /// </summary>
        public ActionResult HiddenLink(int d = 0, long contract = 0, long sap = 0, string contact = "")
        {
            if (ConfigurationManager.AppSettings["isDev"] != "1")
            {
                return HttpNotFound();
            }


            // A fixed ciphertext handed to the view as the token. It is not decrypted in this
            // action.
            ViewBag.QUERY = "ZAHC4OL0iWbMl8BsscZTYf4MqqodnkkOorOXilJSwBWK0ia0HdO4VITZo9QMeiAXO1igZYXJkW4m/I1vFfXnrFiy7WroRhzP37WqjF4WWwg0kqHDJlT/TiHzzDeFVmbJrPBx7VtaHNjZ1wnXphn5QeRHNpGHfvUh4S9W4riZKtGv6hVOfxeWKyOZw3SIekfDMCIFirHMhlSzoywicsajmcLMOI/Dsii6o9FdhePCdD8QjhY/gI1jh0MyU5hJVLmF9Lg5mBzYhEiNXkOawq9vcjKmt9Jympc+SnG1t4k9L+2s+hPZZgGtwq+nWYIhLLfZoIxjfp44bSVLjzNVH4Q4UaPvTe1MwrL9pDTg8cHmejWiDtlhIIwUjeKUPaSOR+IblE5mvqvCIK/JPbUL8UBXyhbv7j00FB1rA3tMS1+RYDqKgkg7TLEAGaj2lMR1SkmdqyKuXLmrFbVl+lBvDqZHueY0j3duXr+pFASvVSGaD2G+qGJqISNdftX1FFQ2Su+ESI/Y3hmE2snn6rxi40VgdgNAORA8jHMazAwdVxqXlaPqs+G4ssqiah8//8aUkoWmYbf8rgKULrBCh3vxh36mPZHDYRxNTOKwOFutFBp3QGkOHngDpbDhL64aVIZvCUqa89PgzN4oehzI1jZNTP17v8Gb0dFdr+D8bOo63PLmxRZnKRHvOCdiNkTGHLfoJnC1qUEEoWnpbwgK/WqHRuuG/Trjk4gJHSjt13WQVDtCPaQnLk5Ow/8GGg29pXa7qEramQrF+itBcJ/TWyhMkw8Qv/eXBEmYeGoCDuXTUaX/7FQRR3cFJnIaGF+cLWprljy2EXYBGLoaLR3hSNhn5j9RGtxe6jTZ5J2s9kbMfLG2NbG9SwktTYQs17doYtLTR+IqYTqpS+evEtgSUe6pX6Wsxjy2UOKdsxpbBBsPVi9q/rmhtIN9o2iNnIog3lQz+4p7/2tZEXDa+vqbX/FMqrw0Rr5zykLQrAZfGWUfAyDoJRBoQtFDqk4nuo8KqRYjtTRJhWtJ94Bx5sFLkXmJPDEEVfHZL8ZP3U2I0fbYCIQ5fa7FIWH6IlQraqviHfiJgNi9Y/hubGnM3AvFNDnu6vy37SqHiPH2D6Xx5Bkg8pMhj45is4Rl347UbwrtU9ZmBju6X9m8cs8CZs01wMIl2DJD2b74H7Fx24cuopeot9ULQmp2hCxxyXpOqmCTBAJmfllA9/dGxlv6J217iDCmQtVW9pkKBrqgaORhC6ZohEqa5PJIxi0/gApaGQS2pHLv10N4seAXgvZHXkHGm1Q0l4X28paJ8m3sUDdSKUYk4jB8+4Kmf4hzL1MgSPR16YU9fZuWHI6ODh5trW+6HEmb2l2R6rKOlCSNTfv0rqJM+F3x0atoo+GpJNBHlJijCrwFKxXf7iUf3Q/DSMrYa7NETdy3hwvrHVPnBS+yk1of+TBkoWwrR3I5K4t4b3BGaNG3rMCBDSrYJIbOIcnYjqmDyqYeYE+TEJf6QQWlC7JJbqItLSJ8Dg0Wfue6TbPDel9AxeoVpBhphhE1wdqFwYT0VQNyFoiDeE4QQCsRic7sJEqIVEaS59vUOos8CrjCN5cAHC+RkDDyTdufQavvfJzy00h/hZbW6SHtb/avfeBtNdSjJJTHs9HarB56XOFjGvGAxFxXI+pYhI5CldEX+XoeBEsVL8TVgBSY6kqd+9hyD+tf4aBVkeikt2GwuPfFTMOtJeH03MrMZHruO0qajoKuTKQJMm3M8fondvwwWU25KPwH8UgjEK+3dqFUMutyEoJk8iTXdEw7aAxv8b+i++OnPBlmXb2oft9+D1v/bb+CoYZxjgBNUBeXi9hb+udv3rIpkgq+DnAZ7lXD0b9UM/wyMjAKZUwgkMdpbwb1J4xD7g2D4VJiOKx6aUhWaVfTjih82gpBNhVCjOakw7mzoHQBI3F883yiEEruoxvQRB2NKkxXqproHy3X6185WuYehEBSubDGNEcGybOBrvw5/cGcDokhAIYpX+bNcIXlrskeb7RqwEI5jXy2eT/CjxHhuDZYJ53blbppSfLKNJgqDrd/ZdYhs8UbdeyBc8fx3Q3fbYzR49/0wo7BoKH/3sFZhxXKWKrIos4NWy1vn+KPAMZkqEY1Ms2zVZR9JscJ7bWknTZKBROjyytLeKXHJD4RPDLe+eEBCySXpG/ivO52Q1tLH9Xx5X3KFjjVWPLr36vbiXBpqiDECqlv8guhV8ZCZhc3Jtk6cluhSNH+JDajjuHC53UwTIlbp2IQCSsM+N+fFZFbJQlMguOlTQGWDDCJYYceYjQUQi/B/LsB86as6szOR7DTiktylFwOrIXeZIQy8d+7vk0F2soe4y7cCut0tMahw9370MS1XWOisW8cNpKU9JRUmlE5rHO9/HMTyDI6ak16MO0m65LxuqXnnG0Ld+l8gmeF6GNn5daZrpFKDJWi1jV/Vs+UXaHIqLlwM7MC8f4uBz8=";
            ViewBag.d = d;
            ViewBag.contract = contract;
            ViewBag.contact = contact;
            ViewBag.sap = sap;
            // nv = 1 is the same flag that makes Dmd swap its key pair.
            ViewBag.nv = 1;
            return View("TesteDMD");
        }

        /// <summary>
        /// Returns a fixed plain-text body and reads no data.
        /// </summary>
        public ActionResult Index()
        {
            return Content("xxx");
        }

        /// <summary>
        /// GET entry for the challenge page. With isDev "1", sap and d only choose the lookup
        /// filter. Outside dev, the filter always comes from the token's ContactId, and d only
        /// influences the starting tab.
        /// </summary>
        public ActionResult Dmd(string QUERY = "", int d = 0, int sap = 0, int nv = 0)
        {
            initCulture();
            var key = ConfigurationManager.AppSettings["MIDETEC_Key"];
            var iv = ConfigurationManager.AppSettings["MIDETEC_IV"];
            // Names the configuration settings the key pair was read from. It is copied into
            // JarvisSession.KiV below, and it is not changed when nv switches the key pair.
            var origemKi = "MIDETEC_Key,MIDETEC_IV";

            // Any positive nv replaces both the key and the IV with the fixed pair below before
            // decryption.
            if (nv > 0)
            {
                key = "MIDETEC_NV_KEY_PLACEHOLDER";
                iv = "MIDETEC_NV_IV_PLACEHOLDER";
            }

            var webserviceAddress = ConfigurationManager.AppSettings["jarvisUrl"];
            var isDev = ConfigurationManager.AppSettings["isDev"];
            var midetecResgate = ConfigurationManager.AppSettings["midetecResgate"];
            TempData["linkResgate"] = midetecResgate;
            // Only in dev mode does an empty QUERY fall back to the fixedQuery setting. Otherwise
            // the empty value goes to decryption as it is.
            if (string.IsNullOrEmpty(QUERY) && isDev == "1")
            {
                QUERY = System.Configuration.ConfigurationManager.AppSettings["fixedQuery"];
            }

            TempData["QUERY"] = QUERY;

            TempData["d"] = d;

            // Delegates to MIDETEC.MIDETEC_Decrypt with the chosen key and IV. The exact string
            // "falha" is the failure result, and it returns 403 before any web-service call is
            // made.
            var q = ConvertQUERYtoString(QUERY, key, iv);

            if (q == "falha")
            {
                return new HttpStatusCodeResult(HttpStatusCode.Forbidden);
            }
            var midetec = GenerateDTEdata(q);

            Dictionary<string, string> dict = new Dictionary<string, string>();

            // Filter priority: in dev, sap > 0 wins, then d > 0. Otherwise ContactId from the
            // token is used. For example, with isDev "1", sap = 0 and d = 42, the service is asked
            // for DesafioClienteId=42. With isDev "0", the same inputs query by ContactId.
            if (isDev == "1" && sap > 0)
            {
                dict.Add("CodigoSAP", sap.ToString());
            }
            else if (isDev == "1" && d > 0)
            {
                dict.Add("DesafioClienteId", d.ToString());
            }
            else
            {
                dict.Add("ContactId", midetec.ContactId);
            }
            // The first attempt uses the Bearer of a newly built JarvisSession carrying the token
            // and key-source names, not the session cached in Session.
            JarvisSession s = new JarvisSession();
            s.Query = QUERY;
            s.KiV = origemKi;

            var responder = Jarvis.GetRequest(webserviceAddress, dict, s.Bearer, false);
            // A "FAIL" or empty reply triggers one retry: the cached session is discarded, a new
            // login is made, and true is passed as the last argument. The retry's reply is not
            // checked again. Anything that then fails to deserialize is handled by the catch
            // below.
            if (responder == "FAIL" || string.IsNullOrEmpty(responder))
            {
                // LoadJarvisSessionAsync contains no await, so the task is already complete here
                // and .Result just reads it.
                s = LoadJarvisSessionAsync(true).Result;
                responder = Jarvis.GetRequest(webserviceAddress, dict, s.Bearer, true);
            }

            List<DMDigital_DesafiosClientes> jarvisResponse;
            try
            {
                // Entries whose MesReferencia is the empty string are dropped, so they reach
                // neither the month combo nor the calendar.
                jarvisResponse = new JavaScriptSerializer().Deserialize<List<DMDigital_DesafiosClientes>>(responder);
                jarvisResponse = jarvisResponse.Where(x => x.MesReferencia != "").ToList();
            }
            catch (Exception)
            {
                // Any deserialization or filtering error becomes an empty list, so the page
                // renders with no challenges instead of failing.
                jarvisResponse = new List<DMDigital_DesafiosClientes>();
            }
            // Picks the first challenge, in response order, that offers joining (Adesao), has not
            // been joined yet (DataAdesaoCliente null) and is active ("A"). Only the starting-tab
            // logic below uses it.
            var maiorCarenciaComDados = jarvisResponse.FirstOrDefault(x => (x.Adesao) && (x.DataAdesaoCliente == null && x.StatusDesafio == "A"));

            /*
             * Cria a lista de MesReferencia para o bind da combo
             */
            var ddlMesReferencia = jarvisResponse.Select(x => x.MesReferencia).Distinct().OrderBy(x => x).ToList();

            // One label per challenge, in response order and with duplicates kept: Nome when it is
            // non-empty, otherwise "<MesReferencia> - <Titulo>". The month combo above is instead
            // distinct and sorted; for "yyyyMM" digit strings that sort is chronological.
            List<string> accounts = new List<string>();
            foreach (DMDigital_DesafiosClientes c in jarvisResponse)
            {
                if (String.IsNullOrEmpty(c.Nome))
                    accounts.Add(c.MesReferencia + " - " + c.Titulo);
                else
                    accounts.Add(c.Nome);
            }
            TempData["ddlMesReferencia"] = ddlMesReferencia;
            TempData["ddlAccount"] = accounts;

            /**
             * CALENDAR DMD
             */
            var allDatas = new List<DMDDigital_DesafioCalendario>();
            //cria o calendário
            for (int _ref = -8; _ref <= 3; _ref++)
            {
                // Offsets -8 through 3 give twelve consecutive months around the current UTC
                // month. ValueMes uses the same "yyyyMM" form as MesReferencia so the two can be
                // compared directly, and LabelMes is the displayed text.
                var one = new DMDDigital_DesafioCalendario();
                one.ValueMes = DateTime.UtcNow.AddMonths(_ref).ToString("yyyyMM"); ;
                one.LabelMes = DateTime.UtcNow.AddMonths(_ref).ToString("MM/yyyy");
                // Only the first challenge of a month counts. A month with no challenge is skipped
                // entirely, so allDatas can hold fewer than twelve entries.
                var challenge = jarvisResponse.Where(x => x.MesReferencia == one.ValueMes).FirstOrDefault();
                if (challenge != null)
                {
                    {
                        // Closed states "C" and "F": not joined despite joining being offered
                        // shows red, a met goal shows green, and anything else shows a red
                        // thumbs-down.
                        if (challenge.StatusDesafio == "C" || challenge.StatusDesafio == "F")
                        {
                            if (challenge.Adesao && challenge.DataAdesaoCliente == null)
                            {
                                one.Icone = "fa fa-calendar-times-o";
                                one.IconeCor = "text-red";
                                one.Message = "Você não aderiu a esse desafio";
                            }
                            else if (challenge.MetaAtingida)
                            {
                                one.Icone = "fa fa-thumbs-up";
                                one.IconeCor = "text-green";
                                one.Message = "Você bateu a meta";
                            }
                            else if (!challenge.MetaAtingida)
                            {
                                one.Icone = "fa fa-thumbs-down";
                                one.IconeCor = "text-red";
                                one.Message = "Você não bateu a meta";
                            }

                        }
                        else if (challenge.StatusDesafio == "A")
                        {
                            // Active challenge not yet joined: closed once one day past
                            // DataLimiteAdesao, still open while the deadline is in the future.
                            // For example, 12 hours after the deadline, the first test fails
                            // (deadline + 1 day is still ahead) and so does the second (deadline
                            // is past), so the month falls through to the StartDate check.
                            if (challenge.Adesao && challenge.DataAdesaoCliente == null && challenge.DataLimiteAdesao != null && challenge.DataLimiteAdesao.Value.AddDays(1) < DateTime.UtcNow)
                            {
                                one.Icone = "fa fa-calendar-times-o";
                                one.IconeCor = "text-yellow";
                                one.Message = "O período de adesão desse desafio foi encerrado";
                            }
                            else if (challenge.Adesao && challenge.DataAdesaoCliente == null && challenge.DataLimiteAdesao != null && challenge.DataLimiteAdesao >= DateTime.UtcNow)
                            {
                                one.Icone = "fa fa-exclamation-triangle";
                                one.IconeCor = "text-orange";
                                one.Message = "Você ainda não aderiu ao desafio";
                            }
                            else if (DateTime.UtcNow > challenge.StartDate)
                            {
                                one.Icone = "fa fa-cogs";
                                one.IconeCor = "text-orange";
                                one.Message = "Mês atual";
                            }
                            else if (DateTime.UtcNow.ToString("yyyyMM") != challenge.MesReferencia)
                            {
                                one.Icone = "fa fa-paperclip";
                                one.IconeCor = "text-yellow";
                                one.Bg = "";
                                one.Message = "Futuro";
                            }

                        }
                        allDatas.Add(one);
                    }

                }
            }
            TempData["allDatas"] = allDatas;

            /*
             * Define o Tab Inicial
             */
            string StartDate = DateTime.UtcNow.ToString("yyyyMM");
            // _startdt is the first day of the current UTC month at midnight, built from the
            // "yyyyMM" string.
            DateTime _startdt = new DateTime(Convert.ToInt32(StartDate.Substring(0, 4)), Convert.ToInt32(StartDate.Substring(4, 2)), 1);
            // Starting tab priority: the month of the challenge whose DesafioClienteId equals d;
            // then the pending-join challenge found earlier, when the _startdt test passes; then,
            // only if the current month has no challenge, the first later month in response order.
            // With no challenges, or no later month, the current month stays.
            if (jarvisResponse.Any())
            {
                if (d > 0 && jarvisResponse.FindIndex(x => x.DesafioClienteId == d) >= 0)
                {
                    var indiceDesafio = jarvisResponse.FindIndex(x => x.DesafioClienteId == d);
                    StartDate = jarvisResponse[indiceDesafio].MesReferencia;
                }
                else if (maiorCarenciaComDados != null && _startdt >= DateTime.UtcNow)
                {
                    StartDate = maiorCarenciaComDados.MesReferencia;
                }
                else if (jarvisResponse.FindIndex(x => x.MesReferencia == StartDate) < 0)
                {
                    //Inicia pelo último mês com informação
                    foreach (DMDigital_DesafiosClientes c in jarvisResponse)
                    {
                        // StartDate does not change until the break, so _defaultdt is the same
                        // value on every pass. For example, with the current month M absent and
                        // response months [M-2, M+3, M+1], M+3 is chosen, because list order
                        // decides, not the earliest later month.
                        var _defaultdt = new DateTime(Convert.ToInt32(StartDate.Substring(0, 4)), Convert.ToInt32(StartDate.Substring(4, 2)), 1);
                        var _datt = new DateTime(Convert.ToInt32(c.MesReferencia.Substring(0, 4)), Convert.ToInt32(c.MesReferencia.Substring(4, 2)), 1);
                        if (_datt > _defaultdt)
                        {
                            StartDate = c.MesReferencia;
                            break;
                        }
                    }
                }
            }
            TempData["STARTDATE"] = StartDate;
            // Renders the DmdV2 view, not the DmdV2 action, with the filtered list as the model.
            return View("DmdV2", jarvisResponse);
        }


        /// <summary>
        /// POST variant of Dmd. It reads its inputs from the form, tries several key pairs and also
        /// accepts a contact filter in dev mode.
        /// </summary>
        [System.Web.Mvc.HttpPost]
        public ActionResult DmdV2(FormCollection form)
        {
            initCulture();

            QUERY = form["QUERY"];
            // Convert.ToInt32 turns a missing field (null) into 0, but a non-numeric value throws
            // FormatException, and nothing here catches it.
            int d = Convert.ToInt32(form["d"]);
            int sap = Convert.ToInt32(form["sap"]);
            int nv = Convert.ToInt32(form["nv"]);
            string contact = "";
            try
            {
                // A missing "contact" field makes ToString throw on null. The empty catch swallows
                // that, so contact stays "".
                contact = form["contact"].ToString();
            }
            catch (Exception)
            {
            }
            TempData["d"] = d;

            /*
             * Definição da origem das chaves de descriptografia
             */
            var key = ConfigurationManager.AppSettings["MIDETEC_Dmd_Key"];
            var iv = ConfigurationManager.AppSettings["MIDETEC_Dmd_IV"];
            var origemKi = "MIDETEC_Dmd_Key,MIDETEC_Dmd_IV";

            var webserviceAddress = ConfigurationManager.AppSettings["jarvisUrl"];
            var isDev = ConfigurationManager.AppSettings["isDev"];
            var midetecResgate = ConfigurationManager.AppSettings["midetecResgate"];
            TempData["linkResgate"] = midetecResgate;

            if (string.IsNullOrEmpty(QUERY) && isDev == "1")
            {
                QUERY = System.Configuration.ConfigurationManager.AppSettings["fixedQuery2"];
            }

            TempData["QUERY"] = QUERY;

            TempData["d"] = d;

            // q starts empty, so the first decryption attempt always runs.
            var q = "";

            /*
             * Realiza tratamento para Selecionar a Key correta a ser aplicada na DECRYPT
             * Baseado na query da URL
             */
            if (string.IsNullOrEmpty(q) || q.ToLower() == "falha")
            {
                q = AES256.DecryptString(QUERY,
                AES256.GetBytesFromString(key),
                AES256.GetBytesFromString(iv));

            }

            // Each fallback runs only while the previous result is empty or equals "falha" in any
            // letter case.
            if (string.IsNullOrEmpty(q) || q.ToLower() == "falha")
            {
                key = ConfigurationManager.AppSettings["MIDETEC_Contract_Key"];
                iv = ConfigurationManager.AppSettings["MIDETEC_Contract_IV"];
                origemKi = "MIDETEC_Contract_Key,MIDETEC_Contract_IV";
                q = AES256.DecryptString(QUERY,
                AES256.GetBytesFromString(key),
                AES256.GetBytesFromString(iv));
            }
            if (string.IsNullOrEmpty(q) || q.ToLower() == "falha")
            {
                key = ConfigurationManager.AppSettings["MIDETEC_Test_Key"];
                iv = ConfigurationManager.AppSettings["MIDETEC_Test_IV"];
                origemKi = "MIDETEC_Test_Key,MIDETEC_Test_IV";
                q = AES256.DecryptString(QUERY,
                AES256.GetBytesFromString(key),
                AES256.GetBytesFromString(iv));
            }
            if (string.IsNullOrEmpty(q) || q.ToLower() == "falha")
            {
                key = ConfigurationManager.AppSettings["MIDETEC_Key"];
                iv = ConfigurationManager.AppSettings["MIDETEC_IV"];
                origemKi = "MIDETEC_Key,MIDETEC_IV";
                q = AES256.DecryptString(QUERY,
                AES256.GetBytesFromString(key),
                AES256.GetBytesFromString(iv));

            }

            // After all four pairs, a result equal to "falha" in any case returns 403.
            if (q.ToLower() == "falha")
            {
                return new HttpStatusCodeResult(HttpStatusCode.Forbidden);
            }

            // The plaintext is parsed two ways: as DTEDATA2 by JavaScriptSerializer, and by
            // MIDETEC.ConvertDecrypt. When the first parse yields no ContactId, the DTEDATA2
            // overload of ConvertDecrypt supplies it instead.
            DTEDATA.DTEDATA2 midetecV2 = new JavaScriptSerializer().Deserialize<DTEDATA.DTEDATA2>(q);
            MidetecData midetec = MIDETEC.ConvertDecrypt(q);
            if (midetec.ContactId == null)
            {
                midetec = MIDETEC.ConvertDecrypt(midetecV2);
            }

            // The DTEDATA2 object is serialized back to JSON for the view.
            ViewBag.MidetecData = new JavaScriptSerializer().Serialize(midetecV2);


            Dictionary<string, string> dict = new Dictionary<string, string>();

            // Same priority as in Dmd, with a third dev option: a non-empty contact field is used
            // as ContactId before falling back to the token's ContactId.
            if (isDev == "1" && sap > 0)
            {
                dict.Add("CodigoSAP", sap.ToString());
            }
            else if (isDev == "1" && d > 0)
            {
                dict.Add("DesafioClienteId", d.ToString());
            }
            else if (isDev == "1" && contact != "")
            {
                dict.Add("ContactId", contact);
            }
            else
            {
                dict.Add("ContactId", midetec.ContactId);
            }
            JarvisSession s = new JarvisSession();
            s.Query = QUERY;
            s.KiV = origemKi;
            // Same attempt and single forced-login retry as in Dmd.
            var responder = Jarvis.GetRequest(webserviceAddress, dict, s.Bearer, false);
            if (responder == "FAIL" || string.IsNullOrEmpty(responder))
            {
                s = LoadJarvisSessionAsync(true).Result;
                /*
                 * Tenta novamente, desta vez passando a nova sessão JarvisSession
                 */
                responder = Jarvis.GetRequest(webserviceAddress, dict, s.Bearer, true);
            }

            List<DMDigital_DesafiosClientes> jarvisResponse;
            try
            {
                // Replies that cannot be parsed or filtered become an empty list, as in Dmd.
                jarvisResponse = new JavaScriptSerializer().Deserialize<List<DMDigital_DesafiosClientes>>(responder);
                jarvisResponse = jarvisResponse.Where(x => x.MesReferencia != "").ToList();
            }
            catch (Exception)
            {
                jarvisResponse = new List<DMDigital_DesafiosClientes>();
            }

            var maiorCarenciaComDados = jarvisResponse.FirstOrDefault(x => (x.Adesao) && (x.DataAdesaoCliente == null && x.StatusDesafio == "A"));

            /*
             * Cria a lista de MesReferencia para o bind da combo
             */
            var ddlMesReferencia = jarvisResponse.Select(x => x.MesReferencia).Distinct().OrderBy(x => x).ToList();

            List<string> accounts = new List<string>();
            foreach (DMDigital_DesafiosClientes c in jarvisResponse)
            {
                // Unlike Dmd, each label is prefixed with the challenge's CodigoSAP and "|",
                // giving "<CodigoSAP>|<Nome>" or "<CodigoSAP>|<MesReferencia> - <Titulo>".
                if (String.IsNullOrEmpty(c.Nome))
                    accounts.Add(c.CodigoSAP + "|" + c.MesReferencia + " - " + c.Titulo);
                else
                    accounts.Add(c.CodigoSAP + "|" + c.Nome);
            }
            TempData["ddlMesReferencia"] = ddlMesReferencia;
            TempData["ddlAccount"] = accounts;

            /**
             * CALENDAR DMD
             */
            var allDatas = new List<DMDDigital_DesafioCalendario>();
            //cria o calendário
            for (int _ref = -8; _ref <= 3; _ref++)
            {
                var one = new DMDDigital_DesafioCalendario();
                one.ValueMes = DateTime.UtcNow.AddMonths(_ref).ToString("yyyyMM"); ;
                one.LabelMes = DateTime.UtcNow.AddMonths(_ref).ToString("MM/yyyy");
                var challenge = jarvisResponse.Where(x => x.MesReferencia == one.ValueMes).FirstOrDefault();
                if (challenge != null)
                {
                    {
                        if (challenge.StatusDesafio == "C" || challenge.StatusDesafio == "F")
                        {
                            if (challenge.Adesao && challenge.DataAdesaoCliente == null)
                            {
                                one.Icone = "fa fa-calendar-times-o";
                                one.IconeCor = "text-red";
                                one.Message = "Você não aderiu a esse desafio";
                            }
                            else if (challenge.MetaAtingida)
                            {
                                one.Icone = "fa fa-thumbs-up";
                                one.IconeCor = "text-green";
                                one.Message = "Você bateu a meta";
                            }
                            else if (!challenge.MetaAtingida)
                            {
                                one.Icone = "fa fa-thumbs-down";
                                one.IconeCor = "text-red";
                                one.Message = "Você não bateu a meta";
                            }

                        }
                        else if (challenge.StatusDesafio == "A")
                        {
                            if (challenge.Adesao && challenge.DataAdesaoCliente == null && challenge.DataLimiteAdesao != null && challenge.DataLimiteAdesao.Value.AddDays(1) < DateTime.UtcNow)
                            {
                                one.Icone = "fa fa-calendar-times-o";
                                one.IconeCor = "text-yellow";
                                one.Message = "O período de adesão desse desafio foi encerrado";
                            }
                            else if (challenge.Adesao && challenge.DataAdesaoCliente == null && challenge.DataLimiteAdesao != null && challenge.DataLimiteAdesao >= DateTime.UtcNow)
                            {
                                one.Icone = "fa fa-exclamation-triangle";
                                one.IconeCor = "text-orange";
                                one.Message = "Você ainda não aderiu ao desafio";
                            }
                            else if (DateTime.UtcNow > challenge.StartDate)
                            {
                                one.Icone = "fa fa-cogs";
                                one.IconeCor = "text-orange";
                                one.Message = "Mês atual";
                            }
                            else if (DateTime.UtcNow.ToString("yyyyMM") != challenge.MesReferencia)
                            {
                                one.Icone = "fa fa-paperclip";
                                one.IconeCor = "text-yellow";
                                one.Bg = "";
                                one.Message = "Futuro";
                            }

                        }
                        allDatas.Add(one);
                    }

                }
            }
            TempData["allDatas"] = allDatas;

            /*
             * Define o Tab Inicial
             */
            string StartDate = DateTime.UtcNow.ToString("yyyyMM");
            DateTime _startdt = new DateTime(Convert.ToInt32(StartDate.Substring(0, 4)), Convert.ToInt32(StartDate.Substring(4, 2)), 1);
            if (jarvisResponse.Any())
            {
                if (d > 0 && jarvisResponse.FindIndex(x => x.DesafioClienteId == d) >= 0)
                {
                    var indiceDesafio = jarvisResponse.FindIndex(x => x.DesafioClienteId == d);
                    StartDate = jarvisResponse[indiceDesafio].MesReferencia;
                }
                else if (maiorCarenciaComDados != null && _startdt >= DateTime.UtcNow)
                {
                    StartDate = maiorCarenciaComDados.MesReferencia;
                }
                else if (jarvisResponse.FindIndex(x => x.MesReferencia == StartDate) < 0)
                {
                    //Inicia pelo último mês com informação
                    foreach (DMDigital_DesafiosClientes c in jarvisResponse)
                    {
                        var _defaultdt = new DateTime(Convert.ToInt32(StartDate.Substring(0, 4)), Convert.ToInt32(StartDate.Substring(4, 2)), 1);
                        var _datt = new DateTime(Convert.ToInt32(c.MesReferencia.Substring(0, 4)), Convert.ToInt32(c.MesReferencia.Substring(4, 2)), 1);
                        if (_datt > _defaultdt)
                        {
                            StartDate = c.MesReferencia;
                            break;
                        }
                    }
                }
            }
            TempData["STARTDATE"] = StartDate;
            // With no view name given, MVC renders the view named after this action, DmdV2, which
            // is the same view Dmd renders explicitly.
            return View(jarvisResponse);
        }

        /// <summary>
        /// Passes the query parameters straight to the default Request1 view with nv = 0, without
        /// decrypting anything.
        /// </summary>
        public ActionResult Request1(string QUERY = "", int d = 0, int sap = 0)
        {
            ViewBag.QUERY = QUERY;
            ViewBag.d = d;
            ViewBag.sap = sap;
            ViewBag.nv = 0;
            return View();
        }
        /// <summary>
        /// QUERY comes from the posted form, while d, sap and contact come from MVC model binding.
        /// The result renders RequestV2 with nv = 1.
        /// </summary>
        [System.Web.Mvc.HttpPost]
        public ActionResult Request1(FormCollection form, int d = 0, int sap = 0, string contact = "")
        {
            ViewBag.QUERY = form["QUERY"];
            ViewBag.d = d;
            ViewBag.sap = sap;
            ViewBag.nv = 1;
            ViewBag.contact = contact;
            return View("RequestV2");
        }

        /// <summary>
        /// Marks a challenge as joined by its id. Decryption uses only the default pair, because no
        /// key or IV is passed to ConvertQUERYtoString.
        /// </summary>
        public ActionResult AcceptDesafio(string QUERY, int desafio)
        {

            var webserviceAddress = ConfigurationManager.AppSettings["jarvisUrl"];
            var isDev = ConfigurationManager.AppSettings["isDev"];

            if (string.IsNullOrEmpty(QUERY) && isDev == "1")
            {
                QUERY = System.Configuration.ConfigurationManager.AppSettings["fixedQuery"];
            }
            var q = ConvertQUERYtoString(QUERY);

            if (q == "falha")
            {
                return new HttpStatusCodeResult(HttpStatusCode.Forbidden);
            }
            var midetec = GenerateDTEdata(q);

            // Taken from the Session cache, or from a new login if none is cached. This session is
            // the one PostRequest uses below.
            JarvisSession s = LoadJarvisSessionAsync().Result;
            Dictionary<string, string> dict = new Dictionary<string, string>();
            dict.Add("DesafioClienteId", desafio.ToString());

            var responder = Jarvis.GetRequest(webserviceAddress, dict, QUERY, false);

            // Expects at least one item in the reply. First throws InvalidOperationException on an
            // empty list, and a reply that is not valid JSON also throws; neither is caught here.
            var jarvisResponse = new JavaScriptSerializer().Deserialize<List<DMDigital_DesafiosClientes>>(responder);
            DMDigital_DesafiosClientes item = jarvisResponse.First();
            // Outside dev mode, only the contact the token belongs to may join, otherwise 403. In
            // dev mode the check is skipped entirely.
            if (item.ContactId != midetec.ContactId && isDev != "1")
            {
                return new HttpStatusCodeResult(HttpStatusCode.Forbidden);
            }
            item.Adesao = true;
            item.DataAdesaoCliente = DateTime.UtcNow;
            // Sends back a one-item list. The action returns true without inspecting PostRequest's
            // outcome.
            Jarvis.PostRequest(new List<DMDigital_DesafiosClientes> { item }, s);
            return Json(true, JsonRequestBehavior.AllowGet);

        }

        /// <summary>
        /// Joins a challenge and records the chosen bonus type and product. CheckAccess runs before
        /// any web-service call.
        /// </summary>
        [System.Web.Mvc.HttpPost]
        public ActionResult AcceptBonificacao(FormCollection form)
        {
            QUERY = form["QUERY"];
            int desafio = Convert.ToInt32(form["desafio"]);
            int tipoB = Convert.ToInt32(form["tipoBonificacao"]);
            string prd = form["produto"];

            if (!CheckAccess())
            {
                return new HttpStatusCodeResult(HttpStatusCode.Forbidden);
            }

            // Serializes the inherited DTEDATA member for the view. This JSON result does not
            // render a view.
            ViewBag.MidetecData = new JavaScriptSerializer().Serialize(DTEDATA);


            JarvisSession s = LoadJarvisSessionAsync().Result;
            Dictionary<string, string> dict = new Dictionary<string, string>();
            dict.Add("DesafioClienteId", desafio.ToString());

            var responder = Jarvis.GetRequest(webserviceAddress, dict, QUERY, false);
            // On a "FAIL" or empty reply, a new login is forced and the request is retried once,
            // as in Dmd.
            if (responder == "FAIL" || string.IsNullOrEmpty(responder))
            {
                s = LoadJarvisSessionAsync(true).Result;
                /*
                 * Tenta novamente, desta vez passando a nova sessão JarvisSession
                 */
                responder = Jarvis.GetRequest(webserviceAddress, dict, s.Bearer, true);
            }
            var jarvisResponse = new JavaScriptSerializer().Deserialize<List<DMDigital_DesafiosClientes>>(responder);
            DMDigital_DesafiosClientes item = jarvisResponse.First();
            // The token is decrypted only after the challenge is fetched. A null result, meaning
            // no key pair worked, or a ContactId mismatch gives 403 outside dev mode.
            var midetec = DecryptDmdMidetecData(QUERY);
            if ((midetec == null || item.ContactId != midetec.ContactId) && ConfigurationManager.AppSettings["isDev"] != "1")
            {
                return new HttpStatusCodeResult(HttpStatusCode.Forbidden);
            }
            item.Adesao = true;
            item.DataAdesaoCliente = DateTime.UtcNow;
            // BonificacaoSelecionada is always set to 2 here, while TipoBonificacao and
            // ProdutoBonificado come from the form. A non-numeric tipoBonificacao or desafio
            // throws in Convert.ToInt32 above.
            item.BonificacaoSelecionada = 2;
            item.TipoBonificacao = tipoB;
            item.ProdutoBonificado = prd;

            Jarvis.PostRequest(new List<DMDigital_DesafiosClientes> { item }, s);
            return Json(true, JsonRequestBehavior.AllowGet);
        }

        private MidetecData DecryptDmdMidetecData(string query)
        {
            // Passes four setting prefixes in the same order DmdV2 tries its key pairs.
            string q = MIDETEC.DecryptWithFirstKey(query, "MIDETEC_Dmd", "MIDETEC_Contract", "MIDETEC_Test", "MIDETEC");
            if (q == null)
            {
                return null;
            }
            MidetecData midetec = MIDETEC.ConvertDecrypt(q);
            // Same fallback as in DmdV2: when the first parse yields no ContactId, the payload is
            // parsed as DTEDATA2 and converted again.
            if (midetec.ContactId == null)
            {
                midetec = MIDETEC.ConvertDecrypt(new JavaScriptSerializer().Deserialize<DTEDATA.DTEDATA2>(q));
            }
            return midetec;
        }

        private string ConvertQUERYtoString(string QUERY, string personalKey = "", string personalIV = "")
        {
            // Empty key and IV arguments are passed through unchanged to MIDETEC_Decrypt. Callers
            // treat the exact result "falha" as a failed decryption.
            return MIDETEC.MIDETEC_Decrypt(QUERY, personalKey, personalIV);
        }

        /// <summary>
        /// Gera classe de acesso para o stringQuery
        /// </summary>
        /// <param name="QUERYDECRYPT"></param>
        /// <returns></returns>
        private MidetecData GenerateDTEdata(string QUERYDECRYPT)
        {
            // Thin wrapper. Both Dmd and AcceptDesafio read ContactId from the object it returns.
            return MIDETEC.ConvertDecrypt(QUERYDECRYPT);
        }

        /// <summary>
        /// Cria uma nova sessão no SQL do jarvis se necessário, devolve a mesma caso já tenha sido criado nos ultimos 20 minutos
        /// </summary>
        /// <returns></returns>
        private async Task<JarvisSession> LoadJarvisSessionAsync(bool ForceNew = false)
        {
            // Clearing the cache first makes the null check below always perform a new login.
            if (ForceNew)
            {
                Session["JarvisSession"] = null;
            }

            JarvisSession jarvisSession = null;
            if (Session["JarvisSession"] != null)
            {
                jarvisSession = (JarvisSession)Session["JarvisSession"];
                // A cached session whose Expires is earlier than the current UTC time is dropped,
                // so it gets replaced below.
                if (jarvisSession.Expires < DateTime.UtcNow)
                {
                    Session["JarvisSession"] = null;
                }
            }

            if (Session["JarvisSession"] == null)
            {
                // .Result blocks this request until the login finishes. The new session is stored
                // before returning, so later calls in the same browser session reuse it.
                jarvisSession = Jarvis.JarvisLoginAsync().Result;
                Session["JarvisSession"] = jarvisSession;
            }

            return jarvisSession;
        }
    }
}
