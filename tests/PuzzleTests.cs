/*
 * Tests that PuzzleController.SalesOrderCheck reports its outcome in ViewBag.mensagemRetorno. Each
 * test depends on the SalesOrderCheck records served by the shared JarvisFixture server.
 */
using System.Linq;
using System.Web.Mvc;
using IframeMidetec.Controllers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IframeMidetec.Tests
{
    [Collection("site")]
    public class PuzzleTests
    {
        /// <summary>
        /// xUnit injects this through the "site" collection, so one server and its data are shared
        /// with every class in that collection.
        /// </summary>
        readonly JarvisFixture jarvis;

        public PuzzleTests(JarvisFixture jarvis)
        {
            this.jarvis = jarvis;
        }

        [Fact]
        public void SalesOrderCheck_ShowsStatusAndLogOfTheOrder()
        {
            var result = (ViewResult)new PuzzleController().SalesOrderCheck();

            Assert.Equal("O pedido [EC1363369] foi atualizado o Status Puzzle para [Faturado] - Log: log:Enviado ao Puzzle}", result.ViewBag.mensagemRetorno);
        }

        [Fact]
        public void SalesOrderCheck_ShowsTheReplyWhenItHasNoStatus()
        {
            // Single throws unless the data holds exactly one order. Removing that order leaves a
            // reply with no status.
            var orders = (JArray)jarvis.Server.Data["SalesOrderCheck"];
            var order = orders.Single();
            order.Remove();
            try
            {
                var result = (ViewResult)new PuzzleController().SalesOrderCheck();

                Assert.StartsWith("Retorno não contem status / string retornada: {", (string)result.ViewBag.mensagemRetorno);
                Assert.Contains("EC1363369", (string)result.ViewBag.mensagemRetorno);
            }
            finally
            {
                // Restoring the order keeps the shared data intact for later tests, even if an
                // assertion failed.
                orders.Add(order);
            }
        }
    }
}
