/*
 * Maps one dbo.FATURACAO_DocumentoDeLiquidacao row: a settlement document with client, numbering,
 * amount and payment-mode data, the external system's ids and timestamps, a link to an agenda and
 * reversal fields. GetDescricaoDoc formats the document's label, and CheckDates turns
 * DateTime.MinValue placeholders back into null.
 */
using System;
using ServiceStack.DataAnnotations;
using ServiceStack.OrmLite;


namespace Faturacao.DBASE.Models.Documentos
{
    [Schema("dbo")]
    [Alias("FATURACAO_DocumentoDeLiquidacao")]
    public class DocumentoDeLiquidacao : BaseModel
    {
        [AutoIncrement, PrimaryKey]
        public int ID { get; set; }
        public string CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public string DeletedBy { get; set; }
        public DateTime? DeletedOn { get; set; }
        public bool Deleted { get; set; }
        public string ExternalIDRecibo { get; set; }
        public string NomeCliente { get; set; }
        public string CodEntidade { get; set; }
        public string NIF { get; set; }
        public DateTime? DataDoc { get; set; }
        public string TipoDoc { get; set; }
        public string Serie { get; set; }
        public int NumDoc { get; set; }
        public double Valor { get; set; }
        public string ModoPag { get; set; }
        public string Obs { get; set; }
        public DateTime? CreatedOnExternal { get; set; }
        public DateTime? ModifiedOnExternal { get; set; }
        public string TipoDocExternal { get; set; }
        public int IdAgenda { get; set; }

        /// <summary>
        /// Both this Default and the constructors give IdEstornoGerado an empty string, so the
        /// property is never null after construction or after an insert that omits it.
        /// </summary>
        [Default(typeof(string), "")]
        public string IdEstornoGerado { get; set; }

        [Default(typeof(bool), "0")]
        public bool Estorno { get; set; }

        public DocumentoDeLiquidacao()
        {
            this.IdEstornoGerado = "";
        }

        #region CONSTRUCTOR

        /// <summary>
        /// Estorno is not a parameter and stays false, and the audit fields stay at CLR defaults.
        /// </summary>
        public DocumentoDeLiquidacao(int ID, string ExternalIDRecibo, string NomeCliente, string CodEntidade, string NIF, DateTime? DataDoc, string TipoDoc,
            string TipoDocExternal, string Serie, int NumDoc, double Valor, string ModoPag, string Obs, DateTime? CreatedOnExternal, DateTime? ModifiedOnExternal, int IdAgenda)
        {
            this.ID = ID;
            this.ExternalIDRecibo = ExternalIDRecibo;
            this.NomeCliente = NomeCliente;
            this.CodEntidade = CodEntidade;
            this.NIF = NIF;
            this.DataDoc = DataDoc;
            this.TipoDoc = TipoDoc;
            this.TipoDocExternal = TipoDocExternal;
            this.Serie = Serie;
            this.NumDoc = NumDoc;
            this.Valor = Valor;
            this.ModoPag = ModoPag;
            this.Obs = Obs;
            this.CreatedOnExternal = CreatedOnExternal;
            this.ModifiedOnExternal = ModifiedOnExternal;
            this.IdAgenda = IdAgenda;
            this.IdEstornoGerado = "";
        }

        #endregion

        #region Helper methods

        /// <summary>
        /// Joins the external type, series and number, so TipoDocExternal "FR", Serie "A" and
        /// NumDoc 12 give "FR A/12". Null strings concatenate as empty, so a missing series gives
        /// "FR /12".
        /// </summary>
        public string GetDescricaoDoc()
        {
            return TipoDocExternal + " " + Serie + "/" + NumDoc;
        }

        /// <summary>
        /// Each of the three nullable dates is reset to null only when it holds exactly
        /// DateTime.MinValue; other values are untouched, so a repeated call changes nothing.
        /// </summary>
        public void CheckDates()
        {
            // corrige problemas com as datas que vêm a null da base de dados
            if (DataDoc != null && DataDoc == DateTime.MinValue)
                DataDoc = null;
            if (CreatedOnExternal != null && CreatedOnExternal == DateTime.MinValue)
                CreatedOnExternal = null;
            if (ModifiedOnExternal != null && ModifiedOnExternal == DateTime.MinValue)
                ModifiedOnExternal = null;
        }

        #endregion
    }
}
