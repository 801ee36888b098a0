/*
 * Exposes the two public fields of MarketPushMsg to ILRuntime-interpreted code so scripts can read
 * and write them on a CLR instance without reflection. Register installs for each field a boxed
 * getter/setter pair and a stack pair. The string text is moved through the managed object list
 * beside the evaluation stack, while the int action is stored directly in a slot's Value. No
 * constructor redirection is registered here, and each accessor throws if its object is null or
 * not a MarketPushMsg.
 */
using System;
using System.Reflection;
using ILRuntime.CLR.Utils;
using ILRuntime.Runtime.Intepreter;
using ILRuntime.Runtime.Stack;

namespace ILRuntime.Runtime.Generated
{
    unsafe class MarketPushMsg_Binding
    {
        public static void Register(ILRuntime.Runtime.Enviorment.AppDomain app)
        {
            BindingFlags flag = BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;
            Type type = typeof(global::MarketPushMsg);

            FieldInfo field;

            // Fields are found by exact name among public members declared on MarketPushMsg
            // itself; a missing name gives GetField a null result.
            field = type.GetField("text", flag);
            app.RegisterCLRFieldGetter(field, get_text_0);
            app.RegisterCLRFieldSetter(field, set_text_0);
            app.RegisterCLRFieldBinding(field, CopyToStack_text_0, AssignFromStack_text_0);
            field = type.GetField("action", flag);
            app.RegisterCLRFieldGetter(field, get_action_1);
            app.RegisterCLRFieldSetter(field, set_action_1);
            app.RegisterCLRFieldBinding(field, CopyToStack_action_1, AssignFromStack_action_1);

        }


        static object get_text_0(ref object o)
        {
            return ((global::MarketPushMsg)o).text;
        }

        static StackObject* CopyToStack_text_0(ref object o, ILIntepreter __intp, StackObject* __ret, Other.UncheckedList<object> __mStack)
        {
            var result_of_this_method = ((global::MarketPushMsg)o).text;
            // The string is added to __mStack; the returned pointer is where the next value will
            // be pushed.
            return ILIntepreter.PushObject(__ret, __mStack, result_of_this_method);
        }

        static void set_text_0(ref object o, object v)
        {
            ((global::MarketPushMsg)o).text = (System.String)v;
        }

        static StackObject* AssignFromStack_text_0(ref object o, ILIntepreter __intp, StackObject* ptr_of_this_method, Other.UncheckedList<object> __mStack)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            // The slot is resolved to an object through the domain and __mStack and checked
            // against string before the cast; nothing is pushed, so the same pointer comes back.
            System.String @text = (System.String)typeof(System.String).CheckCLRTypes(StackObject.ToObject(ptr_of_this_method, __domain, __mStack));
            ((global::MarketPushMsg)o).text = @text;
            return ptr_of_this_method;
        }

        static object get_action_1(ref object o)
        {
            return ((global::MarketPushMsg)o).action;
        }

        static StackObject* CopyToStack_action_1(ref object o, ILIntepreter __intp, StackObject* __ret, Other.UncheckedList<object> __mStack)
        {
            var result_of_this_method = ((global::MarketPushMsg)o).action;
            // With action = 2 the slot becomes {Integer, 2} and the stack top advances by one
            // slot.
            __ret->ObjectType = ObjectTypes.Integer;
            __ret->Value = result_of_this_method;
            return __ret + 1;
        }

        static void set_action_1(ref object o, object v)
        {
            ((global::MarketPushMsg)o).action = (System.Int32)v;
        }

        static StackObject* AssignFromStack_action_1(ref object o, ILIntepreter __intp, StackObject* ptr_of_this_method, Other.UncheckedList<object> __mStack)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            // Read straight from Value without checking the slot's tag, so the caller must leave
            // an int here.
            System.Int32 @action = ptr_of_this_method->Value;

            ((global::MarketPushMsg)o).action = @action;
            return ptr_of_this_method;
        }



    }
}
