/*
 * Maps FATURACAO_DocumentoPendenteCC, a local row for each pending current-account document. Rows
 * are identified by ExternalIDdoc and read by DocumentosPendentesCCService, which ignores rows
 * marked Deleted.
 */
using System;
using ServiceStack.DataAnnotations;
using ServiceStack.OrmLite;

namespace Faturacao.DBASE.Models.Documentos
{
    /// <summary>
    /// Documento pendente da conta corrente do sistema de faturação, guardado localmente com a agenda
    /// </summary>
    [Schema("dbo")]
    [Alias("FATURACAO_DocumentoPendenteCC")]
    public class DocumentoPendenteCC : BaseModel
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
        /// <summary>
        /// Lookup key: the service returns the first undeleted row with this value.
        /// </summary>
        public string ExternalIDdoc { get; set; }
        public string NIFEntidade { get; set; }
        public string TipoDoc { get; set; }
        public string TipoDocExternal { get; set; }
    }
}
