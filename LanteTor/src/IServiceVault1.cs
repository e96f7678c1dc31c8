namespace LanteTor {
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Runtime.Serialization;
    using System.ServiceModel;


    /// <summary>
    /// An interface that defines a set of WCF Services that can be hosted or consumed from the Vault
    /// </summary>
    [ServiceContractAttribute(ConfigurationName="LanteTor.IServiceVault1")]
    public interface IServiceVault1
    {

        /// <summary>
        /// A simple service method used for testing connectivity.
        /// This service method returns the passed timestamp.
        /// This service method also returns any exception message.
        /// Note that any exception that is thrown by this service contract is wrapped into a WCF FaultException.
        /// </summary>
        /// <returns>Indicates whether the operation was successful.</returns>
        [OperationContractAttribute(Action="http://tempuri.org/IServiceVault1/TestConnection", ReplyAction="http://tempuri.org/IServiceVault1/TestConnectionResponse")]
        bool TestConnection(System.DateTime timeStamp, TransactionOrigin transactionOrigin, string originGUID, string reference, string signature, out string exceptionMessage);

        /// <summary>
        /// This service method wraps the TryIssue method, and throws an exception when the returnCode indicates failure.
        /// </summary>
        /// <returns>Indicates whether the operation was successful.</returns>
        [OperationContractAttribute(Action="http://tempuri.org/IServiceVault1/Issue", ReplyAction="http://tempuri.org/IServiceVault1/IssueResponse")]
        bool Issue(System.DateTime timeStamp, TransactionOrigin transactionOrigin, string transactionGUID, string originGUID, string reference, VaultItemType type, string barCode, string clientGuid, Nullable<decimal> amount, Nullable<decimal> percentage, string currency, Nullable<System.DateTime> startDate, Nullable<System.DateTime> endDate, Nullable<bool> isAllowTransfer, Nullable<bool> isAllowReturn, Nullable<bool> isAllowPartial, string signature, out string exceptionMessage);

        /// <summary>
        /// This service method creates a vault item (sych as a credit note or gift certificate), based on the provided attributes.
        /// After creation, the balance of the vault item should be equal to the amount.
        /// The expiry date of the vault item should be after the current time.
        /// The vault item can be queried using the selectVaultItem() method.
        /// When a vault item is created, it is still inactive.
        /// To actually use the vault item, the activate() method must be called.
        /// </summary>
        /// <param name="timeStamp">The time stamp that identifies when the issue() event was created.</param>
        /// <param name="transactionOrigin">The origin of the event that is used to create a transaction guid.</param>
        /// <param name="transactionGUID">The globally unique ID that identifies the transaction on the vault store that was used to issue the vault item.</param>
        /// <param name="originGUID">The unique id for the point of sales system in which the transaction was created.</param>
        /// <param name="reference">An optional reference to a transaction or invoice to which this service method call belongs.</param>
        /// <param name="type">The type of gift certificate that need to be created by the service method.</param>
        /// <param name="barCode">The bar code of the gift certificate that will be created by the service method.</param>
        /// <param name="clientGuid">The GUID of the client the that the gift certificate will be issued for. If this value is currently unnoticed, this is in stead.</param>
        /// <param name="amount">The amount of money that the gift certificate is intended to be issued for.</param>
        /// <param name="percentage">The percentage of the amount to be issued..</param>
        /// <param name="currency">The currency that the amount should be issued in, for instance USD, EUR.</param>
        /// <param name="startDate">The start date of the gift certificate as given by the client; the maximum date, not the minimum date.</param>
        /// <param name="endDate">The end date of the gift certificate as given by the client; the maximum date, not the minimum date.</param>
        /// <param name="isAllowTransfer">The flag value indicating whether or not a portion of the gift certificate can be transferred to another gift certificate via service method transfer().</param>
        /// <param name="isAllowReturn">The flag value indicating whether or not a portion of the gift certificate can be transformed to another vault item via service method return().</param>
        /// <param name="isAllowPartial">The flag value indicating whether or not a partial amount of the gift certificate can be used to credit the transaction.</param>
        /// <param name="signature">A signature that used as an encryption key for secure communication.</param>
        /// <param name="exceptionMessage">An exception message that destribes the reason of the failure.</param>
        /// <returns>Indicates whether the operation was successful.</returns>
        [OperationContractAttribute(Action="http://tempuri.org/IServiceVault1/TryIssue", ReplyAction="http://tempuri.org/IServiceVault1/TryIssueResponse")]
        ReturnCode TryIssue(System.DateTime timeStamp, TransactionOrigin transactionOrigin, string transactionGUID, string originGUID, string reference, VaultItemType type, string barCode, string clientGuid, Nullable<decimal> amount, Nullable<decimal> percentage, string currency, Nullable<System.DateTime> startDate, Nullable<System.DateTime> endDate, Nullable<bool> isAllowTransfer, Nullable<bool> isAllowReturn, Nullable<bool> isAllowPartial, string signature, out string returnMessage, out string exceptionMessage);

        /// <summary>
        /// This service method makes the vault item with the specified barCode active.
        /// This service method wraps the TryActivate method, and throws an exception when the returnCode indicates failure.
        /// </summary>
        /// <returns>Indicates whether the operation was successful.</returns>
        [OperationContractAttribute(Action="http://tempuri.org/IServiceVault1/Activate", ReplyAction="http://tempuri.org/IServiceVault1/ActivateResponse")]
        bool Activate(System.DateTime timeStamp, TransactionOrigin transactionOrigin, string transactionGUID, string originGUID, string reference, VaultItemType type, string barCode, string signature, out string exceptionMessage);

        /// <summary>
        /// This service method makes vault items active.
        /// </summary>
        /// <param name="timeStamp">The time stamp that identifies when the activate() event was created.</param>
        /// <param name="transactionOrigin">The origin of the event that is used to create a transaction guid.</param>
        /// <param name="transactionGUID">The globally unique ID that identifies the transaction on the vault store that was used to activate the vault item.</param>
        /// <param name="originGUID">The unique id for the point of sales system in which the transaction was created.</param>
        /// <param name="reference">An optional reference to a transaction or invoice to which this service method call belongs.</param>
        /// <param name="type">Identifies the type of vault item to activate.</param>
        /// <param name="barCode">The identifier of the vault item that needs to be activated.</param>
        /// <param name="signature">A signature that used as an encryption key for secure communication.</param>
        /// <param name="returnMessage">A return message that destribes the reason of the failure.</param>
        /// <param name="exceptionMessage">An exception message that destribes the reason of the failure.</param>
        /// <returns>Indicates whether the operation was successful.</returns>
        [OperationContractAttribute(Action="http://tempuri.org/IServiceVault1/TryActivate", ReplyAction="http://tempuri.org/IServiceVault1/TryActivateResponse")]
        ReturnCode TryActivate(System.DateTime timeStamp, TransactionOrigin transactionOrigin, string transactionGUID, string originGUID, string reference, VaultItemType type, string barCode, string signature, out string returnMessage, out string exceptionMessage);

        /// <summary>
        /// This service method makes the vault item with the specified barCode void.
        /// This service method wraps the TryVoid method, and throws an exception when the returnCode indicates failure.
        /// </summary>
        /// <returns>Indicates whether the operation was successful.</returns>
        [OperationContractAttribute(Action="http://tempuri.org/IServiceVault1/Void", ReplyAction="http://tempuri.org/IServiceVault1/VoidResponse")]
        bool Void(System.DateTime timeStamp, TransactionOrigin transactionOrigin, string transactionGUID, string originGUID, string reference, VaultItemType type, string barCode, string signature, out string exceptionMessage);

        /// <summary>
        /// This service method makes vault item void so that it no longer can be used.
        /// </summary>
        /// <param name="timeStamp">The time stamp that identifies when the activate() event was created.</param>
        /// <param name="transactionOrigin">The origin of the event that is used to create a transaction guid.</param>
        /// <param name="transactionGUID">The globally unique ID that identifies the transaction on the vault store that was used to activate the vault item.</param>
        /// <param name="originGUID">The unique id for the point of sales system in which the transaction was created.</param>
        /// <param name="reference">An optional reference to a transaction or invoice to which this service method call belongs.</param>
        /// <param name="type">Identifies the type of vault item to activate.</param>
        /// <param name="barCode">The identifier of the vault item that needs to be activated.</param>
        /// <param name="signature">A signature that used as an encryption key for secure communication.</param>
        /// <param name="exceptionMessage">An exception message that destribes the reason of the failure.</param>
        /// <returns>Indicates whether the operation was successful.</returns>
        [OperationContractAttribute(Action="http://tempuri.org/IServiceVault1/TryVoid", ReplyAction="http://tempuri.org/IServiceVault1/TryVoidResponse")]
        ReturnCode TryVoid(System.DateTime timeStamp, TransactionOrigin transactionOrigin, string transactionGUID, string originGUID, string reference, VaultItemType type, string barCode, string signature, out string returnMessage, out string exceptionMessage);

        /// <summary>
        /// This service method makes the vault item with the specified barCode void.
        /// This service method wraps the TryDelete method, and throws an exception when the returnCode indicates failure.
        /// </summary>
        /// <returns>Indicates whether the operation was successful.</returns>
        [OperationContractAttribute(Action="http://tempuri.org/IServiceVault1/Delete", ReplyAction="http://tempuri.org/IServiceVault1/DeleteResponse")]
        bool Delete(System.DateTime timeStamp, TransactionOrigin transactionOrigin, string transactionGUID, string originGUID, string reference, VaultItemType type, string barCode, string signature, out string exceptionMessage);

        /// <summary>
        /// This service method makes vault item void so that it no longer can be used.
        /// </summary>
        /// <param name="timeStamp">The time stamp that identifies when the delete() event was created.</param>
        /// <param name="transactionOrigin">The origin of the event that is used to create a transaction guid.</param>
        /// <param name="transactionGUID">The globally unique ID that identifies the transaction on the vault store that was used to delete the vault item.</param>
        /// <param name="originGUID">The unique id for the point of sales system in which the transaction was created.</param>
        /// <param name="reference">An optional reference to a transaction or invoice to which this service method call belongs.</param>
        /// <param name="type">Identifies the type of vault item to delete.</param>
        /// <param name="barCode">The identifier of the vault item that needs to be deleted.</param>
        /// <param name="signature">A signature that used as an encryption key for secure communication.</param>
        /// <param name="exceptionMessage">An exception message that destribes the reason of the failure.</param>
        /// <returns>Indicates whether the operation was successful.</returns>
        [OperationContractAttribute(Action="http://tempuri.org/IServiceVault1/TryDelete", ReplyAction="http://tempuri.org/IServiceVault1/TryDeleteResponse")]
        ReturnCode TryDelete(System.DateTime timeStamp, TransactionOrigin transactionOrigin, string transactionGUID, string originGUID, string reference, VaultItemType type, string barCode, string signature, out string returnMessage, out string exceptionMessage);

        /// <summary>
        /// This service method makes the vault item with the specified barcode and amount change.
        /// This service method wraps the TryChangeAmount method, and throws an exception when the returnCode indicates failure.
        /// </summary>
        /// <returns>Indicates whether the operation was successful.</returns>
        [OperationContractAttribute(Action="http://tempuri.org/IServiceVault1/ChangeAmount", ReplyAction="http://tempuri.org/IServiceVault1/ChangeAmountResponse")]
        bool ChangeAmount(System.DateTime timeStamp, TransactionOrigin transactionOrigin, string transactionGUID, string originGUID, string reference, VaultItemType type, string barCode, decimal amount, string currency, string signature, out string exceptionMessage);

        /// <summary>
        /// This service method makes the vault item with the specified barcode and amount change.
        /// </summary>
        /// <param name="timeStamp">The time stamp that identifies when the changeAmount() event was created.</param>
        /// <param name="transactionOrigin">The origin of the event that is used to create a transaction guid.</param>
        /// <param name="transactionGUID">The globally unique ID that identifies the transaction on the vault store that was used to change the amount of the vault item.</param>
        /// <param name="originGUID">The unique id for the point of sales system in which the transaction was created.</param>
        /// <param name="reference">An optional reference to a transaction or invoice to which this service method call belongs.</param>
        /// <param name="type">Identifies the type of vault item to change the amount for.</param>
        /// <param name="barCode">The identifier of the vault item that needs to be changed.</param>
        /// <param name="amount">The amount of change to the balance of the vault item.</param>
        /// <param name="currency">The currency used to denote the exchange rate, for instance USD, EUR.</param>
        /// <param name="signature">A signature that used as an encryption key for secure communication.</param>
        /// <param name="returnMessage">A return message that destribes the reason of the failure.</param>
        /// <param name="exceptionMessage">An exception message that destribes the reason of the failure.</param>
        /// <returns>Indicates whether the operation was successful.</returns>
        [OperationContractAttribute(Action="http://tempuri.org/IServiceVault1/TryChangeAmount", ReplyAction="http://tempuri.org/IServiceVault1/TryChangeAmountResponse")]
        ReturnCode TryChangeAmount(System.DateTime timeStamp, TransactionOrigin transactionOrigin, string transactionGUID, string originGUID, string reference, VaultItemType type, string barCode, decimal amount, string currency, string signature, out string returnMessage, out string exceptionMessage);

        /// <summary>
        /// This service method changes the merit points of the specified client.
        /// This service method wraps the TryChangeMeritPoints method, and throws an exception when the returnCode indicates failure.
        /// </summary>
        /// <returns>Indicates whether the operation was successful.</returns>
        [OperationContractAttribute(Action="http://tempuri.org/IServiceVault1/ChangeMeritPoints", ReplyAction="http://tempuri.org/IServiceVault1/ChangeMeritPointsResponse")]
        bool ChangeMeritPoints(System.DateTime timeStamp, TransactionOrigin transactionOrigin, string transactionGUID, string originGUID, string reference, string clientGuid, int meritPoints, string signature, out string exceptionMessage);

        /// <summary>
        /// This service method changes the merit points of the specified client.
        /// </summary>
        /// <param name="timeStamp">The time stamp that identifies when the changeMeritPoints() event was created.</param>
        /// <param name="transactionOrigin">The origin of the event that is used to create a transaction guid.</param>
        /// <param name="transactionGUID">The globally unique ID that identifies the transaction on the vault store that was used to change the merit points of the client.</param>
        /// <param name="originGUID">The unique id for the point of sales system in which the transaction was created.</param>
        /// <param name="reference">An optional reference to a transaction or invoice to which this service method call belongs.</param>
        /// <param name="clientGuid">The identifier of the client to whom the merit points need to updated.</param>
        /// <param name="meritPoints">The amount of merit points to change the client's amount with.</param>
        /// <param name="signature">A signature that used as an encryption key for secure communication.</param>
        /// <param name="returnMessage">A return message that destribes the reason of the failure.</param>
        /// <param name="exceptionMessage">An exception message that destribes the reason of the failure.</param>
        /// <returns>Indicates whether the operation was successful.</returns>
        [OperationContractAttribute(Action="http://tempuri.org/IServiceVault1/TryChangeMeritPoints", ReplyAction="http://tempuri.org/IServiceVault1/TryChangeMeritPointsResponse")]
        ReturnCode TryChangeMeritPoints(System.DateTime timeStamp, TransactionOrigin transactionOrigin, string transactionGUID, string originGUID, string reference, string clientGuid, int meritPoints, string signature, out string returnMessage, out string exceptionMessage);

        /// <summary>
        /// This service method selects the vault item with the specified barCode.
        /// </summary>
        /// <param name="timeStamp">The time stamp that identifies when the selectVaultItem() event was created.</param>
        /// <param name="transactionOrigin">The origin of the event that is used to create a transaction guid.</param>
        /// <param name="transactionGUID">The globally unique ID that identifies the transaction on the vault store that was used to select the vault item.</param>
        /// <param name="originGUID">The unique id for the point of sales system in which the transaction was created.</param>
        /// <param name="reference">An optional reference to a transaction or invoice to which this service method call belongs.</param>
        /// <param name="barCode">The identifier of the vault item that needs to be selected.</param>
        /// <param name="type">The type of gift certificate that need to be selected by the service method, possible values are maintained in the enumeration VaultItemType</param>
        /// <param name="clientGuid">The identifier of the client that owns the vault item that is being selected.</param>
        /// <param name="currency">The currency to select the vault item in.</param>
        /// <param name="signature">A signature that used as an encryption key for secure communication.</param>
        /// <param name="result">A result that holds information about the vault item that has been found.</param>
        /// <param name="exceptionMessage">An exception message that destribes the reason of the failure.</param>
        /// <returns>Indicates whether the operation was successful.</returns>
        [OperationContractAttribute(Action="http://tempuri.org/IServiceVault1/SelectVaultItem", ReplyAction="http://tempuri.org/IServiceVault1/SelectVaultItemResponse")]
        bool SelectVaultItem(System.DateTime timeStamp, TransactionOrigin transactionOrigin, string transactionGUID, string originGUID, string reference, string barCode, string clientGuid, VaultItemType type, string currency, string signature, out string result, out string exceptionMessage);

        /// <summary>
        /// This service method selects the merit points of the specified client.
        /// </summary>
        /// <param name="timeStamp">The time stamp that identifies when the selectClientMeritPoints() event was created.</param>
        /// <param name="transactionOrigin">The origin of the event that is used to create a transaction guid.</param>
        /// <param name="transactionGUID">The globally unique ID that identifies the transaction on the vault store that was used to select the merit points of the client.</param>
        /// <param name="originGUID">The unique id for the point of sales system in which the transaction was created.</param>
        /// <param name="reference">An optional reference to a transaction or invoice to which this service method call belongs.</param>
        /// <param name="clientGuid">The identifier of the client for which the merit points need to be selected.</param>
        /// <param name="signature">A signature that used as an encryption key for secure communication.</param>
        /// <param name="result">A result that holds information about the merit points that have been found.</param>
        /// <param name="exceptionMessage">An exception message that destribes the reason of the failure.</param>
        /// <returns>Indicates whether the operation was successful.</returns>
        [OperationContractAttribute(Action="http://tempuri.org/IServiceVault1/SelectMeritPoints", ReplyAction="http://tempuri.org/IServiceVault1/SelectMeritPointsResponse")]
        bool SelectMeritPoints(System.DateTime timeStamp, TransactionOrigin transactionOrigin, string transactionGUID, string originGUID, string reference, string clientGuid, string signature, out string result, out string exceptionMessage);
        
        /// <summary>
        /// This service method can be called to reflect the properties of the passed vault item.
        /// </summary>
        /// <returns>Indicates whether the operation was successful.</returns>
        [OperationContractAttribute(Action="http://tempuri.org/IServiceVault1/Reflect", ReplyAction="http://tempuri.org/IServiceVault1/ReflectResponse")]
        bool Reflect(System.DateTime timeStamp, TransactionOrigin transactionOrigin, string originGUID, string reference, Nullable<ReflectionPropertyName> propertyName, Nullable<ReflectionVaultItemType> type, string signature, out string exceptionMessage, out System.Collections.Generic.List<ReflectionElement> properties);
    }

    /// <summary>
    /// A code that defines the return value of a service method call.
    /// </summary>
    [DataContractAttribute(Name="ReturnCode")]
    public enum ReturnCode {
        
        /// <summary>
        ///    The operation has succeeded.
        /// </summary>
        [EnumMemberAttribute()]
        Success = 0,
        /// <summary>
        ///    The operation has failed with an exception.
        /// </summary>
        [EnumMemberAttribute()]
        Exception = 1,
        /// <summary>
        ///    The operation has failed.
        /// </summary>
        [EnumMemberAttribute()]
        ExceptionNoSharedSecretFound = 2,
        /// <summary>
        ///    The operation has failed.
        /// </summary>
        [EnumMemberAttribute()]
        ExceptionNoDatabaseConnection = 3,
        /// <summary>
        /// The identifier already exists in the database.
        /// </summary>
        [EnumMemberAttribute()]
        FailureBarCodeAlreadyExists = 500,
        /// <summary>
        /// The bar code identifier cannot be found.
        /// </summary>
        [EnumMemberAttribute()]
        FailureBarCodeNotFound = 501,
        /// <summary>
        /// The client identifier cannot be found.
        /// </summary>
        [EnumMemberAttribute()]
        FailureClientNotFound = 502,
        /// <summary>
        /// The transaction guid that was used to issue the vault item already exists in the databaase.
        /// </summary>
        [EnumMemberAttribute()]
        FailureTransactionGuidAlreadyExists = 503,
        /// <summary>
        /// The merit points for the specified client could nog be found.
        /// </summary>
        [EnumMemberAttribute()]
        FailureMeritPointsNotFound = 504,
        /// <summary>
        /// The currency could not be found.
        /// </summary>
        [EnumMemberAttribute()]
        FailureCurrencyNotFound = 505,
        /// <summary>
        /// The accumulated merit points of the customer are not sufficient to fulfill the request.
        /// </summary>
        [EnumMemberAttribute()]
        ErrorMeritPointsNotSufficient = 1000,
        /// <summary>
        /// The merit points of the customer are not valid.
        /// </summary>
        [EnumMemberAttribute()]
        ErrorMeritPointsNotValid = 1001,
        /// <summary>
        /// The vault item is not valid, it  might b expired.
        /// </summary>
        [EnumMemberAttribute()]
        ErrorVaultItemNotValid = 1002,
        /// <summary>
        /// The balance of the vault item is not sufficient.
        /// </summary>
        [EnumMemberAttribute()]
        ErrorBalanceNotSufficient = 1003,
    }

    /// <summary>
    /// An enumeration that defines the satus of a vault item.
    /// </summary>
    [DataContractAttribute(Name="VaultItemStatus")]
    public enum VaultItemStatus {
        
        /// <summary>
        /// Represents the unknown status of the vault item.
        /// </summary>
        [EnumMemberAttribute()]
        Unknown = 0,
        /// <summary>
        /// Represents in that the state wherein the vault item exists in the database and is not yet used.
        /// </summary>
        [EnumMemberAttribute()]
        InActive = 1,
        /// <summary>
        /// Represents the state in which the vault item is in use.
        /// </summary>
        [EnumMemberAttribute()]
        Active = 2,
        /// <summary>
        /// Represents the state in which the vault item is voided, and can no loinger be used.
        /// </summary>
        [EnumMemberAttribute()]
        Voided = 3,
    }

    /// <summary>
    /// An enumeration of possible types of vault items that can be issued.
    /// </summary>
    [DataContractAttribute(Name="VaultItemType")]
    public enum VaultItemType {
        
        /// <summary>
        /// A return type that can be used at the time of return to issue a new credit note.
        /// </summary>
        [EnumMemberAttribute()]
        CreditNote = 0,
        /// <summary>
        /// A return type that can be used acros different store centers, Smart Fulfillment and Backoffice scenario's to issue a vault item.
        /// </summary>
        [EnumMemberAttribute()]
        GiftCertificate = 1,
        /// <summary>
        /// Discout type at different tiers.
        /// </summary>
        [EnumMemberAttribute()]
        DiscountCheque = 2,
        /// <summary>
        /// The loyalty cheque type of a vault item.
        /// </summary>
        [EnumMemberAttribute()]
        LoyaltyCheque = 3,
    }

    /// <summary>
    /// Defines the origin of the event that created the transaction id.
    /// This attribute is used to have traceability of each transaction accross environments.
    /// </summary>
    [DataContractAttribute(Name="TransactionOrigin")]
    public enum TransactionOrigin {
        
        /// <summary>
        /// The store center was the origin of the event that created the transaction id.
        /// </summary>
        [EnumMemberAttribute()]
        StoreCenter = 0,
        /// <summary>
        /// The backoffice was the origin of the event that created the transaction id.
        /// </summary>
        [EnumMemberAttribute()]
        Garranix = 1,
        /// <summary>
        /// SF1 was the origin of the event that created the transaction id.
        /// </summary>
        [EnumMemberAttribute()]
        Divide = 2,
        /// <summary>
        /// The test application was the origin of the event that created the transaction id.
        /// </summary>
        [EnumMemberAttribute()]
        TestApp = 3,
    }

    /// <summary>
    /// Defines the property that needs to be reflected.
    /// </summary>
    [DataContractAttribute(Name="ReflectionPropertyName")]
    public enum ReflectionPropertyName {
        
        /// <summary>
        /// The bar code of the vault item.
        /// </summary>
        [EnumMemberAttribute()]
        BarCode = 0,
        /// <summary>
        /// The client of the vault item.
        /// </summary>
        [EnumMemberAttribute()]
        ClientGuid = 1,
        /// <summary>
        /// The balance of the vault item.
        /// </summary>
        [EnumMemberAttribute()]
        Amount = 2,
        /// <summary>
        /// The accumulated merit points of the customer.
        /// </summary>
        [EnumMemberAttribute()]
        MeritPoints = 3,
        /// <summary>
        /// The accumulated merit value of the customer.
        /// </summary>
        [EnumMemberAttribute()]
        MeritPointValue = 4,
        /// <summary>
        /// The percentage of a vault item, matching the percentage parameter of Issue and TryIssue.
        /// The data contract serializer writes enum members by name, so renaming a member breaks
        /// clients that still send or expect the old name. The number matters only where the value
        /// is cast to or from an integer.
        /// </summary>
        [EnumMemberAttribute()]
        Percentage = 5,
        /// <summary>
        /// The currency of the vault item.
        /// </summary>
        [EnumMemberAttribute()]
        Currency = 6,
        /// <summary>
        /// The issue date of the vault item.
        /// </summary>
        [EnumMemberAttribute()]
        StartDate = 7,
        /// <summary>
        /// The expiry date of the vault item.
        /// </summary>
        [EnumMemberAttribute()]
        EndDate = 8,
        /// <summary>
        /// The state of the vault item.
        /// </summary>
        [EnumMemberAttribute()]
        Status = 9,
        /// <summary>
        /// Indicates whether transfers for the vault item are allowed.
        /// </summary>
        [EnumMemberAttribute()]
        IsAllowTransfer = 10,
        /// <summary>
        /// Indicates whether return for the vault item is allowed, the
        /// vault item will not be voided when it is used to return a
        /// different vault item. This functionality can be used for points
        /// returns.
        /// </summary>
        [EnumMemberAttribute()]
        IsAllowReturn = 11,
        /// <summary>
        /// Is allow partial
        /// </summary>
        [EnumMemberAttribute()]
        IsAllowPartial = 12,
        /// <summary>
        /// A property that no parameter of Issue or TryIssue sets, so a caller can learn it only
        /// through Reflect. VaultItemFinancialType in this file has the matching name. Keep the
        /// member name unchanged, because it crosses the wire by name.
        /// </summary>
        [EnumMemberAttribute()]
        FinancialType = 13,
        /// <summary>
        /// Like FinancialType, this property has no matching Issue parameter and is reported
        /// through Reflect. VaultItemTaxType in this file has the matching name. Add new members
        /// after this one, so that integer values already stored or cast keep their meaning.
        /// </summary>
        [EnumMemberAttribute()]
        TaxType = 14,
    }

    /// <summary>
    /// Definies the restriction of the property upon opperation.
    /// </summary>
    [DataContractAttribute(Name="ReflectionRestriction")]
    public enum ReflectionRestriction {
        
        /// <summary>
        /// There is no restriction on the property, noe there are no requirements.
        /// </summary>
        [EnumMemberAttribute()]
        Null = 0,
        /// <summary>
        /// The property of the operation is optional.
        /// </summary>
        [EnumMemberAttribute()]
        Optional = 1,
        /// <summary>
        /// The property of the operation is required.
        /// </summary>
        [EnumMemberAttribute()]
        Required = 2,
        /// <summary>
        /// The property of the opperation is read only.
        /// </summary>
        [EnumMemberAttribute()]
        ReadOnly = 3,
    }

    /// <summary>
    /// An enumeration of financial types for a vault item. The serialized contract name is fixed to
    /// VaultItemFinancialType, so renaming the C# type alone does not change the wire name.
    /// Renaming a member, however, does change what is sent.
    /// </summary>
    [DataContractAttribute(Name="VaultItemFinancialType")]
    public enum VaultItemFinancialType {
        
        /// <summary>
        /// Zero is the default for this enum, so an uninitialized or missing value reads as Tender.
        /// </summary>
        [EnumMemberAttribute()]
        Tender = 0,
        /// <summary>
        /// This value shares a name with the item level of a discount.
        /// </summary>
        [EnumMemberAttribute()]
        ItemLevelDiscount = 1,
        /// <summary>
        /// This value shares a name with the receipt level of a discount. Keep it apart from
        /// ItemLevelDiscount when reading a reflected value.
        /// </summary>
        [EnumMemberAttribute()]
        ReceiptLevelDiscount = 2,
    }

    /// <summary>
    /// An enumeration of tax types for a vault item. The serialized contract name is fixed to
    /// VaultItemTaxType, and members cross the wire by name.
    /// </summary>
    [DataContractAttribute(Name="VaultItemTaxType")]
    public enum VaultItemTaxType {
        
        /// <summary>
        /// Zero is the default for this enum, so an uninitialized or missing value reads as
        /// TaxAgnostic.
        /// </summary>
        [EnumMemberAttribute()]
        TaxAgnostic = 0,
        /// <summary>
        /// An amount marked TaxExclusive is distinct from one marked TaxInclusive. Code that reads
        /// one as the other treats the same number differently.
        /// </summary>
        [EnumMemberAttribute()]
        TaxExclusive = 1,
        /// <summary>
        /// Add new members after this one rather than renumbering, so that integer values already
        /// stored or cast keep their meaning.
        /// </summary>
        [EnumMemberAttribute()]
        TaxInclusive = 2,
    }

    /// <summary>
    /// Defines a vault item property upon what type is being reflected.
    /// </summary>
    [DataContractAttribute()]
    public struct ReflectionVaultItemProperty {
        
        /// <summary>
        /// Gets the type of the property upon reflect.
        /// </summary>
        [DataMemberAttribute()]
        public ReflectionVaultItemType Type;
        
        /// <summary>
        /// Gets whether tge property is a required property for the operation.
        /// </summary>
        [DataMemberAttribute()]
        public ReflectionRestriction Restriction;
        
        /// <summary>
        /// Gets a list of possible values from which one value must be selected.
        /// </summary>
        [DataMemberAttribute()]
        public System.Collections.Generic.List<string> PossibleValues;
    }

    /// <summary>
    /// A type defintion used for reflection of operations supported by the business logic.
    /// </summary>
    [DataContractAttribute(Name="ReflectionVaultItemType")]
    public enum ReflectionVaultItemType {
        
        /// <summary>
        /// A return type that can be used at the time of return to issue a new credit note.
        /// </summary>
        [EnumMemberAttribute()]
        CreditNote = 0,
        /// <summary>
        /// A return type that can be used acros different store centers, Smart Fulfillment and Backoffice scenario's to issue a vault item.
        /// </summary>
        [EnumMemberAttribute()]
        GiftCertificate = 1,
        /// <summary>
        /// Discout type at different tiers.
        /// </summary>
        [EnumMemberAttribute()]
        DiscountCheque = 2,
        /// <summary>
        /// The loyalty cheque type of a vault item.
        /// </summary>
        [EnumMemberAttribute()]
        LoyaltyCheque = 3,
        /// <summary>
        /// The loyalty points type of a vault item.
        /// </summary>
        [EnumMemberAttribute()]
        LoyaltyPoints = 4,
    }

    /// <summary>
    /// Defines a single reflection element.
    /// </summary>
    [DataContractAttribute()]
    public struct ReflectionElement {
        
        /// <summary>
        /// Gets the name of the property.
        /// </summary>
        [DataMemberAttribute()]
        public ReflectionPropertyName Name;
        
        /// <summary>
        /// Gets the type of the property as a string.
        /// </summary>
        [DataMemberAttribute()]
        public string TypeAsString;
        
        /// <summary>
        /// Gets the maximum length of the property.
        /// </summary>
        [DataMemberAttribute()]
        public int MaxLength;
        
        /// <summary>
        /// Gets a collection of properties per vault item type.
        /// </summary>
        [DataMemberAttribute()]
        public System.Collections.Generic.List<ReflectionVaultItemProperty> VaultItemProperties;
    }
}
