using Faturacao.DBASE.Services.Multibanco;
using static Faturacao.ExternalServices.Multibanco.IFThenpayAPIservice;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using InovarMais.Core.Shared;
using InovarMais.Core;

namespace Faturacao.ExternalServices.Multibanco
{
    /// <summary>
    /// Singleton que ciclicamente (5 em 5 minutos) consulta o serviço Multibanco (IFThenPay)
    /// para obter os pagamentos recebidos entre a última execução bem sucedida
    /// e o momento atual.
    /// O último timestamp bem sucedido é persistido na BD (UltimaExecucaoPolling),
    /// pelo que a janela da consulta é mantida mesmo em reinícios.
    /// </summary>
    public class MultibancoPollingService
    {
        private static readonly TimeSpan Intervalo = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Margem de segurança subtraída à última execução bem sucedida antes
        /// de a usar como limite inferior. Previne perdas de pagamentos feitos
        /// exatamente nos milissegundos do intervalo (race conditions do serviço
        /// externo IFThenPay e do relógio do servidor).
        /// </summary>
        private static readonly TimeSpan MargemSeguranca = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Instância única do serviço, carregada na primeira utilização.
        /// </summary>
        private static readonly Lazy<MultibancoPollingService> _instance = new Lazy<MultibancoPollingService>(() => new MultibancoPollingService());
        private Timer _timer;
        private bool _estadoCarregadoDaBD = false;
        private DateTime? _ultimaExecucaoBemSucedida;

        /// <summary>Evento disparado quando pagamentos são detetados.</summary>
        public event Action<List<Pagamento>> PagamentosRecebidos;

        /// <summary>
        /// Permite invocar o evento PagamentosRecebidos manualmente.
        /// </summary>
        public void DispararPagamentosRecebidos(List<Pagamento> pagamentos)
        {
            // A null or empty list raises no event, matching the check in the polling path.
            if (pagamentos == null || pagamentos.Count == 0)
                return;
            PagamentosRecebidos?.Invoke(pagamentos);
        }

        public static MultibancoPollingService Instance => _instance.Value;

        private MultibancoPollingService()
        {
        }

        private int _emExecucao = 0;

        public void Start()
        {
            // Start is idempotent, so calling it twice never creates a second timer.
            if (_timer != null)
                return;

            // With a valid configuration the first query runs at once. Otherwise it is delayed by
            // 60 seconds, and every later tick still checks the configuration and skips the run if
            // it is incomplete.
            var dueTime = ConfiguracaoDisponivel() ? TimeSpan.Zero : TimeSpan.FromSeconds(60);
            _timer = new Timer(Executar, null, dueTime, Intervalo);
        }

        public void Stop()
        {
            if (_timer == null)
                return;
            // Disposing the timer does not wait for a callback that is already running, so one
            // Executar call may still finish after Stop returns.
            _timer.Dispose();
            _timer = null;
        }

        private bool ConfiguracaoDisponivel()
        {
            try
            {
                var configuracao = ObterConfiguracao();
                return configuracao != null
                    && !string.IsNullOrEmpty(configuracao.APIKey)
                    && !string.IsNullOrEmpty(configuracao.Entidade2)
                    && !string.IsNullOrEmpty(configuracao.Subentidade2);
            }
            catch
            {
                return false;
            }
        }

        private void Executar(object estado)
        {
            // A tick that fires while the previous one is still running is dropped, not queued,
            // because the five-minute timer does not wait for the callback to finish. The flag is
            // cleared in the finally block, so an exception or an early return never leaves it
            // stuck at 1.
            if (Interlocked.CompareExchange(ref _emExecucao, 1, 0) != 0)
                return;
            try
            {
                var configuracao = ObterConfiguracao();
                if (configuracao == null
                    || string.IsNullOrEmpty(configuracao.APIKey)
                    || string.IsNullOrEmpty(configuracao.Entidade2)
                    || string.IsNullOrEmpty(configuracao.Subentidade2))
                    return;

                // The same instant is the upper limit of this query and the value saved as the
                // last run, so the next window starts exactly where this one ends, less the
                // margin.
                var agora = DateTime.Now;

                // O estado da BD é carregado na primeira execução do timer
                // para não bloquear o thread do Start() nem a app.
                if (!_estadoCarregadoDaBD)
                {
                    // Set only after a successful read, so a failed read is tried again on the
                    // next tick.
                    try
                    {
                        var conn = SQL.GetConnectionString(BdItem.INOVARMAIS);
                        var acesso = new API.V1.AcessoAoServico(conn).Get(1);
                        if (acesso != null && acesso.UltimaExecucaoPolling != null)
                            _ultimaExecucaoBemSucedida = acesso.UltimaExecucaoPolling;
                        _estadoCarregadoDaBD = true;
                    }
                    catch
                    {
                        // Falha a ler da BD — esta execução não consulta nem grava a data, para não
                        // perder a última execução gravada; o próximo ciclo volta a ler.
                        return;
                    }
                }

                DateTime dataInicio;
                if (_ultimaExecucaoBemSucedida != null)
                {
                    // Example: if the last good run was at 10:05:00, this query starts at
                    // 10:04:00. The one-minute overlap means a payment can come back in two
                    // consecutive runs, so listeners may see the same reference twice.
                    dataInicio = (DateTime)_ultimaExecucaoBemSucedida - MargemSeguranca;
                }
                else
                {
                    // Used when the database holds no last run. Payments received before today's
                    // midnight are then not requested.
                    dataInicio = DateTime.Today;
                }

                // 1. Consulta pagamentos na API IFThenPay
                List<Pagamento> pagamentos;
                try
                {
                    pagamentos = IFThenpayAPIservice.GetPagamentos(
                        configuracao.APIKey,
                        configuracao.Entidade2,
                        configuracao.Subentidade2,
                        dataInicio,
                        agora
                    );

                    if (pagamentos != null)
                    {
                        // References that are empty or whitespace are removed before the lookup,
                        // so they can never reach the listeners.
                        pagamentos.RemoveAll(x => string.IsNullOrWhiteSpace(x.Referencia));

                        // 2. Filtra: só mantém pagamentos cujas referências MB
                        //    ainda estão por fazer documento.
                        if (pagamentos.Count > 0)
                        {
                            var referenciaService = new ReferenciaMBCandidaturaService();

                            var porFazerDocumento = referenciaService.GetRefenciasPorPagar();

                            // Keeps only payments whose reference the service returned as still
                            // awaiting a document.
                            pagamentos = pagamentos.FindAll(x => porFazerDocumento.Contains(x.Referencia));
                        }
                    }
                }
                catch
                {
                    // Falha de rede / API — não atualiza a data para que na próxima
                    // execução volte a tentar com a mesma janela
                    return;
                }

                // 3. Sucesso na consulta -> regista este momento como última execução
                //    em memória (evita reconsultar a BD em cada ciclo)
                _ultimaExecucaoBemSucedida = agora;
                try
                {
                    var conn = SQL.GetConnectionString(BdItem.INOVARMAIS);
                    new API.V1.AcessoAoServico(conn).SaveUltimaExecucaoPolling(agora);
                }
                catch
                {
                    // Falha a gravar na BD não cancela o evento nem a execução em memória;
                    // o próximo ciclo tentará gravar de novo
                }

                // Listeners are only notified after the run time is recorded, and only when at
                // least one payment survived the filter. An empty result still moves the window
                // forward.
                if (pagamentos != null && pagamentos.Count > 0)
                {
                    PagamentosRecebidos?.Invoke(pagamentos);
                }

            }
            finally
            {
                Interlocked.Exchange(ref _emExecucao, 0);
            }
        }

        /// <summary>
        /// Returns null when the access record is missing, has no student endpoint, has
        /// pre-registration references switched off, or when anything throws. Every caller treats
        /// null as "do not poll".
        /// </summary>
        public IFTHENPAYConfigNew ObterConfiguracao()
        {
            try
            {
                var conn = SQL.GetConnectionString(BdItem.INOVARMAIS);
                var acesso = new API.V1.AcessoAoServico(conn).Get(1);
                if (acesso == null)
                    return null;

                if (string.IsNullOrWhiteSpace(acesso.EndPoint_Alunos))
                    return null;

                if (!acesso.UsaReferenciasPreInsc)
                    return null;

                var configService = new ConfigMultibancoService();
                return configService.GetConfiguracao<IFTHENPAYConfigNew>();
            }
            catch
            {
                return null;
            }
        }
    }
}
