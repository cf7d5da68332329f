/*
 * Stand-in for the diagram library (Northwoods.Go) that the design tool draws its blocks with:
 * only the members SigLinkChannel overrides, plain.
 */
using System;

namespace Northwoods.Go
{
    [Serializable]
    public class GoObject
    {
        /// <summary>A member-wise copy, as the library's copy of a diagram object.</summary>
        public virtual GoObject CopyObject(GoCopyDictionary env)
        {
            return (GoObject)MemberwiseClone();
        }

        public virtual bool OnContextClick(GoInputEventArgs evt, GoView view)
        {
            return false;
        }
    }

    public class GoCopyDictionary { }

    public class GoInputEventArgs : EventArgs { }

    public class GoView { }
}
