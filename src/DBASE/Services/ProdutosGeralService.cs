/*
 * Maintains discount and fee types per school year, and multi-product entry types made of a header
 * (LancTipoMultiProduto) with product lines (LinhasTipoMultiProduto) linked by IdLancTipo. Headers
 * are found or created by school year and description, lines are saved one by one, and removing a
 * header also removes its lines. GetLinhasAgendaTipoMultiProduto turns a header's lines into
 * agenda lines, reading reference, description and price for each product through ArtigosServicos.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Faturacao.DBASE.Models;
using ServiceStack.OrmLite;
using Faturacao.Helpers;
using Faturacao.DBASE.Models.Produto;
using System.Linq;
using Faturacao.API.V1;
using Faturacao.DTOs;
using Faturacao.DBASE.Models.Agenda;

namespace Faturacao.DBASE.Services
{
    public class ProdutosGeralService : BaseService
    {
        public List<TipoTaxaDesconto> GetTiposTaxasDescontos(int anoLetivo)
        {
            using (IDbConnection conn = DBFactory.Open())
            {
                return conn.Where<TipoTaxaDesconto>(x => x.AnoLetivo == anoLetivo);
            }
        }

        public TipoTaxaDesconto SaveTipoTaxaDesconto(TipoTaxaDesconto info, string utilizador)
        {
            return Save(info, utilizador);
        }

        public void SaveTipoTaxaDesconto(List<TipoTaxaDesconto> lstInfo, string utilizador)
        {
            foreach (var i in lstInfo)
            {
                SaveTipoTaxaDesconto(i, utilizador);
            }
        }

        public TipoTaxaDesconto GetTipoTaxasDescontos(int id)
        {
            return Get<TipoTaxaDesconto>(id);
        }

        /// <summary>
        /// Get especifico para produtos multiplos
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public LancTipoMultiProduto GetLancTipoMultiProduto(int id)
        {
            return Get<LancTipoMultiProduto>(id);
        }

        public LancTipoMultiProduto GetLancTipoMultiProduto(int anoletivo, string descricao)
        {
            using (IDbConnection conn = DBFactory.Open())
            {
                return conn.FirstOrDefault<LancTipoMultiProduto>(x => x.AnoLetivo == anoletivo && x.Descricao == descricao);
            }
        }


        public LancTipoMultiProduto SaveLancTipoMultiProduto(int anoLetivo, string descricao, string utilizador)
        {
            var lanc = GetLancTipoMultiProduto(anoLetivo, descricao);

            // The header is found or created by school year and description. An existing header is
            // returned as it is, without saving, so utilizador is only recorded for new headers.
            if (lanc != null)
            {
                return lanc;
            }

            lanc = new LancTipoMultiProduto(0, descricao, anoLetivo);

            return Save(lanc, utilizador);
        }

        public List<LancTipoMultiProduto> GetListaLancTipoMultiProduto(int anoLetivo)
        {
            using (IDbConnection conn = DBFactory.Open())
            {
                return conn.Where<LancTipoMultiProduto>(x => x.AnoLetivo == anoLetivo);
            }
        }

        public List<LinhasTipoMultiProduto> GetLinhasTipoMultiProduto(int idLancTipo)
        {
            using (IDbConnection conn = DBFactory.Open())
            {
                return conn.Where<LinhasTipoMultiProduto>(x => x.IdLancTipo == idLancTipo);
            }
        }

        public LinhasTipoMultiProduto SaveLinhaTipoMultiProduto(LinhasTipoMultiProduto linha, string utilizador)
        {
            return Save(linha, utilizador);
        }

        public void SaveLinhasTipoMultiProduto(List<LinhasTipoMultiProduto> linhas, string utilizador)
        {
            // Each line goes straight to Save, just as SaveLinhaTipoMultiProduto does for one
            // line.
            foreach (var l in linhas)
            {
                Save(l, utilizador);
            }
        }

        public void RemoveLinhaTipoMultiProduto(int Id)
        {
            using (IDbConnection conn = DBFactory.Open())
            {
                conn.DeleteById<LinhasTipoMultiProduto>(Id);
            }
        }

        public void RemoveLancTipoMultiProduto(int id)
        {
            // An id of 0 returns at once, without opening a connection.
            if (id == 0) return;
            using (IDbConnection conn = DBFactory.Open())
            {
                // Both deletes run on the same connection: the header first, then every line with
                // that IdLancTipo, removed by hard delete rather than marked.
                conn.DeleteById<LancTipoMultiProduto>(id);
                conn.Delete<LinhasTipoMultiProduto>(x => x.IdLancTipo == id);
            }
        }

        public LinhasTipoMultiProduto GetLinhaTipoMultiProduto(int idProduto, int idLancTipo)
        {
            using (IDbConnection conn = DBFactory.Open())
            {
                return conn.FirstOrDefault<LinhasTipoMultiProduto>(x => x.IdProduto == idProduto && x.IdLancTipo == idLancTipo);
            }
        }

        public List<LinhasAgendaTipoMultiProduto> GetLinhasAgendaTipoMultiProduto(int idLancTipo)
        {
            List<LinhasAgendaTipoMultiProduto> lstLinhasAg = new List<LinhasAgendaTipoMultiProduto>();
            var lstLinha = this.GetLinhasTipoMultiProduto(idLancTipo);
            // No lines means an empty result, returned before any product lookup is made.
            if (lstLinha.Count == 0) return lstLinhasAg;
            var idsProdutos = lstLinha.Select(x => x.IdProduto).ToList();

            ArtigosServicos artServ = new ArtigosServicos(DBFactory.ConnectionString);
            // Product data is fetched in one call for all ids of the header rather than once per
            // line.
            var dictProdutos = artServ.GetDictIdProdutos(idsProdutos);

            foreach (var l in lstLinha)
            {
                var referencia = "";
                var descricao = "";
                var preco = 0.0;
                // A product missing from the dictionary still yields a line, with empty reference
                // and description and a price of 0.
                if (dictProdutos.ContainsKey(l.IdProduto))
                {
                    var artigo = dictProdutos[l.IdProduto];
                    referencia = artigo.Referencia;
                    descricao = artigo.Descricao;
                    preco = artigo.Preco;
                }
                // Each built line gets a new Guid string, its Quantidade comes from the stored
                // line, and its price and description come from the product lookup.
                var linha = new LinhaAgenda(0, 0, 0, l.IdProduto, descricao, descricao, referencia, 0, DateTime.Today, preco, 0, DateTime.Today, 0, "", preco, l.Quantidade, false, 0, "", new DateTime(1900, 1, 1), false, "", "", 0, false, "", "", "", Guid.NewGuid().ToString(), "", "", preco, true);
                linha.CalculaValorFinalQuantidadeVariavel(100); //não deve usar variavel, visto ser introduzida aqui
                // Each result pairs the stored line's ID with the built agenda line, so callers
                // can map it back to its LinhasTipoMultiProduto.
                lstLinhasAg.Add(new LinhasAgendaTipoMultiProduto(l.ID, linha));
            }
            return lstLinhasAg;
        }
    }
}
