/*
 * Stores the penalty brackets for late payment as Multa records. It can list, read, upsert by Id
 * and delete them, and check whether any bracket has been configured.
 */
using System.Collections.Generic;
using Faturacao.ExternalServices.Domain;
using SisoDb;

namespace Faturacao.API.V2
{
    /// <summary>
    /// Escalões de multas por atraso no pagamento
    /// </summary>
    public class APIMultas : API
    {
        public APIMultas(string identCnn) : base(identCnn) { }

        public List<Multa> GetAll()
        {
            using (ISession session = DB.GetSession())
                return session.Query<Multa>().ToList();
        }

        public Multa Get(int id)
        {
            using (ISession session = DB.GetSession())
                return session.GetById<Multa>(id);
        }

        public Multa Save(Multa dados)
        {
            using (ISession session = DB.GetSession())
            {
                // Upsert: an existing Id is updated, anything else is inserted.
                if (session.Exists<Multa>(dados.Id)) session.Update(dados);
                else session.Insert(dados);
            }
            return dados;
        }

        public void Delete(int id)
        {
            using (ISession session = DB.GetSession())
                session.DeleteById<Multa>(id);
        }

        /// <summary>
        /// True as soon as one bracket exists, so callers learn whether penalties are set up
        /// without loading the records.
        /// </summary>
        public bool ExisteConfig()
        {
            using (ISession session = DB.GetSession())
                return session.Query<Multa>().Any();
        }
    }
}
