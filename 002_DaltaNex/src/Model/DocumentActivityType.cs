/*
 * Two values naming a document activity's type: OneDrive or ZENMEREX_Desktop.
 */
namespace DaltaNex.Model
{
    public enum DocumentActivityType
    {
        OneDrive,
        ZENMEREX_Desktop
    }
}
