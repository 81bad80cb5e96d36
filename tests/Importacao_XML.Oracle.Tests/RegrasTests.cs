using System.Linq;
using static Importacao_XML.OracleTests.ImportaDocsTests;

namespace Importacao_XML.OracleTests
{
    // Regras em que o ciclo Oracle se apoia, cada uma por Oracle_ImportaDocs.Importa_Docs.
    public class RegrasTests
    {
        [Fact]
        public void NFe_integrada_a_movimento_e_manifestada_na_API()
        {
            var amb = new Ambiente();
            // The start date precedes the document's default dhEmi of 2025-03-10.
            amb.Config("MANIFESTO", "1");
            amb.Config("MANIFESTO_DATAINICIAL", "01/01/2025");
            // TNFEENTRADA links the key to movement 10, and TMOV and GUSUARIO supply that
            // movement's creating user and the user's name, which is the setup behind the
            // integrated status.
            amb.Executa("INSERT INTO TNFEENTRADA (CODCOLIGADA, CHAVEACESSO, IDMOV) VALUES (1, :C, 10)", ("C", ChaveNFe));
            amb.Executa("INSERT INTO TMOV (CODCOLIGADA, IDMOV, USUARIOCRIACAO, RECCREATEDON) VALUES (1, 10, 'joao', TO_DATE('2025/03/12 08:00:00', 'YYYY/MM/DD HH24:MI:SS'))");
            amb.Executa("INSERT INTO GUSUARIO (CODUSUARIO, NOME) VALUES ('joao', 'JOAO')");
            amb.Serve("nfe/received", ChaveNFe, Documentos.NFe(ChaveNFe, "11111111000111", CnpjFilial, "150.50"));

            Oracle_ImportaDocs.Importa_Docs(amb.ConnectionString);

            Assert.Equal("Integrado a movimento", amb.Linhas("SELECT STATUS_IMPORTACAO FROM LORDEVIO_NFE").Single()[0]);
            Assert.Equal(new object[] { "IncMov", 2m }, amb.Linhas("SELECT TIPO, STATUS FROM LORDEVIO_API").Single());
            // Recebidos returns one line per recorded POST, so Single also proves nothing else was
            // sent; the comparison is on exact JSON text, so key order and spacing matter.
            Assert.Equal($"{{\"method\":\"POST\",\"path\":\"/v1/nfe/manifest/sync\",\"body\":{{\"data\":[{{\"access_key\":\"{ChaveNFe}\",\"status\":\"210200\"}}]}}}}",
                amb.Recebidos().Single());
        }

        [Fact]
        public void Segunda_execucao_baixa_so_o_que_e_novo_com_ID_por_TIPO()
        {
            // Same issuer and series as ChaveNFe; characters 25 to 33 give number 102.
            const string OutraNFe = "35250311111111000111550010000001021000001021";
            var amb = new Ambiente();
            amb.Serve("nfe/received", ChaveNFe, Documentos.NFe(ChaveNFe, "11111111000111", CnpjFilial, "150.50"));
            amb.Serve("cte/taker", ChaveCTe, Documentos.CTe(ChaveCTe, "55555555000155", CnpjFilial, "80.00"));
            Oracle_ImportaDocs.Importa_Docs(amb.ConnectionString);
            // ChaveNFe and ChaveCTe are still being served in the second run; only OutraNFe is
            // new.
            amb.Serve("nfe/received", OutraNFe, Documentos.NFe(OutraNFe, "11111111000111", CnpjFilial, "99.90"));

            Oracle_ImportaDocs.Importa_Docs(amb.ConnectionString);

            // ID counts from 0 within each TIPO: the first run yields NFe 0 and CTe 0, the second
            // adds only NFe 1, so the documents served again are not recorded twice.
            Assert.Equal(new[] { "CTe 0", "NFe 0", "NFe 1" }, amb.Linhas("SELECT TIPO, ID FROM LORDEVIO_XML ORDER BY TIPO, ID").Select(l => l[0] + " " + l[1]));
            Assert.Equal(new object[] { ChaveNFe, OutraNFe }, amb.Linhas("SELECT CHAVEACESSO FROM LORDEVIO_NFE ORDER BY ID").Select(l => l[0]));
            Assert.Single(amb.Linhas("SELECT ID FROM LORDEVIO_CTE"));
        }

        [Fact]
        public void DATAINICIO_deixa_de_fora_o_que_foi_emitido_antes()
        {
            const string NFeAntiga = "35241211111111000111550010000000901000000901";
            var amb = new Ambiente();
            amb.Config("DATAINICIO", "01/01/2025");
            // The dhEmi argument dates this one 2024-12-20, before the configured DATAINICIO.
            amb.Serve("nfe/received", NFeAntiga, Documentos.NFe(NFeAntiga, "11111111000111", CnpjFilial, "10.00", "2024-12-20T10:00:00-03:00"));
            amb.Serve("nfe/received", ChaveNFe, Documentos.NFe(ChaveNFe, "11111111000111", CnpjFilial, "150.50"));

            Oracle_ImportaDocs.Importa_Docs(amb.ConnectionString);

            Assert.Equal(ChaveNFe, amb.Linhas("SELECT CHAVEACESSO FROM LORDEVIO_NFE").Single()[0]);
        }

        [Fact]
        public void Cancelamento_da_API_marca_a_NFe_e_a_TNFEENTRADA_nao_integrada()
        {
            var amb = new Ambiente();
            // The entry has STATUS 'A' and no IDMOV; the cancellation is expected to turn it into
            // 'C'.
            amb.Executa("INSERT INTO TNFEENTRADA (CODCOLIGADA, CHAVEACESSO, STATUS) VALUES (1, :C, 'A')", ("C", ChaveNFe));
            amb.Serve("nfe/received", ChaveNFe, Documentos.NFe(ChaveNFe, "11111111000111", CnpjFilial, "150.50"));
            amb.Serve("events/nfe", ChaveNFe, Documentos.Cancelamento(ChaveNFe));

            Oracle_ImportaDocs.Importa_Docs(amb.ConnectionString);

            // EVENTO takes xEvento from retEvento and DESCEVENTO takes descEvento from detEvento,
            // as Documentos.Cancelamento writes them.
            Assert.Equal(new object[] { "Cancelamento registrado", "Cancelamento" }, amb.Linhas("SELECT EVENTO, DESCEVENTO FROM LORDEVIO_EVENTOS").Single());
            Assert.Equal("Evento de Cancelamento", amb.Linhas("SELECT STATUS_IMPORTACAO FROM LORDEVIO_NFE").Single()[0]);
            Assert.Equal("C", amb.Linhas("SELECT STATUS FROM TNFEENTRADA").Single()[0]);
        }

        [Fact]
        public void EXPURGO_DIAS_leva_NFe_e_NFSe_integradas_para_LORDEVIO_EXPXML()
        {
            var amb = new Ambiente();
            amb.Config("EXPURGO_DIAS", "30");
            // The NF-e is tied to a movement through TNFEENTRADA IDMOV, and the NFS-e through
            // TMOV.CHAVEACESSONFE equal to its CodigoVerificacao, CV followed by the number; the
            // CT-e has neither link.
            amb.Executa("INSERT INTO TNFEENTRADA (CODCOLIGADA, CHAVEACESSO, IDMOV) VALUES (1, :C, 10)", ("C", ChaveNFe));
            amb.Executa("INSERT INTO TMOV (CODCOLIGADA, IDMOV, STATUS, CHAVEACESSONFE) VALUES (1, 11, 'A', 'CV301')");
            amb.Serve("nfe/received", ChaveNFe, Documentos.NFe(ChaveNFe, "11111111000111", CnpjFilial, "150.50"));
            amb.Serve("nfse/received", "44444444000144301", Documentos.NFSe("301", "44444444000144", CnpjFilial, "500.00"));
            amb.Serve("cte/taker", ChaveCTe, Documentos.CTe(ChaveCTe, "55555555000155", CnpjFilial, "80.00"));

            Oracle_ImportaDocs.Importa_Docs(amb.ConnectionString);

            Assert.Equal(new[] { "NFE " + ChaveNFe, "NFSE 4444444400014400000000000000000301" },
                amb.Linhas("SELECT TIPO, CHAVEACESSO FROM LORDEVIO_EXPXML ORDER BY TIPO").Select(l => l[0] + " " + l[1]));
            Assert.Contains("<CompNfse", (string)amb.Linhas("SELECT XML_TEXTO FROM LORDEVIO_EXPXML WHERE TIPO = 'NFSE'").Single()[0]);
            // Purged documents leave both their own tables and LORDEVIO_XML, so only the CT-e
            // remains there.
            Assert.Empty(amb.Linhas("SELECT ID FROM LORDEVIO_NFE UNION ALL SELECT ID FROM LORDEVIO_NFSE"));
            Assert.Equal(new[] { "CTe" }, amb.Linhas("SELECT TIPO FROM LORDEVIO_XML").Select(l => l[0]));
        }

        // A alíquota é o valor sobre o serviço em %, com duas casas: 8.13 / 1250.00 = 0,6504% fica 0.65.
        [Fact]
        public void NFSe_com_aliquota_quebrada_e_importada_com_duas_casas()
        {
            var amb = new Ambiente();
            amb.Serve("nfse/received", "44444444000144301", Documentos.NFSe("301", "44444444000144", CnpjFilial, "1250.00", pis: "8.13"));

            Oracle_ImportaDocs.Importa_Docs(amb.ConnectionString);

            Assert.Equal(new object[] { 8.13m, 0.65m }, amb.Linhas("SELECT VLPIS, ALIQUOTAPIS FROM LORDEVIO_NFSE").Single());
        }

        // RESETALL guarda a NFS-e que já tem movimento e baixa tudo de novo: ela não é inserida outra vez e os ciclos seguintes rodam.
        [Fact]
        public void RESETALL_nao_duplica_a_NFSe_com_movimento()
        {
            // Provider CNPJ followed by 301 zero-padded to 20 digits, the same key
            // ImportaDocsTests expects.
            const string ChaveNFSe = "4444444400014400000000000000000301";
            var amb = new Ambiente();
            amb.Executa("INSERT INTO TNFEENTRADA (CODCOLIGADA, TIPOXML, CHAVEACESSO, IDMOV) VALUES (1, 2, :C, 11)", ("C", ChaveNFSe));
            amb.Executa("INSERT INTO TMOV (CODCOLIGADA, IDMOV, STATUS, CHAVEACESSONFE) VALUES (1, 11, 'A', 'CV301')");
            amb.Serve("nfse/received", "44444444000144301", Documentos.NFSe("301", "44444444000144", CnpjFilial, "500.00"));
            Oracle_ImportaDocs.Importa_Docs(amb.ConnectionString);
            // Set only after the first run, so the first cycle imports normally and the next two
            // run under RESETALL.
            amb.Config("RESETALL", "1");

            Oracle_ImportaDocs.Importa_Docs(amb.ConnectionString);
            Oracle_ImportaDocs.Importa_Docs(amb.ConnectionString);

            // A duplicate insert would show up here as a second row, which makes Single fail.
            Assert.Equal(new object[] { ChaveNFSe, "Integrado a movimento" }, amb.Linhas("SELECT CHAVEACESSO, STATUS_IMPORTACAO FROM LORDEVIO_NFSE").Single());
        }

        // Oracle_GeraLog, no início do ciclo: uma linha por chave conferida, 5xxx presente, 1xxx ausente.
        [Fact]
        public void GeraLog_registra_as_chaves_presentes_e_ausentes()
        {
            var amb = new Ambiente();
            // Ambiente sets AMBIENTE, ID and KEY but never CONEXAONFE_ID, which is why 5001
            // reports AMBIENTE as present while 1004 carries the missing-key message.
            amb.Config("DESABILITA_API", "1");

            Oracle_ImportaDocs.Importa_Docs(amb.ConnectionString);

            // ToDictionary throws on a repeated ID, so each code may appear at most once;
            // Convert.ToInt32 turns the decimal ID into the int keys used below.
            var log = amb.Linhas("SELECT ID, MENSAGEM FROM LORDEVIO_LOG ORDER BY ID").ToDictionary(l => System.Convert.ToInt32(l[0]), l => l[1]);
            Assert.Equal("CHAVE CONFIGURACAO AMBIENTE OK", log[5001]);
            Assert.Equal("Não existe chave CONEXAONFE_ID na configuração", log[1004]);
            // A code and its 1xxx counterpart exclude each other: 5001 present with 1001 absent,
            // and likewise 5007 with 1007.
            Assert.False(log.ContainsKey(1001));
            Assert.True(log.ContainsKey(5007));
            Assert.False(log.ContainsKey(1007));
        }

        [Fact]
        public void TPNF_ENTRADA_importa_a_NFe_de_entrada()
        {
            var amb = new Ambiente();
            amb.Config("TPNF_ENTRADA", "1");
            amb.Serve("nfe/received", ChaveNFe, Documentos.NFe(ChaveNFe, "11111111000111", CnpjFilial, "150.50", tpNF: "0"));

            Oracle_ImportaDocs.Importa_Docs(amb.ConnectionString);

            // tpNF 0 in the served XML comes back in TIPONF as 0m.
            Assert.Equal(new object[] { ChaveNFe, "101", 0m, 150.5m, "Fornecedor não cadastrado" },
                amb.Linhas("SELECT CHAVEACESSO, NUMERONFE, TIPONF, VLNFTOTAL, STATUS_IMPORTACAO FROM LORDEVIO_NFE").Single());
            // ToString makes the check independent of whether STATUS comes back as a number or as
            // text.
            Assert.Equal("1", amb.Linhas("SELECT STATUS FROM LORDEVIO_XML").Single()[0].ToString());
        }

        [Fact]
        public void GAUTOINC_segue_o_maior_ID_da_TNFEENTRADA()
        {
            var amb = new Ambiente();
            amb.Config("DESABILITA_API", "1");
            // The counter holds 7 while TNFEENTRADA already has ID 41; the expected 42 is 41 plus
            // 1, not 7 plus 1.
            amb.Executa("INSERT INTO TNFEENTRADA (ID, CODCOLIGADA, CHAVEACESSO) VALUES (41, 1, :C)", ("C", ChaveNFe));
            amb.Executa("INSERT INTO GAUTOINC (CODCOLIGADA, CODSISTEMA, CODAUTOINC, VALAUTOINC) VALUES (0, 'T', 'ID', 7)");

            Oracle_ImportaDocs.Importa_Docs(amb.ConnectionString);

            Assert.Equal(new object[] { 42m, "importador" }, amb.Linhas("SELECT VALAUTOINC, RECMODIFIEDBY FROM GAUTOINC").Single());
        }

        // Um XML truncado de cada tipo, baixado antes do documento bom: o bom é importado e recebe status, o truncado vai para o LORDEVIO_LOG.
        [Fact]
        public void XML_malformado_nao_para_a_importacao_e_fica_no_log()
        {
            var amb = new Ambiente();
            // Each truncated file is named 0.xml, and the asserts expect it to take ID 0 ahead of
            // the good document of the same type.
            amb.Serve("nfe/received", "0", "<nfeProc><NFe>");
            amb.Serve("nfe/received", ChaveNFe, Documentos.NFe(ChaveNFe, "11111111000111", CnpjFilial, "150.50"));
            amb.Serve("cte/taker", "0", "<cteProc><CTe>");
            amb.Serve("cte/taker", ChaveCTe, Documentos.CTe(ChaveCTe, "55555555000155", CnpjFilial, "80.00"));
            amb.Serve("nfse/received", "0", "<CompNfse><Nfse>");
            amb.Serve("nfse/received", "44444444000144301", Documentos.NFSe("301", "44444444000144", CnpjFilial, "500.00"));
            amb.Serve("events/nfe", "0", "<procEventoNFe><evento>");
            amb.Serve("events/nfe", ChaveNFe, Documentos.Cancelamento(ChaveNFe));

            Oracle_ImportaDocs.Importa_Docs(amb.ConnectionString);

            // Per type, the truncated XML keeps STATUS 0 and the good one gets 1; events sorts
            // last because lowercase follows uppercase.
            Assert.Equal(new[] { "CTe 0 0", "CTe 1 1", "NFSe 0 0", "NFSe 1 1", "NFe 0 0", "NFe 1 1", "events 0 0", "events 1 1" },
                amb.Linhas("SELECT TIPO, ID, STATUS FROM LORDEVIO_XML ORDER BY TIPO, ID").Select(l => l[0] + " " + l[1] + " " + l[2]));
            // One log message for each truncated file, four in all.
            Assert.Equal(4, amb.Linhas("SELECT ID FROM LORDEVIO_LOG WHERE MENSAGEM LIKE 'Problema na rotina Oracle_Qive_%'").Count);
        }

        // NFS-e ABRASF 2.02: descontos nas colunas certas; optante do Simples e tipo do RPS no XML gerado.
        [Fact]
        public void NFSe_grava_descontos_simples_nacional_e_tipo_do_RPS()
        {
            var amb = new Ambiente();
            // The template has each closing tag once, so the discounts go into Servico/Valores
            // right after Aliquota and OptanteSimplesNacional right after Tomador.
            amb.Serve("nfse/received", "44444444000144301", Documentos.NFSe("301", "44444444000144", CnpjFilial, "500.00")
                .Replace("</Aliquota>", "</Aliquota><DescontoIncondicionado>10.00</DescontoIncondicionado><DescontoCondicionado>5.00</DescontoCondicionado>")
                .Replace("</Tomador>", "</Tomador><OptanteSimplesNacional>1</OptanteSimplesNacional>"));

            Oracle_ImportaDocs.Importa_Docs(amb.ConnectionString);

            var nfse = amb.Linhas("SELECT DESCONTOCONDICIONADO, DESCONTOINCONDICIONADO, XML_TEXTO FROM LORDEVIO_NFSE").Single();
            // The query lists the conditional discount first, so 5m then 10m; swapped columns
            // would fail here.
            Assert.Equal(new object[] { 5m, 10m }, nfse.Take(2));
            // The served XML has OptanteSimplesNacional but no simplesNac tag, so this checks
            // XML_TEXTO as the importer writes it.
            Assert.Contains("<simplesNac>1</simplesNac>", (string)nfse[2]);
            Assert.Contains("<Tipo>1</Tipo>", (string)nfse[2]);
        }

        // O tomador 4 identificado por CPF não derruba o CT-e; VLOUTROS é o vOutro do total da NF-e, não o do item.
        [Fact]
        public void CTe_com_tomador_CPF_e_NFe_com_vOutro_no_item()
        {
            var amb = new Ambiente();
            // The template's only <vOutro>0.00</vOutro>, in ICMSTot, becomes 7.00; the det
            // carrying an item vOutro of 5.00 is added afterwards, so the two values stay
            // distinct.
            amb.Serve("nfe/received", ChaveNFe, Documentos.NFe(ChaveNFe, "11111111000111", CnpjFilial, "150.50")
                .Replace("<vOutro>0.00</vOutro>", "<vOutro>7.00</vOutro>").Replace("<total>", "<det nItem=\"1\"><prod><vOutro>5.00</vOutro></prod></det><total>"));
            amb.Serve("cte/taker", ChaveCTe, Documentos.CTe(ChaveCTe, "55555555000155", CnpjFilial, "80.00")
                .Replace("<toma3><toma>3</toma></toma3>", "<toma4><toma>4</toma><CPF>12345678909</CPF><xNome>TOMADOR PF</xNome></toma4>"));

            Oracle_ImportaDocs.Importa_Docs(amb.ConnectionString);

            Assert.Equal(7m, amb.Linhas("SELECT VLOUTROS FROM LORDEVIO_NFE").Single()[0]);
            // TOMA3 holds the toma code, 4 here, and NOME_DEST takes the xNome from toma4.
            Assert.Equal(new object[] { ChaveCTe, 4m, "TOMADOR PF" }, amb.Linhas("SELECT CHAVEACESSO, TOMA3, NOME_DEST FROM LORDEVIO_CTE").Single());
        }

        // A mesma NF-e baixada duas vezes (XML a partir de <nfeProc): a segunda linha do LORDEVIO_XML é achada pela chave no texto e marcada processada.
        [Fact]
        public void NFe_baixada_duas_vezes_tem_as_duas_linhas_do_XML_processadas()
        {
            var amb = new Ambiente();
            var xml = Documentos.NFe(ChaveNFe, "11111111000111", CnpjFilial, "150.50");
            // Cutting from <nfeProc drops the XML declaration; the same text is served twice,
            // under the key and under the key plus -2.
            amb.Serve("nfe/received", ChaveNFe, xml.Substring(xml.IndexOf("<nfeProc")));
            amb.Serve("nfe/received", ChaveNFe + "-2", xml.Substring(xml.IndexOf("<nfeProc")));

            Oracle_ImportaDocs.Importa_Docs(amb.ConnectionString);

            Assert.Equal(new[] { "NFe 1", "NFe 1" }, amb.Linhas("SELECT TIPO, STATUS FROM LORDEVIO_XML").Select(l => l[0] + " " + l[1]));
        }
    }
}
