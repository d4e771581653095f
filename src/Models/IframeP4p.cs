using System;

namespace IframeMidetec.Models
{
    /// <summary>
    /// One flat row per contract and month; contract fields repeat on every row and
    /// ConvertFromJarvis groups the rows by ContractId.
    /// </summary>
    public class IframeP4p
    {
        public long IframeP4pID { get; set; }

        public long MesID { get; set; }

        public string MesNome { get; set; }

        /// <summary>
        /// Sort key within a contract, so the months appear in date order.
        /// </summary>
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

        /// <summary>
        /// Searched for "fa-cogs", "exclamation" and "fa-calendar"; it must not be null for rows
        /// passed to ConvertFromJarvis.
        /// </summary>
        public string MesIcone { get; set; }

        public string MesIconeCor { get; set; }

        public string MesMensagem { get; set; }

        public string MesComentario { get; set; }

        public int? MesStatus { get; set; }

        public decimal MesPontosPorAtingimento { get; set; }

        public decimal MesPontos { get; set; }

        public bool MesShow { get; set; }

        /// <summary>
        /// Zero marks the month as not yet calculated, which is then shown as a partial result
        /// unless the icon already says otherwise.
        /// </summary>
        public int MesCalculado { get; set; }

        public string MesComplianceDisplay { get; set; }
        public string MesComplianceSlot { get; set; }
        public string MesComplianceVisibilidade { get; set; }
        public DateTime MesLastUpdate { get; set; }

        public long ContractInfoId { get; set; }

        /// <summary>
        /// Tested by prefix for "P4P" and "Pfor", and for the layout by exact value including
        /// trailing spaces; it must not be null.
        /// </summary>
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

        /// <summary>
        /// último valor utilizado para o cálculo dos pactos, armadazenado no firebird, para criar um grafico com 130 como limite
        /// basta usar essa propriedade, caso a propriedade ContractType trim()=="P4P" ou trim()=="PforPCstore"
        /// </summary>
        public int ContractRealizadoPercentGrafico { get; set; }

        public decimal ContractTarget { get; set; }

        /// <summary>
        /// último valor utilizado para o cálculo dos pactos, armadazenado no firebird, para criar um grafico com 130 como limite
        /// basta usar essa propriedade, caso a propriedade ContractType trim()=="P4P" ou trim()=="PforPCstore"
        /// </summary>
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

        /// <summary>
        /// Lista dentro do xml dos atingimentos em texto
        /// </summary>
        public string Atingimentos { get; set; }

        /// <summary>
        /// Para excluir da exibição no segundo nível de filtro
        /// </summary>
        public bool IsDeleted { get; set; }

        /// <summary>
        /// TopN desse contrato para exibição
        /// </summary>
        public string Topn { get; set; }

        /// <summary>
        /// Para uso no sistema
        /// </summary>
        public string Label { get; set; }
    }
}
