using System.Collections.Generic;

namespace PFCollectionsObjects
{
    /// <summary>
    /// A typed list: the collection the PF libraries hand back, e.g. PFList of PFTableDef.
    /// </summary>
    public class PFList<T> : List<T>
    {
    }
}
