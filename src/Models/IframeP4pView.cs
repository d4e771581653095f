/*
 * Turns flat monthly rows, several per contract, into one view per contract. Each view holds
 * contract-level fields, parsed achievement bands, TopN entries and a list of month entries.
 * ConvertFromJarvis sorts the rows, opens a new view whenever ContractId changes, fills it from
 * the group's first row, and refreshes the header from any row whose icon contains fa-cogs. Each
 * row becomes a month entry whose band list is rebuilt by AddMetaAtingimento. CheckLayoutType and
 * GetGraficPosition are read-side helpers: one maps a contract and month to a layout code, the
 * other maps a percent to a position on a 130-based scale.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml.Serialization;

namespace IframeMidetec.Models
{
    public class IframeP4pView
    {
        /// <summary>
        /// Percent that fills the whole chart; GetGraficPosition divides by it.
        /// </summary>
        public const int MaxPercentGrafico = 130;

        // Made once: a serializer built with a root attribute is not cached by the framework.
        private static readonly XmlSerializer AtingimentosSerializer = new XmlSerializer(typeof(List<IframeP4PAtingimentos>), new XmlRootAttribute("Atingimentos"));
        private static readonly XmlSerializer TopNSerializer = new XmlSerializer(typeof(List<TopNGraph>), new XmlRootAttribute("TopN"));

        public long ContractInfoId { get; set; }

        public string ContractType { get; set; }

        public string ContractNumber { get; set; }

        public string ContractId { get; set; }

        public string ContractCodigoSap { get; set; }

        public string ContractAccountId { get; set; }

        public string ContractContactId { get; set; }

        public string ContractNomeCliente { get; set; }

        public decimal ContractVolumeRealizado { get; set; }

        public decimal ContractVolumeRealizadoSemestre { get; set; }

        public decimal ContractVolumeRealizadoMlbSem { get; set; }

        public decimal ContractMetaTotal { get; set; }

        public decimal ContractMetaSemestre { get; set; }

        public decimal ContractMeta1Semestre { get; set; }

        public decimal ContractMetaMlb { get; set; }

        public decimal ContractMetaMlbSem { get; set; }

        public decimal ContractRealizadoPercent { get; set; }

        public int ContractRealizadoPercentGrafico { get; set; }

        public decimal ContractTarget { get; set; }

        public int ContractTargetGrafico { get; set; }

        public string ContractStatus { get; set; }

        public DateTime ContractInicioVigencia { get; set; }

        public DateTime ContractFimVigencia { get; set; }

        public decimal ContractAntecipacao { get; set; }

        public decimal ContractAntecipacaoBonus { get; set; }

        public decimal PontosPorPacote { get; set; }

        public int QtdMesesNaoAtingiuMeta { get; set; }

        public int QtdMesesAtingiuMeta { get; set; }

        public int MesesCancelamento { get; set; }

        public string Atingimentos { get; set; }

        /// <summary>
        /// Filled by ConvertFromJarvis in the order of the sorted rows, one entry per row of this
        /// contract.
        /// </summary>
        public List<IframeP4pViewMes> Meses { get; set; } = new List<IframeP4pViewMes>();

        /// <summary>
        /// Set to null by ConvertFromJarvis for contract types starting with P4P in any case;
        /// otherwise holds the parsed bands with DiferencaPercentual filled.
        /// </summary>
        public List<IframeP4PAtingimentos> ListaAtingimentos { get; set; } = new List<IframeP4PAtingimentos>();

        /// <summary>
        /// Lista de topN do contrato
        /// </summary>
        public List<TopNGraph> ListaTopN { get; set; } = new List<TopNGraph>();

        /// <summary>
        /// Para excluir da exibição no segundo nível de filtro
        /// </summary>
        public bool IsDeleted { get; set; }

        /// <summary>
        /// Taken from the group's first row, or from a later row of the same group when that one is
        /// empty.
        /// </summary>
        public string Label { get; set; }

        /// <summary>
        /// Calcula a posição no círculo peito a partir do percenutal original
        /// </summary>
        /// <param name="percent"></param>
        /// <returns></returns>
        public int GetGraficPosition(int percent)
        {
            // Scales percent to 0..100 of MaxPercentGrafico and rounds: 65 gives 50, 130 gives
            // 100, and 200 gives 154, which the check below caps at 100. Negative input is not
            // clamped.
            int toRetornar = Convert.ToInt32(Math.Round((Convert.ToDecimal(percent) / Convert.ToDecimal(MaxPercentGrafico)) * 100, 0));

            if (toRetornar > 100)
            {
                toRetornar = 100;
            }

            return toRetornar;
        }

        /// <summary>
        /// Returns null for null input. An empty list yields a list with one blank view, because
        /// the last view is always appended. Rows of one contract must be adjacent after sorting by
        /// ContractNumber, since any change in ContractId starts a new view; one ContractId
        /// appearing in two separate runs gives two views. Exceptions from XML parsing propagate to
        /// the caller.
        /// </summary>
        public static List<IframeP4pView> ConvertFromJarvis(List<IframeP4p> from)
        {
            if (from == null)
            {
                return null;
            }

            // Becomes true once any row carries a fa-cogs icon and is not reset between contracts.
            // The fallback after the loop therefore runs only when no row of any contract had that
            // icon.
            var temMeta = false;

            var toRetornar = new List<IframeP4pView>();
            // Sorting puts each contract's months in date order, so Meses and the last row used
            // after the loop follow that order.
            from = from.OrderBy(x => x.ContractNumber).ThenBy(x => x.MesPrimeiroDia).ToList();

            // Starts empty so the first row opens a view without appending the blank placeholder.
            // A group is appended only when the next one starts and its ContractId is not null or
            // empty; the final group is appended after the loop.
            string tempId = "";

            IframeP4pView objeto = new IframeP4pView();

            foreach (var line in from)
            {
                // On rows after a contract's first one, fills a missing Label from a later row; on
                // a group's first row the assignment below overwrites it anyway.
                if (string.IsNullOrEmpty(objeto.Label) && !string.IsNullOrEmpty(line.Label))
                {
                    objeto.Label = line.Label;
                }

                // A ContractId change closes the previous view and starts a new one seeded from
                // this row.
                if (tempId != line.ContractId)
                {
                    if (!string.IsNullOrEmpty(tempId))
                    {
                        toRetornar.Add(objeto);
                    }

                    tempId = line.ContractId;
                    objeto = new IframeP4pView();

                    objeto.ContractInfoId = line.ContractInfoId;
                    objeto.ContractType = line.ContractType;
                    objeto.ContractNumber = line.ContractNumber;
                    objeto.ContractId = line.ContractId;
                    objeto.ContractCodigoSap = line.ContractCodigoSap;
                    objeto.ContractAccountId = line.ContractAccountId;
                    objeto.ContractContactId = line.ContractContactId;
                    objeto.ContractNomeCliente = line.ContractNomeCliente;
                    objeto.Atingimentos = line.Atingimentos;

                    objeto.ContractStatus = line.ContractStatus;
                    objeto.ContractVolumeRealizado = line.ContractVolumeRealizado;
                    objeto.ContractVolumeRealizadoSemestre = line.ContractVolumeRealizadoSemestre;
                    objeto.ContractVolumeRealizadoMlbSem = line.ContractVolumeRealizadoMlbSem;
                    objeto.ContractMetaTotal = line.ContractMetaTotal;
                    objeto.ContractMetaSemestre = line.ContractMetaSemestre;
                    objeto.ContractMeta1Semestre = line.ContractMeta1Semestre;
                    objeto.ContractMetaMlb = line.ContractMetaMlb;
                    objeto.ContractMetaMlbSem = line.ContractMetaMlbSem;
                    objeto.ContractRealizadoPercent = line.ContractRealizadoPercent;
                    objeto.ContractTarget = line.ContractTarget;
                    objeto.ContractAntecipacao = line.ContractAntecipacao;
                    objeto.ContractAntecipacaoBonus = line.ContractAntecipacaoBonus;
                    objeto.PontosPorPacote = line.PontosPorPacote;
                    objeto.ContractRealizadoPercentGrafico = line.ContractRealizadoPercentGrafico;
                    objeto.ContractTargetGrafico = line.ContractTargetGrafico;
                    objeto.QtdMesesNaoAtingiuMeta = line.QtdMesesNaoAtingiuMeta;
                    objeto.QtdMesesAtingiuMeta = line.QtdMesesAtingiuMeta;
                    objeto.MesesCancelamento = line.MesesCancelamento;
                    objeto.IsDeleted = line.IsDeleted;
                    objeto.ContractInicioVigencia = line.ContractInicioVigencia;
                    objeto.ContractFimVigencia = line.ContractFimVigencia;
                    objeto.Label = line.Label;

                    // 'P4P'.ToLower() is 'p4p', so any type starting with p4p in any case gets no
                    // bands; every other type must carry band XML.
                    if (objeto.ContractType.ToLower().StartsWith("P4P".ToLower()))
                    {
                        objeto.ListaAtingimentos = null;
                    }
                    else
                    {
                        // line.Atingimentos must be an XML list under the root Atingimentos; a
                        // null or malformed value throws out of this method.
                        StringReader rdr = new StringReader(line.Atingimentos);
                        var atingimentos = (List<IframeP4PAtingimentos>)AtingimentosSerializer.Deserialize(rdr);

                        // DiferencaPercentual is each band's lower bound minus the previous one's:
                        // lower bounds 80, 100, 120 give 80, 20, 20.
                        decimal temp = 0;
                        foreach (var item in atingimentos)
                        {
                            temp = item.PercentualDe - temp;
                            item.DiferencaPercentual = temp;

                            temp = item.PercentualDe;
                        }

                        objeto.ListaAtingimentos = atingimentos;
                    }
                }

                // Every row of the group that has TopN XML replaces ListaTopN. Each month keeps
                // the list current when it was built, so earlier months can hold an older list.
                if (!string.IsNullOrEmpty(line.Topn))
                {
                    // The &mp; sequence is turned into & before the text reaches the XML parser.
                    line.Topn = line.Topn.Replace("&mp;", "&");
                    StringReader rdr = new StringReader(line.Topn);
                    var topN = (List<TopNGraph>)TopNSerializer.Deserialize(rdr);

                    objeto.ListaTopN = topN;
                }

                // A fa-cogs row refreshes the header and bands from itself, overriding values
                // taken from the group's first row; Label is not copied here. MesIcone must not be
                // null, since Contains is called on it.
                if (line.MesIcone.Contains("fa-cogs"))
                {
                    //necessário carregar algumas informações a mais aqui, pois o primeiro registro é o cogs.

                    objeto.ContractInfoId = line.ContractInfoId;
                    objeto.ContractType = line.ContractType;
                    objeto.ContractNumber = line.ContractNumber;
                    objeto.ContractId = line.ContractId;
                    objeto.ContractCodigoSap = line.ContractCodigoSap;
                    objeto.ContractAccountId = line.ContractAccountId;
                    objeto.ContractContactId = line.ContractContactId;
                    objeto.ContractNomeCliente = line.ContractNomeCliente;
                    objeto.Atingimentos = line.Atingimentos;

                    objeto.ContractStatus = line.ContractStatus;
                    objeto.ContractVolumeRealizado = line.ContractVolumeRealizado;
                    objeto.ContractVolumeRealizadoSemestre = line.ContractVolumeRealizadoSemestre;
                    objeto.ContractVolumeRealizadoMlbSem = line.ContractVolumeRealizadoMlbSem;
                    objeto.ContractMetaTotal = line.ContractMetaTotal;
                    objeto.ContractMetaSemestre = line.ContractMetaSemestre;
                    objeto.ContractMeta1Semestre = line.ContractMeta1Semestre;
                    objeto.ContractMetaMlb = line.ContractMetaMlb;
                    objeto.ContractMetaMlbSem = line.ContractMetaMlbSem;
                    objeto.ContractRealizadoPercent = line.ContractRealizadoPercent;
                    objeto.ContractTarget = line.ContractTarget;
                    objeto.ContractAntecipacao = line.ContractAntecipacao;
                    objeto.ContractAntecipacaoBonus = line.ContractAntecipacaoBonus;
                    objeto.PontosPorPacote = line.PontosPorPacote;
                    objeto.ContractRealizadoPercentGrafico = line.ContractRealizadoPercentGrafico;
                    objeto.ContractTargetGrafico = line.ContractTargetGrafico;
                    objeto.QtdMesesNaoAtingiuMeta = line.QtdMesesNaoAtingiuMeta;
                    objeto.QtdMesesAtingiuMeta = line.QtdMesesAtingiuMeta;
                    objeto.MesesCancelamento = line.MesesCancelamento;
                    objeto.IsDeleted = line.IsDeleted;
                    objeto.ContractInicioVigencia = line.ContractInicioVigencia;
                    objeto.ContractFimVigencia = line.ContractFimVigencia;
                    if (objeto.ContractType.ToLower().StartsWith("P4P".ToLower()))
                    {
                        objeto.ListaAtingimentos = null;
                    }
                    else
                    {
                        StringReader rdr = new StringReader(line.Atingimentos);
                        var atingimentos = (List<IframeP4PAtingimentos>)AtingimentosSerializer.Deserialize(rdr);

                        decimal temp = 0;
                        foreach (var item in atingimentos)
                        {
                            temp = item.PercentualDe - temp;
                            item.DiferencaPercentual = temp;

                            temp = item.PercentualDe;
                        }

                        objeto.ListaAtingimentos = atingimentos;
                    }

                    // Marks that at least one header was refreshed from a fa-cogs row, which
                    // disables the fallback after the loop.
                    temMeta = true;
                }

                var tempM = new IframeP4pViewMes();
                tempM.IframeP4pID = line.IframeP4pID;
                // The type is trimmed on the month so CorBarra's untrimmed PforPCstore comparison
                // can match a padded value.
                tempM.ContractType = objeto.ContractType.Trim();
                tempM.ContractNumber = objeto.ContractNumber;
                tempM.ContractId = objeto.ContractId;
                // Briefly shares the view's bands; AddMetaAtingimento below replaces this with a
                // new list of new band objects, so the view's bands stay unchanged.
                tempM.ListaAtingimentos = objeto.ListaAtingimentos;
                tempM.MesComentario = line.MesComentario;
                tempM.MesIcone = line.MesIcone;
                tempM.MesIconeCor = line.MesIconeCor;
                tempM.MesID = line.MesID;
                tempM.MesLastUpdate = line.MesLastUpdate;
                tempM.MesMensagem = line.MesMensagem;
                tempM.MesMetaAtingida = line.MesMetaAtingida;
                tempM.MesNome = line.MesNome;
                tempM.MesPercentRealizado = line.MesPercentRealizado;
                tempM.MesPercentRealizadoGrafico = line.MesPercentRealizadoGrafico;
                tempM.MesPontos = line.MesPontos;
                tempM.MesPontosPorAtingimento = line.MesPontosPorAtingimento;
                tempM.MesPrimeiroDia = line.MesPrimeiroDia;
                tempM.MesCalculado = line.MesCalculado;
                tempM.MesShow = line.MesShow;
                tempM.MesStatus = line.MesStatus;

                if (objeto.ContractType.ToLower().StartsWith("Pfor".ToLower()))
                {
                    tempM.MesTargetNext = objeto.ListaAtingimentos.Any() ? objeto.ListaAtingimentos.First().PercentualDe : 0;
                }

                tempM.MesTargetNextMensagem = line.MesTargetNextMensagem;
                tempM.MesVolumeMeta = line.MesVolumeMeta;
                tempM.MesVolumeReal = line.MesVolumeReal;
                tempM.ComplianceDisplay = line.MesComplianceDisplay;
                tempM.ComplianceSlot = line.MesComplianceSlot;
                tempM.ComplianceVisibilidade = line.MesComplianceVisibilidade;
                tempM.PontosPorPacote = line.PontosPorPacote;
                tempM.ListaTopN = objeto.ListaTopN;
                // Adds a band at exactly 100 if none exists; for P4P types (null bands) the result
                // is that single band, carrying the contract's PontosPorPacote.
                tempM.ListaAtingimentos = tempM.AddMetaAtingimento(tempM.MesVolumeMeta, objeto.PontosPorPacote, tempM.ListaAtingimentos);

                // AddMetaAtingimento always returns at least one band, so this always runs and
                // sets the next target to the first band's lower bound, which is 100 for P4P
                // types.
                if (tempM.ListaAtingimentos != null && tempM.ListaAtingimentos.Any())
                {
                    tempM.MesTargetNext = tempM.ListaAtingimentos.First().PercentualDe;
                }

                // A month not yet calculated gets the cogs icon, orange color and a partial-result
                // warning, unless its icon already marks an exclamation, calendar or cogs state.
                if (tempM.MesCalculado == 0 && !tempM.MesIcone.Contains("exclamation") && !tempM.MesIcone.Contains("fa-calendar") && !tempM.MesIcone.Contains("fa-cogs"))
                {
                    tempM.MesIcone = "fa fa-cogs";
                    tempM.MesIconeCor = "text-orange";
                    tempM.MesAviso = "Este é um resultado parcial e pode sofrer ajustes até o processamento final de seus dados de volume.";
                }

                // Empty compliance fields default to SIM, one check per field.
                if (string.IsNullOrEmpty(tempM.ComplianceDisplay))
                {
                    tempM.ComplianceDisplay = "SIM";
                }

                if (string.IsNullOrEmpty(tempM.ComplianceSlot))
                {
                    tempM.ComplianceSlot = "SIM";
                }

                if (string.IsNullOrEmpty(tempM.ComplianceVisibilidade))
                {
                    tempM.ComplianceVisibilidade = "SIM";
                }

                objeto.Meses.Add(tempM);
            }

            // When no fa-cogs row was seen, the last view's header and bands are refreshed from
            // the last sorted row, which is the latest month of the last contract.
            if (!temMeta && from.Any())
            {
                var line = from.Last();

                objeto.ContractInfoId = line.ContractInfoId;
                objeto.ContractType = line.ContractType;
                objeto.ContractNumber = line.ContractNumber;
                objeto.ContractId = line.ContractId;
                objeto.ContractCodigoSap = line.ContractCodigoSap;
                objeto.ContractAccountId = line.ContractAccountId;
                objeto.ContractContactId = line.ContractContactId;
                objeto.ContractNomeCliente = line.ContractNomeCliente;
                objeto.Atingimentos = line.Atingimentos;

                objeto.ContractStatus = line.ContractStatus;
                objeto.ContractVolumeRealizado = line.ContractVolumeRealizado;
                objeto.ContractVolumeRealizadoSemestre = line.ContractVolumeRealizadoSemestre;
                objeto.ContractVolumeRealizadoMlbSem = line.ContractVolumeRealizadoMlbSem;
                objeto.ContractMetaTotal = line.ContractMetaTotal;
                objeto.ContractMetaSemestre = line.ContractMetaSemestre;
                objeto.ContractMeta1Semestre = line.ContractMeta1Semestre;
                objeto.ContractMetaMlb = line.ContractMetaMlb;
                objeto.ContractMetaMlbSem = line.ContractMetaMlbSem;
                objeto.ContractRealizadoPercent = line.ContractRealizadoPercent;
                objeto.ContractTarget = line.ContractTarget;
                objeto.ContractAntecipacao = line.ContractAntecipacao;
                objeto.ContractAntecipacaoBonus = line.ContractAntecipacaoBonus;
                objeto.PontosPorPacote = line.PontosPorPacote;
                objeto.ContractRealizadoPercentGrafico = line.ContractRealizadoPercentGrafico;
                objeto.ContractTargetGrafico = line.ContractTargetGrafico;
                objeto.QtdMesesNaoAtingiuMeta = line.QtdMesesNaoAtingiuMeta;
                objeto.QtdMesesAtingiuMeta = line.QtdMesesAtingiuMeta;
                objeto.MesesCancelamento = line.MesesCancelamento;
                objeto.IsDeleted = line.IsDeleted;
                objeto.ContractInicioVigencia = line.ContractInicioVigencia;
                objeto.ContractFimVigencia = line.ContractFimVigencia;
                if (objeto.ContractType.ToLower().StartsWith("P4P".ToLower()))
                {
                    objeto.ListaAtingimentos = null;
                }
                else
                {
                    StringReader rdr = new StringReader(line.Atingimentos);
                    var atingimentos = (List<IframeP4PAtingimentos>)AtingimentosSerializer.Deserialize(rdr);

                    decimal temp = 0;
                    foreach (var item in atingimentos)
                    {
                        temp = item.PercentualDe - temp;
                        item.DiferencaPercentual = temp;

                        temp = item.PercentualDe;
                    }

                    objeto.ListaAtingimentos = atingimentos;
                }
            }

            // The last group, or the blank placeholder for empty input, is appended here, since
            // the loop only appends on a contract change.
            toRetornar.Add(objeto);

            return toRetornar;
        }

        //calcula qual tipos de representação desses atingimentos o mesmo deve utilizar
        public static int CheckLayoutType(IframeP4pView contrato, IframeP4pViewMes mes)
        {
            // Returns 1 (one balloon) or 2 (triangles); any type matching no branch gets 1. Both
            // padded literals are 12 characters long, so only values padded to that width hit the
            // first two branches; a trimmed P4P still gets 1 from this default.
            int ToRetornar = 1;

            // Lowercased; P4P and PforP20 are compared with their padding, PforPCstore trimmed.
            if (contrato.ContractType.ToLower() == ("P4P         ").ToLower())
            {
                ToRetornar = 1; //layout de 1 balao
            }
            else if (contrato.ContractType.ToLower() == ("PforP20     ").ToLower())
            {
                ToRetornar = 2; //layout de triangulos
            }
            else if (contrato.ContractType.Trim().ToLower() == ("PforPCstore").ToLower())
            {
                // PforPCstore uses one balloon when the monthly goal is zero, when there is a
                // single band, or when there are exactly two bands and the first lower bound is 1;
                // any other band list uses triangles. Bands [80, 100, 120] give 2; [1, 100] gives
                // 1. ListaAtingimentos must not be null. With a non-zero goal and no bands,
                // First() throws; month entries built by ConvertFromJarvis always have at least
                // one band.
                if (mes.MesVolumeMeta == 0)
                {
                    ToRetornar = 1;
                }
                else if (mes.ListaAtingimentos.Count() == 1)
                {
                    ToRetornar = 1; //layout de 1 balao
                }
                else if (mes.ListaAtingimentos.First().PercentualDe == 1 && mes.ListaAtingimentos.Count() == 2)
                {
                    ToRetornar = 1; //layout de 1 balao
                }
                else
                {
                    ToRetornar = 2; //layout de triangulos
                }
            }


            return ToRetornar;
        }
    }
}
