using System;

namespace GALLANIX.Common.Types
{
    /// <summary>
    /// A primary value and the value associated with it (an alias and its target, a group and its
    /// members).
    /// </summary>
    [Serializable]
    public class Association<TPrimary, TAssociated>
    {
        public Association(TPrimary primaryValue, TAssociated associatedValue)
        {
            PrimaryValue = primaryValue;
            AssociatedValue = associatedValue;
        }

        public TPrimary PrimaryValue { get; private set; }

        public TAssociated AssociatedValue { get; private set; }
    }
}
