namespace Importacao_XML.Tests
{
    // Documentos fiscais mínimos, feitos para os testes, com os campos que os importadores leem.
    public static class Documentos
    {
        public static string NFe(string chave, string numero, string cnpjEmitente, string cnpjDestinatario, string total,
                                 string tpNF = "1", string dhEmi = "2025-03-10T10:00:00-03:00") => $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<nfeProc xmlns=""http://www.portalfiscal.inf.br/nfe"" versao=""4.00""><NFe><infNFe Id=""NFe{chave}"" versao=""4.00"">
<ide><natOp>VENDA</natOp><serie>1</serie><nNF>{numero}</nNF><dhEmi>{dhEmi}</dhEmi><tpNF>{tpNF}</tpNF></ide>
<emit><CNPJ>{cnpjEmitente}</CNPJ><xNome>EMITENTE {cnpjEmitente}</xNome><IE>111</IE></emit>
<dest><CNPJ>{cnpjDestinatario}</CNPJ><xNome>DESTINATARIO {cnpjDestinatario}</xNome><enderDest><UF>SP</UF></enderDest><IE>222</IE></dest>
<det nItem=""1""><prod><cProd>P1</cProd><xProd>PRODUTO 1</xProd><NCM>12345678</NCM><CFOP>5102</CFOP><uCom>UN</uCom><qCom>2.0000</qCom><vUnCom>{total}</vUnCom><vProd>{total}</vProd></prod>
<imposto><ICMS><ICMS00><orig>0</orig><CST>00</CST><vBC>{total}</vBC><pICMS>18.00</pICMS><vICMS>1.00</vICMS></ICMS00></ICMS></imposto></det>
<total><ICMSTot><vICMS>1.00</vICMS><vProd>{total}</vProd><vFrete>0.00</vFrete><vDesc>0.00</vDesc><vII>0.00</vII><vIPI>0.00</vIPI><vPIS>0.00</vPIS><vCOFINS>0.00</vCOFINS><vOutro>0.00</vOutro><vNF>{total}</vNF><vTotTrib>0.00</vTotTrib></ICMSTot></total>
</infNFe></NFe><protNFe versao=""4.00""><infProt><chNFe>{chave}</chNFe><nProt>1{numero}</nProt></infProt></protNFe></nfeProc>";
    }
}
