// Stand-in for ILRuntime: keeps the binding initializers registered at start and applies them
// to a domain.
using System;
using System.Collections.Generic;

namespace ILRuntime.Runtime.CLRBinding
{
    public static class CLRBindingUtils
    {
        static readonly List<Action<ILRuntime.Runtime.Enviorment.AppDomain>> actions = new List<Action<ILRuntime.Runtime.Enviorment.AppDomain>>();

        public static void RegisterBindingAction(Action<ILRuntime.Runtime.Enviorment.AppDomain> action)
        {
            lock (actions)
                if (!actions.Contains(action))
                    actions.Add(action);
        }

        /// <summary>Runs every registered binding initializer on the domain.</summary>
        public static void Initialize(ILRuntime.Runtime.Enviorment.AppDomain app)
        {
            Action<ILRuntime.Runtime.Enviorment.AppDomain>[] list;
            lock (actions)
                list = actions.ToArray();
            foreach (var a in list)
                a(app);
        }
    }
}
