/*
 * Maps FATURACAO_MBWayPedidos, one row per MB WAY payment request accepted by the gateway. Each
 * row ties the request id to the document it pays and to the amount, reference and phone number
 * used.
 */
using System;
using ServiceStack.DataAnnotations;
using ServiceStack.OrmLite;

namespace Faturacao.DBASE.Models.Documentos
{
    /// <summary>
    /// Pedido de pagamento MB WAY aceite pelo gateway, com o documento que paga
    /// </summary>
    [Schema("dbo")]
    [Alias("FATURACAO_MBWayPedidos")]
    public class MBWayPedidos : BaseModel
    {
        [AutoIncrement, PrimaryKey]
        public int ID { get; set; }
        /// <summary>
        /// Only the creation audit fields exist here. BaseService.Save therefore skips ModifiedOn
        /// and ModifiedBy on update, and Deleted on insert.
        /// </summary>
        public string CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public string IDdoc { get; set; }
        public string IdPedido { get; set; }
        public string TipoDoc { get; set; }
        public string Serie { get; set; }
        public int NumDoc { get; set; }
        public double Valor { get; set; }
        public string Referencia { get; set; }
        public string Telemovel { get; set; }

        public MBWayPedidos() { }

        /// <summary>
        /// Leaves ID at 0, so the first Save inserts the row.
        /// </summary>
        public MBWayPedidos(string idDoc, string idPedido, string tipoDoc, string serie, int numDoc, double valor, string referencia, string telemovel)
        {
            IDdoc = idDoc;
            IdPedido = idPedido;
            TipoDoc = tipoDoc;
            Serie = serie;
            NumDoc = numDoc;
            Valor = valor;
            Referencia = referencia;
            Telemovel = telemovel;
        }
    }
}
