/*
 * Declares PagamentosMBService with no members, so its instances carry no state or behaviour.
 */
using Faturacao.DBASE.Models.Agenda;
using Faturacao.DBASE.Models.Documentos;
using Faturacao.DTOs;
using Faturacao.ExternalServices.Domain;
using Faturacao.ExternalServices.Helpers;
using InovarMais.Core;
using InovarMais.Core.Extensions.Data;

namespace Faturacao.Services;

public class PagamentosMBService
{
}
