/*
 * Exposes a COM class that embeds an XML invoice into a PDF as a conformant Factur-X/XRechnung
 * PDF, and that pulls such an XML back out of a PDF, both through DynaPDF's CPDF. CreateZUGFeRD
 * and ExtractXRechnung each reset ErrorCode and ErrorText, require m_LicenseOK to have been set
 * through LicKey, and check that the input file exists. They then build a fresh CConvToPDFA, which
 * holds one CPDF, and do the work through files in TempPath that they delete afterwards. Results
 * come back as a bool, with ErrorCode and ErrorText describing any failure.
 */
using System;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System.IO;
using System.Runtime.InteropServices;
using norteRex.DynaPDF;
namespace norteRex
{
	[Guid("a734c683-2bf7-4b18-a11b-68523a332578"), ClassInterface(ClassInterfaceType.None), ComClass("a734c683-2bf7-4b18-a11b-68523a332578", "a9d3290f-e11c-4231-9aa4-9bc9e64ef8c5", "73f4b48c-850e-4413-8fbf-c60d9bf9991b")]
	public class ConvertPDF : ConvertPDF._ConvertPDF
	{
		#region "COM GUIDs"
		// These  GUIDs provide the COM identity for this class 
		// and its COM interfaces. If you change them, existing 
		// clients will no longer be able to access the class.
		public const string ClassId = "a734c683-2bf7-4b18-a11b-68523a332578";
		public const string InterfaceId = "a9d3290f-e11c-4231-9aa4-9bc9e64ef8c5";
		public const string EventsId = "73f4b48c-850e-4413-8fbf-c60d9bf9991b";
		#endregion
		
		#region Klassen
		/// <summary>
		/// Wraps one CPDF instance for a single operation. ConvertFile and HaveEInvoice each start
		/// a new document and end by freeing or closing it, so the public methods create a new
		/// converter per call.
		/// </summary>
		internal class CConvToPDFA
		{
			private CPDF m_PDF;
			private string m_iccPath;
			public CConvToPDFA()
			{
				m_PDF = new CPDF();
				object LicKey = "YOUR-DYNAPDF-LICENSE-KEY";
				m_PDF.SetLicenseKey(Conversions.ToString(LicKey));
			}

			/// <summary>
			/// Folder prefix for the ICC profile files. The callbacks and output intents below
			/// append fixed file names to it directly, so it must be empty or end with a separator.
			/// </summary>
			public string iccPath
			{
				get { return m_iccPath; }
				set { m_iccPath = value; }
			}
			public CPDF GetPDFInstance()
			{
				return m_PDF;
			}

			/// <summary>
			/// Returns true only for a PDF/A-3 whose version info names a Factur-X document and
			/// whose embedded file of that name, or of one of three standard names, has a non-empty
			/// buffer. When OutFile is non-empty, the bytes are also written there.
			/// </summary>
			public bool HaveEInvoice(string InFileName, string OutFile, string Password = null)
			{
				bool HaveEInvoice = false;
				TPDFVersionInfo Info = new TPDFVersionInfo();

				try
				{

					// An empty password is turned into null before it is passed to OpenImportFile.
					if (!Information.IsNothing(Password) && Strings.Len(Password) == 0)
						Password = null;
					m_PDF.CreateNewPDF(null);
					m_PDF.SetImportFlags((TImportFlags)0x00208000);
					m_PDF.SetImportFlags2(TImportFlags2.if2UseProxy);
					if (m_PDF.OpenImportFile(InFileName, TPwdType.ptOpen, Password) >= 0)
					{
						m_PDF.ImportCatalogObjects();
						if (m_PDF.GetPDFVersionEx(ref Info))
						{
							// CompareString treats null as an empty string, so a missing or empty
							// FXDocName skips the lookup.
							if (Info.PDFAVersion == 3 & Operators.CompareString(Info.FXDocName, null, false) != 0)
							{
								int Index;
								TPDFFileSpec FileSpec = new TPDFFileSpec();

								Index = m_PDF.FindEmbeddedFile(Info.FXDocName);
								// Fallback names are tried in order only while nothing has been
								// found, and each is skipped when it equals FXDocName
								// case-insensitively, because that name was already searched.
								if (Index < 0 && Operators.CompareString(Info.FXDocName.ToLower(), "factur-x.xml", false) != 0)
									Index = m_PDF.FindEmbeddedFile("factur-x.xml");
								if (Index < 0 && Operators.CompareString(Info.FXDocName.ToLower(), "xrechnung.xml", false) != 0)
									Index = m_PDF.FindEmbeddedFile("xrechnung.xml");
								if (Index < 0 && Operators.CompareString(Info.FXDocName.ToLower(), "zugferd-invoice.xml", false) != 0)
									Index = m_PDF.FindEmbeddedFile("zugferd-invoice.xml");
								if (Index >= 0)
								{
									HaveEInvoice = m_PDF.GetEmbeddedFile(Index, ref FileSpec, true) & FileSpec.Buffer.Length > 0;
									if (FileSpec.Buffer.Length > 0 && Strings.Len(OutFile) > 0)
										File.WriteAllBytes(OutFile, FileSpec.Buffer);
								}
							}
						}
					}
				}
				catch (Exception)
				{
					// Any exception returns false, also one from writing OutFile after the invoice was found.
					HaveEInvoice = false;
				}
				// Runs after both success and exception, so the CPDF document is always released
				// before returning.
				m_PDF.FreePDF();

				return HaveEInvoice;
			}

			/// <summary>
			/// Font-not-found callback for CheckConformance. For a style whose weight is below 500,
			/// only the low four bits of Style are kept and fsRegular is added. Every missing font
			/// is then replaced with Arial.
			/// </summary>
			public int FontNotFoundProc(IntPtr Data, IntPtr PDFFont, IntPtr FontName, TFStyle Style, int StdFontIndex, int IsSymbolFont)
			{
				if (m_PDF.WeightFromStyle(Style) < 500)
				{
					Style &= (TFStyle)0x0F;
					Style |= TFStyle.fsRegular;
				}
				return m_PDF.ReplaceFont(PDFFont, "Arial", Style, true);
			}

			/// <summary>
			/// ICC replacement callback. RGB gets sRGB.icc, CMYK gets ISOcoated_v2_bas.ICC, and any
			/// other type falls to gray.icc, all under m_iccPath.
			/// </summary>
			public int ReplaceICCProfileProc(IntPtr Data, TICCProfileType Type, int ColorSpace)
			{
				int ReplaceICCProfileProc;
				switch (Type)
				{
					case TICCProfileType.ictRGB:
						ReplaceICCProfileProc = m_PDF.ReplaceICCProfile(ColorSpace, m_iccPath + "sRGB.icc");
						break;
					case TICCProfileType.ictCMYK:
						ReplaceICCProfileProc = m_PDF.ReplaceICCProfile(ColorSpace, m_iccPath + "ISOcoated_v2_bas.ICC");
						break;
					default:
						ReplaceICCProfileProc = m_PDF.ReplaceICCProfile(ColorSpace, m_iccPath + "gray.icc");
						break;
				}
				return ReplaceICCProfileProc;
			}

			/// <summary>
			/// Imports page 1 onward of InFile into a new document, attaches Invoice and links it
			/// to the catalog, runs CheckConformance for Type, and saves to OutFile. It returns
			/// false when the input cannot be opened, no document remains open, or the output
			/// cannot be opened.
			/// </summary>
			public bool ConvertFile(TConformanceType Type, string InFile, string Invoice, string OutFile, string sAuthor)
			{
				bool ConvertFile;
				int ImportFileID;
				int CheckOptions;

				// This option mask is built in two steps. The extra bits are ORed in below,
				// before CheckConformance uses CheckOptions.
				CheckOptions = 0x50EF7F;
				m_PDF.CreateNewPDF(null);
				m_PDF.SetDocInfo(TDocumentInfo.diProducer, null);
				m_PDF.SetDocInfo(TDocumentInfo.diAuthor, sAuthor);

				CheckOptions = CheckOptions | 0x800000 | 0x02000000;

				m_PDF.SetImportFlags(unchecked((TImportFlags)0x9FFFFFFE));
				m_PDF.SetImportFlags2(TImportFlags2.if2UseProxy);

				ImportFileID = m_PDF.OpenImportFile(InFile, TPwdType.ptOpen, null);
				if (ImportFileID < 0)
				{
					m_PDF.FreePDF();
					ConvertFile = false;
				}
				else
				{
					m_PDF.ImportPDFFile(1, 1d, 1d);
					m_PDF.CloseImportFile();

					// The attachment is associated with the catalog and no page (-1). The
					// relationship is arSource for ctFacturX_XRechnung and arAlternative for any
					// other conformance type.
					var AttachedFile = m_PDF.AttachFile(Invoice, "EN 16931 compliant invoice", false);
					if (Type != TConformanceType.ctFacturX_XRechnung)
					{
						m_PDF.AssociateEmbFile(TAFDestObject.adCatalog, -1, TAFRelationship.arAlternative, AttachedFile);
					}
					else
					{
						m_PDF.AssociateEmbFile(TAFDestObject.adCatalog, -1, TAFRelationship.arSource, AttachedFile);
					}

					// The ICC callback and output intent are used only when an ICC folder is set.
					// Otherwise CheckConformance runs with no ICC replacement.
					if (Strings.Len(m_iccPath) > 0)
					{
						switch (m_PDF.CheckConformance(Type, (TCheckOptions)CheckOptions, IntPtr.Zero, new TOnFontNotFoundProc(FontNotFoundProc), new TOnReplaceICCProfile(ReplaceICCProfileProc)))
						{
							// Each result value 1 to 3 adds the profile that matches the
							// RGB/CMYK/gray order of ReplaceICCProfileProc. Any other result adds
							// no output intent.
							case 1:
								m_PDF.AddOutputIntent(m_iccPath + "sRGB.icc");
								break;
							case 2:
								m_PDF.AddOutputIntent(m_iccPath + "ISOcoated_v2_bas.ICC");
								break;
							case 3:
								m_PDF.AddOutputIntent(m_iccPath + "gray.icc");
								break;
						}
					}
					else
					{
						m_PDF.CheckConformance(Type, (TCheckOptions)CheckOptions, IntPtr.Zero, new TOnFontNotFoundProc(FontNotFoundProc), null);
					}
					if (m_PDF.HaveOpenDoc())
					{
						if (!m_PDF.OpenOutputFile(OutFile))
						{
							m_PDF.FreePDF();
							ConvertFile = false;
						}
						else
						{
							// With an output file open, CloseFile writes the document and its
							// return value becomes the result.
							ConvertFile = m_PDF.CloseFile();
						}
					}
					else
					{
						ConvertFile = false;
					}
				}

				return ConvertFile;
			}
		}

		[ComVisible(true), Guid(InterfaceId)]
		public interface _ConvertPDF
		{
			/// <summary>
			/// The DispIds are what COM late-bound clients call. Changing them breaks existing
			/// callers just as changing the GUIDs would.
			/// </summary>
			[DispId(1)]
			string LicKey // muss direkt nach Intanziierung aufgerufen werden
			{ [DispId(1)] set; }

			[DispId(2)]
			int ErrorCode
			{ [DispId(2)] get; }

			[DispId(3)]
			string ErrorText
			{ [DispId(3)] get; }

			[DispId(4)]
			string TempPath // default = Temp-Pfad
			{ [DispId(4)] get; [DispId(4)] set; }

			[DispId(5)]
			string iccPath // default = ""
			{ [DispId(5)] get; [DispId(5)] set; }
			[DispId(6)]
			bool CreateZUGFeRD(string sInFile, string sXmlFile, string sOutFile = "");

			[DispId(7)]
			bool ExtractXRechnung(string sPDFFile, string sXmlFile, string sPassword = null);
		}
		#endregion
		#region  Lizenzierung
		/// <summary>
		/// Starts false, so both public methods fail with Err_BadLicKey until LicKey is assigned a
		/// value that CheckLicense accepts.
		/// </summary>
		private bool m_LicenseOK;

		private const string LIZ_PRO = "2861";
		private const string LIZ_STD = "5017";

		private string m_TempPath;
		/// <summary>
		/// Stays null until iccPath is set. Strings.Len treats null as zero, so an unset value
		/// behaves like an empty one.
		/// </summary>
		private string m_iccPath;

		// default m_TempPath = Environ("TEMP") & "\"
		private int m_ErrorCode;

		private string m_ErrorText;
		#endregion

		#region Construct & Init
		public ConvertPDF()
		{
			m_TempPath = Path.GetTempPath();
		}
		#endregion

		#region Fehlermeldungen
		private const int Err_BadLicKey = 1;
		private const int Err_BadFilePDF = 2;
		private const int Err_BadFileXML = 3;
		private const int Err_Convert = 4;
		private const int Err_CreateOutputFile = 5;
		private const int Err_Extract = 6;
		private const int Err_CreateXmlFile = 7;
		private const int Err_WarningXmlFormat = 8;
		#endregion

		#region allg Methoden
		/// <summary>
		/// A null or empty path becomes a lone separator, because Right returns an empty string.
		/// </summary>
		private string AppendSlash(string sPath)
		{
			if (Strings.StrComp(Strings.Right(sPath, 1), Conversions.ToString(Path.DirectorySeparatorChar), CompareMethod.Text) != 0)
				sPath = sPath + Path.DirectorySeparatorChar;
			return sPath;
		}
		/// <summary>
		/// Any exception from File.Exists is swallowed and reported as false.
		/// </summary>
		private bool FileExists(string sFile)
		{
			bool FileExists = false;
			try
			{
				FileExists = File.Exists(sFile);
			}
			catch (Exception)
			{
			}

			return FileExists;


		}	// FileExists

		/// <summary>
		/// Deletes via FileSystem.Kill. A failure returns false and leaves the exception message in
		/// m_ErrorText. When ErrorCode is above zero afterwards, the public methods overwrite that
		/// text with GetErrorText.
		/// </summary>
		private bool KillFile(string File)
		{
			bool KillFile = false;
			try
			{
				FileSystem.Kill(File);
				KillFile = true;
			}
			catch (Exception e)
			{
				m_ErrorText = e.Message;
			}

			return KillFile;


		}	// KillFile

		/// <summary>
		/// Sums the decimal digits of Wert, so 4711 gives 4+7+1+1 = 13. A leading minus sign yields
		/// Val 0 and does not change the sum.
		/// </summary>
		private int Quersumme(int Wert)
		{
			string s;
			int i, Qs = default;

			s = Conversions.ToString(Wert);
			int loopTo = Strings.Len(s);
			for (i = 1; i <= loopTo; i++)
				Qs = (int)Math.Round(Qs + Conversion.Val(Strings.Mid(s, i, 1)));

			return Qs;
		}

		/// <summary>
		/// Returns an empty string when the file is missing or unreadable, so the later XML checks
		/// fail instead of throwing.
		/// </summary>
		private string ReadFile(string sFile)
		{
			string ReadFile = "";
			try
			{
				if (FileExists(sFile))
				{
					ReadFile = File.ReadAllText(sFile);
				}
			}
			catch (Exception)
			{
			}
			return ReadFile;
		}

		private bool CopyFile(string sSource, string sDest)
		{
			bool CopyFile = true;
			try
			{
				FileSystem.FileCopy(sSource, sDest);
			}
			catch (Exception)
			{
				CopyFile = false;
			}

			return CopyFile;


		}	// CopyFile

		private bool CheckLicense(string sInit)
		{
		bool CheckLicense = false;
			{
				// Requires a dash at positions 7 and 14, a length of at least 20, and LIZ_PRO at
				// positions 8 to 11. Mid returns an empty string past the end, so short input
				// simply fails these checks. The mixed & and && group as (dash & dash & length) &&
				// prefix.
				if (Operators.CompareString(Strings.Mid(sInit, 7, 1), "-", false) == 0 & Operators.CompareString(Strings.Mid(sInit, 14, 1), "-", false) == 0 & Strings.Len(sInit) >= 20 && Operators.CompareString(Strings.Mid(sInit, 8, 4), LIZ_PRO, false) == 0)
				{
					// Val reads leading digits of each six-character block, and Quersumme then
					// reduces each number to its digit sum.
					long S1 = Quersumme((int)Math.Round(Conversion.Val(Strings.Mid(sInit, 1, 6))));
					long S2 = Quersumme((int)Math.Round(Conversion.Val(Strings.Mid(sInit, 8, 6))));
					// d is 99 minus the first digit sum, clamped at zero; for example, a sum of 27
					// gives d = 72. h and z are then derived from d and the second sum.
					long d = 99L - S1;
					if (d < 0L)
						d = 0L;
					long h = 50L + S2 - d;
					if (h < 0L)
						h = 0L;
					long z = d - h + Quersumme((int)d) + Quersumme((int)h);
					// Everything from position 15 on must equal d, h and z, each formatted as at
					// least two digits and concatenated.
					if (Operators.CompareString(Strings.Mid(sInit, 15), Strings.Format(d, "00") + Strings.Format(h, "00") + Strings.Format(z, "00"), false) == 0)
						CheckLicense = true;
				}
			}

			return CheckLicense;
		}	// CheckLicense

		/// <summary>
		/// Maps the Err_ constants to German messages. Any other code, including 0 and -1, gives an
		/// empty string.
		/// </summary>
		private string GetErrorText()
		{
			string GetErrorText = "";
			switch (m_ErrorCode)
			{
				case Err_BadLicKey:
					{
						GetErrorText = "Ungültiger Lizenzeschlüssel";
						break;
					}

				case Err_BadFilePDF:
					{
						GetErrorText = @"Ungültige PDF-Datei (Quelle)";
						break;
					}

				case Err_BadFileXML:
					{
						GetErrorText = @"Ungütlige XRechnung XML-Datei (nicht vorhanden, oder kein CII Schema)";
						break;
					}

				case Err_Convert:
					{
						GetErrorText = @"Fehler beim Einbetten der XRechnung in die PDF-Quelldatei (ggf. ist die Original PDF-Datei verschlüsselt odre die icc-Profildateien wurden nicht gefunden)";
						break;
					}

				case Err_CreateOutputFile:
					{
						GetErrorText = @"Zieldatei (ZUGFeRD PDF) konnte nicht erstellt werden (I/O Fehler)";
						break;
					}

				case Err_Extract:
					{
						GetErrorText = @"XRechnung (XML-Datei) konnte nicht aus der PDF extrahiert werden";
						break;
					}

				case Err_CreateXmlFile:
					{
						GetErrorText = @"XRechnung (XML-Datei) konnte nicht erstellt werden (I/O Fehler)";
						break;
					}

				case Err_WarningXmlFormat:
					{
						GetErrorText = @"Die XRechnung besitzt nicht das geforderte CII Schema";
						break;
					}
			}

			return GetErrorText;
		}
		#endregion

		#region COM Interface
		public string LicKey
		{
			set
			{
				if (Operators.CompareString(value, Conversions.ToString(581146) + "-" + Conversions.ToString(286122) + "-" + Conversions.ToString(740085), false) == 0 /* Test in unserer Firma */)
				{
					value = "";
				}

				// Assigning any value re-evaluates the license, so a later invalid assignment
				// turns m_LicenseOK back to false.
				m_LicenseOK = CheckLicense(value); // default = ""
			}
		}

		public int ErrorCode
		{
			get
			{
				return m_ErrorCode;
			}
		}

		public string ErrorText
		{
			get
			{
				return m_ErrorText;
			}
		}

		public string TempPath
		{
			get
			{
				return m_TempPath;
			}

			set
			{
				// Unlike iccPath, an empty value is not kept. AppendSlash turns it into a lone
				// separator.
				m_TempPath = AppendSlash(value);
			}
		}

		public string iccPath
		{
			get
			{
				return m_iccPath;
			}

			set
			{
				// An empty value is stored as is, which makes ConvertFile skip the ICC profiles
				// entirely.
				if (Strings.Len(value) > 0)
					value = AppendSlash(value);
				m_iccPath = value;
			}
		}

		public bool CreateZUGFeRD(string sInFile, string sXmlFile, string sOutFile = "")
		{
			bool CreateZUGFeRD = false;

			// sInFile .....: Kundendaten-PDF (Quelldatei)
			// sXmlFile ....: XRechnung XML Datei
			// sOutFile ....: ZUGFeRD-PDF Zieldatei; wenn Leer, dann wird sInFile überschrieben
			// False = Fehler
			// True  = OK 
			// ErrorCode = 0:  OK
			// ErrorText: Fehlermeldung bei ErrorCode > 0
			 // Ablauf:
			 // - Prüfung Lizenzschlüssel
			 // - Check Inputfile PDF
			 // - Check XRechnung XML Datei
			 // - temporär: XRechnung XML Datei nach "xrechnung.xml" kopieren
			 // - PDF/A, PDF/X (Ausgabeintent), FacturX -> temporär  XML: "zugferd-Timer.pdf"
			 // - temporäre Datei sOutFile nach CopyFile, dann löschen
			 // - temporäre Dateien xrechnung.xml und zugferd-Timer.pdf löschen

			m_ErrorCode = 0;
			m_ErrorText = "";

			try
			{


				// Each check runs only while ErrorCode is still 0, so the first failure decides
				// the reported error.
				if (m_LicenseOK == false)
					m_ErrorCode = Err_BadLicKey;
				if (m_ErrorCode == 0 && FileExists(sInFile) == false)
					m_ErrorCode = Err_BadFilePDF;
				if (m_ErrorCode == 0)
				{
					// Check XRechnung xml File
					m_ErrorCode = Err_BadFileXML;
					string Invoice;
					// Line breaks are removed so that tags split across lines still match. InStr
					// with CompareMethod.Text matches without regard to case.
					Invoice = Strings.Replace(Strings.Replace(ReadFile(sXmlFile), "\r", "", 1, -1, CompareMethod.Binary), "\n", "", 1, -1, CompareMethod.Binary);
					// C# precedence groups this as (CII root & guideline element) && (XRechnung
					// 3.0 ID | Factur-X basic ID).
					if (Strings.InStr(1, Invoice, "<rsm:CrossIndustryInvoice ", CompareMethod.Text) > 0 & Strings.InStr(1, Invoice, "ram:GuidelineSpecifiedDocumentContextParameter", CompareMethod.Text) > 0 && Strings.InStr(1, Invoice, "<ram:ID>urn:cen.eu:en16931:2017#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0</ram:ID>", CompareMethod.Text) > 0 | Strings.InStr(1, Invoice, "<ram:ID>urn:cen.eu:en16931:2017#compliant#urn:factur-x.eu:1p0:basic</ram:ID>", CompareMethod.Text) > 0)
					{
						m_ErrorCode = 0; // OK
					}
				}

				if (m_ErrorCode == 0)
				{
					string XmlFile, OutFile;
					{
						var Converter = new CConvToPDFA();
						Converter.iccPath = m_iccPath;


						XmlFile = m_TempPath + "xrechnung.xml";
						FileSystem.FileCopy(sXmlFile, XmlFile);
						// The temp name uses seconds since midnight in hundredths; for example,
						// Timer 3600.5 gives 360050 and the file zugferd-360050.pdf.
						OutFile = m_TempPath + "zugferd-" + Conversions.ToString(Conversions.ToLong(Conversions.ToString(DateAndTime.Timer * 100d))) + ".pdf";
						m_ErrorCode = Err_Convert;
						// Conversion writes to a temp file first, and the result is copied over
						// sOutFile only after success, which lets sOutFile be sInFile.
						if (Converter.ConvertFile(TConformanceType.ctFacturX_XRechnung, sInFile, XmlFile, OutFile, "alviDex - ZUGFeRD"))
						{
							if (Strings.Len(sOutFile) == 0)
								sOutFile = sInFile;
							if (CopyFile(OutFile, sOutFile))
							{
								CreateZUGFeRD = true;
								m_ErrorCode = 0; // OK
							}
							else
							{
								m_ErrorCode = Err_CreateOutputFile;
							}
						}
						// Both temp files are deleted whether conversion or copy succeeded, but
						// only when no exception jumped to the catch.
						KillFile(XmlFile);
						KillFile(OutFile);
					}
				}

				if (m_ErrorCode > 0)
					m_ErrorText = GetErrorText();
			}

			catch (Exception e)
			{
				// Exceptions are reported as ErrorCode -1 with the exception's own message rather
				// than a GetErrorText message.
				m_ErrorCode = -1;
				m_ErrorText = e.Message;
			}


			return CreateZUGFeRD;
		}

		public bool ExtractXRechnung(string sPDFFile, string sXmlFile, string sPassword = null)
		{
			string TmpFile;
			bool ExtractXRechnung = false;

			m_ErrorCode = 0;
			m_ErrorText = "";

			try
			{


				if (m_LicenseOK == false)
					m_ErrorCode = Err_BadLicKey;
				if (m_ErrorCode == 0 && FileExists(sPDFFile) == false)
					m_ErrorCode = Err_BadFilePDF;
				if (m_ErrorCode == 0)
				{
					var Converter = new CConvToPDFA();

					// HaveEInvoice writes the embedded invoice to this temp file, named like the
					// one in CreateZUGFeRD; for example, Timer 3600.5 gives factur-360050.xml.
					TmpFile = m_TempPath + "factur-" + Conversions.ToString(Conversions.ToLong(Conversions.ToString(DateAndTime.Timer * 100d))) + ".xml";
					m_ErrorCode = Err_Extract;

					// xrechnung.xml wird in TmpFile geschrieben
					if (Converter.HaveEInvoice(sPDFFile, TmpFile, sPassword))
					{
						// XRechnung xml File überprüfen
						m_ErrorCode = Err_WarningXmlFormat;
						string Invoice;
						Invoice = Strings.Replace(Strings.Replace(ReadFile(TmpFile), "\r", "", 1, -1, CompareMethod.Binary), "\n", "", 1, -1, CompareMethod.Binary);
						// Unlike CreateZUGFeRD, only the CII root and guideline element are
						// required here, and no specification ID is checked.
						if (Strings.InStr(1, Invoice, "<rsm:CrossIndustryInvoice ", CompareMethod.Text) > 0 & Strings.InStr(1, Invoice, "ram:GuidelineSpecifiedDocumentContextParameter", CompareMethod.Text) > 0)
						{
							m_ErrorCode = 0; // OK
						}

						// The XML is copied even when it fails the format check, so sXmlFile can
						// receive content while the method returns false with
						// Err_WarningXmlFormat. An empty sXmlFile only validates.
						if (Strings.Len(sXmlFile) > 0)
						{
							if (CopyFile(TmpFile, sXmlFile) == false)
								m_ErrorCode = Err_CreateXmlFile;
						}

						// True only when the format check passed and any requested copy succeeded.
						ExtractXRechnung = m_ErrorCode == 0;
					}
					KillFile(TmpFile);
				}
				if (m_ErrorCode > 0)
					m_ErrorText = GetErrorText();
			}

			catch (Exception e)
			{
				m_ErrorCode = -1;
				m_ErrorText = e.Message;
			}

			return ExtractXRechnung;
		}
		#endregion
	}
}
