namespace Importacao_XML.Tests
{
    public class ImportaNFeTests
    {
        [Fact]
        public void NFe_de_LORDEVIO_XML_vai_para_LORDEVIO_NFE()
        {
            using var amb = new Ambiente();
            amb.Config("DESABILITA_API", "1");
            amb.InsereXml(1, "NFe", Documentos.NFe("35250311111111000111550010000001011000001011", "101", "11111111000111", "22222222000122", "150.50"));
            amb.InsereXml(2, "NFe", Documentos.NFe("35250311111111000111550010000001021000001021", "102", "11111111000111", "22222222000122", "99.90"));

            ImportaDocs.Importa_Docs(amb.ConnectionString);

            var nfe = amb.Linhas("SELECT CHAVEACESSO, NUMERONFE, VLNFTOTAL FROM LORDEVIO_NFE ORDER BY ID");
            Assert.Equal(2, nfe.Count);
            Assert.Equal("35250311111111000111550010000001011000001011", nfe[0][0]);
            Assert.Equal("101", nfe[0][1].ToString());
            Assert.Equal(150.50m, Convert.ToDecimal(nfe[0][2]));
            Assert.Equal(99.90m, Convert.ToDecimal(nfe[1][2]));
            Assert.All(amb.Linhas("SELECT STATUS FROM LORDEVIO_XML"), l => Assert.Equal(1, Convert.ToInt32(l[0])));
        }
    }
}
