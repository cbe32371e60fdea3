/*
 * Numbered from 1, so the default value 0 matches no member.
 */
namespace DaltaNex.Model.Util
{
    public enum DocumentSendType
    {
        Email = 1,
        Post = 2,
        Onedrive = 3,
        Other = 4
    }
}
