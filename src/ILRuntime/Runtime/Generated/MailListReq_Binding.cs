/*
 * Gives ILRuntime's interpreter direct access to the int fields page and size of MailListReq, and
 * redirects its parameterless constructor. For each field, Register supplies a boxed getter and
 * setter for object-level access. It also supplies a CopyToStack/AssignFromStack pair that keeps
 * the int inline in a stack slot's Value, avoiding a box. Ctor_0 builds the instance and pushes it
 * at the current stack top, because there are no arguments to consume.
 */
using System;
using System.Reflection;
using ILRuntime.CLR.Method;
using ILRuntime.Runtime.Enviorment;
using ILRuntime.Runtime.Intepreter;
using ILRuntime.Runtime.Stack;
using ILRuntime.Reflection;
using ILRuntime.CLR.Utils;
using ILRuntime.Other;

namespace ILRuntime.Runtime.Generated
{
    unsafe class MailListReq_Binding
    {
        public static void Register(ILRuntime.Runtime.Enviorment.AppDomain app)
        {
            // With DeclaredOnly, only members declared directly on MailListReq are found; an
            // inherited page or size would give a null field.
            BindingFlags flag = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
            MethodBase method;
            FieldInfo field;
            Type[] args;
            Type type = typeof(global::MailListReq);
            field = type.GetField("page", flag);
            app.RegisterCLRFieldGetter(field, get_page_0);
            app.RegisterCLRFieldSetter(field, set_page_0);
            app.RegisterCLRFieldBinding(field, CopyToStack_page_0, AssignFromStack_page_0);
            field = type.GetField("size", flag);
            app.RegisterCLRFieldGetter(field, get_size_1);
            app.RegisterCLRFieldSetter(field, set_size_1);
            app.RegisterCLRFieldBinding(field, CopyToStack_size_1, AssignFromStack_size_1);


            // The empty list picks the parameterless constructor. If there is none, method is null
            // when it is passed on for redirection.
            args = new Type[]{};
            method = type.GetConstructor(flag, null, args, null);
            app.RegisterCLRMethodRedirection(method, Ctor_0);
        }


        static object get_page_0(ref object o)
        {
            return ((global::MailListReq)o).page;
        }

        /// <summary>
        /// Writes the int inline: the tag is set to Integer, Value holds the number, and the
        /// returned pointer is one slot higher. A page of 0 still fills a slot, with Value 0.
        /// </summary>
        static unsafe StackObject* CopyToStack_page_0(ref object o, ILIntepreter __intp, StackObject* __ret, UncheckedList<object> __mStack)
        {
            var result_of_this_method = ((global::MailListReq)o).page;
            __ret->ObjectType = ObjectTypes.Integer;
            __ret->Value = result_of_this_method;
            return __ret + 1;
        }

        /// <summary>
        /// The object must be a boxed Int32. Any other boxed numeric type throws
        /// InvalidCastException.
        /// </summary>
        static void set_page_0(ref object o, object v)
        {
            ((global::MailListReq)o).page = (System.Int32)v;
        }

        /// <summary>
        /// Copies Value into the field without looking at the slot's tag, and leaves the stack
        /// pointer where it was.
        /// </summary>
        static unsafe StackObject* AssignFromStack_page_0(ref object o, ILIntepreter __intp, StackObject* ptr_of_this_method, UncheckedList<object> __mStack)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            System.Int32 @page = ptr_of_this_method->Value;
            ((global::MailListReq)o).page = @page;
            return ptr_of_this_method;
        }

        static object get_size_1(ref object o)
        {
            return ((global::MailListReq)o).size;
        }

        /// <summary>
        /// size is encoded the same way as page, one Integer slot per value.
        /// </summary>
        static unsafe StackObject* CopyToStack_size_1(ref object o, ILIntepreter __intp, StackObject* __ret, UncheckedList<object> __mStack)
        {
            var result_of_this_method = ((global::MailListReq)o).size;
            __ret->ObjectType = ObjectTypes.Integer;
            __ret->Value = result_of_this_method;
            return __ret + 1;
        }

        static void set_size_1(ref object o, object v)
        {
            ((global::MailListReq)o).size = (System.Int32)v;
        }

        static unsafe StackObject* AssignFromStack_size_1(ref object o, ILIntepreter __intp, StackObject* ptr_of_this_method, UncheckedList<object> __mStack)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            System.Int32 @size = ptr_of_this_method->Value;
            ((global::MailListReq)o).size = @size;
            return ptr_of_this_method;
        }


        /// <summary>
        /// No arguments are read, so nothing is freed and __esp - 0 leaves __ret at the current
        /// top, where the new MailListReq is pushed.
        /// </summary>
        static unsafe StackObject* Ctor_0(ILIntepreter __intp, StackObject* __esp, UncheckedList<object> __mStack, CLRMethod __method, bool isNewObj)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            StackObject* __ret = ILIntepreter.Minus(__esp, 0);


            var result_of_this_method = new global::MailListReq();

            return ILIntepreter.PushObject(__ret, __mStack, result_of_this_method);
        }



    }
}
