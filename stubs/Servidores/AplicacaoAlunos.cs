// Stand-in for the students application (AcessoServico.EndPoint_Alunos).
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json.Linq;

namespace Servidores
{
    public static class AplicacaoAlunos
    {
        /// <summary>What this server holds.</summary>
        public class Estado
        {
            public Estado(JObject dados)
            {
            }
        }

        public static void Mapeia(WebApplication app)
        {
        }
    }
}
