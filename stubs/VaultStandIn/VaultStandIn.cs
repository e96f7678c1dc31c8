// Stand-in for the remote vault service (an outside server that cannot be had here). It serves
// LanteTor's contract IServiceVault1 over BasicHttpBinding with in-memory bookkeeping of vault
// items by bar code and merit points per client. Signatures are not checked: the owner's key
// material is hidden. Start: mono VaultStandIn.exe [http://127.0.0.1:8731/Vault]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.ServiceModel;
using LanteTor;

namespace VaultStandIn
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Single)]
    public class VaultService : IServiceVault1
    {
        private class VaultItem
        {
            public VaultItemType Type;
            public string ClientGuid, Currency;
            public decimal Balance;
            public decimal? Percentage;
            public DateTime? StartDate, EndDate;
            public bool? IsAllowTransfer, IsAllowReturn, IsAllowPartial;
            public VaultItemStatus Status;
        }

        private readonly Dictionary<string, VaultItem> items = new Dictionary<string, VaultItem>();
        private readonly Dictionary<string, int> meritPoints = new Dictionary<string, int>();
        private readonly HashSet<string> transactionGuids = new HashSet<string>();

        public static void Main(string[] args)
        {
            using (ServiceHost host = Open(args.Length > 0 ? args[0] : "http://127.0.0.1:8731/Vault"))
            {
                Console.WriteLine("Vault stand-in serving IServiceVault1 on " + host.BaseAddresses[0] + "; Ctrl+C stops it.");
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
        }

        public static ServiceHost Open(string address)
        {
            ServiceHost host = new ServiceHost(new VaultService(), new Uri(address));
            host.AddServiceEndpoint(typeof(IServiceVault1), new BasicHttpBinding(), "");
            host.Open();
            return host;
        }

        private static void Check(ReturnCode code, string returnMessage)
        {
            if (code != ReturnCode.Success)
            {
                throw new FaultException(code + ": " + returnMessage);
            }
        }

        private bool Used(string transactionGUID, out string returnMessage)
        {
            bool used = transactionGUID != null && transactionGuids.Contains(transactionGUID);
            returnMessage = used ? "Transaction " + transactionGUID + " was already used" : null;
            return used;
        }

        // Finds the item of a transaction not used before; anything but Success leaves the vault as it was.
        private ReturnCode Find(string transactionGUID, string barCode, VaultItemType type, out VaultItem item, out string returnMessage)
        {
            item = null;
            if (Used(transactionGUID, out returnMessage))
            {
                return ReturnCode.FailureTransactionGuidAlreadyExists;
            }
            if (barCode == null || !items.TryGetValue(barCode, out item) || item.Type != type)
            {
                item = null;
                returnMessage = "No " + type + " with bar code " + barCode;
                return ReturnCode.FailureBarCodeNotFound;
            }
            return ReturnCode.Success;
        }

        private void Done(string transactionGUID)
        {
            if (transactionGUID != null)
            {
                transactionGuids.Add(transactionGUID);
            }
        }

        public bool TestConnection(DateTime timeStamp, TransactionOrigin transactionOrigin, string originGUID, string reference, string signature, out string exceptionMessage)
        {
            exceptionMessage = null;
            return true;
        }

        public bool Issue(DateTime timeStamp, TransactionOrigin transactionOrigin, string transactionGUID, string originGUID, string reference, VaultItemType type, string barCode, string clientGuid, decimal? amount, decimal? percentage, string currency, DateTime? startDate, DateTime? endDate, bool? isAllowTransfer, bool? isAllowReturn, bool? isAllowPartial, string signature, out string exceptionMessage)
        {
            string returnMessage;
            Check(TryIssue(timeStamp, transactionOrigin, transactionGUID, originGUID, reference, type, barCode, clientGuid, amount, percentage, currency, startDate, endDate, isAllowTransfer, isAllowReturn, isAllowPartial, signature, out returnMessage, out exceptionMessage), returnMessage);
            return true;
        }

        public ReturnCode TryIssue(DateTime timeStamp, TransactionOrigin transactionOrigin, string transactionGUID, string originGUID, string reference, VaultItemType type, string barCode, string clientGuid, decimal? amount, decimal? percentage, string currency, DateTime? startDate, DateTime? endDate, bool? isAllowTransfer, bool? isAllowReturn, bool? isAllowPartial, string signature, out string returnMessage, out string exceptionMessage)
        {
            exceptionMessage = null;
            if (Used(transactionGUID, out returnMessage))
            {
                return ReturnCode.FailureTransactionGuidAlreadyExists;
            }
            if (barCode == null || items.ContainsKey(barCode))
            {
                returnMessage = "Bar code " + barCode + " already exists";
                return ReturnCode.FailureBarCodeAlreadyExists;
            }
            if (endDate.HasValue && endDate.Value <= DateTime.Now)
            {
                returnMessage = "End date " + endDate.Value.ToString("s", CultureInfo.InvariantCulture) + " has passed";
                return ReturnCode.ErrorVaultItemNotValid;
            }
            items.Add(barCode, new VaultItem
            {
                Type = type, ClientGuid = clientGuid, Balance = amount ?? 0m, Percentage = percentage, Currency = currency,
                StartDate = startDate, EndDate = endDate, IsAllowTransfer = isAllowTransfer, IsAllowReturn = isAllowReturn,
                IsAllowPartial = isAllowPartial, Status = VaultItemStatus.InActive
            });
            Done(transactionGUID);
            return ReturnCode.Success;
        }

        private ReturnCode ChangeStatus(string transactionGUID, VaultItemType type, string barCode, VaultItemStatus from, VaultItemStatus to, out string returnMessage)
        {
            VaultItem item;
            ReturnCode code = Find(transactionGUID, barCode, type, out item, out returnMessage);
            if (code != ReturnCode.Success)
            {
                return code;
            }
            if (item.Status != from)
            {
                returnMessage = "Vault item " + barCode + " is " + item.Status + ", not " + from;
                return ReturnCode.ErrorVaultItemNotValid;
            }
            item.Status = to;
            Done(transactionGUID);
            return ReturnCode.Success;
        }

        public bool Activate(DateTime timeStamp, TransactionOrigin transactionOrigin, string transactionGUID, string originGUID, string reference, VaultItemType type, string barCode, string signature, out string exceptionMessage)
        {
            string returnMessage;
            Check(TryActivate(timeStamp, transactionOrigin, transactionGUID, originGUID, reference, type, barCode, signature, out returnMessage, out exceptionMessage), returnMessage);
            return true;
        }

        public ReturnCode TryActivate(DateTime timeStamp, TransactionOrigin transactionOrigin, string transactionGUID, string originGUID, string reference, VaultItemType type, string barCode, string signature, out string returnMessage, out string exceptionMessage)
        {
            exceptionMessage = null;
            return ChangeStatus(transactionGUID, type, barCode, VaultItemStatus.InActive, VaultItemStatus.Active, out returnMessage);
        }

        public bool Void(DateTime timeStamp, TransactionOrigin transactionOrigin, string transactionGUID, string originGUID, string reference, VaultItemType type, string barCode, string signature, out string exceptionMessage)
        {
            string returnMessage;
            Check(TryVoid(timeStamp, transactionOrigin, transactionGUID, originGUID, reference, type, barCode, signature, out returnMessage, out exceptionMessage), returnMessage);
            return true;
        }

        public ReturnCode TryVoid(DateTime timeStamp, TransactionOrigin transactionOrigin, string transactionGUID, string originGUID, string reference, VaultItemType type, string barCode, string signature, out string returnMessage, out string exceptionMessage)
        {
            exceptionMessage = null;
            return ChangeStatus(transactionGUID, type, barCode, VaultItemStatus.Active, VaultItemStatus.Voided, out returnMessage);
        }

        public bool Delete(DateTime timeStamp, TransactionOrigin transactionOrigin, string transactionGUID, string originGUID, string reference, VaultItemType type, string barCode, string signature, out string exceptionMessage)
        {
            string returnMessage;
            Check(TryDelete(timeStamp, transactionOrigin, transactionGUID, originGUID, reference, type, barCode, signature, out returnMessage, out exceptionMessage), returnMessage);
            return true;
        }

        public ReturnCode TryDelete(DateTime timeStamp, TransactionOrigin transactionOrigin, string transactionGUID, string originGUID, string reference, VaultItemType type, string barCode, string signature, out string returnMessage, out string exceptionMessage)
        {
            exceptionMessage = null;
            VaultItem item;
            ReturnCode code = Find(transactionGUID, barCode, type, out item, out returnMessage);
            if (code == ReturnCode.Success)
            {
                items.Remove(barCode);
                Done(transactionGUID);
            }
            return code;
        }

        public bool ChangeAmount(DateTime timeStamp, TransactionOrigin transactionOrigin, string transactionGUID, string originGUID, string reference, VaultItemType type, string barCode, decimal amount, string currency, string signature, out string exceptionMessage)
        {
            string returnMessage;
            Check(TryChangeAmount(timeStamp, transactionOrigin, transactionGUID, originGUID, reference, type, barCode, amount, currency, signature, out returnMessage, out exceptionMessage), returnMessage);
            return true;
        }

        public ReturnCode TryChangeAmount(DateTime timeStamp, TransactionOrigin transactionOrigin, string transactionGUID, string originGUID, string reference, VaultItemType type, string barCode, decimal amount, string currency, string signature, out string returnMessage, out string exceptionMessage)
        {
            exceptionMessage = null;
            VaultItem item;
            ReturnCode code = Find(transactionGUID, barCode, type, out item, out returnMessage);
            if (code != ReturnCode.Success)
            {
                return code;
            }
            if (item.Status != VaultItemStatus.Active || (currency != null && item.Currency != null && currency != item.Currency))
            {
                returnMessage = "Vault item " + barCode + " is " + item.Status + " in " + item.Currency;
                return ReturnCode.ErrorVaultItemNotValid;
            }
            if (item.Balance + amount < 0m)
            {
                returnMessage = "Balance " + item.Balance.ToString("0.00", CultureInfo.InvariantCulture) + " is not sufficient";
                return ReturnCode.ErrorBalanceNotSufficient;
            }
            item.Balance += amount;
            Done(transactionGUID);
            return ReturnCode.Success;
        }

        public bool ChangeMeritPoints(DateTime timeStamp, TransactionOrigin transactionOrigin, string transactionGUID, string originGUID, string reference, string clientGuid, int meritPoints, string signature, out string exceptionMessage)
        {
            string returnMessage;
            Check(TryChangeMeritPoints(timeStamp, transactionOrigin, transactionGUID, originGUID, reference, clientGuid, meritPoints, signature, out returnMessage, out exceptionMessage), returnMessage);
            return true;
        }

        public ReturnCode TryChangeMeritPoints(DateTime timeStamp, TransactionOrigin transactionOrigin, string transactionGUID, string originGUID, string reference, string clientGuid, int meritPoints, string signature, out string returnMessage, out string exceptionMessage)
        {
            exceptionMessage = null;
            if (Used(transactionGUID, out returnMessage))
            {
                return ReturnCode.FailureTransactionGuidAlreadyExists;
            }
            if (clientGuid == null)
            {
                returnMessage = "No client given";
                return ReturnCode.FailureClientNotFound;
            }
            int points;
            this.meritPoints.TryGetValue(clientGuid, out points);
            if (points + meritPoints < 0)
            {
                returnMessage = "Client " + clientGuid + " has " + points + " merit points";
                return ReturnCode.ErrorMeritPointsNotSufficient;
            }
            this.meritPoints[clientGuid] = points + meritPoints;
            Done(transactionGUID);
            return ReturnCode.Success;
        }

        public bool SelectVaultItem(DateTime timeStamp, TransactionOrigin transactionOrigin, string transactionGUID, string originGUID, string reference, string barCode, string clientGuid, VaultItemType type, string currency, string signature, out string result, out string exceptionMessage)
        {
            VaultItem item;
            result = null;
            if (barCode == null || !items.TryGetValue(barCode, out item) || item.Type != type || (clientGuid != null && clientGuid != item.ClientGuid))
            {
                exceptionMessage = ReturnCode.FailureBarCodeNotFound + ": no " + type + " with bar code " + barCode;
                return false;
            }
            exceptionMessage = null;
            result = string.Format(CultureInfo.InvariantCulture,
                "BarCode={0};Type={1};ClientGuid={2};Balance={3:0.00};Percentage={4};Currency={5};StartDate={6:s};EndDate={7:s};IsAllowTransfer={8};IsAllowReturn={9};IsAllowPartial={10};Status={11}",
                barCode, item.Type, item.ClientGuid, item.Balance, item.Percentage, item.Currency, item.StartDate, item.EndDate,
                item.IsAllowTransfer, item.IsAllowReturn, item.IsAllowPartial, item.Status);
            return true;
        }

        public bool SelectMeritPoints(DateTime timeStamp, TransactionOrigin transactionOrigin, string transactionGUID, string originGUID, string reference, string clientGuid, string signature, out string result, out string exceptionMessage)
        {
            int points;
            result = null;
            if (clientGuid == null || !meritPoints.TryGetValue(clientGuid, out points))
            {
                exceptionMessage = ReturnCode.FailureMeritPointsNotFound + ": no merit points for client " + clientGuid;
                return false;
            }
            exceptionMessage = null;
            result = string.Format(CultureInfo.InvariantCulture, "ClientGuid={0};MeritPoints={1}", clientGuid, points);
            return true;
        }

        // Type name and maximum length of each property, in ReflectionPropertyName order.
        private static readonly string[] propertyTypes = { "string", "string", "decimal", "int", "decimal", "decimal", "string", "DateTime", "DateTime", "VaultItemStatus", "bool", "bool", "bool", "VaultItemFinancialType", "VaultItemTaxType" };
        private static readonly int[] propertyLengths = { 50, 36, 0, 0, 0, 0, 3, 0, 0, 0, 0, 0, 0, 0, 0 };

        private static ReflectionRestriction Restriction(ReflectionPropertyName name, ReflectionVaultItemType type)
        {
            bool points = type == ReflectionVaultItemType.LoyaltyPoints;
            switch (name)
            {
            case ReflectionPropertyName.BarCode:
                return points ? ReflectionRestriction.Null : ReflectionRestriction.Required;
            case ReflectionPropertyName.ClientGuid:
                return points ? ReflectionRestriction.Required : ReflectionRestriction.Optional;
            case ReflectionPropertyName.MeritPoints:
                return points ? ReflectionRestriction.Required : ReflectionRestriction.Null;
            case ReflectionPropertyName.MeritPointValue:
            case ReflectionPropertyName.Status:
            case ReflectionPropertyName.FinancialType:
            case ReflectionPropertyName.TaxType:
                return ReflectionRestriction.ReadOnly;
            case ReflectionPropertyName.Amount:
            case ReflectionPropertyName.Currency:
                return points ? ReflectionRestriction.Null : ReflectionRestriction.Required;
            default:
                return points ? ReflectionRestriction.Null : ReflectionRestriction.Optional;
            }
        }

        public bool Reflect(DateTime timeStamp, TransactionOrigin transactionOrigin, string originGUID, string reference, ReflectionPropertyName? propertyName, ReflectionVaultItemType? type, string signature, out string exceptionMessage, out List<ReflectionElement> properties)
        {
            exceptionMessage = null;
            properties = new List<ReflectionElement>();
            foreach (ReflectionPropertyName name in Enum.GetValues(typeof(ReflectionPropertyName)))
            {
                if (propertyName.HasValue && propertyName.Value != name)
                {
                    continue;
                }
                ReflectionElement element = new ReflectionElement { Name = name, TypeAsString = propertyTypes[(int)name], MaxLength = propertyLengths[(int)name], VaultItemProperties = new List<ReflectionVaultItemProperty>() };
                foreach (ReflectionVaultItemType itemType in Enum.GetValues(typeof(ReflectionVaultItemType)))
                {
                    if (!type.HasValue || type.Value == itemType)
                    {
                        element.VaultItemProperties.Add(new ReflectionVaultItemProperty { Type = itemType, Restriction = Restriction(name, itemType), PossibleValues = name == ReflectionPropertyName.Status ? new List<string>(Enum.GetNames(typeof(VaultItemStatus))) : new List<string>() });
                    }
                }
                properties.Add(element);
            }
            return true;
        }
    }
}
