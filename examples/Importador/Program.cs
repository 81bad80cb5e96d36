using System;
using Importacao_XML;

// Exemplo de chamador da biblioteca: Importador <modo> "<connection string>"
//   sqlserver  ImportaDocs.Importa_Docs
//   oracle     Oracle_ImportaDocs.Importa_Docs
//   boletos    ImportaDocs.Baixa_Boleto_NFe e Baixa_Boleto_NFSe
//   utilities  ImportaDocs.Baixa_Utilities
if (args.Length != 2)
{
    Console.Error.WriteLine("uso: Importador sqlserver|oracle|boletos|utilities \"<connection string>\"");
    return 2;
}
string constring = args[1];
switch (args[0])
{
    case "sqlserver": ImportaDocs.Importa_Docs(constring); break;
    case "oracle": Oracle_ImportaDocs.Importa_Docs(constring); break;
    case "boletos": ImportaDocs.Baixa_Boleto_NFe(constring); ImportaDocs.Baixa_Boleto_NFSe(constring); break;
    case "utilities": ImportaDocs.Baixa_Utilities(constring); break;
    default: Console.Error.WriteLine("modo desconhecido: " + args[0]); return 2;
}
Console.WriteLine("ok: " + args[0]);
return 0;
