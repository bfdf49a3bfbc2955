/*
 * Base for reference services that are listed but not connected. Each subclass supplies a name and
 * a configuration type, the constructor loads the saved configuration once, and every operation
 * answers with a failed result or an empty value. ConfigChaveAPI is the smallest configuration, a
 * single API key, and every configuration type used here must extend it.
 */
using Faturacao.DBASE.Services.Multibanco;
using Faturacao.ExternalServices.Domain;
using System;
using System.Collections.Generic;

namespace Faturacao.ExternalServices.Multibanco
{
    /// <summary>
    /// Configuração guardada de um serviço que só precisa da chave da API
    /// </summary>
    public class ConfigChaveAPI
    {
        public string APIKey { get; set; }

        public ConfigChaveAPI()
        {
            // Starts empty, which ConfiguracaoValida treats the same as null: not configured.
            APIKey = "";
        }
    }

    /// <summary>
    /// Serviço de referências registado sem ligação ao seu gateway: guarda a sua configuração e
    /// responde a cada pedido como não implementado.
    /// </summary>
    public abstract class ReferenciasSemGateway<T> : IReferenciasMultibanco where T : ConfigChaveAPI, new()
    {
        private readonly string _nome;

        private T _conf;

        protected ReferenciasSemGateway(string nome)
        {
            _nome = nome;
            // Loaded once per instance, so this instance does not see later changes to the saved
            // configuration.
            _conf = new ConfigMultibancoService().GetConfiguracao<T>();
        }

        public string GetServiceName()
        {
            return _nome;
        }

        public bool ConfiguracaoValida()
        {
            return _conf != null && !string.IsNullOrEmpty(_conf.APIKey);
        }

        public object GetObjectConfigStruct()
        {
            // Returns a fresh default instance rather than the loaded one, so callers get the
            // shape of the settings without the stored key.
            return new T();
        }

        public APIResponse<string> CriarReferencia(DateTime dataDoc, string idDoc, string serieDoc, double valorDoc, int numeroDoc, string tipoDoc, string utilizadorLog, decimal? valorPagar, string processo)
        {
            return Falha<string>("");
        }

        public DBASE.Models.ReferenciaGeradaDocFat SaveReferencia(string referenciaGerada, string idExterno, DateTime dataDoc, string idDoc, string serieDoc, double valorDoc, int numeroDoc, string entidade, string utilizadorLog)
        {
            return null;
        }

        public APIResponse<string> CancelaReferenciaIdDoc(string idDoc)
        {
            return Falha<string>("");
        }

        public APIResponse<List<string>> CriaReferencias(List<DocumentosHistorico> lst, string utilizadorLog, InovarMais.Core.Shared.ProgressReporter pBar)
        {
            return Falha(new List<string>());
        }

        public string GetEntidade()
        {
            return "";
        }

        public string GetEntidade2()
        {
            return "";
        }

        public string GetSubEntidade2()
        {
            return "";
        }

        public APIResponse<GenericMBConfig> CriarReferenciaMBgenerica(string subEntidade, string entidade, int ano, double valorDoc, int idCandidatura, string utilizadorLog)
        {
            return Falha<GenericMBConfig>(null);
        }

        private static APIResponse<D> Falha<D>(D dados)
        {
            // Every failure carries the same message and empty details, with Success false and
            // whatever dados the caller passes.
            return new APIResponse<D>(dados, false, "Serviço não implementado", "", System.Net.HttpStatusCode.OK);
        }
    }
}
