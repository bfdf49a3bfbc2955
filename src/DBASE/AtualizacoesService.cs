using Faturacao.API.V1;
using Faturacao.ExternalServices.Domain;
using Faturacao.Logs;
using Faturacao.Logs.Models;
using InovarMais.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Faturacao.DBASE
{
    /// <summary>
    /// Esta classe tem por base executar Actualizações na base de dados para todas as empresas, que não podem ser efectuadas pelo enccore
    /// Actualizações
    /// Inovar_ATv1 - 2024-12-04
    ///     Actualiza os tipo de documento de todos os documentos Preenchendo com o campo TipoDocExternal
    /// </summary>
    public class AtualizacoesService
    {
        /// <summary>
        /// One-time database corrections for a company, run at startup.
        /// </summary>
        string _cnnIdent = "";
        /// <summary>
        /// Each key doubles as the log key that marks the update as done. This keeps every update
        /// to a single run even across restarts.
        /// </summary>
        private Dictionary<string, Action<string, AcessoServico>> dictAtualizacoes = null;
        /// <summary>
        /// Static, so the updates run once per process for each company's connection and not once per instance.
        /// </summary>
        private static ConcurrentDictionary<string, bool> runned = new ConcurrentDictionary<string, bool>();
        private static object gate = new object();

        public AtualizacoesService(string cnnIdent)
        {
            _cnnIdent = cnnIdent;
            dictAtualizacoes = new Dictionary<string, Action<string, AcessoServico>>();
            dictAtualizacoes["Inovar_ATv1"] = (x, y) => VerificaAtualizacaoTiposDocumentos(x, y);
            dictAtualizacoes["Inovar_ATv4"] = (x, y) => VerificaServidorSMTP(x, y);
        }

        /// <summary>
        ///  Irá executar cada uma das alterações definidas do dicionario
        /// </summary>
        public void Run()
        {
            // Double-checked flag. The first check skips the lock once done, and the second stops
            // a thread that waited on the lock from running everything again.
            if (runned.ContainsKey(_cnnIdent)) return;
            lock (gate)
            {
                if (runned.ContainsKey(_cnnIdent)) return;
                AcessoAoServico acesso =
                    new AcessoAoServico(_cnnIdent);
                AcessoServico dadosAcesso = acesso.Get(1);
                // Without access data nothing runs and the connection is not marked, so a later call
                // tries again.
                if (dadosAcesso == null) return; // se não estiver nada definido, não faz nada
                foreach (string key in dictAtualizacoes.Keys)
                {
                    // Each update checks its own log entry, so updates already done are skipped.
                    dictAtualizacoes[key].Invoke(key, dadosAcesso);
                }
                runned[_cnnIdent] = true;
            }
        }

        /// <summary>
        /// Coloca alguns tipos de doc para obrigar a atualizar os TipoDoc
        /// </summary>
        /// <param name="keyAtualizacao"></param>
        /// <param name="acesso"></param>
        public void VerificaAtualizacaoTiposDocumentos(string keyAtualizacao, AcessoServico acesso)
        {
            LogsService ls = new LogsService();
            Generalizado log = ls.GetLogGenerico(keyAtualizacao);
            // A null log means this update has not run for this company yet.
            if (log == null)
            {
                AcessoAoServico d = new AcessoAoServico(_cnnIdent);
                foreach (var t in acesso.TipoDocs)
                {
                    t.Ativo = true;
                    if(t.Tipo!=t.CodTipoDoc && !string.IsNullOrEmpty(t.Tipo))
                        t.CodTipoDoc = t.Tipo; // forçar a coincidir o codigo documento com o tipo, pois estão diferentes em 99% das empresas
                }
                // This company gets a fixed set of document types that replaces any it had.
                if (acesso.Nif == Faturacao.Services.FaturacaoService.NIFMocambique)
                {
                    // Adicionar sempre os tipos de documento para esta empresa, pois foram alterados
                    acesso.TipoDocs.Clear();
                    acesso.TipoDocs.Add(new ConfigTipoDoc("FAC", "FAC", "Fatura", "",
                        ExternalServices.Domain.ModuloFaturacao.Vendas, ExternalServices.TipoDoc.Fatura, "D", true));
                    acesso.TipoDocs.Add(new ConfigTipoDoc("FAP", "FAP", "Fatura", "",
                        ExternalServices.Domain.ModuloFaturacao.Vendas, ExternalServices.TipoDoc.Fatura, "D", false));
                    acesso.TipoDocs.Add(new ConfigTipoDoc("NCR", "NCR", "Nota de crédito", "",
                        ExternalServices.Domain.ModuloFaturacao.Vendas, ExternalServices.TipoDoc.NotaCredito, "C", true));
                    acesso.TipoDocs.Add(new ConfigTipoDoc("REC", "REC", "Recibo", "",
                        ExternalServices.Domain.ModuloFaturacao.ContaCorrente, ExternalServices.TipoDoc.Recibo, "C", true));
                }
                // verificar se deve ocultar alui
                if (acesso.OcultarTipoFAC_RGC)
                {
                    acesso.TipoDocs.RemoveAll(x => x.TipoIdent == ExternalServices.TipoDoc.DocInterno
                    && x.Modulo == ExternalServices.Domain.ModuloFaturacao.ContaCorrente
                    && (x.CodTipoDoc == "RGC" || x.CodTipoDoc == "FAC"));
                }        
                // Save first, then realign the TipoDoc of stored documents. Rows with an empty or
                // null TipoDocExternal are left untouched.
                d.Save(acesso);
                string sql = "UPDATE dbo.faturacao_documentoDeVenda SET ModifiedBy=@keyAtualizacao, ModifiedOn=GETDATE(), TipoDoc=TipoDocExternal WHERE TipoDoc <> TipoDocExternal AND ISNULL(TipoDocExternal,'')<>''";
                SQL.X(_cnnIdent, sql, SQL.Parameter("keyAtualizacao", keyAtualizacao));
                sql= "UPDATE dbo.faturacao_documentoDeLiquidacao SET ModifiedBy=@keyAtualizacao, ModifiedOn=GETDATE(), TipoDoc=TipoDocExternal WHERE TipoDoc <> TipoDocExternal AND ISNULL(TipoDocExternal,'')<>''";
                SQL.X(_cnnIdent, sql, SQL.Parameter("keyAtualizacao", keyAtualizacao));
                sql= "UPDATE dbo.FATURACAO_DocumentoPendenteCC SET ModifiedBy=@keyAtualizacao, ModifiedOn=GETDATE(), TipoDoc=TipoDocExternal WHERE TipoDoc <> TipoDocExternal AND ISNULL(TipoDocExternal,'')<>''";
                SQL.X(_cnnIdent, sql, SQL.Parameter("keyAtualizacao", keyAtualizacao));
                // gravar a atualização concluída
                ls.GravaLogGeneralizado("0","",keyAtualizacao,
                    "Atualizaçao dos tipos de documentos",
                    "Atualizacao");
            }
        }

        public void VerificaAtualizacaoIZIpay(string keyAtualizacao,AcessoServico acesso)
        {
        }

        public void VerificaAtualizacaoMultibanco(string keyAtualizacao, AcessoServico acesso)
        {
        }
        /// <summary>
        /// Verifica a atualização para acerto do servidor smtp
        /// </summary>
        /// <param name="keyAtualizacao"></param>
        /// <param name="acesso"></param>
        public void VerificaServidorSMTP(string keyAtualizacao, AcessoServico acesso)
        {
            LogsService ls = new LogsService();
            Generalizado log = ls.GetLogGenerico(keyAtualizacao);
            if (log == null)
            {
                AcessoAoServico d = new AcessoAoServico(_cnnIdent);
                // Only the exact old host is replaced. The log is written even when nothing
                // changed, so the check is done only once.
                if (acesso.EmailSMTP == "smtp-antigo.example")
                {
                    acesso.EmailSMTP = "mail.faturacao.example";
                    d.Save(acesso);
                }
                // gravar a atualização concluída
                ls.GravaLogGeneralizado("0", "", keyAtualizacao,
                    "Atualizaçao servidor SMTP de smtp-antigo.example para mail.faturacao.example",
                    "Atualizacao");
            }
        }
    }
}
