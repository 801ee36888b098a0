/*
 * Redirects interpreted calls to NetClient.Send(int, object, Action<NetMsg>) to Send_0. Send_0
 * unpacks the instance and its three arguments from the interpreter stack and calls the CLR method
 * directly. Register selects the overload by this exact parameter list, so if Send's signature
 * changes, args must be changed to match.
 */
using System;
using System.Reflection;

using ILRuntime.CLR.Method;
using ILRuntime.CLR.Utils;
using ILRuntime.Runtime.Intepreter;
using ILRuntime.Runtime.Stack;

namespace ILRuntime.Runtime.Generated
{
    unsafe class HunterNet_NetClient_Binding
    {
        public static void Register(ILRuntime.Runtime.Enviorment.AppDomain app)
        {
            BindingFlags flag = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly;
            MethodBase method;
            Type[] args;
            Type type = typeof(global::HunterNet.NetClient);

            args = new Type[]{typeof(System.Int32), typeof(System.Object), typeof(System.Action<global::HunterNet.NetMsg>)};
            method = type.GetMethod("Send", flag, null, args, null);
            app.RegisterCLRMethodRedirection(method, Send_0);


        }


        static StackObject* Send_0(ILIntepreter __intp, StackObject* __esp, ILRuntime.Other.UncheckedList<object> __mStack, CLRMethod __method, bool isNewObj)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            StackObject* ptr_of_this_method;
            // Four slots are consumed: the instance plus three arguments. Send returns void, so
            // nothing is pushed, and the caller's stack ends where the instance was.
            StackObject* __ret = ILIntepreter.Minus(__esp, 4);

            // Arguments are taken last-first: the callback sits at esp-1, req at esp-2, reqCode at
            // esp-3 and the instance at esp-4.
            ptr_of_this_method = ILIntepreter.Minus(__esp, 1);
            // The IsDelegate flag lets CheckCLRTypes turn a delegate made in interpreted code into
            // a CLR Action<NetMsg> before the cast.
            System.Action<global::HunterNet.NetMsg> @onResp = (System.Action<global::HunterNet.NetMsg>)typeof(System.Action<global::HunterNet.NetMsg>).CheckCLRTypes(StackObject.ToObject(ptr_of_this_method, __domain, __mStack), ILRuntime.CLR.Utils.Extensions.TypeFlags.IsDelegate);
            __intp.Free(ptr_of_this_method);

            ptr_of_this_method = ILIntepreter.Minus(__esp, 2);
            System.Object @req = (System.Object)typeof(System.Object).CheckCLRTypes(StackObject.ToObject(ptr_of_this_method, __domain, __mStack));
            __intp.Free(ptr_of_this_method);

            ptr_of_this_method = ILIntepreter.Minus(__esp, 3);
            // reqCode is an int held inside the slot itself, so there is no object reference to
            // free.
            System.Int32 @reqCode = ptr_of_this_method->Value;

            ptr_of_this_method = ILIntepreter.Minus(__esp, 4);
            global::HunterNet.NetClient instance_of_this_method = (global::HunterNet.NetClient)typeof(global::HunterNet.NetClient).CheckCLRTypes(StackObject.ToObject(ptr_of_this_method, __domain, __mStack));
            __intp.Free(ptr_of_this_method);


            instance_of_this_method.Send(@reqCode, @req, @onResp);

            return __ret;
        }


    }
}
