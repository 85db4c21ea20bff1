/*
 * Calls token driver functions that plain PKCS#11 lacks: reader serial lookup, PKCS#10 request
 * creation and CMS signing. Each public method loads the driver library and calls its table getter
 * export. It reads one function pointer at the offset of a named field in the struct type chosen
 * by Layout, invokes that function, and unloads the library in finally. Buffers allocated by the
 * driver are copied by Take and handed back through the driver's own free function, and any
 * nonzero return code becomes a Pkcs11Exception.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using GARDELIX;
using Net.Pkcs11Interop.Common;

namespace Net.Pkcs11Interop.HighLevelAPI
{
    /// <summary>
    /// Vendor calls of the JaCarta-2 and Rutoken ECP 2.0 drivers: entries of their vendor function
    /// tables (CK_JC_FUNCTION_LIST from JC_GetFunctionList, CK_EX_FUNCTION_LIST from
    /// C_EX_GetFunctionListExtended), read in the table layout of this platform. CK_ULONG is passed
    /// as 8 bytes, as the HighLevelAPI80 the providers use.
    /// </summary>
    internal static class VendorExtensions
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate ulong GetFunctionListDelegate(out IntPtr list);

        /// <summary>
        /// serialLength goes in as the buffer's capacity and comes back as the number of bytes
        /// written.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate ulong GetReaderSerialDelegate(byte[] readerName, byte[] serial, ref ulong serialLength);

        /// <summary>
        /// dn, attributes and extensions are flat arrays of string pointers in name, value order.
        /// Their lengths count pointers, not pairs, so two pairs give a length of 4.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate ulong CreateCSRDelegate(ulong session, ulong publicKey, IntPtr[] dn, ulong dnLength, out IntPtr csr, out ulong csrLength,
                                                 ulong privateKey, IntPtr[] attributes, ulong attributesLength, IntPtr[] extensions, ulong extensionsLength);

        /// <summary>
        /// PKCS7Sign below passes certificates as IntPtr.Zero with a length of 0.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate ulong PKCS7SignDelegate(ulong session, byte[] data, ulong length, ulong certificate, out IntPtr envelope, out ulong envelopeLength,
                                                 ulong privateKey, IntPtr certificates, ulong certificatesLength, ulong flags);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate ulong FreeBufferDelegate(IntPtr buffer);

        /// <summary>
        /// Getter export names of the two drivers; each returns a pointer to its vendor function
        /// table.
        /// </summary>
        private const string JC = "JC_GetFunctionList", EX = "C_EX_GetFunctionListExtended";

        /// <summary>
        /// Chosen once per process from the running platform and shared by every call.
        /// </summary>
        private static readonly Type JcTable = Layout(typeof(LowLevelAPI41.CK_JC_FUNCTION_LIST), typeof(LowLevelAPI80.CK_JC_FUNCTION_LIST), typeof(LowLevelAPI81.CK_JC_FUNCTION_LIST));
        private static readonly Type ExTable = Layout(typeof(LowLevelAPI41.CK_EX_FUNCTION_LIST), typeof(LowLevelAPI80.CK_EX_FUNCTION_LIST), typeof(LowLevelAPI81.CK_EX_FUNCTION_LIST));

        /// <summary>
        /// Packed tables on Windows (4- or 8-byte CK_ULONG), natural alignment elsewhere. The
        /// offsets are computed at run time, so LowLevelAPI80 also fits 32-bit Unix.
        /// </summary>
        private static Type Layout(Type api41, Type api80, Type api81)
        {
            // A packing size of 0 means natural alignment and picks the LowLevelAPI80 struct. With
            // packing, a 4-byte CK_ULONG picks LowLevelAPI41 and any other size picks
            // LowLevelAPI81.
            return Platform.StructPackingSize == 0 ? api80 : (Platform.NativeULongSize == 4 ? api41 : api81);
        }

        private static void Check(string method, ulong rv)
        {
            // Zero is CKR_OK. Any other value is cast to CKR, so the exception carries the
            // driver's code together with the function or field name.
            if (rv != 0)
                throw new Pkcs11Exception(method, (CKR)rv);
        }

        /// <summary>
        /// The function in the entry field of the table the getter export of the library returns.
        /// </summary>
        private static T Entry<T>(IntPtr library, string getter, Type table, string field)
        {
            IntPtr list;
            // The getter runs on every Entry call, so a call through Take fetches the table a
            // second time to find the free function.
            Check(getter, UnmanagedLibrary.GetFunctionDelegate<GetFunctionListDelegate>(library, getter)(out list));
            // The field's offset in the managed struct locates the pointer in the native table, so
            // that struct's field order and packing must match the driver's table.
            IntPtr function = Marshal.ReadIntPtr(list, Marshal.OffsetOf(table, field).ToInt32());
            // An empty slot is reported as CKR_FUNCTION_NOT_SUPPORTED under the field's name,
            // before any delegate is built.
            if (function == IntPtr.Zero)
                throw new Pkcs11Exception(field, CKR.CKR_FUNCTION_NOT_SUPPORTED);
            return UnmanagedLibrary.GetDelegateForFunctionPointer<T>(function);
        }

        /// <summary>
        /// Name, value pairs as one array of zero-terminated UTF-8 strings in unmanaged memory.
        /// </summary>
        private static IntPtr[] Strings(Dictionary<string, string> pairs)
        {
            var list = new List<IntPtr>();
            foreach (var kv in pairs)
                foreach (string s in new[] { kv.Key, kv.Value })
                {
                    // The appended \0 is each C string's terminator. A pair {"CN": "Test"} yields
                    // two pointers, to "CN\0" and to "Test\0".
                    byte[] bytes = Encoding.UTF8.GetBytes(s + "\0");
                    IntPtr p = Marshal.AllocHGlobal(bytes.Length);
                    Marshal.Copy(bytes, 0, p, bytes.Length);
                    list.Add(p);
                }
            return list.ToArray();
        }

        /// <summary>
        /// Copies a buffer the library handed out and gives it back to the library.
        /// </summary>
        private static byte[] Take(IntPtr library, string getter, Type table, string freeField, IntPtr buffer, ulong length)
        {
            // The driver's length sets the array size, and the copy must finish before the buffer
            // is handed back.
            byte[] result = new byte[length];
            Marshal.Copy(buffer, result, 0, result.Length);
            // If the free call fails, the exception propagates and the copied bytes are not
            // returned.
            Check(freeField, Entry<FreeBufferDelegate>(library, getter, table, freeField)(buffer));
            return result;
        }

        private static byte[] CreateCSR(string libraryPath, string getter, Type table, string field, string freeField, ISession session,
                                        Dictionary<string, string> dn, Dictionary<string, string> attrs, Dictionary<string, string> exts,
                                        IObjectHandle hPrivateKey, IObjectHandle hPublicKey)
        {
            IntPtr library = UnmanagedLibrary.Load(libraryPath);
            // All three arrays exist before try, so the finally block frees every pointer whether
            // the driver call succeeds or throws.
            IntPtr[] d = Strings(dn), a = Strings(attrs), e = Strings(exts);
            try
            {
                IntPtr csr;
                ulong length;
                Check(field, Entry<CreateCSRDelegate>(library, getter, table, field)(session.SessionId, hPublicKey.ObjectId, d, (ulong)d.Length,
                    out csr, out length, hPrivateKey.ObjectId, a, (ulong)a.Length, e, (ulong)e.Length));
                // Take runs inside try, before finally unloads the library, because the free
                // function lives in that library.
                return Take(library, getter, table, freeField, csr, length);
            }
            finally
            {
                foreach (IntPtr[] strings in new[] { d, a, e })
                    foreach (IntPtr p in strings)
                        Marshal.FreeHGlobal(p);
                // Unloading comes last, after the strings are freed; every call loads the library
                // anew.
                UnmanagedLibrary.Unload(library);
            }
        }

        private static byte[] PKCS7Sign(string libraryPath, string getter, Type table, string field, string freeField, ISession session,
                                        byte[] data, IObjectHandle hCertificate, IObjectHandle hPrivateKey, uint flags)
        {
            IntPtr library = UnmanagedLibrary.Load(libraryPath);
            try
            {
                IntPtr envelope;
                ulong length;
                // data is passed as a managed array for the duration of the call, and flags reach
                // the driver unchanged.
                Check(field, Entry<PKCS7SignDelegate>(library, getter, table, field)(session.SessionId, data, (ulong)data.Length, hCertificate.ObjectId,
                    out envelope, out length, hPrivateKey.ObjectId, IntPtr.Zero, 0, flags));
                return Take(library, getter, table, freeField, envelope, length);
            }
            finally
            {
                UnmanagedLibrary.Unload(library);
            }
        }

        /// <summary>
        /// Серийный номер токена JaCarta в считывателе с указанным именем (описание слота).
        /// </summary>
        public static string Jacarta2_GetReaderSerial(this ISlot slot, string readerName)
        {
            IntPtr library = UnmanagedLibrary.Load(Shared.DLL_JACARTA2);
            try
            {
                // 64 bytes of capacity are offered. Only the length the driver reports back is
                // decoded as ASCII.
                byte[] serial = new byte[64];
                ulong length = (ulong)serial.Length;
                // The reader name is sent as zero-terminated UTF-8.
                Check("JC_GetReaderProperties", Entry<GetReaderSerialDelegate>(library, JC, JcTable, "JC_GetReaderProperties")(
                    Encoding.UTF8.GetBytes(readerName + "\0"), serial, ref length));
                return Encoding.ASCII.GetString(serial, 0, (int)length);
            }
            finally
            {
                UnmanagedLibrary.Unload(library);
            }
        }

        /// <summary>
        /// Запрос PKCS#10 на ключевую пару токена JaCarta.
        /// </summary>
        public static byte[] CreateCSR_Jacarta2(this ISession session, Dictionary<string, string> dn, Dictionary<string, string> attrs,
                                                Dictionary<string, string> exts, IObjectHandle hPrivateKey, IObjectHandle hPublicKey)
        {
            // The JaCarta table names its request and free functions createCSR and freeBuffer. The
            // Rutoken table below uses C_EX_CreateCSR and C_EX_FreeBuffer for the same roles.
            return CreateCSR(Shared.DLL_JACARTA2, JC, JcTable, "createCSR", "freeBuffer", session, dn, attrs, exts, hPrivateKey, hPublicKey);
        }

        /// <summary>
        /// Подпись CMS (PKCS#7) ключом токена JaCarta; флаг 1 - отсоединенная подпись.
        /// </summary>
        public static byte[] PKCS7Sign_Jacarta2(this ISession session, byte[] data, IObjectHandle hCertificate, IObjectHandle hPrivateKey, uint flags)
        {
            // The same free function, freeBuffer, returns the CMS envelope buffer that createCSR's
            // request buffer also goes back through.
            return PKCS7Sign(Shared.DLL_JACARTA2, JC, JcTable, "pkcs7Sign", "freeBuffer", session, data, hCertificate, hPrivateKey, flags);
        }

        /// <summary>
        /// Запрос PKCS#10 на ключевую пару Рутокен ЭЦП 2.0.
        /// </summary>
        public static byte[] CreateCSR_RutokenECP2(this ISession session, Dictionary<string, string> dn, Dictionary<string, string> attrs,
                                                   Dictionary<string, string> exts, IObjectHandle hPrivateKey, IObjectHandle hPublicKey)
        {
            // Uses the Rutoken library and its extended table, with the same request flow as the
            // JaCarta variant.
            return CreateCSR(Shared.DLL_RUTOKEN2, EX, ExTable, "C_EX_CreateCSR", "C_EX_FreeBuffer", session, dn, attrs, exts, hPrivateKey, hPublicKey);
        }

        /// <summary>
        /// Подпись CMS (PKCS#7) ключом Рутокен ЭЦП 2.0; флаг 1 - отсоединенная подпись.
        /// </summary>
        public static byte[] PKCS7Sign_RutokenECP2(this ISession session, byte[] data, IObjectHandle hCertificate, IObjectHandle hPrivateKey, uint flags)
        {
            // The signing call looks up C_EX_PKCS7Sign in the extended table and returns its
            // envelope through C_EX_FreeBuffer.
            return PKCS7Sign(Shared.DLL_RUTOKEN2, EX, ExTable, "C_EX_PKCS7Sign", "C_EX_FreeBuffer", session, data, hCertificate, hPrivateKey, flags);
        }
    }
}
