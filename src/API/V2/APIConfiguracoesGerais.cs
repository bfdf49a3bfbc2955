/*
 * Loads and saves the single general-settings record of the invoicing.
 */
using Faturacao.Classes;
using SisoDb;

namespace Faturacao.API.V2
{
    /// <summary>
    /// Configurações gerais da faturação (um só registo)
    /// </summary>
    public class APIConfiguracoesGerais : API
    {
        public APIConfiguracoesGerais(string identCnn) : base(identCnn) { }

        public ConfiguracoesGerais Get()
        {
            // Takes whichever record comes first, so only one should ever be stored; returns null
            // before any is saved.
            using (ISession session = DB.GetSession())
                return session.Query<ConfiguracoesGerais>().FirstOrDefault();
        }

        public ConfiguracoesGerais Save(ConfiguracoesGerais dados)
        {
            using (ISession session = DB.GetSession())
            {
                // Upsert by Id: update when the record exists, insert otherwise.
                if (session.Exists<ConfiguracoesGerais>(dados.Id)) session.Update(dados);
                else session.Insert(dados);
            }
            return dados;
        }
    }
}
