using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Web.Mvc;
using IframeMidetec.Controllers;
using IframeMidetec.Models;
using Xunit;

namespace IframeMidetec.Tests
{
    [Collection("site")]
    public class IframeTests
    {
        public IframeTests(JarvisFixture jarvis)
        {
        }

        static string Month(int offset) => DateTime.UtcNow.AddMonths(offset).ToString("yyyyMM");

        static string V1(string contact) => TestSite.Token("ContactId=" + contact + "&FirstName=Ana", "MIDETEC");

        static string V2(string contact) => TestSite.Token(TestSite.V2(contact), "MIDETEC_Dmd");

        static ActionResult DmdV2(string query, IframeController controller = null)
        {
            var form = new FormCollection(new NameValueCollection { { "QUERY", query }, { "d", "0" }, { "sap", "0" }, { "nv", "1" }, { "contact", "" } });
            return (controller ?? TestSite.Run(new IframeController())).DmdV2(form);
        }

        static ActionResult AcceptBonificacao(string query, int desafio)
        {
            var form = new FormCollection(new NameValueCollection { { "QUERY", query }, { "desafio", desafio.ToString() }, { "tipoBonificacao", "2" }, { "produto", "Cerveja 600ml" } });
            return TestSite.Run(new IframeController()).AcceptBonificacao(form);
        }

        static DMDigital_DesafiosClientes Challenge(ActionResult page, int id)
        {
            return ((List<DMDigital_DesafiosClientes>)((ViewResult)page).Model).Single(x => x.DesafioClienteId == id);
        }

        [Fact]
        public void HiddenLink_ShowsTheTestFormOnlyInDev()
        {
            TestSite.IsDev(true);
            try
            {
                var result = (ViewResult)TestSite.Run(new IframeController()).HiddenLink(5, 0, 100200, "C1");
                Assert.Equal("TesteDMD", result.ViewName);
                Assert.Equal(5, result.ViewBag.d);
                Assert.Equal(1, result.ViewBag.nv);
            }
            finally
            {
                TestSite.IsDev(false);
            }
            Assert.IsType<HttpNotFoundResult>(TestSite.Run(new IframeController()).HiddenLink());
        }

        [Fact]
        public void Request1_PassesItsValuesOnToTheChallengesPage()
        {
            var get = (ViewResult)TestSite.Run(new IframeController()).Request1("abc+/=", 7, 100200);
            Assert.Equal("abc+/=", get.ViewBag.QUERY);
            Assert.Equal(7, get.ViewBag.d);
            Assert.Equal(100200, get.ViewBag.sap);
            Assert.Equal(0, get.ViewBag.nv);

            var form = new FormCollection(new NameValueCollection { { "QUERY", "abc+/=" } });
            var post = (ViewResult)TestSite.Run(new IframeController()).Request1(form, 7, 100200, "C1");
            Assert.Equal("RequestV2", post.ViewName);
            Assert.Equal("abc+/=", post.ViewBag.QUERY);
            Assert.Equal(1, post.ViewBag.nv);
            Assert.Equal("C1", post.ViewBag.contact);
        }

        [Fact]
        public void Dmd_ShowsTheV1TokensChallengesWithTheCalendarRules()
        {
            var result = (ViewResult)TestSite.Run(new IframeController()).Dmd(V1("C1"));

            Assert.Equal("DmdV2", result.ViewName);
            Assert.Equal(new[] { 701, 702, 703, 704, 705, 706, 707 }, ((List<DMDigital_DesafiosClientes>)result.Model).Select(x => x.DesafioClienteId));
            Assert.Equal(Enumerable.Range(-4, 7).Select(Month), (List<string>)result.TempData["ddlMesReferencia"]);
            Assert.Equal(Month(0), result.TempData["STARTDATE"]);
            var calendar = ((List<DMDDigital_DesafioCalendario>)result.TempData["allDatas"]).Select(x => x.ValueMes + " " + x.Icone + " " + x.Message);
            Assert.Equal(new[]
            {
                Month(-4) + " fa fa-calendar-times-o O período de adesão desse desafio foi encerrado",
                Month(-3) + " fa fa-thumbs-up Você bateu a meta",
                Month(-2) + " fa fa-thumbs-down Você não bateu a meta",
                Month(-1) + " fa fa-calendar-times-o Você não aderiu a esse desafio",
                Month(0) + " fa fa-cogs Mês atual",
                Month(1) + " fa fa-exclamation-triangle Você ainda não aderiu ao desafio",
                Month(2) + " fa fa-paperclip Futuro"
            }, calendar);

            var chosen = (ViewResult)TestSite.Run(new IframeController()).Dmd(V1("C1"), 706);
            Assert.Equal(Month(1), chosen.TempData["STARTDATE"]);
            Assert.Equal(403, ((HttpStatusCodeResult)TestSite.Run(new IframeController()).Dmd(V2("C1"))).StatusCode);
        }

        [Fact]
        public void DmdV2_ShowsTheV2TokensChallengesWithoutANewLogin()
        {
            var controller = TestSite.Run(new IframeController());
            var result = (ViewResult)DmdV2(V2("C1"), controller);

            Assert.Equal(7, ((List<DMDigital_DesafiosClientes>)result.Model).Count);
            Assert.Equal(7, ((List<DMDDigital_DesafioCalendario>)result.TempData["allDatas"]).Count);
            Assert.Equal("|" + Month(-4) + " - ", ((List<string>)result.TempData["ddlAccount"]).First());
            Assert.Contains("\"ContactId\":\"C1\"", (string)result.ViewBag.MidetecData);
            // The first request answers, so no new login was needed.
            Assert.Null(controller.Session["JarvisSession"]);
            Assert.Equal(403, ((HttpStatusCodeResult)DmdV2("x" + V2("C1"))).StatusCode);
        }

        [Fact]
        public void AcceptDesafio_JoinsTheContactsOwnChallengeOnly()
        {
            var joined = (JsonResult)TestSite.Run(new IframeController()).AcceptDesafio(V1("C3"), 901);
            Assert.Equal(true, joined.Data);
            var challenge = Challenge(TestSite.Run(new IframeController()).Dmd(V1("C3")), 901);
            Assert.True(challenge.Adesao);
            Assert.NotNull(challenge.DataAdesaoCliente);

            Assert.Equal(403, ((HttpStatusCodeResult)TestSite.Run(new IframeController()).AcceptDesafio(V1("C3"), 801)).StatusCode);
            Assert.Equal(403, ((HttpStatusCodeResult)TestSite.Run(new IframeController()).AcceptDesafio(V2("C3"), 901)).StatusCode);
            Assert.Null(Challenge(TestSite.Run(new IframeController()).Dmd(V1("C2")), 801).DataAdesaoCliente);
        }

        [Fact]
        public void AcceptBonificacao_JoinsWithTheChosenBonus()
        {
            var joined = (JsonResult)AcceptBonificacao(V2("C3"), 902);
            Assert.Equal(true, joined.Data);
            var challenge = Challenge(DmdV2(V2("C3")), 902);
            Assert.NotNull(challenge.DataAdesaoCliente);
            Assert.Equal(2, challenge.BonificacaoSelecionada);
            Assert.Equal(2, challenge.TipoBonificacao);
            Assert.Equal("Cerveja 600ml", challenge.ProdutoBonificado);

            Assert.Equal(403, ((HttpStatusCodeResult)AcceptBonificacao(V2("C3"), 801)).StatusCode);
            Assert.Equal(403, ((HttpStatusCodeResult)AcceptBonificacao("x" + V2("C3"), 902)).StatusCode);
        }
    }
}
