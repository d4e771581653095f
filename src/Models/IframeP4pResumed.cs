/*
 * Carries a contract number with its monthly goal and points per package.
 */
namespace IframeMidetec.Models
{
    public class IframeP4pResumed
    {
        public string ContractNumber { get; set; }
        public decimal metaMensal { get; set; }
        public decimal pontosPacote { get; set; }
    }
}
