/*
 * Stores and queries Multibanco payment references attached to applications, each row holding
 * year, number, reference, entity, sub-entity, amount, document id, payment date and soft-delete
 * columns. A row counts as unpaid while its IdDocumento is null or empty and Deleted is false, and
 * many queries and updates filter on exactly that pair. GetUltimoNumero reads the highest number
 * in use, Save inserts a row, MarcarComoPago stamps DataPagamento, GetPagasSemDocumento lists
 * stamped rows still lacking a document, and SaveIdDocumentoDaCandidatura links rows to a
 * document. Every method opens and disposes its own connection, and the class keeps no fields of
 * its own.
 */
using Faturacao.DBASE.Models.Multibanco;
using InovarMais.Core;
using InovarMais.Core.Extensions.Data;
using ServiceStack.OrmLite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace Faturacao.DBASE.Services.Multibanco
{
    public class ReferenciaMBCandidaturaService : BaseService
    {
        public ReferenciaMBCandidatura GetByIdCandidatura(int idCandidatura)
        {
            using (var dbConn = DBFactory.Open())
            {
                // Returns the first live row the query yields, with no ordering applied, so when
                // an application has several live references, which one comes back depends on the
                // database; paid and unpaid rows both qualify.
                return dbConn.Where<ReferenciaMBCandidatura>(x => x.IdCandidatura == idCandidatura && !x.Deleted).FirstOrDefault();
            }
        }

        public int GetUltimoNumero(int ano, string entidade, string subEntidade)
        {
            using (var dbConn = DBFactory.Open())
            {
                // ISNULL turns the MAX of an empty set into 0, so a year, entity and sub-entity
                // with no rows gives 0. Soft-deleted rows are ignored: with numbers 1, 2 and 3
                // where 3 is deleted, the result is 2.
                string sql = @"SELECT ISNULL(MAX(Numero), 0) AS N FROM FATURACAO_ReferenciaMBCandidatura WHERE Ano = @ano AND Entidade = @entidade AND SubEntidade = @subEntidade AND Deleted = 0";

                var dt = SQL.Q(SQL.BD.FATURACAO, sql,
                    SQL.Parameter("ano", ano),
                    SQL.Parameter("entidade", entidade),
                    SQL.Parameter("subEntidade", subEntidade));

                // Guards an empty result table before row 0 is indexed; column N is then read with
                // 0 as the fallback.
                if (dt.Rows.Count == 0) return 0;

                return dt.Rows[0].Try("N", 0);
            }
        }

        /// <summary>
        /// Inserts one row with the number and reference exactly as passed and returns that same
        /// number, not a database key; nothing here compares it with GetUltimoNumero.
        /// </summary>
        public int Save(int ano, int numero, string referencia, string entidade, string subEntidade, int idCandidatura, decimal valor, string utilizadorLog)
        {
            using (var dbConn = DBFactory.Open())
            using (var dbTrans = dbConn.OpenTransaction(IsolationLevel.Serializable))
            {
                try
                {
                    var obj = new ReferenciaMBCandidatura
                    {
                        Ano = ano,
                        Numero = numero,
                        Referencia = referencia,
                        Entidade = entidade,
                        SubEntidade = subEntidade,
                        UtilizadorLog = utilizadorLog,
                        CreatedOn = DateTime.Now,
                        CreatedBy = utilizadorLog,
                        Deleted = false,
                        IdCandidatura = idCandidatura,
                        Valor = valor
                    };

                    dbConn.Save(obj);
                    dbTrans.Commit();

                    return numero;
                }
                catch
                {
                    // On any failure the insert is rolled back and the original exception
                    // rethrown, so callers see the error instead of a return value.
                    dbTrans.Rollback();
                    throw;
                }
            }
        }

        public bool SaveIdDocumentoDaCandidatura(int idCandidatura, string idDoc, string utilizadorLog)
        {
            using (var dbConn = DBFactory.Open())
            {
                try
                {
                    // Only the three listed columns are written. Every live row of the application
                    // is updated, including rows already linked to a document, whose IdDocumento
                    // is overwritten. Returns true even when no row matched, and false on any
                    // exception.
                    dbConn.UpdateOnly(new ReferenciaMBCandidatura
                    {
                        IdDocumento = idDoc,
                        ModifiedBy = utilizadorLog,
                        ModifiedOn = DateTime.Now
                    }, x => new { x.IdDocumento, x.ModifiedBy, x.ModifiedOn }, z => z.IdCandidatura == idCandidatura && !z.Deleted);

                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        public ReferenciaMBCandidatura GetRefenciaPorPagar(string referencia)
        {
            using (var dbConn = DBFactory.Open())
            {
                // All unpaid rows for the reference are loaded and the last one in the returned
                // list is taken; null when there are none.
                return dbConn.Where<ReferenciaMBCandidatura>(x => x.Referencia == referencia && (x.IdDocumento == null || x.IdDocumento == "") && !x.Deleted).LastOrDefault();
            }
        }

        public List<ReferenciaMBCandidatura> GetRefenciasPorPagar(string referencia)
        {
            using (var dbConn = DBFactory.Open())
            {
                return dbConn.Where<ReferenciaMBCandidatura>(x => x.Referencia == referencia && (x.IdDocumento == null || x.IdDocumento == "") && !x.Deleted).ToList();
            }
        }

        public HashSet<string> GetRefenciasPorPagar()
        {
            using (var dbConn = DBFactory.Open())
            {
                var refsPorPagar = dbConn.Where<ReferenciaMBCandidatura>(x => x.Referencia != null && (x.IdDocumento == null || x.IdDocumento == "") && !x.Deleted).ToList();
                // The set collapses a reference shared by several rows into one entry, and the
                // Referencia != null filter keeps null out of it.
                return new HashSet<string>(refsPorPagar.Select(x => x.Referencia));
            }
        }

        public bool RefenciaEstaPaga(string referencia)
        {
            using (var dbConn = DBFactory.Open())
            {
                // Paid here means linked to a non-empty document id; DataPagamento is not
                // consulted, so a row stamped by MarcarComoPago but not yet linked still reads as
                // unpaid.
                var refPaga = dbConn.Where<ReferenciaMBCandidatura>(x => x.Referencia == referencia && x.IdDocumento != null && x.IdDocumento != "" && !x.Deleted).LastOrDefault();
                
                return refPaga != null;
            }
        }

        /// <summary>
        /// Soft-deletes the application's unpaid references, leaving invoiced ones untouched.
        /// Returns false on any exception instead of throwing. An id of 0 returns at once without
        /// touching anything.
        /// </summary>
        public bool AnularReferenciasNaoPagasDaCandidatura(int idCandidatura, string utilizadorLog)
        {
            if (idCandidatura == 0) return true;

            using (var dbConn = DBFactory.Open())
            {
                try
                {
                    // Skipping rows already deleted keeps their original DeletedBy and DeletedOn
                    // values.
                    dbConn.UpdateOnly(new ReferenciaMBCandidatura
                    {
                        Deleted = true,
                        DeletedBy = utilizadorLog,
                        DeletedOn = DateTime.Now
                    }, x => new { x.Deleted, x.DeletedBy, x.DeletedOn }, z => z.IdCandidatura == idCandidatura && (z.IdDocumento == null || z.IdDocumento == "") && !z.Deleted);
                    return true;
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Records the payment date on every live, uninvoiced row carrying this reference. Rows
        /// already linked to a document keep their earlier payment data. Returns false on any
        /// failure, including a database error, instead of throwing.
        /// </summary>
        public bool MarcarComoPago(string referencia, string dtHrPagamento, string utilizadorLog)
        {
            try
            {
                // A null string, or one in another layout such as slashes instead of dashes, fails
                // the exact parse and falls back to the current local time, so the rows are still
                // stamped as paid.
                if (!DateTime.TryParseExact(dtHrPagamento, "dd-MM-yyyy HH:mm:ss",
                                System.Globalization.CultureInfo.InvariantCulture,
                                System.Globalization.DateTimeStyles.None,
                                out DateTime dt))
                    dt = DateTime.Now;

                using (var dbConn = DBFactory.Open())
                {
                    dbConn.UpdateOnly(new ReferenciaMBCandidatura
                    {
                        DataPagamento = dt,
                        ModifiedBy = utilizadorLog,
                        ModifiedOn = DateTime.Now
                    }, x => new { x.DataPagamento, x.ModifiedBy, x.ModifiedOn }, z => z.Referencia == referencia && (z.IdDocumento == null || z.IdDocumento == "") && !z.Deleted);
                }
                // True also when no row carries the reference, because the number of affected rows
                // is not checked.
                return true;
            }
            catch { return false; }
        }

        public List<ReferenciaMBCandidatura> GetPagasSemDocumento()
        {
            using (var dbConn = DBFactory.Open())
            {
                // Rows that have a payment date but no document yet, the state MarcarComoPago
                // leaves them in until SaveIdDocumentoDaCandidatura links them.
                return dbConn.Where<ReferenciaMBCandidatura>(x => x.DataPagamento != null && (x.IdDocumento == null || x.IdDocumento == "") && !x.Deleted).ToList();
            }
        }        
    }
}
