using System.Collections.Generic;

namespace zenvaLix.Models
{
    // A pending CVC validation request: card number, expiry date (YYYYMM) and CVC stored encrypted
    class CVCValidation
    {
        public long Id { get; set; }
        public string CardNumber { get; set; }
        public string ExpiryDate { get; set; }
        public string CVC { get; set; }
        public long AcctNo { get; set; }
        public string SystemTraceAuditNumber { get; set; }
        public string RetrievalReferenceNumber { get; set; }
        public string Status { get; set; }
    }

    class RestAPIRequest
    {
        public string methodType { get; set; }
        public Dictionary<string, string> headers { get; set; }
        public string URL { get; set; }
        public string body { get; set; }
        public string contentType { get; set; }
        public string response { get; set; }
    }

    // Max processing time of each card transaction type, in ms
    class CardConfig
    {
        public double CashAdvance_MaxProcessingTime { get; set; }
        public double ATMWithdrawal_MaxProcessingTime { get; set; }
        public double Online_MaxProcessingTime { get; set; }
        public double POS_MaxProcessingTime { get; set; }
    }
}
