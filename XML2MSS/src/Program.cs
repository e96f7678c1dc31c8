/*
 * Runs one conversion pass between the input and output folders. Main first settles leftovers with
 * PreAndPostProcess, then turns every XML export, in name order, into journal and DCInput records.
 * It renames the store archives to .old, unpacks each into a store folder, writes the records and
 * appends the MSExport text files into those folders. It then zips each folder to .wrk, renames
 * those to .new and calls PreAndPostProcess again to commit. File extensions carry the state
 * between runs, so an interrupted run is committed or rolled back at the next start.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

internal sealed class Program
{
	/// <summary>
	/// Input folder: the exported XML and MSExport text files are read from here.
	/// </summary>
	private static string sEXDC = "C:\\QUAROLIX\\EXDC\\OUT";

	/// <summary>
	/// Output folder holding the per-store folders and their archives.
	/// </summary>
	private static string sMSSDC = "C:\\QUAROLIX\\MSSDC";

	/// <summary>
	/// Name of the input file being processed, printed by Main's error handler; it is cleared after
	/// each file.
	/// </summary>
	public static string sCurrentFile;

	/// <summary>
	/// Printed by the error handler when not empty.
	/// </summary>
	public static string sCurrentReceipt;

	/// <summary>
	/// Each wildcard pattern is looser than the regex beside it, so every file or folder found is
	/// matched again against that regex before it is touched; the K91 regexes require exactly five
	/// digits after K91.
	/// </summary>
	private static string gfK91fffkkk = "K91?????";

	private static Regex rxK91fffkkk = new Regex("^K91\\d{5}$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

	private static string gfK91fffkk_wrk = "K91?????.wrk";

	private static Regex rxK91fffkk_wrk = new Regex("^K91\\d{5}\\.wrk$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

	private static string gfK91fffkk_new = "K91?????.new";

	private static Regex rxK91fffkk_new = new Regex("^K91\\d{5}\\.new$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

	private static string gfK91fffkk_old = "K91?????.old";

	private static Regex rxK91fffkk_old = new Regex("^K91\\d{5}\\.old$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

	private static string gfK91fffkk_zip = "K91?????.zip";

	private static Regex rxK91fffkk_zip = new Regex("^K91\\d{5}\\.zip$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

	private static string gfQUAROLIX2ExR2_X_prc = "QUAROLIX2ExR2_*.prc";

	private static Regex rxQUAROLIX2ExR2_X_prc = new Regex("^QUAROLIX2ExR2_.+\\.prc$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

	private static string gfQUAROLIX2ExR2_X_xml = "QUAROLIX2ExR2_*.xml";

	private static Regex rxQUAROLIX2ExR2_X_xml = new Regex("^QUAROLIX2ExR2_.+\\.xml$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

	private static string gfMSExport_X_prc = "MSExport.*.*.prc";

	/// <summary>
	/// 14 digits, then 3 digits; Main uses the 3-digit part to pick the store folder.
	/// </summary>
	private static Regex rxMSExport_X_prc = new Regex("^MSExport\\.\\d{14}\\.\\d{3}\\.prc$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

	private static string gfMSExport_X_txt = "MSExport.*.*.txt";

	private static Regex rxMSExport_X_txt = new Regex("^MSExport\\.\\d{14}\\.\\d{3}\\.txt$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

	private Program()
	{
	}

	/// <summary>
	/// Waits up to 60 seconds for a key, polling once a second, then blanks the prompt and puts the
	/// cursor back, so an unattended run still ends.
	/// </summary>
	public static void Pause()
	{
		try
		{
			int cursorLeft = System.Console.CursorLeft;
			int cursorTop = System.Console.CursorTop;
			string text = "Press any key to continue . . . ";
			System.Console.Write(text);
			for (int i = 0; i < 60; i++)
			{
				if (System.Console.KeyAvailable)
				{
					System.Console.ReadKey(false);
					break;
				}
				Thread.Sleep(1000);
			}
			System.Console.SetCursorPosition(cursorLeft, cursorTop);
			System.Console.Write(new string(' ', text.Length));
			System.Console.SetCursorPosition(cursorLeft, cursorTop);
		}
		catch (System.Exception ex)
		{
			throw ex;
		}
	}

	/// <summary>
	/// Sorts nulls first, then by name ignoring case; for MSExport names this orders by the
	/// 14-digit part, then by the 3-digit part.
	/// </summary>
	private static int CompareFileInfoByName(FileInfo X, FileInfo Y)
	{
		if (X == null)
		{
			if (Y == null)
			{
				return 0;
			}
			return -1;
		}
		else
		{
			if (Y == null)
			{
				return 1;
			}
			return string.Compare(X.Name, Y.Name, System.StringComparison.InvariantCultureIgnoreCase);
		}
	}

	/// <summary>
	/// Brings the folders to a consistent state; it runs before and after the main work and on
	/// failure. Leftover store folders and .wrk archives are deleted. If any .new archive exists,
	/// the run is committed: old archives and processed .prc inputs are deleted and .new becomes
	/// .zip. Otherwise it is rolled back: .prc inputs get their .xml or .txt extension back and
	/// .old archives become .zip again.
	/// </summary>
	private static void PreAndPostProcess()
	{
		DirectoryInfo diEXDC = new DirectoryInfo(Program.sEXDC);
		DirectoryInfo diMSSDC = new DirectoryInfo(Program.sMSSDC);
		DirectoryInfo[] directories = diMSSDC.GetDirectories(Program.gfK91fffkkk, SearchOption.TopDirectoryOnly);
		for (int i = 0; i < directories.Length; i++)
		{
			DirectoryInfo diStore = directories[i];
			if (Program.rxK91fffkkk.IsMatch(diStore.Name))
			{
				diStore.Delete(true);
			}
		}
		// Refresh after each change so later listings see the current folder contents.
		diMSSDC.Refresh();
		FileInfo[] files = diMSSDC.GetFiles(Program.gfK91fffkk_wrk, SearchOption.TopDirectoryOnly);
		for (int i = 0; i < files.Length; i++)
		{
			FileInfo fileInfo = files[i];
			if (Program.rxK91fffkk_wrk.IsMatch(fileInfo.Name))
			{
				fileInfo.Delete();
			}
		}
		diMSSDC.Refresh();
		FileInfo[] newArchives = diMSSDC.GetFiles(Program.gfK91fffkk_new, SearchOption.TopDirectoryOnly);
		if (newArchives.Length > 0)
		{
			// Every .old must have its .new before any archive or input is deleted; a gap throws
			// UserException.
			FileInfo[] oldArchives = diMSSDC.GetFiles(Program.gfK91fffkk_old, SearchOption.TopDirectoryOnly);
			for (int i = 0; i < oldArchives.Length; i++)
			{
				FileInfo fileInfo = oldArchives[i];
				if (Program.rxK91fffkk_old.IsMatch(fileInfo.Name) && !File.Exists(Path.ChangeExtension(fileInfo.FullName, ".new")))
				{
					throw new UserException(string.Format("{0} not found", Path.ChangeExtension(fileInfo.FullName, ".new")));
				}
			}
			for (int i = 0; i < oldArchives.Length; i++)
			{
				FileInfo fileInfo = oldArchives[i];
				if (Program.rxK91fffkk_old.IsMatch(fileInfo.Name))
				{
					fileInfo.Delete();
				}
			}
			diMSSDC.Refresh();
			files = diEXDC.GetFiles(Program.gfQUAROLIX2ExR2_X_prc, SearchOption.TopDirectoryOnly);
			for (int i = 0; i < files.Length; i++)
			{
				FileInfo fileInfo = files[i];
				if (Program.rxQUAROLIX2ExR2_X_prc.IsMatch(fileInfo.Name))
				{
					fileInfo.Delete();
				}
			}
			diEXDC.Refresh();
			files = diEXDC.GetFiles(Program.gfMSExport_X_prc, SearchOption.TopDirectoryOnly);
			for (int i = 0; i < files.Length; i++)
			{
				FileInfo fileInfo = files[i];
				if (Program.rxMSExport_X_prc.IsMatch(fileInfo.Name))
				{
					fileInfo.Delete();
				}
			}
			diEXDC.Refresh();
			for (int i = 0; i < newArchives.Length; i++)
			{
				FileInfo fileInfo = newArchives[i];
				if (Program.rxK91fffkk_new.IsMatch(fileInfo.Name))
				{
					fileInfo.MoveTo(Path.ChangeExtension(fileInfo.FullName, ".zip"));
				}
			}
			diMSSDC.Refresh();
			return;
		}
		files = diEXDC.GetFiles(Program.gfQUAROLIX2ExR2_X_prc, SearchOption.TopDirectoryOnly);
		for (int i = 0; i < files.Length; i++)
		{
			FileInfo fileInfo = files[i];
			if (Program.rxQUAROLIX2ExR2_X_prc.IsMatch(fileInfo.Name))
			{
				fileInfo.MoveTo(Path.ChangeExtension(fileInfo.FullName, ".xml"));
			}
		}
		diEXDC.Refresh();
		files = diEXDC.GetFiles(Program.gfMSExport_X_prc, SearchOption.TopDirectoryOnly);
		for (int i = 0; i < files.Length; i++)
		{
			FileInfo fileInfo = files[i];
			if (Program.rxMSExport_X_prc.IsMatch(fileInfo.Name))
			{
				fileInfo.MoveTo(Path.ChangeExtension(fileInfo.FullName, ".txt"));
			}
		}
		diEXDC.Refresh();
		files = diMSSDC.GetFiles(Program.gfK91fffkk_old, SearchOption.TopDirectoryOnly);
		for (int i = 0; i < files.Length; i++)
		{
			FileInfo fileInfo = files[i];
			if (Program.rxK91fffkk_old.IsMatch(fileInfo.Name))
			{
				fileInfo.MoveTo(Path.ChangeExtension(fileInfo.FullName, ".zip"));
			}
		}
		diMSSDC.Refresh();
	}

	public static int Main(string[] args)
	{
		int result;
		try
		{
			if (args == null)
			{
				throw new System.ArgumentNullException();
			}
			try
			{
				Assembly assembly = Assembly.GetExecutingAssembly();
				// Registers the executable path machine-wide; any failure here, for example
				// without rights to HKLM, is ignored so the conversion still runs.
				System.Environment.SetEnvironmentVariable("XML2MSS", assembly.Location, EnvironmentVariableTarget.Machine);
				using (RegistryKey registryKey = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\XML2MSS.exe"))
				{
					registryKey.SetValue("Path", Path.GetDirectoryName(assembly.Location), RegistryValueKind.String);
					registryKey.SetValue(string.Empty, assembly.Location, RegistryValueKind.String);
				}
			}
			catch (System.Exception)
			{
			}
			// Settles what an earlier interrupted run left behind before new work starts.
			Program.PreAndPostProcess();
			JournaalSequence journaalSequence = new JournaalSequence();
			DCInputSequence dcInputSequence = new DCInputSequence();
			// XML2MSS fills both sequences while files are processed; they are written only after
			// the archives are unpacked.
			XML2MSS xml2mss = new XML2MSS(journaalSequence, dcInputSequence);
			DirectoryInfo diEXDC = new DirectoryInfo(Program.sEXDC);
			DirectoryInfo diMSSDC = new DirectoryInfo(Program.sMSSDC);
			FileInfo[] exports = diEXDC.GetFiles(Program.gfQUAROLIX2ExR2_X_xml, SearchOption.TopDirectoryOnly);
			Array.Sort<FileInfo>(exports, new Comparison<FileInfo>(Program.CompareFileInfoByName));
			for (int i = 0; i < exports.Length; i++)
			{
				FileInfo fileInfo = exports[i];
				if (Program.rxQUAROLIX2ExR2_X_xml.IsMatch(fileInfo.Name))
				{
					Program.sCurrentFile = fileInfo.Name;
					xml2mss.Process(fileInfo.FullName);
					Program.sCurrentFile = string.Empty;
				}
			}
			diEXDC.Refresh();
			FileInfo[] files = diMSSDC.GetFiles(Program.gfK91fffkk_zip, SearchOption.TopDirectoryOnly);
			for (int i = 0; i < files.Length; i++)
			{
				FileInfo fileInfo = files[i];
				if (Program.rxK91fffkk_zip.IsMatch(fileInfo.Name))
				{
					// Current archives become .old and stay until the commit step deletes them, so
					// a failed run can rename them back to .zip.
					fileInfo.MoveTo(Path.ChangeExtension(fileInfo.FullName, ".old"));
				}
			}
			diMSSDC.Refresh();
			files = diMSSDC.GetFiles(Program.gfK91fffkk_old, SearchOption.TopDirectoryOnly);
			for (int i = 0; i < files.Length; i++)
			{
				FileInfo fileInfo = files[i];
				if (Program.rxK91fffkk_old.IsMatch(fileInfo.Name))
				{
					Unzip unzip = new Unzip();
					// Init returning 0 counts as failure.
					if (unzip.Init() != 0)
					{
						unzip.SetArchivePath(fileInfo.FullName);
						// Extracts into a folder named like the archive without its extension,
						// e.g. K9100700.old into K9100700, which is where the sequences and
						// MSExport.txt are then written.
						unzip.SetExtractFolder(Path.ChangeExtension(fileInfo.FullName, null));
						UnzipUnmanaged.eUnzipError eUnzipError = UnzipUnmanaged.eUnzipError.UNZ_OK;
						unzip.Go(ref eUnzipError);
						if (eUnzipError != UnzipUnmanaged.eUnzipError.UNZ_OK)
						{
							throw new UserException(string.Format("Unzip '{0}' reported error {1}", fileInfo.FullName, eUnzipError.ToString()));
						}
					}
					else
					{
						throw new UserException("Unzip library failed to initialize");
					}
				}
			}
			diMSSDC.Refresh();
			// Written after unzipping, so DCInputSequence appends to any DCINPUT.TXT that came out
			// of the archive.
			journaalSequence.Write(Program.sMSSDC);
			dcInputSequence.Write(Program.sMSSDC);
			diMSSDC.Refresh();
			files = diEXDC.GetFiles(Program.gfMSExport_X_txt, SearchOption.TopDirectoryOnly);
			Array.Sort<FileInfo>(files, new Comparison<FileInfo>(Program.CompareFileInfoByName));
			for (int i = 0; i < files.Length; i++)
			{
				FileInfo fileInfo = files[i];
				if (Program.rxMSExport_X_txt.IsMatch(fileInfo.Name))
				{
					Program.sCurrentFile = fileInfo.Name;
					string sPrcFile = Path.ChangeExtension(fileInfo.FullName, ".prc");
					// Renaming to .prc marks the file as taken; a rollback renames it back to
					// .txt, and a commit deletes it.
					fileInfo.MoveTo(sPrcFile);
					// An empty export is only renamed, with nothing appended.
					if (fileInfo.Length > 0L)
					{
						// The store number comes from the 3-digit part: MSExport.<14
						// digits>.123.prc gives 123 and the target K9112300\MSExport.txt.
						string sFilKassa = Path.GetExtension(Path.ChangeExtension(sPrcFile, null)).Substring(1);
						string sMSExportFile = string.Format("{0}\\K91{1}00\\MSExport.txt", Program.sMSSDC, sFilKassa);
						Directory.CreateDirectory(Path.GetDirectoryName(sMSExportFile));
						using (FileStream inputStream = new FileStream(sPrcFile, FileMode.Open, FileAccess.Read, FileShare.None))
						using (FileStream outputStream = new FileStream(sMSExportFile, FileMode.Append, FileAccess.Write, FileShare.None))
						{
							BinaryReader binaryReader = new BinaryReader(inputStream);
							BinaryWriter binaryWriter = new BinaryWriter(outputStream);
							// The whole file is read in one call and appended to the store's
							// MSExport.txt.
							binaryWriter.Write(binaryReader.ReadBytes((int)fileInfo.Length));
							binaryWriter.Close();
							binaryReader.Close();
							outputStream.Close();
							inputStream.Close();
						}
					}
					Program.sCurrentFile = string.Empty;
				}
			}
			diEXDC.Refresh();
			diMSSDC.Refresh();
			DirectoryInfo[] directories = diMSSDC.GetDirectories(Program.gfK91fffkkk, SearchOption.TopDirectoryOnly);
			for (int i = 0; i < directories.Length; i++)
			{
				DirectoryInfo diStore = directories[i];
				if (Program.rxK91fffkkk.IsMatch(diStore.Name))
				{
					Zip zip = new Zip();
					if (zip.Init() != 0)
					{
						// Each store folder is zipped whole, at level 9, into a .wrk archive
						// beside it.
						zip.SetRootFolder(diStore.FullName);
						zip.SetArchivePath(diStore.FullName + ".wrk");
						zip.SetCompressionLevel(9);
						zip.AddFile(diStore.FullName + "\\*");
						ZipUnmanaged.eZipError eZipError = ZipUnmanaged.eZipError.ZIP_OK;
						zip.Go(ref eZipError);
						if (eZipError != ZipUnmanaged.eZipError.ZIP_OK)
						{
							throw new UserException(string.Format("Zip '{0}' reported error {1}", diStore.FullName, eZipError.ToString()));
						}
					}
					else
					{
						throw new UserException("Unzip library failed to initialize");
					}
				}
			}
			diMSSDC.Refresh();
			files = diMSSDC.GetFiles(Program.gfK91fffkk_wrk, SearchOption.TopDirectoryOnly);
			for (int i = 0; i < files.Length; i++)
			{
				FileInfo fileInfo = files[i];
				if (Program.rxK91fffkk_wrk.IsMatch(fileInfo.Name))
				{
					// .wrk becomes .new only after every folder has zipped without error, and the
					// presence of .new is what tells PreAndPostProcess to commit.
					fileInfo.MoveTo(Path.ChangeExtension(fileInfo.FullName, ".new"));
				}
			}
			diMSSDC.Refresh();
			// Commits: old archives and processed inputs are deleted and the .new archives become
			// .zip.
			Program.PreAndPostProcess();
			result = 0;
		}
		catch (System.Exception exception)
		{
			try
			{
				System.Console.WriteLine("Unhandled exception: " + exception.Message);
				if (!string.IsNullOrEmpty(Program.sCurrentFile))
				{
					System.Console.WriteLine("File: " + Program.sCurrentFile);
				}
				if (!string.IsNullOrEmpty(Program.sCurrentReceipt))
				{
					System.Console.WriteLine("Rcpt: " + Program.sCurrentReceipt);
				}
				// With no .new archives this rolls inputs and archives back; if some were already
				// renamed to .new, the commit check runs and throws when an .old lacks its .new.
				Program.PreAndPostProcess();
				Program.Pause();
			}
			catch (System.Exception ex)
			{
				System.Console.WriteLine("Unhandled exception: " + ex.Message);
			}
			finally
			{
				// Exit code 99 for any failure, set on the environment as well; success returns 0.
				System.Environment.ExitCode = 99;
			}
			result = 99;
		}
		return result;
	}
}
