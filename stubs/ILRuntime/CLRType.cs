// Stand-in for ILRuntime's type system: a loaded type as the domain lists it.
using System;

namespace ILRuntime.CLR.TypeSystem
{
    public interface IType
    {
        Type TypeForCLR { get; }
    }

    public class CLRType : IType
    {
        public CLRType(Type t) { TypeForCLR = t; }
        public Type TypeForCLR { get; private set; }
    }
}
