/*
 * Binds the one array field, claimed, of MailClaimResult so the interpreter can get and set it as
 * a boxed object or directly through a stack slot. Register makes no constructor redirection here,
 * so only this field's access is registered.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ILRuntime.CLR.Utils;

namespace ILRuntime.Runtime.Generated
{
    unsafe class MailClaimResult_Binding
    {
        public static void Register(ILRuntime.Runtime.Enviorment.AppDomain app)
        {
            BindingFlags flag = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
            // The field lookup and the getter registration share one line. With DeclaredOnly, a
            // claimed field inherited from a base type would not be found.
            FieldInfo field = typeof(global::MailClaimResult).GetField("claimed", flag);app.RegisterCLRFieldGetter(field, get_claimed_0);
            app.RegisterCLRFieldSetter(field, set_claimed_0);
            app.RegisterCLRFieldBinding(field, CopyToStack_claimed_0, AssignFromStack_claimed_0);

        }


        static object get_claimed_0(ref object o)
        {
            return ((global::MailClaimResult)o).claimed;
        }

        /// <summary>
        /// The array reference, which may be null, is handed to PushObject to be written at __ret.
        /// </summary>
        static ILRuntime.Runtime.Stack.StackObject* CopyToStack_claimed_0(ref object o, ILRuntime.Runtime.Intepreter.ILIntepreter __intp, ILRuntime.Runtime.Stack.StackObject* __ret, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            var result_of_this_method = ((global::MailClaimResult)o).claimed;
            return ILRuntime.Runtime.Intepreter.ILIntepreter.PushObject(__ret, __mStack, result_of_this_method);
        }

        /// <summary>
        /// The cast throws InvalidCastException when v is a non-null object that is not a MailDto
        /// array.
        /// </summary>
        static void set_claimed_0(ref object o, object v)
        {
            ((global::MailClaimResult)o).claimed = (global::MailDto[])v;
        }

        /// <summary>
        /// The slot's object is read through __mStack and passed through CheckCLRTypes for
        /// MailDto[] before the cast and the store. The slot pointer is returned as is.
        /// </summary>
        static unsafe ILRuntime.Runtime.Stack.StackObject* AssignFromStack_claimed_0(ref object o, ILRuntime.Runtime.Intepreter.ILIntepreter __intp, ILRuntime.Runtime.Stack.StackObject* ptr_of_this_method, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            global::MailDto[] @claimed = (global::MailDto[])typeof(global::MailDto[]).CheckCLRTypes(ILRuntime.Runtime.Stack.StackObject.ToObject(ptr_of_this_method, __domain, __mStack));
            ((global::MailClaimResult)o).claimed = @claimed;
            return ptr_of_this_method;
        }



    }
}
