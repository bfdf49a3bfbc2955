/*
 * Describes a SAGE document series and converts it to the local SeriesDocs type.
 */
using System;

namespace Faturacao.ExternalServices.Domain.SAGE
{
    public class InfoSerie
    {
        public string SeriesID { get; set; }
        public string TransDoc { get; set; }
        public string TransDocName { get; set; }
        public string TaxAuthoritySerial { get; set; }
        public DateTime TaxAuthoritySerialDate { get; set; }
        public DateTime ValidThrough { get; set; }
        public bool IsInactive { get; set; }

        public SeriesDocs ToSerieDocs()
        {
            // The end date passed is DateTime.MaxValue less one year and one day, not
            // ValidThrough. TransDocName fills three of the text arguments.
            SeriesDocs sd = new SeriesDocs(TransDoc,TransDocName,TransDocName,SeriesID,TaxAuthoritySerialDate, DateTime.MaxValue.AddYears(-1).AddDays(-1), TransDocName, "", TaxAuthoritySerial);
            // IdExterno keeps the SAGE series ID.
            sd.IdExterno = SeriesID;
            return sd;
        }
    }
}
