/*
 * Builds a document query filter for the SAGE service with document type 1, page 1 and a page size
 * of 100000000, so a single page can hold that many rows. Dates are stored as dd-MM-yyyy strings.
 * Each constructor narrows the query by a different criterion: dates with clients and types,
 * clients and types only, or a list of specific documents. It leaves the other criteria null.
 */
using System;
using System.Collections.Generic;

namespace Faturacao.ExternalServices.Domain.SAGE
{
    public class Filtro
    {
        public int DocumentType { get; set; }
        public string StartDate { get; set; }
        public string EndDate { get; set; }
        public List<string> TiposDocs{ get; set; }
        public List<long> ClientesIds { get; set; }
        public int PageNumber { get; set; }
        public int PageSize { get; set; }
        public List<DocFilter> TransactionIDDtos { get; set; }
        public Filtro()
        {
            DocumentType = 1;
            PageNumber = 1;
            PageSize = 100000000;
            // The default range runs from 1 January 2000 to 31 December of the year DateTime.Today
            // falls in.
            StartDate = new DateTime(2000, 1, 1).ToString("dd-MM-yyyy");
            EndDate = new DateTime(DateTime.Today.Year, 12, 31).ToString("dd-MM-yyyy");
            ClientesIds = null;
            TiposDocs = null;
            TransactionIDDtos = null;
        }

        /// <summary>
        /// The format drops the time of day on di and df, so only the calendar days are sent.
        /// </summary>
        public Filtro(DateTime di, DateTime df,  List<long> idsCli, List<string> tiposDoc)
        {
            DocumentType = 1;
            PageNumber = 1;
            PageSize = 100000000;
            StartDate = di.ToString("dd-MM-yyyy");
            EndDate = df.ToString("dd-MM-yyyy");
            ClientesIds = idsCli;
            TiposDocs = tiposDoc;
            TransactionIDDtos = null;
        }

        public Filtro(List<long> idsCli, List<string> tiposDoc)
        {
            DocumentType = 1;
            PageNumber = 1;
            PageSize = 100000000;
            StartDate = new DateTime(2000, 1, 1).ToString("dd-MM-yyyy");
            EndDate = new DateTime(DateTime.Today.Year, 12, 31).ToString("dd-MM-yyyy");
            ClientesIds = idsCli;
            TiposDocs = tiposDoc;
            TransactionIDDtos = null;
        }

        /// <summary>
        /// Filters by explicit document entries and uses the default date range.
        /// </summary>
        public Filtro(List<DocFilter> documentos)
        {
            DocumentType = 1;
            PageNumber = 1;
            PageSize = 100000000;
            StartDate = new DateTime(2000, 1, 1).ToString("dd-MM-yyyy");
            EndDate = new DateTime(DateTime.Today.Year, 12, 31).ToString("dd-MM-yyyy");
            ClientesIds = null;
            TiposDocs = null;
            TransactionIDDtos = documentos;
        }
    }
}
