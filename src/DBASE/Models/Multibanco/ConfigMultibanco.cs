/*
 * Maps one dbo.FATURACAO_ConfigMultibanco row, which stores an arbitrary configuration object as
 * JSON made by ServiceStack.Text, together with the object's short type name, a service name and
 * an active flag. Callers can read Classname to know which type to deserialize JsonModel into.
 */
using System;
using System.ComponentModel.DataAnnotations;
using ServiceStack.DataAnnotations;
using ServiceStack.OrmLite;
using ServiceStack.Text;

namespace Faturacao.DBASE.Models.Multibanco
{
    [Schema("dbo")]
    [Alias("FATURACAO_ConfigMultibanco")]
    public class ConfigMultibanco : BaseModel
    {
        #region Inicio Construtores

        [AutoIncrement, PrimaryKey]
        public int ID { get; set; }
        public string CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public string DeletedBy { get; set; }
        public DateTime? DeletedOn { get; set; }
        public bool Deleted { get; set; }

        public string JsonModel { get; set; }
        [StringLength(100)]
        public string Classname { get; set; }
        [StringLength(150)]
        public string Servicename { get; set; }
        /// <summary>
        /// Both constructors set Ativo to false, so new configurations start inactive.
        /// </summary>
        public bool Ativo { get; set; }


        /// <summary>
        /// Strings start empty rather than null.
        /// </summary>
        public ConfigMultibanco()
        {
            this.Classname = ""; this.JsonModel = ""; this.Servicename = "";
            this.Ativo = false;
        }

        /// <summary>
        /// info must not be null, because GetType is called on it. Classname takes the runtime
        /// type's Name without a namespace, so two types with the same simple name would be
        /// indistinguishable.
        /// </summary>
        public ConfigMultibanco(int id, object info, string serviceName)
        {
            this.ID = id;
            this.Classname = info.GetType().Name;
            this.Servicename = serviceName;
            this.Ativo = false;
            this.JsonModel = JsonSerializer.SerializeToString(info);
        }

        #region Helper methods

        /// <summary>
        /// Replaces only JsonModel. Classname keeps whatever it held, so passing an object of
        /// another type leaves the two out of step.
        /// </summary>
        public void SerializeModel(object info)
        {
            JsonModel = JsonSerializer.SerializeToString(info);
        }

        #endregion

        #endregion Fim Construtores
    }
}
