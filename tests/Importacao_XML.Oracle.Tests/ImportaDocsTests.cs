/*
 * Runs one full import cycle against a fresh Ambiente that serves one NF-e, one CT-e and one
 * NFS-e, then checks the row each lands in and its status; RegrasTests reuses the key constants
 * through using static.
 */
using System.Linq;

namespace Importacao_XML.OracleTests
{
    public class ImportaDocsTests
    {
        /// <summary>
        /// Characters 25 to 33 are 000000101, so NUMERONFE is expected as 101.
        /// </summary>
        public const string ChaveNFe = "35250311111111000111550010000001011000001011";
        public const string ChaveCTe = "35250355555555000155570010000002011000002011";
        /// <summary>
        /// The digits of the punctuated CGC that Ambiente stores in GFILIAL.
        /// </summary>
        public const string CnpjFilial = "22222222000122";   // GFILIAL, ver Ambiente

        [Fact]
        public void NFe_CTe_e_NFSe_da_API_sao_baixadas_importadas_e_recebem_status()
        {
            var amb = new Ambiente();
            // Matches only the NFS-e provider's digits; the NF-e and CT-e issuers have no row.
            amb.Executa("INSERT INTO FCFO (CODCOLIGADA, CODCFO, CGCCFO) VALUES (1, 'F1', '44.444.444/0001-44')");   // só o prestador da NFS-e
            amb.Serve("nfe/received", ChaveNFe, Documentos.NFe(ChaveNFe, "11111111000111", CnpjFilial, "150.50"));
            amb.Serve("cte/taker", ChaveCTe, Documentos.CTe(ChaveCTe, "55555555000155", CnpjFilial, "80.00"));
            amb.Serve("nfse/received", "44444444000144301", Documentos.NFSe("301", "44444444000144", CnpjFilial, "500.00"));

            Oracle_ImportaDocs.Importa_Docs(amb.ConnectionString);

            Assert.Equal(new object[] { ChaveNFe, "101", 150.5m, "Fornecedor não cadastrado" },
                amb.Linhas("SELECT CHAVEACESSO, NUMERONFE, VLNFTOTAL, STATUS_IMPORTACAO FROM LORDEVIO_NFE").Single());
            Assert.Equal(new object[] { ChaveCTe, "201", 80m, CnpjFilial, "Transportadora não cadastrada" },
                amb.Linhas("SELECT CHAVEACESSO, NCT, VTPREST, CNPJ_DEST, STATUS_IMPORTACAO FROM LORDEVIO_CTE").Single());
            // The key is the provider CNPJ followed by 301 zero-padded to 20 digits.
            Assert.Equal(new object[] { "4444444400014400000000000000000301", "CV301", 500m, "Não processado" },
                amb.Linhas("SELECT CHAVEACESSO, CODIGOVERIFICACAO, VLSERVICOS, STATUS_IMPORTACAO FROM LORDEVIO_NFSE").Single());
            // Byte-wise ordering puts uppercase S before lowercase e, so NFSe sorts ahead of NFe.
            Assert.Equal(new[] { "CTe 1", "NFSe 1", "NFe 1" }, amb.Linhas("SELECT TIPO, STATUS FROM LORDEVIO_XML ORDER BY TIPO").Select(l => l[0] + " " + l[1]));
        }
    }
}
