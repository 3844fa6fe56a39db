using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace Utilities
{
    public static class List
    {
        /// <summary>
        /// The head of the list as Some, or None (null) for an empty list.
        /// </summary>
        public static FSharpOption<T> FirstOrNone<T>(FSharpList<T> list)
        {
            return list.IsEmpty ? FSharpOption<T>.None : FSharpOption<T>.Some(list.Head);
        }
    }
}
