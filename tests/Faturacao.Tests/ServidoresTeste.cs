/*
 * Stands up the outside servers for tests; the constructor blocks until the app has started, and
 * Dispose stops and disposes it.
 */
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace Faturacao.Tests
{
    /// <summary>
    /// The outside servers' stand-in, started in the test process on 127.0.0.1 with a free port.
    /// </summary>
    public sealed class ServidoresTeste : IDisposable
    {
        public WebApplication App { get; private set; }
        public string Endereco { get; private set; }

        public ServidoresTeste()
        {
            App = Servidores.Servidor.Cria("http://127.0.0.1:0");
            App.StartAsync().GetAwaiter().GetResult();
            // Read only after StartAsync, because the port bound through the ":0" address exists
            // only once the app is running.
            Endereco = Servidores.Servidor.Endereco(App);
        }

        /// <summary>
        /// Hands a test the app's registered service of type T, so it can inspect or seed server
        /// state.
        /// </summary>
        public T Estado<T>()
        {
            return App.Services.GetRequiredService<T>();
        }

        public void Dispose()
        {
            App.StopAsync().GetAwaiter().GetResult();
            ((IDisposable)App).Dispose();
        }
    }
}
