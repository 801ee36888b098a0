/*
 * Makes all six fields of MailDto reachable from ILRuntime's interpreter and lets it allocate
 * MailDto arrays. Register binds each field to a boxed getter and setter plus a
 * CopyToStack/AssignFromStack pair, and the shape of that pair depends on the field type. The four
 * string fields travel as object references through PushObject and StackObject.ToObject. claimed
 * is stored inline as an Integer slot holding 0 or 1, and id is stored inline as a Long slot. The
 * id pair is defined at the end of the class but is registered in the same sequence as the other
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ILRuntime.CLR.Utils;

namespace ILRuntime.Runtime.Generated
{
    unsafe partial class MailDto_Binding
    {
        public static void Register(ILRuntime.Runtime.Enviorment.AppDomain app)
        {
            // DeclaredOnly confines GetField to fields declared on MailDto itself; a field that is
            // not found comes back null.
            BindingFlags flag = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
            FieldInfo field;
            Type type = typeof(global::MailDto);
            field = type.GetField("rewardJson", flag);
            app.RegisterCLRFieldGetter(field, get_rewardJson_0);
            app.RegisterCLRFieldSetter(field, set_rewardJson_0);
            app.RegisterCLRFieldBinding(field, CopyToStack_rewardJson_0, AssignFromStack_rewardJson_0);
            field = type.GetField("title", flag);
            app.RegisterCLRFieldGetter(field, get_title_1);
            app.RegisterCLRFieldSetter(field, set_title_1);
            app.RegisterCLRFieldBinding(field, CopyToStack_title_1, AssignFromStack_title_1);
            field = type.GetField("id", flag);
            app.RegisterCLRFieldGetter(field, get_id_2);
            app.RegisterCLRFieldSetter(field, set_id_2);
            app.RegisterCLRFieldBinding(field, CopyToStack_id_2, AssignFromStack_id_2);
            field = type.GetField("claimed", flag);
            app.RegisterCLRFieldGetter(field, get_claimed_3);
            app.RegisterCLRFieldSetter(field, set_claimed_3);
            app.RegisterCLRFieldBinding(field, CopyToStack_claimed_3, AssignFromStack_claimed_3);
            field = type.GetField("rewardText", flag);
            app.RegisterCLRFieldGetter(field, get_rewardText_4);
            app.RegisterCLRFieldSetter(field, set_rewardText_4);
            app.RegisterCLRFieldBinding(field, CopyToStack_rewardText_4, AssignFromStack_rewardText_4);
            field = type.GetField("createdAt", flag);
            app.RegisterCLRFieldGetter(field, get_createdAt_5);
            app.RegisterCLRFieldSetter(field, set_createdAt_5);
            app.RegisterCLRFieldBinding(field, CopyToStack_createdAt_5, AssignFromStack_createdAt_5);

            // Lets the interpreter allocate MailDto arrays. Given a length s, the delegate returns
            // new MailDto[s], so a length of 4 gives an array of four default elements.
            app.RegisterCLRCreateArrayInstance(type, s => new global::MailDto[s]);
        }


        /// <summary>
        /// Boxed getter for a reference field: the string is returned as is, including null.
        /// </summary>
        static object get_rewardJson_0(ref object o)
        {
            return ((global::MailDto)o).rewardJson;
        }

        /// <summary>
        /// The string goes onto the stack as an object through PushObject, not inline in Value.
        /// </summary>
        static ILRuntime.Runtime.Stack.StackObject* CopyToStack_rewardJson_0(ref object o, ILRuntime.Runtime.Intepreter.ILIntepreter __intp, ILRuntime.Runtime.Stack.StackObject* __ret, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            var result_of_this_method = ((global::MailDto)o).rewardJson;
            return ILRuntime.Runtime.Intepreter.ILIntepreter.PushObject(__ret, __mStack, result_of_this_method);
        }

        static void set_rewardJson_0(ref object o, object v)
        {
            ((global::MailDto)o).rewardJson = (System.String)v;
        }

        /// <summary>
        /// Reads the slot's object through __mStack, passes it through CheckCLRTypes for string,
        /// then casts and stores it.
        /// </summary>
        static unsafe ILRuntime.Runtime.Stack.StackObject* AssignFromStack_rewardJson_0(ref object o, ILRuntime.Runtime.Intepreter.ILIntepreter __intp, ILRuntime.Runtime.Stack.StackObject* ptr_of_this_method, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            System.String @rewardJson = (System.String)typeof(System.String).CheckCLRTypes(ILRuntime.Runtime.Stack.StackObject.ToObject(ptr_of_this_method, __domain, __mStack));
            ((global::MailDto)o).rewardJson = @rewardJson;
            return ptr_of_this_method;
        }

        /// <summary>
        /// title uses the same object-reference path as rewardJson.
        /// </summary>
        static object get_title_1(ref object o)
        {
            return ((global::MailDto)o).title;
        }

        static ILRuntime.Runtime.Stack.StackObject* CopyToStack_title_1(ref object o, ILRuntime.Runtime.Intepreter.ILIntepreter __intp, ILRuntime.Runtime.Stack.StackObject* __ret, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            var result_of_this_method = ((global::MailDto)o).title;
            return ILRuntime.Runtime.Intepreter.ILIntepreter.PushObject(__ret, __mStack, result_of_this_method);
        }

        static void set_title_1(ref object o, object v)
        {
            ((global::MailDto)o).title = (System.String)v;
        }

        static unsafe ILRuntime.Runtime.Stack.StackObject* AssignFromStack_title_1(ref object o, ILRuntime.Runtime.Intepreter.ILIntepreter __intp, ILRuntime.Runtime.Stack.StackObject* ptr_of_this_method, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            System.String @title = (System.String)typeof(System.String).CheckCLRTypes(ILRuntime.Runtime.Stack.StackObject.ToObject(ptr_of_this_method, __domain, __mStack));
            ((global::MailDto)o).title = @title;
            return ptr_of_this_method;
        }

        /// <summary>
        /// Returns id boxed as a long.
        /// </summary>
        static object get_id_2(ref object o)
        {
            return ((global::MailDto)o).id;
        }

        /// <summary>
        /// The unbox needs a boxed Int64 exactly. A boxed int such as 5 throws InvalidCastException
        /// instead of widening.
        /// </summary>
        static void set_id_2(ref object o, object v)
        {
            ((global::MailDto)o).id = (System.Int64)v;
        }

        /// <summary>
        /// Returns claimed boxed as a bool.
        /// </summary>
        static object get_claimed_3(ref object o)
        {
            return ((global::MailDto)o).claimed;
        }

        static ILRuntime.Runtime.Stack.StackObject* CopyToStack_claimed_3(ref object o, ILRuntime.Runtime.Intepreter.ILIntepreter __intp, ILRuntime.Runtime.Stack.StackObject* __ret, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            // A bool becomes 1 for true and 0 for false in Value, tagged Integer, to match the ==
            // 1 test used when it is read back.
            var result_of_this_method = ((global::MailDto)o).claimed;
            __ret->ObjectType = ILRuntime.Runtime.Stack.ObjectTypes.Integer;
            __ret->Value = result_of_this_method ? 1 : 0;
            return __ret + 1;
        }

        /// <summary>
        /// Needs a boxed Boolean; a boxed int 1 would throw instead of converting.
        /// </summary>
        static void set_claimed_3(ref object o, object v)
        {
            ((global::MailDto)o).claimed = (System.Boolean)v;
        }

        static unsafe ILRuntime.Runtime.Stack.StackObject* AssignFromStack_claimed_3(ref object o, ILRuntime.Runtime.Intepreter.ILIntepreter __intp, ILRuntime.Runtime.Stack.StackObject* ptr_of_this_method, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            // Only a Value of exactly 1 gives true; 0 or any other number gives false.
            System.Boolean @claimed = ptr_of_this_method->Value == 1;
            ((global::MailDto)o).claimed = @claimed;
            return ptr_of_this_method;
        }

        /// <summary>
        /// rewardText is another plain string field, handled like title.
        /// </summary>
        static object get_rewardText_4(ref object o)
        {
            return ((global::MailDto)o).rewardText;
        }

        /// <summary>
        /// Pushed as an object reference, the same way as rewardJson.
        /// </summary>
        static ILRuntime.Runtime.Stack.StackObject* CopyToStack_rewardText_4(ref object o, ILRuntime.Runtime.Intepreter.ILIntepreter __intp, ILRuntime.Runtime.Stack.StackObject* __ret, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            var result_of_this_method = ((global::MailDto)o).rewardText;
            return ILRuntime.Runtime.Intepreter.ILIntepreter.PushObject(__ret, __mStack, result_of_this_method);
        }

        static void set_rewardText_4(ref object o, object v)
        {
            ((global::MailDto)o).rewardText = (System.String)v;
        }

        /// <summary>
        /// Same read-check-store sequence as the other string fields.
        /// </summary>
        static unsafe ILRuntime.Runtime.Stack.StackObject* AssignFromStack_rewardText_4(ref object o, ILRuntime.Runtime.Intepreter.ILIntepreter __intp, ILRuntime.Runtime.Stack.StackObject* ptr_of_this_method, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            System.String @rewardText = (System.String)typeof(System.String).CheckCLRTypes(ILRuntime.Runtime.Stack.StackObject.ToObject(ptr_of_this_method, __domain, __mStack));
            ((global::MailDto)o).rewardText = @rewardText;
            return ptr_of_this_method;
        }

        /// <summary>
        /// createdAt is declared as a string, so it goes through the object path and not an inline
        /// numeric slot.
        /// </summary>
        static object get_createdAt_5(ref object o)
        {
            return ((global::MailDto)o).createdAt;
        }

        static ILRuntime.Runtime.Stack.StackObject* CopyToStack_createdAt_5(ref object o, ILRuntime.Runtime.Intepreter.ILIntepreter __intp, ILRuntime.Runtime.Stack.StackObject* __ret, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            var result_of_this_method = ((global::MailDto)o).createdAt;
            return ILRuntime.Runtime.Intepreter.ILIntepreter.PushObject(__ret, __mStack, result_of_this_method);
        }

        static void set_createdAt_5(ref object o, object v)
        {
            ((global::MailDto)o).createdAt = (System.String)v;
        }

        /// <summary>
        /// The slot's object must be a string after CheckCLRTypes, or the cast throws.
        /// </summary>
        static unsafe ILRuntime.Runtime.Stack.StackObject* AssignFromStack_createdAt_5(ref object o, ILRuntime.Runtime.Intepreter.ILIntepreter __intp, ILRuntime.Runtime.Stack.StackObject* ptr_of_this_method, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            System.String @createdAt = (System.String)typeof(System.String).CheckCLRTypes(ILRuntime.Runtime.Stack.StackObject.ToObject(ptr_of_this_method, __domain, __mStack));
            ((global::MailDto)o).createdAt = @createdAt;
            return ptr_of_this_method;
        }

        /// <summary>
        /// Defined after the other fields' methods, but Register passes it alongside get_id_2 and
        /// set_id_2.
        /// </summary>
        static ILRuntime.Runtime.Stack.StackObject* CopyToStack_id_2(ref object o, ILRuntime.Runtime.Intepreter.ILIntepreter __intp, ILRuntime.Runtime.Stack.StackObject* __ret, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            var result_of_this_method = ((global::MailDto)o).id;
            // Tags the slot Long, then writes all 64 bits through a long pointer at Value's
            // address. The value fills the eight bytes starting at Value instead of being cut down
            // to Value's int size.
            __ret->ObjectType = ILRuntime.Runtime.Stack.ObjectTypes.Long;
            *(long*)&__ret->Value = result_of_this_method;
            return __ret + 1;
        }

        /// <summary>
        /// Reads the eight bytes at Value's address as a long, the reverse of CopyToStack_id_2. The
        /// slot's type tag is not checked.
        /// </summary>
        static unsafe ILRuntime.Runtime.Stack.StackObject* AssignFromStack_id_2(ref object o, ILRuntime.Runtime.Intepreter.ILIntepreter __intp, ILRuntime.Runtime.Stack.StackObject* ptr_of_this_method, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            System.Int64 @id = *(long*)&ptr_of_this_method->Value;
            ((global::MailDto)o).id = @id;
            return ptr_of_this_method;
        }
    }
}
