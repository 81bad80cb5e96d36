/*
 * Checks that event XMLs for NF-e, CT-e and NFS-e staged in LORDEVIO_XML reach their event tables
 * in one ImportaDocs.Importa_Docs run, and that cancellations mark the documents they point to. It
 * also checks that events dated before the start date, or belonging to another TIPO, stay pending.
 * The keys come from DocumentosEventos.Chave, so each event and the document it cancels share one
 * access key.
 */
using static Importacao_XML.Tests.DocumentosEventos;

namespace Importacao_XML.Tests
{
    public class EventosTests
    {
        const string Filial = "22222222000122", Fornecedor = "11111111000111", Transportadora = "55555555000155", Prestador = "66666666000166";
        static readonly string ChNFe = Chave(Fornecedor, 1), ChCTe = Chave(Transportadora, 2, "57");
        /// <summary>
        /// Must equal the key the NFS-e importer derives: it starts with Prestador and ends with
        /// the CodigoVerificacao CV3 that Documentos.NFSe("3", ...) writes, so changing either
        /// breaks the cancellation match.
        /// </summary>
        const string ChNFSe = "66666666000166000000003CV3"; // CHAVEACESSO que o importador de NFS-e dá à NFS-e 3

        [Fact]
        public void Cancelamentos_de_NFe_CTe_e_NFSe_importados_cancelam_os_documentos()
        {
            using var amb = new Ambiente();
            amb.Config("DESABILITA_API", "1");
            amb.Config("DESABILITA_EVENTOS_CTE", "0");
            ConfiguracaoTests.Cadastros(amb);
            amb.InsereXml(1, "NFe", Documentos.NFe(ChNFe, "1", Fornecedor, Filial, "10.00"));
            amb.InsereXml(1, "CTe", Documentos.CTe(ChCTe, "2", Transportadora, Filial, "80.00"));
            amb.InsereXml(1, "NFSe", Documentos.NFSe("3", Prestador, Filial, "1000.00"));
            amb.InsereXml(1, "events", EventoNFe(ChNFe, "110111", "Cancelamento", "135250000000001"));
            amb.InsereXml(1, "events-cte", EventoCTe(ChCTe, "110111", "Cancelamento", "135250000000002"));
            amb.InsereXml(1, "events-nfse", EventoNFSe(ChNFSe, "Cancelamento de NFS-e"));

            ImportaDocs.Importa_Docs(amb.ConnectionString);

            Assert.Equal(new object[] { ChNFe, "135250000000001", "110111" }, amb.Linhas("SELECT CHAVEACESSO, PROTOCOLO, EVENTO FROM LORDEVIO_EVENTOS").Single());
            Assert.Equal(new object[] { ChCTe, "110111" }, amb.Linhas("SELECT CHAVEACESSO, EVENTO FROM LORDEVIO_EVENTOS_CTE").Single());
            Assert.Equal(new object[] { ChNFSe, "Cancelamento de NFS-e" }, amb.Linhas("SELECT CHAVEACESSO, DESCRICAO FROM LORDEVIO_EVENTOS_NFSE").Single());
            Assert.All(amb.Linhas("SELECT STATUS FROM LORDEVIO_XML"), l => Assert.Equal(1, l[0]));
            foreach (var tabela in new[] { "LORDEVIO_NFE", "LORDEVIO_CTE", "LORDEVIO_NFSE" })
                Assert.Equal("Evento de Cancelamento", amb.Valor($"SELECT STATUS_IMPORTACAO FROM {tabela}"));
            // Ordered by TIPOXML, the NF-e is 1 and the CT-e is 3, as ImportaCTeNFSeTests shows,
            // so "2=C" is the NFS-e; each document ends with STATUS C after its cancellation.
            Assert.Equal(new[] { "1=C", "2=C", "3=C" }, amb.Linhas("SELECT TIPOXML, STATUS FROM TNFEENTRADA ORDER BY TIPOXML").Select(l => l[0] + "=" + l[1]));
        }

        // Eventos anteriores a DATAINICIO (01/01/2025) não entram e ficam pendentes; cada importador marca só o seu TIPO,
        // embora os IDs se repitam entre TIPOs.
        [Fact]
        public void So_eventos_desde_DATAINICIO_e_cada_um_marca_o_seu_TIPO()
        {
            using var amb = new Ambiente();
            amb.Config("DESABILITA_API", "1");
            amb.Config("DESABILITA_EVENTOS_CTE", "0");
            amb.InsereXml(1, "events", EventoNFe(ChNFe, "110111", "Cancelamento", "135240000000001", "2024-12-31T10:00:00-03:00"));
            amb.InsereXml(2, "events", EventoNFe(ChNFe, "210200", "Confirmacao da Operacao", "135250000000002"));
            amb.InsereXml(1, "events-cte", EventoCTe(ChCTe, "110111", "Cancelamento", "135250000000003"));
            amb.InsereXml(2, "events-cte", EventoCTe(ChCTe, "110110", "Carta de Correcao", "135240000000004", "2024-12-31T10:00:00-03:00"));
            amb.InsereXml(1, "events-nfse", EventoNFSe(ChNFSe, "Cancelamento de NFS-e"));

            ImportaDocs.Importa_Docs(amb.ConnectionString);

            // Only event 2 remains, because event 1, dated 2024-12-31, is skipped; IDs come back
            // as long.
            Assert.Equal(new object[] { 2L, "210200" }, amb.Linhas("SELECT ID, EVENTO FROM LORDEVIO_EVENTOS").Single());
            Assert.Equal(new object[] { 1L, "110111" }, amb.Linhas("SELECT ID, EVENTO FROM LORDEVIO_EVENTOS_CTE").Single());
            // IDs 1 and 2 exist under each TIPO, and each importer updates only rows of its own
            // TIPO. So events 1 and events-cte 2, both dated 2024-12-31, stay 0 while their
            // same-ID rows in other TIPOs become 1.
            Assert.Equal(new[] { "events 1=0", "events 2=1", "events-cte 1=1", "events-cte 2=0", "events-nfse 1=1" },
                amb.Linhas("SELECT TIPO, ID, STATUS FROM LORDEVIO_XML ORDER BY TIPO, ID").Select(l => $"{l[0]} {l[1]}={l[2]}"));
        }
    }
}
