/*
 * Exposes NetManager to interpreted code through direct redirects instead of reflection. It covers
 * the static Instance getter, the instance getters Connected and Client, and read and write access
 * to the ServerHost and ServerPort fields. Register wires each property getter to a stack-level
 * redirect. For each field it registers four accessors: a boxed getter, a boxed setter, and
 * CopyToStack and AssignFromStack helpers that move the value between the field and a stack slot.
 * Object values such as the manager, Client and ServerHost travel through the managed list
 * __mStack. The bool and the int travel inside the slot's Value.
 */
using System;
using System.Reflection;

using ILRuntime.CLR.Method;
using ILRuntime.CLR.Utils;
using ILRuntime.Runtime.Intepreter;
using ILRuntime.Runtime.Stack;

namespace ILRuntime.Runtime.Generated
{
    unsafe class HunterNet_NetManager_Binding
    {
        public static void Register(ILRuntime.Runtime.Enviorment.AppDomain app)
        {
            BindingFlags flag = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly;
            MethodBase method;
            FieldInfo field;
            Type[] args;
            Type type = typeof(global::HunterNet.NetManager);

            args = new Type[]{};
            method = type.GetMethod("get_Instance", flag, null, args, null);
            app.RegisterCLRMethodRedirection(method, get_Instance_0);

            args = new Type[]{};
            method = type.GetMethod("get_Connected", flag, null, args, null);
            app.RegisterCLRMethodRedirection(method, get_Connected_1);

            args = new Type[]{};
            method = type.GetMethod("get_Client", flag, null, args, null);
            app.RegisterCLRMethodRedirection(method, get_Client_2);

            // DeclaredOnly limits GetField to fields declared on NetManager itself, so an
            // inherited ServerHost would not be found.
            field = type.GetField("ServerHost", flag);
            app.RegisterCLRFieldGetter(field, get_ServerHost_0);
            app.RegisterCLRFieldSetter(field, set_ServerHost_0);
            app.RegisterCLRFieldBinding(field, CopyToStack_ServerHost_0, AssignFromStack_ServerHost_0);

            field = type.GetField("ServerPort", flag);
            app.RegisterCLRFieldGetter(field, get_ServerPort_1);
            app.RegisterCLRFieldSetter(field, set_ServerPort_1);
            app.RegisterCLRFieldBinding(field, CopyToStack_ServerPort_1, AssignFromStack_ServerPort_1);


        }


        /// <summary>
        /// Instance is static, so no slot is consumed, and the manager object is pushed into the
        /// slot at esp.
        /// </summary>
        static StackObject* get_Instance_0(ILIntepreter __intp, StackObject* __esp, ILRuntime.Other.UncheckedList<object> __mStack, CLRMethod __method, bool isNewObj)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            StackObject* __ret = ILIntepreter.Minus(__esp, 0);


            var result_of_this_method = global::HunterNet.NetManager.Instance;

            return ILIntepreter.PushObject(__ret, __mStack, result_of_this_method);
        }

        static StackObject* get_Connected_1(ILIntepreter __intp, StackObject* __esp, ILRuntime.Other.UncheckedList<object> __mStack, CLRMethod __method, bool isNewObj)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            StackObject* ptr_of_this_method;
            // The single slot at esp-1 holds the NetManager instance and is reused for the result.
            StackObject* __ret = ILIntepreter.Minus(__esp, 1);

            ptr_of_this_method = ILIntepreter.Minus(__esp, 1);
            global::HunterNet.NetManager instance_of_this_method = (global::HunterNet.NetManager)typeof(global::HunterNet.NetManager).CheckCLRTypes(StackObject.ToObject(ptr_of_this_method, __domain, __mStack));
            // Free clears the slot's object reference before the slot is overwritten with the
            // return value.
            __intp.Free(ptr_of_this_method);


            var result_of_this_method = instance_of_this_method.Connected;

            // A bool result is stored as an Integer slot, 1 for true and 0 for false. Returning
            // __ret + 1 marks one value pushed.
            __ret->ObjectType = ObjectTypes.Integer;
            __ret->Value = result_of_this_method ? 1 : 0;
            return __ret + 1;
        }

        /// <summary>
        /// Works like get_Connected_1, but Client is an object, so it goes through PushObject into
        /// __mStack rather than into Value.
        /// </summary>
        static StackObject* get_Client_2(ILIntepreter __intp, StackObject* __esp, ILRuntime.Other.UncheckedList<object> __mStack, CLRMethod __method, bool isNewObj)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            StackObject* ptr_of_this_method;
            StackObject* __ret = ILIntepreter.Minus(__esp, 1);

            ptr_of_this_method = ILIntepreter.Minus(__esp, 1);
            global::HunterNet.NetManager instance_of_this_method = (global::HunterNet.NetManager)typeof(global::HunterNet.NetManager).CheckCLRTypes(StackObject.ToObject(ptr_of_this_method, __domain, __mStack));
            __intp.Free(ptr_of_this_method);


            var result_of_this_method = instance_of_this_method.Client;

            return ILIntepreter.PushObject(__ret, __mStack, result_of_this_method);
        }


        /// <summary>
        /// The boxed getter and setter are used when the interpreter accesses the field through
        /// object values. o must be a NetManager, or the cast throws InvalidCastException.
        /// </summary>
        static object get_ServerHost_0(ref object o)
        {
            return ((global::HunterNet.NetManager)o).ServerHost;
        }

        /// <summary>
        /// For a field load, the string is stored in __mStack, and the pointer past the new slot is
        /// returned.
        /// </summary>
        static StackObject* CopyToStack_ServerHost_0(ref object o, ILIntepreter __intp, StackObject* __ret, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            var result_of_this_method = ((global::HunterNet.NetManager)o).ServerHost;
            return ILIntepreter.PushObject(__ret, __mStack, result_of_this_method);
        }

        static void set_ServerHost_0(ref object o, object v)
        {
            ((global::HunterNet.NetManager)o).ServerHost = (System.String)v;
        }

        /// <summary>
        /// For a field store, the new value is read from the slot at ptr_of_this_method, converted
        /// with CheckCLRTypes, and the same pointer is returned.
        /// </summary>
        static StackObject* AssignFromStack_ServerHost_0(ref object o, ILIntepreter __intp, StackObject* ptr_of_this_method, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            System.String @ServerHost = (System.String)typeof(System.String).CheckCLRTypes(StackObject.ToObject(ptr_of_this_method, __domain, __mStack));

            ((global::HunterNet.NetManager)o).ServerHost = @ServerHost;
            return ptr_of_this_method;
        }

        static object get_ServerPort_1(ref object o)
        {
            return ((global::HunterNet.NetManager)o).ServerPort;
        }

        /// <summary>
        /// The int is written straight into the slot as an Integer, with no boxing.
        /// </summary>
        static StackObject* CopyToStack_ServerPort_1(ref object o, ILIntepreter __intp, StackObject* __ret, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            var result_of_this_method = ((global::HunterNet.NetManager)o).ServerPort;
            __ret->ObjectType = ObjectTypes.Integer;
            __ret->Value = result_of_this_method;
            return __ret + 1;
        }

        /// <summary>
        /// (System.Int32)v unboxes, so v must be a boxed int. A boxed long such as 8080L throws
        /// InvalidCastException.
        /// </summary>
        static void set_ServerPort_1(ref object o, object v)
        {
            ((global::HunterNet.NetManager)o).ServerPort = (System.Int32)v;
        }

        static StackObject* AssignFromStack_ServerPort_1(ref object o, ILIntepreter __intp, StackObject* ptr_of_this_method, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            // The port is read directly from the slot's Value, with no object lookup.
            System.Int32 @ServerPort = ptr_of_this_method->Value;

            ((global::HunterNet.NetManager)o).ServerPort = @ServerPort;
            return ptr_of_this_method;
        }


    }
}
