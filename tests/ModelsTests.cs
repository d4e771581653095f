using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using IframeMidetec.Models;
using IframeMidetec.Models.DTEDATA;
using Xunit;

namespace IframeMidetec.Tests
{
    [Collection("site")]
    public class ModelsTests
    {
        static byte[] Setting(string key) => AES256.GetBytesFromString(ConfigurationManager.AppSettings[key]);

        [Fact]
        public void AES256_RoundTripsAndAnswersFalhaForAnotherKey()
        {
            var token = AES256.EncryptString("ContactId=C1", Setting("MIDETEC_Contract_Key"), Setting("MIDETEC_Contract_IV"));

            Assert.Equal("ContactId=C1", AES256.DecryptString(token, Setting("MIDETEC_Contract_Key"), Setting("MIDETEC_Contract_IV")));
            var accented = AES256.EncryptString("FirstName=João", Setting("MIDETEC_Contract_Key"), Setting("MIDETEC_Contract_IV"));
            Assert.Equal("FirstName=João", AES256.DecryptString(accented, Setting("MIDETEC_Contract_Key"), Setting("MIDETEC_Contract_IV")));
            Assert.Equal("FALHA", AES256.DecryptString(token, Setting("MIDETEC_Test_Key"), Setting("MIDETEC_Test_IV")));
            Assert.Equal("FALHA", AES256.DecryptString("not base64!", Setting("MIDETEC_Test_Key"), Setting("MIDETEC_Test_IV")));
        }

        [Fact]
        public void MIDETEC_DecryptsV1TokenWithDefaultKeysAndConvertsItsFields()
        {
            var token = AES256.EncryptString("ContactId=C1&FirstName=Ana&MailingCity=Recife&Extra=x", Setting("MIDETEC_Key"), Setting("MIDETEC_IV"));

            // Spaces stand where a URL decoded the '+' of the Base64 text.
            var text = MIDETEC.MIDETEC_Decrypt(token.Replace("+", " "));
            var data = MIDETEC.ConvertDecrypt(text);

            Assert.Equal("C1", data.ContactId);
            Assert.Equal("Ana", data.FirstName);
            Assert.Equal("Recife", data.MailingCity);
            Assert.Equal("|Extra/x|", data.CamposFaltantes);
            // Base64 padding that arrives URL-encoded.
            Assert.EndsWith("==", token);
            Assert.Equal(text, MIDETEC.MIDETEC_Decrypt(token.Replace("=", "%3D")));
            Assert.Equal("falha", MIDETEC.MIDETEC_Decrypt(token, ConfigurationManager.AppSettings["MIDETEC_Test_Key"], ConfigurationManager.AppSettings["MIDETEC_Test_IV"]));
        }

        [Fact]
        public void ConvertDecrypt_ReadsUserAndCityOfV2Token()
        {
            var data2 = new DTEDATA2
            {
                User = new User
                {
                    Id = "U1", ContactId = "C1", FirstName = "Ana", Email = "ana@example.com", LanguageLocaleKey = "pt_BR",
                    Contact = new Contact { Account = new Account { BillingAddress = new BillingAddress { city = "Recife" } } }
                }
            };

            var data = MIDETEC.ConvertDecrypt(data2);

            Assert.Equal("C1", data.ContactId);
            Assert.Equal("U1", data.UserId);
            Assert.Equal("pt_BR", data.Language);
            Assert.Equal("Recife", data.MailingCity);
            data2.User.Contact = null;
            Assert.Equal("", MIDETEC.ConvertDecrypt(data2).MailingCity);
        }

        const string Tiers = "<Atingimentos><IframeP4PAtingimentos><PercentualDe>80</PercentualDe><PercentualAte>99</PercentualAte><Pontos>5</Pontos></IframeP4PAtingimentos>"
            + "<IframeP4PAtingimentos><PercentualDe>120</PercentualDe><PercentualAte>130</PercentualAte><Pontos>9</Pontos></IframeP4PAtingimentos></Atingimentos>";

        static IframeP4p Row(string contract, string type, int month, string icon = "fa fa-check")
        {
            return new IframeP4p
            {
                ContractId = contract, ContractNumber = "N" + contract, ContractType = type, MesIcone = icon, MesCalculado = 1,
                MesNome = month + "/2026", MesPrimeiroDia = new DateTime(2026, month, 1), MesVolumeMeta = 100, PontosPorPacote = 3,
                Atingimentos = type.StartsWith("P4P") ? null : Tiers,
                Topn = "<TopN><TopNGraph><Sku>SKU1</Sku><Meta>10</Meta><Realizado>5</Realizado></TopNGraph></TopN>"
            };
        }

        [Fact]
        public void ConvertFromJarvis_GroupsRowsIntoContractsWithTheirTiers()
        {
            var rows = new List<IframeP4p> { Row("B", "PforP20     ", 2), Row("A", "P4P         ", 2), Row("A", "P4P         ", 1, "fa fa-cogs"), Row("B", "PforP20     ", 1) };
            rows[3].MesCalculado = 0;

            var views = IframeP4pView.ConvertFromJarvis(rows);

            Assert.Equal(new[] { "A", "B" }, views.Select(v => v.ContractId));
            Assert.Equal(new[] { "1/2026", "2/2026" }, views[0].Meses.Select(m => m.MesNome));
            Assert.Null(views[0].ListaAtingimentos);
            Assert.Equal(new[] { 100m }, views[0].Meses[0].ListaAtingimentos.Select(t => t.PercentualDe));
            Assert.Equal(new[] { 80m, 40m }, views[1].ListaAtingimentos.Select(t => t.DiferencaPercentual));
            Assert.Equal(new[] { 80m, 100m, 120m }, views[1].Meses[0].ListaAtingimentos.Select(t => t.PercentualDe));
            Assert.Equal(80m, views[1].Meses[0].MesTargetNext);
            Assert.Equal("PforP20", views[1].Meses[0].ContractType);
            Assert.Equal("SKU1", views[1].Meses[0].ListaTopN.Single().Sku);
            Assert.Equal(50m, views[1].Meses[0].ListaTopN.Single().Percent);
            var escaped = Row("C", "P4P         ", 1);
            escaped.Topn = escaped.Topn.Replace("SKU1", "A&mp;amp;B");
            Assert.Equal("A&B", IframeP4pView.ConvertFromJarvis(new List<IframeP4p> { escaped }).Single().ListaTopN.Single().Sku);
            // A month not yet calculated is shown as partial.
            Assert.Equal("fa fa-cogs", views[1].Meses[0].MesIcone);
            Assert.NotNull(views[1].Meses[0].MesAviso);
            Assert.Null(views[1].Meses[1].MesAviso);

            var empty = IframeP4pView.ConvertFromJarvis(new List<IframeP4p>());
            Assert.Empty(empty.Single().Meses);
        }

        [Fact]
        public void AddMetaAtingimento_InsertsThe100TierWhereMissing()
        {
            var mes = new IframeP4pViewMes();
            var tiers = new List<IframeP4PAtingimentos>
            {
                new IframeP4PAtingimentos { PercentualDe = 80, Pontos = 5, Percentual = 1 },
                new IframeP4PAtingimentos { PercentualDe = 120, Pontos = 9, Percentual = 2 }
            };

            var result = mes.AddMetaAtingimento(100, 7, tiers);
            Assert.Equal(new[] { 80m, 100m, 120m }, result.Select(t => t.PercentualDe));
            Assert.Equal(new[] { 80m, 20m, 20m }, result.Select(t => t.DiferencaPercentual));
            Assert.Equal(5m, result[1].Pontos);

            var appended = mes.AddMetaAtingimento(100, 7, tiers.Take(1).ToList());
            Assert.Equal(new[] { 80m, 100m }, appended.Select(t => t.PercentualDe));
            Assert.Equal(7m, appended[1].Pontos);

            Assert.Equal(100m, mes.AddMetaAtingimento(100, 7, null).Single().DiferencaPercentual);
        }

        [Fact]
        public void NextTargets_SkipsReachedTiers()
        {
            var tiers = new List<IframeP4PAtingimentos>
            {
                new IframeP4PAtingimentos { PercentualDe = 80, PercentualAte = 99 },
                new IframeP4PAtingimentos { PercentualDe = 100, PercentualAte = 119 },
                new IframeP4PAtingimentos { PercentualDe = 120, PercentualAte = 130 }
            };

            Assert.Equal(new[] { 15, 20 }, new IframeP4pViewMes().NextTargets(85, tiers));
            Assert.Equal(new[] { 80, 20, 20 }, new IframeP4pViewMes().NextTargets(0, tiers));
            Assert.Empty(new IframeP4pViewMes().NextTargets(125, tiers));
            Assert.Equal(18m, new IframeP4pViewMes().CalcPacotes(35, 50));
        }

        [Fact]
        public void CorBarra_FollowsTypeStatusAndPercent()
        {
            Func<string, decimal, int?, string> cor = (type, percent, status) => new IframeP4pViewMes
            {
                ContractType = type, MesPercentRealizado = percent, MesStatus = status, MesTargetNext = 100,
                ListaAtingimentos = new List<IframeP4PAtingimentos> { new IframeP4PAtingimentos { PercentualDe = 80 } }
            }.CorBarra;

            Assert.Equal("progress-bar-green", cor("PforPCstore", 10, 0));
            Assert.Equal("progress-bar-red", cor("P4P", 99, 2));
            Assert.Equal("progress-bar-green", cor("P4P", 100, 2));
            Assert.Equal("progress-bar-warning", cor("PforP20", 10, 1));
            Assert.Equal("progress-bar-green", cor("PforP20", 101, null));
            Assert.Equal("progress-bar-warning", cor("PforP20", 90, null));
            Assert.Equal("progress-bar-red", cor("PforP20", 50, null));
        }

        [Fact]
        public void CheckLayoutType_ChoosesBalloonOrTiers()
        {
            var mes = new IframeP4pViewMes { MesVolumeMeta = 10, ListaAtingimentos = new List<IframeP4PAtingimentos> { new IframeP4PAtingimentos { PercentualDe = 1 }, new IframeP4PAtingimentos { PercentualDe = 100 } } };
            Func<string, int> layout = type => IframeP4pView.CheckLayoutType(new IframeP4pView { ContractType = type }, mes);

            Assert.Equal(1, layout("P4P         "));
            Assert.Equal(2, layout("PforP20     "));
            Assert.Equal(1, layout("PforP20"));
            Assert.Equal(1, layout("PforPCstore"));
            mes.ListaAtingimentos.Add(new IframeP4PAtingimentos { PercentualDe = 120 });
            Assert.Equal(2, layout("PforPCstore"));
            Assert.Equal(2, layout("PforPCstore "));
            mes.MesVolumeMeta = 0;
            Assert.Equal(1, layout("PforPCstore"));
        }

        [Fact]
        public void P4PContratosMes_SplitsTheBarAtTheScoringPoint()
        {
            var mes = new P4PContratos.P4PContratosMes { VolumeReal = 110, VolumeMeta = 101, NextTargetPos = 60 };

            Assert.Equal(new[] { 60, 40, 0 }, new[] { mes.RealizadoPercentGrafico, mes.RealizadoPercentGrafico2, mes.PercentGraficoBlank });
        }

        [Fact]
        public void Desafio_PercentAndBonusChoicesFromXml()
        {
            var desafio = new DMDigital_DesafiosClientes
            {
                AllTiposBonficacao = "<TiposBonficacao><TipoBonficacao><Codigo>2</Codigo><Descricao>Produto</Descricao><isDefault>true</isDefault></TipoBonficacao></TiposBonficacao>",
                AllProdutosBonficaveis = "<ProdutosBonificaveis><ProdutoBonificavel><Produto>Cerveja 600</Produto></ProdutoBonificavel></ProdutosBonificaveis>"
            };

            Assert.Equal(100m, desafio.ReturnPercent(10, 12));
            Assert.Equal(34m, desafio.ReturnPercent(3, 1));
            Assert.Equal(0m, desafio.ReturnPercent(0, 0));
            Assert.Equal(2, desafio.lstAllBonificacao.Single().Codigo);
            Assert.True(desafio.lstAllBonificacao.Single().isDefault);
            Assert.Equal("Cerveja 600", desafio.lstAllProdutosBonficaveis.Single().Produto);
            Assert.Empty(new DMDigital_DesafiosClientes().lstAllBonificacao);
        }
    }
}
