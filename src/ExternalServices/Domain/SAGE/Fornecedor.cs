/*
 * Maps a SAGE supplier record: numeric IDs for supplier, zone, payment and tender, plus the
 * organisation name and tax ID.
 */
namespace Faturacao.ExternalServices.Domain.SAGE
{
    public class Fornecedor
    {
        public int SupplierID { get; set; }
        public int ZoneID { get; set; }
        public int PaymentID { get; set; }
        public int TenderID { get; set; }
        public double EntityFiscalStatusID { get; set; }
        public string OrganizationName { get; set; }
        public string FederalTaxId { get; set; }
    }
}
