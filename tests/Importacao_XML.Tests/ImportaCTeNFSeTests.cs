/*
 * Runs the import over CT-e, NFS-e and NF-e rows staged in LORDEVIO_XML and checks where each one
 * ends up: the document tables, TNFEENTRADA when branch and supplier are registered, or
 * LORDEVIO_LOG when parsing fails. Each test builds a fresh Ambiente, sets configuration, stages
 * rows, runs ImportaDocs.Importa_Docs and reads the tables back.
 */
namespace Importacao_XML.Tests
{
    public class ImportaCTeNFSeTests
    {
        const string Filial = "22222222000122", Fornecedor = "11111111000111", Transportadora = "55555555000155", Prestador = "66666666000166";

        [Fact]
        public void CTe_e_NFSe_importados_sem_tocar_outros_tipos_com_o_mesmo_ID()
        {
            using var amb = new Ambiente();
            amb.Config("DESABILITA_API", "1");
            amb.InsereXml(1, "CTe", Documentos.CTe("35250355555555000155570010000003011000003011", "301", Transportadora, Filial, "80.00"));
            amb.InsereXml(1, "NFSe", Documentos.NFSe("401", Prestador, Filial, "1000.00"));
            // tpNF "0" with TPNF_ENTRADA unset, so this NF-e is expected to stay at STATUS 0.
            amb.InsereXml(1, "NFe", Documentos.NFe("35250311111111000111550010000001011000001011", "101", Fornecedor, Filial, "10.00", tpNF: "0"));
            // An empty event root that shares ID 1 with the documents; it must stay at 0 without
            // affecting the other TIPOs.
            amb.InsereXml(1, "events-cte", "<procEventoCTe xmlns=\"http://www.portalfiscal.inf.br/cte\"/>");

            ImportaDocs.Importa_Docs(amb.ConnectionString);

            Assert.Equal("35250355555555000155570010000003011000003011", amb.Valor("SELECT CHAVEACESSO FROM LORDEVIO_CTE"));
            Assert.Equal(Prestador, amb.Valor("SELECT CNPJ_EMISSOR FROM LORDEVIO_NFSE"));
            var xml = amb.Linhas("SELECT TIPO, STATUS FROM LORDEVIO_XML ORDER BY TIPO").Select(l => l[0] + "=" + l[1]);
            // This expected order relies on a case-insensitive collation; ordinal ordering would
            // put "NFSe" and "NFe" before "events-cte".
            Assert.Equal(new[] { "CTe=1", "events-cte=0", "NFe=0", "NFSe=1" }, xml);
        }

        [Fact]
        public void TNFEENTRADA_recebe_documentos_com_filial_e_fornecedor_cadastrados()
        {
            using var amb = new Ambiente();
            amb.Config("DESABILITA_API", "1");
            // CGC is stored with punctuation while Filial is digits only; the expected CODFILIAL 2
            // shows the two are matched.
            amb.Executa("INSERT INTO GFILIAL (CODCOLIGADA, CODFILIAL, CGC) VALUES (1, 2, '22.222.222/0001-22')");
            // F001 sits under coligada 1 and T001 under coligada 0, and the expected CODCOLCFO
            // values 1 and 0 show each lookup finds its row. The NFS-e prestador has no FCFO row.
            amb.Executa("INSERT INTO FCFO (CODCOLIGADA, CODCFO, CGCCFO) VALUES (1, 'F001', '11.111.111/0001-11'), (0, 'T001', '55.555.555/0001-55')");
            // The counter starts at 1 and is expected to be 3 afterwards: one increment for each
            // of the two TNFEENTRADA rows.
            amb.Executa("INSERT INTO GAUTOINC (CODCOLIGADA, CODSISTEMA, CODAUTOINC, VALAUTOINC) VALUES (0, 'T', 'ID', 1)");
            amb.InsereXml(1, "NFe", Documentos.NFe("35250311111111000111550010000001011000001011", "101", Fornecedor, Filial, "10.00"));
            amb.InsereXml(1, "CTe", Documentos.CTe("35250355555555000155570010000003011000003011", "301", Transportadora, Filial, "80.00"));
            amb.InsereXml(1, "NFSe", Documentos.NFSe("401", Prestador, Filial, "1000.00"));

            ImportaDocs.Importa_Docs(amb.ConnectionString);

            var tnfe = amb.Linhas("SELECT TIPOXML, CODCOLIGADA, CODFILIAL, CODCOLCFO, CODCFO, CHAVEACESSO, IDMOV FROM TNFEENTRADA ORDER BY TIPOXML");
            Assert.Equal(2, tnfe.Count);
            // TIPOXML 1 is the NF-e, and IDMOV stays null.
            Assert.Equal(new object[] { 1, 1, 2, 1, "F001", "35250311111111000111550010000001011000001011", null }, tnfe[0]);
            Assert.Equal(new object[] { 3, 1, 2, 0, "T001", "35250355555555000155570010000003011000003011", null }, tnfe[1]);
            Assert.Equal("Importado TNFEENTRADA", amb.Valor("SELECT STATUS_IMPORTACAO FROM LORDEVIO_NFE"));
            Assert.Equal("Importado TNFEENTRADA", amb.Valor("SELECT STATUS_IMPORTACAO FROM LORDEVIO_CTE"));
            // The NFS-e prestador is not in FCFO, so no TNFEENTRADA row is written for it and the
            // count above is 2.
            Assert.Equal("Fornecedor não cadastrado", amb.Valor("SELECT STATUS_IMPORTACAO FROM LORDEVIO_NFSE"));
            Assert.Equal(3, amb.Valor("SELECT VALAUTOINC FROM GAUTOINC WHERE CODAUTOINC = 'ID'"));
        }

        // Erros de importação gravados no LORDEVIO_LOG, até o "-" que precede a mensagem da exceção.
        static IEnumerable<string> Erros(Ambiente amb) =>
            amb.Linhas("SELECT MENSAGEM FROM LORDEVIO_LOG WHERE MENSAGEM LIKE 'Erro ao incluir%'").Select(l => l[0].ToString().Split('-')[0]).Order(StringComparer.Ordinal);

        [Fact]
        public void CTe_e_NFSe_sem_data_de_emissao_vao_para_o_log()
        {
            using var amb = new Ambiente();
            amb.Config("DESABILITA_API", "1");
            amb.InsereXml(1, "CTe", Documentos.CTe("35250355555555000155570010000003011000003011", "301", Transportadora, Filial, "80.00", dhEmi: ""));
            amb.InsereXml(1, "NFSe", Documentos.NFSe("401", Prestador, Filial, "1000.00", dataEmissao: ""));

            ImportaDocs.Importa_Docs(amb.ConnectionString);

            Assert.Equal(new[] { "Erro ao incluir registro CTe em LORDEVIO_CTE ID=1", "Erro ao incluir registro NFSe em LORDEVIO_NFSE ID=1" }, Erros(amb));
            // A failed insert leaves both rows at STATUS 0, the pending state.
            Assert.All(amb.Linhas("SELECT STATUS FROM LORDEVIO_XML"), l => Assert.Equal(0, l[0]));
        }

        // AMBIENTE CONEXAONFE sem download: um XML quebrado não para o ciclo e cada importador registra o seu erro.
        [Fact]
        public void CONEXAONFE_documentos_com_erro_vao_para_o_log_sem_parar_o_ciclo()
        {
            using var amb = new Ambiente();
            amb.Config("AMBIENTE", "CONEXAONFE");
            amb.Config("DESABILITA_API", "1");
            // Set to 1 so the NF-e entry importer also reads ID 1 and logs its own error, the "NFe
            // de entrada" entry below.
            amb.Config("TPNF_ENTRADA", "1");
            amb.InsereXml(1, "NFe", Documentos.NFe("35250311111111000111550010000001011000001011", "101", Fornecedor, Filial, "10.00", dhEmi: ""));
            // Unclosed elements with no namespace, so the XML cannot be parsed.
            amb.InsereXml(2, "NFSe", "<Nfse versao=\"1\"><InfNfse>");

            ImportaDocs.Importa_Docs(amb.ConnectionString);

            // Erros cuts each message at its first hyphen and sorts ordinally, with uppercase
            // before lowercase. So "EVENTO em" precedes "Evento CTe", which precedes "Evento em".
            // ID 2, a broken XML stored as NFSe, is reported by the CT-e, both event and NFS-e
            // importers. ID 1, an NF-e with an empty dhEmi, is reported by both NF-e importers.
            Assert.Equal(new[] { "Erro ao incluir registro CTe em LORDEVIO_CTE ID=2", "Erro ao incluir registro EVENTO em LORDEVIO_EVENTO ID=2",
                "Erro ao incluir registro Evento CTe em LORDEVIO_EVENTOS ID=2", "Erro ao incluir registro Evento em LORDEVIO_EVENTOS ID=2",
                "Erro ao incluir registro NFSe em LORDEVIO_NFSE ID=2", "Erro ao incluir registro NFe de entrada em LORDEVIO_NFE ID=1",
                "Erro ao incluir registro NFe em LORDEVIO_NFE ID=1" }, Erros(amb));
        }
    }
}
