/*
 * Loads a PKCS#11 (Cryptoki) library by path and calls its C_ functions from managed code, passing
 * every argument as one pointer-sized value. Each public C_ wrapper builds its native inputs in a
 * per-call Buffers object and calls through Call. It then copies outputs such as counts, handles,
 * lengths and structures back into its ref or out parameters before the using block frees the
 * buffers. The info structures are decoded by StructReader, which follows the platform's packing.
 * Attribute values from CreateAttribute live in unmanaged memory that the caller owns. The class
 * enforces no call order; Cryptoki's own rules apply, such as C_Initialize first and
 * C_FindObjectsInit before C_FindObjects and C_FindObjectsFinal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace QuavoNor
{
    /// <summary>
    /// PKCS#11ライブラリ呼び出しクラス
    /// Each C_ function is called through the pointer taken from CK_FUNCTION_LIST, or, when none is
    /// given, through the library's exported symbol of the same name.
    /// CK_ULONG is C's unsigned long: 32 bits on Windows and pointer-sized elsewhere. The callers
    /// keep uint; values, arrays and structures go to the library at the native size.
    /// </summary>
    public class PKCS11 : IDisposable
    {
        /// <summary>
        /// Re-exposes the serial-session flag as a plain uint for C_OpenSession's flags; Cryptoki
        /// requires this bit in every session it opens.
        /// </summary>
        public const uint CKF_SERIAL_SESSION = (uint)CKF.CKF_SERIAL_SESSION;

        /// <summary>
        /// The read-only, user-logged-in session state as a uint, in the same form C_GetSessionInfo
        /// puts into CK_SESSION_INFO.State.
        /// </summary>
        public const uint CKS_RO_USER_FUNCTIONS = (uint)CKS.CKS_RO_USER_FUNCTIONS;

        /// <summary>
        /// Cryptoki packs its structures to one byte on Windows; elsewhere they keep C's alignment.
        /// </summary>
        internal static readonly bool IsWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;

        /// <summary>
        /// CK_ULONG width in bytes: 4 on Windows, 8 in a 64-bit non-Windows process and 4 in a
        /// 32-bit one. Every native offset and buffer size below derives from it.
        /// </summary>
        internal static readonly int ULongSize = IsWindows ? 4 : IntPtr.Size;

        /// <summary>
        /// Room for the largest of CK_INFO, CK_SLOT_INFO and CK_TOKEN_INFO.
        /// </summary>
        private const int InfoBufferSize = 512;

        /// <summary>
        /// Handle from LoadLibrary or dlopen; it is IntPtr.Zero once Dispose has run.
        /// </summary>
        private IntPtr library;

        public PKCS11(string libraryPath)
        {
            // RTLD_NOW resolves all of the library's symbols at load time, so an unresolved
            // dependency fails here rather than at a later call.
            library = IsWindows ? LoadLibrary(libraryPath) : dlopen(libraryPath, RTLD_NOW);
            if (library == IntPtr.Zero)
            {
                throw new Exception("PKCS#11ライブラリを読み込めませんでした。(" + libraryPath + ")");
            }
        }

        public void Dispose()
        {
            // The zero check, together with the reset below, makes a second Dispose do nothing.
            if (library != IntPtr.Zero)
            {
                if (IsWindows)
                {
                    FreeLibrary(library);
                }
                else
                {
                    dlclose(library);
                }
                library = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Gives the enum name followed by the code as eight hex digits; a code with no enum name
        /// prints as its number, e.g. 432 gives "432(0x000001B0)".
        /// </summary>
        public static string ToResultString(CKR result)
        {
            return result + "(0x" + ((uint)result).ToString("X8") + ")";
        }

        /// <summary>
        /// 属性を作成する（値はアンマネージメモリに複写し、呼び出し側が UnmanagedMemory.Free で開放する）
        /// </summary>
        public static CK_ATTRIBUTE CreateAttribute(CKA type, byte[] value)
        {
            // CKA_CLASS holds a CK_ULONG, which the library reads at its native size.
            if (type == CKA.CKA_CLASS && value != null && value.Length < ULongSize)
            {
                // Zero bytes are appended, e.g. a 4-byte class value becomes 8 bytes on 64-bit
                // Linux; on a little-endian machine the low bytes come first, so the number is
                // unchanged. Longer or null values are left as they are.
                Array.Resize(ref value, ULongSize);
            }
            // With a null value, value stays IntPtr.Zero and valueLen 0, which is Cryptoki's form
            // for asking C_GetAttributeValue only for the length.
            CK_ATTRIBUTE attribute = new CK_ATTRIBUTE();
            attribute.type = (uint)type;
            if (value != null)
            {
                // This memory is not tracked by Buffers, so it survives the calls that use the
                // attribute until the caller frees it.
                attribute.value = UnmanagedMemory.Allocate(value.Length);
                Marshal.Copy(value, 0, attribute.value, value.Length);
                attribute.valueLen = (uint)value.Length;
            }
            return attribute;
        }

        #region PKCS#11 関数

        public CKR C_GetFunctionList(out IntPtr functionList)
        {
            using (Buffers m = new Buffers())
            {
                // No function table exists yet, so Call is given IntPtr.Zero and looks the symbol
                // up. The library writes the CK_FUNCTION_LIST pointer into this pointer-sized
                // cell.
                IntPtr cell = m.Allocate(IntPtr.Size);
                CKR ret = Call(IntPtr.Zero, "C_GetFunctionList", cell);
                functionList = Marshal.ReadIntPtr(cell);
                return ret;
            }
        }

        /// <summary>
        /// IntPtr.Zero for initArgs is Cryptoki's no-arguments form. In every wrapper, a non-zero
        /// function pointer, such as one from CK_FUNCTION_LIST, is called directly instead of
        /// looking up the symbol.
        /// </summary>
        public CKR C_Initialize(IntPtr initArgs, IntPtr function = default(IntPtr))
        {
            return Call(function, "C_Initialize", initArgs);
        }

        public CKR C_Finalize(IntPtr reserved, IntPtr function = default(IntPtr))
        {
            // Cryptoki requires reserved to be IntPtr.Zero.
            return Call(function, "C_Finalize", reserved);
        }

        public CKR C_GetInfo(ref CK_INFO info, IntPtr function = default(IntPtr))
        {
            return GetInfo(function, "C_GetInfo", reader => new CK_INFO(reader), ref info);
        }

        public CKR C_GetSlotList(bool tokenPresent, uint[] slotList, ref uint count, IntPtr function = default(IntPtr))
        {
            using (Buffers m = new Buffers())
            {
                // Two-pass use: with slotList null, the library only writes the slot count; a
                // second call with an array of that size receives the IDs.
                IntPtr list = slotList == null ? IntPtr.Zero : m.Allocate(ULongSize * slotList.Length);
                // count goes in as the array's capacity and comes back as the number of slots the
                // library reports.
                IntPtr pCount = m.ULong(count);
                // tokenPresent goes as 1 or 0, Cryptoki's CK_TRUE or CK_FALSE.
                CKR ret = Call(function, "C_GetSlotList", new IntPtr(tokenPresent ? 1 : 0), list, pCount);
                count = ReadULong(pCount, 0);
                ReadULongs(list, slotList, count);
                return ret;
            }
        }

        public CKR C_GetSlotInfo(uint slotID, ref CK_SLOT_INFO info, IntPtr function = default(IntPtr))
        {
            // The slot ID comes first, and GetInfo appends the output buffer, giving the (slotID,
            // pInfo) order.
            return GetInfo(function, "C_GetSlotInfo", reader => new CK_SLOT_INFO(reader), ref info, Arg(slotID));
        }

        public CKR C_GetTokenInfo(uint slotID, ref CK_TOKEN_INFO info, IntPtr function = default(IntPtr))
        {
            return GetInfo(function, "C_GetTokenInfo", reader => new CK_TOKEN_INFO(reader), ref info, Arg(slotID));
        }

        public CKR C_OpenSession(uint slotID, uint flags, IntPtr application, IntPtr notify, ref uint session, IntPtr function = default(IntPtr))
        {
            using (Buffers m = new Buffers())
            {
                // The cell starts at 0 and is read back whatever the result, so session becomes 0
                // if the library leaves the cell untouched on failure.
                IntPtr pSession = m.ULong(0);
                // application and notify pass through unchanged; IntPtr.Zero for notify means no
                // callbacks.
                CKR ret = Call(function, "C_OpenSession", Arg(slotID), Arg(flags), application, notify, pSession);
                session = ReadULong(pSession, 0);
                return ret;
            }
        }

        public CKR C_CloseSession(uint session, IntPtr function = default(IntPtr))
        {
            return Call(function, "C_CloseSession", Arg(session));
        }

        public CKR C_GetSessionInfo(uint session, ref CK_SESSION_INFO info, IntPtr function = default(IntPtr))
        {
            using (Buffers m = new Buffers())
            {
                // slotID, state, flags, ulDeviceError: four CK_ULONGs.
                IntPtr buffer = m.Allocate(ULongSize * 4);
                CKR ret = Call(function, "C_GetSessionInfo", Arg(session), buffer);
                if (ret == CKR.CKR_OK)
                {
                    // Only the state, the second CK_ULONG, is copied. It sits 8 bytes in on 64-bit
                    // Linux and 4 on Windows. On failure, info is left unchanged.
                    info.State = ReadULong(buffer, ULongSize);
                }
                return ret;
            }
        }

        public CKR C_Login(uint session, uint userType, byte[] pin, uint pinLen, IntPtr function = default(IntPtr))
        {
            using (Buffers m = new Buffers())
            {
                // pinLen is sent as given rather than taken from pin.Length, and a null pin
                // becomes a null pointer.
                return Call(function, "C_Login", Arg(session), Arg(userType), m.Bytes(pin), Arg(pinLen));
            }
        }

        public CKR C_Logout(uint session, IntPtr function = default(IntPtr))
        {
            return Call(function, "C_Logout", Arg(session));
        }

        public CKR C_FindObjectsInit(uint session, CK_ATTRIBUTE[] template, uint count, IntPtr function = default(IntPtr))
        {
            using (Buffers m = new Buffers())
            {
                // template must not be null, since Attributes reads its length. The native array
                // always holds every entry, while count is sent as given.
                return Call(function, "C_FindObjectsInit", Arg(session), m.Attributes(template), Arg(count));
            }
        }

        public CKR C_FindObjects(uint session, uint[] objects, uint maxCount, ref uint count, IntPtr function = default(IntPtr))
        {
            using (Buffers m = new Buffers())
            {
                // objects must not be null; its length sizes the output array, and maxCount, sent
                // separately, tells the library how many handles it may write.
                IntPtr list = m.Allocate(ULongSize * objects.Length);
                IntPtr pCount = m.ULong(0);
                CKR ret = Call(function, "C_FindObjects", Arg(session), list, Arg(maxCount), pCount);
                // count is the number of handles found, 0 once the search is exhausted; at most
                // objects.Length of them are copied into objects.
                count = ReadULong(pCount, 0);
                ReadULongs(list, objects, count);
                return ret;
            }
        }

        public CKR C_FindObjectsFinal(uint session, IntPtr function = default(IntPtr))
        {
            return Call(function, "C_FindObjectsFinal", Arg(session));
        }

        /// <summary>
        /// Fills in each attribute's valueLen; the values go into the buffers the attributes point at.
        /// </summary>
        public CKR C_GetAttributeValue(uint session, uint obj, CK_ATTRIBUTE[] template, uint count, IntPtr function = default(IntPtr))
        {
            using (Buffers m = new Buffers())
            {
                // The library sees each attribute's value pointer and capacity and writes the
                // values straight into the caller's unmanaged buffers, so only the lengths need
                // copying back.
                IntPtr list = m.Attributes(template);
                CKR ret = Call(function, "C_GetAttributeValue", Arg(session), Arg(obj), list, Arg(count));
                for (int i = 0; i < template.Length; i++)
                {
                    // valueLen follows type and value in each triple. For example, on 64-bit Linux
                    // entry 2's length is at 2*24+8+8 = 64, and on 64-bit Windows at 2*16+4+8 =
                    // 44. It is read whatever the call returned.
                    template[i].valueLen = ReadULong(list, i * TripleSize + ULongSize + IntPtr.Size);
                }
                return ret;
            }
        }

        public CKR C_SignInit(uint session, ref CK_MECHANISM mechanism, uint key, IntPtr function = default(IntPtr))
        {
            using (Buffers m = new Buffers())
            {
                IntPtr pMechanism = m.Allocate(TripleSize);
                // The mechanism has the same three-field layout as an attribute; its parameter
                // pointer is passed unchanged, so that memory belongs to the caller.
                WriteTriple(pMechanism, mechanism.Mechanism, mechanism.Parameter, mechanism.ParameterLen);
                return Call(function, "C_SignInit", Arg(session), pMechanism, Arg(key));
            }
        }

        /// <summary>
        /// With a null signature only signatureLen is set.
        /// </summary>
        public CKR C_Sign(uint session, byte[] data, uint dataLen, byte[] signature, ref uint signatureLen, IntPtr function = default(IntPtr))
        {
            using (Buffers m = new Buffers())
            {
                // Two-pass use: a null signature asks only for the length, and signatureLen goes
                // in as the buffer's capacity.
                IntPtr pSignature = signature == null ? IntPtr.Zero : m.Allocate(signature.Length);
                IntPtr pLen = m.ULong(signatureLen);
                CKR ret = Call(function, "C_Sign", Arg(session), m.Bytes(data), Arg(dataLen), pSignature, pLen);
                signatureLen = ReadULong(pLen, 0);
                if (signature != null && ret == CKR.CKR_OK)
                {
                    // Copies no more than the managed array holds; for example, a 256-byte
                    // signature in a 300-byte array fills its first 256 bytes.
                    Marshal.Copy(pSignature, signature, 0, (int)Math.Min(signatureLen, (uint)signature.Length));
                }
                return ret;
            }
        }

        #endregion

        #region ネイティブ呼び出し

        // CK_ATTRIBUTE and CK_MECHANISM: a CK_ULONG, a pointer and a CK_ULONG.
        private static readonly int TripleSize = ULongSize * 2 + IntPtr.Size;

        /// <summary>
        /// Cryptoki functions use cdecl, and their CK_RV comes back as a uint on every platform.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint Function1(IntPtr a);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint Function2(IntPtr a, IntPtr b);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint Function3(IntPtr a, IntPtr b, IntPtr c);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint Function4(IntPtr a, IntPtr b, IntPtr c, IntPtr d);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint Function5(IntPtr a, IntPtr b, IntPtr c, IntPtr d, IntPtr e);

        /// <summary>
        /// Calls a C_Get...Info function with its arguments and an output buffer, and reads the
        /// structure from that buffer when the call succeeds.
        /// </summary>
        private CKR GetInfo<T>(IntPtr function, string name, Func<StructReader, T> read, ref T info, params IntPtr[] args)
        {
            using (Buffers m = new Buffers())
            {
                // One 512-byte buffer serves all three info structures, and info is overwritten
                // only on CKR_OK.
                IntPtr buffer = m.Allocate(InfoBufferSize);
                // The buffer goes last, after any slot ID: (buffer) for C_GetInfo, (slotID,
                // buffer) for the slot and token calls.
                CKR ret = Call(function, name, args.Concat(new[] { buffer }).ToArray());
                if (ret == CKR.CKR_OK)
                {
                    info = read(new StructReader(buffer));
                }
                return ret;
            }
        }

        /// <summary>
        /// Every Cryptoki argument (CK_ULONG, CK_BBOOL or pointer) takes one pointer-sized slot,
        /// so each function is called as a number of IntPtr arguments.
        /// </summary>
        private CKR Call(IntPtr function, string name, params IntPtr[] args)
        {
            if (function == IntPtr.Zero)
            {
                // Without a table pointer, the exported symbol of the same name is looked up again
                // on each call.
                function = IsWindows ? GetProcAddress(library, name) : dlsym(library, name);
            }
            if (function == IntPtr.Zero)
            {
                // A missing symbol is reported as a Cryptoki result instead of an exception.
                return CKR.CKR_FUNCTION_NOT_SUPPORTED;
            }
            // The argument count picks the delegate; each wrapper here passes between one and five
            // arguments, so these five cover them all.
            switch (args.Length)
            {
                case 1:
                    return (CKR)Marshal.GetDelegateForFunctionPointer<Function1>(function)(args[0]);
                case 2:
                    return (CKR)Marshal.GetDelegateForFunctionPointer<Function2>(function)(args[0], args[1]);
                case 3:
                    return (CKR)Marshal.GetDelegateForFunctionPointer<Function3>(function)(args[0], args[1], args[2]);
                case 4:
                    return (CKR)Marshal.GetDelegateForFunctionPointer<Function4>(function)(args[0], args[1], args[2], args[3]);
                default:
                    return (CKR)Marshal.GetDelegateForFunctionPointer<Function5>(function)(args[0], args[1], args[2], args[3], args[4]);
            }
        }

        private static IntPtr Arg(uint value)
        {
            // Widens a CK_ULONG to a pointer-sized slot: on 64-bit, 0xFFFFFFFF becomes
            // 0x00000000FFFFFFFF; on 32-bit, the same 32 bits are kept as an int.
            return IntPtr.Size == 8 ? new IntPtr((long)value) : new IntPtr((int)value);
        }

        internal static uint ReadULong(IntPtr ptr, int offset)
        {
            // Reads a native CK_ULONG and narrows it to uint; on 8-byte platforms, the high half
            // is dropped.
            return ULongSize == 8 ? (uint)Marshal.ReadInt64(ptr, offset) : (uint)Marshal.ReadInt32(ptr, offset);
        }

        private static void WriteULong(IntPtr ptr, int offset, uint value)
        {
            if (ULongSize == 8)
            {
                // uint converts to long without sign extension, so the value is written
                // zero-extended.
                Marshal.WriteInt64(ptr, offset, value);
            }
            else
            {
                Marshal.WriteInt32(ptr, offset, (int)value);
            }
        }

        private static void ReadULongs(IntPtr ptr, uint[] values, uint count)
        {
            // Copies at most values.Length entries and nothing for a null array, so a returned
            // count larger than the array cannot write past its end.
            for (int i = 0; values != null && i < Math.Min(count, (uint)values.Length); i++)
            {
                values[i] = ReadULong(ptr, i * ULongSize);
            }
        }

        private static void WriteTriple(IntPtr ptr, uint first, IntPtr pointer, uint last)
        {
            // Field offsets are 0, ULongSize and ULongSize plus the pointer size: 0, 8, 16 on
            // 64-bit Linux and 0, 4, 12 on 64-bit Windows, where the structure is packed.
            WriteULong(ptr, 0, first);
            Marshal.WriteIntPtr(ptr, ULongSize, pointer);
            WriteULong(ptr, ULongSize + IntPtr.Size, last);
        }

        /// <summary>
        /// The unmanaged memory of one call, freed when the call returns.
        /// </summary>
        private sealed class Buffers : IDisposable
        {
            /// <summary>
            /// Every pointer this object has handed out; Dispose frees them together.
            /// </summary>
            private readonly List<IntPtr> allocated = new List<IntPtr>();

            public IntPtr Allocate(int size)
            {
                IntPtr ptr = UnmanagedMemory.Allocate(size);
                allocated.Add(ptr);
                return ptr;
            }

            public IntPtr ULong(uint value)
            {
                // One native CK_ULONG cell holding an initial value, used for in/out counts and
                // lengths.
                IntPtr ptr = Allocate(ULongSize);
                WriteULong(ptr, 0, value);
                return ptr;
            }

            public IntPtr Bytes(byte[] data)
            {
                // Null data becomes a null pointer, so callers can pass Cryptoki's NULL_PTR.
                if (data == null)
                {
                    return IntPtr.Zero;
                }
                IntPtr ptr = Allocate(data.Length);
                Marshal.Copy(data, 0, ptr, data.Length);
                return ptr;
            }

            public IntPtr Attributes(CK_ATTRIBUTE[] template)
            {
                // Only the value pointers are copied, not the values, so each entry still points
                // into the caller's memory.
                IntPtr ptr = Allocate(TripleSize * template.Length);
                for (int i = 0; i < template.Length; i++)
                {
                    WriteTriple(ptr + i * TripleSize, template[i].type, template[i].value, template[i].valueLen);
                }
                return ptr;
            }

            public void Dispose()
            {
                // Runs at the end of each wrapper's using block, after the outputs have been
                // copied out, so no pointer from Buffers outlives its call.
                for (int i = 0; i < allocated.Count; i++)
                {
                    IntPtr ptr = allocated[i];
                    UnmanagedMemory.Free(ref ptr);
                }
            }
        }

        private const int RTLD_NOW = 2;

        /// <summary>
        /// The non-Windows loader functions, taken from the libdl shared object.
        /// </summary>
        [DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string fileName, int flags);

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlsym(IntPtr handle, string symbol);

        [DllImport("libdl.so.2")]
        private static extern int dlclose(IntPtr handle);

        /// <summary>
        /// LoadLibrary takes a UTF-16 path, while GetProcAddress exists only with byte-string
        /// names, hence ANSI.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string fileName);

        [DllImport("kernel32", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern IntPtr GetProcAddress(IntPtr module, string procName);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr module);

        #endregion
    }

    /// <summary>
    /// Reads a Cryptoki output structure field by field, aligning CK_ULONGs as the platform does.
    /// </summary>
    internal sealed class StructReader
    {
        private readonly IntPtr ptr;
        /// <summary>
        /// Advances past each field as it is read, so fields must be read in the structure's order.
        /// </summary>
        private int offset;

        public StructReader(IntPtr ptr)
        {
            this.ptr = ptr;
        }

        public string Text(int length)
        {
            // Fixed-width fields are blank-padded; trailing spaces and NULs are trimmed, e.g.
            // "ABC" followed by 29 spaces gives "ABC".
            string text = Encoding.UTF8.GetString(UnmanagedMemory.Read(ptr + offset, length)).TrimEnd(' ', '\0');
            offset += length;
            return text;
        }

        public string Version()
        {
            // CK_VERSION is two bytes, major then minor; for example, 2 and 40 read as "2.40".
            string version = Marshal.ReadByte(ptr, offset) + "." + Marshal.ReadByte(ptr, offset + 1);
            offset += 2;
            return version;
        }

        public uint ULong()
        {
            if (!PKCS11.IsWindows)
            {
                // Rounds the offset up to a CK_ULONG boundary; in CK_INFO, after the 2-byte
                // version and 32-byte ID, 34 becomes 40 with 8-byte CK_ULONGs. Windows packing
                // needs no padding.
                offset = (offset + PKCS11.ULongSize - 1) / PKCS11.ULongSize * PKCS11.ULongSize;
            }
            uint value = PKCS11.ReadULong(ptr, offset);
            offset += PKCS11.ULongSize;
            return value;
        }
    }

    /// <summary>
    /// The start of Cryptoki's function table, up to C_Sign, in the library's order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CK_FUNCTION_LIST
    {
        /// <summary>
        /// CK_VERSION at the start of the table, major byte then minor.
        /// </summary>
        public byte versionMajor;
        public byte versionMinor;
        /// <summary>
        /// Fields must stay in the library's table order, since inserting or reordering one shifts
        /// every later pointer. On Windows, C_Initialize directly follows the two version bytes at
        /// offset 2.
        /// </summary>
        public IntPtr C_Initialize;
        public IntPtr C_Finalize;
        public IntPtr C_GetInfo;
        public IntPtr C_GetFunctionList;
        public IntPtr C_GetSlotList;
        public IntPtr C_GetSlotInfo;
        public IntPtr C_GetTokenInfo;
        public IntPtr C_GetMechanismList;
        public IntPtr C_GetMechanismInfo;
        public IntPtr C_InitToken;
        public IntPtr C_InitPIN;
        public IntPtr C_SetPIN;
        public IntPtr C_OpenSession;
        public IntPtr C_CloseSession;
        public IntPtr C_CloseAllSessions;
        public IntPtr C_GetSessionInfo;
        public IntPtr C_GetOperationState;
        public IntPtr C_SetOperationState;
        public IntPtr C_Login;
        public IntPtr C_Logout;
        public IntPtr C_CreateObject;
        public IntPtr C_CopyObject;
        public IntPtr C_DestroyObject;
        public IntPtr C_GetObjectSize;
        public IntPtr C_GetAttributeValue;
        public IntPtr C_SetAttributeValue;
        public IntPtr C_FindObjectsInit;
        public IntPtr C_FindObjects;
        public IntPtr C_FindObjectsFinal;
        public IntPtr C_EncryptInit;
        public IntPtr C_Encrypt;
        public IntPtr C_EncryptUpdate;
        public IntPtr C_EncryptFinal;
        public IntPtr C_DecryptInit;
        public IntPtr C_Decrypt;
        public IntPtr C_DecryptUpdate;
        public IntPtr C_DecryptFinal;
        public IntPtr C_DigestInit;
        public IntPtr C_Digest;
        public IntPtr C_DigestUpdate;
        public IntPtr C_DigestKey;
        public IntPtr C_DigestFinal;
        public IntPtr C_SignInit;
        public IntPtr C_Sign;
    }

    public struct CK_INFO
    {
        private readonly string cryptokiVersion;
        private readonly string manufacturerID;
        private readonly uint flags;
        private readonly string libraryDescription;
        private readonly string libraryVersion;

        /// <summary>
        /// Fields are read in the structure's layout order; on Windows flags lands at offset 34, on
        /// 64-bit Linux at 40.
        /// </summary>
        internal CK_INFO(StructReader reader)
        {
            cryptokiVersion = reader.Version();
            manufacturerID = reader.Text(32);
            flags = reader.ULong();
            libraryDescription = reader.Text(32);
            libraryVersion = reader.Version();
        }

        public override string ToString()
        {
            return String.Format("[Cryptoki:{0}][製造者:{1}][フラグ:{2}][説明:{3}][版:{4}]", cryptokiVersion, manufacturerID, flags, libraryDescription, libraryVersion);
        }
    }

    public struct CK_SLOT_INFO
    {
        private readonly string slotDescription;
        private readonly string manufacturerID;
        private readonly uint flags;
        private readonly string hardwareVersion;
        private readonly string firmwareVersion;

        internal CK_SLOT_INFO(StructReader reader)
        {
            slotDescription = reader.Text(64);
            manufacturerID = reader.Text(32);
            // On 64-bit Linux, flags is at 96, already aligned after 64+32 bytes; the two versions
            // follow at 104 and 106.
            flags = reader.ULong();
            hardwareVersion = reader.Version();
            firmwareVersion = reader.Version();
        }

        public override string ToString()
        {
            return String.Format("[説明:{0}][製造者:{1}][フラグ:{2}][HW:{3}][FW:{4}]", slotDescription, manufacturerID, flags, hardwareVersion, firmwareVersion);
        }
    }

    public struct CK_TOKEN_INFO
    {
        private readonly string label;
        private readonly string manufacturerID;
        private readonly string model;
        private readonly string serialNumber;
        private readonly uint flags;

        internal CK_TOKEN_INFO(StructReader reader)
        {
            // Only the leading fields are read; the rest of the token structure stays unread in
            // the buffer.
            label = reader.Text(32);
            manufacturerID = reader.Text(32);
            model = reader.Text(16);
            serialNumber = reader.Text(16);
            // flags starts at 96 bytes, which is aligned on every platform.
            flags = reader.ULong();
        }

        public override string ToString()
        {
            return String.Format("[ラベル:{0}][製造者:{1}][モデル:{2}][シリアル:{3}][フラグ:{4}]", label, manufacturerID, model, serialNumber, flags);
        }
    }

    public struct CK_SESSION_INFO
    {
        /// <summary>
        /// Only the state is filled in, by C_GetSessionInfo.
        /// </summary>
        public uint State;
    }

    public struct CK_ATTRIBUTE
    {
        /// <summary>
        /// Managed view only; Buffers.Attributes writes it out in native layout per call, so these
        /// field widths need not match the library's.
        /// </summary>
        public uint type;
        /// <summary>
        /// Either unmanaged memory from CreateAttribute or, for C_GetAttributeValue, a buffer of at
        /// least valueLen bytes.
        /// </summary>
        public IntPtr value;
        public uint valueLen;
    }

    public struct CK_MECHANISM
    {
        /// <summary>
        /// Written out by WriteTriple in C_SignInit; Parameter and ParameterLen can be IntPtr.Zero
        /// and 0 for mechanisms without parameters.
        /// </summary>
        public uint Mechanism;
        public IntPtr Parameter;
        public uint ParameterLen;
    }

    /// <summary>
    /// アンマネージメモリ操作
    /// </summary>
    public static class UnmanagedMemory
    {
        public static IntPtr Allocate(int size)
        {
            // AllocHGlobal memory is not zeroed and must be released with Free.
            return Marshal.AllocHGlobal(size);
        }

        /// <summary>
        /// Frees the memory and clears the pointer; a zero pointer is left as it is.
        /// </summary>
        public static void Free(ref IntPtr ptr)
        {
            if (ptr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(ptr);
                ptr = IntPtr.Zero;
            }
        }

        public static byte[] Read(IntPtr ptr, int length)
        {
            byte[] data = new byte[length];
            // A zero length returns an empty array without touching ptr, so a zero pointer is
            // allowed then.
            if (length > 0)
            {
                Marshal.Copy(ptr, data, 0, length);
            }
            return data;
        }

        /// <summary>
        /// Reads a structure of byte and IntPtr fields. On Windows the library's structure is packed
        /// to one byte, so the fields are read one after another without alignment.
        /// </summary>
        public static object Read(IntPtr ptr, Type type)
        {
            if (!PKCS11.IsWindows)
            {
                // Elsewhere, the runtime's sequential layout already matches C's alignment.
                return Marshal.PtrToStructure(ptr, type);
            }
            object value = Activator.CreateInstance(type);
            int offset = 0;
            // Fields are taken in managed layout order, which is declaration order for a
            // sequential struct; for CK_FUNCTION_LIST that puts the bytes at 0 and 1 and
            // C_Initialize at 2. Any non-byte field is read as a pointer.
            foreach (FieldInfo field in type.GetFields().OrderBy(f => Marshal.OffsetOf(type, f.Name).ToInt64()))
            {
                if (field.FieldType == typeof(byte))
                {
                    field.SetValue(value, Marshal.ReadByte(ptr, offset));
                    offset += 1;
                }
                else
                {
                    field.SetValue(value, Marshal.ReadIntPtr(ptr, offset));
                    offset += IntPtr.Size;
                }
            }
            return value;
        }
    }
}
