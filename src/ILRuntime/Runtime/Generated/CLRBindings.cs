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
    /// <summary>
    /// Central entry point that installs every generated binding into an ILRuntime domain.
    /// </summary>
    class CLRBindings
    {
        /// <summary>
        /// BeforeSceneLoad runs this before the first scene's objects awake, so the initializer is
        /// already queued with CLRBindingUtils when a domain is created during startup.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void RegisterBindingAction()
        {
            // Only the callback is handed over here; the bindings are not applied until a domain
            // is passed to Initialize.
            CLRBindingUtils.RegisterBindingAction(Initialize);
        }

        /// <summary>
        /// Each call adds redirections and field accessors for one type to the given domain. Order
        /// does not matter for correctness, since every binding looks up its own members by name
        /// and signature.
        /// </summary>
        public static void Initialize(ILRuntime.Runtime.Enviorment.AppDomain app)
        {
            // Any type a script touches that has no entry here still works, but through
            // reflection, which is slower and allocates more.
            System_Exception_Binding.Register(app);
            System_String_Binding.Register(app);
            UnityEngine_Object_Binding.Register(app);
            UnityEngine_Time_Binding.Register(app);
            System_Int64_Binding.Register(app);
            System_Int32_Binding.Register(app);
            System_Type_Binding.Register(app);
            UnityEngine_GameObject_Binding.Register(app);
            UnityEngine_Transform_Binding.Register(app);
            UnityEngine_Vector2_Binding.Register(app);
            UnityEngine_RectTransform_Binding.Register(app);
            UnityEngine_Color_Binding.Register(app);
            UnityEngine_UI_Graphic_Binding.Register(app);
            UnityEngine_UI_Button_Binding.Register(app);
            UnityEngine_Events_UnityEvent_Binding.Register(app);
            UnityEngine_UI_Text_Binding.Register(app);
            UnityEngine_Component_Binding.Register(app);
            UnityEngine_Canvas_Binding.Register(app);
            UnityEngine_UI_CanvasScaler_Binding.Register(app);
            UnityEngine_UI_Shadow_Binding.Register(app);
            UnityEngine_Resources_Binding.Register(app);
            HunterNet_HotfixUpdater_Binding.Register(app);
            HunterNet_HotfixBridge_Binding.Register(app);
            UnityEngine_Networking_UnityWebRequest_Binding.Register(app);
            UnityEngine_AsyncOperation_Binding.Register(app);
            UnityEngine_Networking_DownloadHandler_Binding.Register(app);
            UnityEngine_Application_Binding.Register(app);
            UnityEngine_AndroidJavaClass_Binding.Register(app);
            UnityEngine_AndroidJavaObject_Binding.Register(app);
            System_Object_Binding.Register(app);
            System_DateTime_Binding.Register(app);
            System_TimeSpan_Binding.Register(app);
            System_Action_Binding.Register(app);
            UnityEngine_Input_Binding.Register(app);
            UnityEngine_Screen_Binding.Register(app);
            UnityEngine_PlayerPrefs_Binding.Register(app);
            UnityEngine_EventSystems_EventSystem_Binding.Register(app);
            AsidePanel_Binding.Register(app);
            InputMap_Binding.Register(app);
            System_Collections_Generic_List_1_KeyCode_Binding.Register(app);
            UnityEngine_Mathf_Binding.Register(app);
            HunterNet_NetManager_Binding.Register(app);
            HunterNet_NetClient_Binding.Register(app);
            System_Char_Binding.Register(app);
            HunterNet_NetMsg_Binding.Register(app);
            UnityEngine_UI_InputField_Binding.Register(app);
            System_Boolean_Binding.Register(app);
            HunterNet_NetSession_Binding.Register(app);
            UnityEngine_Behaviour_Binding.Register(app);
            System_Collections_Generic_Dictionary_2_String_Int32_Binding.Register(app);
            System_Collections_Generic_Dictionary_2_String_String_Binding.Register(app);
            System_Collections_Generic_HashSet_1_String_Binding.Register(app);
            RuntimeTuning_Binding.Register(app);
            System_Single_Binding.Register(app);
            UnityEngine_Vector3_Binding.Register(app);
            HunterRes_AssetService_Binding.Register(app);
            System_Text_StringBuilder_Binding.Register(app);
            System_Collections_Generic_Dictionary_2_String_Int32_Binding_Enumerator_Binding.Register(app);
            System_Collections_Generic_KeyValuePair_2_String_Int32_Binding.Register(app);
            System_IDisposable_Binding.Register(app);
            System_StringComparer_Binding.Register(app);
            UnityEngine_UI_Selectable_Binding.Register(app);
            UnityEngine_Events_UnityEventBase_Binding.Register(app);
            TeamBattleClient_Binding.Register(app);
            UnityEngine_Debug_Binding.Register(app);
            System_Collections_Generic_List_1_GameObject_Binding.Register(app);
            System_Collections_Generic_HashSet_1_Int32_Binding.Register(app);
            UnityEngine_SpriteRenderer_Binding.Register(app);
            UnityEngine_UI_Image_Binding.Register(app);
            UnityEngine_UI_RawImage_Binding.Register(app);
            UnityEngine_SceneManagement_SceneManager_Binding.Register(app);
            UnityEngine_SceneManagement_Scene_Binding.Register(app);
            System_Globalization_CultureInfo_Binding.Register(app);
            UnityEngine_Random_Binding.Register(app);
            CanvasManager_Binding.Register(app);
            UnityEngine_JsonUtility_Binding.Register(app);
            BattlePushMsg_Binding.Register(app);
            RoomMemberDto_Binding.Register(app);
            System_Collections_Generic_List_1_ILTypeInstance_Binding.Register(app);
            System_Collections_Generic_List_1_Int32_Binding.Register(app);
            System_Collections_Generic_List_1_ILTypeInstance_Binding_Enumerator_Binding.Register(app);
            System_Math_Binding.Register(app);
            System_Collections_Generic_List_1_String_Binding.Register(app);
            System_Double_Binding.Register(app);
            UnityEngine_UI_ScrollRect_Binding.Register(app);
            // Chat event subscription, history requests and message sending reach ChatLogic
            // through these stubs.
            ChatLogic_Binding.Register(app);
            UnityEngine_Events_UnityEvent_1_String_Binding.Register(app);
            UnityEngine_UI_HorizontalOrVerticalLayoutGroup_Binding.Register(app);
            UnityEngine_UI_ContentSizeFitter_Binding.Register(app);
            System_Collections_Generic_Dictionary_2_Int32_Text_Binding.Register(app);
            RedDotManager_Binding.Register(app);
            // Generic collections need one binding per concrete type argument, so a List or
            // Dictionary of ChatMessage is registered on its own, apart from lists of other
            // element types.
            System_Collections_Generic_Dictionary_2_Int32_List_1_ChatMessage_Binding.Register(app);
            System_Collections_Generic_List_1_ChatMessage_Binding.Register(app);
            // Enumerator bindings are separate from the list binding itself, so foreach over the
            // collection also avoids reflection.
            System_Collections_Generic_List_1_ChatMessage_Binding_Enumerator_Binding.Register(app);
            System_Collections_Generic_Dictionary_2_Int32_Text_Binding_Enumerator_Binding.Register(app);
            System_Collections_Generic_KeyValuePair_2_Int32_Text_Binding.Register(app);
            HunterNet_ChatMessage_Binding.Register(app);
            System_DateTimeOffset_Binding.Register(app);
            System_Collections_Generic_List_1_GameObject_Binding_Enumerator_Binding.Register(app);
            TMPro_TMP_Text_Binding.Register(app);
            ChatItemClick_Binding.Register(app);
            System_Collections_Generic_List_1_TMP_Text_Binding.Register(app);
            UnityEngine_Camera_Binding.Register(app);
            UnityEngine_Rect_Binding.Register(app);
            BattleMsgPanel_Binding.Register(app);
            Battler_Binding.Register(app);
            // Registers access to the shared name and item tables held as static fields on
            // DataUtil.
            DataUtil_Binding.Register(app);
            System_Collections_Generic_Dictionary_2_String_NameXmlData_Binding.Register(app);
            NameXmlData_Binding.Register(app);
            ActorNameLookup_Binding.Register(app);
            TMPro_TextMeshProUGUI_Binding.Register(app);
            BattleTuning_Binding.Register(app);
            System_Collections_Generic_List_1_Int64_Binding.Register(app);
            TeamMemberDto_Binding.Register(app);
            HotRes_Binding.Register(app);
            EnemyConfig_Binding.Register(app);
            System_Collections_Generic_Dictionary_2_String_ILTypeInstance_Binding.Register(app);
            System_Collections_Generic_Dictionary_2_String_ILTypeInstance_Binding_Enumerator_Binding.Register(app);
            System_Collections_Generic_KeyValuePair_2_String_ILTypeInstance_Binding.Register(app);
            System_Reflection_MemberInfo_Binding.Register(app);
            System_MissingFieldException_Binding.Register(app);
            System_InvalidOperationException_Binding.Register(app);
            System_Threading_Interlocked_Binding.Register(app);
            FriendApplyReq_Binding.Register(app);
            FriendHandleReq_Binding.Register(app);
            FriendPushMsg_Binding.Register(app);
            FriendDto_Binding.Register(app);
            System_Action_1_String_Binding.Register(app);
            System_Collections_Generic_List_1_FriendDto_Binding.Register(app);
            FriendListResult_Binding.Register(app);
            System_Collections_Generic_List_1_FriendDto_Binding_Enumerator_Binding.Register(app);
            System_Action_3_GameObject_FriendDto_Int32_Binding.Register(app);
            BattleFrameMsg_Binding.Register(app);
            HunterNet_HotfixUpdatePanel_Binding.Register(app);
            InputManager_Binding.Register(app);
            ButtonExtension_Binding.Register(app);
            UnityEngine_KeyCode_Binding.Register(app);
            UnityEngine_Renderer_Binding.Register(app);
            SaveManager_Binding.Register(app);
            MyJoystickController_Binding.Register(app);
            System_Collections_Generic_List_1_String_Array_Binding.Register(app);
            System_Collections_Generic_List_1_String_Binding_Enumerator_Binding.Register(app);
            System_Collections_Generic_Dictionary_2_String_ItemData_Binding.Register(app);
            ItemInstance_Binding.Register(app);
            System_Collections_Generic_List_1_Single_Binding.Register(app);
            System_Collections_Generic_Dictionary_2_String_Sprite_Binding.Register(app);
            System_Action_1_Boolean_Binding.Register(app);
            System_Collections_IEnumerator_Binding.Register(app);
            UnityEngine_UI_LayoutRebuilder_Binding.Register(app);
            System_Reflection_PropertyInfo_Binding.Register(app);
            System_Collections_Generic_List_1_Component_Binding.Register(app);
            MailListReq_Binding.Register(app);
            MailOpReq_Binding.Register(app);
            MailClaimAllReq_Binding.Register(app);
            MailPushMsg_Binding.Register(app);
            MailDto_Binding.Register(app);
            MailListResult_Binding.Register(app);
            MailClaimResult_Binding.Register(app);
            MarketListReq_Binding.Register(app);
            MarketOnSellReq_Binding.Register(app);
            MarketOpReq_Binding.Register(app);
            System_Action_2_Boolean_String_Binding.Register(app);
            MarketItemDto_Binding.Register(app);
            MarketPushMsg_Binding.Register(app);
            MarketListResult_Binding.Register(app);
            WalletDto_Binding.Register(app);
            System_UInt32_Binding.Register(app);
            System_Collections_Generic_Dictionary_2_Int32_Int32_Binding.Register(app);
            System_Collections_Generic_Dictionary_2_String_Int64_Binding.Register(app);
            System_Collections_Generic_List_1_Image_Binding.Register(app);
            System_Collections_Generic_List_1_Text_Binding.Register(app);
            System_Collections_Generic_List_1_Button_Binding.Register(app);
            System_Collections_Generic_List_1_Button_Binding_Enumerator_Binding.Register(app);
            UnityEngine_UI_ColorBlock_Binding.Register(app);
            System_Collections_Generic_HashSet_1_Int64_Binding.Register(app);
            System_Collections_Generic_HashSet_1_Int64_Binding_Enumerator_Binding.Register(app);
            System_Byte_Binding.Register(app);
            System_Text_Encoding_Binding.Register(app);
            HunterNet_SetDisplayNameReq_Binding.Register(app);
            System_IO_Path_Binding.Register(app);
            System_IO_File_Binding.Register(app);
            UnityEngine_TextAsset_Binding.Register(app);
            RedDotView_Binding.Register(app);
            HunterNet_ChatSendReq_Binding.Register(app);
            System_Collections_Generic_Dictionary_2_Int64_Int64_Binding.Register(app);
            System_Collections_Generic_Dictionary_2_Int64_Int32_Binding.Register(app);
            TeamInviteReq_Binding.Register(app);
            TeamRespondReq_Binding.Register(app);
            TeamStateResult_Binding.Register(app);
            TeamPushMsg_Binding.Register(app);
            TeamRules_Binding.Register(app);
            MenuPanel_Binding.Register(app);
            System_Convert_Binding.Register(app);
            System_Collections_Generic_List_1_Action_Binding.Register(app);
        }

        /// <summary>
        /// Nothing is unregistered here; the bindings live as long as the domain that holds them.
        /// </summary>
        public static void Shutdown(ILRuntime.Runtime.Enviorment.AppDomain app)
        {
        }
    }
}
