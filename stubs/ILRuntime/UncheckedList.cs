// Stand-in for ILRuntime: the managed half of the interpreter stack (objects a slot points at).
using System.Collections.Generic;

namespace ILRuntime.Other
{
    public class UncheckedList<T> : List<T>
    {
    }
}
