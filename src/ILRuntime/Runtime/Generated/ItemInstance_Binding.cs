/*
 * Exposes ItemInstance to ILRuntime's interpreter without going through reflection at call time.
 * Register looks up the two string fields instanceId and dropToken and the five-argument
 * constructor, then gives the AppDomain a delegate for each. Field access has two routes: a boxed
 * get/set on plain objects, and a CopyToStack/AssignFromStack pair that moves the value between
 * the object and an interpreter stack slot. Ctor_0 replaces the constructor call: it pulls its
 * five arguments off the evaluation stack and leaves the new instance where the first argument
 * was.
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
    unsafe class ItemInstance_Binding
    {
        public static void Register(ILRuntime.Runtime.Enviorment.AppDomain app)
        {
            // DeclaredOnly limits lookups to members declared on ItemInstance itself, so an
            // inherited field or constructor would not be found and GetField would return null.
            BindingFlags flag = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
            MethodBase method;
            FieldInfo field;
            Type[] args;
            Type type = typeof(global::ItemInstance);
            field = type.GetField("instanceId", flag);
            app.RegisterCLRFieldGetter(field, get_instanceId_0);
            app.RegisterCLRFieldSetter(field, set_instanceId_0);
            app.RegisterCLRFieldBinding(field, CopyToStack_instanceId_0, AssignFromStack_instanceId_0);
            field = type.GetField("dropToken", flag);
            app.RegisterCLRFieldGetter(field, get_dropToken_1);
            app.RegisterCLRFieldSetter(field, set_dropToken_1);
            app.RegisterCLRFieldBinding(field, CopyToStack_dropToken_1, AssignFromStack_dropToken_1);


            // The argument types and their order must match the constructor signature exactly,
            // (string, int, bool, int, int). Ctor_0 relies on the same order when it reads the
            // stack.
            args = new Type[]{typeof(System.String), typeof(System.Int32), typeof(System.Boolean), typeof(System.Int32), typeof(System.Int32)};
            method = type.GetConstructor(flag, null, args, null);
            // When the interpreter calls this constructor, the call is routed to Ctor_0.
            app.RegisterCLRMethodRedirection(method, Ctor_0);
        }


        /// <summary>
        /// Boxed getter: the string reference is returned as is, so a null field yields null.
        /// </summary>
        static object get_instanceId_0(ref object o)
        {
            return ((global::ItemInstance)o).instanceId;
        }

        /// <summary>
        /// Hands the field's string to PushObject, which writes it at __ret, and returns the
        /// pointer PushObject gives back as the new stack top.
        /// </summary>
        static unsafe StackObject* CopyToStack_instanceId_0(ref object o, ILIntepreter __intp, StackObject* __ret, UncheckedList<object> __mStack)
        {
            var result_of_this_method = ((global::ItemInstance)o).instanceId;
            return ILIntepreter.PushObject(__ret, __mStack, result_of_this_method);
        }

        /// <summary>
        /// Boxed setter. The cast throws InvalidCastException if v is a non-null object that is not
        /// a string.
        /// </summary>
        static void set_instanceId_0(ref object o, object v)
        {
            ((global::ItemInstance)o).instanceId = (System.String)v;
        }

        /// <summary>
        /// Reads the object that the slot refers to through __mStack, passes it through
        /// CheckCLRTypes for string, and stores it in the field. The pointer is returned unchanged.
        /// </summary>
        static unsafe StackObject* AssignFromStack_instanceId_0(ref object o, ILIntepreter __intp, StackObject* ptr_of_this_method, UncheckedList<object> __mStack)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            System.String @instanceId = (System.String)typeof(System.String).CheckCLRTypes(StackObject.ToObject(ptr_of_this_method, __domain, __mStack));
            ((global::ItemInstance)o).instanceId = @instanceId;
            return ptr_of_this_method;
        }

        static object get_dropToken_1(ref object o)
        {
            return ((global::ItemInstance)o).dropToken;
        }

        static unsafe StackObject* CopyToStack_dropToken_1(ref object o, ILIntepreter __intp, StackObject* __ret, UncheckedList<object> __mStack)
        {
            var result_of_this_method = ((global::ItemInstance)o).dropToken;
            return ILIntepreter.PushObject(__ret, __mStack, result_of_this_method);
        }

        static void set_dropToken_1(ref object o, object v)
        {
            ((global::ItemInstance)o).dropToken = (System.String)v;
        }

        static unsafe StackObject* AssignFromStack_dropToken_1(ref object o, ILIntepreter __intp, StackObject* ptr_of_this_method, UncheckedList<object> __mStack)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            System.String @dropToken = (System.String)typeof(System.String).CheckCLRTypes(StackObject.ToObject(ptr_of_this_method, __domain, __mStack));
            ((global::ItemInstance)o).dropToken = @dropToken;
            return ptr_of_this_method;
        }


        /// <summary>
        /// Arguments sit in consecutive slots below __esp in declaration order. The last one,
        /// unlockLevel, is at __esp - 1 and the first, instanceId, is at __esp - 5.
        /// </summary>
        static unsafe StackObject* Ctor_0(ILIntepreter __intp, StackObject* __esp, UncheckedList<object> __mStack, CLRMethod __method, bool isNewObj)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            StackObject* ptr_of_this_method;
            // The result replaces the five arguments. With __esp at slot 10, the arguments fill
            // slots 5 to 9 and the new object is written to slot 5, so the call consumes five
            // values and leaves one.
            StackObject* __ret = ILIntepreter.Minus(__esp, 5);

            ptr_of_this_method = ILIntepreter.Minus(__esp, 1);
            System.Int32 @unlockLevel = ptr_of_this_method->Value;
            ptr_of_this_method = ILIntepreter.Minus(__esp, 2);
            System.Int32 @quantity = ptr_of_this_method->Value;
            ptr_of_this_method = ILIntepreter.Minus(__esp, 3);
            // The bool arrives as an integer in Value. Only 1 maps to true; any other value, such
            // as 2, reads as false.
            System.Boolean @locked = ptr_of_this_method->Value == 1;
            ptr_of_this_method = ILIntepreter.Minus(__esp, 4);
            System.Int32 @kind = ptr_of_this_method->Value;
            ptr_of_this_method = ILIntepreter.Minus(__esp, 5);
            System.String @instanceId = (System.String)typeof(System.String).CheckCLRTypes(StackObject.ToObject(ptr_of_this_method, __domain, __mStack));
            // Frees the string argument's slot after its value has been read. The four
            // integer-valued slots are read without a Free call.
            __intp.Free(ptr_of_this_method);

            // Values are passed positionally, in the same order as the type list in Register.
            var result_of_this_method = new global::ItemInstance(@instanceId, @kind, @locked, @quantity, @unlockLevel);

            return ILIntepreter.PushObject(__ret, __mStack, result_of_this_method);
        }



    }
}
