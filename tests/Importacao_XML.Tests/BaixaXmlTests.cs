/*
 * Exercises the path through the Qive API. Documents served by the shared QiveServer are
 * downloaded into LORDEVIO_XML and parsed into LORDEVIO_NFE, and per-type cursors stop repeat
 * downloads. A wrong KEY is logged as HTTP 401. For an NF-e already tied to an RM movement, the
 * run posts either the ERP flag or a manifest confirmation. Content is placed with Ambiente.Serve
 * under API paths such as nfe/received, cte/taker and nfe/bank-billets, and the POST bodies are
 * read back with Recebidos.
 */
namespace Importacao_XML.Tests
{
    public class BaixaXmlTests
    {
        const string Chave1 = "35250311111111000111550010000001011000001011", Chave2 = "35250311111111000111550010000001021000001021";

        [Fact]
        public void NFe_servida_pela_API_e_baixada_e_importada()
        {
            using var amb = new Ambiente();
            amb.Serve("nfe/received", Chave1 + ".xml", Documentos.NFe(Chave1, "101", "11111111000111", "22222222000122", "150.50"));
            amb.Serve("nfe/received", Chave2 + ".xml", Documentos.NFe(Chave2, "102", "11111111000111", "22222222000122", "99.90"));

            ImportaDocs.Importa_Docs(amb.ConnectionString);

            Assert.Equal(new[] { "101", "102" }, amb.Linhas("SELECT NUMERONFE FROM LORDEVIO_NFE ORDER BY NUMERONFE").Select(l => l[0].ToString()));
            // Both downloaded rows must have moved from STATUS 0 to 1 by the end of the run.
            Assert.Equal(2, amb.Linhas("SELECT ID FROM LORDEVIO_XML WHERE TIPO = 'NFe' AND STATUS = 1").Count);
        }

        [Fact]
        public void Cursor_por_tipo_continua_sem_duplicar_e_chave_errada_e_registrada()
        {
            using var amb = new Ambiente();
            amb.Serve("nfe/received", Chave1 + ".xml", Documentos.NFe(Chave1, "101", "11111111000111", "22222222000122", "150.50"));
            amb.Serve("cte/taker", "35250355555555000155570010000003011000003011.xml", Documentos.CTe("35250355555555000155570010000003011000003011", "301", "55555555000155", "22222222000122", "80.00"));
            ImportaDocs.Importa_Docs(amb.ConnectionString);
            // Only Chave2 is new for the second run. The NF-e cursor must fetch it without storing
            // Chave1 again.
            amb.Serve("nfe/received", Chave2 + ".xml", Documentos.NFe(Chave2, "102", "11111111000111", "22222222000122", "99.90"));
            ImportaDocs.Importa_Docs(amb.ConnectionString);

            // Expected IDs count from 0 for each TIPO. The CT-e gets 0, and the two NF-e get 0 and
            // 1, with no third row.
            Assert.Equal(new[] { "CTe 0", "NFe 0", "NFe 1" }, amb.Linhas("SELECT TIPO, ID FROM LORDEVIO_XML ORDER BY TIPO, ID").Select(l => l[0] + " " + l[1]));

            // QiveServer was built with the real key, so the next download is refused with 401.
            // The NF-e count stays at 2 and the failure is logged.
            amb.Config("KEY", "errada");
            amb.Serve("nfe/received", "35250311111111000111550010000001031000001031.xml", Documentos.NFe("35250311111111000111550010000001031000001031", "103", "11111111000111", "22222222000122", "1.00"));
            ImportaDocs.Importa_Docs(amb.ConnectionString);

            Assert.Equal(2L, Convert.ToInt64(amb.Valor("SELECT COUNT(*) FROM LORDEVIO_XML WHERE TIPO = 'NFe'")));
            Assert.Contains(amb.Linhas("SELECT MENSAGEM FROM LORDEVIO_LOG"), l => l[0].ToString().StartsWith("Problema na rotina API_ARQUIVEI_BAIXAXML.Baixa_NFe_Arquivei_API HTTP 401"));
        }

        // NF-e já integrada a movimento no RM (TNFEENTRADA.IDMOV, TMOV, GUSUARIO).
        static Ambiente NFeIntegrada()
        {
            // The caller owns the returned Ambiente and disposes it with using. TNFEENTRADA IDMOV
            // 10 points at a TMOV created by 'mestre', who exists in GUSUARIO.
            var amb = new Ambiente();
            amb.Config("DESABILITA_API", "1");
            amb.InsereXml(1, "NFe", Documentos.NFe(Chave1, "101", "11111111000111", "22222222000122", "150.50"));
            amb.Executa($"INSERT INTO TNFEENTRADA (ID, CODCOLIGADA, CODFILIAL, TIPOXML, CHAVEACESSO, IDMOV, STATUS, RECCREATEDBY) VALUES (1, 1, 1, 1, '{Chave1}', 10, 'P', 'importador')");
            amb.Executa("INSERT INTO TMOV (CODCOLIGADA, IDMOV, USUARIOCRIACAO, RECCREATEDON, STATUS) VALUES (1, 10, 'mestre', '2025-03-12 09:30:00', 'F')");
            amb.Executa("INSERT INTO GUSUARIO (CODUSUARIO, NOME) VALUES ('mestre', 'Usuario Mestre')");
            return amb;
        }

        [Fact]
        public void Flag_ERP_e_enviado_para_NFe_integrada()
        {
            using var amb = NFeIntegrada();
            // With ATUALIZA_STATUS_PORTAL on, exactly one POST to /v1/dfe/flagerp is expected. It
            // carries the key and TMOV.USUARIOCRIACAO, and leaves an IncMov row with STATUS 1.
            amb.Config("ATUALIZA_STATUS_PORTAL", "1");

            ImportaDocs.Importa_Docs(amb.ConnectionString);

            var flag = Assert.Single(amb.Recebidos());
            Assert.Contains("\"/v1/dfe/flagerp\"", flag);
            Assert.Contains($"\"id\":\"{Chave1}\"", flag);
            Assert.Contains("\"codUsuarioErp\":\"mestre\"", flag);
            Assert.Equal(new object[] { "IncMov", 1 }, amb.Linhas("SELECT TIPO, STATUS FROM LORDEVIO_API").Single());
        }

        [Fact]
        public void Manifesto_confirma_NFe_integrada()
        {
            using var amb = NFeIntegrada();
            // With MANIFESTO on, the run posts the key with status 210200. It must leave
            // LORDEVIO_API at STATUS 2 and a RETORNO starting with "sucesso: ".
            amb.Config("MANIFESTO", "1");

            ImportaDocs.Importa_Docs(amb.ConnectionString);

            var manifesto = Assert.Single(amb.Recebidos());
            Assert.Contains($"{{\"access_key\":\"{Chave1}\",\"status\":\"210200\"}}", manifesto);
            Assert.Equal(2, amb.Valor("SELECT STATUS FROM LORDEVIO_API"));
            Assert.StartsWith("sucesso: ", amb.Valor("SELECT RETORNO FROM LORDEVIO_API_RETORNO").ToString());

            // The second run must not post again, since Recebidos still holds one line. It now
            // reports the NF-e as "Manifesto Confirmado".
            ImportaDocs.Importa_Docs(amb.ConnectionString);

            Assert.Single(amb.Recebidos());
            Assert.Equal("Manifesto Confirmado", amb.Valor("SELECT STATUS_IMPORTACAO FROM LORDEVIO_NFE"));
        }

        [Fact]
        public void Boletos_de_NFe_sao_gravados()
        {
            using var amb = new Ambiente();
            // In this verbatim interpolated string, doubled braces and quotes are literal JSON.
            // The billet links to Chave1 through linked_documents.
            amb.Serve("nfe/bank-billets", "0001.json", $@"{{""beneficiary"":{{""name"":""BANCO BENEFICIARIO"",""document"":""11111111000111""}},
                ""due_date"":""2025-04-10"",""cost"":""150.50"",""bar_code"":""23790000000000015050"",""digitable_line"":""23790.00000 00000.000000"",
                ""status"":""open"",""document_number"":""101"",""our_number"":""9"",
                ""linked_documents"":[{{""document_type"":""nfe"",""document_identifier"":""{Chave1}""}}]}}");

            ImportaDocs.Baixa_Boleto_NFe(amb.ConnectionString);
            // The second call checks that the same billet is not stored twice: Single below fails
            // on a duplicate.
            ImportaDocs.Baixa_Boleto_NFe(amb.ConnectionString);

            var boleto = Assert.Single(amb.Linhas("SELECT TIPO, CHAVEACESSO, BENEFICIARY_NAME, COST, DIGITABLE_LINE FROM LORDEVIO_BOLETO"));
            // COST comes back as a decimal, hence 150.50m.
            Assert.Equal(new object[] { "NFe", Chave1, "BANCO BENEFICIARIO", 150.50m, "23790.00000 00000.000000" }, boleto);
        }
    }
}
