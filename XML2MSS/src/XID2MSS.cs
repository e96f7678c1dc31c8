/*
 * Maps string keys held in the local database's adapter tables to small numeric codes, currency
 * symbols or reason descriptions. Every public lookup follows one pattern: on its first call it
 * gets a working connection string from the shared ConnectionString property, reads one query into
 * a fresh dictionary, and skips rows whose code will not convert or whose key repeats. It then
 * stores that dictionary in its own static field. After that, each call is only a dictionary
 * lookup that returns true on a hit and passes the mapped value out. Keys are trimmed when stored
 * but not when looked up, and they compare case-sensitively, so callers must pass keys exactly as
 * stored. Tender and currency codes of the form 'TT/NN' are packed into one ushort and split back
 * into two bytes on lookup.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Data;
using System.Data.SqlClient;

/// <summary>
/// Each lookup loads its whole table from the local database on first use and keeps it in memory
/// for the life of the process. Once a load succeeds, later calls never go back to the database,
/// so changes made after it are not seen.
/// </summary>
internal static class XID2MSS
{
	#region private static members
	/// <summary>
	/// Stays null until a candidate connection has been opened once; after that the getter returns
	/// it without testing the server again.
	/// </summary>
	private static string connectionString = null;
	/// <summary>
	/// Shared by every lookup below, so the first lookup of the process pays for the connection
	/// probe. Until a candidate succeeds, each read probes again and throws again when none
	/// answers.
	/// </summary>
	private static string ConnectionString
	{
		get
		{
			if(connectionString == null)
			{
				// Candidates are tried in array order, so their order is their priority: the named
				// instance is preferred over the default one.
				string[] aConnectionString = {
					@"Data Source=(local)\ACA;Initial Catalog=OSCdb;Integrated Security=SSPI",
					@"Data Source=(local);Initial Catalog=OSCdb;Integrated Security=SSPI",
				};

				// Each candidate is opened and closed only to prove it works. Open failures of the
				// two caught kinds are swallowed so the next candidate can be tried, while any
				// other exception from Open or the constructor propagates.
				for(int i = 0; i < aConnectionString.GetLength(0); i++)
				{
					using(SqlConnection oConnection = new SqlConnection(aConnectionString[i]))
					{
						try
						{
							oConnection.Open();
							// Set only after Open returned, so a candidate that fails to open
							// never becomes the cached value.
							connectionString = @aConnectionString[i];
						}
						catch(InvalidOperationException)
						{
						}
						catch(SqlException)
						{
						}
						finally
						{
							oConnection.Close();
						}
					}
					// Stops at the first candidate that opened, so later entries are never tried
					// once an earlier one works.
					if(connectionString != null)
					{
						break;
					}
				}

				// Reached with null only when every candidate failed. The error goes out as a
				// UserException, and the field stays null so a later read tries again.
				if(connectionString == null)
				{
					throw new UserException(@"Couldn't connect to: Data Source=(local)[\ACA]");
				}
			}

			return connectionString;
		}
	}
	#endregion private static members

	#region public static methods
	#region StoreXID
	/// <summary>
	/// Null until a load has completed; the value is a store code parsed into a byte.
	/// </summary>
	private static Dictionary<string, byte> dictStoreXID2MSS;
	public static bool StoreXID2MSS(string StoreXID, out byte nFil)
	{
		// The cache is assigned only once all its rows are read, so a load that fails is tried
		// again by the next call.
		if(dictStoreXID2MSS == null)
		{
			Dictionary<string, byte> dict = new Dictionary<string, byte>();

			using(SqlConnection oConnection = new SqlConnection(ConnectionString))
			{
				try
				{
					oConnection.Open();

					// The second SELECT adds a fallback key '[Unknown:<StoreId>]' for every store
					// of the accepted types. STR pads the number on the left and LTRIM removes
					// that padding, so StoreId 17 yields '[Unknown:17]'. UNION drops only rows
					// that are identical in both columns.
					SqlCommand oCommand = new SqlCommand(@"
							SELECT	StoreXID
							,		StoreCode
							FROM	OESI_StoreAdapter
							WHERE	StoreXID	IS NOT NULL
							AND		StoreCode	IS NOT NULL
							AND		StoreType	IN ('P', 'W', 'X')
							UNION
							SELECT	'[Unknown:'+LTRIM(STR(StoreId))+']' AS StoreXID
							,		StoreCode
							FROM	ScStore
							WHERE	StoreId		IS NOT NULL
							AND		StoreCode	IS NOT NULL
							AND		StoreType	IN ('P', 'W', 'X')
						",
					oConnection);

					// Cancelling the command before closing the reader lets Close return without
					// reading any rows left behind when the loop ends early on an exception.
					SqlDataReader oReader = oCommand.ExecuteReader(CommandBehavior.SingleResult);
					try
					{
						while(oReader.Read())
						{
							try
							{
								// Non-numeric codes raise FormatException and are skipped below. A
								// number outside 0–255 raises OverflowException instead; that is
								// not one of the skipped cases, so it ends the whole load and
								// nothing is cached.
								byte nNr = Convert.ToByte(oReader.GetString(1), NumberFormatInfo.InvariantInfo);
								// Dictionary.Add throws ArgumentException on a repeated key, so
								// the first row read for a key wins and later ones are only
								// logged. The query has no ORDER BY, so which row comes first is
								// up to the server.
								dict.Add(oReader.GetString(0).Trim(), nNr);
								Trace.TraceInformation(@"{0,12:C}: {1,52:C} #: {2,3:##0}", "StoreXID", oReader.GetString(0), nNr);
							}
							catch(FormatException)
							{
								Trace.TraceWarning("Unsupported code detected (and ignored)");
							}
							catch(ArgumentException)
							{
								Trace.TraceWarning("Duplicate XID detected (and ignored)");
							}
							catch(Exception e)
							{
								throw e;
							}
						}
					}
					finally
					{
						oCommand.Cancel();
						oReader.Close();
					}

				}
				catch(InvalidOperationException e)
				{
					throw e;
				}
				catch(SqlException e)
				{
					throw e;
				}
				finally
				{
					oConnection.Close();
				}
			}
			dictStoreXID2MSS = dict;
		}

		// On a miss, TryGetValue sets nFil to 0 and returns false, so the caller must check the
		// result before using nFil.
		return dictStoreXID2MSS.TryGetValue(StoreXID, out nFil);
	}
	#endregion StoreXID

	#region StoreXID-ISO4217
	/// <summary>
	/// Holds the currency symbol of each store, trimmed, keyed the same way as the store code
	/// lookup, including the '[Unknown:&lt;StoreId&gt;]' fallback keys.
	/// </summary>
	private static Dictionary<string, string> dictStoreXID2ISO4217;
	public static bool StoreXID2ISO4217(string StoreXID, out string sISO4217)
	{
		if(dictStoreXID2ISO4217 == null)
		{
			Dictionary<string, string> dict = new Dictionary<string, string>();

			using(SqlConnection oConnection = new SqlConnection(ConnectionString))
			{
				try
				{
					oConnection.Open();

					// Both branches join through the store to its currency, so a store without a
					// currency row produces no key here even if it has a store code.
					SqlCommand oCommand = new SqlCommand(@"
							SELECT	A.StoreXID
							,		C.CurrencyIntlSymbol
							FROM	OESI_StoreAdapter		AS A
							JOIN	ScStore					AS S
							ON		A.StoreId				=  S.StoreId
							JOIN	ScCurrency				AS C
							ON		S.StoreCurrencyId		=  C.CurrencyId
							WHERE	A.StoreXID				IS NOT NULL
							AND		C.CurrencyIntlSymbol	IS NOT NULL
							AND		S.StoreType				IN ('P', 'W', 'X')
							UNION
							SELECT	'[Unknown:'+LTRIM(STR(S.StoreId))+']' AS StoreXID
							,		C.CurrencyIntlSymbol
							FROM	ScStore					AS S
							JOIN	ScCurrency				AS C
							ON		S.StoreCurrencyId		=  C.CurrencyId
							WHERE	S.StoreId				IS NOT NULL
							AND		C.CurrencyIntlSymbol	IS NOT NULL
							AND		S.StoreType				IN ('P', 'W', 'X')
						",
					oConnection);

					SqlDataReader oReader = oCommand.ExecuteReader(CommandBehavior.SingleResult);
					try
					{
						while(oReader.Read())
						{
							try
							{
								// Nothing is converted here, so the FormatException handler below
								// never fires for this loop; only repeated keys are skipped.
								dict.Add(oReader.GetString(0).Trim(), oReader.GetString(1).Trim());
								Trace.TraceInformation(@"{0,12:C}: {1,52:C} ¤: {2,3}", "StoreXID", oReader.GetString(0), oReader.GetString(1));
							}
							catch(FormatException)
							{
								Trace.TraceWarning("Unsupported code detected (and ignored)");
							}
							catch(ArgumentException)
							{
								Trace.TraceWarning("Duplicate XID detected (and ignored)");
							}
							catch(Exception e)
							{
								throw e;
							}
						}
					}
					finally
					{
						oCommand.Cancel();
						oReader.Close();
					}

				}
				catch(InvalidOperationException e)
				{
					throw e;
				}
				catch(SqlException e)
				{
					throw e;
				}
				finally
				{
					oConnection.Close();
				}
			}
			dictStoreXID2ISO4217 = dict;
		}

		// On a miss sISO4217 is null and the result is false.
		return dictStoreXID2ISO4217.TryGetValue(StoreXID, out sISO4217);
	}
	#endregion StoreXID-ISO4217

	#region TerminalXID
	/// <summary>
	/// Terminal codes as bytes; unlike the store lookups there are no '[Unknown:...]' fallback
	/// keys, because that branch of the query is commented out.
	/// </summary>
	private static Dictionary<string, byte> dictTerminalXID2MSS;
	public static bool TerminalXID2MSS(string TerminalXID, out byte nKassa)
	{
		if(dictTerminalXID2MSS == null)
		{
			Dictionary<string, byte> dict = new Dictionary<string, byte>();

			using(SqlConnection oConnection = new SqlConnection(ConnectionString))
			{
				try
				{
					oConnection.Open();

					SqlCommand oCommand = new SqlCommand(@"
							SELECT	TerminalXID
							,		TerminalCode
							FROM	OESI_TerminalAdapter
							WHERE	TerminalXID		IS NOT NULL
							AND		TerminalCode	IS NOT NULL
						--	UNION	--	StoreCenter will not provide a unique '[Unknown:...]' value for TerminalXID
						--	SELECT	'[Unknown:'+LTRIM(STR(TerminalId))+']' AS TerminalXID
						--	,		TerminalNumber	AS TerminalCode
						--	FROM	ScTerminal
						--	WHERE	TerminalId		IS NOT NULL
						--	AND		TerminalNumber	IS NOT NULL
						",
					oConnection);

					SqlDataReader oReader = oCommand.ExecuteReader(CommandBehavior.SingleResult);
					try
					{
						while(oReader.Read())
						{
							try
							{
								// Same parsing rule as the store code: non-numeric codes are
								// skipped, and a value above 255 stops the load.
								byte nNr = Convert.ToByte(oReader.GetString(1), NumberFormatInfo.InvariantInfo);
								dict.Add(oReader.GetString(0).Trim(), nNr);
								Trace.TraceInformation(@"{0,12:C}: {1,52:C} #: {2,2:#0}", "TerminalXID", oReader.GetString(0), nNr);
							}
							catch(FormatException)
							{
								Trace.TraceWarning("Unsupported code detected (and ignored)");
							}
							catch(ArgumentException)
							{
								Trace.TraceWarning("Duplicate XID detected (and ignored)");
							}
							catch(Exception e)
							{
								throw e;
							}
						}
					}
					finally
					{
						oCommand.Cancel();
						oReader.Close();
					}

				}
				catch(InvalidOperationException e)
				{
					throw e;
				}
				catch(SqlException e)
				{
					throw e;
				}
				finally
				{
					oConnection.Close();
				}
			}
			dictTerminalXID2MSS = dict;
		}

		// Returns false and sets nKassa to 0 for any key not in the adapter table.
		return dictTerminalXID2MSS.TryGetValue(TerminalXID, out nKassa);
	}
	#endregion TerminalXID

	#region EmployeeXID
	/// <summary>
	/// Employee numbers as ushort, so values 0–65535 are accepted.
	/// </summary>
	private static Dictionary<string, ushort> dictEmployeeXID2MSS;
	public static bool EmployeeXID2MSS(string EmployeeXID, out ushort nVerk)
	{
		if(dictEmployeeXID2MSS == null)
		{
			Dictionary<string, ushort> dict = new Dictionary<string, ushort>();

			using(SqlConnection oConnection = new SqlConnection(ConnectionString))
			{
				try
				{
					oConnection.Open();

					// The fallback branch uses the login name as the number, so only employees
					// whose login name parses as an integer in range get an
					// '[Unknown:<EmployeeId>]' key; other login names hit FormatException and are
					// skipped.
					SqlCommand oCommand = new SqlCommand(@"
							SELECT	EmployeeXID
							,		EmployeeNr
							FROM	OESI_EmployeeAdapter
							WHERE	EmployeeXID		IS NOT NULL
							AND		EmployeeNr		IS NOT NULL
							UNION
							SELECT	'[Unknown:'+LTRIM(STR(EmployeeId))+']' AS EmployeeXID
							,		LogName			AS EmployeeNr
							FROM	ScEmployee
							WHERE	EmployeeId		IS NOT NULL
							AND		LogName			IS NOT NULL
							AND		EmployeeId		<> 0	--	skip the Administrator (which is not known to the external system)
						",
					oConnection);

					SqlDataReader oReader = oCommand.ExecuteReader(CommandBehavior.SingleResult);
					try
					{
						while(oReader.Read())
						{
							try
							{
								// A login name such as "1234" converts to 1234. A name like
								// "admin" is skipped, while "70000" overflows and aborts the load.
								ushort nNr = Convert.ToUInt16(oReader.GetString(1), NumberFormatInfo.InvariantInfo);
								dict.Add(oReader.GetString(0).Trim(), nNr);
								Trace.TraceInformation(@"{0,12:C}: {1,52:C} #: {2,3:##0}", "EmployeeXID", oReader.GetString(0), nNr);
							}
							catch(FormatException)
							{
								Trace.TraceWarning("Unsupported code detected (and ignored)");
							}
							catch(ArgumentException)
							{
								Trace.TraceWarning("Duplicate XID detected (and ignored)");
							}
							catch(Exception e)
							{
								throw e;
							}
						}
					}
					finally
					{
						oCommand.Cancel();
						oReader.Close();
					}

				}
				catch(InvalidOperationException e)
				{
					throw e;
				}
				catch(SqlException e)
				{
					throw e;
				}
				finally
				{
					oConnection.Close();
				}
			}
			dictEmployeeXID2MSS = dict;
		}

		return dictEmployeeXID2MSS.TryGetValue(EmployeeXID, out nVerk);
	}
	#endregion EmployeeXID

	#region TenderXID
	/// <summary>
	/// Each value packs the tender type in the high byte and the tender number in the low byte.
	/// </summary>
	private static Dictionary<string, ushort> dictTenderXID2MSS;
	public static bool TenderXID2MSS(string TenderXID, out byte nType, out byte nNr)
	{
		if(dictTenderXID2MSS == null)
		{
			Dictionary<string, ushort> dict = new Dictionary<string, ushort>();

			using(SqlConnection oConnection = new SqlConnection(ConnectionString))
			{
				try
				{
					oConnection.Open();

					// The LIKE pattern admits only two digits, a slash and two digits, so both
					// parts parse and stay within 0–99, and no conversion error is expected from
					// these rows.
					SqlCommand oCommand = new SqlCommand(@"
							SELECT	ExternalTenderXID
							,		ExternalTenderCode
							FROM	OESI_ExternalTender
							WHERE	ExternalTenderXID	IS NOT NULL
							AND		ExternalTenderCode	IS NOT NULL
							AND		ExternalTenderCode	LIKE '[0-9][0-9]/[0-9][0-9]'	--	ForeignCash is exported as '06' and should be skipped
						",
					oConnection);

					SqlDataReader oReader = oCommand.ExecuteReader(CommandBehavior.SingleResult);
					try
					{
						while(oReader.Read())
						{
							try
							{
								// The limit of 2 means a code splits into at most two parts, type
								// and number; the pattern above guarantees exactly two.
								string[] aNr = oReader.GetString(1).Split(new char[] {'/'}, 2);
								byte nTenderType = Convert.ToByte(aNr[0], NumberFormatInfo.InvariantInfo);
								byte nTenderNr = Convert.ToByte(aNr[1], NumberFormatInfo.InvariantInfo);
								// For a code of "03/12" the type is 3 and the number 12, so the
								// stored value is (3 << 8) | 12 = 780, which is 0x030C.
								ushort nTypeNr = (ushort)((nTenderType << 8) | nTenderNr);
								dict.Add(oReader.GetString(0).Trim(), nTypeNr);
								Trace.TraceInformation(@"{0,12:C}: {1,52:C} #: {2,2:00}/{3,2:00}", "TenderXID", oReader.GetString(0), nTenderType, nTenderNr);
							}
							catch(FormatException)
							{
								Trace.TraceWarning("Unsupported code detected (and ignored)");
							}
							catch(ArgumentException)
							{
								Trace.TraceWarning("Duplicate XID detected (and ignored)");
							}
							catch(Exception e)
							{
								throw e;
							}
						}
					}
					finally
					{
						oCommand.Cancel();
						oReader.Close();
					}

				}
				catch(InvalidOperationException e)
				{
					throw e;
				}
				catch(SqlException e)
				{
					throw e;
				}
				finally
				{
					oConnection.Close();
				}
			}
			dictTenderXID2MSS = dict;
		}

		// On a miss TryGetValue leaves nValue at 0, so both out bytes become 0 and only the
		// returned flag tells a miss apart from a real "00/00" code.
		ushort nValue;
		bool bSuccess = dictTenderXID2MSS.TryGetValue(TenderXID, out nValue);

		// Reverses the packing: 780 >> 8 gives type 3, and 780 & 0xFF gives number 12.
		nType = (byte)(nValue >> 8);
		nNr = (byte)(nValue & 0x00FF);

		return bSuccess;
	}
	#endregion TenderXID

	#region CurrencyXID
	/// <summary>
	/// Same packed layout as the tender lookup, keyed by the currency code text.
	/// </summary>
	private static Dictionary<string, ushort> dictCurrencyXID2MSS;
	public static bool CurrencyXID2MSS(string CurrencyXID, out byte nType, out byte nNr)
	{
		if(dictCurrencyXID2MSS == null)
		{
			Dictionary<string, ushort> dict = new Dictionary<string, ushort>();

			using(SqlConnection oConnection = new SqlConnection(ConnectionString))
			{
				try
				{
					oConnection.Open();

					// The filter admits only codes starting with "06/", so every stored value has
					// 6 in its high byte. "06/02", for example, is stored as (6 << 8) | 2 = 1538.
					SqlCommand oCommand = new SqlCommand(@"	
							SELECT	CurrencyCode		AS ExternalCurrencyXID	--	Our ISO CurrencyCode is used a the hardcoded XID
							,		CurrencyXID			AS ExternalCurrencyCode	--	This column has a misleading name, as it holds the ExternalCode - NOT the XID
							FROM	OESI_CurrencyAdapter
							WHERE	CurrencyXID			IS NOT NULL
							AND		CurrencyCode		IS NOT NULL
							AND		CurrencyXID			LIKE '06/[0-9][0-9]'	--	this is where the ForeignCash's ExternalCode is kept
						",
					oConnection);

					SqlDataReader oReader = oCommand.ExecuteReader(CommandBehavior.SingleResult);
					try
					{
						while(oReader.Read())
						{
							try
							{
								string[] aNr = oReader.GetString(1).Split(new char[] {'/'}, 2);
								byte nCurrencyType = Convert.ToByte(aNr[0], NumberFormatInfo.InvariantInfo);
								byte nCurrencyNr = Convert.ToByte(aNr[1], NumberFormatInfo.InvariantInfo);
								// Packed the same way as tender codes so both lookups can share
								// the type/number split on the way out.
								ushort nTypeNr = (ushort)((nCurrencyType << 8) | nCurrencyNr);
								dict.Add(oReader.GetString(0).Trim(), nTypeNr);
								Trace.TraceInformation(@"{0,12:C}: {1,52:C} #: {2,2:00}/{3,2:00}", "CurrencyXID", oReader.GetString(0), nCurrencyType, nCurrencyNr);
							}
							catch(FormatException)
							{
								Trace.TraceWarning("Unsupported code detected (and ignored)");
							}
							catch(ArgumentException)
							{
								Trace.TraceWarning("Duplicate XID detected (and ignored)");
							}
							catch(Exception e)
							{
								throw e;
							}
						}
					}
					finally
					{
						oCommand.Cancel();
						oReader.Close();
					}

				}
				catch(InvalidOperationException e)
				{
					throw e;
				}
				catch(SqlException e)
				{
					throw e;
				}
				finally
				{
					oConnection.Close();
				}
			}
			dictCurrencyXID2MSS = dict;
		}

		ushort nValue;
		bool bSuccess = dictCurrencyXID2MSS.TryGetValue(CurrencyXID, out nValue);

		// On a miss both bytes are 0, even though every real entry here has type 6.
		nType = (byte)(nValue >> 8);
		nNr = (byte)(nValue & 0x00FF);

		return bSuccess;
	}
	#endregion CurrencyXID

	#region TaxXID
	/// <summary>
	/// Tax codes as bytes, keyed by the tax key and by '[Unknown:&lt;TaxId&gt;]'.
	/// </summary>
	private static Dictionary<string, byte> dictTaxXID2MSS;
	public static bool TaxXID2MSS(string TaxXID, out byte nBTW)
	{
		if(dictTaxXID2MSS == null)
		{
			Dictionary<string, byte> dict = new Dictionary<string, byte>();

			using(SqlConnection oConnection = new SqlConnection(ConnectionString))
			{
				try
				{
					oConnection.Open();

					// IsNULL falls back to the key text as the code when TaxCode is empty. A row
					// keyed "2" with no code therefore maps to 2, while a non-numeric key with no
					// code fails to convert and is skipped. The second branch reads the same table
					// and keeps any row that has at least one of the two columns set.
					SqlCommand oCommand = new SqlCommand(@"
							SELECT	TaxXID
							,		IsNULL(TaxCode, TaxXID)	AS TaxCode
							FROM	OESI_TaxAdapter
							WHERE	TaxXID	IS NOT NULL
							UNION
							SELECT	'[Unknown:'+LTRIM(STR(TaxId))+']' AS TaxXID
							,		IsNULL(TaxCode, TaxXID)	AS TaxCode
							FROM	OESI_TaxAdapter
							WHERE	
							(		TaxXID	IS NOT NULL
							OR		TaxCode	IS NOT NULL
							)
						",
					oConnection);

					SqlDataReader oReader = oCommand.ExecuteReader(CommandBehavior.SingleResult);
					try
					{
						while(oReader.Read())
						{
							try
							{
								// When the fallback text is not a number, FormatException skips
								// just that row; the rest of the table still loads.
								byte nNr = Convert.ToByte(oReader.GetString(1), NumberFormatInfo.InvariantInfo);
								dict.Add(oReader.GetString(0).Trim(), nNr);
								Trace.TraceInformation(@"{0,12:C}: {1,52:C} #: {2,2:#0}", "TaxXID", oReader.GetString(0), nNr);
							}
							catch(FormatException)
							{
								Trace.TraceWarning("Unsupported code detected (and ignored)");
							}
							catch(ArgumentException)
							{
								Trace.TraceWarning("Duplicate XID detected (and ignored)");
							}
							catch(Exception e)
							{
								throw e;
							}
						}
					}
					finally
					{
						oCommand.Cancel();
						oReader.Close();
					}

				}
				catch(InvalidOperationException e)
				{
					throw e;
				}
				catch(SqlException e)
				{
					throw e;
				}
				finally
				{
					oConnection.Close();
				}
			}
			dictTaxXID2MSS = dict;
		}

		// Returns false and sets nBTW to 0 when the key is absent.
		return dictTaxXID2MSS.TryGetValue(TaxXID, out nBTW);
	}
	#endregion TaxXID

	#region TogTreeXID
	/// <summary>
	/// Turnover group numbers as ushort, read only from level-4 tree nodes.
	/// </summary>
	private static Dictionary<string, ushort> dictTogTreeXID2MSS;
	public static bool TogTreeXID2MSS(string TogTreeXID, out ushort nOzGrp)
	{
		if(dictTogTreeXID2MSS == null)
		{
			Dictionary<string, ushort> dict = new Dictionary<string, ushort>();

			using(SqlConnection oConnection = new SqlConnection(ConnectionString))
			{
				try
				{
					oConnection.Open();

					// The first branch reaches the turnover group through the adapter's node id.
					// The second adds '[Unknown:<TogTreeId>]' keys for every level-4 node, so a
					// node can be found under both kinds of key.
					SqlCommand oCommand = new SqlCommand(@"
							SELECT	A.TogTreeXID
							,		T.TurnOverGroup
							FROM	OESI_TogTreeAdapter	AS A
							JOIN	ScTogTree			AS T
							ON		A.TogTreeId			=  T.TogTreeId
							WHERE	A.TogTreeXID		IS NOT NULL
							AND		T.TurnOverGroup		IS NOT NULL
							AND		T.TogLevelId		=  4	--	TurnOverGroup for other levels can't be converted to a number and is non-unique
							UNION
							SELECT	'[Unknown:'+LTRIM(STR(TogTreeId))+']' AS TogTreeXID
							,		TurnOverGroup
							FROM	ScTogTree
							WHERE	TogTreeId			IS NOT NULL
							AND		TurnOverGroup		IS NOT NULL
							AND		TogLevelId			=  4	--	TurnOverGroup for other levels can't be converted to a number and is non-unique
						",
					oConnection);

					SqlDataReader oReader = oCommand.ExecuteReader(CommandBehavior.SingleResult);
					try
					{
						while(oReader.Read())
						{
							try
							{
								// Groups parse into 0–65535. Non-numeric text is skipped, and
								// larger numbers stop the load.
								ushort nNr = Convert.ToUInt16(oReader.GetString(1), NumberFormatInfo.InvariantInfo);
								dict.Add(oReader.GetString(0).Trim(), nNr);
								Trace.TraceInformation(@"{0,12:C}: {1,52:C} #: {2,4:###0}", "TogTreeXID", oReader.GetString(0), nNr);
							}
							catch(FormatException)
							{
								Trace.TraceWarning("Unsupported code detected (and ignored)");
							}
							catch(ArgumentException)
							{
								Trace.TraceWarning("Duplicate XID detected (and ignored)");
							}
							catch(Exception e)
							{
								throw e;
							}
						}
					}
					finally
					{
						oCommand.Cancel();
						oReader.Close();
					}

				}
				catch(InvalidOperationException e)
				{
					throw e;
				}
				catch(SqlException e)
				{
					throw e;
				}
				finally
				{
					oConnection.Close();
				}
			}
			dictTogTreeXID2MSS = dict;
		}

		return dictTogTreeXID2MSS.TryGetValue(TogTreeXID, out nOzGrp);
	}
	#endregion TogTreeXID

	#region ExternalReason
	/// <summary>
	/// Reason codes as bytes, taken straight from the adapter table with no fallback keys.
	/// </summary>
	private static Dictionary<string, byte> dictReasonXID2MSS;
	public static bool ReasonXID2MSS(string ReasonXID, out byte nReason)
	{
		if(dictReasonXID2MSS == null)
		{
			Dictionary<string, byte> dict = new Dictionary<string, byte>();

			using(SqlConnection oConnection = new SqlConnection(ConnectionString))
			{
				try
				{
					oConnection.Open();

					// No category filter is applied here, unlike the description lookup below, so
					// every reason with both columns set is a candidate.
					SqlCommand oCommand = new SqlCommand(@"
							SELECT	ExternalReasonXID
							,		ExternalReasonCode
							FROM	OESI_ExternalReasonAdapter
							WHERE	ExternalReasonXID	IS NOT NULL
							AND		ExternalReasonCode	IS NOT NULL
						",
					oConnection);

					SqlDataReader oReader = oCommand.ExecuteReader(CommandBehavior.SingleResult);
					try
					{
						while(oReader.Read())
						{
							try
							{
								// Same rule as the other byte codes: non-numeric codes are
								// skipped, and values above 255 abort the load.
								byte nNr = Convert.ToByte(oReader.GetString(1), NumberFormatInfo.InvariantInfo);
								dict.Add(oReader.GetString(0).Trim(), nNr);
								Trace.TraceInformation(@"{0,12:C}: {1,52:C} #: {2,2:#0}", "ReasonXID", oReader.GetString(0), nNr);
							}
							catch(FormatException)
							{
								Trace.TraceWarning("Unsupported code detected (and ignored)");
							}
							catch(ArgumentException)
							{
								Trace.TraceWarning("Duplicate XID detected (and ignored)");
							}
							catch(Exception e)
							{
								throw e;
							}
						}
					}
					finally
					{
						oCommand.Cancel();
						oReader.Close();
					}

				}
				catch(InvalidOperationException e)
				{
					throw e;
				}
				catch(SqlException e)
				{
					throw e;
				}
				finally
				{
					oConnection.Close();
				}
			}
			dictReasonXID2MSS = dict;
		}

		// A miss returns false and sets nReason to 0.
		return dictReasonXID2MSS.TryGetValue(ReasonXID, out nReason);
	}
	#endregion ExternalReason

	#region ExternalReasonDescription
	/// <summary>
	/// Holds one trimmed description per reason key, chosen by language preference.
	/// </summary>
	private static Dictionary<string, string> dictReasonXID2Desc;
	public static bool ReasonXID2Desc(string ReasonXID, out string sReason)
	{
		if(dictReasonXID2Desc == null)
		{
			Dictionary<string, string> dict = new Dictionary<string, string>();

			using(SqlConnection oConnection = new SqlConnection(ConnectionString))
			{
				try
				{
					// Blank descriptions are already excluded by the query, so every stored text
					// is non-empty before trimming. A text of only spaces passes the filter and is
					// stored as an empty string.
					oConnection.Open();

					//	description values: only the filled ones and log a message if more than one
					SqlCommand oCommand = new SqlCommand(@"
							SELECT		ERA.ExternalReasonXID
							,			ERD.ExternalReasonDesc
							FROM		OESI_ExternalReasonAdapter	AS ERA
							INNER JOIN	ScExternalReasonDesc		AS ERD
							ON			ERA.ExternalReasonId		=  ERD.ExternalReasonId
							WHERE		ERA.ReasonCategoryId		=  40
							AND			ERA.ExternalReasonXID		IS NOT NULL
							AND			ERD.ExternalReasonDesc		IS NOT NULL
							AND			ERD.ExternalReasonDesc		<> ''
							ORDER BY	(CASE ERD.LanguageId WHEN 1043 THEN 0 WHEN 1033 THEN 1 ELSE ERD.LanguageId END)	--	prefer dutch, then english, then whatever
						",
					oConnection);

					// Rows arrive in the preferred-language order, and the loop relies on that:
					// whichever description for a key is read first is the one kept.
					SqlDataReader oReader = oCommand.ExecuteReader(CommandBehavior.SingleResult);
					try
					{
						while(oReader.Read())
						{
							try
							{
								// For a reason with Dutch and English texts, the Dutch row sorts
								// first and is added. The English row then throws on Add and is
								// dropped.
								dict.Add(oReader.GetString(0).Trim(), oReader.GetString(1).Trim());
								Trace.TraceInformation(@"{0,12:C}: {1,52:C} $: {2}", "ReasonXID", oReader.GetString(0), oReader.GetString(1));
							}
							catch(ArgumentException)
							{
								// Repeats are expected here, one per extra language, so they are
								// logged at information level rather than as warnings.
								Trace.TraceInformation("Duplicate XID detected (and ignored)");
							}
							catch(Exception e)
							{
								throw e;
							}
						}
					}
					finally
					{
						oCommand.Cancel();
						oReader.Close();
					}

				}
				catch(InvalidOperationException e)
				{
					throw e;
				}
				catch(SqlException e)
				{
					throw e;
				}
				finally
				{
					oConnection.Close();
				}
			}
			dictReasonXID2Desc = dict;
		}

		// Returns false with sReason null for a key that has no usable description in the filtered
		// category.
		return dictReasonXID2Desc.TryGetValue(ReasonXID, out sReason);
	}
	#endregion ExternalReasonDescription

	#endregion public static methods
}
