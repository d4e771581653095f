/*
 * Plain data record with nullable fields and no logic of its own. Jarvis.PostAcceptRequest
 * serializes it to JSON with Newtonsoft.Json and posts it to the IframeRequisicaoEspaider/accept
 * endpoint, so property names become the JSON keys.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace IframeMidetec.Models
{
    public class IframeRequisicaoEspaider
    {
        /// <summary>
        /// Nullable, so an unset ID serializes as null rather than as zero.
        /// </summary>
        public long? IframeRequisicaoEspaiderID { get; set; }
        public Nullable<long> IDRequisicaoEspaider { get; set; }
        public string CodigoRequisicaoEspaider { get; set; }
        public string Status { get; set; }
        public Nullable<DateTime> DataAssinatura { get; set; }
        public string ClienteAssinatura { get; set; }
        /// <summary>
        /// The fields ending in 2 form a second set that parallels DataAssinatura,
        /// ClienteAssinatura, EmailCliente and ContactID.
        /// </summary>
        public Nullable<DateTime> DataAssinatura2 { get; set; }
        public string ClienteAssinatura2 { get; set; }
        public Nullable<DateTime> DataInicioVigencia { get; set; }
        public Nullable<DateTime> DataTerminoVigencia { get; set; }
        public string Observacoes { get; set; }
        public Nullable<int> PrazoDeVigencia { get; set; }
        public string CodigoSAP { get; set; }
        public string TipoDeDocumento { get; set; }
        public string JustificativaCancelamento { get; set; }
        /// <summary>
        /// Nullable decimals serialize as null when unset, not as 0, so the receiver can tell "not
        /// given" from zero.
        /// </summary>
        public Nullable<decimal> PontosporPacotes { get; set; }
        public Nullable<decimal> MetaTotalAcordoEmPacotes { get; set; }
        public string EmailCliente { get; set; }
        public string EmailCliente2 { get; set; }
        public string ContactID { get; set; }
        public string ContactID2 { get; set; }
        public string PastaContrato { get; set; }
        public string Documento { get; set; }
        public Nullable<int> FlagAceitoOuCancelado { get; set; }
        public string ErrorMessage { get; set; }
        public Nullable<int> StatusCIP { get; set; }
        public Nullable<DateTime> DataIntegracao { get; set; }
        public Nullable<bool> FinishSend { get; set; }

        public Nullable<int> Aceite { get; set; }
        public Nullable<int> Aprovador { get; set; }
    }
}
