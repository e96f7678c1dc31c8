/*
 * Opens a BasicHttpBinding channel to a vault and walks one gift certificate through its life,
 * printing every answer as it comes back. The steps are issue, activate, read, two debits, read
 * again, and finally void and delete, with a merit-points change, a reflection query and a
 * connection test in between. The client and origin ids are made once and reused, so every call
 * speaks for the same client. Each call that takes a request id gets a fresh GUID. The out strings
 * are overwritten by every call, and only some of them are printed.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using LanteTor;

// Calls a vault through LanteTor's contract IServiceVault1:
// VaultExample [address] [barcode] [amount], address by default http://127.0.0.1:8731/Vault.
internal static class Program
{
    private static void Main(string[] args)
    {
        string address = args.Length > 0 ? args[0] : "http://127.0.0.1:8731/Vault";
        string barCode = args.Length > 1 ? args[1] : "2000000000015";
        // The invariant culture makes an amount such as 12.50 parse the same whatever the
        // machine's regional settings are.
        decimal amount = args.Length > 2 ? decimal.Parse(args[2], System.Globalization.CultureInfo.InvariantCulture) : 25m;
        string client = Guid.NewGuid().ToString();
        string origin = Guid.NewGuid().ToString();
        const TransactionOrigin from = TransactionOrigin.TestApp;
        const VaultItemType type = VaultItemType.GiftCertificate;
        string message, exception, result;

        ChannelFactory<IServiceVault1> factory = new ChannelFactory<IServiceVault1>(new BasicHttpBinding(), new EndpointAddress(address));
        IServiceVault1 vault = factory.CreateChannel();

        ReturnCode code = vault.TryIssue(DateTime.Now, from, Guid.NewGuid().ToString(), origin, "example", type, barCode, client, amount, null, "EUR", DateTime.Today, DateTime.Today.AddYears(1), true, false, true, null, out message, out exception);
        Console.WriteLine("TryIssue:          " + code + " " + message);
        Console.WriteLine("Activate:          " + vault.Activate(DateTime.Now, from, Guid.NewGuid().ToString(), origin, "example", type, barCode, null, out exception));
        vault.SelectVaultItem(DateTime.Now, from, Guid.NewGuid().ToString(), origin, "example", barCode, client, type, "EUR", null, out result, out exception);
        Console.WriteLine("SelectVaultItem:   " + result);
        // A negative amount debits the item. With the default issue amount of 25, this call leaves
        // 15.
        code = vault.TryChangeAmount(DateTime.Now, from, Guid.NewGuid().ToString(), origin, "example", type, barCode, -10m, "EUR", null, out message, out exception);
        Console.WriteLine("TryChangeAmount:   " + code + " " + message);
        // With the default amount, only 15 is left after the first debit, so a debit of 1000
        // exceeds the balance. The printed code is what the vault returns for that case.
        code = vault.TryChangeAmount(DateTime.Now, from, Guid.NewGuid().ToString(), origin, "example", type, barCode, -1000m, "EUR", null, out message, out exception);
        Console.WriteLine("TryChangeAmount:   " + code + " " + message);
        vault.SelectVaultItem(DateTime.Now, from, Guid.NewGuid().ToString(), origin, "example", barCode, client, type, "EUR", null, out result, out exception);
        Console.WriteLine("SelectVaultItem:   " + result);
        Console.WriteLine("ChangeMeritPoints: " + vault.ChangeMeritPoints(DateTime.Now, from, Guid.NewGuid().ToString(), origin, "example", client, 120, null, out exception));
        vault.SelectMeritPoints(DateTime.Now, from, Guid.NewGuid().ToString(), origin, "example", client, null, out result, out exception);
        Console.WriteLine("SelectMeritPoints: " + result);
        List<ReflectionElement> properties;
        vault.Reflect(DateTime.Now, from, origin, "example", null, ReflectionVaultItemType.GiftCertificate, null, out exception, out properties);
        // Only the first entry of each element's VaultItemProperties is printed, showing one
        // restriction per reflected property.
        foreach (ReflectionElement element in properties)
        {
            Console.WriteLine("Reflect:           " + element.Name + " (" + element.TypeAsString + ") " + element.VaultItemProperties[0].Restriction);
        }
        Console.WriteLine("Void:              " + vault.Void(DateTime.Now, from, Guid.NewGuid().ToString(), origin, "example", type, barCode, null, out exception));
        Console.WriteLine("Delete:            " + vault.Delete(DateTime.Now, from, Guid.NewGuid().ToString(), origin, "example", type, barCode, null, out exception));
        Console.WriteLine("TestConnection:    " + vault.TestConnection(DateTime.Now, from, origin, "example", null, out exception) + " " + exception);
        // Closing the factory also closes the channel it created.
        factory.Close();
    }
}
