namespace Importacao_XML.Tests
{
    public class ExpurgoTests
    {
        const string Filial = "22222222000122", Fornecedor = "11111111000111";
        /// <summary>
        /// Dated now, so a document using this stays younger than EXPURGO_DIAS (30) and is kept
        /// even when finalized.
        /// </summary>
        static readonly string Hoje = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss-03:00");

        // Um ciclo importa; os documentos escolhidos ficam 'Integrado a movimento'; um ciclo com EXPURGO_DIAS = 30 expurga.
        static void ImportaEExpurga(Ambiente amb, string finalizados)
        {
            amb.Config("DESABILITA_API", "1");
            ImportaDocs.Importa_Docs(amb.ConnectionString);
            foreach (var tabela in new[] { "LORDEVIO_NFE", "LORDEVIO_NFSE", "LORDEVIO_CTE" })
                amb.Executa($"UPDATE {tabela} SET STATUS_IMPORTACAO = 'Integrado a movimento' WHERE ID IN ({finalizados})");
            amb.Config("DESABILITA_ATUREG", "1");
            amb.Config("EXPURGO_DIAS", "30");
            ImportaDocs.Importa_Docs(amb.ConnectionString);
        }

        [Fact]
        public void Documentos_antigos_finalizados_vao_para_LORDEVIO_EXPXML()
        {
            using var amb = new Ambiente();
            // ID 1: finalized and old, so purged. ID 2: finalized but dated today, so kept. ID 3:
            // old but not finalized, so kept. CTe 4: finalized and old, so purged.
            amb.InsereXml(1, "NFe", Documentos.NFe("35250311111111000111550010000001011000001011", "101", Fornecedor, Filial, "10.00"));
            amb.InsereXml(2, "NFe", Documentos.NFe("35250311111111000111550010000001021000001021", "102", Fornecedor, Filial, "10.00", dhEmi: Hoje));
            amb.InsereXml(3, "NFe", Documentos.NFe("35250311111111000111550010000001031000001031", "103", Fornecedor, Filial, "10.00"));
            amb.InsereXml(4, "CTe", Documentos.CTe("35250355555555000155570010000003011000003011", "301", "55555555000155", Filial, "80.00"));

            ImportaEExpurga(amb, "1, 2, 4");

            // LORDEVIO_EXPXML stores TIPO upper-cased, and purged rows leave both LORDEVIO_XML and
            // their document table.
            Assert.Equal(new[] { "CTE 4 301", "NFE 1 101" }, amb.Linhas("SELECT TIPO, ID, NUMERO FROM LORDEVIO_EXPXML ORDER BY TIPO").Select(l => $"{l[0]} {l[1]} {l[2]}"));
            Assert.Equal(new[] { "NFe 2", "NFe 3" }, amb.Linhas("SELECT TIPO, ID FROM LORDEVIO_XML ORDER BY ID").Select(l => $"{l[0]} {l[1]}"));
            Assert.Equal(new[] { "102", "103" }, amb.Linhas("SELECT NUMERONFE FROM LORDEVIO_NFE ORDER BY ID").Select(l => l[0].ToString()));
            Assert.Empty(amb.Linhas("SELECT ID FROM LORDEVIO_CTE"));
        }

        // O ID de LORDEVIO_XML só é único dentro do TIPO: a NFS-e expurgada leva o seu XML e só ele sai de LORDEVIO_XML.
        [Fact]
        public void NFSe_expurgada_pelo_ID_e_TIPO()
        {
            using var amb = new Ambiente();
            amb.InsereXml(1, "NFSe", Documentos.NFSe("401", "66666666000166", Filial, "1000.00"));
            // The NFe and CTe share ID 1 with the NFS-e and are also marked finalized, but they
            // are dated today. Matching on ID alone would purge their XML too.
            amb.InsereXml(1, "NFe", Documentos.NFe("35250311111111000111550010000001011000001011", "101", Fornecedor, Filial, "10.00", dhEmi: Hoje));
            amb.InsereXml(1, "CTe", Documentos.CTe("35250355555555000155570010000003011000003011", "301", "55555555000155", Filial, "80.00", dhEmi: Hoje));

            ImportaEExpurga(amb, "1");

            var nfse = amb.Linhas("SELECT TIPO, ID, XML_TEXTO FROM LORDEVIO_EXPXML").Single();
            Assert.Equal("NFSE", nfse[0]);
            Assert.Contains("<CompNfse", (string)nfse[2]);
            Assert.Equal(new[] { "CTe", "NFe" }, amb.Linhas("SELECT TIPO FROM LORDEVIO_XML ORDER BY TIPO").Select(l => l[0]));
        }

        // O cursor da API parte do MAX(ID) que sobrou e pula as posições expurgadas: o documento expurgado não é gravado de novo, o servido depois dele sim.
        [Fact]
        public void Documento_expurgado_nao_volta_da_API()
        {
            using var amb = new Ambiente();
            // Served positions become IDs 0, 1, 2. 401 is dated now and survives the purge; 402
            // keeps the default date and is purged.
            amb.Serve("nfse/received", "401.xml", Documentos.NFSe("401", "66666666000166", Filial, "1000.00", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss")));
            amb.Serve("nfse/received", "402.xml", Documentos.NFSe("402", "66666666000166", Filial, "1000.00"));
            ImportaDocs.Importa_Docs(amb.ConnectionString);
            amb.Executa("UPDATE LORDEVIO_NFSE SET STATUS_IMPORTACAO = 'Integrado a movimento'");
            amb.Config("DESABILITA_ATUREG", "1");
            amb.Config("EXPURGO_DIAS", "30");
            ImportaDocs.Importa_Docs(amb.ConnectionString);
            amb.Serve("nfse/received", "403.xml", Documentos.NFSe("403", "66666666000166", Filial, "1000.00"));
            // The last cycle runs with EXPURGO_DIAS 0 and must still leave ID 0 in place.
            amb.Config("EXPURGO_DIAS", "0");
            ImportaDocs.Importa_Docs(amb.ConnectionString);

            // ID 1 (402) must not be downloaded again, while 403 at position 2 is stored.
            Assert.Equal(new[] { "0", "2" }, amb.Linhas("SELECT ID FROM LORDEVIO_XML ORDER BY ID").Select(l => l[0].ToString()));
            Assert.Equal(new[] { "0", "2" }, amb.Linhas("SELECT ID FROM LORDEVIO_NFSE ORDER BY ID").Select(l => l[0].ToString()));
        }

        // Uma página inteira (50) de posições expurgadas não prende o cursor.
        [Fact]
        public void Pagina_toda_expurgada_nao_prende_o_cursor()
        {
            using var amb = new Ambiente();
            // Positions 0–49 fill a whole page with placeholders, each already registered as a
            // purged NFSE. The real document sits at position 50.
            for (int i = 0; i < 50; i++)
            {
                amb.Serve("nfse/received", $"{i:D3}.xml", "<expurgado/>");
                amb.Executa("INSERT INTO LORDEVIO_EXPXML (TIPO, ID) VALUES ('NFSE', @ID)", ("@ID", (long)i));
            }
            amb.Serve("nfse/received", "050.xml", Documentos.NFSe("450", "66666666000166", Filial, "1000.00"));

            ImportaDocs.Importa_Docs(amb.ConnectionString);

            // ID 50 shows the cursor got past the full page without storing any placeholder.
            Assert.Equal(new object[] { 50L, "NFSe" }, amb.Linhas("SELECT ID, TIPO FROM LORDEVIO_XML").SingleOrDefault());
        }
    }
}
