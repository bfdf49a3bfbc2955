// Stand-in for the payment gateway: Multibanco payments (IfmbWS) and MB WAY.
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json.Linq;

namespace Servidores
{
    public static class Gateway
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
