// Stand-in for the school's front end (the billing settings screens, and the students application asking for
// the Multibanco reference of a pre-enrolment): on a database that has no access record yet, it stores what
// escola.json gives (the access record, the IFThenPay configuration, the products) through the program's own
// classes, and asks the program for the reference of each pre-enrolment listed there.
using System;
using System.IO;
using Faturacao;
using Faturacao.API.V1;
using Faturacao.Classes;
using Faturacao.DBASE.Models.Multibanco;
using Faturacao.DBASE.Services.Multibanco;
using Faturacao.ExternalServices.Domain;
using Faturacao.ExternalServices.Multibanco;
using Faturacao.Services;
using InovarMais.Core;
using InovarMais.Core.Shared;
using Newtonsoft.Json.Linq;

namespace Escola
{
    public static class Escola
    {
        public static int Main(string[] args)
        {
            var dados = JObject.Parse(File.ReadAllText(args[0]).Replace("{ENDERECO}", args.Length > 1 ? args[1] : ""));
            string cnn = SQL.GetConnectionString(BdItem.Faturacao);
            var acessos = new AcessoAoServico(cnn);
            if (acessos.Get(1) != null)
            {
                Console.WriteLine("A escola já está configurada.");
                return 0;
            }
            acessos.Save(dados["acesso"].ToObject<AcessoServico>());
            var conf = new ConfigMultibanco(0, dados["multibanco"].ToObject<IFTHENPAYConfigNew>(), "IFThenPay") { Ativo = true };
            new ConfigMultibancoService().SaveConfiguracao(conf, "Escola");
            using (var session = new SisoDb.SisoDatabase(cnn).BeginSession())
                foreach (var artigo in dados["artigos"])
                    session.Insert(artigo.ToObject<Artigos>());
            foreach (var pre in dados["preInscricoes"])
            {
                var r = new FaturacaoService().GeraRefenciaMB_PreInscricao(DateTime.Today.Year, (double)pre["Valor"], (int)pre["IdCandidatura"], "Escola");
                Console.WriteLine("Pré-inscrição " + pre["IdCandidatura"] + ": " + (r.Success ? "referência " + r.Dados.Referencia : r.Message));
            }
            return 0;
        }
    }
}
