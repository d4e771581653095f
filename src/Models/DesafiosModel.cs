/*
 * A data record for one client entry, holding target, realized and growth figures, points and
 * bonus choices, plus helpers that turn its stored text into usable values. Two string properties
 * carry XML lists, and the lstAll getters deserialize them on each read through static serializers
 * whose root names must match that XML. A six-character year-month reference yields a
 * first-of-month date, ReturnPercent turns a target and an achieved value into a capped whole
 * percentage, and PrintMonth gives Portuguese month names. A second class derives a date from a
 * month/year label.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Xml.Serialization;

namespace IframeMidetec.Models
{
    public class DMDigital_DesafiosClientes
    {
        public int DesafioClienteId { get; set; }
        public int DesafiosId { get; set; }
        public string Titulo { get; set; }
        public string MesReferencia { get; set; }
        public string StatusDesafio { get; set; }
        public string CodigoSAP { get; set; }
        public string Nome { get; set; }
        public string AccountId { get; set; }
        public string ContactId { get; set; }
        public string Produto { get; set; }
        public decimal ValorCrescimento { get; set; }
        public decimal ValorInvestimento { get; set; }
        public decimal VolumeDesafiadoMarca { get; set; }
        public decimal VolumeDesafiadoPMB { get; set; }
        public decimal VolumeRealizadoMarca { get; set; }
        public decimal VolumeRealizadoPMB { get; set; }
        public decimal CrescimentoAtingidoMarca { get; set; }
        public decimal CrescimentoAtingidoPMB { get; set; }
        public int DesafiosRealizados { get; set; }
        public int DesafiosAtingidos { get; set; }
        public bool MetaAtingida { get; set; }
        public DateTime LastUpdate { get; set; }
        public Boolean IsDelete { get; set; }
        public decimal TotalPontos { get; set; }
        public Boolean Adesao { get; set; }
        public DateTime? DataLimiteAdesao { get; set; }
        public DateTime? DataAdesaoCliente { get; set; }
        public int DesafiosQueAderiu { get; set; }
        public string Cluster { get; set; }
        public int BonificacaoSelecionada { get; set; }
        public string ProdutoBonificado { get; set; }
        public int TipoBonificacao { get; set; }

        /// <summary>
        /// XML text behind the two lists below; a null or empty value reads as an empty list.
        /// </summary>
        public string AllTiposBonficacao { get; set; }
        public string AllProdutosBonficaveis { get; set; }

        public DateTime CreateDate { get; set; }
        public DateTime? UpdateDate { get; set; }
        public int UserID { get; set; }

        // Made once: a serializer built with a root attribute is not cached by the framework.
        private static readonly XmlSerializer TiposBonficacaoSerializer = new XmlSerializer(typeof(List<TipoBonficacao>), new XmlRootAttribute("TiposBonficacao"));
        private static readonly XmlSerializer ProdutosBonificaveisSerializer = new XmlSerializer(typeof(List<ProdutoBonificavel>), new XmlRootAttribute("ProdutosBonificaveis"));

        /// <summary>
        /// Deserializes on every read and returns a new list each time, so changes to the returned
        /// list are not kept. The XML root must be TiposBonficacao, or Deserialize throws
        /// InvalidOperationException.
        /// </summary>
        public List<TipoBonficacao> lstAllBonificacao
        {
            get
            {                  
                if (string.IsNullOrEmpty(AllTiposBonficacao))
                {
                    return new List<TipoBonficacao>(); 
                }
                else
                {                    
                    using (var leitor = new StringReader(AllTiposBonficacao))
                    {
                        return (List<TipoBonficacao>)TiposBonficacaoSerializer.Deserialize(leitor);
                    }
                }
            }
        }

        /// <summary>
        /// Same rules as lstAllBonificacao, but the root element must be ProdutosBonificaveis.
        /// </summary>
        public List<ProdutoBonificavel> lstAllProdutosBonficaveis
        {
            get
            {
                if (string.IsNullOrEmpty(AllProdutosBonficaveis))
                {
                    return new List<ProdutoBonificavel>();
                }
                else
                {                              
                    using (var leitor = new StringReader(AllProdutosBonficaveis))
                    {
                        return (List<ProdutoBonificavel>)ProdutosBonificaveisSerializer.Deserialize(leitor);
                    }
                }
            }
        }
        /// <summary>
        /// Reads MesReferencia as year then month, so "202403" gives 1 March 2024; a null, short or
        /// non-numeric value throws. FindDtInicio applies the same rule to its argument.
        /// </summary>
        public DateTime StartDate
        {
            get
            {
                return new DateTime(Convert.ToInt32(MesReferencia.Substring(0, 4)), Convert.ToInt32(MesReferencia.Substring(4, 2)), 1);
            }
        }
        
        /// <summary>
        /// Element types for the XML lists; XmlSerializer maps each public property by name, so
        /// renaming one stops stored XML from filling it.
        /// </summary>
        public class TipoBonficacao
        {
            public int Codigo { get; set; }
            public string Descricao { get; set; }

            public bool isDefault { get; set; }
        }

        public class ProdutoBonificavel
        {
            public string Produto { get; set; }
            public bool isDefault { get; set; }
        }

        /// <summary>
        /// An achieved value above the target is capped at 100. A zero on either side gives 0,
        /// although a zero target with a positive achieved value has already returned 100.
        /// Otherwise the ratio is rounded up: meta 300 and atingido 101 give 33.67, then 34.
        /// </summary>
        public decimal ReturnPercent(decimal meta, decimal atingido)
        {
            if (atingido > meta) return (100);
            else if (meta == 0 || atingido == 0) return 0;
            else
                return Convert.ToDecimal(Math.Ceiling((atingido / meta) * 100));
        }

        public DateTime FindDtInicio(string mesRef)
        {
            string Ano = mesRef.Substring(0, 4);
            string Mes = mesRef.Substring(4, 2);

            return new DateTime(Convert.ToInt32(Ano), Convert.ToInt32(Mes), 1);
        }

        /// <summary>
        /// Any number outside 1 to 12 gives an empty string.
        /// </summary>
        public string PrintMonth(int mes)
        {
            string s = "";
            switch (mes)
            {
                case 1: s = "Janeiro"; break;
                case 2: s = "Fevereiro"; break;
                case 3: s = "Março"; break;
                case 4: s = "Abril"; break;
                case 5: s = "Maio"; break;
                case 6: s = "Junho"; break;
                case 7: s = "Julho"; break;
                case 8: s = "Agosto"; break;
                case 9: s = "Setembro"; break;
                case 10: s = "Outubro"; break;
                case 11: s = "Novembro"; break;
                case 12: s = "Dezembro"; break;
            }
            return s;
        }
    }

    /// <summary>
    /// All members are plain strings; LabelMes is the only one read here, to derive PrimeiroDia.
    /// </summary>
    public class DMDDigital_DesafioCalendario
    {
        public string LabelMes { get; set; }
        public string ValueMes { get; set; }
        public string Icone { get; set; }
        public string IconeCor { get; set; }
        public string Bg { get; set; }
        public string Message { get; set; }

        public DateTime PrimeiroDia
        {
            get
            {
                // The month sits at positions 0–1 and the year at 3–6, so "03-2024" gives 1 March
                // 2024. The character at position 2 is never read, and a label shorter than seven
                // characters throws.
                string Ano = LabelMes.Substring(3, 4);
                string Mes = LabelMes.Substring(0, 2);

                return new DateTime(Convert.ToInt32(Ano), Convert.ToInt32(Mes), 1);
            }
        }
    }
}
