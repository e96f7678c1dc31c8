/*
 * Exercises the Query service end to end over a BasicHttpBinding channel: connection testing, SQL
 * execution for a registered client machine, a prefetch that joins the XML of several procedures,
 * and date formatting that must not depend on culture. Results travel as compressed text, which
 * Read or GenericTool.Decompress turns back into XML. xUnit builds a new instance for each test,
 * so each test opens and closes its own host on a fresh port.
 */
using System;
using System.Data;
using System.IO;
using System.Globalization;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using SyviLix;
using WcfServiceQuery;
using Xunit;

// Runs through a WCF channel to the hosted Query; needs the SQL Server stand-in serving OSCdb
// with its sample rows (see README).
public class QueryTests : IDisposable
{
    private readonly ServiceHost host;
    private readonly ChannelFactory<IQuery> factory;
    private readonly IQuery query;

    public QueryTests()
    {
        string address = "http://127.0.0.1:" + LanteTorTests.FreePort() + "/Query";
        host = LanteTorTests.OnOwnThread(() => QueryHost.Open(address));
        // 1 << 20 allows replies of up to 1,048,576 bytes instead of the binding's default of
        // 65,536.
        factory = new ChannelFactory<IQuery>(new BasicHttpBinding { MaxReceivedMessageSize = 1 << 20 }, new EndpointAddress(address));
        query = factory.CreateChannel();
    }

    public void Dispose()
    {
        // Abort drops the client side without waiting. The host closes on a separate thread for
        // the reason given in LanteTorTests.
        factory.Abort();
        LanteTorTests.OnOwnThread(() => { host.Close(); return host; });
    }

    private static DataSet Read(string compressed)
    {
        DataSet ds = new DataSet();
        // ReadXml turns each result set in the decompressed XML into one DataTable.
        ds.ReadXml(new StringReader(GenericTool.Decompress(compressed)));
        return ds;
    }

    [Fact]
    public void TestConnectionFollowsTheServer()
    {
        Assert.True(query.TestConnection());

        // _connectionString is static and shared by every call the service handles, so swapping it
        // changes what the next TestConnection uses.
        FieldInfo fi = typeof(Query).GetField("_connectionString", BindingFlags.NonPublic | BindingFlags.Static);
        object saved = fi.GetValue(null);
        // Loopback port 1 refuses the connection, and the 2-second timeout keeps the failure
        // quick.
        fi.SetValue(null, "Data Source=127.0.0.1,1;Initial Catalog=OSCdb;UID=StoreCenter;pwd=x;Connect Timeout=2");
        try
        {
            Assert.False(query.TestConnection());
        }
        finally
        {
            // Restoring the value in finally keeps later tests on the real database even if the
            // assertion fails.
            fi.SetValue(null, saved);
        }
        // The failed attempt must also be recorded in the service log with a Failed result.
        Assert.Contains(" -> Result: Failed (", File.ReadAllText(@"C:\OSC\WcfServiceQuery.log"));
    }

    [Fact]
    public void ExecuteQueryReaderReturnsRowsForAKnownMachine()
    {
        string result;
        // Two stores match, ordered by StoreId. Values come back as strings, so the second row's
        // code compares equal to the text 12.
        Assert.True(query.ExecuteQueryReader("POS-0007-02", "SELECT StoreId, StoreCode, StoreCurrencyId FROM ScStore WHERE StoreType IN ('P', 'W') ORDER BY StoreId", out result));
        DataSet ds = Read(result);
        Assert.Single(ds.Tables);
        Assert.Equal(2, ds.Tables[0].Rows.Count);
        Assert.Equal("12", ds.Tables[0].Rows[1]["StoreCode"]);

        // Two statements in one call give two tables, in statement order.
        Assert.True(query.ExecuteQueryReader("POS-0007-02", "SELECT StoreCode FROM ScStore WHERE StoreId = 1; SELECT ServerName FROM ScTerminal WHERE TerminalId = 2", out result));
        ds = Read(result);
        Assert.Equal("7", ds.Tables[0].Rows[0]["StoreCode"]);
        Assert.Equal("POS-0012-01", ds.Tables[1].Rows[0]["ServerName"]);

        // A statement without a result set returns one table whose RowsAffected column holds the
        // count as text, here 2 updated rows.
        Assert.True(query.ExecuteQueryReader("POS-0007-02", "UPDATE ScStore SET StoreType = StoreType WHERE StoreId IN (1, 2)", out result));
        Assert.Equal("2", Read(result).Tables[0].Rows[0]["RowsAffected"]);
    }

    [Fact]
    public void UnknownMachineAndSqlErrorsAreRefused()
    {
        string result;
        // A machine name that is not registered is refused, and the out result still decompresses,
        // to an empty string.
        Assert.False(query.ExecuteQueryReader("OLD-TILL", "SELECT 1", out result));
        Assert.Equal("ClientMachine not found", query.GetLastErrorMessage());
        Assert.Equal("", GenericTool.Decompress(result));

        Assert.False(query.ExecuteQueryReader("POS-0007-02", "SELECT * FROM NoSuchTable", out result));
        // The SQL error text is passed through, so it names the missing table.
        Assert.Contains("NoSuchTable", query.GetLastErrorMessage());

        // An empty command is refused as well.
        Assert.False(query.ExecuteQueryReader("POS-0007-02", "", out result));
    }

    [Fact]
    public void PrefetchTransactionInfoConcatenatesTheProceduresXml()
    {
        string result;
        // Store 1, terminal 1 and transaction 42 select the rows, and the XML of each procedure is
        // concatenated into one compressed string.
        Assert.True(query.PrefetchTransactionInfo("POS-0007-02", 1, 1, new DateTime(2026, 12, 13), 42m, 1, out result));
        string xml = GenericTool.Decompress(result);
        Assert.Contains("<Transaction StoreId=\"1\" TerminalId=\"1\" BusinessDate=\"2026-12-13T00:00:00\" TransactionNumber=\"42\"", xml);
        Assert.Contains("<Employee EmployeeId=\"5\" LogName=\"105\" StoreId=\"1\" />", xml);
        Assert.Contains("<LoyaltyCampaign CampaignId=\"1\"", xml);
        // The campaign text and transaction 43 belong to rows that the parameters exclude.
        Assert.DoesNotContain("Summer points", xml);
        Assert.DoesNotContain("TransactionNumber=\"43\"", xml);
    }
    [Fact]
    public void DatesForTheLogAreWrittenTheSameInEveryCulture()
    {
        // MyExtensions is not public, so it is looked up by name on the service assembly.
        MethodInfo mi = typeof(Query).Assembly.GetType("WcfServiceQuery.MyExtensions").GetMethod("ToDBString", new[] { typeof(DateTime) });
        CultureInfo saved = Thread.CurrentThread.CurrentCulture;
        try
        {
            // th-TH defaults to the Thai Buddhist calendar, whose year count differs from the
            // Gregorian one. Culture-bound formatting would therefore change the year, and every
            // culture must give the same text.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("th-TH");
            Assert.Equal("'2026-12-13 14:05:06.000'", mi.Invoke(null, new object[] { new DateTime(2026, 12, 13, 14, 5, 6) }));
            Thread.CurrentThread.CurrentCulture = new CultureInfo("fi-FI");
            Assert.Equal("'2026-12-13 14:05:06.000'", mi.Invoke(null, new object[] { new DateTime(2026, 12, 13, 14, 5, 6) }));
        }
        finally
        {
            Thread.CurrentThread.CurrentCulture = saved;
        }
    }
}
