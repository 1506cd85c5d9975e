// Beispiel: ruft norteRex.ConvertPDF auf wie seine Clients, zuerst LicKey, dann die Einstellungen, dann den Aufruf.
// Aufruf: create KEY PDF XML [OUT] | extract KEY PDF [XML] [PASSWORD], dazu optional --icc ORDNER und --temp ORDNER
using System;
using System.Collections.Generic;

var Args = new List<string>(args);
string Icc = Option("--icc"), Temp = Option("--temp");
if (Args.Count < 3 || (Args[0] != "create" || Args.Count < 4) && Args[0] != "extract")
{
	Console.WriteLine("Aufruf: create KEY PDF XML [OUT] | extract KEY PDF [XML] [PASSWORD], optional --icc ORDNER --temp ORDNER");
	return 1;
}

var Conv = new norteRex.ConvertPDF();
Conv.LicKey = Args[1];
if (Icc != null)
	Conv.iccPath = Icc;
if (Temp != null)
	Conv.TempPath = Temp;
bool Ok = Args[0] == "create" ? Conv.CreateZUGFeRD(Args[2], Args[3], Arg(4) ?? "") : Conv.ExtractXRechnung(Args[2], Arg(3) ?? "", Arg(4));
Console.WriteLine(Ok + " " + Conv.ErrorCode + " " + Conv.ErrorText);
return Ok ? 0 : 1;

string Arg(int Index)
{
	return Index < Args.Count ? Args[Index] : null;
}

// Nimmt "NAME WERT" aus den Argumenten und gibt WERT zurück, null wenn NAME fehlt.
string Option(string Name)
{
	int Index = Args.IndexOf(Name);
	if (Index < 0 || Index + 1 >= Args.Count)
		return null;
	string Value = Args[Index + 1];
	Args.RemoveRange(Index, 2);
	return Value;
}
