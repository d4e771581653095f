/*
 * One achievement band read from XML by IframeP4pView, whose DiferencaPercentual is filled there
 * as the gap from the previous band's lower bound; the second class pairs a percent with a flag.
 */
using System.Web;

namespace IframeMidetec.Models
{
    public class IframeP4PAtingimentos
    {
        public long ContratoInfoAtingimentoID { get; set; }

        public long ContratoInfoID { get; set; }

        public decimal PercentualDe { get; set; }

        public decimal PercentualAte { get; set; }

        public decimal Percentual { get; set; }

        public decimal Pontos { get; set; }

        public decimal DiferencaPercentual { get; set; }
    }

    public class IframeP4PAtingimentosTargets
    {
        public int Percent { get; set; }
        public bool IsMeta { get; set; }
    }
}
