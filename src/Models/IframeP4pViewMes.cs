/*
 * One month of a contract as shown in the frame, built per row by IframeP4pView.ConvertFromJarvis.
 * On each read, CorBarra and RealizadoPercent derive the bar color and chart marks from the
 * month's percent, status, type and bands. AddMetaAtingimento rebuilds a band list so that it
 * contains a band at exactly 100, and ConvertFromJarvis stores its result here. CalcPacotes and
 * NextTargets are standalone helpers over goals and bands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace IframeMidetec.Models
{
    public class IframeP4pViewMes
    {
        public long IframeP4pID { get; set; }

        public string ContractNumber { get; set; }

        public string ContractId { get; set; }

        public string ContractType { get; set; }

        public long MesID { get; set; }

        public string MesNome { get; set; }

        public DateTime MesPrimeiroDia { get; set; }

        public decimal MesVolumeReal { get; set; }

        public decimal MesVolumeMeta { get; set; }

        public decimal MesTargetNext { get; set; }

        public string MesTargetNextMensagem { get; set; }

        public decimal MesPercentRealizado { get; set; }

        /// <summary>
        /// último valor utilizado para o cálculo dos pactos, armadazenado no firebird, para criar um grafico com 130 como limite
        /// basta usar essa propriedade, caso a propriedade ContractType trim()=="P4P" ou trim()=="PforPCstore"
        /// </summary>
        public int MesPercentRealizadoGrafico { get; set; }

        public int MesMetaAtingida { get; set; }

        public string MesIcone { get; set; }

        public string MesIconeCor { get; set; }

        public string MesMensagem { get; set; }

        public string MesComentario { get; set; }

        public int? MesStatus { get; set; }

        public decimal MesPontosPorAtingimento { get; set; }

        public decimal MesPontos { get; set; }

        public bool MesShow { get; set; }

        public int MesCalculado { get; set; }

        public string MesAviso { get; set; }

        public string ComplianceVisibilidade { get; set; }
        public string ComplianceDisplay { get; set; }
        public string ComplianceSlot { get; set; }
        /// <summary>
        /// ConvertFromJarvis replaces this with the list from AddMetaAtingimento, which is never
        /// null.
        /// </summary>
        public List<IframeP4PAtingimentos> ListaAtingimentos { get; set; } = new List<IframeP4PAtingimentos>();

        /// <summary>
        /// Lista de topN do contrato
        /// </summary>
        public List<TopNGraph> ListaTopN { get; set; } = new List<TopNGraph>();

        public DateTime MesLastUpdate { get; set; }

        public decimal PontosPorPacote { get; set; }

        /// <summary>
        /// Checks run in order and the first match wins. PforPCstore is always green, and P4P under
        /// 100 percent is red whatever its status. MesStatus 0, 1 and 2 map to red, warning and
        /// green; only with another or no status do the percent rules apply. Example: no status, 90
        /// percent and a first band at 80 give warning; 90 percent with no bands and MesTargetNext
        /// 95 gives red.
        /// </summary>
        public string CorBarra
        {
            get
            {
                if (ContractType.ToLower() == ("PforPCstore").ToLower())
                {
                    return "progress-bar-green";
                }
                else if (ContractType.Trim().ToLower() == ("P4P").ToLower() && MesPercentRealizado < 100)
                {
                    return "progress-bar-red";
                }
                else if (MesStatus != null && MesStatus == 0)
                {
                    return "progress-bar-red";
                }
                else if (MesStatus != null && MesStatus == 1)
                {
                    return "progress-bar-warning";
                }
                else if (MesStatus != null && MesStatus == 2)
                {
                    return "progress-bar-green";
                }
                else if (MesPercentRealizado > 100)
                {
                    return "progress-bar-green";
                }
                else if (ListaAtingimentos != null && ListaAtingimentos.Any() && MesPercentRealizado > ListaAtingimentos.First().PercentualDe)
                {
                    return "progress-bar-warning";
                }
                else if (MesPercentRealizado > MesTargetNext)
                {
                    return "progress-bar-warning";
                }
                else
                {
                    return "progress-bar-red";
                }
            }
        }

        /// <summary>
        /// P4P and PforPCstore give one mark, the stored graph value. Other types give each band's
        /// lower bound, rounded by Convert.ToInt32 with ties to even, so 80.5 becomes 80.
        /// ListaAtingimentos must not be null for those types.
        /// </summary>
        public List<int> RealizadoPercent
        {
            get
            {
                var toRetornar = new List<int>();

                if (ContractType.Trim().ToLower() == ("P4P").ToLower() || ContractType.Trim().ToLower() == ("PforPCstore").ToLower())
                {
                    toRetornar.Add(this.MesPercentRealizadoGrafico);
                }
                else
                {
                    foreach (var item in this.ListaAtingimentos)
                    {
                        toRetornar.Add(Convert.ToInt32(item.PercentualDe));
                    }
                }

                toRetornar = toRetornar.OrderBy(x => x).ToList();

                return toRetornar;
            }
        }

        /// <summary>
        /// Rounds any fraction up: meta 33 at 50 percent is 16.5, giving 17; meta 250 at 30 percent
        /// gives 75.
        /// </summary>
        public decimal CalcPacotes(decimal meta, decimal percent)
        {
            return Math.Ceiling((meta * percent) / 100);
        }

        /// <summary>
        /// Returns the step from the current value to each band above it, then between those bands,
        /// assuming bands in ascending order. Bands lying at or below PercentGrafico, and the band
        /// containing it, are skipped. Example: 85.2 with bands 80-99, 100-119 and 120-999 starts
        /// from 86, skips the first band, then gives 14 and 20.
        /// </summary>
        public List<int> NextTargets(decimal PercentGrafico, List<IframeP4PAtingimentos> Atingimentos)
        {
            var toReturn = new List<int>();

            var temp = Convert.ToInt32(Math.Ceiling(PercentGrafico));
            foreach (var item in Atingimentos)
            {
                if (item.PercentualAte <= PercentGrafico)
                    continue;

                if (item.PercentualDe <= PercentGrafico && item.PercentualAte >= PercentGrafico)
                    continue;

                toReturn.Add(Convert.ToInt32(item.PercentualDe) - temp);
                temp = Convert.ToInt32(item.PercentualDe);
            }

            return toReturn;
        }

        /// <summary>
        /// Copies each band into a new object and makes sure one band has PercentualDe exactly 100;
        /// bands are assumed sorted ascending. DiferencaPercentual is recomputed as the gap from
        /// the previous band's lower bound. Null or empty input yields one band at 100 with gap 100
        /// and Pontos set to pontosPorPacote.
        /// </summary>
        public List<IframeP4PAtingimentos> AddMetaAtingimento(decimal meta, decimal pontosPorPacote, List<IframeP4PAtingimentos> Atingimentos)
        {
            if (Atingimentos == null)
            {
                Atingimentos = new List<IframeP4PAtingimentos>();
            }

            var toRetornar = new List<IframeP4PAtingimentos>();

            bool temMeta100 = false;

            var lastPercentual = 0.0m;
            var lastDiferenca = 0.0m;
            var lastPontos = 0.0m;

            foreach (var item in Atingimentos)
            {
                if (temMeta100 == false && item.PercentualDe == 100)
                {
                    temMeta100 = true;
                }

                // When the first band above 100 comes before any band at 100, a band at 100 is
                // inserted ahead of it. It copies the previous band's Percentual and Pontos and
                // this band's IDs. Lower bounds 80, 120 give 80 (gap 80), 100 (gap 20), 120 (gap
                // 20).
                if (temMeta100 == false && item.PercentualDe > 100)
                {
                    var temp1 = new IframeP4PAtingimentos();
                    temp1.ContratoInfoAtingimentoID = item.ContratoInfoAtingimentoID;
                    temp1.ContratoInfoID = item.ContratoInfoID;
                    temp1.PercentualDe = 100;
                    temp1.PercentualAte = 100;
                    temp1.Percentual = lastPercentual;
                    temp1.Pontos = lastPontos;
                    temp1.DiferencaPercentual = 100 - lastDiferenca;

                    toRetornar.Add(temp1);

                    // The next band's gap is measured from the inserted 100 band.
                    lastDiferenca = 100;
                    temMeta100 = true;
                }

                var temp = new IframeP4PAtingimentos();
                temp.ContratoInfoAtingimentoID = item.ContratoInfoAtingimentoID;
                temp.ContratoInfoID = item.ContratoInfoID;
                temp.PercentualDe = item.PercentualDe;
                temp.PercentualAte = item.PercentualAte;
                temp.Percentual = item.Percentual;
                temp.Pontos = item.Pontos;
                temp.DiferencaPercentual = item.PercentualDe - lastDiferenca;
                toRetornar.Add(temp);

                lastPercentual = item.Percentual;
                lastDiferenca = item.PercentualDe;
                lastPontos = item.Pontos;
            }

            // No band reached 100, so one is appended with zero IDs, the last band's Percentual,
            // and the contract's points per package rather than the last band's Pontos.
            if (temMeta100 == false)
            {
                toRetornar.Add(new IframeP4PAtingimentos()
                {
                    ContratoInfoAtingimentoID = 0,
                    ContratoInfoID = 0,
                    PercentualDe = 100,
                    PercentualAte = 100,
                    Percentual = lastPercentual,
                    Pontos = pontosPorPacote,
                    DiferencaPercentual = 100 - lastDiferenca
                });
            }

            return toRetornar;
        }
    }
}
