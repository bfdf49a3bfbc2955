/*
 * Describes the local table FATURACAO_DocumentoDeVenda, with one row per sales document brought
 * from the external invoicing system. Rows are written through BaseService.Save, which fills ID
 * and the audit fields. DocumentosVendaService and DocumentosGeralService read them by
 * ExternalIDdoc and skip rows with Deleted set. NotaPagamento and Incobravel mark documents that
 * those services select or leave out.
 */
using System;
using ServiceStack.DataAnnotations;
using ServiceStack.OrmLite;

namespace Faturacao.DBASE.Models.Documentos
{
    /// <summary>
    /// Documento de venda emitido no sistema de faturação, guardado localmente com a agenda de onde saiu
    /// </summary>
    [Schema("dbo")]
    [Alias("FATURACAO_DocumentoDeVenda")]
    public class DocumentoDeVenda : BaseModel
    {
        /// <summary>
        /// Filled by the database on insert; BaseService.Save treats 0 as a new row and copies the
        /// generated value back.
        /// </summary>
        [AutoIncrement, PrimaryKey]
        public int ID { get; set; }
        /// <summary>
        /// Audit fields that BaseService.Save sets by property name; renaming any of them makes
        /// Save skip it without error.
        /// </summary>
        public string CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public string DeletedBy { get; set; }
        public DateTime? DeletedOn { get; set; }
        public bool Deleted { get; set; }
        /// <summary>
        /// Id of the document in the external system, the key every lookup in the services searches
        /// by.
        /// </summary>
        public string ExternalIDdoc { get; set; }
        public string CodEntidade { get; set; }
        public string NomeEntidade { get; set; }
        public string NIFEntidade { get; set; }
        public string TipoDoc { get; set; }
        /// <summary>
        /// The type as written in the external system, which is the one GetDescricaoDoc prints.
        /// </summary>
        public string TipoDocExternal { get; set; }
        public string Serie { get; set; }
        public int Numero { get; set; }
        public DateTime? DataDocumento { get; set; }
        public DateTime? DataVencimento { get; set; }
        public double ValorTotal { get; set; }
        public bool Anulado { get; set; }
        public string CAE { get; set; }
        public string LinhaGuid { get; set; }
        public string ModoPag { get; set; }
        public string CondPag { get; set; }
        public DateTime? CreatedOnExternal { get; set; }
        public DateTime? ModifiedOnExternal { get; set; }
        /// <summary>
        /// Agenda the document came from; GetDocumentosAgenda, when given no agenda list, keeps
        /// only rows with a value above 0.
        /// </summary>
        public int IdAgenda { get; set; }
        public string AnoEscolar { get; set; }
        public string Turma { get; set; }
        /// <summary>
        /// Documento pago por nota de pagamento (fatura acompanhada da nota de crédito)
        /// </summary>
        public bool NotaPagamento { get; set; }
        /// <summary>
        /// Documento dado como incobrável, que não entra nos extratos de conta corrente
        /// </summary>
        public bool Incobravel { get; set; }

        /// <summary>
        /// Needed by the new() constraint on BaseService's generic methods.
        /// </summary>
        public DocumentoDeVenda()
        {
        }

        /// <summary>
        /// Sets every mapped value except the audit fields and Incobravel, which keep their
        /// defaults (Incobravel false). Pass ID 0 for a document not yet stored so Save inserts it.
        /// </summary>
        public DocumentoDeVenda(int ID, string ExternalIDdoc, string CodEntidade, string NomeEntidade, string NIFEntidade, string TipoDoc, string TipoDocExternal,
            string Serie, int Numero, DateTime? DataDocumento, DateTime? DataVencimento, double ValorTotal, bool Anulado, string CAE, string LinhaGuid,
            string ModoPag, string CondPag, DateTime? CreatedOnExternal, DateTime? ModifiedOnExternal, int IdAgenda, string AnoEscolar, string Turma, bool NotaPagamento)
        {
            this.ID = ID;
            this.ExternalIDdoc = ExternalIDdoc;
            this.CodEntidade = CodEntidade;
            this.NomeEntidade = NomeEntidade;
            this.NIFEntidade = NIFEntidade;
            this.TipoDoc = TipoDoc;
            this.TipoDocExternal = TipoDocExternal;
            this.Serie = Serie;
            this.Numero = Numero;
            this.DataDocumento = DataDocumento;
            this.DataVencimento = DataVencimento;
            this.ValorTotal = ValorTotal;
            this.Anulado = Anulado;
            this.CAE = CAE;
            this.LinhaGuid = LinhaGuid;
            this.ModoPag = ModoPag;
            this.CondPag = CondPag;
            this.CreatedOnExternal = CreatedOnExternal;
            this.ModifiedOnExternal = ModifiedOnExternal;
            this.IdAgenda = IdAgenda;
            this.AnoEscolar = AnoEscolar;
            this.Turma = Turma;
            this.NotaPagamento = NotaPagamento;
        }

        /// <summary>
        /// Por exemplo "FA A/15" para o tipo FA, série A e número 15
        /// </summary>
        public string GetDescricaoDoc()
        {
            // Numero is printed without padding: type NC, series B and number 7 give "NC B/7". A
            // null type or series prints as an empty part.
            return TipoDocExternal + " " + Serie + "/" + Numero;
        }
    }
}
