/*
 * Model for one bar of a top-N chart. It holds target, actual and colours, and Percent is the
 * floored ratio. A zero target gives 0 because the division error is caught, while 45 against 60
 * gives 75.
 */
using System;
using System.Web;

namespace IframeMidetec.Models
{
    public class TopNGraph
    {
        public String Sku { get; set; }
        public String Color { get; set; } = "#00A65A";
        public String BgColor { get; set; } = "#DDD";
        public Decimal Meta { get; set; }

        public Decimal Realizado { get; set; }

        public Decimal Percent
        {
            get
            {
                Decimal retorno;
                try
                {
                    retorno = Math.Floor(Realizado / Meta * 100);
                }
                catch (Exception)
                {
                    retorno = 0;
                }
                return retorno;
            }
        }

        public Boolean ExibicaoCompleta { get; set; }

    }
}
