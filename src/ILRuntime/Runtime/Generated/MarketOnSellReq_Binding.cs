/*
 * Lets ILRuntime-interpreted code build and fill MarketOnSellReq objects: Register wires up its
 * seven public fields and redirects its parameterless constructor to a method that creates the
 * real CLR object on the interpreter stack. Each field gets a boxed getter/setter pair and a pair
 * that copies the value between the object and a StackObject slot. Strings go through the managed
 * object list beside the stack, int fields are stored in the slot's Value, and the long price
 * fills eight bytes starting at Value. Every accessor casts its argument to MarketOnSellReq, so a
 * null or a different type makes it throw.
 */
using System;
using System.Reflection;
using ILRuntime.CLR.Method;
using ILRuntime.CLR.Utils;
using ILRuntime.Runtime.Intepreter;
using ILRuntime.Runtime.Stack;

namespace ILRuntime.Runtime.Generated
{
    unsafe partial class MarketOnSellReq_Binding
    {
        /// <summary>
        /// Each field is looked up by exact name among public instance and static members declared
        /// on MarketOnSellReq; the constructor redirection is registered last, after all field
        /// bindings.
        /// </summary>
        public static void Register(ILRuntime.Runtime.Enviorment.AppDomain app)
        {
            BindingFlags flag = BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;
            Type type = typeof(global::MarketOnSellReq);

            FieldInfo field;
            Type[] args;
            Type type_of_this_type;
            MethodBase method;
            // The same Type under a second name, used for the constructor lookup.
            type_of_this_type = type;

            // The two string fields, itemJson and itemName, follow the reference pattern: pushed
            // into and read back from the managed object list.
            field = type.GetField("itemJson", flag);
            app.RegisterCLRFieldGetter(field, get_itemJson_0);
            app.RegisterCLRFieldSetter(field, set_itemJson_0);
            app.RegisterCLRFieldBinding(field, CopyToStack_itemJson_0, AssignFromStack_itemJson_0);
            field = type.GetField("itemName", flag);
            app.RegisterCLRFieldGetter(field, get_itemName_1);
            app.RegisterCLRFieldSetter(field, set_itemName_1);
            app.RegisterCLRFieldBinding(field, CopyToStack_itemName_1, AssignFromStack_itemName_1);
            field = type.GetField("itemColor", flag);
            app.RegisterCLRFieldGetter(field, get_itemColor_2);
            app.RegisterCLRFieldSetter(field, set_itemColor_2);
            app.RegisterCLRFieldBinding(field, CopyToStack_itemColor_2, AssignFromStack_itemColor_2);
            field = type.GetField("category", flag);
            app.RegisterCLRFieldGetter(field, get_category_3);
            app.RegisterCLRFieldSetter(field, set_category_3);
            app.RegisterCLRFieldBinding(field, CopyToStack_category_3, AssignFromStack_category_3);
            // price is a long, so its stack pair is declared further down and packs all 64 bits
            // into the slot instead of only Value.
            field = type.GetField("price", flag);
            app.RegisterCLRFieldGetter(field, get_price_4);
            app.RegisterCLRFieldSetter(field, set_price_4);
            app.RegisterCLRFieldBinding(field, CopyToStack_price_4, AssignFromStack_price_4);
            field = type.GetField("currency", flag);
            app.RegisterCLRFieldGetter(field, get_currency_5);
            app.RegisterCLRFieldSetter(field, set_currency_5);
            app.RegisterCLRFieldBinding(field, CopyToStack_currency_5, AssignFromStack_currency_5);
            field = type.GetField("expireHours", flag);
            app.RegisterCLRFieldGetter(field, get_expireHours_6);
            app.RegisterCLRFieldSetter(field, set_expireHours_6);
            app.RegisterCLRFieldBinding(field, CopyToStack_expireHours_6, AssignFromStack_expireHours_6);


            // An empty argument array selects the parameterless constructor; if the type has none,
            // GetConstructor returns null.
            args = new Type[]{};
            method = type_of_this_type.GetConstructor(flag, null, args, null);
            // Once redirected, a script `new MarketOnSellReq()` runs Ctor_0 instead of invoking
            // the constructor through reflection.
            app.RegisterCLRMethodRedirection(method, Ctor_0);

        }


        static object get_itemJson_0(ref object o)
        {
            return ((global::MarketOnSellReq)o).itemJson;
        }

        static StackObject* CopyToStack_itemJson_0(ref object o, ILIntepreter __intp, StackObject* __ret, Other.UncheckedList<object> __mStack)
        {
            var result_of_this_method = ((global::MarketOnSellReq)o).itemJson;
            // PushObject puts the string into __mStack and returns the next free slot; a null
            // string is pushed as a null entry.
            return ILIntepreter.PushObject(__ret, __mStack, result_of_this_method);
        }

        static void set_itemJson_0(ref object o, object v)
        {
            ((global::MarketOnSellReq)o).itemJson = (System.String)v;
        }

        static StackObject* AssignFromStack_itemJson_0(ref object o, ILIntepreter __intp, StackObject* ptr_of_this_method, Other.UncheckedList<object> __mStack)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            // The slot is turned back into an object through the domain and __mStack, passed
            // through CheckCLRTypes for string and then cast; the returned pointer is the same one
            // passed in, since nothing is pushed.
            System.String @itemJson = (System.String)typeof(System.String).CheckCLRTypes(StackObject.ToObject(ptr_of_this_method, __domain, __mStack));
            ((global::MarketOnSellReq)o).itemJson = @itemJson;
            return ptr_of_this_method;
        }

        static object get_itemName_1(ref object o)
        {
            return ((global::MarketOnSellReq)o).itemName;
        }

        static StackObject* CopyToStack_itemName_1(ref object o, ILIntepreter __intp, StackObject* __ret, Other.UncheckedList<object> __mStack)
        {
            var result_of_this_method = ((global::MarketOnSellReq)o).itemName;
            return ILIntepreter.PushObject(__ret, __mStack, result_of_this_method);
        }

        static void set_itemName_1(ref object o, object v)
        {
            ((global::MarketOnSellReq)o).itemName = (System.String)v;
        }

        static StackObject* AssignFromStack_itemName_1(ref object o, ILIntepreter __intp, StackObject* ptr_of_this_method, Other.UncheckedList<object> __mStack)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            System.String @itemName = (System.String)typeof(System.String).CheckCLRTypes(StackObject.ToObject(ptr_of_this_method, __domain, __mStack));
            ((global::MarketOnSellReq)o).itemName = @itemName;
            return ptr_of_this_method;
        }

        static object get_itemColor_2(ref object o)
        {
            return ((global::MarketOnSellReq)o).itemColor;
        }

        static StackObject* CopyToStack_itemColor_2(ref object o, ILIntepreter __intp, StackObject* __ret, Other.UncheckedList<object> __mStack)
        {
            var result_of_this_method = ((global::MarketOnSellReq)o).itemColor;
            // The int fields (itemColor, category, currency, expireHours) share this layout: with
            // itemColor = 3 the slot becomes {Integer, 3} and the top moves forward one slot.
            __ret->ObjectType = ObjectTypes.Integer;
            __ret->Value = result_of_this_method;
            return __ret + 1;
        }

        /// <summary>
        /// Unboxing requires a boxed Int32 exactly; a boxed long throws InvalidCastException even
        /// if its value is small.
        /// </summary>
        static void set_itemColor_2(ref object o, object v)
        {
            ((global::MarketOnSellReq)o).itemColor = (System.Int32)v;
        }

        static StackObject* AssignFromStack_itemColor_2(ref object o, ILIntepreter __intp, StackObject* ptr_of_this_method, Other.UncheckedList<object> __mStack)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            // Value is read without checking ObjectType, so the caller must supply a slot that
            // holds an int.
            System.Int32 @itemColor = ptr_of_this_method->Value;

            ((global::MarketOnSellReq)o).itemColor = @itemColor;
            return ptr_of_this_method;
        }

        static object get_category_3(ref object o)
        {
            return ((global::MarketOnSellReq)o).category;
        }

        static StackObject* CopyToStack_category_3(ref object o, ILIntepreter __intp, StackObject* __ret, Other.UncheckedList<object> __mStack)
        {
            var result_of_this_method = ((global::MarketOnSellReq)o).category;
            __ret->ObjectType = ObjectTypes.Integer;
            __ret->Value = result_of_this_method;
            return __ret + 1;
        }

        static void set_category_3(ref object o, object v)
        {
            ((global::MarketOnSellReq)o).category = (System.Int32)v;
        }

        static StackObject* AssignFromStack_category_3(ref object o, ILIntepreter __intp, StackObject* ptr_of_this_method, Other.UncheckedList<object> __mStack)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            System.Int32 @category = ptr_of_this_method->Value;

            ((global::MarketOnSellReq)o).category = @category;
            return ptr_of_this_method;
        }

        static object get_price_4(ref object o)
        {
            // Boxes the long on each call; the setter below needs a boxed Int64, so a boxed int
            // such as 100 throws instead of widening.
            return ((global::MarketOnSellReq)o).price;
        }

        static void set_price_4(ref object o, object v)
        {
            ((global::MarketOnSellReq)o).price = (System.Int64)v;
        }
        static object get_currency_5(ref object o)
        {
            return ((global::MarketOnSellReq)o).currency;
        }

        static StackObject* CopyToStack_currency_5(ref object o, ILIntepreter __intp, StackObject* __ret, Other.UncheckedList<object> __mStack)
        {
            var result_of_this_method = ((global::MarketOnSellReq)o).currency;
            __ret->ObjectType = ObjectTypes.Integer;
            __ret->Value = result_of_this_method;
            return __ret + 1;
        }

        static void set_currency_5(ref object o, object v)
        {
            ((global::MarketOnSellReq)o).currency = (System.Int32)v;
        }

        static StackObject* AssignFromStack_currency_5(ref object o, ILIntepreter __intp, StackObject* ptr_of_this_method, Other.UncheckedList<object> __mStack)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            System.Int32 @currency = ptr_of_this_method->Value;

            ((global::MarketOnSellReq)o).currency = @currency;
            return ptr_of_this_method;
        }

        static object get_expireHours_6(ref object o)
        {
            return ((global::MarketOnSellReq)o).expireHours;
        }

        static StackObject* CopyToStack_expireHours_6(ref object o, ILIntepreter __intp, StackObject* __ret, Other.UncheckedList<object> __mStack)
        {
            var result_of_this_method = ((global::MarketOnSellReq)o).expireHours;
            __ret->ObjectType = ObjectTypes.Integer;
            __ret->Value = result_of_this_method;
            return __ret + 1;
        }

        static void set_expireHours_6(ref object o, object v)
        {
            ((global::MarketOnSellReq)o).expireHours = (System.Int32)v;
        }

        static StackObject* AssignFromStack_expireHours_6(ref object o, ILIntepreter __intp, StackObject* ptr_of_this_method, Other.UncheckedList<object> __mStack)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            System.Int32 @expireHours = ptr_of_this_method->Value;

            ((global::MarketOnSellReq)o).expireHours = @expireHours;
            return ptr_of_this_method;
        }




        /// <summary>
        /// Creates a MarketOnSellReq and leaves it on the interpreter stack as the result of a
        /// script constructor call.
        /// </summary>
        static StackObject* Ctor_0(ILIntepreter __intp, StackObject* __esp, Other.UncheckedList<object> __mStack, CLRMethod __method, bool isNewObj)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;

            // Minus by 0 because the constructor takes no arguments, so the result goes in the
            // slot at __esp itself rather than over popped arguments.
            StackObject* __ret = ILIntepreter.Minus(__esp, 0);

            var result_of_this_method = new global::MarketOnSellReq();

            return ILIntepreter.PushObject(__ret, __mStack, result_of_this_method);
        }

        static StackObject* CopyToStack_price_4(ref object o, ILIntepreter __intp, StackObject* __ret, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            var result_of_this_method = ((global::MarketOnSellReq)o).price;
            // Tagged Long so the interpreter reads the full eight bytes; the write covers Value
            // and the word after it, so a price of 5000000000 keeps the high bits that a plain int
            // Value would drop.
            __ret->ObjectType = ObjectTypes.Long;
            *(long*)&__ret->Value = result_of_this_method;
            return __ret + 1;
        }

        static StackObject* AssignFromStack_price_4(ref object o, ILIntepreter __intp, StackObject* ptr_of_this_method, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            // Reads the same eight bytes back as one long, mirroring the copy above; the pointer
            // is returned unchanged, since no value is pushed.
            System.Int64 @price = *(long*)&ptr_of_this_method->Value;
            ((global::MarketOnSellReq)o).price = @price;
            return ptr_of_this_method;
        }
    }
}
