/*
 * Gives interpreted code direct access to the three NetMsg fields: the int code and the strings
 * data and msg. For each field, Register installs a boxed getter and setter plus a pair of stack
 * helpers. This lets the interpreter read or write a field either as an object or straight through
 * a stack slot. code moves through the slot's Value as an Integer. The two strings are kept in the
 * managed list __mStack and are checked with CheckCLRTypes when assigned. NetMsg gets only field
 * bindings here, with no method redirects.
 */
using System;
using System.Reflection;

using ILRuntime.CLR.Method;
using ILRuntime.CLR.Utils;
using ILRuntime.Runtime.Intepreter;
using ILRuntime.Runtime.Stack;

namespace ILRuntime.Runtime.Generated
{
    unsafe class HunterNet_NetMsg_Binding
    {
        public static void Register(ILRuntime.Runtime.Enviorment.AppDomain app)
        {
            BindingFlags flag = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly;
            FieldInfo field;
            Type[] args;
            Type type = typeof(global::HunterNet.NetMsg);

            // DeclaredOnly means each field must be declared on NetMsg itself. If a field is
            // renamed, GetField returns null for it.
            field = type.GetField("code", flag);
            app.RegisterCLRFieldGetter(field, get_code_0);
            app.RegisterCLRFieldSetter(field, set_code_0);
            app.RegisterCLRFieldBinding(field, CopyToStack_code_0, AssignFromStack_code_0);

            field = type.GetField("data", flag);
            app.RegisterCLRFieldGetter(field, get_data_1);
            app.RegisterCLRFieldSetter(field, set_data_1);
            app.RegisterCLRFieldBinding(field, CopyToStack_data_1, AssignFromStack_data_1);

            field = type.GetField("msg", flag);
            app.RegisterCLRFieldGetter(field, get_msg_2);
            app.RegisterCLRFieldSetter(field, set_msg_2);
            app.RegisterCLRFieldBinding(field, CopyToStack_msg_2, AssignFromStack_msg_2);


        }



        /// <summary>
        /// Returns code boxed as an object.
        /// </summary>
        static object get_code_0(ref object o)
        {
            return ((global::HunterNet.NetMsg)o).code;
        }

        /// <summary>
        /// An int field needs no object reference: it is written as an Integer into __ret, and the
        /// pointer moves up one slot.
        /// </summary>
        static StackObject* CopyToStack_code_0(ref object o, ILIntepreter __intp, StackObject* __ret, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            var result_of_this_method = ((global::HunterNet.NetMsg)o).code;
            __ret->ObjectType = ObjectTypes.Integer;
            __ret->Value = result_of_this_method;
            return __ret + 1;
        }

        /// <summary>
        /// v must box exactly an int. (System.Int32)v throws InvalidCastException for a boxed long
        /// such as 5L.
        /// </summary>
        static void set_code_0(ref object o, object v)
        {
            ((global::HunterNet.NetMsg)o).code = (System.Int32)v;
        }

        /// <summary>
        /// ptr_of_this_method points at the slot holding the new value, and it is returned
        /// unchanged.
        /// </summary>
        static StackObject* AssignFromStack_code_0(ref object o, ILIntepreter __intp, StackObject* ptr_of_this_method, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            System.Int32 @code = ptr_of_this_method->Value;

            ((global::HunterNet.NetMsg)o).code = @code;
            return ptr_of_this_method;
        }

        static object get_data_1(ref object o)
        {
            return ((global::HunterNet.NetMsg)o).data;
        }

        /// <summary>
        /// data is a string, so it is pushed through PushObject into __mStack rather than into
        /// Value.
        /// </summary>
        static StackObject* CopyToStack_data_1(ref object o, ILIntepreter __intp, StackObject* __ret, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            var result_of_this_method = ((global::HunterNet.NetMsg)o).data;
            return ILIntepreter.PushObject(__ret, __mStack, result_of_this_method);
        }

        static void set_data_1(ref object o, object v)
        {
            ((global::HunterNet.NetMsg)o).data = (System.String)v;
        }

        static StackObject* AssignFromStack_data_1(ref object o, ILIntepreter __intp, StackObject* ptr_of_this_method, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            // CheckCLRTypes converts the slot's object to the CLR type before the cast to string.
            System.String @data = (System.String)typeof(System.String).CheckCLRTypes(StackObject.ToObject(ptr_of_this_method, __domain, __mStack));

            ((global::HunterNet.NetMsg)o).data = @data;
            return ptr_of_this_method;
        }

        static object get_msg_2(ref object o)
        {
            return ((global::HunterNet.NetMsg)o).msg;
        }

        /// <summary>
        /// msg is handled exactly like data: it is pushed through __mStack on a read.
        /// </summary>
        static StackObject* CopyToStack_msg_2(ref object o, ILIntepreter __intp, StackObject* __ret, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            var result_of_this_method = ((global::HunterNet.NetMsg)o).msg;
            return ILIntepreter.PushObject(__ret, __mStack, result_of_this_method);
        }

        static void set_msg_2(ref object o, object v)
        {
            ((global::HunterNet.NetMsg)o).msg = (System.String)v;
        }

        static StackObject* AssignFromStack_msg_2(ref object o, ILIntepreter __intp, StackObject* ptr_of_this_method, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            // On a write, msg is checked with CheckCLRTypes, cast to string and assigned, the same
            // way as data.
            System.String @msg = (System.String)typeof(System.String).CheckCLRTypes(StackObject.ToObject(ptr_of_this_method, __domain, __mStack));

            ((global::HunterNet.NetMsg)o).msg = @msg;
            return ptr_of_this_method;
        }


    }
}
