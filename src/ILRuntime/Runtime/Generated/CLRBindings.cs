/*
 * Queues a setup step that attaches generated call stubs for a fixed set of host types to an
 * ILRuntime AppDomain. Unity runs RegisterBindingAction before the first scene loads. It hands
 * Initialize to CLRBindingUtils, and Initialize calls each binding class's Register on the domain
 * it is given.
 */
using System;
using UnityEngine;
using ILRuntime.CLR.Method;
using ILRuntime.CLR.TypeSystem;
using ILRuntime.CLR.Utils;
using ILRuntime.Runtime.Enviorment;
using ILRuntime.Runtime.Intepreter;
using ILRuntime.Runtime.Stack;
using ILRuntime.Reflection;
using ILRuntime.Runtime.CLRBinding;

namespace ILRuntime.Runtime.Generated
{
    class CLRBindings
    {
        /// <summary>
        /// BeforeSceneLoad makes Unity run this automatically at startup, so Initialize is already
        /// registered before scene scripts start running.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void RegisterBindingAction()
        {
            CLRBindingUtils.RegisterBindingAction(Initialize);
        }

        /// <summary>
        /// Each Register call adds method redirections or field accessors for one host type to app.
        /// </summary>
        public static void Initialize(ILRuntime.Runtime.Enviorment.AppDomain app)
        {
            HunterNet_HotfixUpdater_Binding.Register(app);
            HunterNet_NetManager_Binding.Register(app);
            HunterNet_NetClient_Binding.Register(app);
            HunterNet_NetMsg_Binding.Register(app);
            HunterNet_NetSession_Binding.Register(app);
            ChatLogic_Binding.Register(app);
            DataUtil_Binding.Register(app);
            HunterNet_HotfixUpdatePanel_Binding.Register(app);
            ItemInstance_Binding.Register(app);
            MailListReq_Binding.Register(app);
            MailClaimAllReq_Binding.Register(app);
            MailDto_Binding.Register(app);
            MailClaimResult_Binding.Register(app);
            MarketListReq_Binding.Register(app);
            MarketOnSellReq_Binding.Register(app);
            MarketOpReq_Binding.Register(app);
            MarketItemDto_Binding.Register(app);
            MarketPushMsg_Binding.Register(app);
            MarketListResult_Binding.Register(app);
            HunterNet_SetDisplayNameReq_Binding.Register(app);
        }

        public static void Shutdown(ILRuntime.Runtime.Enviorment.AppDomain app)
        {
        }
    }
}
