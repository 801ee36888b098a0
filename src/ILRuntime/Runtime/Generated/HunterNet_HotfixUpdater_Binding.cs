/*
 * Lets interpreted code read the static property HotfixUpdater.CdnRoot without reflection.
 * Register finds the parameterless get_CdnRoot and binds it to get_CdnRoot_0, which pushes the
 * property's value onto the interpreter stack.
 */
using System;
using System.Reflection;

using ILRuntime.CLR.Method;
using ILRuntime.CLR.Utils;
using ILRuntime.Runtime.Intepreter;
using ILRuntime.Runtime.Stack;

namespace ILRuntime.Runtime.Generated
{
    unsafe class HunterNet_HotfixUpdater_Binding
    {
        public static void Register(ILRuntime.Runtime.Enviorment.AppDomain app)
        {
            BindingFlags flag = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly;
            MethodBase method;
            Type[] args;
            Type type = typeof(global::HunterNet.HotfixUpdater);

            args = new Type[]{};
            method = type.GetMethod("get_CdnRoot", flag, null, args, null);
            app.RegisterCLRMethodRedirection(method, get_CdnRoot_0);


        }


        static StackObject* get_CdnRoot_0(ILIntepreter __intp, StackObject* __esp, ILRuntime.Other.UncheckedList<object> __mStack, CLRMethod __method, bool isNewObj)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            // The getter is static and takes no arguments, so no slot is consumed. The result goes
            // into the slot at esp, and PushObject returns the pointer just past it.
            StackObject* __ret = ILIntepreter.Minus(__esp, 0);


            var result_of_this_method = global::HunterNet.HotfixUpdater.CdnRoot;

            return ILIntepreter.PushObject(__ret, __mStack, result_of_this_method);
        }


    }
}
