/*
 * Runs sample export sessions through XML2MSS and checks the binary journal byte by byte and the
 * data-input text line by line. It also checks record sizes, bar code conversion, the checksum
 * line, a lookup that loads again, and recovery of a half-finished run. Convert wraps a body in
 * the session element, processes it, writes both sequences into a temporary folder made for each
 * instance and returns the journal path. Journal offsets in the tests are running sums of fixed
 * record lengths, which RecordLayouts pins down.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Text;
using Xunit;

// The conversion reads \OSC\BIN\QUAROLIX2ExR2.xsd and looks codes up in OSCdb through the SQL
// Server stand-in with its sample rows (see README).
public class XML2MSSTests : IDisposable
{
    private const string Head = "<Session xmlns='http://www.retailschema.example/schema/quarolix2ex' OesiRelease='A' FileFormat='RetailiumClassic' FileRelease='2'>";
    /// <summary>
    /// Placeholder 0 sets both the receipt and transaction number, and placeholder 1 the status id.
    /// The cashier, terminal and store ids map to numbers during conversion, here 105 and 007/02.
    /// </summary>
    private const string Transaction = "<Transaction ReceiptNumber='r{0}' TransactionStatusId='{1}' IsPreviouslyExported='F' TransactionObjectTypeName='Sales' TransactionNumber='{0}' CashierEmployeeXID='EMP-105' BusinessDate='2026-12-13' TransactionEndDateTime='2026-12-13T14:35:10' Key_TerminalXID='TERM-0007-02' Key_StoreXID='STORE-0007' OriginalTransactionNumber='41'>";
    /// <summary>
    /// The placeholders are the return flag, unit amount and extended amount. SKU A1234 becomes bar
    /// code 2901000001234.
    /// </summary>
    private const string Sale = "<TransactionLineItem LineItemObjectTypeName='SalesLineItem' Key_LineItemNumber='1' ParentLineItemNumber='1' isItemVoid='F' IsOnApproval='F' isReturn='{0}' Qty='1' UnitAmt='{1}' ExtendedAmt='{2}'><SkuLineItem SKUNumber='A1234' TaxGroupXID='TAX-HIGH' TOGTreeXID='TOG-SHOES'/></TransactionLineItem>";
    private const string Tender = "<TransactionLineTender isVoided='F' ExternalTenderXID='{0}' TenderAmt='{1}'/>";
    private const string Total = "<TransactionTotal TransactionTotalTypeId='1' TransactionTotalAmt='{0}'/></Transaction>";

    private readonly string sDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    public XML2MSSTests()
    {
        Directory.CreateDirectory(sDir);
    }

    public void Dispose()
    {
        Directory.Delete(sDir, true);
    }

    /// <summary>Runs one export through XML2MSS and writes both sequences, as Program does.</summary>
    private string Convert(string sBody)
    {
        string sFile = Path.Combine(sDir, "QUAROLIX2ExR2_test.xml");
        File.WriteAllText(sFile, Head + sBody + "</Session>");
        JournaalSequence js = new JournaalSequence();
        DCInputSequence ds = new DCInputSequence();
        new XML2MSS(js, ds).Process(sFile);
        js.Write(sDir);
        ds.Write(sDir);
        // Processing renames the input to .prc, and recovery turns such files back into .xml.
        Assert.True(File.Exists(Path.ChangeExtension(sFile, ".prc")));
        return Path.Combine(sDir, "K9100702", "VRK0702.DC");
    }

    private static int Int(byte[] ab, int at)
    {
        return BitConverter.ToInt32(ab, at);
    }

    [Fact]
    public void ExportBecomesJournalAndDataInput()
    {
        string sJournal = Convert(string.Format(Transaction, 42, 1)
            + string.Format(Sale, "F", "10.00", "20.00") + string.Format(Sale, "T", "5.50", "-5.50")
            + string.Format(Tender, "TENDER-CASH", "20.00") + string.Format(Tender, "TENDER-CASH", "-5.50") + string.Format(Tender, "TENDER-DEBIT", "0.00")
            + string.Format(Total, "14.50")
            + "<Inventory StoreXID='STORE-0007'><InventoryBlock EntryDate='2026-12-13' OriginalBlockNr='17'><InventoryBlockSku AmtCounted='5' SkuNumberPrefered='A1234'/></InventoryBlock></Inventory>"
            + "<Shipment TargetStoreXID='STORE-0012' SourceStoreXID='STORE-0007' ShipmentDate='2026-12-13' InternalNr='4711'><ShipmentRow SkuNumber='1234567' IsTrackable='F' AmtShipped='3'/><ShipmentRow IsTrackable='F' SkuSerialXID='7654321' AmtShipped='1'/></Shipment>");

        // Header 21, sale 61, return 61, settlement 53, one non-cash tender 13, end 1.
        byte[] ab = File.ReadAllBytes(sJournal);
        Assert.Equal(21 + 61 + 61 + 53 + 13 + 1, ab.Length);
        // The record prefixes sit at the running sums 0, 21, 82, 143, 196 and 209.
        Assert.Equal("HVRTBX", Encoding.ASCII.GetString(new[] { ab[0], ab[21], ab[82], ab[143], ab[196], ab[209] }));
        // The transaction number and the employee number looked up from EMP-105 are 16-bit values
        // in the header.
        Assert.Equal(42, BitConverter.ToUInt16(ab, 1));
        Assert.Equal(105, BitConverter.ToUInt16(ab, 3));
        Assert.Equal("EUR", Encoding.ASCII.GetString(ab, 17, 3));
        Assert.Equal("2901000001234", Encoding.ASCII.GetString(ab, 22, 13));
        // Settlement amounts are whole hundredths: total 14.50, cash 20.00, and the -5.50 cash
        // tender carried with its sign flipped as 550.
        Assert.Equal(new[] { 1450, 2000, 550 }, new[] { Int(ab, 144), Int(ab, 148), Int(ab, 152) });

        // The data-input file goes to its own folder and uses CRLF line ends.
        string[] asLines = File.ReadAllText(Path.Combine(sDir, "K9100700", "DCINPUT.TXT")).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(4, asLines.Length);
        // The checksum line comes first, then the D line for the inventory block and one M line
        // per shipment row.
        Assert.StartsWith("C", asLines[0]);
        // Built from store 007, the entry date, bar code 2901000001234, the counted 5 and block
        // 17.
        Assert.Equal("D0071312262901000001234000500000017", asLines[1]);
        // The first row's SKU 1234567 becomes 2200001234567, followed by the count, target store
        // 012 and internal number 4711.
        Assert.Equal("M0071312262200001234567000301200004711", asLines[2]);
        // The second row has no SkuNumber, so its SkuSerialXID 7654321 is used.
        Assert.Equal("M0071312262200007654321000101200004711", asLines[3]);
    }

    [Fact]
    public void RefundCashFoldsIntoCashAndChange()
    {
        byte[] ab = File.ReadAllBytes(Convert(string.Format(Transaction, 60, 1) + string.Format(Sale, "T", "10.00", "-10.00")
            + string.Format(Tender, "TENDER-CASH", "-20.00") + string.Format(Tender, "TENDER-CASH", "10.00") + string.Format(Total, "-10.00")));
        // The settlement follows the header and one 61-byte line record.
        int t = 21 + 61;
        Assert.Equal((byte)'T', ab[t]);
        // These are the total -10.00, cash -20.00, and the +10.00 cash tender flipped to -10.00,
        // by the same rule that turned -5.50 into 550.
        Assert.Equal(new[] { -1000, -2000, -1000 }, new[] { Int(ab, t + 1), Int(ab, t + 5), Int(ab, t + 9) });
    }

    [Fact]
    public void VoidZeroesAndInvertNegates()
    {
        byte[] ab = File.ReadAllBytes(Convert(string.Format(Transaction, 43, 4) + string.Format(Sale, "F", "99.00", "99.00")
            + string.Format(Tender, "TENDER-DEBIT", "99.00") + string.Format(Total, "99.00")
            + string.Format(Transaction, 44, 6) + string.Format(Sale, "F", "99.00", "99.00")
            + string.Format(Tender, "TENDER-DEBIT", "99.00") + string.Format(Total, "99.00")));
        // Status 4 voids transaction 43 and status 6 inverts 44. The offsets are 21, 82 and 135.
        // The second line record comes after the 13-byte debit tender, the 1-byte end and its own
        // 21-byte header, at 170.
        int voided = 21, settlement = 21 + 61, tender = settlement + 53, inverted = tender + 13 + 1 + 21;
        // The voided line keeps its record but sets the low bit of byte 59.
        Assert.Equal(1, ab[voided + 59] & 1);
        // A voided transaction's total is zeroed, a fixed text is written at offset 31 of the
        // settlement, and the tender amount becomes zero.
        Assert.Equal(0, Int(ab, settlement + 1));
        Assert.Equal("Bon geannuleerd", Encoding.ASCII.GetString(ab, settlement + 31, 15));
        Assert.Equal(0, Int(ab, tender + 5));

        // The inverted sale turns into a return record, and its settlement total and tender amount
        // become -99.00.
        Assert.Equal((byte)'R', ab[inverted]);
        Assert.Equal(-9900, Int(ab, inverted + 61 + 1));
        // The text carries OriginalTransactionNumber 41 from the transaction element.
        Assert.Equal("Bon 0041 geannuleerd", Encoding.ASCII.GetString(ab, inverted + 61 + 31, 20));
        Assert.Equal(-9900, Int(ab, inverted + 61 + 53 + 5));
    }

    [Fact]
    public void PaidInOutWritesHeaderExpenseAndEndOnly()
    {
        // Setting the object type to PIOTrans with clerical type 1 makes a paid-in/out
        // transaction.
        byte[] ab = File.ReadAllBytes(Convert(string.Format(Transaction, 70, 1).Replace("'Sales'", "'PIOTrans' ClericalTransactionTypeId='1'")
            + "<TransactionLineItem LineItemObjectTypeName='PIOItem' Key_LineItemNumber='1' ParentLineItemNumber='1' isItemVoid='F' IsOnApproval='F' isReturn='F' Qty='1' UnitAmt='30.00' ExtendedAmt='30.00'><ClericalLineItem ClericalLineItemTypeId='1' TaxPaidAmt='0.00'/></TransactionLineItem>"
            + "<TransactionLineTender isVoided='F' ExternalTenderXID='TENDER-CASH' TenderAmt='30.00'><TransactionForeignTender ForeignCurrencyAmt='33.00'/></TransactionLineTender>"
            + string.Format(Total, "30.00")));
        // Only the 21-byte header, one 45-byte expense record and the end byte are written. The
        // cash tender, its foreign amount and the total add no settlement or tender records.
        Assert.Equal(21 + 45 + 1, ab.Length);
        Assert.Equal("HUX", Encoding.ASCII.GetString(new[] { ab[0], ab[21], ab[66] }));
    }

    [Fact]
    public void LookupThatFailedToLoadLoadsAgain()
    {
        FieldInfo fiConnection = typeof(XID2MSS).GetField("connectionString", BindingFlags.NonPublic | BindingFlags.Static);
        // Clearing the cached dictionary forces the next lookup to load it from the database.
        typeof(XID2MSS).GetField("dictEmployeeXID2MSS", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        ushort nVerk;
        // Loopback port 1 refuses the connection, so the load fails with SqlException.
        fiConnection.SetValue(null, "Data Source=127.0.0.1,1;Initial Catalog=OSCdb;Integrated Security=SSPI;Connect Timeout=2");
        try
        {
            Assert.Throws<SqlException>(() => XID2MSS.EmployeeXID2MSS("EMP-105", out nVerk));
        }
        finally
        {
            // The field goes back to null before the retry. Because the failed load cached
            // nothing, the next call loads again.
            fiConnection.SetValue(null, null);
        }
        // EMP-105 maps to 105 once the load succeeds.
        Assert.True(XID2MSS.EmployeeXID2MSS("EMP-105", out nVerk));
        Assert.Equal(105, nVerk);
    }

    [Fact]
    public void TransactionThatDoesNotAddUpStopsTheFile()
    {
        // The line items and total are 10.00 but the tenders only 9.00. The whole file fails with
        // a UserException that names store, terminal, number and the three sums.
        UserException e = Assert.Throws<UserException>(() => Convert(string.Format(Transaction, 50, 1) + string.Format(Sale, "F", "10.00", "10.00")
            + string.Format(Tender, "TENDER-CASH", "9.00") + string.Format(Total, "10.00")));
        Assert.Equal("Transaction 007/02 0050 doesn't add up (TLI:10.00/TT:10.00/TLT:9.00)", e.Message);
    }

    [Fact]
    public void BarCodeKinds()
    {
        // Each case lists the input, the expected PLU text, the kind byte and the in-store number.
        // A-prefixed codes and already-converted 29 codes give kind A with 1234. A bare
        // seven-digit number gains 220000 with a NUL kind. A 12-digit code gains a leading zero,
        // 13 digits stay as they are, and 14 digits are marked invalid.
        string[][] aCases =
        {
            new[] { "A1234", "2901000001234", "A", "1234" },
            new[] { "2901000001234", "2901000001234", "A", "1234" },
            new[] { "O12", "0012", "O", "12" },
            new[] { "1234567", "2200001234567", "\0", "1234567" },
            new[] { "012345678905", "0012345678905", "E", "0" },
            new[] { "8712345678906", "8712345678906", "E", "0" },
            new[] { "12345678901234", "<niet geldig>", "E", "0" },
        };
        foreach (string[] c in aCases)
        {
            byte[] plu = null;
            byte soort = 0;
            uint instore = 0;
            BarCode.PLU2MSS(c[0], ref plu, ref soort, ref instore);
            // Trailing NUL bytes are trimmed before comparing, so padding in the buffer does not
            // matter.
            Assert.Equal(c[1], Encoding.ASCII.GetString(plu).TrimEnd('\0'));
            Assert.Equal((byte)c[2][0], soort);
            Assert.Equal(uint.Parse(c[3]), instore);
        }
    }

    [Fact]
    public void RecordLayouts()
    {
        JournaalRecord jr = new JournaalRecord();
        jr.sIdent = "Serial 42";
        // A non-empty sIdent adds 33 bytes to the 61-byte record.
        Assert.Equal(61 + 33, Length(jr));
        jr.sIdent = "";
        jr.bIsOnApproval = true;
        // The prefix follows the flags: on approval gives Z, and on approval with return gives
        // lowercase z.
        Assert.Equal((byte)'Z', jr.nPrefix);
        jr.bIsReturn = true;
        Assert.Equal((byte)'z', jr.nPrefix);
        Assert.Equal(61, Length(jr));
        Assert.Equal(45, Length(new JournaalUitgave()));
        Assert.Equal(53, Length(new JournaalOntvangst()));
        Assert.Equal(13, Length(new JournaalBetaalmiddel()));
        Assert.Equal(1, Length(new JournaalEinde()));
    }

    private static int Length(JournaalMember jm)
    {
        // Each record's length is measured by writing it into a memory stream.
        MemoryStream ms = new MemoryStream();
        jm.Write(new BinaryWriter(ms));
        return (int)ms.Length;
    }

    [Fact]
    public void ChecksumEncodesTheSumOfTheStoreLines()
    {
        DCInputInventory dc = new DCInputInventory { nFil = 7, nAantal = 5, nBlokNr = 17, sPLU = "A1234" };
        uint? nSum = null;
        // Starting from null, UpdateChecksum sets the sum to the byte total of the record's ASCII
        // text, which the loop below recomputes.
        dc.UpdateChecksum(ref nSum);
        uint nExpected = 0;
        foreach (byte b in Encoding.ASCII.GetBytes(dc.ToString()))
        {
            nExpected += b;
        }
        Assert.Equal(nExpected, nSum);

        DCInputChecksum cs = new DCInputChecksum { nFil = 7, nChecksum = nSum.Value };
        MemoryStream ms = new MemoryStream();
        cs.Write(new BinaryWriter(ms));
        byte[] ab = ms.ToArray();
        // Byte 0 holds C, bytes 1 to 10 the digits, byte 11 the key, byte 12 the character 1, and
        // bytes 13 and 14 CR LF.
        Assert.Equal(new byte[] { (byte)'C', (byte)'1', 13, 10 }, new[] { ab[0], ab[12], ab[13], ab[14] });
        // Decoding: byte 11 holds the key; the digits stand in reverse, shifted with alternating signs.
        int nIndex = ab[11], nKey1 = nIndex / 10 + 1, nKey2 = nIndex % 10 + 5, nSign = -1;
        StringBuilder sb = new StringBuilder();
        for (int j = 0; j < 10; j++, nSign = -nSign)
        {
            // Adding 222 before the second modulo brings a negative remainder back into 0 to 221,
            // so each character lands between codes 32 and 253.
            sb.Append((char)((((ab[10 - j] - 32 - (j + 1) * nKey1 * nSign - nKey2) % 222) + 222) % 222 + 32));
        }
        // The ten decoded characters are the sum padded with zeros.
        Assert.Equal(nSum.Value.ToString("0000000000"), sb.ToString());
    }

    private static void Recover(string sExdc, string sMssdc)
    {
        Type t = typeof(Program);
        // sEXDC and sMSSDC are static folder paths on Program, pointed here at the temporary
        // folders.
        t.GetField("sEXDC", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, sExdc);
        t.GetField("sMSSDC", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, sMssdc);
        try
        {
            t.GetMethod("PreAndPostProcess", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        }
        catch (TargetInvocationException e)
        {
            // Rethrowing the inner exception lets Assert.Throws see the UserException instead of
            // the reflection wrapper.
            throw e.InnerException;
        }
    }

    private string[] Files(string sFolder)
    {
        string[] a = Array.ConvertAll(Directory.GetFileSystemEntries(sFolder), Path.GetFileName);
        // Ordinal sorting makes the order independent of both the file system and the culture.
        Array.Sort(a, StringComparer.Ordinal);
        return a;
    }

    [Fact]
    public void RecoveryPutsInputsBackOrCompletesTheRun()
    {
        string sExdc = Path.Combine(sDir, "OUT"), sMssdc = Path.Combine(sDir, "MSSDC");
        Directory.CreateDirectory(Path.Combine(sMssdc, "K9100702"));
        Directory.CreateDirectory(sExdc);
        // Leftover .prc inputs, a terminal folder with its .old file and a .wrk file for another
        // terminal stand for an interrupted run.
        foreach (string s in new[] { "OUT/QUAROLIX2ExR2_1.prc", "OUT/MSExport.20261213150000.007.prc", "MSSDC/K9100702.old", "MSSDC/K9100700.wrk" })
        {
            File.WriteAllText(Path.Combine(sDir, s), s);
        }
        Recover(sExdc, sMssdc);
        // The .prc inputs get their .txt and .xml names back.
        Assert.Equal(new[] { "MSExport.20261213150000.007.txt", "QUAROLIX2ExR2_1.xml" }, Files(sExdc));
        // Only K9100702.zip remains; the folder, the .old file and the .wrk file are gone.
        Assert.Equal(new[] { "K9100702.zip" }, Files(sMssdc));

        foreach (string s in new[] { "OUT/QUAROLIX2ExR2_1.prc", "MSSDC/K9100700.old", "MSSDC/K9100700.new" })
        {
            File.WriteAllText(Path.Combine(sDir, s), s);
        }
        File.Move(Path.Combine(sMssdc, "K9100702.zip"), Path.Combine(sMssdc, "K9100702.old"));
        // K9100702 has an .old but no .new file, so recovery refuses with a UserException.
        Assert.Throws<UserException>(() => Recover(sExdc, sMssdc));

        File.WriteAllText(Path.Combine(sMssdc, "K9100702.new"), "new");
        // Once the .new file exists, recovery completes the run.
        Recover(sExdc, sMssdc);
        Assert.Equal(new[] { "MSExport.20261213150000.007.txt", "QUAROLIX2ExR2_1.xml" }, Files(sExdc));
        Assert.Equal(new[] { "K9100700.zip", "K9100702.zip" }, Files(sMssdc));
        // The .new file, not the .old one, became the zip.
        Assert.Equal("new", File.ReadAllText(Path.Combine(sMssdc, "K9100702.zip")));
    }
}
