namespace Importacao_XML
{
    class Integra
    {
        // Integra API ConexaoNFe: baixa uma página de documentos para LORDEVIO_XML
        public static void integra(string constring)
        {
            // A new Baixa_XML is created on every call and receives the connection string
            // unchanged.
            Baixa_XML baixa = new Baixa_XML();
            baixa.baixa_xml(constring);
        }
    }
}
