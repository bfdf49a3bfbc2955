/*
 * Describes a generic action-log record with the acting user, the class and data member involved,
 * the originating menu, a timestamp, a description and the shared audit columns. Unlike the other
 * models here, it carries no Schema or Alias attribute of its own.
 */
using ServiceStack.DataAnnotations;
using System;
using System.ComponentModel.DataAnnotations;


namespace Faturacao.DBASE.Models
{
    public class LogFat : BaseModel
    {
        [PrimaryKey, AutoIncrement]
        public int ID { get; set; }
        public string ClassName { get; set; }
        public string IDUtilizador { get; set; }
        /// <summary>
        /// Data is separate from CreatedOn, and nothing here fills either one.
        /// </summary>
        public DateTime Data { get; set; }
        public string ActionDetailsDescription { get; set; }
        public string DataMember { get; set; }
        public string FromMenu { get; set; }
        public DateTime CreatedOn { get; set; }
        public string CreatedBy { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public string DeletedBy { get; set; }
        public DateTime? DeletedOn { get; set; }
        public bool Deleted { get; set; }

        public LogFat() { }
    }
}
