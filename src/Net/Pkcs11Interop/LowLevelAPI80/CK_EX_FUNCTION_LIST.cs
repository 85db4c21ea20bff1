/*
 * Mirrors a native table made of a version header followed by 27 pointer-sized fields, so the
 * table can be copied between unmanaged memory and managed code. Sequential layout sets each
 * field's offset by its position alone, so the order and count here must match the native
 * definition.
 */
using System;
using System.Runtime.InteropServices;

namespace Net.Pkcs11Interop.LowLevelAPI80
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct CK_EX_FUNCTION_LIST
    {
        /// <summary>
        /// Sits first. Sequential layout pads after it to IntPtr alignment, so the first pointer
        /// starts on a pointer boundary whatever the version's own size.
        /// </summary>
        internal CK_VERSION version;

        internal IntPtr C_EX_GetFunctionListExtended;
        internal IntPtr C_EX_InitToken;
        internal IntPtr C_EX_GetTokenInfoExtended;
        internal IntPtr C_EX_UnblockUserPIN;
        internal IntPtr C_EX_SetTokenName;
        internal IntPtr C_EX_SetLicense;
        internal IntPtr C_EX_GetLicense;
        internal IntPtr C_EX_GetCertificateInfoText;
        internal IntPtr C_EX_PKCS7Sign;
        internal IntPtr C_EX_CreateCSR;
        internal IntPtr C_EX_FreeBuffer;
        internal IntPtr C_EX_GetTokenName;
        internal IntPtr C_EX_SetLocalPIN;
        internal IntPtr C_EX_LoadActivationKey;
        internal IntPtr C_EX_SetActivationPassword;
        internal IntPtr C_EX_GetVolumesInfo;
        internal IntPtr C_EX_GetDriveSize;
        internal IntPtr C_EX_ChangeVolumeAttributes;
        internal IntPtr C_EX_FormatDrive;
        internal IntPtr C_EX_TokenManage;
        internal IntPtr C_EX_GenerateActivationPassword;
        internal IntPtr C_EX_GetJournal;
        internal IntPtr C_EX_SignInvisibleInit;
        internal IntPtr C_EX_SignInvisible;
        internal IntPtr C_EX_SlotManage;
        internal IntPtr C_EX_WrapKey;
        internal IntPtr C_EX_UnwrapKey;
    }
}
