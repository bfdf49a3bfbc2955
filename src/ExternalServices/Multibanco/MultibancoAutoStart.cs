/*
 * Starts the shared MultibancoPollingService instance once and passes subscriptions straight
 * through to its PagamentosRecebidos event. Init uses a check, then a lock on _gate, then a second
 * check, so concurrent callers start the service only once. Shutdown stops the service and clears
 * the flag without taking the lock, so a later Init can start it again.
 */
using System;
using System.Collections.Generic;

namespace Faturacao.ExternalServices.Multibanco
{
    public static class MultibancoAutoStart
    {
        private static bool _iniciado = false;
        private static readonly object _gate = new object();

        /// <summary>
        /// Handlers are attached to the singleton itself, so a subscription works whether or not
        /// Init has run and stays attached across Shutdown.
        /// </summary>
        public static event Action<List<IFThenpayAPIservice.Pagamento>> PagamentosRecebidos
        {
            add => MultibancoPollingService.Instance.PagamentosRecebidos += value;
            remove => MultibancoPollingService.Instance.PagamentosRecebidos -= value;
        }

        public static void Init()
        {
            if (_iniciado) return;
            lock (_gate)
            {
                // The second check inside the lock stops a caller that waited on _gate from
                // starting the service a second time.
                if (_iniciado) return;

                // arranca sempre o serviço
                MultibancoPollingService.Instance.Start();

                _iniciado = true;
            }
        }

        public static void Shutdown()
        {
            // chame isto no Dispose/desligar da aplicação
            MultibancoPollingService.Instance.Stop();
            // Clearing the flag lets a later Init start the service again.
            _iniciado = false;
        }

        public static bool Iniciado() {
            return _iniciado;
        }
    }
}
