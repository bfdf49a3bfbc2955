/*
 * Finds documents still pending payment that are old enough to incur a late-payment fine, then
 * issues the fine documents. GetDocumentosPendentesComMulta loads the fine tiers and the article
 * catalogue and asks the invoicing web service for pending documents in a date range. It drops
 * credit-note types and lines whose reference is not a known article, and prices a fine from the
 * days since the due date. CriarMultas turns each chosen entry into a one-line document on the web
 * service and stores the link between the original and the fine. Both use access record 1, read in
 * the constructor.
 */
using Faturacao.API.V1;
using Faturacao.Classes;
using Faturacao.DBASE.Services.Documentos;
using Faturacao.ExternalServices.Domain;
using Faturacao.ExternalServices.WebServiceFaturacao.Documentos;
using Faturacao.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Faturacao.Services
{
    public class DocumentosPendentesParaMultaService
    {
        string CnnIdent;
        AcessoServico DadosAcesso;
        Faturacao.API.V1.AcessoAoServico ApiAcesso;
        int AnoLetivo;

        public DocumentosPendentesParaMultaService(string cnnIdent, int anoLetivo)
        {
            CnnIdent = cnnIdent;
            AnoLetivo = anoLetivo;

            ApiAcesso = new AcessoAoServico(CnnIdent);
            // A missing access record is replaced by an empty one, as in MultasServices.
            DadosAcesso = ApiAcesso.Get(1);
            if (DadosAcesso == null)
                DadosAcesso = new AcessoServico(0, "", "", "", false, false);
        }


        /// <param name="di"></param>
        /// <param name="df"></param>
        /// <returns></returns>
        public List<DocumentoComMulta> GetDocumentosPendentesComMulta(DateTime? di, DateTime? df)
        {
            // Fine tiers and articles are reloaded on every call, so configuration changes apply
            // without recreating the service.
            var ConfMultas = new MultasServices(CnnIdent);
            var confMultas = ConfMultas.GetMultas();

            var apiArtigos = new ArtigosServicos(CnnIdent);
            var dcArt = new Dictionary<string, Faturacao.Classes.Artigos>();
            var hashArt = apiArtigos.GetDcArtigosReferencia();

            // Keys are upper-cased so that the line filter below matches references regardless of
            // case. Two keys differing only in case keep the later one.
            foreach (var k in hashArt.Keys)
                dcArt[k.ToUpper()] = hashArt[k];

            var faturacaoService = new WsFaturacaoDocumentosV2(DadosAcesso);
            var docsPendentes = faturacaoService.GetDocumentosPendentesParaMultas(di,df);


            var docsPendentesEMulta = new List<DocumentoComMulta>();

            // Credit notes can be pending too, but they are never fined.
            var tiposNotaDeCredito = DadosAcesso.GetTiposDocsNotaCredito();


            foreach (var doc in docsPendentes)
            {
                if(tiposNotaDeCredito.Contains(doc.TipoDoc))
                    continue;

                // Only lines whose trimmed, upper-cased reference is a known article are kept. The
                // list is changed in place, and this same list is carried into the result.
                doc.LinhasPendentes.RemoveAll(x=>!dcArt.ContainsKey(x.Referencia.Trim().ToUpper())); 

                if(doc.LinhasPendentes.Count== 0)
                    continue;

             


                // The amounts of lines with an active credit note are added back, so the fine base
                // is the debt before those credit notes. E.g. Pendente 100 with credit-note lines
                // totalling 20 gives a base of 120.
                var linhasComNotasDeCredito =  doc.LinhasPendentes.Where(x => x.TemNotaDeCreditoAssociada && x.CabecalhoNotaDeCreditoAtiva);

               double montanteNcredito =0;

               if(linhasComNotasDeCredito.Any())               
                    montanteNcredito =  linhasComNotasDeCredito.Select(x=>x.TotalLinhaNotaDeCredito).Sum();
               


                double montante = doc.Pendente ;
                var montanteTotalDivida = montante + montanteNcredito;

                // The due date must be in "dd-MM-yyyy" form. Any other number of parts skips the
                // document. A part that fails to parse becomes 0; a date that does not exist skips
                // the document.
                var string_datas = doc.DataVencStr.Split('-');



                if (string_datas.Length != 3)
                    continue;

                int diaVenc, mesVenc, anoVenc;
                int.TryParse(string_datas[0], out diaVenc);
                int.TryParse(string_datas[1], out mesVenc);
                int.TryParse(string_datas[2], out anoVenc);

                DateTime dataVenc;
                try { dataVenc = new DateTime(anoVenc, mesVenc, diaVenc); }
                catch (ArgumentOutOfRangeException) { continue; }

                // GetMulta returns the days since the due date and the matching tier's value. A
                // value of 0 means no tier applied.
                var multaParaCobrar = GetMulta(dataVenc, confMultas);

                var diasAtraso = multaParaCobrar.Item1;
                MultaCobrar multa = multaParaCobrar.Item2;

                if (multa.Multa == 0)
                    continue;

                double montanteParaMulta;
                // A fixed-amount tier charges its amount as is. A rate tier already holds the rate
                // as a fraction, so a 5% tier on a base of 120 gives 6.00 after rounding to two
                // decimals.
                if (multa.ByMontante)
                    montanteParaMulta = ((double)multa.Multa);
                    else
                montanteParaMulta = Utils.Arredonda((montanteTotalDivida * (double)multa.Multa), 2);


                // A very small base can round to zero, e.g. 0.05 × 0.04 = 0.002 gives 0.00, and
                // such documents are skipped.
                if(montanteParaMulta == 0)
                    continue;



                // For rate tiers, multiplying by 100 turns the stored fraction back into a
                // percentage for the receipt text.
                string motivoMulta = multa.ByMontante? $"Multa por falta de pagamento {multa.Multa}€" : $"Multa por falta de pagamento em {multa.Multa*100}%";

                // DataDoc holds the due date, not the issue date. ValorEmDivida is the fine base,
                // including credit notes, and ValorTotalDivida is the document total.
                DocumentoComMulta docMulta = new DocumentoComMulta()
                {
                    DataDoc = dataVenc,
                    DiasAtraso = diasAtraso,
                    IdDoc = doc.IdDoc,
                    Nif = doc.Nif,
                    Nome = doc.NomeCliente,
                    NumProcesso = doc.NumProcesso,
                    ValorEmDivida = montanteTotalDivida,
                    ValorMulta = montanteParaMulta,
                    ValorTotalDivida = doc.Total,
                    LinhasPendentes = doc.LinhasPendentes,
                    DescricaoParaRecibo = motivoMulta,
                    Doc = doc.Documento,
                    PerMulta = multa.Multa,
                    TemMultaPendente = doc.TemMultaPendente,
                    TipoMulta = multa.ByMontante? "€" : "%",
                };
             


            
                docsPendentesEMulta.Add(docMulta);
            }

            return docsPendentesEMulta;
        }

        /// <param name="Serie"></param>
        /// <param name="documentosAMultar"></param>
        /// <returns></returns>
        public List<ResultadosFaturacao> CriarMultas(string Serie, List<DocumentoComMulta> documentosAMultar, string utilizador, string tipoDoc)
        {
            var res = new List<ResultadosFaturacao>();



            var ConfMultas = new MultasServices(CnnIdent);
            var confMultas = ConfMultas.GetMultas();

            // Without fine tiers nothing is issued, and a single failed result carrying the
            // message is returned.
            if (confMultas == null || !confMultas.Any())
            {
                res.Add(new ResultadosFaturacao("", "", false, "Falta configurar as multas", "", "", "", "", "", 0, "", "",""));
                return res;
            }

            var faturacaoService = new WsFaturacaoDocumentosV2(DadosAcesso);

            var serviceDocs = new DocumentosVendaService();



            // Each fine is created on its own. A failure is recorded and the loop goes on, so
            // fines already created stay in place.
            foreach (var doc in documentosAMultar)
            {
                double ValorMulta = doc.ValorMulta;
                // The country is set to MZ for every fine customer.
                var docCli = new DadosCliente()
                {
                    Nome = doc.Nome,
                    Nif = doc.Nif,
                    NumProcesso = doc.NumProcesso,
                    Country = "MZ",
                };


                // The fine is one line with quantity 1, the fine product code and the computed
                // value, so the document total equals ValorMulta.
                var linhaDoc = new LinhasDocumento()
                {
                    Descricao = "Multa referente ao documento " + doc.Doc,
                    Referencia = FaturacaoService.CODPRODUTO_MULTAS,
                    Quantidade = 1,
                    Valor = ValorMulta

                };


                // A fresh GUID marks each request and is copied onto the returned data on success.
                var docForPrimavera = new Documento(docCli, new List<LinhasDocumento>() { linhaDoc })
                {

                    Serie = Serie,
                    CDU_ANO = doc.AnoCurricular,
                    CDU_TURMA= doc.Turma,
                    TipoDocumento = tipoDoc,
                    TotalDocumento = linhaDoc.Valor,
                    DocGuid = Guid.NewGuid().ToString(),
                    NifResponsavel = doc.Nif,
                   };


                var docCriado = faturacaoService.CriaDocumento(docForPrimavera, CnnIdent, utilizador);


                // Success needs both the flag and returned data. Otherwise the service message is
                // put into a failed result that keeps the customer and document type.
                if (docCriado.Success && docCriado.Dados != null)
                {
                    string identDocCriado = $"{docCriado.Dados.TipoDocumento} {docCriado.Dados.Serie}/{docCriado.Dados.Numero}";

                    docCriado.Dados.NifResponsavel = doc.Nif;
                    docCriado.Dados.DocGuid = docForPrimavera.DocGuid;
                    string msg = $" Multa referente ao documento {doc.Doc} gerada com sucesso {identDocCriado}";
                    
                    res.Add(new ResultadosFaturacao("", "", true, msg, docForPrimavera.Cliente.Nome, docForPrimavera.Cliente.Nif, identDocCriado, docCriado.Dados.IDdoc, docCriado.Dados.TipoDocumento, docCriado.Dados.Numero, docCriado.Dados.Serie, docForPrimavera.Cliente.CodEntidade  ,docCriado.Dados.TipoDocumento));


                    // The link between the original and the fine is stored only when the original
                    // id is known. It is saved after the success result has been added.
                    if(!string.IsNullOrEmpty(doc.IdDoc))
                    serviceDocs.SaveDocumentoMulta(new Faturacao.DBASE.Models.Documentos.DocumentoMulta(0, doc.IdDoc, docCriado.Dados.IDdoc), utilizador);
               
               }
               else
                    res.Add(new ResultadosFaturacao("", "",  false, docCriado.Message, docForPrimavera.Cliente.Nome, docForPrimavera.Cliente.Nif, "", "", "", 0 ,"", docForPrimavera.Cliente.CodEntidade, docForPrimavera.TipoDocumento));

            }

        

            return res;
        }

        /// <summary>
        /// Works like GetMulta but returns only a rate as a fraction, and counts days from today's
        /// midnight instead of the current time.
        /// </summary>
        Tuple<int, decimal> GetPercentagemMulta(DateTime dataDoc, List<Multa> confMultas)
        {
            var dias = (int)Math.Ceiling((DateTime.Now.Date - dataDoc).TotalDays);
            // The first tier whose inclusive DiaDe..DiaAte range holds the day count wins, so list
            // order decides overlaps.
            var multaAplicar = confMultas.FirstOrDefault(x => dias >= x.DiaDe && dias <= x.DiaAte);

            if (multaAplicar != null)
                return Tuple.Create(dias, multaAplicar.Taxa / 100);

            // A tier with DiaAte 0 is open-ended and is tried only when no bounded tier matched.
            multaAplicar = confMultas.FirstOrDefault(x => dias >= x.DiaDe && x.DiaAte == 0);
            if (multaAplicar != null)
                return Tuple.Create(dias, multaAplicar.Taxa / 100);

            return Tuple.Create(dias, (decimal)0);

        }

        /// <summary>
        /// Multa holds either a currency amount or a fractional rate, depending on ByMontante.
        /// </summary>
        class MultaCobrar
        {
            public decimal Multa { get; set; }
            public bool ByMontante { get; set; }
        }

        Tuple<int, MultaCobrar> GetMulta(DateTime dataDoc, List<Multa> confMultas)
        {
            // Using the current time rounds any part of a day up. E.g. a due date of yesterday at
            // midnight, checked at 10:00 today, is 1.42 days, which becomes 2. A due date in the
            // future gives zero or negative days.
            var dias = (int)Math.Ceiling((DateTime.Now - dataDoc).TotalDays);
            // Tiers are chosen as in GetPercentagemMulta: a bounded inclusive range first, then an
            // open-ended tier.
            var multaAplicar = confMultas.FirstOrDefault(x => dias >= x.DiaDe && dias <= x.DiaAte);


            var multa = new MultaCobrar();

            if (multaAplicar != null)
            {
                if (multaAplicar.ByMontante)
                {
                    multa.Multa = multaAplicar.Montante;
                    multa.ByMontante = true;
                }
                else
                {
                    // Taxa is stored as a percentage, e.g. 5 becomes 0.05.
                    var taxa = multaAplicar.Taxa / 100;
                    multa.Multa = taxa;
                    multa.ByMontante = false;
                }

                return Tuple.Create(dias, multa);
            }

            multaAplicar = confMultas.FirstOrDefault(x => dias >= x.DiaDe && x.DiaAte == 0);
            if (multaAplicar != null)
            {
                if (multaAplicar.ByMontante)
                {
                    multa.Multa = multaAplicar.Montante;
                    multa.ByMontante = true;
                }
                else
                {
                    var taxa = multaAplicar.Taxa / 100;
                    multa.Multa = taxa;
                    multa.ByMontante = false;
                }
                return Tuple.Create(dias, multa);
            }


            // When no tier matches, the fine is zero, which the caller treats as nothing to
            // charge.
            multa.Multa = 0;
            multa.ByMontante = false;


            return Tuple.Create(dias, multa);

        }

    }
}
