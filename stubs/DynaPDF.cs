// Stand-in for norteRex.DynaPDF, the .NET wrapper of a commercial PDF library that can't be had here.
// It holds only the members that src/ConvertPDF.cs calls, written from those callers, and does their
// work through PdfSharpCore: import pages, embed and find invoice files, write XMP, add output intents.
// It does no real PDF/A conversion: CheckConformance only renames non-embedded fonts (no font is
// embedded), swaps ICC profiles through the callbacks and writes PDF/A-3 and Factur-X XMP.
// It holds no licence and accepts no key.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml.Linq;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;

namespace norteRex.DynaPDF
{
	public enum TImportFlags { }
	public enum TImportFlags2 { if2UseProxy }
	public enum TPwdType { ptOpen }
	public enum TCheckOptions { }
	public enum TConformanceType { ctFacturX_XRechnung }
	public enum TDocumentInfo { diAuthor, diProducer }
	public enum TAFDestObject { adCatalog }
	public enum TAFRelationship { arSource, arAlternative }
	public enum TICCProfileType { ictGray, ictRGB, ictCMYK }
	// Low four bits: style flags; the bits above them: the weight.
	[Flags]
	public enum TFStyle { fsItalic = 0x01, fsRegular = 400 << 4 }

	public struct TPDFVersionInfo
	{
		public int PDFAVersion;
		public string FXDocName;
	}

	public struct TPDFFileSpec
	{
		public byte[] Buffer;
	}

	public delegate int TOnFontNotFoundProc(IntPtr Data, IntPtr PDFFont, IntPtr FontName, TFStyle Style, int StdFontIndex, int IsSymbolFont);
	public delegate int TOnReplaceICCProfile(IntPtr Data, TICCProfileType Type, int ColorSpace);

	public class CPDF
	{
		private PdfDocument m_Doc, m_Import;
		private PdfDictionary m_Catalog;
		private FileStream m_Out;
		// Handles given out for fonts, colour spaces and attached files.
		private List<PdfDictionary> m_Objects = new List<PdfDictionary>();

		public int SetLicenseKey(string Key)
		{
			return -1;
		}

		public bool CreateNewPDF(string OutPDF)
		{
			FreePDF();
			m_Doc = new PdfDocument();
			m_Catalog = m_Doc.Internals.Catalog;
			return true;
		}

		public void FreePDF()
		{
			CloseImportFile();
			m_Out?.Dispose();
			m_Doc = null;
			m_Catalog = null;
			m_Out = null;
			m_Objects.Clear();
		}

		public bool HaveOpenDoc()
		{
			return m_Doc != null;
		}

		public void SetDocInfo(TDocumentInfo DInfo, string Value)
		{
			string Key = "/" + DInfo.ToString().Substring(2);
			if (Value == null)
				m_Doc.Info.Elements.Remove(Key);
			else
				m_Doc.Info.Elements.SetString(Key, Value);
		}

		/// <summary>
		/// Flags are ignored in this stub; DynaPDF keeps them to control what later imports take
		/// over from the source file.
		/// </summary>
		public void SetImportFlags(TImportFlags Flags)
		{
		}

		public void SetImportFlags2(TImportFlags2 Flags)
		{
		}

		public int OpenImportFile(string FileName, TPwdType PwdType, string Password)
		{
			try
			{
				m_Import = PdfReader.Open(FileName, Password, PdfDocumentOpenMode.Import);
				return 0;
			}
			catch (Exception)
			{
				return -1;
			}
		}

		/// <summary>
		/// DestPage and both scale factors are ignored here: every page of the import file is
		/// appended at the end, unscaled, whereas DynaPDF places the import at DestPage with the
		/// given scaling.
		/// </summary>
		public int ImportPDFFile(int DestPage, double ScaleX, double ScaleY)
		{
			foreach (PdfPage Page in m_Import.Pages)
				m_Doc.AddPage(Page);
			return m_Import.PageCount;
		}

		public void CloseImportFile()
		{
			m_Import?.Dispose();
			m_Import = null;
		}

		public void ImportCatalogObjects()
		{
			m_Catalog = m_Import.Internals.Catalog;
		}

		public bool GetPDFVersionEx(ref TPDFVersionInfo Info)
		{
			PdfDictionary Metadata = m_Catalog.Elements.GetDictionary("/Metadata");
			if (Metadata?.Stream == null)
				return false;
			XDocument Xmp = XDocument.Load(new MemoryStream(Metadata.Stream.UnfilteredValue));
			Info.PDFAVersion = Convert.ToInt32(XmpValue(Xmp, (XNamespace)"http://www.aiim.org/pdfa/ns/id/" + "part") ?? "0");
			Info.FXDocName = XmpValue(Xmp, (XNamespace)"urn:factur-x:pdfa:CrossIndustryDocument:invoice:1p0#" + "DocumentFileName");
			return true;
		}

		// An XMP property in element or attribute form.
		private static string XmpValue(XDocument Xmp, XName Name)
		{
			return Xmp.Descendants(Name).Select(e => e.Value).Concat(Xmp.Descendants().Attributes(Name).Select(a => a.Value)).FirstOrDefault();
		}

		// The file specs of the EmbeddedFiles name tree, with their keys.
		private List<(string Key, PdfDictionary Spec)> EmbeddedFiles()
		{
			var Files = new List<(string, PdfDictionary)>();
			var Nodes = new Stack<PdfDictionary>();
			Nodes.Push(m_Catalog.Elements.GetDictionary("/Names")?.Elements.GetDictionary("/EmbeddedFiles"));
			while (Nodes.Count > 0)
			{
				PdfDictionary Node = Nodes.Pop();
				PdfArray Names = Node?.Elements.GetArray("/Names");
				for (int i = 0; Names != null && i + 1 < Names.Elements.Count; i += 2)
					Files.Add((Names.Elements.GetString(i), Names.Elements.GetDictionary(i + 1)));
				PdfArray Kids = Node?.Elements.GetArray("/Kids");
				for (int i = (Kids?.Elements.Count ?? 0) - 1; i >= 0; i--)
					Nodes.Push(Kids.Elements.GetDictionary(i));
			}
			return Files;
		}

		public int FindEmbeddedFile(string Name)
		{
			return EmbeddedFiles().FindIndex(f => new[] { f.Key, f.Spec.Elements.GetString("/UF"), f.Spec.Elements.GetString("/F") }.Any(n => string.Equals(n, Name, StringComparison.OrdinalIgnoreCase)));
		}

		public bool GetEmbeddedFile(int Handle, ref TPDFFileSpec FileSpec, bool Decompress)
		{
			PdfDictionary File = EmbeddedFiles()[Handle].Spec.Elements.GetDictionary("/EF")?.Elements.GetDictionary("/F");
			if (File?.Stream == null)
				return false;
			FileSpec.Buffer = Decompress ? File.Stream.UnfilteredValue : File.Stream.Value;
			return true;
		}

		private int AddHandle(PdfDictionary Obj)
		{
			m_Objects.Add(Obj);
			return m_Objects.Count - 1;
		}

		private PdfDictionary AddStream(byte[] Data)
		{
			var Stream = new PdfDictionary(m_Doc);
			Stream.CreateStream(Data);
			m_Doc.Internals.AddObject(Stream);
			return Stream;
		}

		// Gets the dictionary or array under Key, entered as a new one when it is missing.
		private static T GetOrAdd<T>(PdfDictionary Parent, string Key, Func<T> New) where T : PdfObject
		{
			PdfObject Obj = Parent.Elements.GetObject(Key);
			if (Obj == null)
			{
				Obj = New();
				Parent.Elements[Key] = Obj;
			}
			return (T)Obj;
		}

		public int AttachFile(string FilePath, string Description, bool Compress)
		{
			string Name = Path.GetFileName(FilePath);
			PdfDictionary File = AddStream(System.IO.File.ReadAllBytes(FilePath));
			File.Elements.SetName("/Type", "/EmbeddedFile");
			var Spec = new PdfDictionary(m_Doc);
			Spec.Elements.SetName("/Type", "/Filespec");
			Spec.Elements.SetString("/F", Name);
			Spec.Elements.SetString("/UF", Name);
			Spec.Elements.SetString("/Desc", Description);
			Spec.Elements["/EF"] = new PdfDictionary(m_Doc);
			Spec.Elements.GetDictionary("/EF").Elements.SetReference("/F", File);
			m_Doc.Internals.AddObject(Spec);
			PdfDictionary Tree = GetOrAdd(GetOrAdd(m_Catalog, "/Names", () => new PdfDictionary(m_Doc)), "/EmbeddedFiles", () => new PdfDictionary(m_Doc));
			PdfArray Names = GetOrAdd(Tree, "/Names", () => new PdfArray(m_Doc));
			Names.Elements.Add(new PdfString(Name));
			Names.Elements.Add(Spec.Reference);
			return AddHandle(Spec);
		}

		public int AssociateEmbFile(TAFDestObject DestObject, int DestHandle, TAFRelationship Relationship, int Handle)
		{
			PdfDictionary Spec = m_Objects[Handle];
			Spec.Elements.SetName("/AFRelationship", "/" + Relationship.ToString().Substring(2));
			GetOrAdd(m_Catalog, "/AF", () => new PdfArray(m_Doc)).Elements.Add(Spec.Reference);
			return 0;
		}

		public int WeightFromStyle(TFStyle Style)
		{
			return (int)Style >> 4;
		}

		public int ReplaceFont(IntPtr PDFFont, string Name, TFStyle Style, bool Embed)
		{
			string Suffix = (WeightFromStyle(Style) >= 600 ? "Bold" : "") + ((Style & TFStyle.fsItalic) != 0 ? "Italic" : "");
			m_Objects[(int)PDFFont].Elements.SetName("/BaseFont", "/" + Name + (Suffix.Length > 0 ? "," + Suffix : ""));
			return 0;
		}

		public int ReplaceICCProfile(int ColorSpace, string ICCFile)
		{
			if (!File.Exists(ICCFile))
				return -1;
			PdfDictionary Profile = m_Objects[ColorSpace];
			Profile.Elements.Remove("/Filter");
			Profile.Elements.Remove("/DecodeParms");
			Profile.Stream.Value = File.ReadAllBytes(ICCFile);
			return 0;
		}

		public int CheckConformance(TConformanceType Type, TCheckOptions Options, IntPtr UserData, TOnFontNotFoundProc OnFontNotFound, TOnReplaceICCProfile OnReplaceICCProfile)
		{
			foreach (PdfPage Page in m_Doc.Pages)
			{
				PdfDictionary Resources = Page.Elements.GetDictionary("/Resources");
				PdfDictionary Fonts = Resources?.Elements.GetDictionary("/Font");
				foreach (string Key in Fonts?.Elements.Keys.ToArray() ?? new string[0])
				{
					PdfDictionary Font = Fonts.Elements.GetDictionary(Key);
					PdfDictionary Descriptor = (Font.Elements.GetArray("/DescendantFonts")?.Elements.GetDictionary(0) ?? Font).Elements.GetDictionary("/FontDescriptor");
					if (Descriptor != null && new[] { "/FontFile", "/FontFile2", "/FontFile3" }.Any(Descriptor.Elements.ContainsKey))
						continue;
					string BaseFont = Font.Elements.GetName("/BaseFont");
					TFStyle Style = (TFStyle)((BaseFont.Contains("Bold") ? 700 : 400) << 4) | (BaseFont.Contains("Italic") || BaseFont.Contains("Oblique") ? TFStyle.fsItalic : 0);
					OnFontNotFound(UserData, (IntPtr)AddHandle(Font), IntPtr.Zero, Style, -1, 0);
				}
				PdfDictionary ColorSpaces = Resources?.Elements.GetDictionary("/ColorSpace");
				if (OnReplaceICCProfile == null || ColorSpaces == null)
					continue;
				foreach (string Key in ColorSpaces.Elements.Keys.ToArray())
				{
					PdfArray Space = ColorSpaces.Elements.GetArray(Key);
					if (Space == null || Space.Elements.GetName(0) != "/ICCBased")
						continue;
					PdfDictionary Profile = Space.Elements.GetDictionary(1);
					int N = Profile.Elements.GetInteger("/N");
					OnReplaceICCProfile(UserData, N == 4 ? TICCProfileType.ictCMYK : N == 3 ? TICCProfileType.ictRGB : TICCProfileType.ictGray, AddHandle(Profile));
				}
			}
			string FileName = m_Catalog.Elements.GetArray("/AF")?.Elements.GetDictionary(0)?.Elements.GetString("/F") ?? "";
			string Xmp = "<?xpacket begin=\"\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?><x:xmpmeta xmlns:x=\"adobe:ns:meta/\"><rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">"
				+ "<rdf:Description rdf:about=\"\" xmlns:pdfaid=\"http://www.aiim.org/pdfa/ns/id/\" xmlns:fx=\"urn:factur-x:pdfa:CrossIndustryDocument:invoice:1p0#\">"
				+ "<pdfaid:part>3</pdfaid:part><pdfaid:conformance>B</pdfaid:conformance><fx:DocumentType>INVOICE</fx:DocumentType>"
				+ "<fx:DocumentFileName>" + SecurityElement.Escape(FileName) + "</fx:DocumentFileName><fx:Version>1.0</fx:Version>"
				+ "<fx:ConformanceLevel>" + Type.ToString().Substring("ctFacturX_".Length).ToUpper() + "</fx:ConformanceLevel>"
				+ "</rdf:Description></rdf:RDF></x:xmpmeta><?xpacket end=\"w\"?>";
			PdfDictionary Metadata = AddStream(Encoding.UTF8.GetBytes(Xmp));
			Metadata.Elements.SetName("/Type", "/Metadata");
			Metadata.Elements.SetName("/Subtype", "/XML");
			m_Catalog.Elements.SetReference("/Metadata", Metadata);
			return m_Catalog.Elements.ContainsKey("/OutputIntents") ? 0 : 1;
		}

		public int AddOutputIntent(string ICCFile)
		{
			if (!File.Exists(ICCFile))
				return -1;
			byte[] Data = File.ReadAllBytes(ICCFile);
			string Space = Data.Length >= 20 ? Encoding.ASCII.GetString(Data, 16, 4) : "";
			PdfDictionary Profile = AddStream(Data);
			Profile.Elements.SetInteger("/N", Space == "CMYK" ? 4 : Space == "GRAY" ? 1 : 3);
			var Intent = new PdfDictionary(m_Doc);
			Intent.Elements.SetName("/Type", "/OutputIntent");
			Intent.Elements.SetName("/S", "/GTS_PDFA1");
			Intent.Elements.SetString("/OutputConditionIdentifier", Path.GetFileNameWithoutExtension(ICCFile));
			Intent.Elements.SetReference("/DestOutputProfile", Profile);
			PdfArray Intents = GetOrAdd(m_Catalog, "/OutputIntents", () => new PdfArray(m_Doc));
			Intents.Elements.Add(Intent);
			return Intents.Elements.Count - 1;
		}

		public bool OpenOutputFile(string OutPDF)
		{
			try
			{
				m_Out = new FileStream(OutPDF, FileMode.Create);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public bool CloseFile()
		{
			try
			{
				m_Doc.Save(m_Out, false);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
			finally
			{
				FreePDF();
			}
		}
	}
}
