/*
 * Mirrors a native table of extended entry points so that unmanaged memory holding it can be
 * marshaled into one managed value, after which each function's address is read from its own
 * field. Sequential layout with Pack = 1 puts the version header first and every IntPtr right
 * after it, with no padding. The native side locates each entry only by position, so declaration
 * order must match the table exactly.
 */
using System;
using System.Runtime.InteropServices;

namespace Net.Pkcs11Interop.LowLevelAPI81
{
    /// <summary>
    /// CK_EX_FUNCTION_LIST provides information about versions and entry points of Cryptoki.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
    internal struct CK_EX_FUNCTION_LIST
    {
        /// <summary>
        /// CK_VERSION containing major and minor version numbers
        /// </summary>
        internal CK_VERSION version;

        /// <summary>
        /// First entry point. With Pack = 1 it starts right after the version header with no
        /// alignment gap, so its offset equals the header's size.
        /// </summary>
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

        /// <summary>
        /// Last entry point. New fields may only be appended after it, because inserting, removing
        /// or reordering any earlier field shifts the offsets of all that follow.
        /// </summary>
        internal IntPtr C_EX_UnwrapKey;
    }
}
