// Stand-in for ILRuntime: a CLR method as the interpreter calls it.
using System;
using System.Reflection;
using ILRuntime.Other;
using ILRuntime.Runtime.Intepreter;
using ILRuntime.Runtime.Stack;

namespace ILRuntime.CLR.Method
{
    public unsafe class CLRMethod
    {
        readonly ILRuntime.Runtime.Enviorment.AppDomain appdomain;

        public MethodBase MethodInfo { get; private set; }

        public CLRMethod(MethodBase method, ILRuntime.Runtime.Enviorment.AppDomain domain)
        {
            MethodInfo = method;
            appdomain = domain;
        }

        /// <summary>
        /// Calls the method's registered redirection with the arguments on the stack (instance
        /// first, last argument on top) and returns the new stack top. This stand-in has no
        /// interpreter, so a method without a redirection cannot be called here.
        /// </summary>
        public StackObject* Invoke(ILIntepreter intp, StackObject* esp, UncheckedList<object> mStack, bool isNewObj = false)
        {
            ILRuntime.Runtime.Enviorment.CLRRedirectionDelegate redirect;
            if (!appdomain.RedirectMap.TryGetValue(MethodInfo, out redirect))
                throw new NotSupportedException("no CLR redirection registered for " + MethodInfo.DeclaringType + "." + MethodInfo.Name);
            return redirect(intp, esp, mStack, this, isNewObj);
        }
    }
}
