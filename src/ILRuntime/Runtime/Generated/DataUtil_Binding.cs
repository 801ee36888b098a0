/*
 * Exposes two static dictionary fields of DataUtil to interpreted code through registered
 * accessors. Register finds each field by name and registers four functions per field. A getter
 * and a setter work on plain objects, while a CopyToStack/AssignFromStack pair moves the value
 * straight between the field and an interpreter stack slot. The ref object o parameter would carry
 * an instance, but both fields are static, so every accessor ignores it.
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
    internal class DataUtil_Binding
    {
        public static unsafe void Register(ILRuntime.Runtime.Enviorment.AppDomain app)
        {
            BindingFlags flag = BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly;
            FieldInfo field;
            Type type = typeof(global::DataUtil);
            // The same FieldInfo is the key for all three registrations, so the getter, the setter
            // and the stack pair stay tied to one field.
            field = type.GetField("nameDataDic", flag);
            app.RegisterCLRFieldGetter(field, get_nameDataDic_0);
            app.RegisterCLRFieldSetter(field, set_nameDataDic_0);
            app.RegisterCLRFieldBinding(field, CopyToStack_nameDataDic_0, AssignFromStack_nameDataDic_0);
            field = type.GetField("itemDataDic", flag);
            app.RegisterCLRFieldGetter(field, get_itemDataDic_1);
            app.RegisterCLRFieldSetter(field, set_itemDataDic_1);
            app.RegisterCLRFieldBinding(field, CopyToStack_itemDataDic_1, AssignFromStack_itemDataDic_1);
        }



        static object get_nameDataDic_0(ref object o)
        {
            return global::DataUtil.nameDataDic;
        }
        static unsafe StackObject* CopyToStack_nameDataDic_0(ref object o, ILIntepreter __intp, StackObject* __ret, UncheckedList<object> __mStack)
        {
            var result_of_this_method = global::DataUtil.nameDataDic;
            // PushObject writes the dictionary reference into the __ret slot, storing the object
            // in __mStack, and returns the stack position just past it.
            return ILIntepreter.PushObject(__ret, __mStack, result_of_this_method);
        }
        static void set_nameDataDic_0(ref object o, object v)
        {
            // A direct cast: a value that is not a Dictionary<string, NameXmlData> throws
            // InvalidCastException, while null is accepted and clears the field.
            global::DataUtil.nameDataDic = (System.Collections.Generic.Dictionary<System.String, global::NameXmlData>)v;
        }
        static unsafe StackObject* AssignFromStack_nameDataDic_0(ref object o, ILIntepreter __intp, StackObject* ptr_of_this_method, UncheckedList<object> __mStack)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            // Unlike the setter, the stack path converts the slot's object through CheckCLRTypes
            // before storing it.
            global::DataUtil.nameDataDic = (System.Collections.Generic.Dictionary<System.String, global::NameXmlData>)typeof(System.Collections.Generic.Dictionary<System.String, global::NameXmlData>).CheckCLRTypes(StackObject.ToObject(ptr_of_this_method, __domain, __mStack), ILRuntime.CLR.Utils.Extensions.TypeFlags.Default);
            // The pointer comes back unchanged, since nothing is pushed.
            return ptr_of_this_method;
        }

        /// <summary>
        /// The itemDataDic accessors repeat the nameDataDic pattern with Dictionary&lt;string,
        /// ItemData&gt;.
        /// </summary>
        static object get_itemDataDic_1(ref object o)
        {
            return global::DataUtil.itemDataDic;
        }
        static unsafe StackObject* CopyToStack_itemDataDic_1(ref object o, ILIntepreter __intp, StackObject* __ret, UncheckedList<object> __mStack)
        {
            var result_of_this_method = global::DataUtil.itemDataDic;
            return ILIntepreter.PushObject(__ret, __mStack, result_of_this_method);
        }
        static void set_itemDataDic_1(ref object o, object v)
        {
            // Same cast rule as the nameDataDic setter: a wrong type throws, and null clears the
            // field.
            global::DataUtil.itemDataDic = (System.Collections.Generic.Dictionary<System.String, global::ItemData>)v;
        }
        static unsafe StackObject* AssignFromStack_itemDataDic_1(ref object o, ILIntepreter __intp, StackObject* ptr_of_this_method, UncheckedList<object> __mStack)
        {
            ILRuntime.Runtime.Enviorment.AppDomain __domain = __intp.AppDomain;
            global::DataUtil.itemDataDic = (System.Collections.Generic.Dictionary<System.String, global::ItemData>)typeof(System.Collections.Generic.Dictionary<System.String, global::ItemData>).CheckCLRTypes(StackObject.ToObject(ptr_of_this_method, __domain, __mStack), ILRuntime.CLR.Utils.Extensions.TypeFlags.Default);
            return ptr_of_this_method;
        }
    }
}
