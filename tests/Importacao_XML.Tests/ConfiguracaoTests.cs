/*
 * Checks the LORDEVIO_CONFIG keys that steer Importa_Docs. It covers default keys and log rows,
 * the per-type RESET flags, RESETTNFE, RESETAPI and RESETALL, connection use across repeated runs,
 * and ATUALIZA_STATS index upkeep. Most tests turn the API off with DESABILITA_API and read
 * results back through Config. Cadastros is also used by AtualizaRegistrosTests to seed one branch
 * and three suppliers.
 */
using static Importacao_XML.Tests.DocumentosEventos;

namespace Importacao_XML.Tests
{
    public class ConfiguracaoTests
    {
        const string Filial = "22222222000122", Fornecedor = "11111111000111", Transportadora = "55555555000155", Prestador = "66666666000166";

        /// <summary>
        /// Returns null when the key does not exist, which is what the DESABILITA_BOLETOS check
        /// relies on.
        /// </summary>
        static string Config(Ambiente amb, string chave) => (string)amb.Valor($"SELECT VALOR FROM LORDEVIO_CONFIG WHERE CHAVE = '{chave}'");

        [Fact]
        public void Cria_Chaves_e_GeraLog()
        {
            using var amb = new Ambiente();
            amb.Config("DESABILITA_API", "1");
            amb.Config("DESABILITA_BOLETOS", "1");
            // This earlier row must be gone afterwards: the ID list asserted below has no 7.
            amb.Executa("INSERT INTO LORDEVIO_LOG (ID, MENSAGEM) VALUES (7, 'execução anterior')");

            ImportaDocs.Importa_Docs(amb.ConnectionString);

            // Missing keys get these defaults, while DESABILITA_API keeps the "1" the test set.
            // DESABILITA_BOLETOS, though set to "1", is expected to be removed.
            Assert.Equal(new[] { "QIVE", "1", "01/01/2025", "1", "0" },
                new[] { "AMBIENTE", "DESABILITA_API", "DATAINICIO", "DESABILITA_EVENTOS_CTE", "RESETNFE" }.Select(c => Config(amb, c)));
            Assert.Null(Config(amb, "DESABILITA_BOLETOS"));
            Assert.Equal(new[] { 1004, 1005, 1006, 1008, 1009, 5001, 5002, 5003, 5007, 5020 },
                amb.Linhas("SELECT ID FROM LORDEVIO_LOG ORDER BY ID").Select(l => Convert.ToInt32(l[0])));
        }

        // Primeira execução importa NFe, CTe e NFSe (todos com ID 1) até TNFEENTRADA; a segunda só faz o reset.
        [Theory]
        [InlineData("RESETNFE", "NFe", "LORDEVIO_NFE", 1)]
        [InlineData("RESETNFSE", "NFSe", "LORDEVIO_NFSE", 2)]
        [InlineData("RESETCTE", "CTe", "LORDEVIO_CTE", 3)]
        public void Reset_reabre_so_o_seu_TIPO(string chave, string tipo, string tabela, int tipoXml)
        {
            using var amb = new Ambiente();
            amb.Config("DESABILITA_API", "1");
            Cadastros(amb);
            amb.InsereXml(1, "NFe", Documentos.NFe(Chave(Fornecedor, 1), "1", Fornecedor, Filial, "10.00"));
            amb.InsereXml(1, "CTe", Documentos.CTe(Chave(Transportadora, 2, "57"), "2", Transportadora, Filial, "80.00"));
            amb.InsereXml(1, "NFSe", Documentos.NFSe("3", Prestador, Filial, "1000.00"));
            ImportaDocs.Importa_Docs(amb.ConnectionString);
            // Turning off every parse and the TNFEENTRADA step leaves the second run doing only
            // the reset.
            foreach (var k in new[] { "DESABILITA_NFE", "DESABILITA_NFSE", "DESABILITA_CTE", "DESABILITA_TNFEENTRADA" }) amb.Config(k, "1");
            amb.Config(chave, "1");

            ImportaDocs.Importa_Docs(amb.ConnectionString);

            // ORDER BY TIPO gives CTe, NFe, NFSe. With RESETNFSE, for example, the expected list
            // is CTe=1, NFe=1, NFSe=0.
            Assert.Equal(new[] { "CTe=" + (tipo == "CTe" ? 0 : 1), "NFe=" + (tipo == "NFe" ? 0 : 1), "NFSe=" + (tipo == "NFSe" ? 0 : 1) },
                amb.Linhas("SELECT TIPO, STATUS FROM LORDEVIO_XML ORDER BY TIPO").Select(l => l[0] + "=" + l[1]));
            Assert.Equal(0, amb.Valor($"SELECT COUNT(*) FROM {tabela}"));
            // TNFEENTRADA keeps the other two TIPOXML values. For tipoXml 2 that means the rows 1
            // and 3.
            Assert.Equal(new[] { 1, 2, 3 }.Where(t => t != tipoXml), amb.Linhas("SELECT TIPOXML FROM TNFEENTRADA ORDER BY TIPOXML").Select(l => (int)l[0]));
            Assert.Equal("0", Config(amb, chave));
        }

        // Cada passo devolve a sua conexão ao pool: ciclos seguidos com RESETNFE cabem num pool de 3.
        [Fact]
        public void Ciclos_seguidos_nao_esgotam_o_pool()
        {
            using var amb = new Ambiente();
            amb.Config("DESABILITA_API", "1");
            // Four runs against a pool of 3 with a 3-second connect timeout. Holding one
            // connection per run would exhaust the pool by the fourth run and time out.
            for (int i = 0; i < 4; i++)
            {
                amb.Config("RESETNFE", "1");
                ImportaDocs.Importa_Docs(amb.ConnectionString + ";Max Pool Size=3;Connect Timeout=3");
            }
        }

        [Fact]
        public void RESETTNFE_e_RESETAPI_apagam_o_que_o_importador_criou()
        {
            using var amb = new Ambiente();
            amb.Config("DESABILITA_API", "1");
            amb.Config("RESETTNFE", "1");
            amb.Config("RESETAPI", "1");
            // A: created by the importer with no IDMOV, so it is deleted. B: has IDMOV 9, so it is
            // kept. C: created by 'mestre', so it is kept.
            amb.Executa(@"INSERT INTO TNFEENTRADA (ID, TIPOXML, CHAVEACESSO, IDMOV, RECCREATEDBY) VALUES
                          (1, 1, 'A', NULL, 'importador'), (2, 1, 'B', 9, 'importador'), (3, 3, 'C', NULL, 'mestre')");
            amb.Executa("INSERT INTO LORDEVIO_API (CHAVEACESSO, TIPO, STATUS) VALUES ('B', 'IncMov', 2)");

            ImportaDocs.Importa_Docs(amb.ConnectionString);

            Assert.Equal(new[] { "B", "C" }, amb.Linhas("SELECT CHAVEACESSO FROM TNFEENTRADA ORDER BY ID").Select(l => (string)l[0]));
            Assert.Equal(0, amb.Valor("SELECT COUNT(*) FROM LORDEVIO_API"));
            // NotEqual only requires that the flag no longer reads "1"; it may be "0" or gone.
            Assert.NotEqual("1", Config(amb, "RESETTNFE"));
            Assert.NotEqual("1", Config(amb, "RESETAPI"));
        }

        // RESETALL apaga LORDEVIO_XML e os eventos e volta a 0; a API devolve tudo de novo, sem duplicar eventos.
        [Fact]
        public void RESETALL_rebaixa_tudo_uma_vez()
        {
            using var amb = new Ambiente();
            amb.Config("DESABILITA_CTE", "1");
            amb.Config("DESABILITA_EVENTOS", "1");
            // With DESABILITA_CTE and DESABILITA_EVENTOS set, only the NF-e and this NFS-e event
            // are fetched from the API.
            amb.Serve("nfse/events", "nfse1.xml", EventoNFSe("66666666000166000000003CV3", "Cancelamento de NFS-e"));
            amb.Serve("nfe/received", Chave(Fornecedor, 1) + ".xml", Documentos.NFe(Chave(Fornecedor, 1), "1", Fornecedor, Filial, "10.00"));
            ImportaDocs.Importa_Docs(amb.ConnectionString);
            amb.Config("RESETALL", "1");

            ImportaDocs.Importa_Docs(amb.ConnectionString);

            Assert.Equal("0", Config(amb, "RESETALL"));
            // After the reset the API serves both items again. Each TIPO must have exactly one row
            // at STATUS 1, and the event table keeps a single row.
            Assert.Equal(new[] { "events-nfse=1", "NFe=1" }, amb.Linhas("SELECT TIPO, STATUS FROM LORDEVIO_XML ORDER BY TIPO").Select(l => l[0] + "=" + l[1]));
            Assert.Equal(1, amb.Valor("SELECT COUNT(*) FROM LORDEVIO_EVENTOS_NFSE"));
            Assert.Equal(1, amb.Valor("SELECT COUNT(*) FROM LORDEVIO_NFE"));
        }

        [Fact]
        public void ATUALIZA_STATS_1_recria_estatisticas_e_indices_uma_vez()
        {
            using var amb = new Ambiente();
            amb.Config("DESABILITA_API", "1");
            amb.Config("ATUALIZA_STATS", "1");

            ImportaDocs.Importa_Docs(amb.ConnectionString);

            // Mode 1 runs once: the flag drops to "0", today's date is stored as dd/MM/yyyy, and
            // IDX_TIPO_ID exists once on LORDEVIO_XML.
            Assert.Equal("0", Config(amb, "ATUALIZA_STATS"));
            Assert.Equal(DateTime.Now.ToString("dd/MM/yyyy"), Config(amb, "ATUALIZACAO_INDICE"));
            Assert.Equal(1, amb.Valor("SELECT COUNT(*) FROM sys.indexes WHERE name = 'IDX_TIPO_ID' AND object_id = OBJECT_ID('dbo.LORDEVIO_XML')"));
        }

        [Theory]
        [InlineData(1, false)]
        [InlineData(8, true)]
        public void ATUALIZA_STATS_2_recria_indices_depois_de_7_dias(int dias, bool recria)
        {
            using var amb = new Ambiente();
            amb.Config("DESABILITA_API", "1");
            // With 1 day since the last update nothing is rebuilt. With 8 days, past 7, the index
            // is rebuilt and the date becomes today.
            var ultima = DateTime.Now.AddDays(-dias).ToString("dd/MM/yyyy");
            amb.Config("ATUALIZACAO_INDICE", ultima);

            ImportaDocs.Importa_Docs(amb.ConnectionString);

            Assert.Equal(recria ? DateTime.Now.ToString("dd/MM/yyyy") : ultima, Config(amb, "ATUALIZACAO_INDICE"));
            Assert.Equal(recria, (int)amb.Valor("SELECT COUNT(*) FROM sys.indexes WHERE name = 'IDX_TIPO_ID'") > 0);
            // The test never sets ATUALIZA_STATS, so the run is expected to leave it at "2".
            Assert.Equal("2", Config(amb, "ATUALIZA_STATS"));
        }

        internal static void Cadastros(Ambiente amb)
        {
            amb.Executa("INSERT INTO GFILIAL (CODCOLIGADA, CODFILIAL, CGC) VALUES (1, 2, '22.222.222/0001-22')");
            // The carrier T001 sits under CODCOLIGADA 0, while F001 and P001 sit under coligada 1.
            amb.Executa("INSERT INTO FCFO (CODCOLIGADA, CODCFO, CGCCFO) VALUES (1, 'F001', '11.111.111/0001-11'), (0, 'T001', '55.555.555/0001-55'), (1, 'P001', '66.666.666/0001-66')");
        }
    }
}
