/*
 * Lets interpreted script code use the host class MarketListReq: it exposes five fields and the
 * parameterless constructor. Register has to run on the AppDomain before scripts touch the type.
 * For each field it registers a boxed getter and setter plus a pair that copies values directly
 * between the field and an interpreter stack slot. The four Int32 fields use the slot's Value as
 * ObjectTypes.Integer, and keyword, a string, goes through the managed object list __mStack. The
 * constructor is registered as a redirection, so a script's new MarketListReq() runs Ctor_0.
 */
using System;
using System.Reflection;
using ILRuntime.CLR.Method;
using ILRuntime.Runtime.Enviorment;
using ILRuntime.Runtime.Intepreter;
using ILRuntime.Runtime.Stack;
using ILRuntime.Reflection;
using ILRuntime.CLR.Utils;

namespace ILRuntime.Runtime.Generated
{
    unsafe class MarketListReq_Binding
    {
        public static void Register(ILRuntime.Runtime.Enviorment.AppDomain app)
        {
            // DeclaredOnly restricts the lookups to members declared on MarketListReq itself, and
            // NonPublic includes private ones, so a private field or constructor can also be
            // bound.
            BindingFlags flag = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            MethodBase method;
            FieldInfo field;
            Type[] args;
            Type type = typeof(global::MarketListReq);
            field = type.GetField("page", flag);
            app.RegisterCLRFieldGetter(field, get_page_0);
            app.RegisterCLRFieldSetter(field, set_page_0);
            app.RegisterCLRFieldBinding(field, CopyToStack_page_0, AssignFromStack_page_0);
            field = type.GetField("size", flag);
            app.RegisterCLRFieldGetter(field, get_size_1);
            app.RegisterCLRFieldSetter(field, set_size_1);
            app.RegisterCLRFieldBinding(field, CopyToStack_size_1, AssignFromStack_size_1);
            field = type.GetField("filter", flag);
            app.RegisterCLRFieldGetter(field, get_filter_2);
            app.RegisterCLRFieldSetter(field, set_filter_2);
            app.RegisterCLRFieldBinding(field, CopyToStack_filter_2, AssignFromStack_filter_2);
            field = type.GetField("keyword", flag);
            app.RegisterCLRFieldGetter(field, get_keyword_3);
            app.RegisterCLRFieldSetter(field, set_keyword_3);
            app.RegisterCLRFieldBinding(field, CopyToStack_keyword_3, AssignFromStack_keyword_3);
            field = type.GetField("category", flag);
            app.RegisterCLRFieldGetter(field, get_category_4);
            app.RegisterCLRFieldSetter(field, set_category_4);
            app.RegisterCLRFieldBinding(field, CopyToStack_category_4, AssignFromStack_category_4);

            args = new Type[]{};
            // The empty Type array selects the constructor with no parameters; GetConstructor
            // returns null if MarketListReq has none.
            method = type.GetConstructor(flag, null, args, null);
            app.RegisterCLRMethodRedirection(method, Ctor_0);

        }



        static object get_page_0(ref object o)
        {
            return ((global::MarketListReq)o).page;
        }
        /// <summary>
        /// The int is written into the slot at __ret, and __ret + 1 is returned as the new top. A
        /// page of 2 leaves ObjectType Integer and Value 2.
        /// </summary>
        static StackObject* CopyToStack_page_0(ref object o, ILIntepreter __intp, StackObject* __ret, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            var result_of_this_method = ((global::MarketListReq)o).page;
            __ret->ObjectType = ObjectTypes.Integer;
            __ret->Value = result_of_this_method;
            return __ret + 1;
        }

        /// <summary>
        /// Unboxing requires v to be a boxed Int32 exactly; a boxed long, even a small one, throws
        /// InvalidCastException.
        /// </summary>
        static void set_page_0(ref object o, object v)
        {
            ((global::MarketListReq)o).page = (System.Int32)v;
        }
        /// <summary>
        /// Takes the int from the slot's Value and returns the same pointer, so no slot is consumed
        /// or pushed here.
        /// </summary>
        static StackObject* AssignFromStack_page_0(ref object o, ILIntepreter __intp, StackObject* ptr_of_this_method, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            Int32 @page = ptr_of_this_method->Value;
            ((global::MarketListReq)o).page = page;
            return ptr_of_this_method;
        }

        static object get_size_1(ref object o)
        {
            return ((global::MarketListReq)o).size;
        }
        static StackObject* CopyToStack_size_1(ref object o, ILIntepreter __intp, StackObject* __ret, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            var result_of_this_method = ((global::MarketListReq)o).size;
            __ret->ObjectType = ObjectTypes.Integer;
            __ret->Value = result_of_this_method;
            return __ret + 1;
        }

        static void set_size_1(ref object o, object v)
        {
            ((global::MarketListReq)o).size = (System.Int32)v;
        }
        static StackObject* AssignFromStack_size_1(ref object o, ILIntepreter __intp, StackObject* ptr_of_this_method, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            Int32 @size = ptr_of_this_method->Value;
            ((global::MarketListReq)o).size = size;
            return ptr_of_this_method;
        }

        static object get_filter_2(ref object o)
        {
            return ((global::MarketListReq)o).filter;
        }
        static StackObject* CopyToStack_filter_2(ref object o, ILIntepreter __intp, StackObject* __ret, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            var result_of_this_method = ((global::MarketListReq)o).filter;
            __ret->ObjectType = ObjectTypes.Integer;
            __ret->Value = result_of_this_method;
            return __ret + 1;
        }

        static void set_filter_2(ref object o, object v)
        {
            ((global::MarketListReq)o).filter = (System.Int32)v;
        }
        static StackObject* AssignFromStack_filter_2(ref object o, ILIntepreter __intp, StackObject* ptr_of_this_method, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            Int32 @filter = ptr_of_this_method->Value;
            ((global::MarketListReq)o).filter = filter;
            return ptr_of_this_method;
        }

        static object get_keyword_3(ref object o)
        {
            return ((global::MarketListReq)o).keyword;
        }
        /// <summary>
        /// keyword is a reference, so ILIntepreter.PushObject stores it via __mStack and returns
        /// the slot after the one it filled.
        /// </summary>
        static StackObject* CopyToStack_keyword_3(ref object o, ILIntepreter __intp, StackObject* __ret, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            var result_of_this_method = ((global::MarketListReq)o).keyword;
            return ILIntepreter.PushObject(__ret, __mStack, result_of_this_method);
        }

        static void set_keyword_3(ref object o, object v)
        {
            ((global::MarketListReq)o).keyword = (System.String)v;
        }
        static StackObject* AssignFromStack_keyword_3(ref object o, ILIntepreter __intp, StackObject* ptr_of_this_method, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            // ToObject rebuilds the object from the slot using the AppDomain and __mStack, and
            // CheckCLRTypes converts it to a CLR string before the cast.
            System.String @keyword = (System.String)typeof(System.String).CheckCLRTypes(StackObject.ToObject(ptr_of_this_method, __domain, __mStack));
            ((global::MarketListReq)o).keyword = keyword;
            return ptr_of_this_method;
        }

        static object get_category_4(ref object o)
        {
            return ((global::MarketListReq)o).category;
        }
        /// <summary>
        /// category, like page, size and filter, fits entirely in the slot's 32-bit Value.
        /// </summary>
        static StackObject* CopyToStack_category_4(ref object o, ILIntepreter __intp, StackObject* __ret, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            var result_of_this_method = ((global::MarketListReq)o).category;
            __ret->ObjectType = ObjectTypes.Integer;
            __ret->Value = result_of_this_method;
            return __ret + 1;
        }

        static void set_category_4(ref object o, object v)
        {
            ((global::MarketListReq)o).category = (System.Int32)v;
        }
        static StackObject* AssignFromStack_category_4(ref object o, ILIntepreter __intp, StackObject* ptr_of_this_method, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            Int32 @category = ptr_of_this_method->Value;
            ((global::MarketListReq)o).category = category;
            return ptr_of_this_method;
        }


        /// <summary>
        /// Runs in place of the constructor when a script creates a MarketListReq. It builds the
        /// object natively and pushes it as the call's result.
        /// </summary>
        static StackObject* Ctor_0(ILIntepreter __intp, StackObject* __esp, ILRuntime.Other.UncheckedList<object> __mStack, CLRMethod __method, bool isNewObj)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            // The count passed to Minus is the number of argument slots to step back over. With
            // zero arguments __ret stays at __esp, so the new object is written to the current
            // top.
            StackObject* __ret = ILIntepreter.Minus(__esp, 0);

            var result_of_this_method = new global::MarketListReq();

            // PushObject stores the new instance through __mStack and returns the slot after it,
            // which becomes the stack top the interpreter continues from.
            return ILIntepreter.PushObject(__ret, __mStack, result_of_this_method);
        }



    }
}
