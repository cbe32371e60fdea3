/*
 * Filing outcomes grouped by tens: 10s are filed, 20s are excluded for various reasons, and 30s
 * are drafts.
 */
namespace DaltaNex.Model.Util
{
    public enum DocumentState
    {
        StatusAutoFiled= 10,
        StatusUserFiled = 11,
        StatusExcludedRemoved = 20,
        StatusExcludedExclusions = 21,
        StatusExcludedAllentitiesInternal = 22,
        StatusExcludedNoclient = 23,
        StatusExcludedPractice = 24,
        StatusDraft = 30,
        StatusDraftMultiCustomer = 31
    }
}
