/*
 * Handles an anonymous GET that sends a fixed order code to the web service configured under
 * puzzleUrl and scans the text reply for a status field. The result is a Portuguese message placed
 * in ViewBag for the view.
 */
using IframeMidetec.Models;
using System;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace IframeMidetec.Controllers
{
    public class PuzzleController : Controller
    {
        [AllowAnonymous]
        [HttpGet]
        public ActionResult SalesOrderCheck()
        {
            string envio = string.Empty;

            string url_puzzle = System.Configuration.ConfigurationManager.AppSettings["puzzleUrl"];

            var runWebservice = RestService.Call(url_puzzle, "<string>EC1363369</string>", "XML");

            // The reply is split on commas instead of being parsed, so each piece roughly holds
            // one key:value pair.
            var separacaoEndpoint = runWebservice.Split(',').ToList();

            var status = separacaoEndpoint.Where(x => x.Contains("status")).FirstOrDefault();

            if(status != null)
            {
                // Index 1 is the text after the first colon, e.g. "status":"ok" gives ok once
                // quotes are stripped.
                var elementoStatus = status.Split(':').ToList();

                // A literal null status leaves envio empty.
                if (elementoStatus[1].Replace("\"", string.Empty) != "null")
                {
                    envio = "O pedido [EC1363369] foi atualizado o Status Puzzle para [" + elementoStatus[1].Replace("\"", string.Empty) + "] - Log: " + separacaoEndpoint[12].ToString().Replace("\"","");
                }
                    
            }
            else
            {
                envio = "Retorno não contem status / string retornada: "+ runWebservice;
            }

            ViewBag.mensagemRetorno = envio;
             
            return View();
        }
    }
}
