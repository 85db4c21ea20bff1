using System;
using System.Runtime.InteropServices;

namespace Net.Pkcs11Interop.LowLevelAPI41
{
    /// <summary>
    /// CK_JC_FUNCTION_LIST
    /// G&#38;D specific
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
    internal struct CK_JC_FUNCTION_LIST
    {
        /// <summary>
        /// Version number
        /// </summary>
        internal CK_VERSION version;

        /// <summary>
        /// JC_GetFunctionList
        /// </summary>
        internal IntPtr JC_GetFunctionList;

        /// <summary>
        /// JC_GetReaderProperties
        /// </summary>
        internal IntPtr JC_GetReaderProperties;

        /// <summary>
        /// JC_SetLabel
        /// </summary>
        internal IntPtr JC_SetLabel;

        /// <summary>
        /// JC_GetISD
        /// </summary>
        internal IntPtr JC_GetISD;

        /// <summary>
        /// JC_SD_SetMountPoint
        /// </summary>
        internal IntPtr JC_SD_SetMountPoint;

        /// <summary>
        /// JC_SD_GetMountPoint
        /// </summary>
        internal IntPtr JC_SD_GetMountPoint;

        /// <summary>
        /// JC_PKI_SetComplexity
        /// </summary>
        internal IntPtr JC_PKI_SetComplexity;

        /// <summary>
        /// JC_PKI_GetComplexity
        /// </summary>
        internal IntPtr JC_PKI_GetComplexity;

        /// <summary>
        /// JC_PKI_WipeCard
        /// </summary>
        internal IntPtr JC_PKI_WipeCard;

        /// <summary>
        /// JC_PKI_GetPINInfo
        /// </summary>
        internal IntPtr JC_PKI_GetPINInfo;

        /// <summary>
        /// JC_PKI_GetChallenge
        /// </summary>
        internal IntPtr JC_PKI_GetChallenge;

        /// <summary>
        /// JC_PKI_UnlockUserPIN
        /// </summary>
        internal IntPtr JC_PKI_UnlockUserPIN;

        /// <summary>
        /// JC_PKI_BIO_GetSupported
        /// </summary>
        internal IntPtr JC_PKI_BIO_GetSupported;

        /// <summary>
        /// JC_PKI_BIO_GetFingerIndexes
        /// </summary>
        internal IntPtr JC_PKI_BIO_GetFingerIndexes;

        /// <summary>
        /// JC_PKI_BIO_GetFingerPublicData
        /// </summary>
        internal IntPtr JC_PKI_BIO_GetFingerPublicData;

        /// <summary>
        /// JC_PKI_BIO_SetFingerData
        /// </summary>
        internal IntPtr JC_PKI_BIO_SetFingerData;

        /// <summary>
        /// JC_PKI_BIO_DeleteFinger
        /// </summary>
        internal IntPtr JC_PKI_BIO_DeleteFinger;

        /// <summary>
        /// JC_PKI_BIO_SetLibrary
        /// </summary>
        internal IntPtr JC_PKI_BIO_SetLibrary;

        /// <summary>
        /// JC_CT1_InitPrng
        /// </summary>
        internal IntPtr JC_CT1_InitPrng;

        /// <summary>
        /// JC_CT1_DoTests
        /// </summary>
        internal IntPtr JC_CT1_DoTests;

        /// <summary>
        /// JC_KT2_IsPersonalized
        /// </summary>
        internal IntPtr JC_KT2_IsPersonalized;

        /// <summary>
        /// JC_KT2_ReadExtInfo
        /// </summary>
        internal IntPtr JC_KT2_ReadExtInfo;

        /// <summary>
        /// JC_KT2_CalcCheckSum
        /// </summary>
        internal IntPtr JC_KT2_CalcCheckSum;

        /// <summary>
        /// JC_KT2_SetSignaturePIN
        /// </summary>
        internal IntPtr JC_KT2_SetSignaturePIN;

        /// <summary>
        /// JC_KT2_ChangeSignaturePIN
        /// </summary>
        internal IntPtr JC_KT2_ChangeSignaturePIN;

        /// <summary>
        /// JC_deprecated_3
        /// </summary>
        internal IntPtr JC_deprecated_3;

        /// <summary>
        /// JC_deprecated_4
        /// </summary>
        internal IntPtr JC_deprecated_4;

        /// <summary>
        /// JC_deprecated_0
        /// </summary>
        internal IntPtr JC_deprecated_0;

        /// <summary>
        /// JC_AFT_GetReaderVersion
        /// </summary>
        internal IntPtr JC_AFT_GetReaderVersion;

        /// <summary>
        /// JC_AFT_IsCardlessSupported
        /// </summary>
        internal IntPtr JC_AFT_IsCardlessSupported;

        /// <summary>
        /// JC_SWYX_Start
        /// </summary>
        internal IntPtr JC_SWYX_Start;

        /// <summary>
        /// JC_SWYX_Display
        /// </summary>
        internal IntPtr JC_SWYX_Display;

        /// <summary>
        /// JC_SWYX_Stop
        /// </summary>
        internal IntPtr JC_SWYX_Stop;

        /// <summary>
        /// JC_AFT_InitCard
        /// </summary>
        internal IntPtr JC_AFT_InitCard;

        /// <summary>
        /// JC_AFT_GetSerialNumber
        /// </summary>
        internal IntPtr JC_AFT_GetSerialNumber;

        /// <summary>
        /// JC_AFT_InitUserPin
        /// </summary>
        internal IntPtr JC_AFT_InitUserPin;

        /// <summary>
        /// JC_AFT_VerifyPin
        /// </summary>
        internal IntPtr JC_AFT_VerifyPin;

        /// <summary>
        /// JC_AFT_ModifyPin
        /// </summary>
        internal IntPtr JC_AFT_ModifyPin;

        /// <summary>
        /// JC_AFT_GetProperties
        /// </summary>
        internal IntPtr JC_AFT_GetProperties;

        /// <summary>
        /// JC_AFT_Personalize
        /// </summary>
        internal IntPtr JC_AFT_Personalize;

        /// <summary>
        /// JC_AFT_GetPublicKey
        /// </summary>
        internal IntPtr JC_AFT_GetPublicKey;

        /// <summary>
        /// JC_AFT_EnterLocalPin
        /// </summary>
        internal IntPtr JC_AFT_EnterLocalPin;

        /// <summary>
        /// JC_AFT_WriteLocalPin
        /// </summary>
        internal IntPtr JC_AFT_WriteLocalPin;

        /// <summary>
        /// JC_AFT_EnterAndReadPin
        /// </summary>
        internal IntPtr JC_AFT_EnterAndReadPin;

        /// <summary>
        /// pkcs7Sign
        /// </summary>
        internal IntPtr pkcs7Sign;

        /// <summary>
        /// pkcs7Verify
        /// </summary>
        internal IntPtr pkcs7Verify;

        /// <summary>
        /// pkcs7VerifyHW
        /// </summary>
        internal IntPtr pkcs7VerifyHW;

        /// <summary>
        /// pkcs7TrustedVerifyHW
        /// </summary>
        internal IntPtr pkcs7TrustedVerifyHW;

        /// <summary>
        /// checkCertSignature
        /// </summary>
        internal IntPtr checkCertSignature;

        /// <summary>
        /// pkcs7Parse
        /// </summary>
        internal IntPtr pkcs7Parse;

        /// <summary>
        /// pkcs7ParseEx
        /// </summary>
        internal IntPtr pkcs7ParseEx;

        /// <summary>
        /// certVerify
        /// </summary>
        internal IntPtr certVerify;

        /// <summary>
        /// createCSR
        /// </summary>
        internal IntPtr createCSR;

        /// <summary>
        /// createCSREx
        /// </summary>
        internal IntPtr createCSREx;

        /// <summary>
        /// JC_CreateCertificateRequest
        /// </summary>
        internal IntPtr JC_CreateCertificateRequest;

        /// <summary>
        /// verifyReq
        /// </summary>
        internal IntPtr verifyReq;

        /// <summary>
        /// getCertificateAttribute
        /// </summary>
        internal IntPtr getCertificateAttribute;

        /// <summary>
        /// verifyReqEx
        /// </summary>
        internal IntPtr verifyReqEx;

        /// <summary>
        /// genCert
        /// </summary>
        internal IntPtr genCert;

        /// <summary>
        /// genCertEx
        /// </summary>
        internal IntPtr genCertEx;

        /// <summary>
        /// getCertificateInfo
        /// </summary>
        internal IntPtr getCertificateInfo;

        /// <summary>
        /// pkcs7SignEx
        /// </summary>
        internal IntPtr pkcs7SignEx;

        /// <summary>
        /// getCertificateInfoEx
        /// </summary>
        internal IntPtr getCertificateInfoEx;

        /// <summary>
        /// freeBuffer
        /// </summary>
        internal IntPtr freeBuffer;

        /// <summary>
        /// useHardwareHash
        /// </summary>
        internal IntPtr useHardwareHash;

        /// <summary>
        /// TLSEstablishConnectionBegin
        /// </summary>
        internal IntPtr TLSEstablishConnectionBegin;

        /// <summary>
        /// TLSEstablishConnectionContinue
        /// </summary>
        internal IntPtr TLSEstablishConnectionContinue;

        /// <summary>
        /// TLSGetPeerCertificate
        /// </summary>
        internal IntPtr TLSGetPeerCertificate;

        /// <summary>
        /// TLSGetPeerPublicKeyValue
        /// </summary>
        internal IntPtr TLSGetPeerPublicKeyValue;

        /// <summary>
        /// TLSEncodeData
        /// </summary>
        internal IntPtr TLSEncodeData;

        /// <summary>
        /// TLSDecodeData
        /// </summary>
        internal IntPtr TLSDecodeData;

        /// <summary>
        /// TLSCloseConnection
        /// </summary>
        internal IntPtr TLSCloseConnection;

        /// <summary>
        /// JC_CT1_ReadPinCounters
        /// </summary>
        internal IntPtr JC_CT1_ReadPinCounters;

        /// <summary>
        /// JC_DS_ReadPinCounters
        /// </summary>
        internal IntPtr JC_DS_ReadPinCounters;

        /// <summary>
        /// JC_WP_ReadExtInfo
        /// </summary>
        internal IntPtr JC_WP_ReadExtInfo;

        /// <summary>
        /// JC_WP_ReadValue
        /// </summary>
        internal IntPtr JC_WP_ReadValue;

        /// <summary>
        /// JC_VT_LoadContainer
        /// </summary>
        internal IntPtr JC_VT_LoadContainer;

        /// <summary>
        /// JC_VT_UnloadContainer
        /// </summary>
        internal IntPtr JC_VT_UnloadContainer;

        /// <summary>
        /// JC_VT_IsVirtual
        /// </summary>
        internal IntPtr JC_VT_IsVirtual;

        /// <summary>
        /// JC_SetLog
        /// </summary>
        internal IntPtr JC_SetLog;

        /// <summary>
        /// JC_WP_ReadProductionInfo
        /// </summary>
        internal IntPtr JC_WP_ReadProductionInfo;

        /// <summary>
        /// JC_CT1_SetAttributeValue
        /// </summary>
        internal IntPtr JC_CT1_SetAttributeValue;

        /// <summary>
        /// JC_SL_ReadPassword
        /// </summary>
        internal IntPtr JC_SL_ReadPassword;

        /// <summary>
        /// JC_SL_WritePassword
        /// </summary>
        internal IntPtr JC_SL_WritePassword;

        /// <summary>
        /// JC_F2_GetExtendedInfo
        /// </summary>
        internal IntPtr JC_F2_GetExtendedInfo;

        /// <summary>
        /// JC_F2_SetLifeCycle
        /// </summary>
        internal IntPtr JC_F2_SetLifeCycle;

        /// <summary>
        /// JC_F2_Format
        /// </summary>
        internal IntPtr JC_F2_Format;

        /// <summary>
        /// JC_F2_SetISOSizes
        /// </summary>
        internal IntPtr JC_F2_SetISOSizes;

        /// <summary>
        /// JC_CT1_UpgradeVascoFW
        /// </summary>
        internal IntPtr JC_CT1_UpgradeVascoFW;

        /// <summary>
        /// JC_F2_GetMountChallenge
        /// </summary>
        internal IntPtr JC_F2_GetMountChallenge;

        /// <summary>
        /// JC_F2_MountPrivateDisks
        /// </summary>
        internal IntPtr JC_F2_MountPrivateDisks;

        /// <summary>
        /// JC_F2_UmountPrivateDisks
        /// </summary>
        internal IntPtr JC_F2_UmountPrivateDisks;

        /// <summary>
        /// JC_F2_CreateMountResponse
        /// </summary>
        internal IntPtr JC_F2_CreateMountResponse;

        /// <summary>
        /// JC_F2_InitPartitionKey
        /// </summary>
        internal IntPtr JC_F2_InitPartitionKey;

        /// <summary>
        /// JC_F2_SetPUK
        /// </summary>
        internal IntPtr JC_F2_SetPUK;

        /// <summary>
        /// JC_F2_SetPINPolicy
        /// </summary>
        internal IntPtr JC_F2_SetPINPolicy;

        /// <summary>
        /// JC_F2_SetDescription
        /// </summary>
        internal IntPtr JC_F2_SetDescription;

        /// <summary>
        /// JC_F2_GetDescription
        /// </summary>
        internal IntPtr JC_F2_GetDescription;

        /// <summary>
        /// JC_F2_RestoreState
        /// </summary>
        internal IntPtr JC_F2_RestoreState;

        /// <summary>
        /// JC_F2_GetInitChallenge
        /// </summary>
        internal IntPtr JC_F2_GetInitChallenge;

        /// <summary>
        /// JC_F2_CreateInitResponse
        /// </summary>
        internal IntPtr JC_F2_CreateInitResponse;

        /// <summary>
        /// JC_F2_CreateMountResponseSW
        /// </summary>
        internal IntPtr JC_F2_CreateMountResponseSW;

        /// <summary>
        /// JC_F2_EnableISORewrite
        /// </summary>
        internal IntPtr JC_F2_EnableISORewrite;

        /// <summary>
        /// JC_F2_GetOfflineMountChallenge
        /// </summary>
        internal IntPtr JC_F2_GetOfflineMountChallenge;

        /// <summary>
        /// JC_F2_CreateOfflineMountResponse
        /// </summary>
        internal IntPtr JC_F2_CreateOfflineMountResponse;

        /// <summary>
        /// JC_F2_SetAuthorizationKey
        /// </summary>
        internal IntPtr JC_F2_SetAuthorizationKey;

        /// <summary>
        /// JC_SW_EncryptDecryptInit
        /// </summary>
        internal IntPtr JC_SW_EncryptDecryptInit;

        /// <summary>
        /// JC_SW_EncryptDecrypt
        /// </summary>
        internal IntPtr JC_SW_EncryptDecrypt;

        /// <summary>
        /// JC_SW_EncryptDecryptUpdate
        /// </summary>
        internal IntPtr JC_SW_EncryptDecryptUpdate;

        /// <summary>
        /// JC_SW_EncryptDecryptFinal
        /// </summary>
        internal IntPtr JC_SW_EncryptDecryptFinal;

        /// <summary>
        /// JC_iOS_GetLibVersion
        /// </summary>
        internal IntPtr JC_iOS_GetLibVersion;

        /// <summary>
        /// JC_iOS_GetDevFirmwareHardware
        /// </summary>
        internal IntPtr JC_iOS_GetDevFirmwareHardware;

        /// <summary>
        /// JC_SW_DigestInit
        /// </summary>
        internal IntPtr JC_SW_DigestInit;

        /// <summary>
        /// JC_SW_Digest
        /// </summary>
        internal IntPtr JC_SW_Digest;

        /// <summary>
        /// JC_SW_DigestUpdate
        /// </summary>
        internal IntPtr JC_SW_DigestUpdate;

        /// <summary>
        /// JC_SW_DigestFinal
        /// </summary>
        internal IntPtr JC_SW_DigestFinal;

        /// <summary>
        /// JC_GetVersionInfo
        /// </summary>
        internal IntPtr JC_GetVersionInfo;

        /// <summary>
        /// JC_deprecated_1
        /// </summary>
        internal IntPtr JC_deprecated_1;

        /// <summary>
        /// JC_PKI_ReadPinCounters
        /// </summary>
        internal IntPtr JC_PKI_ReadPinCounters;

        /// <summary>
        /// JC_KT2_CreateUnlockChallenge
        /// </summary>
        internal IntPtr JC_KT2_CreateUnlockChallenge;

        /// <summary>
        /// JC_deprecated_5
        /// </summary>
        internal IntPtr JC_deprecated_5;

        /// <summary>
        /// JC_KT2_UnlockWithResponse
        /// </summary>
        internal IntPtr JC_KT2_UnlockWithResponse;

        /// <summary>
        /// JC_KT2_GetTimeoutUnlockInfo
        /// </summary>
        internal IntPtr JC_KT2_GetTimeoutUnlockInfo;

        /// <summary>
        /// JC_deprecated_2
        /// </summary>
        internal IntPtr JC_deprecated_2;

        /// <summary>
        /// JC_KT2_UnlockWithTimeout
        /// </summary>
        internal IntPtr JC_KT2_UnlockWithTimeout;

        /// <summary>
        /// JC_KT2_InitToken
        /// </summary>
        internal IntPtr JC_KT2_InitToken;

        /// <summary>
        /// JC_PJ_SetUserPinPolicy
        /// </summary>
        internal IntPtr JC_PJ_SetUserPinPolicy;

        /// <summary>
        /// JC_PJ_GetUserPinPolicy
        /// </summary>
        internal IntPtr JC_PJ_GetUserPinPolicy;

        /// <summary>
        /// JC_PJ_InitToken
        /// </summary>
        internal IntPtr JC_PJ_InitToken;

        /// <summary>
        /// JC_PJ_GetPinCounters
        /// </summary>
        internal IntPtr JC_PJ_GetPinCounters;

        /// <summary>
        /// JC_PJ_Unlock
        /// </summary>
        internal IntPtr JC_PJ_Unlock;

        /// <summary>
        /// JC_PJ_GetCapabilities
        /// </summary>
        internal IntPtr JC_PJ_GetCapabilities;

        /// <summary>
        /// JC_PJ_GetInitParams
        /// </summary>
        internal IntPtr JC_PJ_GetInitParams;

        /// <summary>
        /// JC_SWYX_StartEx
        /// </summary>
        internal IntPtr JC_SWYX_StartEx;

        /// <summary>
        /// JC_PJ_UnlockInit
        /// </summary>
        internal IntPtr JC_PJ_UnlockInit;

        /// <summary>
        /// JC_deprecated_6
        /// </summary>
        internal IntPtr JC_deprecated_6;

        /// <summary>
        /// JC_GetTokenInfo
        /// </summary>
        internal IntPtr JC_GetTokenInfo;

        /// <summary>
        /// JC_PJ_ChangeAppletKey
        /// </summary>
        internal IntPtr JC_PJ_ChangeAppletKey;

        /// <summary>
        /// JC_PJ_InitPIN
        /// </summary>
        internal IntPtr JC_PJ_InitPIN;

        /// <summary>
        /// JC_F2_GetLoggingInfo
        /// </summary>
        internal IntPtr JC_F2_GetLoggingInfo;

        /// <summary>
        /// JC_F2_ClearLog
        /// </summary>
        internal IntPtr JC_F2_ClearLog;

        /// <summary>
        /// JC_F2_ReadNSDLog
        /// </summary>
        internal IntPtr JC_F2_ReadNSDLog;

        /// <summary>
        /// JC_F2_ReadCCIDLog
        /// </summary>
        internal IntPtr JC_F2_ReadCCIDLog;

        /// <summary>
        /// JC_F2_ReadSecureLog
        /// </summary>
        internal IntPtr JC_F2_ReadSecureLog;

        /// <summary>
        /// JC_F2_WriteSecureLog
        /// </summary>
        internal IntPtr JC_F2_WriteSecureLog;

        /// <summary>
        /// JC_F2_GetLogSizes
        /// </summary>
        internal IntPtr JC_F2_GetLogSizes;

        /// <summary>
        /// JC_DSS_Sign
        /// </summary>
        internal IntPtr JC_DSS_Sign;

        /// <summary>
        /// JC_GetReaderPropertiesEx
        /// </summary>
        internal IntPtr JC_GetReaderPropertiesEx;

        /// <summary>
        /// JC_SetNotificationCallback
        /// </summary>
        internal IntPtr JC_SetNotificationCallback;
    }
}
