/*
 * Gives the invoicing table services a connection to the school's invoicing database, plus generic
 * save, read and delete for any BaseModel type. Save reaches ID and the audit fields through
 * reflection by property name. Each model must therefore declare them under exactly those names:
 * ID must be an int, and the audit fields are filled only where they exist.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Faturacao.DBASE.Models;
using InovarMais.Core;
using InovarMais.Core.Shared;
using ServiceStack.OrmLite;

namespace Faturacao.DBASE
{
    /// <summary>
    /// Base dos serviços sobre as tabelas da faturação
    /// </summary>
    public class BaseService
    {
        /// <summary>
        /// Ligação à base de dados da escola (a das tabelas FATURACAO_*)
        /// </summary>
        public static OrmLiteConnectionFactory DBFactory
        {
            // A new factory is built on every access, so each method below opens its own
            // connection and none is shared between calls.
            get { return new OrmLiteConnectionFactory(SQL.GetConnectionString(BdItem.Faturacao)); }
        }

        private static object Valor<T>(T item, string campo)
        {
            // Throws if T has no property with that name; Save calls this only for ID, which every
            // model must have as an int.
            return typeof(T).GetProperty(campo).GetValue(item);
        }

        private static void Define<T>(T item, string campo, object valor)
        {
            var p = typeof(T).GetProperty(campo);
            // Unlike Valor, a missing property is skipped, so models lacking some audit field
            // still save (MBWayPedidos has no ModifiedOn).
            if (p != null) p.SetValue(item, valor);
        }

        /// <summary>
        /// Insere (ID a 0) ou atualiza, com os dados de auditoria; devolve o registo com o ID
        /// </summary>
        public T Save<T>(T item, string utilizador) where T : BaseModel, new()
        {
            using (IDbConnection dbConn = DBFactory.Open())
            {
                // ID 0 marks a new record; any other value means update.
                if ((int)Valor(item, "ID") == 0)
                {
                    Define(item, "CreatedOn", DateTime.Now);
                    Define(item, "CreatedBy", utilizador);
                    Define(item, "Deleted", false);
                    dbConn.Insert(item);
                    // The generated key is read on the same open connection right after the insert
                    // and written back, so the caller gets the stored ID.
                    Define(item, "ID", (int)dbConn.GetLastInsertId());
                }
                else
                {
                    // An update sets only the modification fields. CreatedOn and CreatedBy are
                    // written with whatever the item carries, so pass an item loaded from the
                    // table.
                    Define(item, "ModifiedOn", (DateTime?)DateTime.Now);
                    Define(item, "ModifiedBy", utilizador);
                    dbConn.Update(item);
                }
            }
            return item;
        }

        public T Get<T>(int id) where T : BaseModel, new()
        {
            using (IDbConnection dbConn = DBFactory.Open())
                return dbConn.GetByIdOrDefault<T>(id);
        }

        public List<T> Get<T>() where T : BaseModel, new()
        {
            using (IDbConnection dbConn = DBFactory.Open())
                return dbConn.Select<T>();
        }

        public bool Delete<T>(int id) where T : BaseModel, new()
        {
            // True when at least one row was removed; this deletes the row itself and does not
            // touch the Deleted flag.
            using (IDbConnection dbConn = DBFactory.Open())
                return dbConn.DeleteById<T>(id) > 0;
        }
    }
}
