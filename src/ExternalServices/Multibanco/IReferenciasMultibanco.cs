/*
 * Contract that each payment-reference service implements. Through it, callers create, save and
 * cancel references, create references for lists of documents, and read the service name, entity
 * codes and configuration shape without knowing the provider. CriarReferenciaMBgenerica creates a
 * reference that is not tied to an issued document, keyed by year and candidature id.
 */
using Faturacao.ExternalServices.Domain;
using System;
using System.Collections.Generic;

namespace Faturacao.ExternalServices.Multibanco
{
    /// <summary>
    /// Um serviço de referências Multibanco (ver ConfigMultibancoService)
    /// </summary>
    public interface IReferenciasMultibanco
    {
        string GetServiceName();

        APIResponse<string> CriarReferencia(DateTime dataDoc, string idDoc, string serieDoc, double valorDoc, int numeroDoc, string tipoDoc, string utilizadorLog, decimal? valorPagar, string processo);

        DBASE.Models.ReferenciaGeradaDocFat SaveReferencia(string referenciaGerada, string idExterno, DateTime dataDoc, string idDoc, string serieDoc, double valorDoc, int numeroDoc, string entidade, string utilizadorLog);

        APIResponse<string> CancelaReferenciaIdDoc(string idDoc);

        bool ConfiguracaoValida();

        object GetObjectConfigStruct();

        APIResponse<List<string>> CriaReferencias(List<DocumentosHistorico> lst, string utilizadorLog, InovarMais.Core.Shared.ProgressReporter pBar);

        string GetEntidade();

        string GetEntidade2();

        string GetSubEntidade2();

        APIResponse<GenericMBConfig> CriarReferenciaMBgenerica(string subEntidade, string entidade, int ano, double valorDoc, int idCandidatura, string utilizadorLog);
    }
}
