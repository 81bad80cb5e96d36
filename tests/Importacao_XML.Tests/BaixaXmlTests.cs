namespace Importacao_XML.Tests
{
    public class BaixaXmlTests
    {
        [Fact]
        public void NFe_servida_pela_API_e_baixada_e_importada()
        {
            using var amb = new Ambiente();
            amb.Serve("nfe/received", "35250311111111000111550010000001011000001011.xml", Documentos.NFe("35250311111111000111550010000001011000001011", "101", "11111111000111", "22222222000122", "150.50"));
            amb.Serve("nfe/received", "35250311111111000111550010000001021000001021.xml", Documentos.NFe("35250311111111000111550010000001021000001021", "102", "11111111000111", "22222222000122", "99.90"));

            ImportaDocs.Importa_Docs(amb.ConnectionString);

            Assert.Equal(new[] { "101", "102" }, amb.Linhas("SELECT NUMERONFE FROM LORDEVIO_NFE ORDER BY NUMERONFE").Select(l => l[0].ToString()));
            Assert.Equal(2, amb.Linhas("SELECT ID FROM LORDEVIO_XML WHERE TIPO = 'NFe' AND STATUS = 1").Count);
        }
    }
}
