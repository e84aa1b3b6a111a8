/*
 * Plain JSON shapes exchanged with the wallet web service through Global. TransactionData is
 * serialized as the body of ReverseTransaction and nested inside the NotifyUser payload, and
 * Response is what Global.Call parses from every answer. Json.NET reads and writes the property
 * names exactly as declared, lower-case ones included, so renaming a property changes the wire
 * format. Amounts, dates and codes are all kept as strings.
 */
using System.Collections.Generic;

// The models shared with the wallet web service
namespace ReconciliationService.Model
{
    class TransactionData
    {
        public string TransactionAmount { get; set; }
        public string TransactionCurrency { get; set; }
        public string SettlementAmount { get; set; }
        public string SettlementCurrency { get; set; }
        public string CardNumber { get; set; }
        public string ConversionRate { get; set; }
        public string RetrievalReferenceNo { get; set; }
        public string TransactionDate { get; set; }
        public string TransactionTime { get; set; }
        public string MessageType { get; set; }
        public string SystemTraceAuditNumber { get; set; }
        public string AccountIdentification1 { get; set; }
        public string TransactionType { get; set; }
        /// <summary>
        /// Serialized as a nested JSON object, which in turn nests CardAcceptorNameAndLocation.
        /// </summary>
        public MerchantDetails MerchantDetails { get; set; }
        public string AuthorizationLifeCycle { get; set; }
        public bool isHoldTransaction { get; set; }
        public string POSEntry { get; set; }
        public string OriginalDataElements { get; set; }
        public string ReplacementAmountSettlement { get; set; }
        public string ReplacementAmountTransaction { get; set; }
        /// <summary>
        /// ReverseTransaction fills this with local time formatted yyyyMMddHHmmssfff, 17 digits
        /// down to milliseconds, and sets isSentTimeStamp to true alongside it.
        /// </summary>
        public string TimeStamp { get; set; }
        public bool isSentTimeStamp { get; set; }
        public bool isNotify { get; set; }
        public string TransactionStatus { get; set; }
        public string ActionReason { get; set; }
    }

    class MerchantDetails
    {
        public string MerchantType { get; set; }
        public string CardAcceptorIdentificationCode { get; set; }
        public string CardAcceptorTerminalIdentification { get; set; }
        public CardAcceptorNameAndLocation CardAcceptorNameAndLocation { get; set; }
    }

    class CardAcceptorNameAndLocation
    {
        public string Address { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Country { get; set; }
        public string InstitutionMerchantNameConsumerName { get; set; }
    }

    class Response
    {
        public string Message { get; set; }
        /// <summary>
        /// Global treats only 0 as success. ReverseTransaction also requires Message to be
        /// "reversed" in any letter case.
        /// </summary>
        public int GlobalCode { get; set; }
        public Dictionary<string, string> Data { get; set; }
    }

    class NotifyUser
    {
        /// <summary>
        /// ReverseTransaction copies these fields one by one into the arguments of
        /// Global.NotifyUser, so a property added here is not sent unless that call passes it as
        /// well.
        /// </summary>
        public string Form { get; set; }
        public string functionName { get; set; }
        public string user { get; set; }
        public string transaction { get; set; }
        public string flag { get; set; }
        public bool isCard { get; set; }
        public bool isDebit { get; set; }
        public bool isPayment { get; set; }
        public string notificationType { get; set; }
    }
}
