// Stand-in for the students application (AcessoServico.EndPoint_Alunos): it gives the billing data of the
// pre-enrolment applications it holds (the data file's "alunos" section, or set by a test) and records
// which of them the program reports as paid. Each call must carry the apikey header.
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Servidores
{
    public static class AplicacaoAlunos
    {
        /// <summary>What this server holds.</summary>
        public class Estado
        {
            /// <summary>The applications: Id, Nif, Nome, Localidade, CodigoPostal, Email, Morada.</summary>
            public List<JObject> Candidaturas;
            /// <summary>What the program reported as paid (Id, IdDocumento, Valor), with the apikey it sent.</summary>
            public List<JObject> Pagas = new List<JObject>();

            public Estado(JObject dados)
            {
                Candidaturas = dados?["candidaturas"] is JArray a ? a.Cast<JObject>().ToList() : new List<JObject>();
            }
        }

        static IResult Resposta(bool ok, string message, JToken value = null)
        {
            var r = new JObject { ["Ok"] = ok, ["Message"] = message, ["Value"] = value };
            return Results.Content(r.ToString(Formatting.None), "application/json");
        }

        public static void Mapeia(WebApplication app)
        {
            var estado = app.Services.GetService(typeof(Estado)) as Estado;

            app.MapGet("/api/faturacaoweb/preinscricao/dadosfaturar/{id:int}", (int id, HttpRequest req) =>
            {
                if (string.IsNullOrEmpty(req.Headers["apikey"]))
                    return Results.Unauthorized();
                lock (estado)
                {
                    var c = estado.Candidaturas.FirstOrDefault(x => (int?)x["Id"] == id);
                    return c == null ? Resposta(false, $"A candidatura {id} não existe") : Resposta(true, "", c);
                }
            });

            app.MapPost("/api/faturacaoweb/preinscricao/paga", async (HttpRequest req) =>
            {
                if (string.IsNullOrEmpty(req.Headers["apikey"]))
                    return Results.Unauthorized();
                var corpo = JObject.Parse(await new System.IO.StreamReader(req.Body).ReadToEndAsync());
                lock (estado)
                {
                    if (!estado.Candidaturas.Any(x => (int?)x["Id"] == (int?)corpo["Id"]))
                        return Resposta(false, $"A candidatura {corpo["Id"]} não existe");
                    corpo["apikey"] = req.Headers["apikey"].ToString();
                    estado.Pagas.Add(corpo);
                    return Resposta(true, "");
                }
            });
        }
    }
}
