/*
 * A model that supplies merge fields as a list of string key–value pairs.
 */
using System.Collections.Generic;

namespace DaltaNex.Model
{
    public interface IMergeModel
    {
        List<KeyValuePair<string, string>> GetMergeFields();
    }
}
