/*
 * Mirrors a native table of proprietary entry points so that unmanaged memory holding it can be
 * marshaled into one managed value, after which each function's address is read from its own
 * field. Sequential layout with Pack = 1 puts the version header first and every IntPtr directly
 * after the one before, with no padding. The native side locates each entry only by its position,
 * so declaration order is the whole contract and must match the table exactly.
 */
using System;
using System.Runtime.InteropServices;

namespace Net.Pkcs11Interop.LowLevelAPI81
{
    /// <summary>
    /// CK_JC_FUNCTION_LIST provides information about versions and entry points of proprietary Cryptoki functions.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
    internal struct CK_JC_FUNCTION_LIST
    {
        /// <summary>
        /// CK_VERSION containing major and minor version numbers
        /// </summary>
        internal CK_VERSION version;

        /// <summary>
        /// First entry point. Each field's offset is the header size plus its index times
        /// IntPtr.Size, which follows process bitness. For example, JC_SetLabel is the third
        /// pointer, so it sits at header size + 16 in a 64-bit process and at header size + 8 in a
        /// 32-bit one.
        /// </summary>
        internal IntPtr JC_GetFunctionList;

        internal IntPtr JC_GetReaderProperties;

        internal IntPtr JC_SetLabel;

        internal IntPtr JC_GetISD;

        internal IntPtr JC_SD_SetMountPoint;

        internal IntPtr JC_SD_GetMountPoint;

        internal IntPtr JC_PKI_SetComplexity;

        internal IntPtr JC_PKI_GetComplexity;

        internal IntPtr JC_PKI_WipeCard;

        internal IntPtr JC_PKI_GetPINInfo;

        internal IntPtr JC_PKI_GetChallenge;

        internal IntPtr JC_PKI_UnlockUserPIN;

        internal IntPtr JC_PKI_BIO_GetSupported;

        internal IntPtr JC_PKI_BIO_GetFingerIndexes;

        internal IntPtr JC_PKI_BIO_GetFingerPublicData;

        internal IntPtr JC_PKI_BIO_SetFingerData;

        internal IntPtr JC_PKI_BIO_DeleteFinger;

        internal IntPtr JC_PKI_BIO_SetLibrary;

        internal IntPtr JC_CT1_InitPrng;

        internal IntPtr JC_CT1_DoTests;

        internal IntPtr JC_KT2_IsPersonalized;

        internal IntPtr JC_KT2_ReadExtInfo;

        internal IntPtr JC_KT2_CalcCheckSum;

        internal IntPtr JC_KT2_SetSignaturePIN;

        internal IntPtr JC_KT2_ChangeSignaturePIN;

        /// <summary>
        /// Deprecated slots, here and further down, still take up one pointer each. Removing one
        /// would shift every later field, so calls through those fields would use the wrong
        /// addresses. Their numeric suffixes run out of order, and only declaration order decides
        /// where each one is read.
        /// </summary>
        internal IntPtr JC_deprecated_3;

        internal IntPtr JC_deprecated_4;

        internal IntPtr JC_deprecated_0;

        internal IntPtr JC_AFT_GetReaderVersion;

        internal IntPtr JC_AFT_IsCardlessSupported;

        internal IntPtr JC_SWYX_Start;

        internal IntPtr JC_SWYX_Display;

        internal IntPtr JC_SWYX_Stop;

        internal IntPtr JC_AFT_InitCard;

        internal IntPtr JC_AFT_GetSerialNumber;

        internal IntPtr JC_AFT_InitUserPin;

        internal IntPtr JC_AFT_VerifyPin;

        internal IntPtr JC_AFT_ModifyPin;

        internal IntPtr JC_AFT_GetProperties;

        internal IntPtr JC_AFT_Personalize;

        internal IntPtr JC_AFT_GetPublicKey;

        internal IntPtr JC_AFT_EnterLocalPin;

        internal IntPtr JC_AFT_WriteLocalPin;

        internal IntPtr JC_AFT_EnterAndReadPin;

        /// <summary>
        /// The lower-camel names from here through useHardwareHash stay as they are. Names do not
        /// affect marshaling; only the order and type of each field do.
        /// </summary>
        internal IntPtr pkcs7Sign;

        internal IntPtr pkcs7Verify;

        internal IntPtr pkcs7VerifyHW;

        internal IntPtr pkcs7TrustedVerifyHW;

        internal IntPtr checkCertSignature;

        internal IntPtr pkcs7Parse;

        internal IntPtr pkcs7ParseEx;

        internal IntPtr certVerify;

        internal IntPtr createCSR;

        internal IntPtr createCSREx;

        internal IntPtr JC_CreateCertificateRequest;

        internal IntPtr verifyReq;

        internal IntPtr getCertificateAttribute;

        internal IntPtr verifyReqEx;

        internal IntPtr genCert;

        internal IntPtr genCertEx;

        internal IntPtr getCertificateInfo;

        internal IntPtr pkcs7SignEx;

        internal IntPtr getCertificateInfoEx;

        internal IntPtr freeBuffer;

        internal IntPtr useHardwareHash;

        /// <summary>
        /// This run of TLS entries must keep its current positions. Regrouping or sorting fields by
        /// name would change offsets just as removing one would.
        /// </summary>
        internal IntPtr TLSEstablishConnectionBegin;

        internal IntPtr TLSEstablishConnectionContinue;

        internal IntPtr TLSGetPeerCertificate;

        internal IntPtr TLSGetPeerPublicKeyValue;

        internal IntPtr TLSEncodeData;

        internal IntPtr TLSDecodeData;

        internal IntPtr TLSCloseConnection;

        internal IntPtr JC_CT1_ReadPinCounters;

        internal IntPtr JC_DS_ReadPinCounters;

        internal IntPtr JC_WP_ReadExtInfo;

        internal IntPtr JC_WP_ReadValue;

        internal IntPtr JC_VT_LoadContainer;

        internal IntPtr JC_VT_UnloadContainer;

        /// <summary>
        /// Every field stays in the layout on every platform, including the platform-named JC_iOS
        /// entries further down. The struct has one fixed shape wherever it runs.
        /// </summary>
        internal IntPtr JC_VT_IsVirtual;

        internal IntPtr JC_SetLog;

        internal IntPtr JC_WP_ReadProductionInfo;

        internal IntPtr JC_CT1_SetAttributeValue;

        internal IntPtr JC_SL_ReadPassword;

        internal IntPtr JC_SL_WritePassword;

        internal IntPtr JC_F2_GetExtendedInfo;

        internal IntPtr JC_F2_SetLifeCycle;

        internal IntPtr JC_F2_Format;

        internal IntPtr JC_F2_SetISOSizes;

        internal IntPtr JC_CT1_UpgradeVascoFW;

        internal IntPtr JC_F2_GetMountChallenge;

        internal IntPtr JC_F2_MountPrivateDisks;

        internal IntPtr JC_F2_UmountPrivateDisks;

        internal IntPtr JC_F2_CreateMountResponse;

        internal IntPtr JC_F2_InitPartitionKey;

        internal IntPtr JC_F2_SetPUK;

        internal IntPtr JC_F2_SetPINPolicy;

        internal IntPtr JC_F2_SetDescription;

        internal IntPtr JC_F2_GetDescription;

        internal IntPtr JC_F2_RestoreState;

        internal IntPtr JC_F2_GetInitChallenge;

        internal IntPtr JC_F2_CreateInitResponse;

        internal IntPtr JC_F2_CreateMountResponseSW;

        internal IntPtr JC_F2_EnableISORewrite;

        internal IntPtr JC_F2_GetOfflineMountChallenge;

        internal IntPtr JC_F2_CreateOfflineMountResponse;

        internal IntPtr JC_F2_SetAuthorizationKey;

        internal IntPtr JC_SW_EncryptDecryptInit;

        internal IntPtr JC_SW_EncryptDecrypt;

        internal IntPtr JC_SW_EncryptDecryptUpdate;

        internal IntPtr JC_SW_EncryptDecryptFinal;

        internal IntPtr JC_iOS_GetLibVersion;

        internal IntPtr JC_iOS_GetDevFirmwareHardware;

        internal IntPtr JC_SW_DigestInit;

        internal IntPtr JC_SW_Digest;

        internal IntPtr JC_SW_DigestUpdate;

        internal IntPtr JC_SW_DigestFinal;

        internal IntPtr JC_GetVersionInfo;

        /// <summary>
        /// JC_deprecated_1 and the other placeholders in this stretch hold positions between live
        /// entries. They keep JC_PKI_ReadPinCounters and every field after them at their expected
        /// offsets.
        /// </summary>
        internal IntPtr JC_deprecated_1;

        internal IntPtr JC_PKI_ReadPinCounters;

        internal IntPtr JC_KT2_CreateUnlockChallenge;

        internal IntPtr JC_deprecated_5;

        internal IntPtr JC_KT2_UnlockWithResponse;

        internal IntPtr JC_KT2_GetTimeoutUnlockInfo;

        internal IntPtr JC_deprecated_2;

        internal IntPtr JC_KT2_UnlockWithTimeout;

        internal IntPtr JC_KT2_InitToken;

        internal IntPtr JC_PJ_SetUserPinPolicy;

        internal IntPtr JC_PJ_GetUserPinPolicy;

        internal IntPtr JC_PJ_InitToken;

        internal IntPtr JC_PJ_GetPinCounters;

        internal IntPtr JC_PJ_Unlock;

        internal IntPtr JC_PJ_GetCapabilities;

        internal IntPtr JC_PJ_GetInitParams;

        internal IntPtr JC_SWYX_StartEx;

        internal IntPtr JC_PJ_UnlockInit;

        internal IntPtr JC_deprecated_6;

        internal IntPtr JC_GetTokenInfo;

        internal IntPtr JC_PJ_ChangeAppletKey;

        internal IntPtr JC_PJ_InitPIN;

        internal IntPtr JC_F2_GetLoggingInfo;

        internal IntPtr JC_F2_ClearLog;

        internal IntPtr JC_F2_ReadNSDLog;

        internal IntPtr JC_F2_ReadCCIDLog;

        internal IntPtr JC_F2_ReadSecureLog;

        internal IntPtr JC_F2_WriteSecureLog;

        internal IntPtr JC_F2_GetLogSizes;

        internal IntPtr JC_DSS_Sign;

        internal IntPtr JC_GetReaderPropertiesEx;

        /// <summary>
        /// Last entry point. A new field placed anywhere but after this one would change the
        /// offsets of existing entries.
        /// </summary>
        internal IntPtr JC_SetNotificationCallback;
    }
}
