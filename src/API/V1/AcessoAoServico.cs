/*
 * Keeps the record of access to the external service. Through that record it also keeps the time
 * of the last successful payment poll, which SaveUltimaExecucaoPolling reads and rewrites using
 * Get and Save.
 */
using System;
using Faturacao.ExternalServices.Domain;
using SisoDb;

namespace Faturacao.API.V1
{
    public class AcessoAoServico : API
    {
        public AcessoAoServico(string cnnIdent) : base(cnnIdent) { }

        public AcessoServico Get(int id)
        {
            using (ISession session = DB.GetSession())
                return session.GetById<AcessoServico>(id);
        }

        public AcessoServico Save(AcessoServico dados)
        {
            using (ISession session = DB.GetSession())
            {
                // Upsert keyed on Id: an existing record is updated, anything else is inserted.
                if (session.Exists<AcessoServico>(dados.Id)) session.Update(dados);
                else session.Insert(dados);
            }
            return dados;
        }

        /// <summary>
        /// Guarda a hora da última consulta bem sucedida dos pagamentos
        /// </summary>
        public void SaveUltimaExecucaoPolling(DateTime quando)
        {
            // The settings live in the single record with Id 1.
            var dados = Get(1);
            // With no record 1, nothing is created and the given time is dropped.
            if (dados == null) return;
            dados.UltimaExecucaoPolling = quando;
            Save(dados);
        }
    }
}
