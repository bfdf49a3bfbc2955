using System;

namespace Faturacao.ExternalServices.Domain.SAGE
{
    /// <summary>
    /// Movement of a customer's extract, as returned by the accounting service.
    /// </summary>
    public class Extrato
    {
        public int CustomerID { get; set; }
        public string PartyName { get; set; }
        public string PartyFederalTaxID { get; set; }
        public string TransDocument { get; set; }
        public string TransSerial { get; set; }
        public int TransDocNumber { get; set; }
        public DateTime CreateDate { get; set; }
        public double DebitTotalAmount { get; set; }
        public double CreditTotalAmount { get; set; }
        public Extrato()
        {
        }
    }

    /// <summary>
    /// One document asked for by type, series and number.
    /// </summary>
    public class DocFilter
    {
        public string TransDocument { get; set; }
        public string TransSerial { get; set; }
        public int TransDocNumber { get; set; }
        public DocFilter()
        {
        }
    }
}
