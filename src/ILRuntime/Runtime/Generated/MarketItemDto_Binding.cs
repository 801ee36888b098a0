/*
 * Lets interpreted script code read and write the nine fields of the host class MarketItemDto and
 * create arrays of it, without going through reflection on each access. Register has to run on the
 * AppDomain before script code touches these fields. For each field it looks up the FieldInfo once
 * and attaches two pairs of helpers: a boxed getter and setter, and a pair that moves the value
 * straight between the field and an interpreter stack slot. The stack pair takes one of three
 * forms by field type: Int32 fields use the slot's Value as ObjectTypes.Integer, Int64 fields fill
 * eight bytes starting at Value as ObjectTypes.Long, and strings travel through the managed object
 * list __mStack. Every helper casts its target to MarketItemDto, so a target of any other type
 * throws InvalidCastException.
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
    unsafe partial class MarketItemDto_Binding
    {
        /// <summary>
        /// Each field name is matched by the reflection lookup; if a field is renamed or removed on
        /// MarketItemDto, GetField returns null for that name. The helper methods registered for a
        /// field must use that field's exact type, or the casts and slot layouts below stop
        /// matching.
        /// </summary>
        public static void Register(ILRuntime.Runtime.Enviorment.AppDomain app)
        {
            // DeclaredOnly limits the lookup to fields declared on MarketItemDto itself, so
            // inherited fields are not found. NonPublic lets private fields be bound as well.
            BindingFlags flag = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            FieldInfo field;
            Type[] args;
            Type type = typeof(global::MarketItemDto);
            field = type.GetField("price", flag);
            app.RegisterCLRFieldGetter(field, get_price_0);
            app.RegisterCLRFieldSetter(field, set_price_0);
            app.RegisterCLRFieldBinding(field, CopyToStack_price_0, AssignFromStack_price_0);
            field = type.GetField("currency", flag);
            app.RegisterCLRFieldGetter(field, get_currency_1);
            app.RegisterCLRFieldSetter(field, set_currency_1);
            app.RegisterCLRFieldBinding(field, CopyToStack_currency_1, AssignFromStack_currency_1);
            field = type.GetField("id", flag);
            app.RegisterCLRFieldGetter(field, get_id_2);
            app.RegisterCLRFieldSetter(field, set_id_2);
            app.RegisterCLRFieldBinding(field, CopyToStack_id_2, AssignFromStack_id_2);
            field = type.GetField("itemJson", flag);
            app.RegisterCLRFieldGetter(field, get_itemJson_3);
            app.RegisterCLRFieldSetter(field, set_itemJson_3);
            app.RegisterCLRFieldBinding(field, CopyToStack_itemJson_3, AssignFromStack_itemJson_3);
            field = type.GetField("itemName", flag);
            app.RegisterCLRFieldGetter(field, get_itemName_4);
            app.RegisterCLRFieldSetter(field, set_itemName_4);
            app.RegisterCLRFieldBinding(field, CopyToStack_itemName_4, AssignFromStack_itemName_4);
            field = type.GetField("sellerName", flag);
            app.RegisterCLRFieldGetter(field, get_sellerName_5);
            app.RegisterCLRFieldSetter(field, set_sellerName_5);
            app.RegisterCLRFieldBinding(field, CopyToStack_sellerName_5, AssignFromStack_sellerName_5);
            field = type.GetField("expireAt", flag);
            app.RegisterCLRFieldGetter(field, get_expireAt_6);
            app.RegisterCLRFieldSetter(field, set_expireAt_6);
            app.RegisterCLRFieldBinding(field, CopyToStack_expireAt_6, AssignFromStack_expireAt_6);
            field = type.GetField("itemColor", flag);
            app.RegisterCLRFieldGetter(field, get_itemColor_7);
            app.RegisterCLRFieldSetter(field, set_itemColor_7);
            app.RegisterCLRFieldBinding(field, CopyToStack_itemColor_7, AssignFromStack_itemColor_7);
            field = type.GetField("category", flag);
            app.RegisterCLRFieldGetter(field, get_category_8);
            app.RegisterCLRFieldSetter(field, set_category_8);
            app.RegisterCLRFieldBinding(field, CopyToStack_category_8, AssignFromStack_category_8);
            // The factory takes the requested length s. A script creating an array of length 3
            // gets a real MarketItemDto[3] whose three elements start as null, since MarketItemDto
            // is a class.
            app.RegisterCLRCreateArrayInstance(type, s => new global::MarketItemDto[s]);
        }



        /// <summary>
        /// Returns the long boxed as object, for callers that work with boxed values rather than
        /// stack slots.
        /// </summary>
        static object get_price_0(ref object o)
        {
            return ((global::MarketItemDto)o).price;
        }

        /// <summary>
        /// The cast is an unboxing conversion, so v must be a boxed Int64. A boxed Int32 such as 5
        /// throws InvalidCastException instead of widening.
        /// </summary>
        static void set_price_0(ref object o, object v)
        {
            ((global::MarketItemDto)o).price = (System.Int64)v;
        }

        static object get_currency_1(ref object o)
        {
            return ((global::MarketItemDto)o).currency;
        }
        /// <summary>
        /// Writes the value into the slot at __ret and returns __ret + 1, the next free slot, so
        /// the caller's stack top moves past the pushed value. A currency of 42 leaves the slot
        /// with ObjectType Integer and Value 42.
        /// </summary>
        static StackObject* CopyToStack_currency_1(ref object o, ILIntepreter __intp, StackObject* __ret, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            var result_of_this_method = ((global::MarketItemDto)o).currency;
            __ret->ObjectType = ObjectTypes.Integer;
            __ret->Value = result_of_this_method;
            return __ret + 1;
        }

        static void set_currency_1(ref object o, object v)
        {
            ((global::MarketItemDto)o).currency = (Int32)v;
        }
        /// <summary>
        /// Reads the int directly from the slot's Value and returns the same pointer, so this
        /// consumes the value without moving to another slot. The slot is expected to hold an
        /// Integer.
        /// </summary>
        static StackObject* AssignFromStack_currency_1(ref object o, ILIntepreter __intp, StackObject* ptr_of_this_method, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            Int32 @currency = ptr_of_this_method->Value;
            ((global::MarketItemDto)o).currency = currency;
            return ptr_of_this_method;
        }

        static object get_id_2(ref object o)
        {
            return ((global::MarketItemDto)o).id;
        }

        static void set_id_2(ref object o, object v)
        {
            ((global::MarketItemDto)o).id = (System.Int64)v;
        }

        static object get_itemJson_3(ref object o)
        {
            return ((global::MarketItemDto)o).itemJson;
        }
        /// <summary>
        /// A reference cannot be stored in the slot's raw numeric fields, so the string goes to
        /// ILIntepreter.PushObject, which keeps it in __mStack and returns the slot after the one
        /// it filled.
        /// </summary>
        static StackObject* CopyToStack_itemJson_3(ref object o, ILIntepreter __intp, StackObject* __ret, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            var result_of_this_method = ((global::MarketItemDto)o).itemJson;
            return ILIntepreter.PushObject(__ret, __mStack, result_of_this_method);
        }

        static void set_itemJson_3(ref object o, object v)
        {
            ((global::MarketItemDto)o).itemJson = (System.String)v;
        }
        static StackObject* AssignFromStack_itemJson_3(ref object o, ILIntepreter __intp, StackObject* ptr_of_this_method, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            // ToObject turns the slot back into an object using the AppDomain and __mStack, and
            // CheckCLRTypes converts it to a value of the CLR type string before the cast.
            System.String @itemJson = (System.String)typeof(System.String).CheckCLRTypes(StackObject.ToObject(ptr_of_this_method, __domain, __mStack));
            ((global::MarketItemDto)o).itemJson = itemJson;
            return ptr_of_this_method;
        }

        static object get_itemName_4(ref object o)
        {
            return ((global::MarketItemDto)o).itemName;
        }
        static StackObject* CopyToStack_itemName_4(ref object o, ILIntepreter __intp, StackObject* __ret, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            var result_of_this_method = ((global::MarketItemDto)o).itemName;
            return ILIntepreter.PushObject(__ret, __mStack, result_of_this_method);
        }

        static void set_itemName_4(ref object o, object v)
        {
            ((global::MarketItemDto)o).itemName = (System.String)v;
        }
        static StackObject* AssignFromStack_itemName_4(ref object o, ILIntepreter __intp, StackObject* ptr_of_this_method, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            System.String @itemName = (System.String)typeof(System.String).CheckCLRTypes(StackObject.ToObject(ptr_of_this_method, __domain, __mStack));
            ((global::MarketItemDto)o).itemName = itemName;
            return ptr_of_this_method;
        }

        static object get_sellerName_5(ref object o)
        {
            return ((global::MarketItemDto)o).sellerName;
        }
        /// <summary>
        /// Same pattern as itemJson: the reference goes through __mStack rather than into the slot
        /// itself.
        /// </summary>
        static StackObject* CopyToStack_sellerName_5(ref object o, ILIntepreter __intp, StackObject* __ret, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            var result_of_this_method = ((global::MarketItemDto)o).sellerName;
            return ILIntepreter.PushObject(__ret, __mStack, result_of_this_method);
        }

        static void set_sellerName_5(ref object o, object v)
        {
            ((global::MarketItemDto)o).sellerName = (System.String)v;
        }
        static StackObject* AssignFromStack_sellerName_5(ref object o, ILIntepreter __intp, StackObject* ptr_of_this_method, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            System.String @sellerName = (System.String)typeof(System.String).CheckCLRTypes(StackObject.ToObject(ptr_of_this_method, __domain, __mStack));
            ((global::MarketItemDto)o).sellerName = sellerName;
            return ptr_of_this_method;
        }

        static object get_expireAt_6(ref object o)
        {
            return ((global::MarketItemDto)o).expireAt;
        }
        /// <summary>
        /// expireAt is stored as a string, so it takes the reference path rather than a numeric
        /// slot.
        /// </summary>
        static StackObject* CopyToStack_expireAt_6(ref object o, ILIntepreter __intp, StackObject* __ret, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            var result_of_this_method = ((global::MarketItemDto)o).expireAt;
            return ILIntepreter.PushObject(__ret, __mStack, result_of_this_method);
        }

        static void set_expireAt_6(ref object o, object v)
        {
            ((global::MarketItemDto)o).expireAt = (System.String)v;
        }
        /// <summary>
        /// Mirrors the itemJson assign path: slot to object to string, then straight into the
        /// field.
        /// </summary>
        static StackObject* AssignFromStack_expireAt_6(ref object o, ILIntepreter __intp, StackObject* ptr_of_this_method, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            System.String @expireAt = (System.String)typeof(System.String).CheckCLRTypes(StackObject.ToObject(ptr_of_this_method, __domain, __mStack));
            ((global::MarketItemDto)o).expireAt = expireAt;
            return ptr_of_this_method;
        }

        static object get_itemColor_7(ref object o)
        {
            return ((global::MarketItemDto)o).itemColor;
        }
        /// <summary>
        /// itemColor is an Int32, so it fits entirely in the slot's 32-bit Value.
        /// </summary>
        static StackObject* CopyToStack_itemColor_7(ref object o, ILIntepreter __intp, StackObject* __ret, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            var result_of_this_method = ((global::MarketItemDto)o).itemColor;
            __ret->ObjectType = ObjectTypes.Integer;
            __ret->Value = result_of_this_method;
            return __ret + 1;
        }

        static void set_itemColor_7(ref object o, object v)
        {
            ((global::MarketItemDto)o).itemColor = (System.Int32)v;
        }
        static StackObject* AssignFromStack_itemColor_7(ref object o, ILIntepreter __intp, StackObject* ptr_of_this_method, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            Int32 @itemColor = ptr_of_this_method->Value;
            ((global::MarketItemDto)o).itemColor = itemColor;
            return ptr_of_this_method;
        }

        static object get_category_8(ref object o)
        {
            return ((global::MarketItemDto)o).category;
        }
        static StackObject* CopyToStack_category_8(ref object o, ILIntepreter __intp, StackObject* __ret, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            var result_of_this_method = ((global::MarketItemDto)o).category;
            __ret->ObjectType = ObjectTypes.Integer;
            __ret->Value = result_of_this_method;
            return __ret + 1;
        }

        static void set_category_8(ref object o, object v)
        {
            ((global::MarketItemDto)o).category = (Int32)v;
        }
        /// <summary>
        /// Same as currency: the int is taken from Value and the pointer is returned unchanged.
        /// </summary>
        static StackObject* AssignFromStack_category_8(ref object o, ILIntepreter __intp, StackObject* ptr_of_this_method, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            Int32 @category = ptr_of_this_method->Value;
            ((global::MarketItemDto)o).category = category;
            return ptr_of_this_method;
        }

        /// <summary>
        /// An Int64 does not fit in the 32-bit Value, so the write reinterprets the address of
        /// Value as long* and fills eight bytes starting there. A price of 5000000000 spills past
        /// Value into the bytes that follow it. ObjectTypes.Long tells the interpreter to read all
        /// eight bytes back.
        /// </summary>
        static StackObject* CopyToStack_price_0(ref object o, ILIntepreter __intp, StackObject* __ret, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            var result_of_this_method = ((global::MarketItemDto)o).price;
            __ret->ObjectType = ObjectTypes.Long;
            *(long*)&__ret->Value = result_of_this_method;
            return __ret + 1;
        }

        /// <summary>
        /// Reads the same eight bytes that CopyToStack_price_0 writes; a slot holding only a 32-bit
        /// Integer would leave the upper bytes as whatever was there before.
        /// </summary>
        static StackObject* AssignFromStack_price_0(ref object o, ILIntepreter __intp, StackObject* ptr_of_this_method, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            System.Int64 @price = *(long*)&ptr_of_this_method->Value;
            ((global::MarketItemDto)o).price = @price;
            return ptr_of_this_method;
        }

        /// <summary>
        /// id uses the same eight-byte layout as price.
        /// </summary>
        static StackObject* CopyToStack_id_2(ref object o, ILIntepreter __intp, StackObject* __ret, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            var result_of_this_method = ((global::MarketItemDto)o).id;
            __ret->ObjectType = ObjectTypes.Long;
            *(long*)&__ret->Value = result_of_this_method;
            return __ret + 1;
        }

        /// <summary>
        /// The slot must have been filled as a Long for the value to come back whole.
        /// </summary>
        static StackObject* AssignFromStack_id_2(ref object o, ILIntepreter __intp, StackObject* ptr_of_this_method, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            System.Int64 @id = *(long*)&ptr_of_this_method->Value;
            ((global::MarketItemDto)o).id = @id;
            return ptr_of_this_method;
        }
    }
}
