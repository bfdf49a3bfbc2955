using System;
using ServiceStack.DataAnnotations;
using ServiceStack.OrmLite;

namespace Faturacao.DBASE.Models.Documentos
{
    /// <summary>
    /// Configuração de uma série de um tipo de documento
    /// </summary>
    [Schema("dbo")]
    [Alias("FATURACAO_SerieConfig")]
    public class SerieConfig : BaseModel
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
        public string TipoDoc { get; set; }
        public string Serie { get; set; }
        /// <summary>
        /// Os documentos da série aparecem nos extratos de conta corrente
        /// </summary>
        public bool MostrarNaContaCorrente { get; set; }

        /// <summary>
        /// Chave de um tipo de documento e série, por exemplo "FA#A"
        /// </summary>
        public static string CriaChave(string tipoDoc, string serie)
        {
            return tipoDoc + "#" + serie;
        }
    }
}
