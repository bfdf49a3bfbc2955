/*
 * Manages the product configuration per level and meal grouping: reads, saves and hard deletes of
 * ConfProdutoCiclo rows, plus a uniqueness check before saving. Rows are filtered to a grouping
 * with PertenceAgrupamento and indexed by GetKeyCicloAgrupamento, so the filtered list and the
 * dictionary follow the same grouping rules.
 */
using ServiceStack.OrmLite;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Faturacao.DBASE.Models;
using Faturacao.ExternalServices.Domain;
using Faturacao.API.V1;

namespace Faturacao.DBASE.Services
{
    public class ConfProdutoCicloService : BaseService
    {
        /// <summary>
        /// The field is static, so the lock in ExisteNivel is shared by every instance of the
        /// service within the process.
        /// </summary>
        private static object Semaforo = new object();

        public ConfProdutoCiclo GetId(int Id)
        {
            return Get<ConfProdutoCiclo>(Id);
        }

        public bool ExisteNivel(int ID, int IdNivel, long IdSIGE, AgrupamentoRefeicoesSIGE agrupamento)
        {
            lock (Semaforo)
            {
                ConfProdutoCiclo p;
                using (IDbConnection conn = DBFactory.Open())
                {
                    // The condition x.ID != ID lets a row being edited pass the check against
                    // itself. For the Escalao grouping the match is on EscalaoID; otherwise it is
                    // on TipoRefeicaoID among rows with EscalaoID 0.
                    if (agrupamento == AgrupamentoRefeicoesSIGE.Escalao)
                        p = conn.Where<ConfProdutoCiclo>(x => x.IdNivel == IdNivel && x.EscalaoID == IdSIGE && x.ID != ID).FirstOrDefault();
                    else
                        p = conn.Where<ConfProdutoCiclo>(x => x.IdNivel == IdNivel && x.TipoRefeicaoID == IdSIGE && x.EscalaoID == 0 && x.ID != ID).FirstOrDefault();
                }
                return p != null;
            }
        }

        public ConfProdutoCiclo SaveConf(ConfProdutoCiclo p, string Utilizador)
        {
            return Save(p, Utilizador);
        }

        public List<ConfProdutoCiclo> GetAll()
        {
            return Get<ConfProdutoCiclo>();
        }

        public List<ConfProdutoCiclo> GetAll(AgrupamentoRefeicoesSIGE agrupamento)
        {
            return GetAll().FindAll(x => x.PertenceAgrupamento(agrupamento));
        }

        /// <summary>
        /// GetDcIdNivelTipoRefeicaoProduto: dicionário das configurações do agrupamento, indexado pela chave de ciclo do agrupamento
        /// </summary>
        public Dictionary<string, ConfProdutoCiclo> GetDcIdNivelTipoRefeicaoProduto(AgrupamentoRefeicoesSIGE agrupamento)
        {
            var dc = new Dictionary<string, ConfProdutoCiclo>();
            var list = GetAll(agrupamento);
            foreach (var p in list)
            {
                // Rows that share a key overwrite each other, and the last one read wins.
                dc[p.GetKeyCicloAgrupamento(agrupamento)] = p;
            }
            return dc;
        }

        public void Remove(int Id)
        {
            using (IDbConnection conn = DBFactory.Open())
            {
                // Hard delete by id, unlike the soft delete in DeleteAtividade.
                conn.DeleteById<ConfProdutoCiclo>(Id);
            }
        }
    }
}
