/*
 * Lets interpreted code call the static members of ChatLogic through direct stubs. Register looks
 * up each event accessor and method by name and exact parameter types, then maps it to a stub.
 * When interpreted code calls one of those members, the interpreter runs the stub and hands it the
 * top of its evaluation stack. Each stub reads its arguments from the slots below __esp, releases
 * the object slots and calls ChatLogic directly. It then returns the slot where the arguments
 * began, which drops them from the stack, since none of the stubs pushes a result.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ILRuntime.CLR.TypeSystem;
using ILRuntime.CLR.Method;
using ILRuntime.Runtime.Enviorment;
using ILRuntime.Runtime.Intepreter;
using ILRuntime.Runtime.Stack;
using ILRuntime.Runtime;
using ILRuntime.Reflection;
using ILRuntime.CLR.Utils;
using ILRuntime.Other;

namespace ILRuntime.Runtime.Generated
{
    internal class ChatLogic_Binding
    {
        /// <summary>
        /// Called from CLRBindings.Initialize. DeclaredOnly limits lookups to members declared on
        /// ChatLogic itself, and Static together with Instance lets one set of flags serve both
        /// kinds of member.
        /// </summary>
        public static unsafe void Register(ILRuntime.Runtime.Enviorment.AppDomain app)
        {
            BindingFlags flag = BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly;
            MethodBase method;
            Type[] args;
            Type type = typeof(global::ChatLogic);
            // Events are matched through their compiler-generated add_ and remove_ accessors. The
            // argument array must name the delegate type exactly, or GetMethod returns null.
            args = new Type[]{typeof(System.Action<HunterNet.ChatMessage>)};
            method = type.GetMethod("remove_OnMessage", flag, null, args, null);
            app.RegisterCLRMethodRedirection(method, remove_OnMessage_0);
            args = new Type[]{typeof(System.Action<System.Int32, System.Collections.Generic.List<HunterNet.ChatMessage>>)};
            method = type.GetMethod("remove_OnHistory", flag, null, args, null);
            app.RegisterCLRMethodRedirection(method, remove_OnHistory_1);
            args = new Type[]{typeof(System.Action<System.String>)};
            method = type.GetMethod("remove_OnError", flag, null, args, null);
            app.RegisterCLRMethodRedirection(method, remove_OnError_2);
            args = new Type[]{typeof(System.Action<HunterNet.ChatMessage>)};
            method = type.GetMethod("add_OnMessage", flag, null, args, null);
            app.RegisterCLRMethodRedirection(method, add_OnMessage_3);
            args = new Type[]{typeof(System.Action<System.Int32, System.Collections.Generic.List<HunterNet.ChatMessage>>)};
            method = type.GetMethod("add_OnHistory", flag, null, args, null);
            app.RegisterCLRMethodRedirection(method, add_OnHistory_4);
            args = new Type[]{typeof(System.Action<System.String>)};
            method = type.GetMethod("add_OnError", flag, null, args, null);
            app.RegisterCLRMethodRedirection(method, add_OnError_5);
            args = new Type[]{typeof(System.Int32)};
            method = type.GetMethod("RequestHistory", flag, null, args, null);
            app.RegisterCLRMethodRedirection(method, RequestHistory_6);
            // This parameter order, Int32 then two strings, is the order the SendMessage stub
            // reads back from the stack, counting from the bottom.
            args = new Type[]{typeof(System.Int32), typeof(System.String), typeof(System.String)};
            method = type.GetMethod("SendMessage", flag, null, args, null);
            app.RegisterCLRMethodRedirection(method, SendMessage_7);
        }


        /// <summary>
        /// Stub for removing a handler from ChatLogic.OnMessage. The event is static, so the stack
        /// holds only the delegate, with no instance slot below it; __method and isNewObj are not
        /// used.
        /// </summary>
        static unsafe StackObject* remove_OnMessage_0(ILIntepreter __intp, StackObject* __esp, UncheckedList<object> __mStack, CLRMethod __method, bool isNewObj)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            StackObject* ptr_of_this_method;
            // __ret is one slot below __esp, the position of the single argument; returning it
            // tells the interpreter the stack now ends there, so the argument is popped.
            StackObject* __ret = ILIntepreter.Minus(__esp, 1);

            ptr_of_this_method = ILIntepreter.Minus(__esp, 1);
            // The IsDelegate flag makes CheckCLRTypes turn the stacked object, which may be a
            // delegate built in interpreted code, into an Action<ChatMessage> that the CLR event
            // accepts.
            System.Action<HunterNet.ChatMessage> @value = (System.Action<HunterNet.ChatMessage>)typeof(System.Action<HunterNet.ChatMessage>).CheckCLRTypes(StackObject.ToObject(ptr_of_this_method, __domain, __mStack), ILRuntime.CLR.Utils.Extensions.TypeFlags.IsDelegate);
            // Free releases the object slot once the value has been copied out, before the stack
            // top moves back to __ret.
            __intp.Free(ptr_of_this_method);

            global::ChatLogic.OnMessage -= value;
            return __ret;
        }

        /// <summary>
        /// Same pattern as remove_OnMessage_0, for the two-parameter OnHistory event.
        /// </summary>
        static unsafe StackObject* remove_OnHistory_1(ILIntepreter __intp, StackObject* __esp, UncheckedList<object> __mStack, CLRMethod __method, bool isNewObj)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            StackObject* ptr_of_this_method;
            StackObject* __ret = ILIntepreter.Minus(__esp, 1);

            ptr_of_this_method = ILIntepreter.Minus(__esp, 1);
            System.Action<System.Int32, System.Collections.Generic.List<HunterNet.ChatMessage>> @value = (System.Action<System.Int32, System.Collections.Generic.List<HunterNet.ChatMessage>>)typeof(System.Action<System.Int32, System.Collections.Generic.List<HunterNet.ChatMessage>>).CheckCLRTypes(StackObject.ToObject(ptr_of_this_method, __domain, __mStack), ILRuntime.CLR.Utils.Extensions.TypeFlags.IsDelegate);
            __intp.Free(ptr_of_this_method);

            global::ChatLogic.OnHistory -= value;
            return __ret;
        }

        /// <summary>
        /// Removes an error handler; the string delegate goes through the same IsDelegate
        /// conversion.
        /// </summary>
        static unsafe StackObject* remove_OnError_2(ILIntepreter __intp, StackObject* __esp, UncheckedList<object> __mStack, CLRMethod __method, bool isNewObj)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            StackObject* ptr_of_this_method;
            StackObject* __ret = ILIntepreter.Minus(__esp, 1);

            ptr_of_this_method = ILIntepreter.Minus(__esp, 1);
            System.Action<System.String> @value = (System.Action<System.String>)typeof(System.Action<System.String>).CheckCLRTypes(StackObject.ToObject(ptr_of_this_method, __domain, __mStack), ILRuntime.CLR.Utils.Extensions.TypeFlags.IsDelegate);
            __intp.Free(ptr_of_this_method);

            global::ChatLogic.OnError -= value;
            return __ret;
        }

        /// <summary>
        /// Subscribing mirrors the removal stubs: one delegate argument is converted with
        /// IsDelegate, then added to the static event.
        /// </summary>
        static unsafe StackObject* add_OnMessage_3(ILIntepreter __intp, StackObject* __esp, UncheckedList<object> __mStack, CLRMethod __method, bool isNewObj)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            StackObject* ptr_of_this_method;
            StackObject* __ret = ILIntepreter.Minus(__esp, 1);

            ptr_of_this_method = ILIntepreter.Minus(__esp, 1);
            System.Action<HunterNet.ChatMessage> @value = (System.Action<HunterNet.ChatMessage>)typeof(System.Action<HunterNet.ChatMessage>).CheckCLRTypes(StackObject.ToObject(ptr_of_this_method, __domain, __mStack), ILRuntime.CLR.Utils.Extensions.TypeFlags.IsDelegate);
            __intp.Free(ptr_of_this_method);

            global::ChatLogic.OnMessage += value;
            return __ret;
        }

        static unsafe StackObject* add_OnHistory_4(ILIntepreter __intp, StackObject* __esp, UncheckedList<object> __mStack, CLRMethod __method, bool isNewObj)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            StackObject* ptr_of_this_method;
            StackObject* __ret = ILIntepreter.Minus(__esp, 1);

            ptr_of_this_method = ILIntepreter.Minus(__esp, 1);
            System.Action<System.Int32, System.Collections.Generic.List<HunterNet.ChatMessage>> @value = (System.Action<System.Int32, System.Collections.Generic.List<HunterNet.ChatMessage>>)typeof(System.Action<System.Int32, System.Collections.Generic.List<HunterNet.ChatMessage>>).CheckCLRTypes(StackObject.ToObject(ptr_of_this_method, __domain, __mStack), ILRuntime.CLR.Utils.Extensions.TypeFlags.IsDelegate);
            __intp.Free(ptr_of_this_method);

            global::ChatLogic.OnHistory += value;
            return __ret;
        }

        static unsafe StackObject* add_OnError_5(ILIntepreter __intp, StackObject* __esp, UncheckedList<object> __mStack, CLRMethod __method, bool isNewObj)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            StackObject* ptr_of_this_method;
            StackObject* __ret = ILIntepreter.Minus(__esp, 1);

            ptr_of_this_method = ILIntepreter.Minus(__esp, 1);
            System.Action<System.String> @value = (System.Action<System.String>)typeof(System.Action<System.String>).CheckCLRTypes(StackObject.ToObject(ptr_of_this_method, __domain, __mStack), ILRuntime.CLR.Utils.Extensions.TypeFlags.IsDelegate);
            __intp.Free(ptr_of_this_method);

            global::ChatLogic.OnError += value;
            return __ret;
        }

        /// <summary>
        /// Stub for the single-argument RequestHistory.
        /// </summary>
        static unsafe StackObject* RequestHistory_6(ILIntepreter __intp, StackObject* __esp, UncheckedList<object> __mStack, CLRMethod __method, bool isNewObj)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            StackObject* ptr_of_this_method;
            StackObject* __ret = ILIntepreter.Minus(__esp, 1);

            ptr_of_this_method = ILIntepreter.Minus(__esp, 1);
            // An Int32 argument is stored inline in the slot's Value field, so it is read directly
            // and needs no Free, unlike the object arguments in the other stubs.
            System.Int32 channel = ptr_of_this_method->Value;

            global::ChatLogic.RequestHistory(channel);
            return __ret;
        }

        /// <summary>
        /// Stub for SendMessage(channel, text, targetName). Arguments are pushed left to right, so
        /// the last one sits on top: targetName at __esp - 1, text at __esp - 2, channel at __esp -
        /// 3.
        /// </summary>
        static unsafe StackObject* SendMessage_7(ILIntepreter __intp, StackObject* __esp, UncheckedList<object> __mStack, CLRMethod __method, bool isNewObj)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            StackObject* ptr_of_this_method;
            // With three arguments, __ret is __esp - 3, the channel slot; returning it pops all
            // three.
            StackObject* __ret = ILIntepreter.Minus(__esp, 3);

            ptr_of_this_method = ILIntepreter.Minus(__esp, 1);
            System.String targetName = (System.String)typeof(System.String).CheckCLRTypes(StackObject.ToObject(ptr_of_this_method, __domain, __mStack), ILRuntime.CLR.Utils.Extensions.TypeFlags.Default);
            __intp.Free(ptr_of_this_method);

            ptr_of_this_method = ILIntepreter.Minus(__esp, 2);
            System.String text = (System.String)typeof(System.String).CheckCLRTypes(StackObject.ToObject(ptr_of_this_method, __domain, __mStack), ILRuntime.CLR.Utils.Extensions.TypeFlags.Default);
            __intp.Free(ptr_of_this_method);

            // channel is a value type read from Value; the two string slots above it have already
            // been freed.
            ptr_of_this_method = ILIntepreter.Minus(__esp, 3);
            System.Int32 channel = ptr_of_this_method->Value;

            // The call passes the arguments in declaration order, even though they were read from
            // the top of the stack downward.
            global::ChatLogic.SendMessage(channel, text, targetName);
            return __ret;
        }



    }
}
