/*
 * Covers student billing and MB Way payments, with each method building its own service,
 * web-service and SQL objects and sharing no state between calls. Sales documents and their
 * settlements are saved locally under an agenda entry, documents are mapped to dedicated IBANs,
 * and student process numbers are found from a document or a NIF. For MB Way, MBwaySetPedido sends
 * a request and, when it is accepted, stores it locally keyed by the remote IdPedido.
 * CriaRecibosPedidoMBway later queries the states of those ids, matches paid ones to the stored
 * records and creates a receipt for each through CriaRecibo. Most methods first read the access
 * configuration row with key 1 and stop when it is missing.
 */
using Faturacao.API.V1;
using Faturacao.Logs.Models;
using Faturacao.ExternalServices.WebServiceFaturacao.Documentos;
using Faturacao.ExternalServices.WebServiceFaturacao;
using Faturacao.ExternalServices;
using Faturacao.ExternalServices.Domain;
using Faturacao.Helpers;
using Faturacao.DBASE.Models.Documentos;
using Faturacao.DBASE.Services.Documentos;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core;
using InovarMais.Core.Shared;
using InovarMais.Core.Extensions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using static InovarMais.Core.SQL;
using static Faturacao.ExternalServices.WebServiceFaturacao.Documentos.WsFaturacaoDocumentosV3;
namespace Faturacao.Services {
	public partial class FaturacaoService {

		//devolve os ids dos documentos enviados por email com sucesso
		public HashSet<string> GetIdDocEnviadosComSucessoEmail(List<EnvioDeEmail> lst) {
			// A set is returned, so a document listed in several sends appears once.
			var res = new HashSet<string>();
			foreach (var envio in lst) {
				// A send counts only when it has documents, an empty Erro and an Estado of exactly
				// "Enviado". For example, a send with Estado "Enviado" and Erro "timeout"
				// contributes nothing.
				if (envio.Documentos == null) continue;
				foreach (var docEmail in envio.Documentos) {
					if (string.IsNullOrEmpty(docEmail.IDDoc)) continue;
					if (!string.IsNullOrEmpty(envio.Erro)) continue;
					if (envio.Estado != "Enviado") continue;
					res.Add(docEmail.IDDoc);
				}
			}
			return res;
		}

		//grava o documento de venda na agenda e as respetivas liquidacoes
		public void GravaDocumentoVendaNaAgenda(DocumentosHistorico Doc, int IdAgenda, AcessoServico DadosAcesso, string CnnIdent, string Utilizador, int IdAluno, string AnoEscolar, string Turma, bool NotaPagamento) {
			// The sales document is saved only when no document with this Iddoc is stored yet. A
			// document that already exists is left as it is, including its IdAgenda.
			var docService = new DocumentosVendaService();
			if (!docService.ExisteDoc(Doc.Iddoc)) {
				// IdAgenda, AnoEscolar, Turma and NotaPagamento come from the caller and link the
				// copied history record to the agenda entry.
				var docVenda = new DocumentoDeVenda(0, Doc.Iddoc, Doc.Entidade, Doc.NomeEnt, Doc.NIF,
					Doc.TipoDoc, Doc.TipoDoc, Doc.Serie, Doc.NumDoc,
					Doc.DataDoc, Doc.DataVenc, Doc.ValorTotal, Doc.Anulado, Doc.CAE, "",
					Doc.ModoPag, Doc.CondPag, Doc.DataIntroducao, Doc.DataUltimaActualizacao,
					IdAgenda, AnoEscolar, Turma, NotaPagamento);
				docService.SaveDocumento(docVenda, Utilizador);
			}

			var ws = new WsFaturacaoDocumentosV3(DadosAcesso);
			var liqService = new DocumentosLiquidacaoService();
			var erro = "";
			// Settlements are fetched from the web service for this single document.
			var liquidacoes = ws.GetLiquidacoesDocumento(ref erro, new List<string>() { Doc.Iddoc });

			foreach (var liq in liquidacoes) {
				// Receipts already stored by IdRecibo are skipped together with their lines, so
				// each receipt is saved once.
				if (liqService.ExisteDoc(liq.Recibo.IdRecibo)) continue;

				var recibo = liq.Recibo;
				var linhas = liq.LinhaRecibo;
				var docLiq = new DocumentoDeLiquidacao(0, recibo.IdRecibo, recibo.NomeCli, recibo.Entidade, recibo.NIF,
					recibo.DataDoc, recibo.TipoDoc, recibo.TipoDoc, recibo.Serie, recibo.NumDoc,
					recibo.Valor, recibo.ModoPag, recibo.Obs, recibo.DataIntro, recibo.DataAtualizacao, IdAgenda);
				// The returned object replaces the constructed one, whose ID was 0. Its ID is what
				// each line below stores as its parent.
				docLiq = liqService.SaveDocumento(docLiq, Utilizador);

				foreach (var linha in linhas) {
					var linhaLiq = new LinhaDocumentoDeLiquidacao(0, linha.IdLinha, linha.IdRecibo, docLiq.ID,
						linha.ValorRecebido, linha.ValorPendente, linha.TipoDocOrig, linha.SerieOrig, linha.NumDocOrig, linha.IdDoc);
					liqService.SaveLinhaDocumento(linhaLiq, Utilizador);
				}
			}
		}

		/// <summary>
		/// Maps each ExternalIDdoc to a dedicated IBAN built from the configured base IBAN and the
		/// student's process number, found through document, agenda and student. An empty id list
		/// returns an empty map without querying.
		/// </summary>
		public Dictionary<string, string> GetDicIdDocumento_IBANDedicado(AcessoServico Dados, List<string> LstIdsDocs) {
			Dictionary<string, string> res = new Dictionary<string, string>();
			if (LstIdsDocs.Count == 0) return res;
			string ibanDedicado = Dados.IBANdedicado;

			var sql = @"SELECT Doc.ExternalIDdoc,Aluno.NumeroProcesso,Doc.NIFEntidade FROM FATURACAO_DocumentoDeVenda Doc
					JOIN FATURACAO_Agenda Ag ON Ag.ID=Doc.IdAgenda
					JOIN I_IdentAluno Aluno ON Aluno.PK_IdentAluno=Ag.IdAluno
					WHERE Doc.ExternalIDdoc IN ";


			// Utils.QInBatched calls the lambda with a parameter whose SqlIn text is appended
			// after IN, and the rows come back as one DataTable.
			var dt = Utils.QInBatched(
					bdItem: BdItem.Faturacao,
					LstIdsDocs, inParam => {
						return sql + inParam.SqlIn;
					}
				);



			foreach (DataRow r in dt.Rows) {
				var extid = r.Try("ExternalIDdoc", "");
				// The process number is read as an int that defaults to 0, so a row without one is
				// turned into an IBAN from "0".
				var nproc = r.Try("NumeroProcesso", 0);
				var nif = r.Try("NIFEntidade", "");
				var iban = Utils.CalculaIBAN_Dedicado(ibanDedicado, nproc.ToString());
				// Documents whose computed IBAN fails validation are left out, so callers must
				// expect missing keys.
				if (!Utils.IBAN_Dedicado_Valido(iban)) {					
					continue;
				}
				// If the join yields several rows for one document, the first one wins.
				if (!res.ContainsKey(extid))
					res.Add(extid, iban);
			}
			return res;
		}


		//retorna o nr de processo do aluno sendo que se receber o nif, e é aluno retorna
		//se idDoc, procura no docs de venda
		//se nif, procura no aluno
		public string GetNumeroProcessoAlunoVendas(string idDoc, string nif) {
			// A non-blank nif is used as given. Only a blank one is replaced by the NIF of the
			// sales document, and "" is returned when that document isn't found.
			if (string.IsNullOrWhiteSpace(nif)) {
				var docService = new DocumentosVendaService();
				var doc = docService.GetDocumento(idDoc);
				if (doc == null) return "";
				nif = doc.NIFEntidade;
			}
			// A NIF of "0" or a non-numeric one returns "" without a query. For example, "PT123"
			// gives "".
			if (nif == "0" || (!Faturacao.Helpers.Utils.IsNumeric(nif))) return "";

			var sql = @"SELECT NumeroProcesso FROM I_IdentAluno WHERE NFiscal = @nif ";

			var dt = Q(BdItem.Faturacao, sql, Parameter<string>("nif", nif.EscapeToSql()));
			if (dt.Rows.Count == 0) {
				return "";
			}
			// When several students share the NIF, the first row returned is used, and "" also
			// means no student has it.
			return dt.Rows[0].Try("NumeroProcesso", "");
		}
		//retorna o nr de processo do aluno sendo que se receber o nif, e é aluno retorna
		//se idDoc, procura no docs de recibo
		//se nif, procura no aluno
		public string GetNumeroProcessoAlunoRecibos(string idDoc, string nif) {
			// Works like GetNumeroProcessoAlunoVendas but takes the NIF from the stored receipt.
			if (string.IsNullOrWhiteSpace(nif)) {
				var docService = new DocumentosLiquidacaoService();
				var doc = docService.GetDocumento(idDoc);
				if (doc == null) return "";
				nif = doc.NIF;
			}
			if (nif == "0" || (!Faturacao.Helpers.Utils.IsNumeric(nif))) return "";


			var sql = @"SELECT NumeroProcesso FROM I_IdentAluno WHERE NFiscal = @nif ";

			var dt = Q(BdItem.Faturacao, sql, Parameter<string>("nif", nif.EscapeToSql()));
			if (dt.Rows.Count == 0) {
				return "";
			}
			return dt.Rows[0].Try("NumeroProcesso", "");
		}
		//retorna o nr de processo do aluno sendo que se receber o nif, e é aluno retorna
		//se idDoc, procura no docs de conta corrente
		//se nif, procura no aluno
		public string GetNumeroProcessoAlunoDocsCC(string idDoc, string nif) {
			// Works like GetNumeroProcessoAlunoVendas but takes the NIF from the stored pending
			// current-account document.
			if (string.IsNullOrWhiteSpace(nif)) {
				var docService = new DocumentosPendentesCCService();
				var doc = docService.GetDocumento(idDoc);
				if (doc == null) return "";
				nif = doc.NIFEntidade;
			}
			if (nif == "0" || (!Faturacao.Helpers.Utils.IsNumeric(nif))) return "";


			var sql = @"SELECT NumeroProcesso FROM I_IdentAluno WHERE NFiscal = @nif ";

			var dt = Q(BdItem.Faturacao, sql, Parameter<string>("nif", nif.EscapeToSql()));
			if (dt.Rows.Count == 0) {
				return "";
			}
			return dt.Rows[0].Try("NumeroProcesso", "");
		}

		/// <summary>
		/// Looks the student up by primary key and returns "" when there is no row.
		/// </summary>
		public string GetNumeroProcessoAluno(int idAluno) {

			var sql = @"SELECT NumeroProcesso FROM I_IdentAluno WHERE PK_IdentAluno = @idAluno ";

			var dt = Q(BdItem.Faturacao, sql, Parameter<int>("idAluno", idAluno));
			if (dt.Rows.Count == 0) {
				return "";
			}
			return dt.Rows[0].Try("NumeroProcesso", "");
		}

		/// <summary>
		/// Success is false only when the configuration is missing or incomplete. Otherwise Success
		/// is true and Dados holds the MBWayAtivo flag, so Success alone does not mean the service
		/// is active.
		/// </summary>
		public APIResponse<bool> MBwayAtivo(string cnnIdent) {
			var servsService = new AcessoAoServico(cnnIdent);
			var dados = servsService.Get(1);

			if (dados == null || !Utils.TemDadosAcesso(dados)) {
				return new APIResponse<bool> { Success = false, Message = "Sem dados de acesso" };
			}
			return new APIResponse<bool> { Success = true, Message = "Sucesso", Dados = dados.MBWayAtivo };



		}
		//verificar se existe o serviço ativo
		//tem de ter entra qq coisa no mbwaykey da tabela de configs
		//tb pode ser feito em codigo atraves do medidas.medidasexterno.mbway.mbwayativo
		//que da erro se nao tiver nada
		public APIResponse<MBWayRespPedido> MBwaySetPedido(string cnnIdent, string telemovel,
			string idDocumento, string tipoDocumento, string serie, int numero, double valor, string utilizador) {


			var servsService = new AcessoAoServico(cnnIdent);
			var dados = servsService.Get(1);




			if (dados == null || !Utils.TemDadosAcesso(dados)) {
				return new APIResponse<MBWayRespPedido> { Success = false, Message = "Sem dados de acesso" };
			}
			// The remote service is called only when the configuration exists, is complete and has
			// MB Way switched on.
			if (!dados.MBWayAtivo) {
				return new APIResponse<MBWayRespPedido>
				{
					Success = false,
					Message = "O serviço de MB Way não está ativo"
				};
			}

			var ws = new WsMBwayService();



			// The payment reference is built from document type, series and number, not from
			// idDocumento.
			var referencia = WsMBwayService.GetReferenciaMBWay(tipoDocumento, serie, numero);

			var mbwayResult = ws.SetPedido(dados.MBwayKey, telemovel, referencia, valor);


			bool sucess = false;
			// Only state "000" is treated as accepted. Only then is the local record saved that
			// links idDocumento to the remote IdPedido, and CriaRecibosPedidoMBway later looks up
			// that record.
			if (mbwayResult != null && mbwayResult.Estado == "000") {
				sucess = true;
				var mbwayPedidosService = new MBWayPedidosService();
				var pedido = new MBWayPedidos(idDocumento, mbwayResult.IdPedido,
						tipoDocumento, serie, numero, valor, referencia, telemovel);

				mbwayPedidosService.SavePedido(pedido, utilizador);

			}

			// Dados carries the raw service result even when the request was refused. The message
			// falls back to a fixed text when there is no result.
			return new APIResponse<MBWayRespPedido>
			{
				Success = sucess,
				Message = mbwayResult != null ? mbwayResult.MsgDescricao : "Não foi possivel obter dados",
				Dados = mbwayResult
			};
		}


		public APIResponse<List<MBWayRespEstado.PedidoRecibo>> CriaRecibosPedidoMBway(string cnnIdent, List<string> idsPedidos, string utilizador) {
			// States are queried first. If none come back, the response copies that call's message
			// and status code and no receipt is attempted.
			var statusResp = GetEstadosPedidoMBway(cnnIdent, idsPedidos);

			var resp = new APIResponse<List<MBWayRespEstado.PedidoRecibo>>();

			var cService = new AcessoAoServico(cnnIdent);
			var dados = cService.Get(1);

			if (statusResp.Dados == null) {
				resp.SetValores(null, false, statusResp.Message, "", statusResp.StatusCode);
				return resp;
			}
			resp.Dados = new List<MBWayRespEstado.PedidoRecibo>();
			resp.Success = true;

			var pedidosService = new MBWayPedidosService();
			// Stored requests are looked up by IdPedido to recover the document each payment
			// belongs to.
			var dictPedidos = pedidosService.GetPedidos(idsPedidos);



			//foreach para todos obtidos
			foreach (var status in statusResp.Dados) {
				// Requests that are not "PAGO" produce an entry with no receipt and the service's
				// own message.
				if (status.Estado != "PAGO") {
					resp.Dados.Add(new MBWayRespEstado.PedidoRecibo(status, null, status.MsgDescricao));
				} else {
					//cria os recibos
					if (!dictPedidos.ContainsKey(status.IdPedido)) {
						var msg = "Não foi possivel processar o recibo para o pedido id=" + status.IdPedido;
						resp.Dados.Add(new MBWayRespEstado.PedidoRecibo(status, null, msg));
						continue;
					}
					var dbPedido = dictPedidos[status.IdPedido];
					var doc = new Faturacao.ExternalServices.Domain.Documento();
					doc.IDdoc = dbPedido.IDdoc;
					doc.TipoDocumento = dbPedido.TipoDoc;
					doc.Serie = dbPedido.Serie;
					doc.Numero = dbPedido.NumDoc;
					// The receipt is dated on the day this runs, not on the day of payment.
					doc.DataDoc = DateTime.Today;


					// Each paid request is handled on its own. A failed receipt shows only in its
					// entry while the overall Success stays true.
					var respCria = CriaRecibo(dados, utilizador, doc);
					resp.Dados.Add(new MBWayRespEstado.PedidoRecibo(status, respCria.Dados, respCria.Message));
				}
			}
			return resp;


		}

		public APIResponse<List<MBWayRespEstado.Pedido>> GetEstadosPedidoMBway(string cnnIdent, List<string> idsPedidos) {
			var resp = new APIResponse<List<MBWayRespEstado.Pedido>>();
			var cService = new AcessoAoServico(cnnIdent);
			var dados = cService.Get(1);
			// Only a missing configuration row is rejected here. Both failure paths answer with
			// BadRequest.
			if (dados == null) {
				resp.SetValores(null, false, "Sem dados de acesso", "", HttpStatusCode.BadRequest);
				return resp;
			}

			var ws = new WsMBwayService();
			var result = ws.GetEstadoPedidos(dados.MBwayKey, idsPedidos);

			if (result == null) {
				resp.SetValores(null, false, "Não foi possivel obter dados", "", HttpStatusCode.BadRequest);
				return resp;
			}


			resp.Dados = new List<MBWayRespEstado.Pedido>();
			resp.Success = true;
			// Each returned request state is copied into the response list.
			foreach (var pedido in result.EstadoPedidos) {
				resp.Dados.Add(pedido);
			}

			return resp;


		}

		//------ PRIVATES ----
		//cria a liquidacao do pedido de pagamento
		private APIResponse<Documento> CriaRecibo(AcessoServico ac, string utilizador, Documento doc) {


			var resp = new APIResponse<Documento>();
			var recibosWS = new WsFaturacaoDocumentosV2(ac);

			var erro = "";
			// Uses the first active receipt document type in the configuration and its default
			// series. If either is missing, the method returns with only Message set.
			var tdoc = ac.TipoDocs.FirstOrDefault(x => x.TipoIdent == TipoDoc.Recibo && x.Ativo);
			if (tdoc == null) {
				resp.Message = "tipo de documento de recibo inválido ou inexistente";
				return resp;
			}
			var serie = GetSeriePorDefeito(ac, tdoc.CodTipoDoc);
			if (string.IsNullOrEmpty(serie)) {
				resp.Message = "Série inválida";
				return resp;
			}
			// Asks the web service to create one receipt settling the single given document with
			// payment mode "MBWAY".
			var docRecibo = recibosWS.CriaRecibo(new List<Documento>() { doc },
				"MBWAY", serie,
				tdoc.CodTipoDoc,
				out erro,
				"",
				doc.DataDoc,
				utilizador,
				serie
				);
			// Success stays false and Dados null when the service returns no document; its error is
			// the message.
			if (docRecibo != null)
				resp.Success = true;
			else
				resp.Message = erro;
			resp.Dados = docRecibo;
			return resp;
		}




		/// <summary>
		/// Reads through the given connection rather than the billing database item. Returns null
		/// when the student doesn't exist, otherwise a pair of process number and NIF.
		/// </summary>
		public Tuple<string, string> GetNumeroProcessoNifAluno(string cnnIdent, int idAluno) {
			var sql = @"SELECT NumeroProcesso, NFiscal FROM I_IdentAluno WHERE PK_IdentAluno = @idAluno ";

			var dt = Q(cnnIdent, sql, Parameter<int>("idAluno", idAluno));
			if (dt.Rows.Count == 0) {
				return null;
			}
			var dr = dt.Rows[0];
			var num = dr.Try("NumeroProcesso", "");
			var nif = dr.Try("NFiscal", "");

			return Tuple.Create(num, nif);
		}

		public bool GravaEmailResponsaveis(int idAluno, string utilizadorLOG, int userID) {
			try {
				// Returns true only when the whole process ran. A zero id, a missing or incomplete
				// configuration, and any exception all give false.
				if (idAluno == 0)
					return false;


				//teste se é apenas para os nifs permitidos
				var cnn = SQL.GetConnectionString(BdItem.Faturacao);
				var as_ = new AcessoAoServico(cnn);

				var dados = as_.Get(1);
				if (dados == null) return false;
				if (!Utils.TemDadosAcesso(dados)) return false;
				// Only runs for the NIFs in NIFRalvoVanPRI and NIFRalvoVan_SAGE. Any other NIF
				// returns false, the same as a failure.
				if (dados.Nif != NIFRalvoVanPRI && dados.Nif != NIFRalvoVan_SAGE) return false;

				var resp = new ResponsaveisFinanceiros(cnn);
				// The saving itself is left to ResponsaveisFinanceiros on the billing connection.
				resp.GravaEmailResponsaveis(idAluno, utilizadorLOG, userID);
				return true;
			}
			catch {
				return false;
			}
		}

		//verifica se alguma alteracao no responsaveis
		//para nif do configuracoes_acesso
		//mas so com os nifs permitidos
		public bool VeAlteracoesResponsaveisFinanc(int idAluno, string utilizadorLOG, int userID, string cnnUtilizadores) {
			try {
				if (idAluno == 0)
					return false;

				//teste se é apenas para os nifs permitidos
				var cnn = SQL.GetConnectionString(BdItem.Faturacao);
				var as_ = new AcessoAoServico(cnn);

				var dados = as_.Get(1);
				if (dados == null) return false;
				if (!Utils.TemDadosAcesso(dados)) return false;
				// The same NIF restriction as in GravaEmailResponsaveis applies here.
				if (dados.Nif != NIFRalvoVanPRI && dados.Nif != NIFRalvoVan_SAGE) return false;

				//verifica se tem perfil 
				var query = @"SELECT TOP 1 PerfilDaAplicacao.Nome
                From Aplicacao INNER JOIN PerfilDaAplicacao ON Aplicacao.PK_Aplicacao = PerfilDaAplicacao.FK_Aplicacao
                INNER JOIN UtilizadorNoPerfil ON UtilizadorNoPerfil.FK_PerfilDaAplicacao=PerfilDaAplicacao.PK_PerfilDaAplicacao
                WHERE ({ fn UCASE(Aplicacao.Nome) } = 'InovarAlunos' AND UtilizadorNoPerfil.FK_Utilizador=@idUt AND PerfilDaAplicacao.Nome= 'Área Financeira')";

				// The profile check runs on the separate users connection. The user must belong to
				// the 'Área Financeira' profile of the InovarAlunos application, otherwise false
				// is returned.
				var res = SQL.Q(cnnUtilizadores, query, Parameter<int>("idUt", userID));
				if (res.Rows.Count == 0)
					return false;

				var resp = new ResponsaveisFinanceiros(cnn);
				// The change check gets both the billing connection, through the constructor, and
				// the users connection.
				resp.VerificaAlteracaoResponsaveis(idAluno, utilizadorLOG, userID, cnnUtilizadores);
				return true;
			}
			catch {
				return false;
			}
		}

		/// <summary>
		/// Inserts one unread message row with a fixed sender and server-side timestamps. Errors
		/// are not caught here.
		/// </summary>
		public void RegistaMensagemNotificacao(string destinatario, string assunto, string mensagem, string utilizador) {
			var cnnFacturacao = SQL.GetConnectionString(BdItem.Faturacao);

			var query = @"INSERT INTO dbo.D_Mensagens
            (Remetente,Destinatario,DataEnvio,DataRecepcao,Importancia
            ,Assunto,Mensagem,Anexos,Apagado,ApagadoDestinatario
            ,CreatedOn,CreatedBy,ModifiedOn,ModifiedBy
            ,Extra,IdAgrupador)
            VALUES
            (@Remetente,@Destinatario,GETDATE(),NULL,0
            ,@Assunto,@Mensagem,'',0,0
            ,GETDATE(),@UtLog,GETDATE(),@UtLog
            ,'',NULL)";

			SQL.X(cnnFacturacao, query,
				Parameter<string>("Remetente", "Programa InovarAlunos"),
				Parameter<string>("Destinatario", destinatario),
				Parameter<string>("Assunto", assunto),
				Parameter<string>("Mensagem", mensagem),
				Parameter<string>("UtLog", utilizador)
				);
		}

		//devolve id documentos que tem artigos multas
		public HashSet<string> GetIdsDocumentosMultas(AcessoServico acesso, List<string> lstIdsDoc) {
			// Works in two stages. Documents already recorded locally as fines are taken first,
			// then only the rest are fetched and checked for a line with reference
			// CODPRODUTO_MULTAS. For example, with A recorded and B holding a fine line among A, B
			// and C, the result is {A, B}.
			if (lstIdsDoc.Count == 0) return new HashSet<string>();
			var res = new HashSet<string>();

			//vai ver os que ja estam marcado
			var serviceDoc = new DocumentosVendaService();

			var dictMultas = serviceDoc.GetDictIdMulta_IdDocOrigem(lstIdsDoc);
			if (dictMultas.Count > 0) res.UnionWith(dictMultas.Keys);

			//vai ver os que ainda nao estam na lista de multas
			var restIds = lstIdsDoc.FindAll(x => !res.Contains(x));
			// The remote fetch is skipped when every id was resolved locally.
			if (restIds.Count == 0) return res;

			//procura os documentos para ver se contem o codigo de elemento multa
			var dict = GetDcIdDocLinhasDocumento(acesso, restIds);

			foreach (var key in dict.Keys) {
				var lstLinhas = dict[key];
				if (lstLinhas.Exists(x => x.Referencia == CODPRODUTO_MULTAS))
					res.Add(key);
			}
			return res;
		}

		//context = "cons_ws_receita" | "sage_psalunos"
		//mas na chamda é obrigatorio o os dados do acesso nesse context
		//---
		//eh a ref do artigo, obrigatorio cada artigo ter familia, que é notnull
		public Dictionary<string, Faturacao.ExternalServices.Domain.Familias> GetDictReferenciaProdutoFamilia(
			AcessoServico ac) {
			// Maps each product reference to its family. Products whose family is not in the
			// fetched list are left out, and an empty product list returns before families are
			// fetched.
			var res = new Dictionary<string, Faturacao.ExternalServices.Domain.Familias>();

			string erro = "";


			var ws = new Faturacao.ExternalServices.WebServiceFaturacao.Produtos.WsFaturacaoProdutos(ac);
			var artigos = ws.GetLstProdutos(out erro);
			if (artigos.Count == 0) return res;

			var wsFamilia = new Faturacao.ExternalServices.WebServiceFaturacao.Familias.WsFamiliasService(ac);
			var familias = wsFamilia.GetFamilias(out erro);

			//dict, para ligar repida no foreach abaixo
			var dictFam = new Dictionary<string, Faturacao.ExternalServices.Domain.Familias>();
			// The indexer is used so that a repeated family code keeps the last entry instead of
			// throwing.
			foreach (var fam in familias)
				dictFam[fam.Familia] = fam;

			foreach (var artigo in artigos) {
				if (!dictFam.ContainsKey(artigo.Familia))
					continue;

				var fam = dictFam[artigo.Familia];
				// A repeated product reference overwrites the earlier entry.
				res[artigo.Referencia] = fam;

			}
			return res;
		}

	}


}
