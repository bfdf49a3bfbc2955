/*
 * Sends the products read for a connection to an external billing service one at a time and
 * collects the failure messages. The constructor loads the access settings once, and every later
 * call reuses them. An empty returned list means every product was accepted.
 */
using Faturacao.API.V1;
using Faturacao.Classes;
using Faturacao.ExternalServices.Domain;
using Faturacao.ExternalServices.WebServiceFaturacao.Produtos;
using InovarMais.Core;
using System;
using System.Collections.Generic;
using static InovarMais.Core.SQL;

namespace Faturacao.Services
{
    public class ProdutosService
    {
        ArtigosServicos ApiProdutos;
        AcessoAoServico ApiAcesso;
        AcessoServico DadosAcesso;

        public ProdutosService(string CnnIdent)
        {
            ApiProdutos = new ArtigosServicos(CnnIdent);
            ApiAcesso = new AcessoAoServico(CnnIdent);
            DadosAcesso = ApiAcesso.Get(1);
            // With no access record, empty placeholder settings with id 0 are used. WsUrl is
            // forced to an empty string so later code never sees it as null.
            if (DadosAcesso == null) DadosAcesso = new AcessoServico(0, "", "", "", false, false);
            if (DadosAcesso.WsUrl == null) DadosAcesso.WsUrl = "";
        }

        public List<Artigos> GetProdutos()
        {
            return ApiProdutos.Get(false);
        }

        public List<string> CriaProdutosNoPrimavera()
        {
            List<Artigos> LstProdutos = GetProdutos();
            return CriaProdutosNoPrimavera(LstProdutos);
        }

        public List<string> CriaProdutosNoPrimavera(List<Artigos> LstProdutos)
        {
            List<string> Result = new List<string>();
            try
            {
                var WsProduto = new WsFaturacaoProdutos(DadosAcesso);
                foreach (var P in LstProdutos)
                {
                    var ApiProd = WsProduto.GuardarProduto(P);
                    // Only failures are recorded, and the service's own message is used for each.
                    if (!ApiProd.Success) Result.Add(ApiProd.Message);
                }
            }
            catch (Exception)
            {
                // An exception ends the loop. Messages already gathered for earlier products are
                // kept, and this generic message is added after them.
                Result.Add("Não foi possivel guardar o produto. Verifique se as definições estão correctas em Diversos->Faturação->Serviços Externos");
            }
            return Result;
        }

    }
}
