/*
 * Checks that with ITEM_NFE 1 the NF-e and NFC-e items are written to their item tables. It also
 * checks that a document lacking the required item fields logs an error without stopping the rest,
 * and that a repeated run adds no duplicate items.
 */
namespace Importacao_XML.Tests
{
    public class ItensNFeTests
    {
        [Fact]
        public void Itens_da_NFe_vao_para_LORDEVIO_NFEITEM_uma_vez()
        {
            using var amb = new Ambiente();
            amb.Config("DESABILITA_API", "1");
            amb.Config("ITEM_NFE", "1");
            // NF-e sem os campos obrigatórios do item, lida primeiro: o erro vai para LORDEVIO_LOG e as outras seguem.
            amb.InsereXml(3, "NFe", Documentos.NFe("35250311111111000111550010000001001000001001", "100", "11111111000111", DocumentosUtilities.Filial, "1.00"));
            amb.InsereXml(1, "NFe", DocumentosUtilities.NFeComItem("35250311111111000111550010000001011000001011", "101", "11111111000111", "10.50"));
            amb.InsereXml(2, "NFe", DocumentosUtilities.NFeComItem("35250311111111000111550010000001021000001021", "102", "11111111000111", "20.25"));

            ImportaDocs.Importa_Docs(amb.ConnectionString);
            // Second run: the item count below stays 2, so each note's items are written once.
            ImportaDocs.Importa_Docs(amb.ConnectionString);

            var itens = amb.Linhas("SELECT CHAVEACESSO, ITEM, CODPRD, QCOM, VPROD FROM LORDEVIO_NFEITEM ORDER BY CHAVEACESSO");
            Assert.Equal(2, itens.Count);
            // Ordered by key, the 101 note comes first; ID 3's ...100 key would sort before it, so
            // its absence shows that note wrote no item. QCOM 2.0000 equals 2m because decimal
            // equality ignores scale.
            Assert.Equal(new object[] { "35250311111111000111550010000001011000001011", 1, "P1", 2m, 10.50m }, itens[0]);
            Assert.Equal(20.25m, itens[1][4]);
            Assert.Contains(amb.Linhas("SELECT MENSAGEM FROM LORDEVIO_LOG"), l => l[0].ToString().StartsWith("Erro ao incluir itens da NFe em LORDEVIO_NFEITEM: "));
        }

        [Fact]
        public void Itens_da_NFCe_servida_vao_para_LORDEVIO_NFCEITEM()
        {
            const string Chave = "35250311111111000111650010000002011000002011";
            using var amb = new Ambiente();
            amb.Config("DESABILITA_NFCE", "0");
            amb.Config("ITEM_NFE", "1");
            // NFC-e sem os campos obrigatórios do item, servida primeiro.
            amb.Serve("nfce/received", "35250311111111000111650010000001991000001991.xml", Documentos.NFe("35250311111111000111650010000001991000001991", "199", "11111111000111", DocumentosUtilities.Filial, "1.00"));
            amb.Serve("nfce/received", Chave + ".xml", DocumentosUtilities.NFeComItem(Chave, "201", "11111111000111", "5.00"));

            ImportaDocs.Importa_Docs(amb.ConnectionString);

            Assert.Equal(new object[] { Chave, 1, "P1", 5.00m }, amb.Linhas("SELECT CHAVEACESSO, ITEM, CODPRD, VPROD FROM LORDEVIO_NFCEITEM").Single());
            Assert.Contains(amb.Linhas("SELECT MENSAGEM FROM LORDEVIO_LOG"), l => l[0].ToString().StartsWith("Erro ao incluir itens da NFCe em LORDEVIO_NFCEITEM: "));
        }
    }
}
