/*
 * Lets interpreted code create SetDisplayNameReq objects and read and write their name field
 * without reflection. Register binds the field's boxed and stack accessors and redirects the
 * parameterless constructor to Ctor_0. This way hot-fix code can build a request and set its name
 * entirely through these bindings.
 */
using System;
using System.Reflection;

using ILRuntime.CLR.Method;
using ILRuntime.CLR.Utils;
using ILRuntime.Runtime.Intepreter;
using ILRuntime.Runtime.Stack;

namespace ILRuntime.Runtime.Generated
{
    unsafe class HunterNet_SetDisplayNameReq_Binding
    {
        public static void Register(ILRuntime.Runtime.Enviorment.AppDomain app)
        {
            BindingFlags flag = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly;
            MethodBase method;
            FieldInfo field;
            Type[] args;
            Type type = typeof(global::HunterNet.SetDisplayNameReq);

            // DeclaredOnly means name must be declared on SetDisplayNameReq itself.
            field = type.GetField("name", flag);
            app.RegisterCLRFieldGetter(field, get_name_0);
            app.RegisterCLRFieldSetter(field, set_name_0);
            app.RegisterCLRFieldBinding(field, CopyToStack_name_0, AssignFromStack_name_0);

            args = new Type[]{};
            // An empty args array makes GetConstructor select only the parameterless constructor.
            // Constructors that take parameters are not redirected.
            method = type.GetConstructor(flag, null, args, null);
            app.RegisterCLRMethodRedirection(method, Ctor_0);


        }



        static object get_name_0(ref object o)
        {
            return ((global::HunterNet.SetDisplayNameReq)o).name;
        }

        static StackObject* CopyToStack_name_0(ref object o, ILIntepreter __intp, StackObject* __ret, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            var result_of_this_method = ((global::HunterNet.SetDisplayNameReq)o).name;
            return ILIntepreter.PushObject(__ret, __mStack, result_of_this_method);
        }

        static void set_name_0(ref object o, object v)
        {
            ((global::HunterNet.SetDisplayNameReq)o).name = (System.String)v;
        }

        /// <summary>
        /// The slot's object is checked with CheckCLRTypes, cast to string and assigned, and the
        /// pointer is returned unchanged.
        /// </summary>
        static StackObject* AssignFromStack_name_0(ref object o, ILIntepreter __intp, StackObject* ptr_of_this_method, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            System.String @name = (System.String)typeof(System.String).CheckCLRTypes(StackObject.ToObject(ptr_of_this_method, __domain, __mStack));

            ((global::HunterNet.SetDisplayNameReq)o).name = @name;
            return ptr_of_this_method;
        }

        /// <summary>
        /// The constructor takes no arguments, so nothing is popped. Each call creates a new
        /// object, pushes it at esp and returns the pointer just past it.
        /// </summary>
        static StackObject* Ctor_0(ILIntepreter __intp, StackObject* __esp, ILRuntime.Other.UncheckedList<object> __mStack, CLRMethod __method, bool isNewObj)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            StackObject* __ret = ILIntepreter.Minus(__esp, 0);

            var result_of_this_method = new global::HunterNet.SetDisplayNameReq();
            return ILIntepreter.PushObject(__ret, __mStack, result_of_this_method);
        }


    }
}
