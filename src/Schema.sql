-- The program's schema: every table that the code reads or writes, in dbo. Applied to a database the
-- first time the program opens it, so each statement leaves an existing table as it is.

-- Document store: one table per document type, with its id and its JSON.
CREATE TABLE IF NOT EXISTS dbo.AcessoServico (Id INTEGER PRIMARY KEY, Json TEXT);
CREATE TABLE IF NOT EXISTS dbo.IFTHENPAYConfig (Id INTEGER PRIMARY KEY, Json TEXT);
CREATE TABLE IF NOT EXISTS dbo.EmissaoFaturaRecibo (Id INTEGER PRIMARY KEY, Json TEXT);
CREATE TABLE IF NOT EXISTS dbo.EmissaoPendente (Id INTEGER PRIMARY KEY, Json TEXT);
CREATE TABLE IF NOT EXISTS dbo.EnvioDeEmail (Id INTEGER PRIMARY KEY, Json TEXT);

-- School management tables that the billing reads.
CREATE TABLE IF NOT EXISTS dbo.AtividadeExtra (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Nome TEXT COLLATE NOCASE,
    AnoLetivo INTEGER,
    tipo INTEGER
);

-- Local copies of the billing documents.
CREATE TABLE IF NOT EXISTS dbo.FATURACAO_DocumentoDeVenda (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    CreatedBy TEXT COLLATE NOCASE,
    CreatedOn TEXT,
    ModifiedBy TEXT COLLATE NOCASE,
    ModifiedOn TEXT,
    DeletedBy TEXT COLLATE NOCASE,
    DeletedOn TEXT,
    Deleted INTEGER,
    ExternalIDdoc TEXT COLLATE NOCASE,
    ValorTotal REAL,
    TipoDoc TEXT COLLATE NOCASE,
    TipoDocExternal TEXT COLLATE NOCASE,
    Serie TEXT COLLATE NOCASE,
    Numero INTEGER,
    NIFEntidade TEXT COLLATE NOCASE,
    DataDocumento TEXT,
    DataVencimento TEXT,
    LinhaGuid TEXT COLLATE NOCASE,
    Anulado INTEGER,
    IdAgenda INTEGER,
    NomeEntidade TEXT COLLATE NOCASE,
    CodEntidade TEXT COLLATE NOCASE,
    ModoPag TEXT COLLATE NOCASE,
    CondPag TEXT COLLATE NOCASE,
    CAE TEXT COLLATE NOCASE,
    CreatedOnExternal TEXT,
    ModifiedOnExternal TEXT,
    AnoEscolar TEXT COLLATE NOCASE,
    Turma TEXT COLLATE NOCASE,
    NotaPagamento INTEGER,
    Incobravel INTEGER
);

CREATE TABLE IF NOT EXISTS dbo.FATURACAO_DocumentoPendenteCC (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    CreatedBy TEXT COLLATE NOCASE,
    CreatedOn TEXT,
    ModifiedBy TEXT COLLATE NOCASE,
    ModifiedOn TEXT,
    DeletedBy TEXT COLLATE NOCASE,
    DeletedOn TEXT,
    Deleted INTEGER,
    ExternalIDdoc TEXT COLLATE NOCASE,
    NIFEntidade TEXT COLLATE NOCASE,
    TipoDoc TEXT COLLATE NOCASE,
    TipoDocExternal TEXT COLLATE NOCASE
);

-- Local stores: agendas, documents, settings and the users tables.
CREATE TABLE IF NOT EXISTS dbo.Artigos (Id INTEGER PRIMARY KEY, Json TEXT);
CREATE TABLE IF NOT EXISTS dbo.PlanoPagamento (Id INTEGER PRIMARY KEY, Json TEXT);
CREATE TABLE IF NOT EXISTS dbo.Responsavel (Id INTEGER PRIMARY KEY, Json TEXT);
CREATE TABLE IF NOT EXISTS dbo.Multa (Id INTEGER PRIMARY KEY, Json TEXT);
CREATE TABLE IF NOT EXISTS dbo.PermissaoFuncionario (Id INTEGER PRIMARY KEY, Json TEXT);
CREATE TABLE IF NOT EXISTS dbo.ConfiguracoesGerais (Id INTEGER PRIMARY KEY, Json TEXT);
CREATE TABLE IF NOT EXISTS dbo.DocumentoObservacoes (Id INTEGER PRIMARY KEY, Json TEXT);
CREATE TABLE IF NOT EXISTS dbo.FacLog (Id INTEGER PRIMARY KEY, Json TEXT);
CREATE TABLE IF NOT EXISTS dbo.Familias (Id INTEGER PRIMARY KEY, Json TEXT);
CREATE TABLE IF NOT EXISTS dbo.SubFamilias (Id INTEGER PRIMARY KEY, Json TEXT);

CREATE TABLE IF NOT EXISTS dbo.FATURACAO_Agenda (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    CreatedBy TEXT COLLATE NOCASE,
    CreatedOn TEXT,
    ModifiedBy TEXT COLLATE NOCASE,
    ModifiedOn TEXT,
    DeletedBy TEXT COLLATE NOCASE,
    DeletedOn TEXT,
    Deleted INTEGER,
    AnoLetivo INTEGER,
    IdAluno INTEGER,
    NIF TEXT COLLATE NOCASE
);

CREATE TABLE IF NOT EXISTS dbo.FATURACAO_LinhaAgenda (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    CreatedBy TEXT COLLATE NOCASE,
    CreatedOn TEXT,
    ModifiedBy TEXT COLLATE NOCASE,
    ModifiedOn TEXT,
    DeletedBy TEXT COLLATE NOCASE,
    DeletedOn TEXT,
    Deleted INTEGER,
    AgendaID INTEGER,
    IdPlano INTEGER,
    IdProduto INTEGER,
    NomeProd TEXT COLLATE NOCASE,
    Descricao TEXT COLLATE NOCASE,
    Referencia TEXT COLLATE NOCASE,
    Iva REAL,
    DataFaturacaoEsperada TEXT,
    Valor REAL,
    IdResponsavel INTEGER,
    DataAplicavel TEXT,
    Desconto REAL,
    IDdoc TEXT COLLATE NOCASE,
    PrSD REAL,
    Quantidade REAL,
    NC INTEGER,
    ValorNC REAL,
    IdDocNC TEXT COLLATE NOCASE,
    DataPrevNC TEXT,
    LinhaNotaCredito INTEGER,
    IdDocProForma TEXT COLLATE NOCASE,
    DescrNC TEXT COLLATE NOCASE,
    TxDescontoNC REAL,
    PlanoRemovido INTEGER,
    TipoDoc TEXT COLLATE NOCASE,
    Serie TEXT COLLATE NOCASE,
    ModoPag TEXT COLLATE NOCASE,
    LinhaGuid TEXT COLLATE NOCASE,
    DescricaoDocumento TEXT COLLATE NOCASE,
    Obs TEXT COLLATE NOCASE,
    PrecoUnitario REAL,
    QuantVariavel INTEGER
);

CREATE TABLE IF NOT EXISTS dbo.FATURACAO_LinhaDocumentoDeLiquidacao (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    CreatedBy TEXT COLLATE NOCASE,
    CreatedOn TEXT,
    ModifiedBy TEXT COLLATE NOCASE,
    ModifiedOn TEXT,
    DeletedBy TEXT COLLATE NOCASE,
    DeletedOn TEXT,
    Deleted INTEGER,
    IdLinha TEXT COLLATE NOCASE,
    IdRecibo TEXT COLLATE NOCASE,
    IdDocumentoDeLiquidacao INTEGER,
    ValorRecebido REAL,
    ValorPendente REAL,
    TipoDocOrig TEXT COLLATE NOCASE,
    SerieOrig TEXT COLLATE NOCASE,
    NumDocOrig INTEGER,
    IdDoc TEXT COLLATE NOCASE
);

CREATE TABLE IF NOT EXISTS dbo.FATURACAO_DocumentoMulta (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    CreatedBy TEXT COLLATE NOCASE,
    CreatedOn TEXT,
    ModifiedBy TEXT COLLATE NOCASE,
    ModifiedOn TEXT,
    DeletedBy TEXT COLLATE NOCASE,
    DeletedOn TEXT,
    Deleted INTEGER,
    IdDocOrigem TEXT COLLATE NOCASE,
    IdDocMulta TEXT COLLATE NOCASE
);

CREATE TABLE IF NOT EXISTS dbo.FATURACAO_SerieConfig (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    CreatedBy TEXT COLLATE NOCASE,
    CreatedOn TEXT,
    ModifiedBy TEXT COLLATE NOCASE,
    ModifiedOn TEXT,
    DeletedBy TEXT COLLATE NOCASE,
    DeletedOn TEXT,
    Deleted INTEGER,
    TipoDoc TEXT COLLATE NOCASE,
    Serie TEXT COLLATE NOCASE,
    MostrarNaContaCorrente INTEGER
);

-- The school's students and staff, and the users database.
CREATE TABLE IF NOT EXISTS dbo.I_IdentAluno (PK_IdentAluno INTEGER PRIMARY KEY, Nome TEXT COLLATE NOCASE, NumeroProcesso INTEGER, NFiscal TEXT COLLATE NOCASE);
CREATE TABLE IF NOT EXISTS dbo.D_Professor (PK_Professor INTEGER PRIMARY KEY);
CREATE TABLE IF NOT EXISTS dbo.D_LigacaoUtilizadorProfessor (FK_Utilizador INTEGER, FK_Professor INTEGER);
CREATE TABLE IF NOT EXISTS dbo.D_Mensagens (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Remetente TEXT COLLATE NOCASE,
    Destinatario TEXT COLLATE NOCASE,
    DataEnvio TEXT,
    DataRecepcao TEXT,
    Importancia INTEGER,
    Assunto TEXT COLLATE NOCASE,
    Mensagem TEXT COLLATE NOCASE,
    Anexos TEXT COLLATE NOCASE,
    Apagado INTEGER,
    ApagadoDestinatario INTEGER,
    CreatedOn TEXT,
    CreatedBy TEXT COLLATE NOCASE,
    ModifiedOn TEXT,
    ModifiedBy TEXT COLLATE NOCASE,
    Extra TEXT COLLATE NOCASE,
    IdAgrupador INTEGER
);
CREATE TABLE IF NOT EXISTS dbo.utilizador (PK_Utilizador INTEGER PRIMARY KEY, Login TEXT COLLATE NOCASE, Email TEXT COLLATE NOCASE);
CREATE TABLE IF NOT EXISTS dbo.NomesUtilizadores (FK_Utilizador INTEGER, Nome TEXT COLLATE NOCASE);
CREATE TABLE IF NOT EXISTS dbo.Aplicacao (PK_Aplicacao INTEGER PRIMARY KEY, Nome TEXT COLLATE NOCASE);
CREATE TABLE IF NOT EXISTS dbo.PerfilDaAplicacao (PK_PerfilDaAplicacao INTEGER PRIMARY KEY, FK_Aplicacao INTEGER, Nome TEXT COLLATE NOCASE);
CREATE TABLE IF NOT EXISTS dbo.UtilizadorNoPerfil (FK_Utilizador INTEGER, FK_PerfilDaAplicacao INTEGER);

-- Billing web service data kept locally.

-- Multibanco and MB WAY.
CREATE TABLE IF NOT EXISTS dbo.FATURACAO_MBWayPedidos (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    CreatedBy TEXT COLLATE NOCASE,
    CreatedOn TEXT,
    IDdoc TEXT COLLATE NOCASE,
    IdPedido TEXT COLLATE NOCASE,
    TipoDoc TEXT COLLATE NOCASE,
    Serie TEXT COLLATE NOCASE,
    NumDoc INTEGER,
    Valor REAL,
    Referencia TEXT COLLATE NOCASE,
    Telemovel TEXT COLLATE NOCASE
);

-- SEPA direct debit.
CREATE TABLE IF NOT EXISTS dbo.Mandatos (Id INTEGER PRIMARY KEY, Json TEXT);
CREATE TABLE IF NOT EXISTS dbo.DadosCredor (Id INTEGER PRIMARY KEY, Json TEXT);
CREATE TABLE IF NOT EXISTS dbo.RemessaBancaria (Id INTEGER PRIMARY KEY, Json TEXT);
CREATE TABLE IF NOT EXISTS dbo.FicheiroSEPA (Id INTEGER PRIMARY KEY, Json TEXT);

-- Tables of the models (OrmLite), by their [Alias].
CREATE TABLE IF NOT EXISTS dbo.FATURACAO_AtividadePlanoAgenda (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    CreatedBy TEXT COLLATE NOCASE,
    CreatedOn TEXT,
    ModifiedBy TEXT COLLATE NOCASE,
    ModifiedOn TEXT,
    DeletedBy TEXT COLLATE NOCASE,
    DeletedOn TEXT,
    Deleted INTEGER,
    FkAtividade INTEGER,
    FkPlano INTEGER,
    FkAluno INTEGER
);

CREATE TABLE IF NOT EXISTS dbo.FATURACAO_ConfProdutoCiclo (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    CreatedBy TEXT COLLATE NOCASE,
    CreatedOn TEXT,
    ModifiedBy TEXT COLLATE NOCASE,
    ModifiedOn TEXT,
    DeletedBy TEXT COLLATE NOCASE,
    DeletedOn TEXT,
    Deleted INTEGER,
    IdProduto INTEGER,
    IdNivel INTEGER,
    ValorMaximo REAL,
    TipoRefeicaoID INTEGER DEFAULT 0,
    ComMulta INTEGER DEFAULT 0,
    ValorMulta REAL DEFAULT 0,
    EscalaoID INTEGER DEFAULT 0
);

CREATE TABLE IF NOT EXISTS dbo.FATURACAO_ConfigAtividadePlano (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    CreatedBy TEXT COLLATE NOCASE,
    CreatedOn TEXT,
    ModifiedBy TEXT COLLATE NOCASE,
    ModifiedOn TEXT,
    DeletedBy TEXT COLLATE NOCASE,
    DeletedOn TEXT,
    Deleted INTEGER,
    FkAtividade INTEGER,
    FkPlano INTEGER,
    AnoLetivo INTEGER
);

CREATE TABLE IF NOT EXISTS dbo.FATURACAO_DocumentoDeLiquidacao (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    CreatedBy TEXT COLLATE NOCASE,
    CreatedOn TEXT,
    ModifiedBy TEXT COLLATE NOCASE,
    ModifiedOn TEXT,
    DeletedBy TEXT COLLATE NOCASE,
    DeletedOn TEXT,
    Deleted INTEGER,
    ExternalIDRecibo TEXT COLLATE NOCASE,
    NomeCliente TEXT COLLATE NOCASE,
    CodEntidade TEXT COLLATE NOCASE,
    NIF TEXT COLLATE NOCASE,
    DataDoc TEXT,
    TipoDoc TEXT COLLATE NOCASE,
    Serie TEXT COLLATE NOCASE,
    NumDoc INTEGER,
    Valor REAL,
    ModoPag TEXT COLLATE NOCASE,
    Obs TEXT COLLATE NOCASE,
    CreatedOnExternal TEXT,
    ModifiedOnExternal TEXT,
    TipoDocExternal TEXT COLLATE NOCASE,
    IdAgenda INTEGER,
    IdEstornoGerado TEXT COLLATE NOCASE DEFAULT '',
    Estorno INTEGER DEFAULT 0
);

CREATE TABLE IF NOT EXISTS dbo.FATURACAO_LogAtividadePlanoAgenda (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    CreatedBy TEXT COLLATE NOCASE,
    CreatedOn TEXT,
    ModifiedBy TEXT COLLATE NOCASE,
    ModifiedOn TEXT,
    DeletedBy TEXT COLLATE NOCASE,
    DeletedOn TEXT,
    Deleted INTEGER,
    FkAtividade INTEGER,
    FkPlano INTEGER,
    FkAluno INTEGER,
    Descricao TEXT COLLATE NOCASE,
    Tipo INTEGER,
    Erro INTEGER,
    NomeAluno TEXT COLLATE NOCASE,
    NumProcesso TEXT COLLATE NOCASE,
    DataAplicacao TEXT,
    AnoLetivo INTEGER
);

CREATE TABLE IF NOT EXISTS dbo.FATURACAO_ConfigMultibanco (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    CreatedBy TEXT COLLATE NOCASE,
    CreatedOn TEXT,
    ModifiedBy TEXT COLLATE NOCASE,
    ModifiedOn TEXT,
    DeletedBy TEXT COLLATE NOCASE,
    DeletedOn TEXT,
    Deleted INTEGER,
    JsonModel TEXT COLLATE NOCASE,
    Classname TEXT COLLATE NOCASE,
    Servicename TEXT COLLATE NOCASE,
    Ativo INTEGER
);

CREATE TABLE IF NOT EXISTS dbo.FATURACAO_LogPagamentoMB (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    Referencia TEXT COLLATE NOCASE,
    DtHrPagamento TEXT,
    Valor TEXT COLLATE NOCASE,
    Erro TEXT COLLATE NOCASE,
    IDdoc TEXT COLLATE NOCASE,
    DescricaoDoc TEXT COLLATE NOCASE,
    CreatedOn TEXT,
    CreatedBy TEXT COLLATE NOCASE,
    ModifiedBy TEXT COLLATE NOCASE,
    ModifiedOn TEXT,
    DeletedBy TEXT COLLATE NOCASE,
    DeletedOn TEXT,
    Deleted INTEGER
);

CREATE TABLE IF NOT EXISTS dbo.FATURACAO_ReferenciaMBCandidatura (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    Ano INTEGER,
    Numero INTEGER,
    Entidade TEXT COLLATE NOCASE,
    SubEntidade TEXT COLLATE NOCASE,
    Referencia TEXT COLLATE NOCASE,
    UtilizadorLog TEXT COLLATE NOCASE,
    CreatedOn TEXT,
    CreatedBy TEXT COLLATE NOCASE,
    ModifiedBy TEXT COLLATE NOCASE,
    ModifiedOn TEXT,
    DeletedBy TEXT COLLATE NOCASE,
    DeletedOn TEXT,
    Deleted INTEGER,
    IdCandidatura INTEGER,
    IdDocumento TEXT COLLATE NOCASE,
    Valor REAL,
    DataPagamento TEXT
);

CREATE TABLE IF NOT EXISTS dbo.FATURACAO_PlanoAtividadesRepeticoes (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    CreatedBy TEXT COLLATE NOCASE,
    CreatedOn TEXT,
    ModifiedBy TEXT COLLATE NOCASE,
    ModifiedOn TEXT,
    DeletedBy TEXT COLLATE NOCASE,
    DeletedOn TEXT,
    Deleted INTEGER,
    NumRepeticoes INTEGER,
    FkPlanoRepeticao INTEGER,
    FkPlano INTEGER
);

CREATE TABLE IF NOT EXISTS dbo.FATURACAO_LancTipoMultiProduto (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    CreatedBy TEXT COLLATE NOCASE,
    CreatedOn TEXT,
    ModifiedBy TEXT COLLATE NOCASE,
    ModifiedOn TEXT,
    DeletedBy TEXT COLLATE NOCASE,
    DeletedOn TEXT,
    Deleted INTEGER,
    Descricao TEXT COLLATE NOCASE,
    AnoLetivo INTEGER
);

CREATE TABLE IF NOT EXISTS dbo.FATURACAO_LinhasTipoMultiProduti (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    CreatedBy TEXT COLLATE NOCASE,
    CreatedOn TEXT,
    ModifiedBy TEXT COLLATE NOCASE,
    ModifiedOn TEXT,
    DeletedBy TEXT COLLATE NOCASE,
    DeletedOn TEXT,
    Deleted INTEGER,
    IdLancTipo INTEGER,
    IdProduto INTEGER,
    Quantidade REAL
);

CREATE TABLE IF NOT EXISTS dbo.ReferenciaGeradaDocFat (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    IDDoc TEXT COLLATE NOCASE,
    Serie TEXT COLLATE NOCASE,
    Numero TEXT COLLATE NOCASE,
    Data TEXT,
    ReferenciaGerada TEXT COLLATE NOCASE,
    ReferenciaGeradaAuxUm TEXT COLLATE NOCASE,
    ReferenciaGeradaAuxDois TEXT COLLATE NOCASE,
    ValorTotalReferenciaGerada REAL,
    ValorTotalReferenciaGeradaAuxUm REAL,
    ValorTotalReferenciaGeradaAuxDois REAL,
    TaxaDeCambio REAL,
    CreatedOn TEXT,
    CreatedBy TEXT COLLATE NOCASE,
    ModifiedBy TEXT COLLATE NOCASE,
    ModifiedOn TEXT,
    DeletedBy TEXT COLLATE NOCASE,
    DeletedOn TEXT,
    Deleted INTEGER,
    IdIZIPay TEXT COLLATE NOCASE,
    Servico INTEGER,
    IdExterno TEXT COLLATE NOCASE,
    Entidade TEXT COLLATE NOCASE
);

CREATE TABLE IF NOT EXISTS dbo.FATURACAO_TipoTaxaDesconto (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    CreatedBy TEXT COLLATE NOCASE,
    CreatedOn TEXT,
    ModifiedBy TEXT COLLATE NOCASE,
    ModifiedOn TEXT,
    DeletedBy TEXT COLLATE NOCASE,
    DeletedOn TEXT,
    Deleted INTEGER,
    TaxaAlimentacao REAL,
    TaxaMensalidade REAL,
    Ativo INTEGER,
    AnoLetivo INTEGER DEFAULT 0
);

CREATE TABLE IF NOT EXISTS dbo.FATURACAO_LogGeneralizado (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    CreatedBy TEXT COLLATE NOCASE,
    CreatedOn TEXT,
    ModifiedBy TEXT COLLATE NOCASE,
    ModifiedOn TEXT,
    DeletedBy TEXT COLLATE NOCASE,
    DeletedOn TEXT,
    Deleted INTEGER,
    IdUtilizador TEXT COLLATE NOCASE,
    Referencia TEXT COLLATE NOCASE,
    Chave TEXT COLLATE NOCASE,
    Descricao TEXT COLLATE NOCASE,
    Categoria TEXT COLLATE NOCASE
);

