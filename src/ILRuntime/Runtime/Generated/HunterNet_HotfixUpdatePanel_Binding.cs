/*
 * Lets interpreted code call the static HotfixUpdatePanel.HideGate(bool) without reflection.
 * Register looks up the one-bool overload and maps it to HideGate_0, which reads the bool from the
 * interpreter stack and makes the call. Register must run on the AppDomain before hot-fix code
 * calls HideGate; otherwise the call is not redirected.
 */
using System;
using System.Reflection;

using ILRuntime.CLR.Method;
using ILRuntime.CLR.Utils;
using ILRuntime.Runtime.Intepreter;
using ILRuntime.Runtime.Stack;

namespace ILRuntime.Runtime.Generated
{
    unsafe class HunterNet_HotfixUpdatePanel_Binding
    {
        public static void Register(ILRuntime.Runtime.Enviorment.AppDomain app)
        {
            BindingFlags flag = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly;
            MethodBase method;
            Type[] args;
            Type type = typeof(global::HunterNet.HotfixUpdatePanel);

            args = new Type[]{typeof(System.Boolean)};
            method = type.GetMethod("HideGate", flag, null, args, null);
            app.RegisterCLRMethodRedirection(method, HideGate_0);


        }


        /// <summary>
        /// HideGate is static with one argument, so __ret and that argument share the slot at
        /// esp-1. Nothing is pushed for the void result, so returning __ret drops the argument from
        /// the stack.
        /// </summary>
        static StackObject* HideGate_0(ILIntepreter __intp, StackObject* __esp, ILRuntime.Other.UncheckedList<object> __mStack, CLRMethod __method, bool isNewObj)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            StackObject* ptr_of_this_method;
            StackObject* __ret = ILIntepreter.Minus(__esp, 1);

            ptr_of_this_method = ILIntepreter.Minus(__esp, 1);
            // A bool travels as an integer slot, and only a Value of exactly 1 reads as true.
            System.Boolean @flag = ptr_of_this_method->Value == 1;


            global::HunterNet.HotfixUpdatePanel.HideGate(@flag);

            return __ret;
        }


    }
}
