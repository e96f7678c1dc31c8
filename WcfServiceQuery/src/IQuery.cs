/*
 * Declares the WCF service contract: a connection test, two query operations that return a
 * compressed string through an out parameter with a success flag, and a way to read the last
 * failure's message.
 */
using System;
using System.ServiceModel;

namespace WcfServiceQuery
{
    [ServiceContract]
    public interface IQuery
    {
        [OperationContract]
        bool TestConnection();

        [OperationContract]
        bool ExecuteQueryReader(string sClientMachineName, string sSQL, out string sCompressedResult);

        [OperationContract]
        string GetLastErrorMessage();

        [OperationContract]
        bool PrefetchTransactionInfo(string sClientMachineName, int storeId, int terminalId, DateTime businessDate, decimal transactionNumber, short occurenceNumber, out string sCompressedResult);
    }
}
