using System;
using System.Runtime.InteropServices;

namespace Net.Pkcs11Interop.LowLevelAPI41
{
    /// <summary>
    /// CK_EX_FUNCTION_LIST
    /// Aladdin extensions specific
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
    internal struct CK_EX_FUNCTION_LIST
    {
        /// <summary>
        /// API version
        /// </summary>
        internal CK_VERSION version;

        /// <summary>
        /// pointer to C_EX_GetFunctionListExtended
        /// </summary>
        internal IntPtr C_EX_GetFunctionListExtended;

        /// <summary>
        /// pointer to C_EX_InitToken
        /// </summary>
        internal IntPtr C_EX_InitToken;

        /// <summary>
        /// pointer to C_EX_GetTokenInfoExtended
        /// </summary>
        internal IntPtr C_EX_GetTokenInfoExtended;

        /// <summary>
        /// pointer to C_EX_UnblockUserPIN
        /// </summary>
        internal IntPtr C_EX_UnblockUserPIN;

        /// <summary>
        /// pointer to C_EX_SetTokenName
        /// </summary>
        internal IntPtr C_EX_SetTokenName;

        /// <summary>
        /// pointer to C_EX_SetLicense
        /// </summary>
        internal IntPtr C_EX_SetLicense;

        /// <summary>
        /// pointer to C_EX_GetLicense
        /// </summary>
        internal IntPtr C_EX_GetLicense;

        /// <summary>
        /// pointer to C_EX_GetCertificateInfoText
        /// </summary>
        internal IntPtr C_EX_GetCertificateInfoText;

        /// <summary>
        /// pointer to C_EX_PKCS7Sign
        /// </summary>
        internal IntPtr C_EX_PKCS7Sign;

        /// <summary>
        /// pointer to C_EX_CreateCSR
        /// </summary>
        internal IntPtr C_EX_CreateCSR;

        /// <summary>
        /// pointer to C_EX_FreeBuffer
        /// </summary>
        internal IntPtr C_EX_FreeBuffer;

        /// <summary>
        /// pointer to C_EX_GetTokenName
        /// </summary>
        internal IntPtr C_EX_GetTokenName;

        /// <summary>
        /// pointer to C_EX_SetLocalPIN
        /// </summary>
        internal IntPtr C_EX_SetLocalPIN;

        /// <summary>
        /// pointer to C_EX_LoadActivationKey
        /// </summary>
        internal IntPtr C_EX_LoadActivationKey;

        /// <summary>
        /// pointer to C_EX_SetActivationPassword
        /// </summary>
        internal IntPtr C_EX_SetActivationPassword;

        /// <summary>
        /// pointer to C_EX_GetVolumesInfo
        /// </summary>
        internal IntPtr C_EX_GetVolumesInfo;

        /// <summary>
        /// pointer to C_EX_GetDriveSize
        /// </summary>
        internal IntPtr C_EX_GetDriveSize;

        /// <summary>
        /// pointer to C_EX_ChangeVolumeAttributes
        /// </summary>
        internal IntPtr C_EX_ChangeVolumeAttributes;

        /// <summary>
        /// pointer to C_EX_FormatDrive
        /// </summary>
        internal IntPtr C_EX_FormatDrive;

        /// <summary>
        /// pointer to C_EX_TokenManage
        /// </summary>
        internal IntPtr C_EX_TokenManage;

        /// <summary>
        /// pointer to C_EX_GenerateActivationPassword
        /// </summary>
        internal IntPtr C_EX_GenerateActivationPassword;

        /// <summary>
        /// pointer to C_EX_GetJournal
        /// </summary>
        internal IntPtr C_EX_GetJournal;

        /// <summary>
        /// pointer to C_EX_SignInvisibleInit
        /// </summary>
        internal IntPtr C_EX_SignInvisibleInit;

        /// <summary>
        /// pointer to C_EX_SignInvisible
        /// </summary>
        internal IntPtr C_EX_SignInvisible;

        /// <summary>
        /// pointer to C_EX_SlotManage
        /// </summary>
        internal IntPtr C_EX_SlotManage;

        /// <summary>
        /// pointer to C_EX_WrapKey
        /// </summary>
        internal IntPtr C_EX_WrapKey;

        /// <summary>
        /// pointer to C_EX_UnwrapKey
        /// </summary>
        internal IntPtr C_EX_UnwrapKey;
    }
}
