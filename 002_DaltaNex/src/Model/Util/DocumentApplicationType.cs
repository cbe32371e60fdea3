/*
 * Application kinds a document maps to, with implicit values 0 to 6.
 */
namespace DaltaNex.Model.Util
{
    public enum DocumentApplicationType
    {
        Mail,
        Word,
        Excel,
        PowerPoint,
        Pdf,
        Image,
        Unsupported
    }
}
