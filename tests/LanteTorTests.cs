/*
 * Runs the vault service over real WCF and checks that return codes, out messages and faults come
 * back across the wire. A host is opened at a loopback address on a free port, and a
 * BasicHttpBinding channel calls it. FreePort and OnOwnThread are internal so that QueryTests can
 * reuse them for its own host.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using LanteTor;
using Xunit;

// Mono's WCF does not open two ServiceHosts at once safely, and 001 keeps its state in statics.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LanteTorTests
{
    internal static int FreePort()
    {
        // Binding port 0 lets the operating system choose an unused port, which is read back and
        // released so the host can bind it.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Mono's ServiceHost.Open leaves a TransactionScope current on its thread (and Close leaves
    /// it completed there), so a SqlConnection opened later on that thread fails: hosts are opened
    /// and closed on a thread of their own.
    /// </summary>
    internal static T OnOwnThread<T>(Func<T> f)
    {
        T result = default(T);
        // The lambda writes the captured result, and Join makes that write visible before it is
        // returned.
        Thread thread = new Thread(() => result = f());
        thread.Start();
        thread.Join();
        return result;
    }

    [Fact]
    public void TryCallsCrossTheWireWithTheirReturnCodes()
    {
        string address = "http://127.0.0.1:" + FreePort() + "/Vault";
        ServiceHost host = OnOwnThread(() => VaultStandIn.VaultService.Open(address));
        ChannelFactory<IServiceVault1> factory = new ChannelFactory<IServiceVault1>(new BasicHttpBinding(), new EndpointAddress(address));
        try
        {
            IServiceVault1 vault = factory.CreateChannel();
            string transaction = Guid.NewGuid().ToString();
            string message, exception, result;
            // The first issue of bar code 123 for 12.5 under a fresh transaction id succeeds.
            Assert.Equal(ReturnCode.Success, vault.TryIssue(DateTime.Now, TransactionOrigin.TestApp, transaction, "pos", "ref", VaultItemType.CreditNote, "123", "client", 12.5m, null, "EUR", null, null, null, null, null, null, out message, out exception));
            // The same bar code under a new transaction id is refused, and the message names the
            // bar code.
            Assert.Equal(ReturnCode.FailureBarCodeAlreadyExists, vault.TryIssue(DateTime.Now, TransactionOrigin.TestApp, Guid.NewGuid().ToString(), "pos", "ref", VaultItemType.CreditNote, "123", "client", 1m, null, "EUR", null, null, null, null, null, null, out message, out exception));
            Assert.Equal("Bar code 123 already exists", message);
            // Reusing the first transaction id is refused, even though this call is a different
            // operation.
            Assert.Equal(ReturnCode.FailureTransactionGuidAlreadyExists, vault.TryActivate(DateTime.Now, TransactionOrigin.TestApp, transaction, "pos", "ref", VaultItemType.CreditNote, "123", null, out message, out exception));
            // Void has no Try form, so its refusal arrives as a FaultException rather than as a
            // return code.
            Assert.Throws<FaultException>(() => vault.Void(DateTime.Now, TransactionOrigin.TestApp, Guid.NewGuid().ToString(), "pos", "ref", VaultItemType.CreditNote, "123", null, out exception));
            Assert.True(vault.SelectVaultItem(DateTime.Now, TransactionOrigin.TestApp, null, "pos", "ref", "123", null, VaultItemType.CreditNote, "EUR", null, out result, out exception));
            // The issued balance comes back with two decimals. The item stays InActive because no
            // activation succeeded.
            Assert.Contains("Balance=12.50", result);
            Assert.Contains("Status=InActive", result);
        }
        finally
        {
            // Abort tears the channel down without a closing exchange. The host is then closed on
            // its own thread; the lambda returns it only because OnOwnThread takes a Func.
            factory.Abort();
            OnOwnThread(() => { host.Close(); return host; });
        }
    }
}
