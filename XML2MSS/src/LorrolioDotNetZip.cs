/*
 * Declares P/Invoke bindings to a native zip library, with one struct for building archives and
 * one for extracting them. Both structs work through a 16-bit handle: ctor returns it, every other
 * function in the same struct takes it as its first argument, and dtor receives it last. Paths
 * cross as ANSI strings. Zip and Unzip report status both through their Int32 return and through
 * an error code written into a ref enum.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// Holds only static extern members, so the struct acts as a grouping and carries no instance
/// state.
/// </summary>
public struct ZipUnmanaged 
{
    #region DLL IMPORTS

    /// <summary>
    /// With ExactSpelling set, the runtime looks up EntryPoint exactly as written, so it must match
    /// the DLL's exported symbol character for character.
    /// </summary>
    [DllImport("LORROLIOZipLib.dll", EntryPoint = "?ZipCtor@@YAGXZ", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
    public static extern UInt16 ctor();

    /// <summary>
    /// Receives the handle produced by ctor in this same struct.
    /// </summary>
    [DllImport("LORROLIOZipLib.dll", EntryPoint = "?ZipDtor@@YAXG@Z", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
    public static extern void dtor(UInt16 nHandle);

    [DllImport("LORROLIOZipLib.dll", EntryPoint = "?ZipInit@@YAHG@Z", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
    public static extern Int32 Init(UInt16 nHandle);

    /// <summary>
    /// CharSet.Ansi converts the path through the system ANSI code page, so characters that code
    /// page cannot represent do not reach the native side unchanged.
    /// </summary>
    [DllImport("LORROLIOZipLib.dll", EntryPoint = "?ZipSetRootFolder@@YAXGPBD@Z", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
    public static extern void SetRootFolder(UInt16 nHandle, string sRootFolder);

    [DllImport("LORROLIOZipLib.dll", EntryPoint = "?ZipSetArchivePath@@YAXGPBD@Z", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
    public static extern void SetArchivePath(UInt16 nHandle, string sArchivePath);

    [DllImport("LORROLIOZipLib.dll", EntryPoint = "?ZipSetCompressionLevel@@YAXGH@Z", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
    public static extern void SetCompressionLevel(UInt16 nHandle, Int32 nLevel);

    [DllImport("LORROLIOZipLib.dll", EntryPoint = "?ZipAddFile@@YAHGPBD@Z", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
    public static extern Int32 AddFile(UInt16 nHandle, string sFilePath);

    /// <summary>
    /// The native side writes the status into nErrorCode. Because this is an int-sized enum, any
    /// integer written there lands in the variable without an exception, even one not listed below.
    /// </summary>
    [DllImport("LORROLIOZipLib.dll", EntryPoint = "?Zip@@YAHGAAH@Z", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
    public static extern Int32 Zip(UInt16 nHandle, ref eZipError nErrorCode);

    #endregion

    /// <summary>
    /// Members after ZIP_OK number upward from zero, so a native value of 16 reads as ZIP_OPEN and
    /// 17 as ZIP_UNKNOWN.
    /// </summary>
    public enum eZipError
    {
        ZIP_OK = 0,
        ZIP_EOF                 ,
        ZIP_FORM                ,
        ZIP_MEM                 ,
        ZIP_LOGIC               ,
        ZIP_BIG                 ,
        ZIP_NOTE                ,
        ZIP_TEST                ,
        ZIP_ABORT               ,
        ZIP_TEMP                ,
        ZIP_READ                ,
        ZIP_NONE                ,
        ZIP_NAME                ,
        ZIP_WRITE               ,
        ZIP_CREAT               ,
        ZIP_PARMS               ,
        ZIP_OPEN                ,
        ZIP_UNKNOWN,            
    }
}

public struct UnzipUnmanaged
{
    #region DLL IMPORTS

    [DllImport("LORROLIOZipLib.dll", EntryPoint = "?UnzipCtor@@YAGXZ", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
    public static extern UInt16 ctor();

    [DllImport("LORROLIOZipLib.dll", EntryPoint = "?UnzipDtor@@YAXG@Z", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
    public static extern void dtor(UInt16 nHandle);  

    [DllImport("LORROLIOZipLib.dll", EntryPoint = "?UnzipInit@@YAHG@Z", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
    public static extern Int32 Init(UInt16 nHandle);

    [DllImport("LORROLIOZipLib.dll", EntryPoint = "?UnzipSetExtractFolder@@YAXGPBD@Z", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
    public static extern void SetExtractFolder(UInt16 nHandle, string sExtractFolder);

    [DllImport("LORROLIOZipLib.dll", EntryPoint = "?UnzipSetArchivePath@@YAXGPBD@Z", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
    public static extern void SetArchivePath(UInt16 nHandle, string sArchivePath);

    [DllImport("LORROLIOZipLib.dll", EntryPoint = "?Unzip@@YAHGAAH@Z", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
    public static extern Int32 Unzip(UInt16 nHandle, ref eUnzipError nErrorCode);    

    #endregion

    /// <summary>
    /// Numbering is implicit from UNZ_OK at 0, so UNZ_NOZIP is 9 and UNZ_UNKNOWNERROR is 20.
    /// </summary>
    public enum eUnzipError
    {
        UNZ_OK = 0,
        UNZ_WARN,
        UNZ_ERR, 
        UNZ_BADERR, 
        UNZ_MEM, 
        UNZ_MEM2, 
        UNZ_MEM3,
        UNZ_MEM4, 
        UNZ_MEM5, 
        UNZ_NOZIP, 
        UNZ_PARAM, 
        UNZ_FIND, 
        UNZ_DISK, 
        UNZ_EOF, 
        UNZ_UNSEP, 
        UNZ_BADPWD, 
        UNZ_DIR, 
        UNZ_CREATED_DIR, 
        UNZ_VOL_LABEL, 
        UNZ_EF_TRUNC,
        UNZ_UNKNOWNERROR
    };

}
