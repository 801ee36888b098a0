/*
 * Binds the static fields Token, AccountId, Username and ServerId of NetSession, so interpreted
 * code can read and write them without reflection. For each field, Register installs a boxed
 * getter and setter plus CopyToStack and AssignFromStack helpers. Because the fields are static,
 * every helper ignores the object reference o. Strings go through the managed list __mStack,
 * ServerId goes through a single Integer slot, and the 64-bit AccountId goes through a Long slot.
 * The AccountId stack helpers sit at the end of the class but are wired in Register like the
 * others.
 */
using System;
using System.Reflection;

using ILRuntime.CLR.Method;
using ILRuntime.CLR.Utils;
using ILRuntime.Runtime.Intepreter;
using ILRuntime.Runtime.Stack;

namespace ILRuntime.Runtime.Generated
{
    unsafe partial class HunterNet_NetSession_Binding
    {
        public static void Register(ILRuntime.Runtime.Enviorment.AppDomain app)
        {
            BindingFlags flag = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly;
            FieldInfo field;
            Type[] args;
            Type type = typeof(global::HunterNet.NetSession);

            // DeclaredOnly limits each lookup to fields declared on NetSession itself.
            field = type.GetField("Token", flag);
            app.RegisterCLRFieldGetter(field, get_Token_0);
            app.RegisterCLRFieldSetter(field, set_Token_0);
            app.RegisterCLRFieldBinding(field, CopyToStack_Token_0, AssignFromStack_Token_0);

            field = type.GetField("AccountId", flag);
            app.RegisterCLRFieldGetter(field, get_AccountId_1);
            app.RegisterCLRFieldSetter(field, set_AccountId_1);
            app.RegisterCLRFieldBinding(field, CopyToStack_AccountId_1, AssignFromStack_AccountId_1);

            field = type.GetField("Username", flag);
            app.RegisterCLRFieldGetter(field, get_Username_2);
            app.RegisterCLRFieldSetter(field, set_Username_2);
            app.RegisterCLRFieldBinding(field, CopyToStack_Username_2, AssignFromStack_Username_2);

            field = type.GetField("ServerId", flag);
            app.RegisterCLRFieldGetter(field, get_ServerId_3);
            app.RegisterCLRFieldSetter(field, set_ServerId_3);
            app.RegisterCLRFieldBinding(field, CopyToStack_ServerId_3, AssignFromStack_ServerId_3);


        }



        /// <summary>
        /// Token is static, so o is ignored here and in every helper below. Any reference passed in
        /// works.
        /// </summary>
        static object get_Token_0(ref object o)
        {
            return global::HunterNet.NetSession.Token;
        }

        static StackObject* CopyToStack_Token_0(ref object o, ILIntepreter __intp, StackObject* __ret, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            var result_of_this_method = global::HunterNet.NetSession.Token;
            return ILIntepreter.PushObject(__ret, __mStack, result_of_this_method);
        }

        /// <summary>
        /// v must be a string or null. Any other type throws InvalidCastException at the cast.
        /// </summary>
        static void set_Token_0(ref object o, object v)
        {
            global::HunterNet.NetSession.Token = (System.String)v;
        }

        static StackObject* AssignFromStack_Token_0(ref object o, ILIntepreter __intp, StackObject* ptr_of_this_method, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            System.String @Token = (System.String)typeof(System.String).CheckCLRTypes(StackObject.ToObject(ptr_of_this_method, __domain, __mStack));

            global::HunterNet.NetSession.Token = @Token;
            return ptr_of_this_method;
        }

        static object get_AccountId_1(ref object o)
        {
            return global::HunterNet.NetSession.AccountId;
        }


        /// <summary>
        /// Unboxing requires a boxed long. A boxed int such as 42 throws InvalidCastException even
        /// though the value would fit.
        /// </summary>
        static void set_AccountId_1(ref object o, object v)
        {
            global::HunterNet.NetSession.AccountId = (System.Int64)v;
        }


        static object get_Username_2(ref object o)
        {
            return global::HunterNet.NetSession.Username;
        }

        static StackObject* CopyToStack_Username_2(ref object o, ILIntepreter __intp, StackObject* __ret, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            var result_of_this_method = global::HunterNet.NetSession.Username;
            return ILIntepreter.PushObject(__ret, __mStack, result_of_this_method);
        }

        static void set_Username_2(ref object o, object v)
        {
            global::HunterNet.NetSession.Username = (System.String)v;
        }

        static StackObject* AssignFromStack_Username_2(ref object o, ILIntepreter __intp, StackObject* ptr_of_this_method, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            // Username is checked with CheckCLRTypes and cast to string before it is stored.
            System.String @Username = (System.String)typeof(System.String).CheckCLRTypes(StackObject.ToObject(ptr_of_this_method, __domain, __mStack));

            global::HunterNet.NetSession.Username = @Username;
            return ptr_of_this_method;
        }

        static object get_ServerId_3(ref object o)
        {
            return global::HunterNet.NetSession.ServerId;
        }

        /// <summary>
        /// ServerId is an int, so it is stored as an Integer directly in Value, and one slot is
        /// pushed.
        /// </summary>
        static StackObject* CopyToStack_ServerId_3(ref object o, ILIntepreter __intp, StackObject* __ret, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            var result_of_this_method = global::HunterNet.NetSession.ServerId;
            __ret->ObjectType = ObjectTypes.Integer;
            __ret->Value = result_of_this_method;
            return __ret + 1;
        }

        static void set_ServerId_3(ref object o, object v)
        {
            global::HunterNet.NetSession.ServerId = (System.Int32)v;
        }

        static StackObject* AssignFromStack_ServerId_3(ref object o, ILIntepreter __intp, StackObject* ptr_of_this_method, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            // The new id is read straight from the slot's Value field.
            global::HunterNet.NetSession.ServerId = ptr_of_this_method->Value;
            return ptr_of_this_method;
        }

        /// <summary>
        /// A long does not fit in the int Value field, so the slot is marked Long. The pointer cast
        /// writes all 8 bytes starting at Value, running into the field that follows it in the
        /// StackObject. For example, 5000000000 is stored whole rather than cut to its low 32 bits.
        /// </summary>
        static StackObject* CopyToStack_AccountId_1(ref object o, ILIntepreter __intp, StackObject* __ret, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            var result_of_this_method = global::HunterNet.NetSession.AccountId;
            __ret->ObjectType = ObjectTypes.Long;
            *(long*)&__ret->Value = result_of_this_method;
            return __ret + 1;
        }

        static StackObject* AssignFromStack_AccountId_1(ref object o, ILIntepreter __intp, StackObject* ptr_of_this_method, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            // Reads the same 8 bytes back, so the slot must have been written as a Long for the
            // value to come out whole.
            System.Int64 @AccountId = *(long*)&ptr_of_this_method->Value;
            global::HunterNet.NetSession.AccountId = @AccountId;
            return ptr_of_this_method;
        }
    }
}
