using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;
using IframeMidetec.Controllers;
using IframeMidetec.Models;
using Xunit;

namespace IframeMidetec.Tests
{
    [Collection("site")]
    public class ContratosTests
    {
        public ContratosTests(JarvisFixture jarvis)
        {
        }

        static string Month(int offset) => DateTime.UtcNow.AddMonths(offset).ToString("MM/yyyy");

        static ActionResult IndexL(string query, string contact = "")
        {
            var form = new FormCollection(new NameValueCollection { { "QUERY", query }, { "d", "0" }, { "contract", "0" }, { "contact", contact }, { "sap", "0" }, { "nv", "1" } });
            return TestSite.Run(new ContratosController()).IndexL(form);
        }

        static ViewResultBase Dashboard(string contact)
        {
            return (ViewResultBase)IndexL(TestSite.Token(TestSite.V2(contact), "MIDETEC_Contract"));
        }

        [Fact]
        public void HiddenLink_ShowsTheTestFormOnlyInDev()
        {
            TestSite.IsDev(true);
            try
            {
                var result = (ViewResult)TestSite.Run(new ContratosController()).HiddenLink(3, 11, 100200, "C1");
                Assert.Equal("Teste", result.ViewName);
                Assert.Equal(11L, result.ViewBag.contract);
                Assert.Equal("C1", result.ViewBag.contact);
            }
            finally
            {
                TestSite.IsDev(false);
            }
            Assert.IsType<HttpNotFoundResult>(TestSite.Run(new ContratosController()).HiddenLink());
        }

        [Fact]
        public void Index_PassesThePostedValuesToTheLoaderPage()
        {
            var form = new FormCollection(new NameValueCollection { { "QUERY", "abc+/=" } });

            var result = (ViewResult)TestSite.Run(new ContratosController()).Index(form, 7, 11, 100200, "C1");

            Assert.Equal("IndexLT", result.ViewName);
            Assert.Equal("abc+/=", result.ViewBag.QUERY);
            Assert.Equal(7, result.ViewBag.d);
            Assert.Equal(11L, result.ViewBag.contract);
            Assert.Equal(100200L, result.ViewBag.sap);
            Assert.Equal("C1", result.ViewBag.contact);
        }

        [Fact]
        public void IndexL_ShowsTheContractsMonthsImagesAndAcceptsOfTheTokensContact()
        {
            var result = Dashboard("C1");

            Assert.Equal("IndexLV2", result.ViewName);
            var contracts = (List<IframeP4pView>)result.Model;
            Assert.Equal(new[] { "CT-11", "CT-12" }, contracts.Select(c => c.ContractNumber));
            Assert.Equal(new[] { Month(-2), Month(1) }, contracts[0].Meses.Select(m => m.MesNome));
            Assert.Equal(new[] { 80m, 100m, 120m }, contracts[1].Meses.Single().ListaAtingimentos.Select(t => t.PercentualDe));
            // No month of this contact is the current one: the latest earlier month is shown.
            Assert.Equal(Month(-1), result.TempData["defaultMonth"]);
            Assert.Equal(Month(-1), ((IframeP4pViewMes)result.TempData["mesDestaque"]).MesNome);
            Assert.Equal("sku1.png", ((List<TopNImagens>)result.TempData["allImages"]).Single().Nome);
            var accepts = (List<IframeRequisicaoEspaider>)result.ViewBag.AcceptsList;
            Assert.Equal(new long?[] { 5001, 5002 }, accepts.Select(a => a.IDRequisicaoEspaider));
            Assert.Equal(new int?[] { 1, 2 }, accepts.Select(a => a.Aprovador));
        }

        [Fact]
        public void IndexL_FallsBackToTheEarliestLaterMonthAndRefusesATokenNoKeyOpens()
        {
            var result = Dashboard("C2");
            Assert.Equal(Month(2), result.TempData["defaultMonth"]);

            var other = TestSite.Token(TestSite.V2("C1"), "MIDETEC_Dmd");
            Assert.Equal(403, ((HttpStatusCodeResult)IndexL(other)).StatusCode);
            Assert.Equal(403, ((HttpStatusCodeResult)IndexL("x" + other)).StatusCode);
        }

        static async Task<int> Accept(string number, int aprovador, string query)
        {
            var controller = TestSite.Run(new ContratosController());
            await controller.ContractAccept(new IframeP4pAccept { ContractNumber = number, Aprovador = aprovador, Aceite = 1 }, query);
            return controller.Response.StatusCode;
        }

        [Fact]
        public async Task ContractAccept_SignsTheRecordSoTheDashboardShowsIt()
        {
            Assert.Equal(200, await Accept("5003", 1, TestSite.Token(TestSite.V2("C2"), "MIDETEC_Contract")));

            var signed = ((List<IframeRequisicaoEspaider>)Dashboard("C2").ViewBag.AcceptsList).Single();
            Assert.NotNull(signed.DataAssinatura);
            Assert.Null(signed.DataAssinatura2);
            Assert.Equal(1, signed.Aceite);
        }

        [Fact]
        public async Task ContractAccept_RefusesAnyoneButTheRecordsApproverAndReportsARefusedPost()
        {
            var c1 = TestSite.Token(TestSite.V2("C1"), "MIDETEC_Contract");
            Assert.Equal(new[] { 403, 403, 403, 403 }, new[] { await Accept("5001", 1, null), await Accept("5001", 1, "x" + c1), await Accept("5003", 1, c1), await Accept("5001", 2, c1) });
            Assert.All((List<IframeRequisicaoEspaider>)Dashboard("C1").ViewBag.AcceptsList, a => Assert.Null(a.DataAssinatura ?? a.DataAssinatura2));

            TestSite.IsDev(true);
            try
            {
                await Assert.ThrowsAsync<Exception>(() => Accept("5999", 1, c1));
            }
            finally
            {
                TestSite.IsDev(false);
            }
        }
    }
}
