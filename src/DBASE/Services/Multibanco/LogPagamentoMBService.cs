/*
 * Writes Multibanco payment events to a log table and reads them back by creation time. Save
 * inserts one row per call, with the payment time parsed from text into a nullable date.
 * GetByPeriodo returns the non-deleted rows in a range, newest first.
 */
using Faturacao.DBASE.Models.Multibanco;
using ServiceStack.OrmLite;
using System.Collections.Generic;
using System.Data;
using System;
using System.Globalization;
using System.Linq;

namespace Faturacao.DBASE.Services.Multibanco
{
    public class LogPagamentoMBService : BaseService
    {
        /// <summary>
        /// Grava o pagamento por multibanco
        /// </summary>
        /// <param name="dtHrPagamento">formato: 06-08-2023 13:15:10</param>
        public void Save(string referencia, string dtHrPagamento, string valor, string erro, string utilizadorLog, string idDoc = "", string descricaoDoc = "")
        {
            // Tentativa de fazer o parse da data
            DateTime? dtPagamento = DateTime.TryParseExact(dtHrPagamento,"dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime resultado) ? resultado : (DateTime?)null;

            var toGrava = new LogPagamentoMB()
            {
                Referencia    = referencia,
                DtHrPagamento = dtPagamento,
                Valor         = valor,
                Erro          = erro,
                IDdoc         = idDoc,
                DescricaoDoc  = descricaoDoc,
                CreatedOn     = DateTime.Now,
                CreatedBy     = utilizadorLog,
                Deleted       = false                
            };

            using (IDbConnection Db = DBFactory.Open())
            {
                Db.Insert(toGrava);
            }
        }

        public List<LogPagamentoMB> GetByPeriodo(DateTime de, DateTime ate)
        {
            using (IDbConnection Db = DBFactory.Open())
            {
                // Using midnight after ate as the exclusive bound keeps the whole end day; de
                // keeps any time of day it carries.
                var fim = ate.Date.AddDays(1);
                return Db.Where<LogPagamentoMB>(x => x.CreatedOn >= de && x.CreatedOn < fim && x.Deleted == false).OrderByDescending(x => x.CreatedOn).ToList();
            }
        }
    }
}
