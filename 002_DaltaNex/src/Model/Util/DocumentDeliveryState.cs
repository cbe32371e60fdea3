/*
 * Numbered from 1, so the default value 0 matches no member.
 */
namespace DaltaNex.Model.Util
{
    public enum DocumentDeliveryState
    {
        New = 1,
        Sent = 2,
        Draft = 3,
        Inbox = 4
    }
}
