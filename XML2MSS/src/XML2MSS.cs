/*
 * Converts one schema-validated XML file into journal entries and into inventory and transfer
 * input records. Process reads the file node by node, keeping a stack of open element names and,
 * for each nesting depth, the attributes of the open element there. After each start tag it calls
 * ProcessTag, which switches on the backslash-joined element path and reads attributes of the
 * current element and its ancestors. Each Transaction element and its children fill one pending
 * JournaalTransactie; PostProcessTags corrects it for voids and inversions, appends it to the
 * JournaalSequence and checks its balance, and runs when the next Transaction starts and once
 * after the whole file. Inventory, receipt and shipment rows go straight to the DCInputSequence,
 * and a file read to the end without an exception is renamed to the .prc extension.
 */
#pragma warning disable 1591
#pragma warning disable 1570
#pragma warning disable 1573
#pragma warning disable 1574

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Schema;

/// <summary>
/// One instance carries parsing state between calls: after a complete Process the element stack is
/// empty and no transaction is pending, but an exception leaves both as they were when it was
/// raised.
/// </summary>
class XML2MSS
{
    /// <summary>
    /// Names of the open elements, innermost on top; its Count is the current depth and is used to
    /// index the attribute slots.
    /// </summary>
    private Stack<string> m_stackElement = new Stack<string>(4);
    /// <summary>
    /// Cached result of sElementPath; null means stale, and PushElement and PopElement reset it so
    /// the next read rebuilds it from the stack.
    /// </summary>
    private string m_sElementPath;
    /// <summary>
    /// One attribute dictionary per nesting depth: slot Count-1 holds the current element's
    /// attributes, Count-2 its parent's and Count-3 its grandparent's. A new start tag replaces
    /// only its own slot, so ancestors stay readable while their children are processed. With four
    /// slots the deepest path handled is four elements; a fifth level would index past the array
    /// when Process stores its attributes.
    /// </summary>
    private Dictionary<string, object>[] m_dictAttributes = new Dictionary<string, object>[4];
    /// <summary>
    /// Transaction being built from a Transaction element and its children; null before the first
    /// Transaction and again after PostProcessTags has emitted it.
    /// </summary>
    private JournaalTransactie m_jt;
    /// <summary>
    /// Receives each finished transaction as header, lines, settlement, tenders and end marker, in
    /// that order.
    /// </summary>
    private JournaalSequence m_js;
    /// <summary>
    /// Receives inventory counts and receipt and shipment transfer records, which ProcessTag
    /// appends directly.
    /// </summary>
    private DCInputSequence m_ds;

    /// <summary>
    /// Both outputs are required: a null argument raises ArgumentNullException, and js is checked
    /// first.
    /// </summary>
    public XML2MSS(JournaalSequence js, DCInputSequence ds)
    {
        if (js == null)
        {
            throw new ArgumentNullException();
        }
        m_js = js;

        if (ds == null)
        {
            throw new ArgumentNullException();
        }
        m_ds = ds;
    }

    /// <summary>
    /// Opens one nesting level; a null name is refused with ArgumentNullException before the stack
    /// changes.
    /// </summary>
    public void PushElement(string sElement)
    {
        if (sElement == null)
        {
            throw new ArgumentNullException();
        }

        // Resetting the cache keeps sElementPath in step with the stack.
        m_sElementPath = null;
        m_stackElement.Push(sElement);
    }

    /// <summary>
    /// Closes the innermost level and returns its name; with no open element Stack.Pop throws
    /// InvalidOperationException.
    /// </summary>
    public string PopElement()
    {
        m_sElementPath = null;
        return m_stackElement.Pop();
    }

    /// <summary>
    /// Builds the path root-first by prepending each name while the stack is enumerated from top to
    /// bottom. After pushing Session and then Transaction, enumeration yields Transaction and then
    /// Session, giving \Transaction and then \Session\Transaction. The result is cached until the
    /// next push or pop, and with nothing open it is the empty string.
    /// </summary>
    public string sElementPath
    {
        get
        {
            if (m_sElementPath == null)
            {
                m_sElementPath = string.Empty;
                foreach(string sElement in m_stackElement)
                {
                    m_sElementPath = @"\" + sElement + m_sElementPath;
                }
            }

            return m_sElementPath;
        }
    }

    /// <summary>
    /// Two spaces per open level, because the left shift by one doubles the depth: three open
    /// elements give six spaces.
    /// </summary>
    public string sIndent
    {
        get
        {
            return new string(' ', m_stackElement.Count << 1);
        }
    }

    /// <summary>
    /// Finishes the pending transaction, if there is one, and appends it to the journal sequence.
    /// The steps run in a fixed order: event replacement, empty-receipt placeholder, folding cash
    /// into the settlement, voiding, inversion, then emission with a balance check.
    /// Program.sCurrentReceipt is cleared on every call, and when m_jt is null nothing else
    /// happens.
    /// </summary>
    public void PostProcessTags()
    {
        if (m_jt != null)
        {
            // For terminal and session open or close events, every line and tender gathered from
            // the XML is dropped and replaced by one receipt line with a fixed description and the
            // header's sales employee. Sales and any unlisted type keep their lines.
            switch (m_jt.sTransactionObjectTypeName)
            {
            case "TerminalOpen":
                m_jt.jr.Clear();
                m_jt.jo.Clear();
                m_jt.ju.Clear();
                // Because jb is cleared as well, the tender loop below has nothing to fold for
                // these events.
                m_jt.jb.Clear();
                m_jt.jo.Add(new JournaalOntvangst());
                m_jt.jo[m_jt.jo.Count - 1].sOms = "Kassa openen";
                m_jt.jo[m_jt.jo.Count - 1].nVerk = m_jt.jh.nVerk;
                break;
            case "SessionStart":
                m_jt.jr.Clear();
                m_jt.jo.Clear();
                m_jt.ju.Clear();
                m_jt.jb.Clear();
                m_jt.jo.Add(new JournaalOntvangst());
                m_jt.jo[m_jt.jo.Count - 1].sOms = "Sessie openen";
                m_jt.jo[m_jt.jo.Count - 1].nVerk = m_jt.jh.nVerk;
                break;
            case "SessionEnd":
                m_jt.jr.Clear();
                m_jt.jo.Clear();
                m_jt.ju.Clear();
                m_jt.jb.Clear();
                m_jt.jo.Add(new JournaalOntvangst());
                m_jt.jo[m_jt.jo.Count - 1].sOms = "Sessie afsluiten";
                m_jt.jo[m_jt.jo.Count - 1].nVerk = m_jt.jh.nVerk;
                break;
            case "TerminalClose":
                m_jt.jr.Clear();
                m_jt.jo.Clear();
                m_jt.ju.Clear();
                m_jt.jb.Clear();
                m_jt.jo.Add(new JournaalOntvangst());
                m_jt.jo[m_jt.jo.Count - 1].sOms = "Kassa afsluiten";
                m_jt.jo[m_jt.jo.Count - 1].nVerk = m_jt.jh.nVerk;
                break;
            case "Sales":
                break;
            }

            // A transaction with no sale record, receipt line or paid-in/out entry still gets one
            // placeholder receipt line. Tenders alone do not prevent this.
            if (m_jt.jr.Count == 0 && m_jt.jo.Count == 0 && m_jt.ju.Count == 0)
            {
                m_jt.jo.Add(new JournaalOntvangst());
                m_jt.jo[m_jt.jo.Count - 1].sOms = "Lege bon";
                m_jt.jo[m_jt.jo.Count - 1].nVerk = m_jt.jh.nVerk;
            }

            // Folds tenders into the settlement totals. Cash is split between dContant and dWissel
            // by its own sign and the sign of dTotaal, which TransactionTotal set earlier.
            // Example: dTotaal 8.00 with cash tenders 10.00 and -2.00 gives dContant 10.00 and
            // dWissel 2.00.
            foreach (JournaalBetaalmiddel jb in m_jt.jb)
            {
                switch (jb.nType)
                {
                case 0: // Cash
                    if (jb.dBetaald > 0)
                    {
                        // On a negative total the roles swap: positive cash is subtracted from
                        // dWissel and negative cash is added to dContant. Example: dTotaal -5.00
                        // with a cash tender of -5.00 gives dContant -5.00.
                        if (m_jt.ja.dTotaal < 0)
                        {
                            m_jt.ja.dWissel -= jb.dBetaald;
                        }
                        else
                        {
                            m_jt.ja.dContant += jb.dBetaald;
                        }
                    }
                    else
                    {
                        if (m_jt.ja.dTotaal < 0)
                        {
                            m_jt.ja.dContant += jb.dBetaald;
                        }
                        else
                        {
                            m_jt.ja.dWissel -= jb.dBetaald;
                        }
                    }
                    break;
                // Gift-card tenders only feed dRBedrag and dFBedrag; the emission below does not
                // write them as separate tender entries.
                case 7: // Read-Gift-Card
                    m_jt.ja.dRBedrag += jb.dBetaald;
                    break;
                case 8: // Buy-Gift-Card
                    m_jt.ja.dFBedrag += jb.dBetaald;
                    break;
                // These types leave the settlement alone here; the emission below writes each one
                // and adds it to the tender sum.
                case 1: // Debit
                case 2: // Credit
                case 3: // Gift Cheque
                case 4: // Collectors Card
                case 5: // Check
                case 6: // Trade
                case 9: // Korting op Betalingsniveau
                    break;
                default:
                    // Any other tender type raises an exception that leaves Process, so this
                    // transaction is not emitted and the rest of the file is not read.
                    throw new UserException(string.Format("JournaalAfrekening.nType {0} not supported", jb.nType));
                }
            }

            // Voided transactions keep their entries but carry no value. Records are flagged void
            // so the line sum skips them, and every amount in receipt lines, paid-in/out entries,
            // settlement and tenders is zeroed, including what the cash loop has just accumulated.
            if (m_jt.bVoid)
            {
                foreach (JournaalRecord jr in m_jt.jr)
                {
                    jr.bIsItemVoid = true;
                }
                foreach (JournaalOntvangst jo in m_jt.jo)
                {
                    jo.bIsItemVoid = true;
                    jo.dBedrag = 0;
                }
                foreach (JournaalUitgave ju in m_jt.ju)
                {
                    ju.dBedrag = 0;
                    ju.dBTW = 0;
                }
                m_jt.ja.dContant = 0;
                m_jt.ja.dFBedrag = 0;
                m_jt.ja.dRBedrag = 0;
                m_jt.ja.dTotaal = 0;
                m_jt.ja.dWissel = 0;
                m_jt.ja.nSpaar = 0;
                foreach (JournaalBetaalmiddel jb in m_jt.jb)
                {
                    jb.dBetaald = 0;
                    jb.dValuta = 0;
                }
            }

            // Inversion reverses each list and negates its Identity values, which keeps ascending
            // order: 1, 2, 3 become -3, -2, -1. Sale records keep their dVrk, but flipping
            // bIsReturn makes it count with the opposite sign in the line sum. Receipt lines,
            // paid-in/out entries, settlement and tenders have their amounts negated directly.
            if (m_jt.bInvert)
            {
                m_jt.jr.Reverse();
                foreach (JournaalRecord jr in m_jt.jr)
                {
                    jr.bIsReturn = !jr.bIsReturn;
                    jr.Identity = -jr.Identity;
                }
                m_jt.jo.Reverse();
                foreach(JournaalOntvangst jo in m_jt.jo)
                {
                    jo.dBedrag = -jo.dBedrag;
                    jo.Identity = -jo.Identity;
                }
                m_jt.ju.Reverse();
                foreach(JournaalUitgave ju in m_jt.ju)
                {
                    ju.dBedrag = -ju.dBedrag;
                    ju.dBTW = -ju.dBTW;
                    ju.Identity = -ju.Identity;
                }
                m_jt.ja.dContant = -m_jt.ja.dContant;
                m_jt.ja.dWissel = -m_jt.ja.dWissel;
                m_jt.ja.dFBedrag = -m_jt.ja.dFBedrag;
                m_jt.ja.dRBedrag = -m_jt.ja.dRBedrag;
                m_jt.ja.dTotaal = -m_jt.ja.dTotaal;
                m_jt.jb.Reverse();
                foreach(JournaalBetaalmiddel jb in m_jt.jb)
                {
                    jb.dBetaald = -jb.dBetaald;
                    jb.dValuta = -jb.dValuta;
                    jb.Identity = -jb.Identity;
                }
            }

            // Ignored transactions are dropped without output, but m_jt is still cleared below.
            if (!m_jt.bIgnore)
            {
                // A transaction with paid-in/out entries is written as header, those entries and
                // an end marker only. Its sale records, receipt lines, settlement and tenders are
                // not written, and no balance check is made.
                if (m_jt.ju.Count > 0)
                {
                    m_js.Add(m_jt.jh);
                    foreach (JournaalUitgave ju in m_jt.ju)
                    {
                        m_js.Add(ju);
                    }
                    m_js.Add(new JournaalEinde());
                }
                else
                {
                    // dBedrag sums the counted line amounts and dTotaal sums the settlement and
                    // the non-cash tenders; both are compared with the transaction total below.
                    decimal dBedrag = 0;
                    decimal dTotaal = 0;

                    m_js.Add(m_jt.jh);
                    List<JournaalRecord>.Enumerator enumJr = m_jt.jr.GetEnumerator();
                    List<JournaalOntvangst>.Enumerator enumJo = m_jt.jo.GetEnumerator();

                    bool bJrRemaining = enumJr.MoveNext();
                    bool bJoRemaining = enumJo.MoveNext();

                    while (bJrRemaining || bJoRemaining)
                    {
                        if (bJrRemaining && bJoRemaining)
                        {
                            if (enumJr.Current.Identity < enumJo.Current.Identity)
                            {
                                // Void and on-approval records are still written but are not
                                // counted. A return subtracts dVrk, and a return stores the
                                // negated ExtendedAmt, so an ExtendedAmt of -10.00 gives dVrk
                                // 10.00 and a contribution of -10.00.
                                if (!enumJr.Current.bIsItemVoid && !enumJr.Current.bIsOnApproval)
                                {
                                    if (enumJr.Current.bIsReturn)
                                    {
                                        dBedrag -= enumJr.Current.dVrk;
                                    }
                                    else
                                    {
                                        dBedrag += enumJr.Current.dVrk;
                                    }
                                }
                                m_js.Add(enumJr.Current);
                                bJrRemaining = enumJr.MoveNext();
                            }
                            else
                            {
                                if (!enumJo.Current.bIsItemVoid)
                                {
                                    dBedrag += enumJo.Current.dBedrag;
                                }
                                m_js.Add(enumJo.Current);
                                bJoRemaining = enumJo.MoveNext();
                            }
                        }
                        else if (bJrRemaining)
                        {
                            // Once the receipt lines run out, the remaining records are taken
                            // under the same counting rule.
                            if (!enumJr.Current.bIsItemVoid && !enumJr.Current.bIsOnApproval)
                            {
                                if (enumJr.Current.bIsReturn)
                                {
                                    dBedrag -= enumJr.Current.dVrk;
                                }
                                else
                                {
                                    dBedrag += enumJr.Current.dVrk;
                                }
                            }
                            m_js.Add(enumJr.Current);
                            bJrRemaining = enumJr.MoveNext();
                        }
                        else if (bJoRemaining)
                        {
                            // Remaining receipt lines after the records run out; voided ones are
                            // written but not counted.
                            if (!enumJo.Current.bIsItemVoid)
                            {
                                dBedrag += enumJo.Current.dBedrag;
                            }
                            m_js.Add(enumJo.Current);
                            bJoRemaining = enumJo.MoveNext();
                        }

                    }
                    
                    // Tender side of the balance: dContant minus dWissel plus both gift-card sums.
                    // With the earlier cash example, 10.00 - 2.00 gives 8.00.
                    dTotaal += m_jt.ja.dContant;
                    dTotaal -= m_jt.ja.dWissel;
                    dTotaal += m_jt.ja.dFBedrag;
                    dTotaal += m_jt.ja.dRBedrag;
                    // The settlement entry comes after all lines and before the individual
                    // tenders.
                    m_js.Add(m_jt.ja);

                    // Only non-cash tender types are written as entries and added to the tender
                    // sum. Cash is already in the settlement, and types 7 and 8 match neither case
                    // here, so only the gift-card sums above count them.
                    foreach (JournaalBetaalmiddel jb in m_jt.jb)
                    {
                        switch (jb.nType)
                        {
                        case 0: // Cash
                            break;
                        case 1: // Debit
                        case 2: // Credit
                        case 3: // Gift Cheque
                        case 4: // Collectors Card
                        case 5: // Check
                        case 6: // Trade
                        case 9: // Korting op Betalingsniveau
                            dTotaal += jb.dBetaald;
                            m_js.Add(jb);
                            break;
                        }
                    }
                    
                    // End marker closing this transaction's entries.
                    m_js.Add(new JournaalEinde());

                    // The check runs after the entries have been appended, so a failing
                    // transaction is already in the sequence when the exception is raised.
                    // PIOTrans and any unlisted type are not checked.
                    switch (m_jt.sTransactionObjectTypeName)
                    {
                    case "PIOTrans":
                        break;
                    case "TerminalOpen":
                    case "SessionStart":
                    case "AdvancedDeposit":
                    case "NoSaleTrans":
                    case "Sales":
                    case "TenderExchange":
                    case "SessionEnd":
                    case "TerminalClose":
                        // The tolerance is 0.02. For example, a total of 10.00 with line items
                        // summing to 9.98 passes, while 9.97 throws.
                        decimal tolerance = 2M / 100M;
                        // The line sum and the tender sum must each lie within the tolerance of
                        // the transaction total. The message shows store, terminal and receipt
                        // number, then the line sum, the total and the tender sum.
                        if (Math.Abs(m_jt.ja.dTotaal - dBedrag) > tolerance
                        || Math.Abs(m_jt.ja.dTotaal - dTotaal) > tolerance)
                        {
                            throw new UserException(string.Format(
                                    "Transaction {0,3:000}/{1,2:00} {2,4:0000} doesn't add up (TLI:{3,4:F2}/TT:{4,4:F2}/TLT:{5,4:F2})"
                                    , m_jt.jh.nFil, m_jt.jh.nKassa, m_jt.jh.nBon
                                    , dBedrag, m_jt.ja.dTotaal, dTotaal));
                        }
                        break;
                    }
                }
            }

            // With m_jt cleared, a second call only resets the receipt name.
            m_jt = null;
        }

        // Reset even when nothing was pending. ProcessTag sets the next receipt number only after
        // calling this method, so that order must be kept.
        Program.sCurrentReceipt = string.Empty;
    }

    /// <summary>
    /// Handles one start tag whose attributes are already in the top slot of m_dictAttributes,
    /// choosing the work by the full element path. Transaction starts a new pending transaction,
    /// and deeper elements add to or adjust the newest sale record, receipt line, tender or
    /// paid-in/out entry, so the result depends on document order. A missing required attribute
    /// raises UserException naming the path and the attribute, and unknown paths are only traced.
    /// </summary>
    public void ProcessTag()
    {
        // Template for missing-attribute errors; filled with TenderAmt under a tender element it
        // reads \Session\Transaction\TransactionLineTender\TenderAmt does not exist.
        string format = sElementPath + @"\{0} does not exist";
        // Matches a leading bracketed tag followed by a colon and optional spaces, such as "[X] :
        // " at the start of "[X] : text", so NoSale descriptions can drop it.
        Regex reLineItemDesc = new Regex(@"^\[[^]]*\]\s*:\s*", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        switch (sElementPath)
        {
        // The Session root must carry three format attributes with exact expected values; a
        // missing attribute or any other value stops processing.
        case @"\Session":
            object oOesiRelease;
            if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("OesiRelease", out oOesiRelease))
            {
                if (!Convert.ToString(oOesiRelease, CultureInfo.InvariantCulture).Equals("A"))
                {
                    throw new UserException(string.Format(
                        "OesiRelease=='{0}', but 'A' was expected",
                        oOesiRelease.ToString()));
                }
            }
            else
            {
                throw new UserException(string.Format(format, "OesiRelease"));
            }
            object oFileFormat;
            if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("FileFormat", out oFileFormat))
            {
                if (!Convert.ToString(oFileFormat, CultureInfo.InvariantCulture).Equals("RetailiumClassic"))
                {
                    throw new UserException(string.Format(
                        "FileFormat=='{0}', but 'RetailiumClassic' was expected",
                        oFileFormat.ToString()));
                }
            }
            else
            {
                throw new UserException(string.Format(format, "FileFormat"));
            }
            object oFileRelease;
            if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("FileRelease", out oFileRelease))
            {
                if (!Convert.ToString(oFileRelease, CultureInfo.InvariantCulture).Equals("2"))
                {
                    throw new UserException(string.Format(
                        "FileRelease=='{0}', but '2' was expected",
                        oFileRelease.ToString()));
                }
            }
            else
            {
                throw new UserException(string.Format(format, "FileRelease"));
            }
            break;
        case @"\Session\AccountabilitySession":
            break;
        // A new Transaction first flushes the previous one, so each transaction is emitted when
        // the next one begins; Process emits the last one after its loop.
        case @"\Session\Transaction":
            PostProcessTags();
            m_jt = new JournaalTransactie();
            object oReceiptNumber;
            // ReceiptNumber is optional and only sets the program-wide current receipt name, after
            // PostProcessTags has cleared the previous one.
            if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("ReceiptNumber", out oReceiptNumber))
            {
                Program.sCurrentReceipt = Convert.ToString(oReceiptNumber, CultureInfo.InvariantCulture);
            }

            object oTransactionStatusId;
            if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("TransactionStatusId", out oTransactionStatusId))
            {
                // The status decides the treatment: 2 is ignored, 3, 4 and 8 are voided, 6 is
                // inverted, 1 and 5 pass unchanged, and 0, 7 and any other value throw.
                // Convert.ToInt32 also throws on non-numeric text.
                m_jt.nTransactionStatusId = Convert.ToInt32(oTransactionStatusId, NumberFormatInfo.InvariantInfo);
                switch (m_jt.nTransactionStatusId)
                {
                case 0: // InComplete
                    m_jt.bIgnore = true;
                    // The exception leaves ProcessTag, so the partly built transaction stays in
                    // m_jt with bIgnore set.
                    throw new UserException("TransactionStatusId 0 (InComplete) not supported");
                case 1: // Finalized
                    break;
                case 2: // Paused
                    m_jt.bIgnore = true;
                    break;
                case 3: // Suspended
                    m_jt.bVoid = true;
                    break;
                case 4: // Cancelled
                    m_jt.bVoid = true;
                    break;
                case 5: // Pending
                    break;
                case 6: // Invert
                    m_jt.bInvert = true;
                    break;
                case 7: // Recovered
                    m_jt.bIgnore = true;
                    throw new UserException("TransactionStatusId 7 (Recovered) not supported");
                case 8: // Wacht
                    m_jt.bVoid = true;
                    break;
                default: // Unknown
                    m_jt.bIgnore = true;
                    throw new UserException(string.Format("TransactionStatusId {0} (Unknown) not supported" , m_jt.nTransactionStatusId));
                }

                object oIsPreviouslyExported;
                if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("IsPreviouslyExported", out oIsPreviouslyExported))
                {
                    // Truth test used in several places: the upper-cased text counts as true if it
                    // contains 1, T or Y anywhere, so "true", "Yes" and "1" are true while "false"
                    // and "0" are not. An already exported transaction is ignored unless its
                    // status is 3 or 8.
                    if (Convert.ToString(oIsPreviouslyExported, CultureInfo.InvariantCulture).ToUpperInvariant().IndexOfAny(new char[] { '1', 'T', 'Y' }) >= 0)
                    {
                        switch (m_jt.nTransactionStatusId)
                        {
                        case 3: // Suspended
                        case 8: // Wacht
                             break;
                        default:
                            m_jt.bIgnore = true;
                            break;
                        }
                    }
                }
                else
                {
                    // Unlike ReceiptNumber, IsPreviouslyExported is mandatory whenever
                    // TransactionStatusId is present.
                    throw new UserException(string.Format(format, "IsPreviouslyExported"));
                }

                object oTransactionObjectTypeName;
                if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("TransactionObjectTypeName", out oTransactionObjectTypeName))
                {
                    // The type name later drives the event replacement and balance check in
                    // PostProcessTags and several child cases here.
                    m_jt.sTransactionObjectTypeName = Convert.ToString(oTransactionObjectTypeName, CultureInfo.InvariantCulture);
                }
                else
                {
                    throw new UserException(string.Format(format , "TransactionObjectTypeName"));
                }

                // + TransactionNumber
                object oTransactionNumber;
                if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("TransactionNumber", out oTransactionNumber))
                {
                    // Convert.ToUInt16 throws OverflowException for values above 65535 or below
                    // zero, which ends processing.
                    m_jt.jh.nBon = Convert.ToUInt16(oTransactionNumber, NumberFormatInfo.InvariantInfo);
                }
                else 
                {
                    throw new UserException(string.Format(format, "TransactionNumber"));
                }
                // + CashierEmployeeXID
                object oCashierEmployeeXID;
                ushort nEmployeeXID;
                // A missing or unmappable cashier sets the header's sales employee to 999. Receipt
                // lines and records that have no employee of their own copy this value.
                if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("CashierEmployeeXID", out oCashierEmployeeXID)
                && XID2MSS.EmployeeXID2MSS(Convert.ToString(oCashierEmployeeXID, CultureInfo.InvariantCulture), out nEmployeeXID))
                {
                    m_jt.jh.nVerk = nEmployeeXID;
                }
                else
                {
                    m_jt.jh.nVerk = 999;
                }
                // + ClientNumber
                object oClientNumber;
                // ClientNumber is optional; when it is absent nKlant keeps the value the new
                // transaction started with.
                if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("ClientNumber", out oClientNumber))
                {
                    string sClientNumber = oClientNumber.ToString();
                    // For a 13-character number with that six-digit prefix, characters 7 to 12
                    // become the client number, so the 13th is dropped: 2002081234565 gives
                    // 123456. Any other value must convert whole to UInt32.
                    if (13 == sClientNumber.Length && "200208" == sClientNumber.Substring(0,6))
                    {
                        // EAN-13 client cards: cutting off the first 6 digits so they appear as Client ID`s.
                        m_jt.jh.nKlant = Convert.ToUInt32(sClientNumber.Substring(6,6), NumberFormatInfo.InvariantInfo);
                    }
                    else
                    {
                        m_jt.jh.nKlant = Convert.ToUInt32(oClientNumber, NumberFormatInfo.InvariantInfo);
                    }
                }
                // + BusinessDate
                object oBusinessDate;
                if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("BusinessDate", out oBusinessDate))
                {
                    // Business date and end time are converted with invariant culture, and each is
                    // mandatory.
                    m_jt.jh.dtDatum = Convert.ToDateTime(oBusinessDate, DateTimeFormatInfo.InvariantInfo);
                }
                else
                {
                    throw new UserException(string.Format(format, "BusinessDate"));
                }
                // + TransactionEndDateTime
                object oTransactionEndDateTime;
                if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("TransactionEndDateTime", out oTransactionEndDateTime))
                {
                    m_jt.jh.dtTijd = Convert.ToDateTime(oTransactionEndDateTime, DateTimeFormatInfo.InvariantInfo);
                }
                else
                {
                    throw new UserException(string.Format(format, "TransactionEndDateTime"));
                }
                // + Key_TerminalXID
                object oKey_TerminalXID;
                byte nTerminalXID;
                // Terminal and store XIDs must both be present and map to a byte, otherwise the
                // transaction is rejected.
                if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("Key_TerminalXID", out oKey_TerminalXID)
                && XID2MSS.TerminalXID2MSS(Convert.ToString(oKey_TerminalXID, CultureInfo.InvariantCulture), out nTerminalXID))
                {
                    m_jt.jh.nKassa = nTerminalXID;
                }
                else
                {
                    throw new UserException(string.Format(format, "Key_TerminalXID"));
                }
                // + Key_StoreXID
                object oKey_StoreXID;
                byte nStoreXID;
                if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("Key_StoreXID", out oKey_StoreXID)
                    && XID2MSS.StoreXID2MSS(Convert.ToString(oKey_StoreXID, CultureInfo.InvariantCulture), out nStoreXID))
                {
                    m_jt.jh.nFil = nStoreXID;
                }
                else
                {
                    throw new UserException(string.Format(format, "Key_StoreXID"));
                }

                // Cashier

                if (m_jt.sTransactionObjectTypeName.Equals("TerminalOpen", StringComparison.InvariantCulture))
                {
                    // At TerminalOpen the header and settlement cashier is the transaction's own
                    // sales employee.
                    m_jt.jh.nKassier = m_jt.jh.nVerk;
                    m_jt.ja.nKassier = m_jt.jh.nVerk;
                }
                else
                {
                    // Other transactions use the accountability session's employee when it maps,
                    // and otherwise the sales employee.
                    object oAccountabilitySessionEmployeeXID;
                    if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("AccountabilitySessionEmployeeXID", out oAccountabilitySessionEmployeeXID)
                        && XID2MSS.EmployeeXID2MSS(Convert.ToString(oAccountabilitySessionEmployeeXID, CultureInfo.InvariantCulture), out nEmployeeXID))
                    {
                        m_jt.jh.nKassier = nEmployeeXID;
                        m_jt.ja.nKassier = nEmployeeXID;
                    }
                    else
                    {
                        m_jt.jh.nKassier = m_jt.jh.nVerk;
                        m_jt.ja.nKassier = m_jt.jh.nVerk;
                    }
                }

                // + Culture
                object oCulture;
                string sIso4217;
                // The currency code comes from the same Key_StoreXID through a separate mapping,
                // so a store that maps to a number but not to a currency is still rejected.
                if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("Key_StoreXID", out oCulture)
                    && XID2MSS.StoreXID2ISO4217(Convert.ToString(oCulture, CultureInfo.InvariantCulture), out sIso4217))
                {
                    m_jt.jh.sInstVal = sIso4217;
                }
                else
                {
                    throw new UserException(string.Format(format, "Key_StoreXID"));
                }

                if (m_jt.nTransactionStatusId == 6)
                {
                    object oOriginalTransactionNumber;
                    if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("OriginalTransactionNumber", out oOriginalTransactionNumber))
                    {
                        // Inverted transactions must name the original receipt. "000#" pads to at
                        // least three digits, so 5 becomes 005 and 1234 stays 1234.
                        m_jt.ja.sOpm = "Bon " + Convert.ToUInt16(oOriginalTransactionNumber, NumberFormatInfo.InvariantInfo).ToString("000#") + " geannuleerd";
                    }
                    else
                    {
                        throw new UserException(string.Format(format, "OriginalTransactionNumber"));
                    }
                }

                // These notes are set before any CommentLineItem child is seen, and comment lines
                // fill ja.sOpm only while it is empty, so these notes are kept.
                if (m_jt.nTransactionStatusId == 3 || m_jt.nTransactionStatusId == 8)
                {
                    m_jt.ja.sOpm = "Bon in de wacht";
                }

                if (m_jt.nTransactionStatusId == 4)
                {
                    m_jt.ja.sOpm = "Bon geannuleerd";
                }

            }
            else
            {
                // TransactionStatusId is mandatory; without it none of the header attributes above
                // are read.
                throw new UserException(string.Format(format, "TransactionStatusId"));
            }
            break;
        case @"\Session\Transaction\AccTransTenderTotal":
            // Only advance-deposit transactions use this element; it creates a paired receipt line
            // and tender for the deposited amount.
            if (m_jt.sTransactionObjectTypeName.Equals("AdvancedDeposit", StringComparison.InvariantCulture))
            {
                m_jt.jo.Add(new JournaalOntvangst());
                m_jt.jo[m_jt.jo.Count - 1].sOms = "AdvancedDeposit";
                m_jt.jo[m_jt.jo.Count - 1].nVerk = m_jt.jh.nVerk;
                m_jt.jb.Add(new JournaalBetaalmiddel());
                object oAmt;
                if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("Amt", out oAmt))
                {
                    // The amount is negated, so Amt 50.00 becomes -50.00 and gets the label
                    // "Afstorting", while Amt -50.00 becomes 50.00 and gets "Bijstorting". Zero
                    // takes the first label.
                    decimal dBedrag = -Convert.ToDecimal(oAmt, NumberFormatInfo.InvariantInfo);
                    m_jt.jb[m_jt.jb.Count - 1].dBetaald = dBedrag;
                    m_jt.jo[m_jt.jo.Count - 1].dBedrag = dBedrag;
                    m_jt.ja.dTotaal += dBedrag;
                    if (dBedrag <= 0)
                    {
                        m_jt.jo[m_jt.jo.Count - 1].sOms = "Afstorting";
                    }
                    else
                    {
                        m_jt.jo[m_jt.jo.Count - 1].sOms = "Bijstorting";
                    }
                }
                else
                {
                    throw new UserException(string.Format(format, "Amt"));
                }

                object oExternalTenderXID;
                if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("ExternalTenderXID", out oExternalTenderXID))
                {
                    string sTenderXID = Convert.ToString(oExternalTenderXID, CultureInfo.InvariantCulture);
                    byte nType;
                    byte nNr;
                    // A mappable tender XID is used directly; the code 06 or an [Unknown:
                    // placeholder falls back to CurrencyCode, and anything else is rejected.
                    if (XID2MSS.TenderXID2MSS(sTenderXID, out nType, out nNr))
                    {
                        m_jt.jb[m_jt.jb.Count - 1].nType = nType;
                        m_jt.jb[m_jt.jb.Count - 1].nNr = nNr;
                    }
                    else if (sTenderXID.Equals("06", StringComparison.InvariantCulture)
                    || (sTenderXID.Length > 9 && sTenderXID.Substring(0, 9).Equals("[Unknown:", StringComparison.InvariantCulture)))
                    {
                        if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("CurrencyCode", out oExternalTenderXID)
                        && XID2MSS.CurrencyXID2MSS(Convert.ToString(oExternalTenderXID, CultureInfo.InvariantCulture), out nType, out nNr))
                        {
                            m_jt.jb[m_jt.jb.Count - 1].nType = nType;
                            m_jt.jb[m_jt.jb.Count - 1].nNr = nNr;
                        }
                        else if (false == m_jt.jb[m_jt.jb.Count - 1].dBetaald.Equals(0M))
                        {
                            // Reached only when the currency fallback fails; a zero amount is
                            // tolerated here because such entries are removed just below.
                            throw new UserException(string.Format(format, "CurrencyCode"));
                        }
                    }
                    else
                    {
                        throw new UserException(string.Format(format, "ExternalTenderXID"));
                    }
                }
                else
                {
                    throw new UserException(string.Format(format, "ExternalTenderXID"));
                }

                // Zero deposits leave nothing behind. Non-zero ones keep the labelled receipt line
                // and the typed tender, but their amounts and the settlement total are reset to
                // zero.
                if (m_jt.jb[m_jt.jb.Count - 1].dBetaald.Equals(0M))
                {
                    m_jt.jo.RemoveAt(m_jt.jo.Count - 1);
                    m_jt.jb.RemoveAt(m_jt.jb.Count - 1);
                }
                else
                {
                    m_jt.jo[m_jt.jo.Count - 1].dBedrag = 0;
                    m_jt.jb[m_jt.jb.Count - 1].dBetaald = 0;
                    m_jt.ja.dTotaal = 0;
                }
            }
            break;
        case @"\Session\Transaction\AccTransTenderTotal\AccTransTenderTotalDetail":
            break;
        case @"\Session\Transaction\AccCashRetainedTenderDetail":
            break;
        // Each transaction line stores its type name, which the child-element cases below test;
        // only some types in the switch create entries.
        case @"\Session\Transaction\TransactionLineItem":
            object oLineItemObjectTypeName;
            if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("LineItemObjectTypeName", out oLineItemObjectTypeName))
            {
                m_jt.sLineItemObjectTypeName = Convert.ToString(oLineItemObjectTypeName, CultureInfo.InvariantCulture);
            }
            else
            {
                throw new UserException(string.Format(format, "LineItemObjectTypeName"));
            }

            switch (m_jt.sLineItemObjectTypeName)
            {
            // These types create nothing and leave sParentLineItemObjectTypeName as the last
            // creating line set it. DiscountEmpItem is ignored here, yet its DiscountLineItem
            // child still sets the employee of the newest sale record.
            case "ClientProfile": // silently ignored
            case "DiscountEmpItem": // silently ignored
            case "DiscountGrpItem": // silently ignored
            case "DiscountTrnItem": // silently ignored
            case "LineItemReturn": // silently ignored
            case "MarkDownSubItem": // silently ignored
            case "PriceOverrideDetail": // silently ignored
            case "SubTotalLineItem": // silently ignored
            case "TotalPriceItem": // silently ignored
            case "VoidSubItem": // silently ignored
            case "YouSavedLineItem": // silently ignored
                break;
            // A comment goes to the transaction note when it is a top-level line (its number
            // equals its parent's) or when no sale record exists yet. Otherwise it annotates the
            // newest sale record. Each target is filled only while empty, so the first comment
            // wins, and a missing attribute just skips the comment.
            case "CommentLineItem":
                object oCLnumber;
                if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("Key_LineItemNumber", out oCLnumber))
                {
                    int iCLnumber = Convert.ToInt32(oCLnumber, NumberFormatInfo.InvariantInfo);
                    object oCLParent;
                    if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("ParentLineItemNumber", out oCLParent))
                    {
                        int iCLparent = Convert.ToInt32(oCLParent, NumberFormatInfo.InvariantInfo);

                        object oCLdesc;
                        if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("LineItemDesc", out oCLdesc))
                        {
                            string sLineItemDesc = Convert.ToString(oCLdesc, CultureInfo.InvariantCulture).Trim();
                            if (iCLnumber == iCLparent || 0 == m_jt.jr.Count)
                            {
                                if (sLineItemDesc.Length > 20)
                                {
                                    // Cut to 20 characters and then trimmed, so a cut that ends in
                                    // spaces leaves fewer than 20.
                                    sLineItemDesc = sLineItemDesc.Substring(0, 20).Trim();
                                }
                                if (0 == m_jt.ja.sOpm.Length)
                                {
                                    m_jt.ja.sOpm = sLineItemDesc;
                                }
                            }
                            else
                            {
                                if (sLineItemDesc.Length > 15)
                                {
                                    // Record notes are limited to 15 characters by the same
                                    // cut-then-trim rule.
                                    sLineItemDesc = sLineItemDesc.Substring(0, 15).Trim();
                                }
                                if (0 == m_jt.jr[m_jt.jr.Count - 1].sOpm.Length)
                                {
                                    m_jt.jr[m_jt.jr.Count - 1].sOpm = sLineItemDesc;
                                }
                            }
                        }
                    }
                }
                break;
            // Discount lines adjust the preceding sale record: ExtendedAmt is added to dVrk and
            // dVrkEx, or subtracted for a return. dVrk 20.00 with ExtendedAmt -2.00 gives 18.00; a
            // return holding 20.00 with ExtendedAmt 2.00 also gives 18.00. Without any sale
            // record, index -1 throws ArgumentOutOfRangeException.
            case "DiscountSubItem":
                object oLATextendedAmt;
                if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("ExtendedAmt", out oLATextendedAmt))
                {
                    if (m_jt.jr[m_jt.jr.Count - 1].bIsReturn)
                    {
                        m_jt.jr[m_jt.jr.Count - 1].dVrk -= Convert.ToDecimal(oLATextendedAmt, NumberFormatInfo.InvariantInfo);
                    }
                    else
                    {
                        m_jt.jr[m_jt.jr.Count - 1].dVrk += Convert.ToDecimal(oLATextendedAmt, NumberFormatInfo.InvariantInfo);
                    }
                }
                else
                {
                    throw new UserException(string.Format(format, "ExtendedAmt"));
                }

                // The same attribute is read again for dVrkEx, the amount that later tax lines
                // leave unchanged.
                object oLATExtendedAmt;
                if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("ExtendedAmt", out oLATExtendedAmt))
                {
                    if (m_jt.jr[m_jt.jr.Count - 1].bIsReturn)
                    {
                        m_jt.jr[m_jt.jr.Count - 1].dVrkEx -= Convert.ToDecimal(oLATExtendedAmt, NumberFormatInfo.InvariantInfo);
                    }
                    else
                    {
                        m_jt.jr[m_jt.jr.Count - 1].dVrkEx += Convert.ToDecimal(oLATExtendedAmt, NumberFormatInfo.InvariantInfo);
                    }
                }
                else
                {
                    throw new UserException(string.Format(format, "ExtendedAmt"));
                }
                break;
            // A gift-certificate sale becomes a receipt line with its amount; its
            // AccountabilityLineItem child supplies the description.
            case "GiftCertificate":
                m_jt.sParentLineItemObjectTypeName = m_jt.sLineItemObjectTypeName;
                m_jt.jo.Add(new JournaalOntvangst());
                object oLIPEmployeeXID0;
                ushort nLIPEmployeeXID0;
                // A present and mappable commission employee overrides the header's sales employee
                // for this line.
                if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("CommissionEmployeeXID", out oLIPEmployeeXID0)
                    && XID2MSS.EmployeeXID2MSS(Convert.ToString(oLIPEmployeeXID0, CultureInfo.InvariantCulture), out nLIPEmployeeXID0))
                {
                    m_jt.jo[m_jt.jo.Count - 1].nVerk = nLIPEmployeeXID0;
                }
                else
                {
                    m_jt.jo[m_jt.jo.Count - 1].nVerk = m_jt.jh.nVerk;
                }
                object oLIPextendedAmt;
                if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("ExtendedAmt", out oLIPextendedAmt))
                {
                    m_jt.jo[m_jt.jo.Count - 1].dBedrag = Convert.ToDecimal(oLIPextendedAmt, NumberFormatInfo.InvariantInfo);
                }
                else
                {
                    throw new UserException(string.Format(format, "ExtendedAmt"));
                }
                object oLIPisItemVoid;
                if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("isItemVoid", out oLIPisItemVoid))
                {
                    // A voided line keeps its entry, but its amount is zeroed at once and the line
                    // sum skips it.
                    if (Convert.ToString(oLIPisItemVoid, CultureInfo.InvariantCulture).ToUpperInvariant().IndexOfAny(new char[] { '1', 'T', 'Y' }) >= 0)
                    {
                        m_jt.jo[m_jt.jo.Count - 1].bIsItemVoid = true;
                        m_jt.jo[m_jt.jo.Count - 1].dBedrag = 0;
                    }
                }
                else
                {
                    throw new UserException(string.Format(format, "isItemVoid"));
                }
                break;
            // Drawer-opening lines become a receipt line without an amount; the description below
            // replaces the default one.
            case "NoSaleLineItem":
                m_jt.sParentLineItemObjectTypeName = m_jt.sLineItemObjectTypeName;
                m_jt.jo.Add(new JournaalOntvangst());
                m_jt.jo[m_jt.jo.Count - 1].sOms = "NoSale";
                m_jt.jo[m_jt.jo.Count - 1].nVerk = m_jt.jh.nVerk;
                object oLineItemDescNosale;
                if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("LineItemDesc", out oLineItemDescNosale))
                {
                    // Only the first bracket-and-colon prefix is removed; then the fixed prefix is
                    // added and the text is trimmed and cut to 30 characters. "[A]: reason" yields
                    // "Lade openen: reason".
                    string sLineItemDesc = reLineItemDesc.Replace(Convert.ToString(oLineItemDescNosale, CultureInfo.InvariantCulture), string.Empty, 1);
                    sLineItemDesc = "Lade openen: " + sLineItemDesc;
                    sLineItemDesc = sLineItemDesc.Trim();
                    if (sLineItemDesc.Length > 30)
                    {
                        sLineItemDesc = sLineItemDesc.Substring(0, 30);
                    }
                    m_jt.jo[m_jt.jo.Count - 1].sOms = sLineItemDesc;
                }
                else
                {
                    throw new UserException(string.Format(format, "LineItemDesc"));
                }
                break;
            // Paid-in/out lines add an empty entry that the ClericalLineItem child fills; having
            // such entries also switches PostProcessTags to the paid-in/out output form.
            case "PIOItem":
                m_jt.sParentLineItemObjectTypeName = m_jt.sLineItemObjectTypeName;
                m_jt.ju.Add(new JournaalUitgave());
                break;
            case "LoyaltyDiscountLineItem":
            case "NOFObj":
            case "SalesLineItem":
            case "SellAnyLevel":
                // Sale lines create a record, and all four types share the same attribute rules.
                m_jt.sParentLineItemObjectTypeName = m_jt.sLineItemObjectTypeName;
                m_jt.jr.Add(new JournaalRecord());
                object oLIisItemVoid;
                if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("isItemVoid", out oLIisItemVoid))
                {
                    if (Convert.ToString(oLIisItemVoid, CultureInfo.InvariantCulture).ToUpperInvariant().IndexOfAny(new char[] { '1', 'T', 'Y' }) >= 0)
                    {
                        m_jt.jr[m_jt.jr.Count - 1].bIsItemVoid = true;
                    }
                }
                else
                {
                    throw new UserException(string.Format(format, "isItemVoid"));
                }
                object oLIPirIsOnApproval;
                if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("IsOnApproval", out oLIPirIsOnApproval))
                {
                    if (Convert.ToString(oLIPirIsOnApproval, CultureInfo.InvariantCulture).ToUpperInvariant().IndexOfAny(new char[] { '1', 'T', 'Y' }) >= 0)
                    {
                        m_jt.jr[m_jt.jr.Count - 1].bIsOnApproval = true;
                    }
                }
                else
                {
                    throw new UserException(string.Format(format, "IsOnApproval"));
                }
                object oIsReturn;
                if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("isReturn", out oIsReturn))
                {
                    if (Convert.ToString(oIsReturn, CultureInfo.InvariantCulture).ToUpperInvariant().IndexOfAny(new char[] { '1', 'T', 'Y' }) >= 0)
                    {
                        m_jt.jr[m_jt.jr.Count - 1].bIsReturn = true;
                    }

					// Loyalty lines invert the isReturn result, so a loyalty line without the
					// return flag is handled as a return and its ExtendedAmt is negated below.
					if (m_jt.sParentLineItemObjectTypeName.Equals("LoyaltyDiscountLineItem", StringComparison.InvariantCulture))
					{
                        m_jt.jr[m_jt.jr.Count - 1].bIsReturn = !m_jt.jr[m_jt.jr.Count - 1].bIsReturn;
					}
                }
                else
                {
                    throw new UserException(string.Format(format, "isReturn"));
                }
                object oQty;
                if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("Qty", out oQty))
                {
                    // Qty must fit Int16, from -32768 to 32767, or the conversion throws.
                    m_jt.jr[m_jt.jr.Count - 1].nAantal = Convert.ToInt16(oQty, NumberFormatInfo.InvariantInfo);
                }
                else
                {
                    throw new UserException(string.Format(format, "Qty"));
                }
                object oUnitAmt;
                if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("UnitAmt", out oUnitAmt))
                {
                    // dAdv starts as the absolute unit amount; child elements may later add tax to
                    // it or replace it with an original price.
                    m_jt.jr[m_jt.jr.Count - 1].dAdv = Math.Abs(Convert.ToDecimal(oUnitAmt, NumberFormatInfo.InvariantInfo));
                }
                else
                {
                    throw new UserException(string.Format(format, "UnitAmt"));
                }
                object oLineItemSaleextendedAmt;
                // Returns store the negated amount, and the line sum subtracts return records, so
                // the two negations cancel and ExtendedAmt counts with its own sign.
                if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("ExtendedAmt", out oLineItemSaleextendedAmt))
                {
                    if (m_jt.jr[m_jt.jr.Count - 1].bIsReturn)
                    {
                        m_jt.jr[m_jt.jr.Count - 1].dVrk = -Convert.ToDecimal(oLineItemSaleextendedAmt, NumberFormatInfo.InvariantInfo);
                    }
                    else
                    {
                        m_jt.jr[m_jt.jr.Count - 1].dVrk = Convert.ToDecimal(oLineItemSaleextendedAmt, NumberFormatInfo.InvariantInfo);
                    }
                }
                else
                {
                    throw new UserException(string.Format(format, "ExtendedAmt"));
                }
                // dVrkEx gets the same signed amount as dVrk; only the tax element below later
                // makes them differ.
                object oLSextendedAmt;
                if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("ExtendedAmt", out oLSextendedAmt))
                {
                    if (m_jt.jr[m_jt.jr.Count - 1].bIsReturn)
                    {
                        m_jt.jr[m_jt.jr.Count - 1].dVrkEx = -Convert.ToDecimal(oLSextendedAmt, NumberFormatInfo.InvariantInfo);
                    }
                    else
                    {
                        m_jt.jr[m_jt.jr.Count - 1].dVrkEx = Convert.ToDecimal(oLSextendedAmt, NumberFormatInfo.InvariantInfo);
                    }
                }
                else
                {
                    throw new UserException(string.Format(format, "ExtendedAmt"));
                }
                object oLIPEmployeeXID;
                ushort nLIPEmployeeXID;
                // The commission employee overrides the sales employee for each record, as it does
                // for receipt lines.
                if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("CommissionEmployeeXID", out oLIPEmployeeXID)
                    && XID2MSS.EmployeeXID2MSS(Convert.ToString(oLIPEmployeeXID, CultureInfo.InvariantCulture), out nLIPEmployeeXID))
                {
                    m_jt.jr[m_jt.jr.Count - 1].nVerk = nLIPEmployeeXID;
                }
                else
                {
                    m_jt.jr[m_jt.jr.Count - 1].nVerk = m_jt.jh.nVerk;
                }
                // Only NOFObj and SellAnyLevel lines carry their own description, trimmed and cut
                // to 30 characters into sIdent; the SkuLineItem child sets sPLU for all four
                // types.
                if (m_jt.sLineItemObjectTypeName.Equals("NOFObj", StringComparison.InvariantCulture)
                  || m_jt.sLineItemObjectTypeName.Equals("SellAnyLevel", StringComparison.InvariantCulture))
                {
                    object oLSdesc;
                    if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("LineItemDesc", out oLSdesc))
                    {
                        string sLineItemDesc = Convert.ToString(oLSdesc, CultureInfo.InvariantCulture).Trim();
                        if (sLineItemDesc.Length > 30)
                        {
                            sLineItemDesc = sLineItemDesc.Substring(0, 30);
                        }
                        m_jt.jr[m_jt.jr.Count - 1].sIdent = sLineItemDesc;
                    }
                    else
                    {
                        throw new UserException(string.Format(format, "LineItemDesc"));
                    }
                }
                break;
            // Settlement lines become receipt lines with their amount; their LineItemSettlement
            // child adds the reference as the description.
            case "SettlementItem":
                m_jt.sParentLineItemObjectTypeName = m_jt.sLineItemObjectTypeName;
                m_jt.jo.Add(new JournaalOntvangst());
                object oLIPEmployeeXID2;
                ushort nLIPEmployeeXID2;
                if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("CommissionEmployeeXID", out oLIPEmployeeXID2)
                    && XID2MSS.EmployeeXID2MSS(Convert.ToString(oLIPEmployeeXID2, CultureInfo.InvariantCulture), out nLIPEmployeeXID2))
                {
                    m_jt.jo[m_jt.jo.Count - 1].nVerk = nLIPEmployeeXID2;
                }
                else
                {
                    m_jt.jo[m_jt.jo.Count - 1].nVerk = m_jt.jh.nVerk;
                }
                object oSCextendedAmt;
                if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("ExtendedAmt", out oSCextendedAmt))
                {
                    m_jt.jo[m_jt.jo.Count - 1].dBedrag = Convert.ToDecimal(oSCextendedAmt, NumberFormatInfo.InvariantInfo);
                }
                else
                {
                    throw new UserException(string.Format(format, "ExtendedAmt"));
                }
                object oSCisItemVoid;
                if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("isItemVoid", out oSCisItemVoid))
                {
                    if (Convert.ToString(oSCisItemVoid, CultureInfo.InvariantCulture).ToUpperInvariant().IndexOfAny(new char[] { '1', 'T', 'Y' }) >= 0)
                    {
                        m_jt.jo[m_jt.jo.Count - 1].bIsItemVoid = true;
                        m_jt.jo[m_jt.jo.Count - 1].dBedrag = 0;
                    }
                }
                else
                {
                    throw new UserException(string.Format(format, "isItemVoid"));
                }
                break;
            // Discards every receipt line gathered so far and leaves one zero-amount line, so this
            // transaction carries no receipt value.
            case "TenderExchangeLineItem":
                m_jt.sParentLineItemObjectTypeName = m_jt.sLineItemObjectTypeName;
                m_jt.jo.Clear();
                m_jt.jo.Add(new JournaalOntvangst());
                m_jt.jo[m_jt.jo.Count - 1].sOms = "Tegoed inwisselen";
                m_jt.jo[m_jt.jo.Count - 1].nVerk = m_jt.jh.nVerk;
                m_jt.jo[m_jt.jo.Count - 1].dBedrag = 0;
                break;
            }
            break;
        // Labels the newest receipt line, which is the gift-certificate line just added by its
        // parent, with "Cadeaubon: " and the serial, trimmed and cut to 30 characters. With no
        // receipt line yet, index -1 throws.
        case @"\Session\Transaction\TransactionLineItem\AccountabilityLineItem":
            object oSerialNumber;
            if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("SerialNumber", out oSerialNumber))
            {
                string sLineItemDesc = Convert.ToString(oSerialNumber, CultureInfo.InvariantCulture);
                sLineItemDesc = "Cadeaubon: " + sLineItemDesc;
                sLineItemDesc = sLineItemDesc.Trim();
                if (sLineItemDesc.Length > 30)
                {
                    sLineItemDesc = sLineItemDesc.Substring(0, 30);
                }
                m_jt.jo[m_jt.jo.Count - 1].sOms = sLineItemDesc;
            }
            else
            {
                throw new UserException(string.Format(format, "SerialNumber"));
            }
            break;
        // Only clerical details of paid-in/out lines are used; for other line types this element
        // does nothing.
        case @"\Session\Transaction\TransactionLineItem\ClericalLineItem":
            switch (m_jt.sLineItemObjectTypeName)
            {
            case "PIOItem":
            {
                int nTransactionType = 0;
                int nPIOType = 0;

                object oClericalTransactionTypeId;
                // Attributes come from three levels: Count-3 is the Transaction, Count-2 the
                // TransactionLineItem and Count-1 this element, because the stack here holds
                // Session, Transaction, TransactionLineItem and ClericalLineItem.
                if (m_dictAttributes[m_stackElement.Count - 3 /*Transaction*/].TryGetValue("ClericalTransactionTypeId", out oClericalTransactionTypeId))
                {
                    nTransactionType = Convert.ToInt32(oClericalTransactionTypeId, NumberFormatInfo.InvariantInfo);
                }
                else
                {
                    throw new UserException(string.Format(format, "ClericalTransactionTypeId"));
                }

                object oClericalLineItemTypeId;
                if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("ClericalLineItemTypeId", out oClericalLineItemTypeId))
                {
                    nPIOType = Convert.ToInt32(oClericalLineItemTypeId, NumberFormatInfo.InvariantInfo);
                }
                else
                {
                    throw new UserException(string.Format(format, "ClericalLineItemTypeId"));
                }

                // For clerical transaction type 8, the first paid-in/out entry becomes a
                // counter-entry, and each line's own entry follows it, with its amount also
                // subtracted from the counter-entry. Starting from zero, lines of 10.00 and 15.00
                // give entries -25.00, 10.00 and 15.00. The count-of-one test converts only for
                // the first line; each later line arrives after its own TransactionLineItem has
                // already appended an entry.
                if (8 == nTransactionType && 1 == m_jt.ju.Count)
                {
                    m_jt.ju[0].nType = 0; // cash
                    m_jt.ju[0].nNr = 1;
                    m_jt.ju[0].sOms = "Kasgeldboeking";
                    m_jt.ju.Add(new JournaalUitgave());
                }
                m_jt.ju[m_jt.ju.Count - 1].nType = 0; // cash
                m_jt.ju[m_jt.ju.Count - 1].nNr = 1;

                object oCLextendedAmt;
                if (m_dictAttributes[m_stackElement.Count - 2 /*ParentLineItem*/].TryGetValue("ExtendedAmt", out oCLextendedAmt))
                {
                    decimal dBedrag = Convert.ToDecimal(oCLextendedAmt, NumberFormatInfo.InvariantInfo);
                    m_jt.ju[m_jt.ju.Count - 1].dBedrag = dBedrag;
                    if (8 == nTransactionType)
                    {
                        m_jt.ju[0].dBedrag -= dBedrag;
                    }
                }
                else
                {
                    throw new UserException(string.Format(format, "ExtendedAmt"));
                }

                object oCLTPaidAmt;
                if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("TaxPaidAmt", out oCLTPaidAmt))
                {
                    // TaxPaidAmt goes unchanged into dBTW of the newest entry; the counter-entry
                    // gets no tax.
                    m_jt.ju[m_jt.ju.Count - 1].dBTW = Convert.ToDecimal(oCLTPaidAmt, NumberFormatInfo.InvariantInfo);
                }
                else
                {
                    throw new UserException(string.Format(format, "TaxPaidAmt"));
                }

                // If PIOItem has SupportingEmployeeXID - MSS doesn't know this, it's ambigerous.
                // it owerwrites the VerkID - what a mess.
                object oCVEmployeeXID;
                ushort nCVEmployeeXID;
                // The supporting employee also replaces the header's sales employee, so later
                // entries that fall back to the header use it too.
                if (m_dictAttributes[m_stackElement.Count - 3 /*Transaction*/].TryGetValue("SupportingEmployeeXID", out oCVEmployeeXID)
                    && XID2MSS.EmployeeXID2MSS(Convert.ToString(oCVEmployeeXID, CultureInfo.InvariantCulture), out nCVEmployeeXID))
                {
                    m_jt.ju[m_jt.ju.Count - 1].nVerk = nCVEmployeeXID;
                    m_jt.jh.nVerk = nCVEmployeeXID;
                    if (8 == nTransactionType)
                    {
                        m_jt.ju[0].nVerk = nCVEmployeeXID;
                    }
                }
                else
                {
                    m_jt.ju[m_jt.ju.Count - 1].nVerk = m_jt.jh.nVerk;
                    if (8 == nTransactionType)
                    {
                        m_jt.ju[0].nVerk = m_jt.jh.nVerk;
                    }
                }

                object oReasonXID;
                string sReason;
                // The mapped reason description becomes the entry text, or a fixed default text
                // when ReasonXID is missing or does not map.
                if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("ReasonXID", out oReasonXID)
                    && XID2MSS.ReasonXID2Desc(Convert.ToString(oReasonXID, CultureInfo.InvariantCulture), out sReason))
                {
                    m_jt.ju[m_jt.ju.Count - 1].sOms = sReason;
                }
                else
                {
                    m_jt.ju[m_jt.ju.Count - 1].sOms = "Kasgeldboeking";
                }

                // For type 8 with line type 2, the newest entry is removed again, but its amount
                // stays subtracted from the counter-entry, which alone keeps it.
                if (8 == nTransactionType && 2 == nPIOType)
                {
                    m_jt.ju.RemoveAt(m_jt.ju.Count - 1);
                }
            }
            break;
            }
            break;
        // Discount details attach to the newest sale record; the case is chosen by the enclosing
        // line's type.
        case @"\Session\Transaction\TransactionLineItem\DiscountLineItem":
            switch (m_jt.sLineItemObjectTypeName)
            {
            case "DiscountSubItem":
                {
                    // A discount replaces the record's reason code only if its priority is at
                    // least the record's current one, so for equal priorities the later discount
                    // wins. A DiscountType outside the five mapped values keeps priority None.
                    JournaalRecord.DiscountPriority ePriority = JournaalRecord.DiscountPriority.None;
                    object oReasonXID;
                    object oDiscountType;
                    if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("DiscountType", out oDiscountType))
                    {
                        switch (Convert.ToUInt32(oDiscountType, NumberFormatInfo.InvariantInfo))
                        {
                            case 9: // Transaction Discount
                                ePriority = JournaalRecord.DiscountPriority.Transaction;
                                break;
                            case 6: // Group Discount
                                ePriority = JournaalRecord.DiscountPriority.Group;
                                break;
                            case 4: // Item Discount
                                ePriority = JournaalRecord.DiscountPriority.Item;
                                break;
                            case 12: // ClientProfile Discount
                                ePriority = JournaalRecord.DiscountPriority.Client;
                                break;
                            case 11: // Employee Discount
                                ePriority = JournaalRecord.DiscountPriority.Employee;
                                break;
                        }

                        if (ePriority >= m_jt.jr[m_jt.jr.Count - 1].eDiscountPriority)
                        {
                            byte nReason;
                            if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("ReasonXID", out oReasonXID)
                                && XID2MSS.ReasonXID2MSS(Convert.ToString(oReasonXID, CultureInfo.InvariantCulture), out nReason))
                            {
                                m_jt.jr[m_jt.jr.Count - 1].eDiscountPriority = ePriority;
                                m_jt.jr[m_jt.jr.Count - 1].nACode = nReason;
                            }
                            else
                            {
                                m_jt.jr[m_jt.jr.Count - 1].eDiscountPriority = ePriority;
                                // A missing or unmappable reason falls back to code 9.
                                m_jt.jr[m_jt.jr.Count - 1].nACode = 9;
                            }
                        }
                    }
                    else
                    {
                        throw new UserException(string.Format(format, "DiscountType"));
                    }
                }
                break;
            case "DiscountGrpItem": // silently ignored
            case "DiscountTrnItem": // silently ignored
                break;
            // Sets the newest sale record's employee from EmployeeXID, or from the header when
            // that does not map; with no records the element is skipped.
            case "DiscountEmpItem":
                if (1 > m_jt.jr.Count)
                {
                    break;
                }
                object oVerkID;
                ushort nVrkID;
                if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("EmployeeXID", out oVerkID)
                && XID2MSS.EmployeeXID2MSS(Convert.ToString(oVerkID, CultureInfo.InvariantCulture), out nVrkID))
                {
                    m_jt.jr[m_jt.jr.Count - 1].nVerk = nVrkID;
                }
                else
                {
                    m_jt.jr[m_jt.jr.Count - 1].nVerk = m_jt.jh.nVerk;
                }
                break;
            }
            break;
        // For sale lines the tax is added as an absolute value to the unit amount dAdv: UnitAmt
        // 10.00 with TaxAmount 2.10 gives 12.10.
        case @"\Session\Transaction\TransactionLineItem\LineItemAllocatedTax":
            switch (m_jt.sLineItemObjectTypeName)
            {
            case "LoyaltyDiscountLineItem":
            case "NOFObj":
            case "SalesLineItem":
            case "SellAnyLevel":
                if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("TaxAmount", out object oTaxAmount))
                {
                    m_jt.jr[m_jt.jr.Count - 1].dAdv += System.Math.Abs(Convert.ToDecimal(oTaxAmount, NumberFormatInfo.InvariantInfo));
                }
                else
                {
                    throw new UserException(string.Format(format, "TaxAmount"));
                }
                break;
            }
            // TotalTaxAmount is added to dVrk, or subtracted for returns, while dVrkEx stays
            // without tax: ExtendedAmt 10.00 with TotalTaxAmount 2.10 gives dVrk 12.10 and dVrkEx
            // 10.00. Under DiscountSubItem the preceding sale record is adjusted the same way.
            switch (m_jt.sLineItemObjectTypeName)
            {
            case "DiscountSubItem":
            case "LoyaltyDiscountLineItem":
            case "NOFObj":
            case "SalesLineItem":
            case "SellAnyLevel":
                object oLIATLtotalTaxAmount;
                if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("TotalTaxAmount", out oLIATLtotalTaxAmount))
                {
                    if (m_jt.jr[m_jt.jr.Count - 1].bIsReturn)
                    {
                        m_jt.jr[m_jt.jr.Count - 1].dVrk -= Convert.ToDecimal(oLIATLtotalTaxAmount, NumberFormatInfo.InvariantInfo);
                    }
                    else
                    {
                        m_jt.jr[m_jt.jr.Count - 1].dVrk += Convert.ToDecimal(oLIATLtotalTaxAmount, NumberFormatInfo.InvariantInfo);
                    }
                }
                else
                {
                    throw new UserException(string.Format(format, "TotalTaxAmount"));
                }
                break;
            }
            break;
        case @"\Session\Transaction\TransactionLineItem\LineItemPriceOverride":
            // Acts on the newest sale record whatever the line type, and only while its priority
            // as an integer is at most 3; it then marks an item discount with the mapped reason or
            // code 9.
            if (3 >= (int)m_jt.jr[m_jt.jr.Count - 1].eDiscountPriority)
            {
                object oReasonXID;
                byte nReason;
                if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("ReasonXID", out oReasonXID)
                    && XID2MSS.ReasonXID2MSS(Convert.ToString(oReasonXID, CultureInfo.InvariantCulture), out nReason))
                {
                    m_jt.jr[m_jt.jr.Count - 1].eDiscountPriority = JournaalRecord.DiscountPriority.Item;
                    m_jt.jr[m_jt.jr.Count - 1].nACode = nReason;
                }
                else
                {
                    m_jt.jr[m_jt.jr.Count - 1].eDiscountPriority = JournaalRecord.DiscountPriority.Item;
                    m_jt.jr[m_jt.jr.Count - 1].nACode = 9;
                }
            }
            object oOrigMarkOnPrice;
            // dAdv becomes the original mark-on price when given, otherwise the current dVrk,
            // replacing the unit amount set earlier.
            if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("OriginalMarkOnPrice", out oOrigMarkOnPrice))
            {
                m_jt.jr[m_jt.jr.Count - 1].dAdv = Convert.ToDecimal(oOrigMarkOnPrice, NumberFormatInfo.InvariantInfo);
            }
            else
            {
                m_jt.jr[m_jt.jr.Count - 1].dAdv = m_jt.jr[m_jt.jr.Count - 1].dVrk;
            }
            break;
        // Reads both line numbers from the enclosing TransactionLineItem; if either is missing,
        // the element is skipped without error.
        case @"\Session\Transaction\TransactionLineItem\LineItemReturn":
            object oLILRLineItemNumber;
            int iLILRLineItemNumber;
            if (m_dictAttributes[m_stackElement.Count - 2 /* TransactionLineItem */].TryGetValue("Key_LineItemNumber", out oLILRLineItemNumber))
            {
                iLILRLineItemNumber = Convert.ToInt32(oLILRLineItemNumber, NumberFormatInfo.InvariantInfo);
            }
            else
            {
                break;
            }
            object oLILRParentLineItemNumber;
            int iLILRParentLineItemNumber;
            if (m_dictAttributes[m_stackElement.Count - 2 /* TransactionLineItem */].TryGetValue("ParentLineItemNumber", out oLILRParentLineItemNumber))
            {
                iLILRParentLineItemNumber = Convert.ToInt32(oLILRParentLineItemNumber, NumberFormatInfo.InvariantInfo);
            }
            else
            {
                break;
            }
            // Only a sub-line, whose number differs from its parent's, with a non-negative
            // OriginalLineItemNumber has its record's employee replaced.
            if (iLILRLineItemNumber != iLILRParentLineItemNumber)
            {
                object oOrigLineItemNumber;
                int iOrigLineItemNumber;
                if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("OriginalLineItemNumber", out oOrigLineItemNumber)
                && (iOrigLineItemNumber = Convert.ToInt32(oOrigLineItemNumber, NumberFormatInfo.InvariantInfo)) >= 0)
                {
                    // replacing the CashierID by the orig. employee - who (s)he was at the time of transaction
                    // not the employee, who rang it in
                    object oOrigEmployeeXID;
                    ushort nEmployeeXID0;
                    if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("OriginalEmployeeXID", out oOrigEmployeeXID)
                    && XID2MSS.EmployeeXID2MSS(Convert.ToString(oOrigEmployeeXID, CultureInfo.InvariantCulture), out nEmployeeXID0))
                    {
                        m_jt.jr[m_jt.jr.Count - 1].nVerk = nEmployeeXID0;
                    }
                    else
                    {
                        m_jt.jr[m_jt.jr.Count - 1].nVerk = m_jt.jh.nVerk;
                    }
                }
            }
            break;
        // Describes the receipt line created by SettlementItem: "Ref.: " and the reference,
        // trimmed and cut to 30 characters.
        case @"\Session\Transaction\TransactionLineItem\LineItemSettlement":
            object oReferenceNumber;
            if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("ReferenceNumber", out oReferenceNumber))
            {
                string sLineItemDesc = Convert.ToString(oReferenceNumber, CultureInfo.InvariantCulture);
                sLineItemDesc = "Ref.: " + sLineItemDesc;
                sLineItemDesc = sLineItemDesc.Trim();
                if (sLineItemDesc.Length > 30)
                {
                    sLineItemDesc = sLineItemDesc.Substring(0, 30);
                }
                m_jt.jo[m_jt.jo.Count - 1].sOms = sLineItemDesc;
            }
            else
            {
                throw new UserException(string.Format(format, "ReferenceNumber"));
            }
            break;
        // Same priority rule as for price overrides, but a missing or unmappable promotion reason
        // is traced as a warning before falling back to code 9. OriginalPrice is mandatory and
        // replaces dAdv.
        case @"\Session\Transaction\TransactionLineItem\MarkDownLineItem":
            object oPromotionReasonXID;
            byte nACode;
            if (3 >= (int)m_jt.jr[m_jt.jr.Count - 1].eDiscountPriority)
            {
                if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("PromotionReasonXID", out oPromotionReasonXID)
                    && XID2MSS.ReasonXID2MSS(Convert.ToString(oPromotionReasonXID, CultureInfo.InvariantCulture), out nACode))
                {
                    m_jt.jr[m_jt.jr.Count - 1].eDiscountPriority = JournaalRecord.DiscountPriority.Item;
                    m_jt.jr[m_jt.jr.Count - 1].nACode = nACode;
                }
                else
                {
                    Trace.TraceWarning(string.Format(format, "PromotionReasonXID"));
                    m_jt.jr[m_jt.jr.Count - 1].eDiscountPriority = JournaalRecord.DiscountPriority.Item;
                    m_jt.jr[m_jt.jr.Count - 1].nACode = 9;
                }
            }
            object oOriginalPrice;
            if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("OriginalPrice", out oOriginalPrice))
            {
                m_jt.jr[m_jt.jr.Count - 1].dAdv = Convert.ToDecimal(oOriginalPrice, NumberFormatInfo.InvariantInfo);
            }
            else
            {
                throw new UserException(string.Format(format, "OriginalPrice"));
            }
            break;
        case @"\Session\Transaction\TransactionLineItem\MdseLineItem":
            break;
        // Article details for sale records: SKUNumber becomes sPLU, and the tax group and TOG tree
        // must both map. Loyalty lines without a mappable tax group get tax id 1 instead of
        // failing.
        case @"\Session\Transaction\TransactionLineItem\SkuLineItem":
            switch (m_jt.sLineItemObjectTypeName)
            {
            case "LoyaltyDiscountLineItem":
            case "NOFObj":
            case "SalesLineItem":
            case "SellAnyLevel":
                object oSKUNumber;
                if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("SKUNumber", out oSKUNumber))
                {
                    m_jt.jr[m_jt.jr.Count - 1].sPLU = Convert.ToString(oSKUNumber, CultureInfo.InvariantCulture);
                }
                else
                {
                    throw new UserException(string.Format(format, "SKUNumber"));
                }
                object oTaxGroupXID;
                byte nBTWID;
                if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("TaxGroupXID", out oTaxGroupXID)
                    && XID2MSS.TaxXID2MSS(Convert.ToString(oTaxGroupXID, CultureInfo.InvariantCulture), out nBTWID))
                {
                    m_jt.jr[m_jt.jr.Count - 1].nBTW = nBTWID;
                }
                else if (m_jt.sParentLineItemObjectTypeName.Equals("LoyaltyDiscountLineItem", StringComparison.InvariantCulture))
                {
                    // In case of a LoyaltyDiscountLineItem, the TaxGroupXID tag is unavailable, 
                    // as this LineItem is only issued due to receiving points on a purchase.
                    // Points do not have tax groups.
                    m_jt.jr[m_jt.jr.Count - 1].nBTW = 1;
                }
                else
                {
                    throw new UserException(string.Format(format, "TaxGroupXID"));
                }
                object oTOGTreeXID;
                ushort nOzGrp;
                if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("TOGTreeXID", out oTOGTreeXID)
                && XID2MSS.TogTreeXID2MSS(Convert.ToString(oTOGTreeXID, CultureInfo.InvariantCulture), out nOzGrp))
                {
                    m_jt.jr[m_jt.jr.Count - 1].nOzGrp = nOzGrp;
                }
                else
                {
                    throw new UserException(string.Format(format, "TOGTreeXID"));
                }
                break;
            }
            break;
        case @"\Session\Transaction\TransactionLineItem\VoidLineItem":
            break;
        // Each non-voided tender of a transaction other than PIOTrans appends one tender entry
        // typed through the XID mappings. Unlike AccTransTenderTotal, a failed currency fallback
        // always throws here.
        case @"\Session\Transaction\TransactionLineTender":
            // skip VoidTenders - they are entirely cancelled out by the 2 remaining tags - but without even a reason - so it becomes difficult to find the cause of errors later on
            if (m_jt.sTransactionObjectTypeName.Equals("PIOTrans", StringComparison.InvariantCulture))
            {
                break;
            }
            // The tender is skipped only when isVoided is T, in either case; other spellings such
            // as 1 or Y that the general truth test accepts are not skipped here.
            object oIsVoided;
            if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("isVoided", out oIsVoided)
                && oIsVoided.ToString().Equals("T", StringComparison.InvariantCultureIgnoreCase))
            {
                break;
            }

            m_jt.jb.Add(new JournaalBetaalmiddel());
            object oExternalTenderXID0;
            if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("ExternalTenderXID", out oExternalTenderXID0))
            {
                string sTenderXID = Convert.ToString(oExternalTenderXID0, CultureInfo.InvariantCulture);
                byte nType;
                byte nNr;
                if (XID2MSS.TenderXID2MSS(sTenderXID, out nType, out nNr))
                {
                    m_jt.jb[m_jt.jb.Count - 1].nType = nType;
                    m_jt.jb[m_jt.jb.Count - 1].nNr = nNr;
                }
                else if (sTenderXID.Equals("06", StringComparison.InvariantCulture)
                || (sTenderXID.Length > 9 && sTenderXID.Substring(0, 9).Equals("[Unknown:", StringComparison.InvariantCulture)))
                {
                    if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("CurrencyCode", out oExternalTenderXID0)
                    && XID2MSS.CurrencyXID2MSS(Convert.ToString(oExternalTenderXID0, CultureInfo.InvariantCulture), out nType, out nNr))
                    {
                        m_jt.jb[m_jt.jb.Count - 1].nType = nType;
                        m_jt.jb[m_jt.jb.Count - 1].nNr = nNr;
                    }
                    else
                    {
                        throw new UserException(string.Format(format, "CurrencyCode"));
                    }
                }
                else
                {
                    throw new UserException(string.Format(format, "ExternalTenderXID"));
                }
            }
            else
            {
                throw new UserException(string.Format(format, "ExternalTenderXID"));
            }
            object oTenderAmt;
            if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("TenderAmt", out oTenderAmt))
            {
                // TenderAmt keeps its sign, which PostProcessTags uses to split cash between
                // dContant and dWissel.
                m_jt.jb[m_jt.jb.Count - 1].dBetaald = Convert.ToDecimal(oTenderAmt, NumberFormatInfo.InvariantInfo);
            }
            else
            {
                throw new UserException(string.Format(format, "TenderAmt"));
            }
            break;
        case @"\Session\Transaction\TransactionLineTender\TransactionForeignTender":
            // The parent tender of a paid-in/out transaction was skipped, so its foreign part is too.
            if (m_jt.sTransactionObjectTypeName.Equals("PIOTrans", StringComparison.InvariantCulture))
            {
                break;
            }
            // skip VoidTenders - they are entirely cancelled out by the 2 remaining tags - but without even a reason - so it becomes difficult to find the cause of errors later on
            if (m_dictAttributes[m_stackElement.Count - 2].TryGetValue("isVoided", out oIsVoided)
                && oIsVoided.ToString().Equals("T", StringComparison.InvariantCultureIgnoreCase))
            {
                break;
            }
            // The foreign amount goes to the tender entry appended by the enclosing
            // TransactionLineTender, whose isVoided flag was read at Count-2.
            object oForeignCurrencyAmt;
            if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("ForeignCurrencyAmt", out oForeignCurrencyAmt))
            {
                m_jt.jb[m_jt.jb.Count - 1].dValuta = Convert.ToDecimal(oForeignCurrencyAmt, NumberFormatInfo.InvariantInfo);
            }
            else
            {
                throw new UserException(string.Format(format, "ForeignCurrencyAmt"));
            }
            break;
        case @"\Session\Transaction\TransactionLineTender\TransactionTenderNote": // silently ignored
            break;
        case @"\Session\Transaction\TransactionLineTender\TransactionTenderNumber": // silently ignored
            break;
        // Merit points add up over all loyalty elements of the transaction; voiding later resets
        // the sum to zero.
        case @"\Session\Transaction\TransactionLoyalty":
            object oMeritPoints;
            if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("MeritPoints", out oMeritPoints))
            {
                m_jt.ja.nSpaar += Convert.ToInt32(oMeritPoints, NumberFormatInfo.InvariantInfo);
            }
            else
            {
                throw new UserException(string.Format(format, "MeritPoints"));
            }
            break;
        case @"\Session\Transaction\TransactionTotal":
            object oTransactionTotalTypeId;
            // Equals(1) compares with a boxed Int32, so the total is taken only when the reader
            // delivered the attribute as an int with value 1; other total types are skipped.
            if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("TransactionTotalTypeId", out oTransactionTotalTypeId)
                && oTransactionTotalTypeId.Equals(1)) // Type 1 == TransactionLevelTotalAmtAfterAllDsc
            {
                object oTransactionTotalAmt;
                if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("TransactionTotalAmt", out oTransactionTotalAmt))
                {
                    // This dTotaal decides the cash split in PostProcessTags and is the value both
                    // balance sums are compared with.
                    m_jt.ja.dTotaal = Convert.ToDecimal(oTransactionTotalAmt, NumberFormatInfo.InvariantInfo);
                }
                else
                {
                    throw new UserException(string.Format(format, "TransactionTotalAmt"));
                }
            }
            break;
        case @"\Session\Inventory":
            break;
        case @"\Session\Inventory\InventoryBlock":
            break;
        // Each counted SKU becomes one inventory record: store from the Inventory element
        // (Count-3), date and block number from the InventoryBlock (Count-2), count and article
        // number from this element. The record is added before its fields are set, so a failure
        // leaves it partly filled in the sequence.
        case @"\Session\Inventory\InventoryBlock\InventoryBlockSku":
            DCInputInventory dc = new DCInputInventory();
            m_ds.Add(dc);
            object oIBstore;
            if (m_dictAttributes[m_stackElement.Count - 3].TryGetValue("StoreXID", out oIBstore)
            && XID2MSS.StoreXID2MSS(Convert.ToString(oIBstore, CultureInfo.InvariantCulture), out byte nIBStore))
            {
                dc.nFil = nIBStore;
            }
            else
            {
                throw new UserException(string.Format(format, "StoreXID"));
            }
            object oIBdate;
            if (m_dictAttributes[m_stackElement.Count - 2].TryGetValue("EntryDate", out oIBdate))
            {
                dc.dtDatum = Convert.ToDateTime(oIBdate, DateTimeFormatInfo.InvariantInfo);
            }
            else
            {
                throw new UserException(string.Format(format, "EntryDate"));
            }
            object oIBnr;
            if (m_dictAttributes[m_stackElement.Count - 2].TryGetValue("OriginalBlockNr", out oIBnr))
            {
                dc.nBlokNr = Convert.ToUInt32(oIBnr, NumberFormatInfo.InvariantInfo);
            }
            else
            {
                throw new UserException(string.Format(format, "OriginalBlockNr"));
            }
            object oIBamount;
            if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("AmtCounted", out oIBamount))
            {
                // AmtCounted must fit UInt16, so a negative count or one above 65535 throws.
                dc.nAantal = Convert.ToUInt16(oIBamount, NumberFormatInfo.InvariantInfo);
            }
            else
            {
                throw new UserException(string.Format(format, "AmtCounted"));
            }
            object oIBplu;
            if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("SkuNumberPrefered", out oIBplu))
            {
                dc.sPLU = Convert.ToString(oIBplu, CultureInfo.InvariantCulture);
            }
            else
            {
                throw new UserException(string.Format(format, "SkuNumberPrefered"));
            }
            break;
        case @"\Session\ReceiptNotice":
            break;
        case @"\Session\Receipt":
            break;
        // Turns one received row into a non-shipment transfer record. A row without SkuNumber is
        // skipped when IsTrackable is T, because ReceiptRowTrackables then supplies one record per
        // serial; otherwise a warning is traced and SkuSerialXID is used later.
        case @"\Session\Receipt\ReceiptRow":
            string sPLUinternal = null;
            object oIBSplu;
            if (!m_dictAttributes[m_stackElement.Count - 1].TryGetValue("SkuNumber", out oIBSplu))
            {
                object oIBStrackable;
                if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("IsTrackable", out oIBStrackable))
                {
                    if (Convert.ToString(oIBStrackable, CultureInfo.InvariantCulture).Equals("T"))
                    {
                        break; // missing SkuNumber is acceptable since it's trackable.
                    }
                    else
                    {
                        Trace.TraceWarning("SkuNumber missing, falling back to SkuSerialXID");
                    }
                }
                else
                {
                    Trace.TraceWarning("SkuNumber missing, falling back to SkuSerialXID");
                }
            }
            object oIBSnsn;
            // With a SkuXID present, the SkuNumber text, or the empty string from Convert.ToString
            // when it is absent, goes through BarCode.PLU2MSS. If that leaves sPLUlnr at 0 and
            // sets a non-zero sPLUuknr, the row uses a generated code instead: 42 gives
            // UNKN:00000042.
            if (!m_dictAttributes[m_stackElement.Count - 1].TryGetValue("SkuXID", out oIBSnsn))
            {
                Trace.TraceWarning("Unknown SKU detected (and processed by parent)");
            }
            else
            {
                byte[] sPLUval = new Byte[13];
                byte sPLUlnr = 0;
                uint sPLUuknr = 0;
                BarCode.PLU2MSS(Convert.ToString(oIBSplu, CultureInfo.InvariantCulture), ref sPLUval, ref sPLUlnr, ref sPLUuknr);
                if ((0 == sPLUlnr) && (0 != sPLUuknr))
                {
                    sPLUinternal = string.Format("UNKN:{0:00000000}", sPLUuknr);
                    Trace.TraceWarning("Trackable detected with superfluous SkuNumber (and semi-ignored)");
                }
            }
            // Like the inventory record, the transfer is added to m_ds before its fields are
            // filled.
            DCInputXfer dcx0000 = new DCInputXfer();
            m_ds.Add(dcx0000);
            dcx0000.bShipment = false;
            object oIBStoreT;
            if (m_dictAttributes[m_stackElement.Count - 2].TryGetValue("TargetStoreXID", out oIBStoreT)
            && XID2MSS.StoreXID2MSS(Convert.ToString(oIBStoreT, CultureInfo.InvariantCulture), out byte nIBStoreT))
            {
                dcx0000.nFilNaar = nIBStoreT;
            }
            else
            {
                throw new UserException(string.Format(format, "TargetStoreXID"));
            }
            // A mappable SourceStoreXID marks an internal transfer; otherwise the transfer is
            // external and its source is set to the target store.
            object oIBStoreS;
            if (m_dictAttributes[m_stackElement.Count - 2].TryGetValue("SourceStoreXID", out oIBStoreS)
            && XID2MSS.StoreXID2MSS(Convert.ToString(oIBStoreS, CultureInfo.InvariantCulture), out byte nIBStoreS))
            {
                dcx0000.bExternal = false;
                dcx0000.nFilVan = nIBStoreS;
            }
            else
            {
                dcx0000.bExternal = true;
                dcx0000.nFilVan = dcx0000.nFilNaar;
            }
            object oIBrcvd;
            if (m_dictAttributes[m_stackElement.Count - 2].TryGetValue("ReceivedDate", out oIBrcvd))
            {
                dcx0000.dtDatum = Convert.ToDateTime(oIBrcvd, DateTimeFormatInfo.InvariantInfo);
            }
            else
            {
                throw new UserException(string.Format(format, "ReceivedDate"));
            }
            // Article number order: the generated code when one was derived, else SkuNumber, else
            // SkuSerialXID; with none of them the row is rejected.
            if (string.IsNullOrEmpty(sPLUinternal))
            {
                object oIBplu0;
                if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("SkuNumber", out oIBplu0))
                {
                    dcx0000.sPLU = Convert.ToString(oIBplu0, CultureInfo.InvariantCulture);
                }
                else if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("SkuSerialXID", out oIBplu0))
                {
                    dcx0000.sPLU = Convert.ToString(oIBplu0, CultureInfo.InvariantCulture);
                }
                else
                {
                    throw new UserException(string.Format(format, "SkuNumber&SkuSerialXID"));
                }
            }
            else
            {
                dcx0000.sPLU = sPLUinternal;
            }
            object oIBamount0;
            if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("AmtReceived", out oIBamount0))
            {
                dcx0000.nAantal = Convert.ToUInt16(oIBamount0, NumberFormatInfo.InvariantInfo);
            }
            else
            {
                throw new UserException(string.Format(format, "AmtReceived"));
            }
            // InternalNr is optional: a missing or empty value gives 0, while an unparsable or
            // out-of-range one only traces a warning and leaves nOpdrachtNr as the new record had
            // it.
            object oIBnr0;
            if (m_dictAttributes[m_stackElement.Count - 2].TryGetValue("InternalNr", out oIBnr0))
            {
                if (0 == oIBnr0.ToString().Length)
                {
                    dcx0000.nOpdrachtNr = 0;
                }
                else
                {
                    try
                    {
                        dcx0000.nOpdrachtNr = Convert.ToUInt32(oIBnr0, NumberFormatInfo.InvariantInfo);
                    }
                    catch (FormatException)
                    {
                        Trace.TraceWarning("Unsupported InternalNr detected (and ignored)");
                    }
                    catch (OverflowException)
                    {
                        Trace.TraceWarning("Unsupported InternalNr detected (and ignored)");
                    }
                }
            }
            else
            {
                dcx0000.nOpdrachtNr = 0;
            }
            break;
        // Each serial of a trackable received row becomes its own transfer with quantity 1;
        // stores, date and InternalNr come from the Receipt element at Count-3. Rows without
        // SkuXID produce only a warning.
        case @"\Session\Receipt\ReceiptRow\ReceiptRowTrackables":
            object oRRsnsnr;
            if (m_dictAttributes[m_stackElement.Count - 2].TryGetValue("SkuXID", out oRRsnsnr))
            {
                DCInputXfer dcx0001 = new DCInputXfer();
                m_ds.Add(dcx0001);
                dcx0001.bShipment = false;
                object oRRSastoreT;
                if (m_dictAttributes[m_stackElement.Count - 3].TryGetValue("TargetStoreXID", out oRRSastoreT)
                && XID2MSS.StoreXID2MSS(Convert.ToString(oRRSastoreT, CultureInfo.InvariantCulture), out byte nRRSastoreT))
                {
                    dcx0001.nFilNaar = nRRSastoreT;
                }
                else
                {
                    throw new UserException(string.Format(format, "TargetStoreXID"));
                }
                object oRRSastores;
                if (m_dictAttributes[m_stackElement.Count - 3].TryGetValue("SourceStoreXID", out oRRSastores)
                && XID2MSS.StoreXID2MSS(Convert.ToString(oRRSastores, CultureInfo.InvariantCulture), out byte nRRSastores))
                {
                    dcx0001.bExternal = false;
                    dcx0001.nFilVan = nRRSastores;
                }
                else
                {
                    dcx0001.bExternal = true;
                    dcx0001.nFilVan = dcx0001.nFilNaar;
                }
                object oRRSdate;
                if (m_dictAttributes[m_stackElement.Count - 3].TryGetValue("ReceivedDate", out oRRSdate))
                {
                    dcx0001.dtDatum = Convert.ToDateTime(oRRSdate, DateTimeFormatInfo.InvariantInfo);
                }
                else
                {
                    throw new UserException(string.Format(format, "ReceivedDate"));
                }
                object oRRSsnsn;
                if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("SkuSerialXID", out oRRSsnsn))
                {
                    dcx0001.sPLU = Convert.ToString(oRRSsnsn, CultureInfo.InvariantCulture);
                }
                else
                {
                    throw new UserException(string.Format(format, "SkuSerialXID"));
                }
                dcx0001.nAantal = 1;
                object oRRSnr;
                if (m_dictAttributes[m_stackElement.Count - 3].TryGetValue("InternalNr", out oRRSnr))
                {
                    if (0 == oRRSnr.ToString().Length)
                    {
                        dcx0001.nOpdrachtNr = 0;
                    }
                    else
                    {
                        try
                        {
                            dcx0001.nOpdrachtNr = Convert.ToUInt32(oRRSnr, NumberFormatInfo.InvariantInfo);
                        }
                        catch (FormatException)
                        {
                            Trace.TraceWarning("Unsupported InternalNr detected (and ignored)");
                        }
                        catch (OverflowException)
                        {
                            Trace.TraceWarning("Unsupported InternalNr detected (and ignored)");
                        }
                    }
                }
                else
                {
                    dcx0001.nOpdrachtNr = 0;
                }
            }
            else
            {
                Trace.TraceWarning("Unknown SKU detected (and ignored by child)");
            }
            break;
        case @"\Session\Receipt\InternalReceipt":
            break;
        case @"\Session\Receipt\ExternalReceipt":
            break;
        case @"\Session\ShipmentOrder":
            break;
        case @"\Session\Shipment":
            break;
        case @"\Session\Shipment\ShipmentTypeInternal":
            break;
        // Shipment rows follow the receipt-row logic with bShipment set, but a row with neither
        // SkuNumber nor IsTrackable is skipped silently.
        case @"\Session\Shipment\ShipmentRow":
            string sPLUinternal3 = null;
            object oSRsnsnr;
            if (!m_dictAttributes[m_stackElement.Count - 1].TryGetValue("SkuNumber", out oSRsnsnr))
            {
                object oSRtrackable;
                if (!m_dictAttributes[m_stackElement.Count - 1].TryGetValue("IsTrackable", out oSRtrackable))
                {
                    break;
                }
                if (Convert.ToString(oSRtrackable, CultureInfo.InvariantCulture).Equals("T"))
                {
                    break; // missing SkuNumber is acceptable since it's trackable.
                }
                Trace.TraceWarning("SkuNumber missing, falling back to SkuSerialXID");
            }
            object oSRnsnsn;
            if (!m_dictAttributes[m_stackElement.Count - 1].TryGetValue("SkuXID", out oSRnsnsn))
            {
                Trace.TraceWarning("Unknown SKU detected (and processed by parent)");
            }
            else
            {
                byte[] sPLUval = new Byte[13];
                byte sPLUlnr = 0;
                uint sPLUuknr = 0;
                BarCode.PLU2MSS(Convert.ToString(oSRsnsnr, CultureInfo.InvariantCulture), ref sPLUval, ref sPLUlnr, ref sPLUuknr);
                if ((0 == sPLUlnr) && (0 != sPLUuknr))
                {
                    sPLUinternal3 = string.Format("UNKN:{0:00000000}", sPLUuknr);
                    Trace.TraceWarning("Trackable detected with superfluous SkuNumber (and semi-ignored)");
                }
            }
            DCInputXfer dcx0003 = new DCInputXfer();
            m_ds.Add(dcx0003);
            dcx0003.bShipment = true;
            object oSRastoreT;
            if (m_dictAttributes[m_stackElement.Count - 2].TryGetValue("TargetStoreXID", out oSRastoreT)
            && XID2MSS.StoreXID2MSS(Convert.ToString(oSRastoreT, CultureInfo.InvariantCulture), out byte nSRastoreT))
            {
                dcx0003.nFilNaar = nSRastoreT;
            }
            else
            {
                throw new UserException(string.Format(format, "TargetStoreXID"));
            }
            // Unlike receipts, an unmappable source store is an error here, not an external
            // transfer.
            object oSRastoreS;
            if (m_dictAttributes[m_stackElement.Count - 2].TryGetValue("SourceStoreXID", out oSRastoreS)
            && XID2MSS.StoreXID2MSS(Convert.ToString(oSRastoreS, CultureInfo.InvariantCulture), out byte nSRastoreS))
            {
                dcx0003.nFilVan = nSRastoreS;
            }
            else
            {
                throw new UserException(string.Format(format, "SourceStoreXID"));
            }
            object oSRshpd;
            if (m_dictAttributes[m_stackElement.Count - 2].TryGetValue("ShipmentDate", out oSRshpd))
            {
                dcx0003.dtDatum = Convert.ToDateTime(oSRshpd, DateTimeFormatInfo.InvariantInfo);
            }
            else
            {
                throw new UserException(string.Format(format, "ShipmentDate"));
            }
            if (string.IsNullOrEmpty(sPLUinternal3))
            {
                object oSRplu;
                if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("SkuNumber", out oSRplu))
                {
                    dcx0003.sPLU = Convert.ToString(oSRplu, CultureInfo.InvariantCulture);
                }
                else if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("SkuSerialXID", out oSRplu))
                {
                    dcx0003.sPLU = Convert.ToString(oSRplu, CultureInfo.InvariantCulture);
                }
                else
                {
                    throw new UserException(string.Format(format, "SkuNumber&SkuSerialXID"));
                }
            }
            else
            {
                dcx0003.sPLU = sPLUinternal3;
            }
            object oSRamount;
            if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("AmtShipped", out oSRamount))
            {
                dcx0003.nAantal = Convert.ToUInt16(oSRamount, NumberFormatInfo.InvariantInfo);
            }
            else
            {
                throw new UserException(string.Format(format, "AmtShipped"));
            }
            // Same InternalNr rule as for receipt rows: missing or empty gives 0, and bad values
            // only trace a warning.
            object oSRnr;
            if (m_dictAttributes[m_stackElement.Count - 2].TryGetValue("InternalNr", out oSRnr))
            {
                if (0 == oSRnr.ToString().Length)
                {
                    dcx0003.nOpdrachtNr = 0;
                }
                else
                {
                    try
                    {
                        dcx0003.nOpdrachtNr = Convert.ToUInt32(oSRnr, NumberFormatInfo.InvariantInfo);
                    }
                    catch (FormatException)
                    {
                        Trace.TraceWarning("Unsupported InternalNr detected (and ignored)");
                    }
                    catch (OverflowException)
                    {
                        Trace.TraceWarning("Unsupported InternalNr detected (and ignored)");
                    }
                }
            }
            else
            {
                dcx0003.nOpdrachtNr = 0;
            }
            break;
        // Per-serial shipment records mirror ReceiptRowTrackables: quantity 1, with stores,
        // ShipmentDate and InternalNr from the Shipment element at Count-3, and both stores
        // required.
        case @"\Session\Shipment\ShipmentRow\ShipmentRowTrackables":
            object oSRTsnsn;
            if (m_dictAttributes[m_stackElement.Count - 2].TryGetValue("SkuXID", out oSRTsnsn))
            {
                DCInputXfer dcx0004 = new DCInputXfer();
                m_ds.Add(dcx0004);
                dcx0004.bShipment = true;
                object oSRTastoreT;
                if (m_dictAttributes[m_stackElement.Count - 3].TryGetValue("TargetStoreXID", out oSRTastoreT)
                && XID2MSS.StoreXID2MSS(Convert.ToString(oSRTastoreT, CultureInfo.InvariantCulture), out byte nSRTastoreT))
                {
                    dcx0004.nFilNaar = nSRTastoreT;
                }
                else
                {
                    throw new UserException(string.Format(format, "TargetStoreXID"));
                }
                object oSRTastoreS;
                if (m_dictAttributes[m_stackElement.Count - 3].TryGetValue("SourceStoreXID", out oSRTastoreS)
                && XID2MSS.StoreXID2MSS(Convert.ToString(oSRTastoreS, CultureInfo.InvariantCulture), out byte nSRTastoreS))
                {
                    dcx0004.nFilVan = nSRTastoreS;
                }
                else
                {
                    throw new UserException(string.Format(format, "SourceStoreXID"));
                }
                object oSRTshpd;
                if (m_dictAttributes[m_stackElement.Count - 3].TryGetValue("ShipmentDate", out oSRTshpd))
                {
                    dcx0004.dtDatum = Convert.ToDateTime(oSRTshpd, DateTimeFormatInfo.InvariantInfo);
                }
                else
                {
                    throw new UserException(string.Format(format, "ShipmentDate"));
                }
                object oSRTsnsn0;
                if (m_dictAttributes[m_stackElement.Count - 1].TryGetValue("SkuSerialXID", out oSRTsnsn0))
                {
                    dcx0004.sPLU = Convert.ToString(oSRTsnsn0, CultureInfo.InvariantCulture);
                }
                else
                {
                    throw new UserException(string.Format(format, "SkuSerialXID"));
                }
                dcx0004.nAantal = 1;
                object oSRTnr;
                if (m_dictAttributes[m_stackElement.Count - 3].TryGetValue("InternalNr", out oSRTnr))
                {
                    if (0 == oSRTnr.ToString().Length)
                    {
                        dcx0004.nOpdrachtNr = 0;
                    }
                    else
                    {
                        try
                        {
                            dcx0004.nOpdrachtNr = Convert.ToUInt32(oSRTnr, NumberFormatInfo.InvariantInfo);
                        }
                        catch (FormatException)
                        {
                            Trace.TraceWarning("Unsupported InternalNr detected (and ignored)");
                        }
                        catch (OverflowException)
                        {
                            Trace.TraceWarning("Unsupported InternalNr detected (and ignored)");
                        }
                    }
                }
                else
                {
                    dcx0004.nOpdrachtNr = 0;
                }
            }
            else
            {
                Trace.TraceWarning("Unknown SKU detected (and ignored by child)");
            }
            break;
        // Unknown paths are traced at information level and otherwise skipped, so they do not stop
        // processing.
        default:
            Trace.TraceInformation("{0} tag not supported", sElementPath);
            break;
        }
    }

    /// <summary>
    /// Reads one file through a schema-validating reader, passes each start tag with its attributes
    /// to ProcessTag, flushes the last transaction and renames the file to .prc. Any exception,
    /// whether from validation, conversion or a missing attribute, leaves the method before the
    /// rename, so a file that fails keeps its name.
    /// </summary>
    public void Process(string sFile)
    {
        if (sFile == null)
        {
            throw new ArgumentNullException();
        }

        XmlSchemaSet schemas = new XmlSchemaSet();
        // The schema is loaded from a fixed absolute path for its target namespace; validation
        // against it also types the attribute values that are read later.
        schemas.Add("http://www.retailschema.example/schema/quarolix2ex", @"\OSC\BIN\QUAROLIX2ExR2.xsd");

        XmlReaderSettings xmlReaderSettings = new XmlReaderSettings();
        xmlReaderSettings.IgnoreComments = true;
        xmlReaderSettings.IgnoreProcessingInstructions = true;
        xmlReaderSettings.IgnoreWhitespace = true;
        xmlReaderSettings.ValidationType = ValidationType.Schema;
        xmlReaderSettings.Schemas = schemas;
        // Validation errors go to the handler below, which throws, so the first error stops
        // reading.
        xmlReaderSettings.ValidationEventHandler += new ValidationEventHandler(xmlReaderSettings_ValidationEventHandler);

        XmlReader xmlReader = XmlReader.Create(sFile, xmlReaderSettings);

        while (xmlReader.Read())
        {
            if (xmlReader.IsStartElement())
            {
                // A start tag opens a level, and its attributes go into a fresh dictionary in the
                // slot for this depth, replacing whatever a previous sibling left there.
                PushElement(xmlReader.Name);

                m_dictAttributes[m_stackElement.Count - 1] = new Dictionary<string, object>();
                if (xmlReader.HasAttributes)
                {
                    while (xmlReader.MoveToNextAttribute())
                    {
                        // ReadContentAsObject returns schema-typed values, which is why later code
                        // converts through Convert and why the TransactionTotalTypeId test
                        // compares against a boxed int.
                        m_dictAttributes[m_stackElement.Count - 1].Add(xmlReader.Name, xmlReader.ReadContentAsObject());
                    }
                    // Returning to the element node is needed before IsEmptyElement is read below.
                    xmlReader.MoveToElement();
                }

                ProcessTag();

                // Self-closing elements produce no end-tag node, so their level is closed right
                // after processing.
                if (xmlReader.IsEmptyElement)
                {
                    PopElement();
                }
            }
            else
            {
                // Non-start nodes are treated as end tags and close one level.
                PopElement();
            }
        }

        // No later Transaction element flushes the last transaction, so it is emitted here.
        PostProcessTags();

        xmlReader.Close();

        FileInfo fileInfo = new FileInfo(sFile);
        // The rename marks the file as processed; FileInfo.MoveTo throws IOException if a file
        // with the .prc name already exists.
        fileInfo.MoveTo(Path.ChangeExtension(fileInfo.FullName, ".prc"));
    }

    /// <summary>
    /// Writes the validation message to the console, then throws UserException wrapping the schema
    /// exception; it surfaces from XmlReader.Read inside Process.
    /// </summary>
    private static void xmlReaderSettings_ValidationEventHandler(object sender, ValidationEventArgs e)
    {
        Console.WriteLine("Schema Validation Error: {0}", e.Message);
        throw new UserException(e.Message, e.Exception);
    }

}
