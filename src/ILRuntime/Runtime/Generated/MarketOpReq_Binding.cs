/*
 * Makes MarketOpReq usable from ILRuntime-interpreted code: Register binds its single long field
 * id and redirects its parameterless constructor. Ctor_0 builds the CLR object and pushes it as
 * the constructor's result, and the id accessors move the long either boxed or packed into a
 * StackObject slot.
 */
using System;
using System.Reflection;
using ILRuntime.CLR.Method;
using ILRuntime.Runtime.Intepreter;
using ILRuntime.Runtime.Stack;

namespace ILRuntime.Runtime.Generated
{
    unsafe partial class MarketOpReq_Binding
    {
        public static void Register(ILRuntime.Runtime.Enviorment.AppDomain app)
        {
            BindingFlags flag = BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;
            Type type = typeof(global::MarketOpReq);

            FieldInfo field;
            Type[] args;
            Type type_of_this_type;
            MethodBase method;
            type_of_this_type = type;

            // id is a long, so its stack pair is written to pack eight bytes instead of storing an
            // int in Value.
            field = type.GetField("id", flag);
            app.RegisterCLRFieldGetter(field, get_id_0);
            app.RegisterCLRFieldSetter(field, set_id_0);
            app.RegisterCLRFieldBinding(field, CopyToStack_id_0, AssignFromStack_id_0);


            args = new Type[]{};
            method = type_of_this_type.GetConstructor(flag, null, args, null);
            app.RegisterCLRMethodRedirection(method, Ctor_0);

        }


        static object get_id_0(ref object o)
        {
            return ((global::MarketOpReq)o).id;
        }


        /// <summary>
        /// Needs a boxed Int64 exactly; a boxed int throws InvalidCastException rather than
        /// widening.
        /// </summary>
        static void set_id_0(ref object o, object v)
        {
            ((global::MarketOpReq)o).id = (System.Int64)v;
        }




        static StackObject* Ctor_0(ILIntepreter __intp, StackObject* __esp, Other.UncheckedList<object> __mStack, CLRMethod __method, bool isNewObj)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;

            // No arguments to pop, so the new object is written at __esp.
            StackObject* __ret = ILIntepreter.Minus(__esp, 0);

            var result_of_this_method = new global::MarketOpReq();

            return ILIntepreter.PushObject(__ret, __mStack, result_of_this_method);
        }

        static StackObject* CopyToStack_id_0(ref object o, ILIntepreter __intp, StackObject* __ret, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            var result_of_this_method = ((global::MarketOpReq)o).id;
            // Tagged Long and written as eight bytes starting at Value, so id = 5000000000 keeps
            // its high 32 bits in the word after Value.
            __ret->ObjectType = ObjectTypes.Long;
            *(long*)&__ret->Value = result_of_this_method;
            return __ret + 1;
        }

        static StackObject* AssignFromStack_id_0(ref object o, ILIntepreter __intp, StackObject* ptr_of_this_method, ILRuntime.Other.UncheckedList<object> __mStack)
        {
            System.Int64 @id = *(long*)&ptr_of_this_method->Value;
            ((global::MarketOpReq)o).id = @id;
            return ptr_of_this_method;
        }
    }
}
