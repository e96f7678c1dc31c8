using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

internal sealed class Program
{
	private static string sEXDC = "C:\\QUAROLIX\\EXDC\\OUT";

	private static string sMSSDC = "C:\\QUAROLIX\\MSSDC";

	public static string sCurrentFile;

	public static string sCurrentReceipt;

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

	private static Regex rxMSExport_X_prc = new Regex("^MSExport\\.\\d{14}\\.\\d{3}\\.prc$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

	private static string gfMSExport_X_txt = "MSExport.*.*.txt";

	private static Regex rxMSExport_X_txt = new Regex("^MSExport\\.\\d{14}\\.\\d{3}\\.txt$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

	private Program()
	{
	}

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

	private static void PreAndPostProcess()
	{
		DirectoryInfo directoryInfo = new DirectoryInfo(Program.sEXDC);
		DirectoryInfo directoryInfo2 = new DirectoryInfo(Program.sMSSDC);
		// Unpacked store folders are only working copies and are rebuilt from archives on every
		// run.
		DirectoryInfo[] directories = directoryInfo2.GetDirectories(Program.gfK91fffkkk, SearchOption.TopDirectoryOnly);
		for (int i = 0; i < directories.Length; i++)
		{
			DirectoryInfo directoryInfo3 = directories[i];
			if (Program.rxK91fffkkk.IsMatch(directoryInfo3.Name))
			{
				directoryInfo3.Delete(true);
			}
		}
		directoryInfo2.Refresh();
		FileInfo[] files = directoryInfo2.GetFiles(Program.gfK91fffkk_wrk, SearchOption.TopDirectoryOnly);
		for (int i = 0; i < files.Length; i++)
		{
			FileInfo fileInfo = files[i];
			if (Program.rxK91fffkk_wrk.IsMatch(fileInfo.Name))
			{
				fileInfo.Delete();
			}
		}
		directoryInfo2.Refresh();
		FileInfo[] files2 = directoryInfo2.GetFiles(Program.gfK91fffkk_new, SearchOption.TopDirectoryOnly);
		// Existing .new archives mean packing finished; the run is completed by discarding the
		// .old copies and processed inputs and promoting .new to .zip.
		if (files2.Length > 0)
		{
			FileInfo[] files3 = directoryInfo2.GetFiles(Program.gfK91fffkk_old, SearchOption.TopDirectoryOnly);
			for (int i = 0; i < files3.Length; i++)
			{
				FileInfo fileInfo2 = files3[i];
				// Every .old must have its .new before any .old is deleted, or that store's data
				// would be lost.
				if (Program.rxK91fffkk_old.IsMatch(fileInfo2.Name) && !File.Exists(Path.ChangeExtension(fileInfo2.FullName, ".new")))
				{
					throw new UserException(string.Format("{0} not found", Path.ChangeExtension(fileInfo2.FullName, ".new")));
				}
			}
			FileInfo[] array = files3;
			for (int i = 0; i < array.Length; i++)
			{
				FileInfo fileInfo3 = array[i];
				if (Program.rxK91fffkk_old.IsMatch(fileInfo3.Name))
				{
					fileInfo3.Delete();
				}
			}
			directoryInfo2.Refresh();
			files = directoryInfo.GetFiles(Program.gfQUAROLIX2ExR2_X_prc, SearchOption.TopDirectoryOnly);
			for (int i = 0; i < files.Length; i++)
			{
				FileInfo fileInfo4 = files[i];
				if (Program.rxQUAROLIX2ExR2_X_prc.IsMatch(fileInfo4.Name))
				{
					fileInfo4.Delete();
				}
			}
			directoryInfo.Refresh();
			files = directoryInfo.GetFiles(Program.gfMSExport_X_prc, SearchOption.TopDirectoryOnly);
			for (int i = 0; i < files.Length; i++)
			{
				FileInfo fileInfo5 = files[i];
				if (Program.rxMSExport_X_prc.IsMatch(fileInfo5.Name))
				{
					fileInfo5.Delete();
				}
			}
			directoryInfo.Refresh();
			FileInfo[] array2 = files2;
			for (int i = 0; i < array2.Length; i++)
			{
				FileInfo fileInfo6 = array2[i];
				if (Program.rxK91fffkk_new.IsMatch(fileInfo6.Name))
				{
					fileInfo6.MoveTo(Path.ChangeExtension(fileInfo6.FullName, ".zip"));
				}
			}
			directoryInfo2.Refresh();
			return;
		}
		// No .new archives means the run did not finish, so inputs marked .prc go back to their
		// original extensions and .old archives back to .zip for a rerun.
		FileInfo[] files4 = directoryInfo.GetFiles(Program.gfQUAROLIX2ExR2_X_prc, SearchOption.TopDirectoryOnly);
		for (int i = 0; i < files4.Length; i++)
		{
			FileInfo fileInfo7 = files4[i];
			if (Program.rxQUAROLIX2ExR2_X_prc.IsMatch(fileInfo7.Name))
			{
				fileInfo7.MoveTo(Path.ChangeExtension(fileInfo7.FullName, ".xml"));
			}
		}
		directoryInfo.Refresh();
		files = directoryInfo.GetFiles(Program.gfMSExport_X_prc, SearchOption.TopDirectoryOnly);
		for (int i = 0; i < files.Length; i++)
		{
			FileInfo fileInfo8 = files[i];
			if (Program.rxMSExport_X_prc.IsMatch(fileInfo8.Name))
			{
				fileInfo8.MoveTo(Path.ChangeExtension(fileInfo8.FullName, ".txt"));
			}
		}
		directoryInfo.Refresh();
		FileInfo[] files5 = directoryInfo2.GetFiles(Program.gfK91fffkk_old, SearchOption.TopDirectoryOnly);
		for (int i = 0; i < files5.Length; i++)
		{
			FileInfo fileInfo9 = files5[i];
			if (Program.rxK91fffkk_old.IsMatch(fileInfo9.Name))
			{
				fileInfo9.MoveTo(Path.ChangeExtension(fileInfo9.FullName, ".zip"));
			}
		}
		directoryInfo2.Refresh();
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
				// Registration failures are ignored so the conversion still runs without
				// administrator rights.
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
			Program.PreAndPostProcess();
			JournaalSequence journaalSequence = new JournaalSequence();
			DCInputSequence dCInputSequence = new DCInputSequence();
			XML2MSS xML2MSS = new XML2MSS(journaalSequence, dCInputSequence);
			DirectoryInfo directoryInfo = new DirectoryInfo(Program.sEXDC);
			DirectoryInfo directoryInfo2 = new DirectoryInfo(Program.sMSSDC);
			FileInfo[] array = directoryInfo.GetFiles(Program.gfQUAROLIX2ExR2_X_xml, SearchOption.TopDirectoryOnly);
			// Files are processed in name order so receipts are appended in time order.
			Array.Sort<FileInfo>(array, new Comparison<FileInfo>(Program.CompareFileInfoByName));
			FileInfo[] array2 = array;
			for (int i = 0; i < array2.Length; i++)
			{
				FileInfo fileInfo = array2[i];
				if (Program.rxQUAROLIX2ExR2_X_xml.IsMatch(fileInfo.Name))
				{
					Program.sCurrentFile = fileInfo.Name;
					xML2MSS.Process(fileInfo.FullName);
					Program.sCurrentFile = string.Empty;
				}
			}
			directoryInfo.Refresh();
			FileInfo[] files = directoryInfo2.GetFiles(Program.gfK91fffkk_zip, SearchOption.TopDirectoryOnly);
			for (int i = 0; i < files.Length; i++)
			{
				FileInfo fileInfo2 = files[i];
				if (Program.rxK91fffkk_zip.IsMatch(fileInfo2.Name))
				{
					// Archives are renamed to .old before unpacking so that recovery can tell old
					// from repacked.
					fileInfo2.MoveTo(Path.ChangeExtension(fileInfo2.FullName, ".old"));
				}
			}
			directoryInfo2.Refresh();
			files = directoryInfo2.GetFiles(Program.gfK91fffkk_old, SearchOption.TopDirectoryOnly);
			for (int i = 0; i < files.Length; i++)
			{
				FileInfo fileInfo3 = files[i];
				if (Program.rxK91fffkk_old.IsMatch(fileInfo3.Name))
				{
					Unzip unzip = new Unzip();
					bool flag = unzip.Init() != 0;
					if (flag)
					{
						unzip.SetArchivePath(fileInfo3.FullName);
						unzip.SetExtractFolder(Path.ChangeExtension(fileInfo3.FullName, null));
						UnzipUnmanaged.eUnzipError eUnzipError = UnzipUnmanaged.eUnzipError.UNZ_OK;
						unzip.Go(ref eUnzipError);
						if (eUnzipError != UnzipUnmanaged.eUnzipError.UNZ_OK)
						{
							throw new UserException(string.Format("Unzip '{0}' reported error {1}", fileInfo3.FullName, eUnzipError.ToString()));
						}
					}
					else
					{
						throw new UserException("Unzip library failed to initialize");
					}
				}
			}
			directoryInfo2.Refresh();
			// Journals and data input are written after unpacking so they land in, and append to,
			// the extracted store folders.
			journaalSequence.Write(Program.sMSSDC);
			dCInputSequence.Write(Program.sMSSDC);
			directoryInfo2.Refresh();
			files = directoryInfo.GetFiles(Program.gfMSExport_X_txt, SearchOption.TopDirectoryOnly);
			Array.Sort<FileInfo>(files, new Comparison<FileInfo>(Program.CompareFileInfoByName));
			FileInfo[] array3 = files;
			for (int i = 0; i < array3.Length; i++)
			{
				FileInfo fileInfo4 = array3[i];
				if (Program.rxMSExport_X_txt.IsMatch(fileInfo4.Name))
				{
					Program.sCurrentFile = fileInfo4.Name;
					string text = Path.ChangeExtension(fileInfo4.FullName, ".prc");
					// The rename to .prc marks the file as consumed; recovery renames it back if
					// the run fails before packing.
					fileInfo4.MoveTo(text);
					if (fileInfo4.Length > 0L)
					{
						// The three digits before .prc in the name become the store part of the
						// folder, e.g. MSExport.20240101120000.007.prc gives K9100700.
						string sFilKassa = Path.GetExtension(Path.ChangeExtension(text, null)).Substring(1);
						string text2 = string.Format("{0}\\K91{1}00\\MSExport.txt", Program.sMSSDC, sFilKassa);
						Directory.CreateDirectory(Path.GetDirectoryName(text2));
						using (FileStream fileStream = new FileStream(text, FileMode.Open, FileAccess.Read, FileShare.None))
						using (FileStream fileStream2 = new FileStream(text2, FileMode.Append, FileAccess.Write, FileShare.None))
						{
							BinaryReader binaryReader = new BinaryReader(fileStream);
							BinaryWriter binaryWriter = new BinaryWriter(fileStream2);
							binaryWriter.Write(binaryReader.ReadBytes((int)fileInfo4.Length));
							binaryWriter.Close();
							binaryReader.Close();
							fileStream2.Close();
							fileStream.Close();
						}
					}
					Program.sCurrentFile = string.Empty;
				}
			}
			directoryInfo.Refresh();
			directoryInfo2.Refresh();
			DirectoryInfo[] directories = directoryInfo2.GetDirectories(Program.gfK91fffkkk, SearchOption.TopDirectoryOnly);
			for (int i = 0; i < directories.Length; i++)
			{
				DirectoryInfo directoryInfo3 = directories[i];
				if (Program.rxK91fffkkk.IsMatch(directoryInfo3.Name))
				{
					Zip zip = new Zip();
					bool flag = zip.Init() != 0;
					if (flag)
					{
						zip.SetRootFolder(directoryInfo3.FullName);
						// Packing writes to .wrk first; an interrupted .wrk is deleted by recovery
						// and never taken for a finished archive.
						zip.SetArchivePath(directoryInfo3.FullName + ".wrk");
						zip.SetCompressionLevel(9);
						zip.AddFile(directoryInfo3.FullName + "\\*");
						ZipUnmanaged.eZipError eZipError = ZipUnmanaged.eZipError.ZIP_OK;
						zip.Go(ref eZipError);
						if (eZipError != ZipUnmanaged.eZipError.ZIP_OK)
						{
							throw new UserException(string.Format("Zip '{0}' reported error {1}", directoryInfo3.FullName, eZipError.ToString()));
						}
					}
					else
					{
						throw new UserException("Unzip library failed to initialize");
					}
				}
			}
			directoryInfo2.Refresh();
			files = directoryInfo2.GetFiles(Program.gfK91fffkk_wrk, SearchOption.TopDirectoryOnly);
			for (int i = 0; i < files.Length; i++)
			{
				FileInfo fileInfo5 = files[i];
				if (Program.rxK91fffkk_wrk.IsMatch(fileInfo5.Name))
				{
					// Renaming to .new marks packing as complete; the closing recovery turns .new
					// into .zip.
					fileInfo5.MoveTo(Path.ChangeExtension(fileInfo5.FullName, ".new"));
				}
			}
			directoryInfo2.Refresh();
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
				Program.PreAndPostProcess();
				Program.Pause();
			}
			catch (System.Exception ex)
			{
				System.Console.WriteLine("Unhandled exception: " + ex.Message);
			}
			finally
			{
				// Exit code 99 signals failure to the calling process even if recovery itself
				// fails.
				System.Environment.ExitCode = 99;
			}
			result = 99;
		}
		return result;
	}
}
