/*
 * Checks the STATUS_IMPORTACAO text that Importa_Docs writes on LORDEVIO_NFE, LORDEVIO_CTE and
 * LORDEVIO_NFSE. DESABILITA_API is set, so only rows placed in LORDEVIO_XML and in the RM tables
 * decide the result. Each test seeds the branch and suppliers from ConfiguracaoTests.Cadastros. It
 * then plants ERP state per document in TNFEENTRADA, LORDEVIO_API or TMOV before a single import
 * run.
 */
using static Importacao_XML.Tests.DocumentosEventos;

namespace Importacao_XML.Tests
{
    public class AtualizaRegistrosTests
    {
        /// <summary>
        /// Filial, Fornecedor, Transportadora and Prestador match rows that Cadastros inserts in
        /// formatted form. Transportadora sits under CODCOLIGADA 0. Outro is registered nowhere.
        /// </summary>
        const string Filial = "22222222000122", Fornecedor = "11111111000111", Transportadora = "55555555000155", Prestador = "66666666000166", Outro = "99999999000199";

        /// <summary>
        /// The query yields null when no row has the key, so a document that was never parsed also
        /// fails the Equal.
        /// </summary>
        static string Status(Ambiente amb, string tabela, string chave) =>
            (string)amb.Valor($"SELECT STATUS_IMPORTACAO FROM {tabela} WHERE CHAVEACESSO = '{chave}'");

        [Fact]
        public void Cada_documento_recebe_o_status_do_seu_estado_no_ERP()
        {
            using var amb = new Ambiente();
            amb.Config("DESABILITA_API", "1");
            ConfiguracaoTests.Cadastros(amb);
            // Outro as the recipient means no GFILIAL match.
            amb.InsereXml(1, "NFe", Documentos.NFe(Chave(Fornecedor, 1), "1", Fornecedor, Outro, "10.00"));
            // Outro as the emitter means no FCFO match.
            amb.InsereXml(2, "NFe", Documentos.NFe(Chave(Outro, 2), "2", Outro, Filial, "10.00"));
            // Both parties are registered and nothing else exists in the ERP, so the expected text
            // is the TNFEENTRADA import.
            amb.InsereXml(3, "NFe", Documentos.NFe(Chave(Fornecedor, 3), "3", Fornecedor, Filial, "10.00"));
            amb.InsereXml(4, "NFe", Documentos.NFe(Chave(Fornecedor, 4), "4", Fornecedor, Filial, "10.00"));
            amb.InsereXml(5, "NFe", Documentos.NFe(Chave(Fornecedor, 5), "5", Fornecedor, Filial, "10.00"));
            // The ID restarts at 1 for each TIPO, since LORDEVIO_XML IDs are counted per TIPO.
            amb.InsereXml(1, "CTe", Documentos.CTe(Chave(Outro, 6, "57"), "6", Outro, Filial, "80.00"));
            amb.InsereXml(1, "NFSe", Documentos.NFSe("7", Prestador, Filial, "1000.00"));
            // A TNFEENTRADA row with IDMOV 40 for document 4 is expected to yield "Integrado a
            // movimento".
            amb.Executa($"INSERT INTO TNFEENTRADA (ID, CODCOLIGADA, TIPOXML, CHAVEACESSO, STATUS, IDMOV, RECCREATEDBY) VALUES (100, 1, 1, '{Chave(Fornecedor, 4)}', 'P', 40, 'importador')");
            // An IncMov row with STATUS 2 for document 5 is expected to yield "Manifesto
            // Confirmado".
            amb.Executa($"INSERT INTO LORDEVIO_API (CHAVEACESSO, TIPO, STATUS) VALUES ('{Chave(Fornecedor, 5)}', 'IncMov', 2)");
            // The run is expected to copy this TMOV's IDMOV 70 onto the NFS-e's TNFEENTRADA row
            // (TIPOXML 2) and mark the NFS-e as integrated.
            amb.Executa("INSERT INTO TMOV (CODCOLIGADA, IDMOV, STATUS, CHAVEACESSONFE) VALUES (1, 70, 'N', 'CV7')");

            ImportaDocs.Importa_Docs(amb.ConnectionString);

            Assert.Equal("Filial não cadastrada", Status(amb, "LORDEVIO_NFE", Chave(Fornecedor, 1)));
            Assert.Equal("Fornecedor não cadastrado", Status(amb, "LORDEVIO_NFE", Chave(Outro, 2)));
            Assert.Equal("Importado TNFEENTRADA", Status(amb, "LORDEVIO_NFE", Chave(Fornecedor, 3)));
            Assert.Equal("Integrado a movimento", Status(amb, "LORDEVIO_NFE", Chave(Fornecedor, 4)));
            Assert.Equal("Manifesto Confirmado", Status(amb, "LORDEVIO_NFE", Chave(Fornecedor, 5)));
            Assert.Equal("Transportadora não cadastrada", Status(amb, "LORDEVIO_CTE", Chave(Outro, 6, "57")));
            Assert.Equal("Integrado a movimento", amb.Valor("SELECT STATUS_IMPORTACAO FROM LORDEVIO_NFSE"));
            Assert.Equal(70, amb.Valor("SELECT IDMOV FROM TNFEENTRADA WHERE TIPOXML = 2"));
        }

        // Filial ausente vence fornecedor ausente; o movimento vence o cancelamento (e TNFEENTRADA não vira 'C');
        // o manifesto confirmado vence o movimento; fornecedor global numa coligada que não os aceita (FPARAM 78)
        // é fornecedor não cadastrado, e o documento não fica em TNFEENTRADA.
        [Fact]
        public void Qual_status_prevalece()
        {
            using var amb = new Ambiente();
            amb.Config("DESABILITA_API", "1");
            ConfiguracaoTests.Cadastros(amb);
            amb.Executa("INSERT INTO GFILIAL (CODCOLIGADA, CODFILIAL, CGC) VALUES (3, 1, '33.333.333/0001-33')");
            // Coligada 3 gets a branch whose CGC matches document 4's recipient. Transportadora is
            // registered only under coligada 0.
            amb.Executa("INSERT INTO FPARAM (CODCOLIGADA, ID, INTEIRO) VALUES (3, 78, 0)");
            amb.InsereXml(1, "NFe", Documentos.NFe(Chave(Outro, 1), "1", Outro, Outro, "10.00"));
            amb.InsereXml(2, "NFe", Documentos.NFe(Chave(Fornecedor, 2), "2", Fornecedor, Filial, "10.00"));
            amb.InsereXml(3, "NFe", Documentos.NFe(Chave(Fornecedor, 3), "3", Fornecedor, Filial, "10.00"));
            amb.InsereXml(4, "NFe", Documentos.NFe(Chave(Transportadora, 4), "4", Transportadora, "33333333000133", "10.00"));
            // A cancellation event for document 2, which also has a movement; the movement must
            // win.
            amb.InsereXml(1, "events", EventoNFe(Chave(Fornecedor, 2), "110111", "Cancelamento", "135250000000002"));
            // Document 3 has both a movement (IDMOV 30) and, below, a confirmed manifest; the
            // manifest must win.
            amb.Executa($@"INSERT INTO TNFEENTRADA (ID, CODCOLIGADA, TIPOXML, CHAVEACESSO, STATUS, IDMOV, RECCREATEDBY) VALUES
                           (100, 1, 1, '{Chave(Fornecedor, 2)}', 'P', 20, 'importador'), (101, 1, 1, '{Chave(Fornecedor, 3)}', 'P', 30, 'importador')");
            amb.Executa($"INSERT INTO LORDEVIO_API (CHAVEACESSO, TIPO, STATUS) VALUES ('{Chave(Fornecedor, 3)}', 'IncMov', 2)");

            ImportaDocs.Importa_Docs(amb.ConnectionString);

            Assert.Equal("Filial não cadastrada", Status(amb, "LORDEVIO_NFE", Chave(Outro, 1)));
            Assert.Equal("Integrado a movimento", Status(amb, "LORDEVIO_NFE", Chave(Fornecedor, 2)));
            Assert.Equal("P", amb.Valor($"SELECT STATUS FROM TNFEENTRADA WHERE CHAVEACESSO = '{Chave(Fornecedor, 2)}'"));
            Assert.Equal("Manifesto Confirmado", Status(amb, "LORDEVIO_NFE", Chave(Fornecedor, 3)));
            Assert.Equal("Fornecedor não cadastrado", Status(amb, "LORDEVIO_NFE", Chave(Transportadora, 4)));
            // COUNT must be 0: the rejected supplier keeps the document out of TNFEENTRADA.
            Assert.Equal(0, amb.Valor($"SELECT COUNT(*) FROM TNFEENTRADA WHERE CHAVEACESSO = '{Chave(Transportadora, 4)}'"));
        }
    }
}
