/*
 * With CADFOR_AUTO on and the API off, checks that Importa_Docs registers unknown emitters of
 * NF-e, NFS-e and CT-e in FCFO, with the CNPJ formatted with dots, slash and dash. Novo seeds two
 * branches, a GAUTOINC counter for IDCFO at 10, and one existing supplier F001. Fornecedores
 * leaves out F001, so only the rows created by the run are compared. The NOME values expected come
 * from the documents that Documentos builds.
 */
namespace Importacao_XML.Tests
{
    public class CadastroFornecedorTests
    {
        const string Filial = "22222222000122";

        static Ambiente Novo()
        {
            var amb = new Ambiente();
            amb.Config("DESABILITA_API", "1");
            amb.Config("CADFOR_AUTO", "1");
            // CGC is stored formatted, as RM keeps it. The documents carry the bare digits, so
            // matching a branch needs that conversion.
            amb.Executa("INSERT INTO GFILIAL (CODCOLIGADA, CODFILIAL, CGC) VALUES (1, 2, '22.222.222/0001-22'), (1, 3, '33.333.333/0001-33')");
            amb.Executa("INSERT INTO GAUTOINC (CODCOLIGADA, CODSISTEMA, CODAUTOINC, NOMETABELA, VALAUTOINC) VALUES (0, 'F', 'IDCFO', 'FCFO', 10)");
            // F001 supplies the last supplier code in letter-plus-number form, which
            // Erro_no_cadastro_vai_para_LORDEVIO_LOG breaks.
            amb.Executa("INSERT INTO FCFO (CODCOLIGADA, CODCFO, CGCCFO, PAGREC) VALUES (1, 'F001', '44.444.444/0001-44', 2)");
            return amb;
        }

        static string[] Fornecedores(Ambiente amb) =>
            amb.Linhas("SELECT CGCCFO, NOME FROM FCFO WHERE CODCFO <> 'F001' ORDER BY CGCCFO").Select(l => l[0] + " " + l[1]).ToArray();

        [Fact]
        public void Emitentes_de_NFe_NFSe_e_CTe_viram_FCFO()
        {
            using var amb = Novo();
            amb.InsereXml(1, "NFe", Documentos.NFe("35250311111111000111550010000001011000001011", "101", "11111111000111", Filial, "10.00"));
            amb.InsereXml(1, "NFSe", Documentos.NFSe("401", "66666666000166", Filial, "1000.00"));
            // The CT-e text starts with a byte-order mark, and its carrier must still be
            // registered.
            amb.InsereXml(1, "CTe", "\uFEFF" + Documentos.CTe("35250355555555000155570010000003011000003011", "301", "55555555000155", Filial, "80.00"));

            ImportaDocs.Importa_Docs(amb.ConnectionString);

            // Rows are ordered by the formatted CGCCFO, so the carrier 55... comes before the
            // provider 66....
            Assert.Equal(new[] { "11.111.111/0001-11 EMITENTE 11111111000111", "55.555.555/0001-55 TRANSPORTADORA 55555555000155",
                                 "66.666.666/0001-66 PRESTADOR 66666666000166" }, Fornecedores(amb));
        }

        // Um fornecedor novo por tipo a cada ciclo: o cadastrado sai da fila (LORDEVIO_CADFOR.STATUS = 1) e o próximo ciclo pega o seguinte;
        // o CT-e cuja filial é a remetente cadastra a transportadora (GFILIAL.CGC vem formatado do RM).
        [Fact]
        public void Cada_ciclo_cadastra_o_proximo_fornecedor()
        {
            using var amb = Novo();
            amb.InsereXml(1, "NFe", Documentos.NFe("35250311111111000111550010000001011000001011", "101", "11111111000111", Filial, "10.00"));
            amb.InsereXml(2, "NFe", Documentos.NFe("35250377777777000177550010000001021000001021", "102", "77777777000177", Filial, "10.00"));
            amb.InsereXml(1, "NFSe", Documentos.NFSe("401", "66666666000166", Filial, "1000.00"));
            amb.InsereXml(2, "NFSe", Documentos.NFSe("402", "99999999000199", Filial, "1000.00"));
            amb.InsereXml(1, "CTe", Documentos.CTe("35250355555555000155570010000003011000003011", "301", "55555555000155", Filial, "80.00"));
            amb.InsereXml(2, "CTe", Documentos.CTe("35250312121212000112570010000003021000003021", "302", "12121212000112", "45454545000145", "80.00"));

            ImportaDocs.Importa_Docs(amb.ConnectionString);
            // Two runs: each run registers one new supplier per type, so two documents per type
            // need both runs to reach six suppliers.
            ImportaDocs.Importa_Docs(amb.ConnectionString);

            Assert.Equal(new[] { "11.111.111/0001-11", "12.121.212/0001-12", "55.555.555/0001-55", "66.666.666/0001-66", "77.777.777/0001-77", "99.999.999/0001-99" },
                         Fornecedores(amb).Select(f => f.Split(' ')[0]));
            // Every queue row must end at STATUS 1; any row still pending fails here.
            Assert.All(amb.Linhas("SELECT STATUS FROM LORDEVIO_CADFOR"), l => Assert.Equal(1, Convert.ToInt32(l[0])));
        }

        // O último código de fornecedor do RM fora do formato letra + número: cada cadastro falha, é desfeito e vai para LORDEVIO_LOG.
        [Fact]
        public void Erro_no_cadastro_vai_para_LORDEVIO_LOG()
        {
            using var amb = Novo();
            // Changes the only FCFO row, so the last code no longer has the letter-plus-number
            // form.
            amb.Executa("UPDATE FCFO SET CODCFO = '01.001'");
            amb.InsereXml(1, "NFe", Documentos.NFe("35250311111111000111550010000001011000001011", "101", "11111111000111", Filial, "10.00"));
            amb.InsereXml(1, "NFSe", Documentos.NFSe("401", "66666666000166", Filial, "1000.00"));
            amb.InsereXml(1, "CTe", Documentos.CTe("35250355555555000155570010000003011000003011", "301", "55555555000155", Filial, "80.00"));
            amb.InsereXml(2, "CTe", Documentos.CTe("35250312121212000112570010000003021000003021", "302", "12121212000112", "45454545000145", "80.00"));

            ImportaDocs.Importa_Docs(amb.ConnectionString);

            // Only the seeded row remains, so every failed insert must have been rolled back.
            Assert.Equal(1, amb.Valor("SELECT COUNT(*) FROM FCFO"));
            // Rows are read newest first, and each message is cut between "Erro ao cadastrar
            // fornecedor de " and " em FCFO". For example, "...de NFe em FCFO..." gives "NFe". The
            // attempts therefore ran as NFSe, NFe, CTe, then CTe (remetente).
            Assert.Equal(new[] { "CTe (remetente)", "CTe", "NFe", "NFSe" }, amb.Linhas("SELECT MENSAGEM FROM LORDEVIO_LOG WHERE MENSAGEM LIKE 'Erro ao cadastrar%' ORDER BY ID DESC")
                .Select(l => l[0].ToString()["Erro ao cadastrar fornecedor de ".Length..l[0].ToString().IndexOf(" em FCFO")]));
        }
    }
}
