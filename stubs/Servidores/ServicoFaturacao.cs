// Stand-in for the billing web service (AcessoServico.WsUrl), and the SAGE paths on the same address.
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json.Linq;

namespace Servidores
{
    public static class ServicoFaturacao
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
