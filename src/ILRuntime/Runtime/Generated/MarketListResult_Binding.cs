/*
 * Exposes the four public fields of MarketListResult (an array of MarketItemDto plus three ints)
 * to ILRuntime-interpreted code, so script reads and writes go straight to the CLR object instead
 * of through general reflection. Register installs, for each field, a boxed getter/setter pair and
 * a stack pair that moves the value between the object and the interpreter's evaluation stack. The
 * int fields sit directly in a StackObject slot, while the array goes through the managed object
 * list that accompanies the stack. Every accessor casts the incoming object to MarketListResult,
 * so a null or a different type makes it throw.
 */
using System;
using System.Reflection;
using ILRuntime.CLR.Utils;
using ILRuntime.Runtime.Intepreter;
using ILRuntime.Runtime.Stack;

namespace ILRuntime.Runtime.Generated
{
    /// <summary>
    /// Holds only static accessors and keeps no state of its own, so several AppDomains can
    /// register against it.
    /// </summary>
    unsafe class MarketListResult_Binding
    {
        /// <summary>
        /// Looks each field up by exact name among public instance and static members declared on
        /// MarketListResult itself, then hands the matching getter, setter and stack delegates to
        /// the AppDomain; a renamed field makes GetField return null for that entry.
        /// </summary>
        public static void Register(ILRuntime.Runtime.Enviorment.AppDomain app)
        {
            BindingFlags flag = BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;
            Type type = typeof(global::MarketListResult);

            FieldInfo field;

            // The array field is a reference type, so its stack pair pushes and pulls through the
            // managed object list rather than packing the value into the slot.
            field = type.GetField("list", flag);
            app.RegisterCLRFieldGetter(field, get_list_0);
            app.RegisterCLRFieldSetter(field, set_list_0);
            app.RegisterCLRFieldBinding(field, CopyToStack_list_0, AssignFromStack_list_0);
            // The three int fields below share one pattern: the slot is tagged Integer and the
            // number is stored in Value.
            field = type.GetField("total", flag);
            app.RegisterCLRFieldGetter(field, get_total_1);
            app.RegisterCLRFieldSetter(field, set_total_1);
            app.RegisterCLRFieldBinding(field, CopyToStack_total_1, AssignFromStack_total_1);
            field = type.GetField("pages", flag);
            app.RegisterCLRFieldGetter(field, get_pages_2);
            app.RegisterCLRFieldSetter(field, set_pages_2);
            app.RegisterCLRFieldBinding(field, CopyToStack_pages_2, AssignFromStack_pages_2);
            field = type.GetField("page", flag);
            app.RegisterCLRFieldGetter(field, get_page_3);
            app.RegisterCLRFieldSetter(field, set_page_3);
            app.RegisterCLRFieldBinding(field, CopyToStack_page_3, AssignFromStack_page_3);

        }


        /// <summary>
        /// The boxed getter is the slow path; an int field returns a new boxed Int32 on each call,
        /// while the array is returned as the same reference the object holds.
        /// </summary>
        static object get_list_0(ref object o)
        {
            return ((global::MarketListResult)o).list;
        }

        /// <summary>
        /// PushObject records the array in __mStack and returns the pointer where the next push
        /// should go; a null array is pushed as a null entry.
        /// </summary>
        static StackObject* CopyToStack_list_0(ref object o, ILIntepreter __intp, StackObject* __ret, Other.UncheckedList<object> __mStack)
        {
            var result_of_this_method = ((global::MarketListResult)o).list;
            return ILIntepreter.PushObject(__ret, __mStack, result_of_this_method);
        }

        /// <summary>
        /// A direct cast, so a value that is not a MarketItemDto[] (or null) throws
        /// InvalidCastException before the field changes.
        /// </summary>
        static void set_list_0(ref object o, object v)
        {
            ((global::MarketListResult)o).list = (global::MarketItemDto[])v;
        }

        static StackObject* AssignFromStack_list_0(ref object o, ILIntepreter __intp, StackObject* ptr_of_this_method, Other.UncheckedList<object> __mStack)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            // ToObject resolves the slot back to an object via the domain and __mStack, and
            // CheckCLRTypes adapts it to MarketItemDto[] before the cast; the pointer is returned
            // unchanged because nothing new is pushed.
            global::MarketItemDto[] @list = (global::MarketItemDto[])typeof(global::MarketItemDto[]).CheckCLRTypes(StackObject.ToObject(ptr_of_this_method, __domain, __mStack));
            ((global::MarketListResult)o).list = @list;
            return ptr_of_this_method;
        }

        static object get_total_1(ref object o)
        {
            return ((global::MarketListResult)o).total;
        }

        static StackObject* CopyToStack_total_1(ref object o, ILIntepreter __intp, StackObject* __ret, Other.UncheckedList<object> __mStack)
        {
            var result_of_this_method = ((global::MarketListResult)o).total;
            // With total = 25 the slot becomes {Integer, 25}, and returning __ret + 1 moves the
            // stack top past exactly one slot.
            __ret->ObjectType = ObjectTypes.Integer;
            __ret->Value = result_of_this_method;
            return __ret + 1;
        }

        /// <summary>
        /// Unboxing needs a boxed Int32 exactly; a boxed long or short throws even when its value
        /// would fit in an int.
        /// </summary>
        static void set_total_1(ref object o, object v)
        {
            ((global::MarketListResult)o).total = (System.Int32)v;
        }

        static StackObject* AssignFromStack_total_1(ref object o, ILIntepreter __intp, StackObject* ptr_of_this_method, Other.UncheckedList<object> __mStack)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            // The int comes straight from Value with no type check, so the caller must have left
            // an Integer slot at this pointer.
            System.Int32 @total = ptr_of_this_method->Value;

            ((global::MarketListResult)o).total = @total;
            return ptr_of_this_method;
        }

        static object get_pages_2(ref object o)
        {
            return ((global::MarketListResult)o).pages;
        }

        static StackObject* CopyToStack_pages_2(ref object o, ILIntepreter __intp, StackObject* __ret, Other.UncheckedList<object> __mStack)
        {
            var result_of_this_method = ((global::MarketListResult)o).pages;
            __ret->ObjectType = ObjectTypes.Integer;
            __ret->Value = result_of_this_method;
            return __ret + 1;
        }

        static void set_pages_2(ref object o, object v)
        {
            ((global::MarketListResult)o).pages = (System.Int32)v;
        }

        static StackObject* AssignFromStack_pages_2(ref object o, ILIntepreter __intp, StackObject* ptr_of_this_method, Other.UncheckedList<object> __mStack)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            System.Int32 @pages = ptr_of_this_method->Value;

            ((global::MarketListResult)o).pages = @pages;
            return ptr_of_this_method;
        }

        static object get_page_3(ref object o)
        {
            return ((global::MarketListResult)o).page;
        }

        static StackObject* CopyToStack_page_3(ref object o, ILIntepreter __intp, StackObject* __ret, Other.UncheckedList<object> __mStack)
        {
            var result_of_this_method = ((global::MarketListResult)o).page;
            __ret->ObjectType = ObjectTypes.Integer;
            __ret->Value = result_of_this_method;
            return __ret + 1;
        }

        static void set_page_3(ref object o, object v)
        {
            ((global::MarketListResult)o).page = (System.Int32)v;
        }

        static StackObject* AssignFromStack_page_3(ref object o, ILIntepreter __intp, StackObject* ptr_of_this_method, Other.UncheckedList<object> __mStack)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            System.Int32 @page = ptr_of_this_method->Value;

            ((global::MarketListResult)o).page = @page;
            return ptr_of_this_method;
        }



    }
}
