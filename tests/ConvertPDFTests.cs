/*
 * Tests ConvertPDF against the PdfSharpCore-based DynaPDF stub. Every test works in its own
 * temporary directory. It starts from a converter whose licence flag is set by reflection, builds
 * an input PDF and a CII invoice XML there, then runs CreateZUGFeRD or ExtractXRechnung. It checks
 * the results by reopening the output with PdfSharpCore. The error theories pair each broken input
 * with the ErrorCode it must give. Most tests also assert that the converter's temp folder is left
 * empty.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;
using Xunit;

namespace norteRex.Tests
{
	public class ConvertPDFTests : IDisposable
	{
		private const string XRechnung30 = "urn:cen.eu:en16931:2017#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0";
		/// <summary>
		/// xUnit makes a new instance for each test, so each test gets a fresh directory, which
		/// Dispose deletes recursively.
		/// </summary>
		private readonly string m_Dir = Directory.CreateTempSubdirectory().FullName;

		// Tests begin behind the licence check: no key is made, the check's result is set.
		private ConvertPDF Licensed()
		{
			var Conv = new ConvertPDF();
			// The private field is found by name; if it is renamed, GetField returns null and
			// SetValue throws a NullReferenceException before the test starts.
			typeof(ConvertPDF).GetField("m_LicenseOK", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Conv, true);
			// The temp folder lies inside m_Dir so that tests can assert it holds no leftover
			// files after a call.
			Conv.TempPath = Path.Combine(m_Dir, "tmp");
			Directory.CreateDirectory(Conv.TempPath);
			return Conv;
		}

		public void Dispose()
		{
			Directory.Delete(m_Dir, true);
		}

		private string In(string Name)
		{
			return Path.Combine(m_Dir, Name);
		}

		// Page 1 uses a non-embedded Helvetica-Bold and an ICCBased RGB colour space, page 2 a Helvetica.
		private string MakePdf(string Name = "in.pdf")
		{
			// One profile object is shared by the /CS0 colour space of both pages, so replacing
			// its stream changes both pages at once.
			var Doc = new PdfDocument();
			var Profile = new PdfDictionary(Doc);
			Profile.CreateStream(new byte[] { 1, 2, 3 });
			Profile.Elements.SetInteger("/N", 3);
			Doc.Internals.AddObject(Profile);
			foreach (string BaseFont in new[] { "Helvetica-Bold", "Helvetica" })
			{
				var Font = new PdfDictionary(Doc);
				Font.Elements.SetName("/Type", "/Font");
				Font.Elements.SetName("/Subtype", "/Type1");
				Font.Elements.SetName("/BaseFont", "/" + BaseFont);
				PdfPage Page = Doc.AddPage();
				Page.Resources.Elements["/Font"] = new PdfDictionary(Doc);
				Page.Resources.Elements.GetDictionary("/Font").Elements["/F1"] = Font;
				Page.Resources.Elements["/ColorSpace"] = new PdfDictionary(Doc);
				Page.Resources.Elements.GetDictionary("/ColorSpace").Elements["/CS0"] = new PdfArray(Doc, new PdfName("/ICCBased"), Profile.Reference);
			}
			Doc.Save(In(Name));
			return In(Name);
		}

		/// <summary>
		/// Always writes invoice.xml. Guideline goes into the
		/// GuidelineSpecifiedDocumentContextParameter ID, and a Root without the rsm prefix (such
		/// as "Invoice") puts the root outside the CII namespace.
		/// </summary>
		private string MakeXml(string Guideline = XRechnung30, string Root = "rsm:CrossIndustryInvoice")
		{
			File.WriteAllText(In("invoice.xml"), "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<" + Root
				+ " xmlns:rsm=\"urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100\" xmlns:ram=\"urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100\">\n"
				+ "\t<rsm:ExchangedDocumentContext>\n\t\t<ram:GuidelineSpecifiedDocumentContextParameter>\n\t\t\t<ram:ID>" + Guideline
				+ "</ram:ID>\n\t\t</ram:GuidelineSpecifiedDocumentContextParameter>\n\t</rsm:ExchangedDocumentContext>\n\t<rsm:ExchangedDocument>\n\t\t<ram:ID>R-1</ram:ID>\n\t</rsm:ExchangedDocument>\n</" + Root + ">\n");
			return In("invoice.xml");
		}

		private string Created()
		{
			Assert.True(Licensed().CreateZUGFeRD(MakePdf(), MakeXml(), In("out.pdf")));
			return In("out.pdf");
		}

		private static PdfDocument Open(string Pdf)
		{
			return PdfReader.Open(Pdf, PdfDocumentOpenMode.Import);
		}

		private static PdfDictionary EmbeddedFile(PdfDocument Doc)
		{
			// Reads entry 1 of the flat /Names array, the file spec of the first name/spec pair;
			// this works only while the tree keeps its names directly under /EmbeddedFiles, as
			// AttachFile writes them.
			return Doc.Internals.Catalog.Elements.GetDictionary("/Names").Elements.GetDictionary("/EmbeddedFiles").Elements.GetArray("/Names").Elements.GetDictionary(1);
		}

		/// <summary>
		/// Opens in Modify mode and saves over the same path, so later steps see the changed file.
		/// </summary>
		private static void Rewrite(string Pdf, Action<PdfDocument> Change)
		{
			PdfDocument Doc = PdfReader.Open(Pdf, PdfDocumentOpenMode.Modify);
			Change(Doc);
			Doc.Save(Pdf);
		}

		[Theory]
		[InlineData("falscher-Schluessel")]
		[InlineData("581146-286122-740085")]
		public void LicenceRefusesKey(string Key)
		{
			var Conv = new ConvertPDF();
			Conv.LicKey = Key;
			Assert.False(Conv.CreateZUGFeRD(MakePdf(), MakeXml(), In("out.pdf")));
			Assert.Equal((1, "Ungültiger Lizenzeschlüssel"), (Conv.ErrorCode, Conv.ErrorText));
			// in.pdf exists because MakePdf ran in the create call above; extraction must still
			// fail on the licence alone.
			Assert.False(Conv.ExtractXRechnung(In("in.pdf"), In("out.xml")));
			Assert.Equal((1, "Ungültiger Lizenzeschlüssel"), (Conv.ErrorCode, Conv.ErrorText));
			Assert.False(File.Exists(In("out.pdf")) || File.Exists(In("out.xml")));
		}

		[Fact]
		public void CreateEmbedsInvoiceAndRenamesFonts()
		{
			PdfDocument Doc = Open(Created());
			PdfDictionary Catalog = Doc.Internals.Catalog;
			Assert.Equal(2, Doc.PageCount);
			Assert.Equal(File.ReadAllBytes(In("invoice.xml")), EmbeddedFile(Doc).Elements.GetDictionary("/EF").Elements.GetDictionary("/F").Stream.UnfilteredValue);
			PdfDictionary Spec = Catalog.Elements.GetArray("/AF").Elements.GetDictionary(0);
			Assert.Equal(("xrechnung.xml", "/Source"), (Spec.Elements.GetString("/F"), Spec.Elements.GetName("/AFRelationship")));
			string Xmp = Encoding.UTF8.GetString(Catalog.Elements.GetDictionary("/Metadata").Stream.UnfilteredValue);
			Assert.Contains("<pdfaid:part>3</pdfaid:part>", Xmp);
			Assert.Contains("<fx:DocumentFileName>xrechnung.xml</fx:DocumentFileName>", Xmp);
			// Traced through the stub: Helvetica-Bold gives style 700 << 4, and WeightFromStyle
			// returns 700 >= 600, so the font becomes "Arial,Bold"; Helvetica gives 400, so it
			// gets no suffix.
			Assert.Equal(new[] { "/Arial,Bold", "/Arial" }, Doc.Pages.Cast<PdfPage>().Select(p => p.Resources.Elements.GetDictionary("/Font").Elements.GetDictionary("/F1").Elements.GetName("/BaseFont")));
			// Without iccPath no output intent may be added.
			Assert.Null(Catalog.Elements["/OutputIntents"]);
			Assert.Empty(Directory.GetFiles(In("tmp")));
		}

		[Fact]
		public void CreateWithIccPathAddsOutputIntentAndReplacesProfile()
		{
			Directory.CreateDirectory(In("icc"));
			// Bytes 16 to 19 are "RGB ", neither "CMYK" nor "GRAY", so AddOutputIntent gives the
			// profile /N 3.
			byte[] Profile = Encoding.ASCII.GetBytes("0000mntr0000mntrRGB XYZ profile");
			File.WriteAllBytes(In("icc/sRGB.icc"), Profile);
			ConvertPDF Conv = Licensed();
			Conv.iccPath = In("icc");
			Assert.True(Conv.CreateZUGFeRD(MakePdf(), MakeXml(), In("out.pdf")));
			PdfDocument Doc = Open(In("out.pdf"));
			PdfDictionary Intent = Doc.Internals.Catalog.Elements.GetArray("/OutputIntents").Elements.GetDictionary(0);
			Assert.Equal(Profile, Intent.Elements.GetDictionary("/DestOutputProfile").Stream.UnfilteredValue);
			// The page's three-byte test profile must now hold the file's bytes, showing that the
			// ICC replacement callback ran.
			Assert.Equal(Profile, Doc.Pages[0].Resources.Elements.GetDictionary("/ColorSpace").Elements.GetArray("/CS0").Elements.GetDictionary(1).Stream.UnfilteredValue);
		}

		[Fact]
		public void ExtractWritesInvoice()
		{
			string Pdf = Created();
			Assert.True(Licensed().ExtractXRechnung(Pdf, In("back.xml")));
			Assert.Equal(File.ReadAllBytes(In("invoice.xml")), File.ReadAllBytes(In("back.xml")));
		}

		[Theory]
		[InlineData("kein PDF vorhanden", 2)]
		[InlineData("kein CII", 3)]
		[InlineData("andere Richtlinie", 3)]
		[InlineData("Factur-X basic", 0)]
		[InlineData("keine PDF-Datei", 4)]
		[InlineData("Zielordner fehlt", 5)]
		[InlineData("Quelle überschreiben", 0)]
		public void CreateErrors(string Case, int Code)
		{
			string Pdf = Case == "kein PDF vorhanden" ? In("fehlt.pdf") : MakePdf();
			if (Case == "keine PDF-Datei")
				File.WriteAllText(Pdf, "kein PDF");
			string Xml = MakeXml(Case == "andere Richtlinie" ? "urn:cen.eu:en16931:2017" : Case == "Factur-X basic" ? "urn:cen.eu:en16931:2017#compliant#urn:factur-x.eu:1p0:basic" : XRechnung30, Case == "kein CII" ? "Invoice" : "rsm:CrossIndustryInvoice");
			// For an empty output path the test expects success and then extracts from the source
			// PDF, so the invoice must have been written into the input file itself.
			string Out = Case == "Zielordner fehlt" ? In("fehlt/out.pdf") : Case == "Quelle überschreiben" ? "" : In("out.pdf");
			ConvertPDF Conv = Licensed();
			Assert.Equal(Code == 0, Conv.CreateZUGFeRD(Pdf, Xml, Out));
			Assert.Equal(Code, Conv.ErrorCode);
			Assert.Equal(Code == 0, Conv.ErrorText == "");
			// An empty XML path is accepted by extraction; it succeeds exactly in the cases where
			// creation succeeded.
			Assert.Equal(Code == 0, Conv.ExtractXRechnung(Out == "" ? Pdf : Out, ""));
			Assert.Empty(Directory.GetFiles(In("tmp")));
		}

		[Theory]
		[InlineData("keine Rechnung", 6)]
		[InlineData("Passwort fehlt", 6)]
		[InlineData("Passwort", 0)]
		[InlineData("kein CII", 8)]
		[InlineData("Zielordner fehlt", 7)]
		[InlineData("keine Zieldatei", 0)]
		[InlineData("anderer Name im XMP", 0)]
		public void ExtractErrors(string Case, int Code)
		{
			// "keine Rechnung" uses a PDF without an embedded invoice; the other cases start from
			// a created ZUGFeRD file and alter it in place.
			string Pdf = Case == "keine Rechnung" ? MakePdf() : Created();
			if (Case.StartsWith("Passwort"))
				Rewrite(Pdf, d => d.SecuritySettings.UserPassword = "geheim");
			if (Case == "kein CII")
				Rewrite(Pdf, d => EmbeddedFile(d).Elements.GetDictionary("/EF").Elements.GetDictionary("/F").Stream.Value = Encoding.UTF8.GetBytes("<Invoice/>"));
			if (Case == "anderer Name im XMP")
				Rewrite(Pdf, d => d.Internals.Catalog.Elements.GetDictionary("/Metadata").Stream.Value = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(d.Internals.Catalog.Elements.GetDictionary("/Metadata").Stream.UnfilteredValue).Replace(">xrechnung.xml<", ">rechnung.xml<")));
			string Xml = Case == "Zielordner fehlt" ? In("fehlt/back.xml") : Case == "keine Zieldatei" ? "" : In("back.xml");
			ConvertPDF Conv = Licensed();
			Assert.Equal(Code == 0, Conv.ExtractXRechnung(Pdf, Xml, Case == "Passwort" ? "geheim" : null));
			Assert.Equal(Code, Conv.ErrorCode);
			// For code 8, a non-CII invoice, the XML file is still written, yet the call fails;
			// with an empty XML path nothing is written.
			Assert.Equal((Code == 0 || Code == 8) && Xml != "", File.Exists(In("back.xml")));
			Assert.Empty(Directory.GetFiles(In("tmp")));
		}
	}
}
