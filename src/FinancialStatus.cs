/*
 * Transaction outcomes; PARTIALLY_APPROVED is set to 6, the same value as PARTIAL_APPROVAL, so the
 * two compare equal.
 */
namespace com.calranix.api
{
    public enum FinancialStatus
    {
        UNDEFINED,
        AUTHORISED,
        DECLINED,
        PROCESSED,
        FAILED,
        CANCELLED,
        PARTIAL_APPROVAL,
        PARTIALLY_APPROVED = 6
    }
}
