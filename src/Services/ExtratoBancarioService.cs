/*
 * Matches bank transfers from a spreadsheet statement to customers' open invoices.
 * RecolheDadosDoExcel skips rows until the "Data Lançamento" header cell. After it, the method
 * keeps rows in the date window whose description starts with the digital-transfer prefix and that
 * are not marked as handled. GetListaPagamentosParaRecibo groups those transfers by the number in
 * their description and loads pending documents from the web service. It keeps invoice types whose
 * process number has a group, then spends each transfer over that student's oldest documents
 * first. It emits one payment row per document reached, or a zero-value row when nothing is left
 * to pay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Faturacao.API.V1;
using Faturacao.Classes;
using Faturacao.DTOs;
using Faturacao.ExternalServices.Domain;
using Faturacao.ExternalServices.WebServiceFaturacao;
using Faturacao.Helpers;
using InovarMais.Core.Extensions.Data;
using System.Data;
using Faturacao.ExternalServices.WebServiceFaturacao.Clientes;

namespace Faturacao.Services
{
    public class ExtratoBancarioService
    {
        /// <summary>
        /// Columns are read by position, not by name: 0 posting date, 1 value date, 2 description,
        /// 3 amount, 4 balance, 5 currency, 6 notes, 7 handled flag. A table with fewer than eight
        /// columns gives an empty list.
        /// </summary>
        public List<ExtratoBancario> RecolheDadosDoExcel(System.Data.DataTable dtExtrato, DateTime dataInicio, DateTime dataFim)
        {
            List<ExtratoBancario> listaRetorno = new List<ExtratoBancario>();
            if (dtExtrato == null || dtExtrato.Rows.Count == 0)
                return listaRetorno;

            // Rows above the header, such as titles or account data, are ignored. The header row
            // itself is not returned.
            bool beginRead = false;
            List<string> listaStrProperties = dtExtrato.ColumnNames();


            if (listaStrProperties.Count < 8)               
                return listaRetorno;         
        
            foreach (System.Data.DataRow dr in dtExtrato.Rows)
            {
                if (beginRead)
                {
                    #region "dataLancamento"
                    string dataLancamentoStr = dr.Try(listaStrProperties[0], "").TrimEnd();
                    // An unparseable date leaves MinValue, which skips the row.
                    DateTime.TryParse(dataLancamentoStr, out DateTime dataLancamento);
                    if (dataLancamento == DateTime.MinValue)
                    {
                         continue;
                    }

                    // Both bounds are inclusive and compared with full date-time values.
                    if(dataLancamento < dataInicio || dataLancamento > dataFim)
                    {
                        continue;
                    }


                    #endregion

                    #region "dataValor"

                    string dataValorStr = dr.Try(listaStrProperties[1], "");
                    DateTime.TryParse(dataValorStr, out DateTime dataValor);

                    if (dataValor == DateTime.MinValue)
                    {
                        continue;
                    }
                    #endregion

                    #region "descricao"

                    string descricao = dr.Try(listaStrProperties[2], "").TrimEnd();
           
                           

                    // Only descriptions beginning with this exact, case-sensitive prefix count as
                    // payments. The matching number is later taken from this description.
                    if(!descricao.StartsWith("TRF IBAN DIGITAL REF"))
                    {
                        continue;

                    }

                    #endregion

                     #region "montante"
                    double montante = dr.Try(listaStrProperties[3], 0D);
                    #endregion

                #region "saldoCont"
                double saldoCont = dr.Try(listaStrProperties[4], 0D);

                    #endregion

                #region "moedas"
                    string moedas = dr.Try(listaStrProperties[5], "").TrimEnd();
                    #endregion
                    #region "notas"
                    string notas = dr.Try(listaStrProperties[6], "");

                    #endregion

                #region "tratado"
                    string tratado = dr.Try(listaStrProperties[7], "").TrimEnd();
                    // Only the exact text "Sim" marks a row as handled, and handled rows are
                    // dropped.
                    bool tratadoBool = tratado == "Sim" ? true : false;
                    #endregion


                    if(tratadoBool)
                    {
                        continue;
                    }                


                    listaRetorno.Add(new ExtratoBancario(dataLancamento, dataValor, descricao, montante, saldoCont, moedas, notas, tratadoBool));
                }
                else
                {
                    // The header is found by the first column's text alone.
                    if (dr.Try(listaStrProperties[0], "").TrimEnd() == "Data Lançamento")
                    {
                        beginRead = true;
                    }
                }
              
            }


            return listaRetorno;
        }


        public List<DadosMB> GetListaPagamentosParaRecibo(DateTime dataInicio, DateTime dataFim, AcessoServico acesso, DataTable dtExtrato)
        {
            List<DadosMB> retorno = new List<DadosMB>();

            var listaExtratoBancarios = RecolheDadosDoExcel(dtExtrato, dataInicio, dataFim);

            if(listaExtratoBancarios.Count == 0) return retorno;

            Dictionary<string, List<ExtratoBancario>> extrato = new Dictionary<string, List<ExtratoBancario>>();

            foreach(ExtratoBancario item in listaExtratoBancarios)
            {
                // Leading zeros are trimmed, so "000123" and "123" fall into the same group. The
                // result is compared with NumProcesso as it stands.
                string num = item.GetNumeroDaDescricao().TrimStart(new char[] { '0'});
                if(!Utils.IsNumeric(num))
                {
                    continue;
                }

                if (!extrato.ContainsKey(num))
                    extrato.Add(num, new List<ExtratoBancario>());

                // Within a group, transfers keep their statement order, which decides which
                // transfer pays which document.
                extrato[num].Add(new ExtratoBancario(item.DataLancamento, item.DataValor, item.Descricao, item.Montante, item.SaldoCont, item.Moeda, item.Notas, item.Tratado));
            }

            #region "Extrato"

            var wSFaturacaoClientes = new WsFaturacaoClientes(acesso);
            string msgErro = "";

            // Pending documents are requested from 1 January 2015 to the end of the current year,
            // whatever the statement window.
            var clientesPendentes = wSFaturacaoClientes.GetPendentes( out msgErro, new DateTime(2015, 1, 1), new DateTime(DateTime.Today.Year, 12, 31));

            // Documents are sorted oldest first, then by number, and the allocation below pays
            // them in this order.
            clientesPendentes = clientesPendentes.OrderBy(x => x.DataDoc).ThenBy(y => y.Numero).ToList();

            Dictionary<string, List<DocumentosPendentes>> pendentesCliente = new Dictionary<string, List<DocumentosPendentes>>();

            // Only these invoice types are offered for payment.
            HashSet<string> tiposDocFaturas = acesso.GetTiposDocsFaturas();   

            foreach (var key in extrato.Keys)
            {
                pendentesCliente[key] = new List<DocumentosPendentes>();
            }

            foreach (var item in clientesPendentes)
            {
                //nao tem nem tem nº de processo
                if (string.IsNullOrWhiteSpace(item.NumProcesso))
                {
                    continue;
                }

                // Documents of any other type, such as credit notes, are left out before matching.
                if(!tiposDocFaturas.Contains(item.TipoDoc))
                {
                  continue;
                }              

                //tem no extrato
                if (!extrato.ContainsKey(item.NumProcesso)) continue;

                if (!pendentesCliente.ContainsKey(item.NumProcesso)) pendentesCliente.Add(item.NumProcesso, new List<DocumentosPendentes>());

                pendentesCliente[item.NumProcesso].Add(item);
            }

            if(pendentesCliente.Count == 0)
                return retorno;

          

            foreach (var keyProcesso in extrato.Keys)
            {
                var listaExtratoParaTratar = extrato[keyProcesso];

                if (listaExtratoParaTratar.Count == 0) continue;

                if (!pendentesCliente.ContainsKey(keyProcesso)) continue;

                // Collects every document a transfer of this process touched, including ones only
                // partly paid. They are removed before the next transfer runs.
                List<DocumentosPendentes> documentosTratados = new List<DocumentosPendentes>();

             


                var documentosCliente = pendentesCliente[keyProcesso];

                foreach (var itemExtrato in listaExtratoParaTratar)
                {

                    // Documents the previous transfer reached are removed here, so a later transfer
                    // for the same student moves on to the next ones.
                    if(documentosTratados.Count > 0)
                    {
                        foreach (var itemRemov in documentosTratados)
                        {
                            documentosCliente.Remove(itemRemov);
                        }
                    }

                    // When no document is left, the transfer still yields a row worth 0.00 with no
                    // document attached. The loop below then has nothing to pay.
                    if (documentosCliente.Count == 0)
                    {
                        string dataPagamentoStr2 = itemExtrato.DataLancamento.ToString("dd-MM-yyyy");
                        ExtratoBancario extratoNovo2 = new ExtratoBancario(itemExtrato.DataLancamento, itemExtrato.DataValor, itemExtrato.Descricao, itemExtrato.Montante, itemExtrato.SaldoCont, itemExtrato.Moeda, itemExtrato.Notas, itemExtrato.Tratado);


                        DadosMB dad = new DadosMB()
                        {
                            Data = extratoNovo2.DataLancamento,

                            DataPagamento = dataPagamentoStr2,
                            Documento = "",
                            Processo = keyProcesso,
                            Referencia = "",
                            IDDocumento = "",
                            Valor = 0.ToString("0.00"),
                            NomeCliente = $"Processo nº {keyProcesso}",
                            NIF = "",
                            DocumentoPrimavera = null,
                            Extrato= extratoNovo2

                        };

                        retorno.Add(dad);

                    }

                    foreach (var clientePendente in documentosCliente)
                    {
                        // The transfer is used up: the invoices left wait for the next one.
                        if (itemExtrato.MontanteRestante <= 0) break;

                        // Each row gets its own snapshot of the transfer, holding the remainder
                        // left after this document.
                        ExtratoBancario extratoNovo = new ExtratoBancario(itemExtrato.DataLancamento, itemExtrato.DataValor, itemExtrato.Descricao, itemExtrato.Montante, itemExtrato.SaldoCont, itemExtrato.Moeda, itemExtrato.Notas, itemExtrato.Tratado);

              
                        documentosTratados.Add(clientePendente);//na primeira passagem
                        //os documentoes sao por ordem, entao na iteracao do extrato 
                        //a @documentosCliente deixa os tratados para ser removidos

                        double add = itemExtrato.MontanteRestante;

                        // add becomes the smaller of the remainder and the pending amount, and
                        // equal values keep the remainder. E.g. 50 remaining against 80 pending
                        // pays 50, and 100 against 80 pays 80.
                        if(itemExtrato.MontanteRestante > clientePendente.Pendente)
                            add = clientePendente.Pendente;

                        if (itemExtrato.MontanteRestante <  clientePendente.Pendente)
                            add = itemExtrato.MontanteRestante;
 


                        // The remainder can go negative. For example, 50 against 80 pending leaves
                        // -30, which ends this transfer's pass.
                        double r = Utils.Arredonda(itemExtrato.MontanteRestante - clientePendente.Pendente, 2);
                        itemExtrato.MontanteRestante = r;
                        extratoNovo.MontanteRestante = r;
                        // ValorAPagar is set on the pending document before it is wrapped in a
                        // Documento.
                        clientePendente.ValorAPagar = add;

                        var num = clientePendente.NumProcesso;
                        var docSer = clientePendente.Documento;
                        var data = clientePendente.DataDoc;

                        Documento doc = new Documento(clientePendente);

                            string dataPagamentoStr = extratoNovo.DataLancamento.ToString("dd-MM-yyyy");
                    // Data is the document's date, while DataPagamento is the transfer's posting
                    // date in dd-MM-yyyy form.
                    DadosMB dad = new DadosMB()
                    {
                        Data = data,

                        DataPagamento = dataPagamentoStr,
                        Documento = docSer,
                        Processo = num,
                        Referencia = "",
                        IDDocumento = clientePendente.IdDoc,
                        Valor = add.ToString("0.00"),
                        NomeCliente = clientePendente.NomeCliente,
                        NIF = clientePendente.Nif,           
                        DocumentoPrimavera = doc,
                        Extrato= extratoNovo

                    };

                        retorno.Add(dad);

                    }
                }
            }

            #endregion


            return retorno;  


        }



    }
}
