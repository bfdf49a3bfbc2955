// Stand-in for the outside servers the program calls (the billing web service, the students application,
// the payment gateway and MB WAY): one small web program on 127.0.0.1. Each server is in its own file,
// which says what it stands in for. What the outside world holds when a run begins is given in a data file
// (--dados ficheiro.json, one section per server) or, in tests, through each server's state object.
using System;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace Servidores
{
    public static class Servidor
    {
        /// <summary>Builds the web program; Start it, then read its address with Endereco.</summary>
        public static WebApplication Cria(string url, string ficheiroDados = null)
        {
            var builder = WebApplication.CreateBuilder();
            builder.WebHost.UseUrls(url);
            builder.Logging.ClearProviders();
            JObject dados = ficheiroDados != null ? JObject.Parse(File.ReadAllText(ficheiroDados)) : new JObject();
            builder.Services.AddSingleton(new ServicoFaturacao.Estado((JObject)dados["faturacao"]));
            builder.Services.AddSingleton(new AplicacaoAlunos.Estado((JObject)dados["alunos"]));
            builder.Services.AddSingleton(new Gateway.Estado((JObject)dados["gateway"]));
            var app = builder.Build();
            ServicoFaturacao.Mapeia(app);
            AplicacaoAlunos.Mapeia(app);
            Gateway.Mapeia(app);
            return app;
        }

        public static string Endereco(WebApplication app)
        {
            return app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First().TrimEnd('/') + "/";
        }

        public static void Main(string[] args)
        {
            string url = "http://127.0.0.1:5080";
            string dados = null;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--urls") url = args[i + 1];
                if (args[i] == "--dados") dados = args[i + 1];
            }
            var app = Cria(url, dados);
            app.Start();
            Console.WriteLine("Servidores em " + Endereco(app));
            app.WaitForShutdown();
        }
    }
}
