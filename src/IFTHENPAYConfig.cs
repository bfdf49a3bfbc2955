/*
 * Holds IFTHENPAY settings: an entity, a subentity, an API key and an active flag. The constructor
 * makes the three strings start empty rather than null.
 */
namespace Faturacao
{
    public class IFTHENPAYConfig
    {
        public int Id { get; set; }
        public string Enidade { get; set; }
        public string Subentidade { get; set; }
        public string APIKEY { get; set; }
        public bool Ativo { get; set; }
        public IFTHENPAYConfig()
        {
            Enidade = "";
            Subentidade = "";
            APIKEY = "";
        }
    }
}
