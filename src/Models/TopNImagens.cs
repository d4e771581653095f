/*
 * Plain record pairing an optional numeric id with a name and code.
 */
using System;
using System.Web;

namespace IframeMidetec.Models
{
    public class TopNImagens
    {
        public long? DesafioMarcasFamiliaID { get; set; }
        public String Nome { get; set; }
        public String Code { get; set; }
    }
}
