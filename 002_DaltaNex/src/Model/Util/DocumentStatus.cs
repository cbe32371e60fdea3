/*
 * Workflow stages numbered 1 to 11, with Rejected set apart at -1; 0 matches no member.
 */
namespace DaltaNex.Model.Util
{
    public enum DocumentStatus
    {
        Rejected = -1,
        NotStarted = 1,
        InProgress = 2,
        Completed = 3,
        ChangesRequested = 4,
        FirstReview = 5,
        FinalReview = 6,
        Approved = 7,
        PendingSignature = 8,
        ClientSigned = 9,
        WaitingInfo = 10,
        PendingApproval = 11
    }
}
