using System.Collections.Generic;

namespace DaltaNex.Model
{
    /// <summary>
    /// Marks where a document activity came from.
    /// </summary>
    public enum DocumentActivityType
    {
        OneDrive,
        ZENMEREX_Desktop
    }

    public interface IMergeModel
    {
        /// <summary>
        /// Pairs of merge field name and value for templates.
        /// </summary>
        List<System .Collections.Generic.KeyValuePair<string, string>> GetMergeFields();
    }
}
