/*
 * Declares entry points in the LabVIEW runtime, msvcrt and kernel32, and adds in-place helpers for
 * 128-bit two's-complement values. Each 128-bit value is read as two 64-bit words, with words[0]
 * as the low word and words[1] as the high word. EventCallbackVICall receives the pinned int block
 * built by CallbackHandler.CallLabView, passed as a byte pointer. The Int128 helpers write through
 * the pointer they are given, so the value must not move during the call. DllEnsureInit and
 * DllForceTerm only forward to __crt_dll_initialize and __crt_dll_terminate.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

internal partial class Module
{

    /// <summary>
    /// LabVIEW and msvcrt imports use cdecl. SuppressUnmanagedCodeSecurity skips the
    /// code-access-security stack walk that would otherwise run on every call.
    /// </summary>
    [DllImport("LabVIEW", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    public static unsafe extern int EventCallbackVICall(byte* block);
    [DllImport("LabVIEW", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    public static extern uint MilliSecs();
    [DllImport("LabVIEW", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    public static unsafe extern int GetLVTypeDescriptorByKind(int kind, IlvTypeDescriptor** td);
    [DllImport("LabVIEW", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    public static unsafe extern int DNGetClassInstanceFromCookie(LVContext* context, uint cookie, int* appDomain, int* objectId);
    [DllImport("LabVIEW", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    public static unsafe extern int DSDisposeHandle(void* handle);
    [DllImport("LabVIEW", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    public static unsafe extern byte** PathToCString(PathRef* path);
    [DllImport("LabVIEW", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    public static unsafe extern int FIsAPath(PathRef* path);
    [DllImport("LabVIEW", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    public static unsafe extern int DSDisposePtr(void* ptr);
    [DllImport("LabVIEW", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    public static unsafe extern void MoveBlock(void* source, void* destination, uint size);
    [DllImport("LabVIEW", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    public static unsafe extern byte** DSNewHandle(uint size);
    /// <summary>
    /// Counts bytes up to the first zero byte, so the string must be null-terminated.
    /// </summary>
    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    public static unsafe extern uint strlen(sbyte* str);
    [DllImport("LabVIEW", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    public static unsafe extern PathRef* FEmptyPath(PathRef* path);
    [DllImport("LabVIEW", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    public static unsafe extern int FTextToPath(byte* text, int length, PathRef** path);
    [DllImport("LabVIEW", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    public static unsafe extern void FDestroyPath(PathRef** path);
    [DllImport("LabVIEW", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    public static unsafe extern int DNAllocCookieForObject(int appDomain, int objectId, int flags, uint* cookie);
    [DllImport("LabVIEW", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    public static unsafe extern int InitLvVarToDNTypeAndGetContents(int p0, LVTypeInfo* p1, LvVariant** p2, IlvTypeDescriptor** p3, void** p4);
    [DllImport("LabVIEW", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    public static extern int DNReleaseCookie(uint cookie);
    [DllImport("LabVIEW", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    public static unsafe extern byte** DSNewHClr(uint size);
    [DllImport("LabVIEW", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    public static unsafe extern int DSSetHSzClr(void* handle, uint size);
    [DllImport("LabVIEW", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    public static unsafe extern int BSTRToLVStr(ushort* p0, int p1, short p2, void* p3, int p4);
    /// <summary>
    /// Blocks obtained here are paired with the free imported below from the same msvcrt.
    /// </summary>
    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    public static unsafe extern void* malloc(uint size);
    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
    public static unsafe extern void free(void* ptr);
    /// <summary>
    /// kernel32 imports name no convention, so they use the platform default, which is stdcall on
    /// 32-bit Windows.
    /// </summary>
    [DllImport("kernel32"), SuppressUnmanagedCodeSecurity]
    public static extern void Sleep(uint milliseconds);
    [DllImport("kernel32"), SuppressUnmanagedCodeSecurity]
    public static unsafe extern int InterlockedExchange(int* target, int value);
    [DllImport("kernel32"), SuppressUnmanagedCodeSecurity]
    public static extern uint GetCurrentThreadId();

    /// <summary>
    /// Negates in place: both words are inverted, one is added to the low word, and the carry moves
    /// into the high word only when the low word wraps to zero. Example: for 1, inverting gives a
    /// low word of ...FE and a high word of all ones, and adding one gives all ones, which is -1.
    /// Zero wraps both words and stays zero.
    /// </summary>
    public static unsafe void NegateInt128(Int128* value)
    {
        long* words = (long*)value;
        words[0] = ~words[0];
        words[1] = ~words[1];
        long* word = words;
        int remaining = 2;
        do
        {
            // The loop runs at most twice, once per word.
            remaining = remaining - 1;
            *word = *word + 1L;
            if (*word != 0L)
            {
                break;
            }
            word = word + 1;
        } while (remaining != 0);
    }

    /// <summary>
    /// A negative count shifts left by -count and a positive count shifts right. When arithmetic is
    /// set and the value is negative, right shifts bring in one bits; otherwise, and for every left
    /// shift, they bring in zeros.
    /// </summary>
    public static unsafe void ShiftInt128(Int128* value, int count, bool arithmetic)
    {
        long* words = (long*)value;
        ulong fill;
        // The sign is read before any word moves, because the whole-word step below overwrites
        // words[1].
        if (arithmetic && words[1] < 0L)
        {
            fill = ulong.MaxValue;
        }
        else
        {
            fill = 0ul;
        }
        if (count != 0)
        {
            // A count of 128 or more in either direction moves every bit out. A left shift clears
            // the value and a right shift leaves only fill, so -1 shifted right arithmetically by
            // 200 stays -1.
            if (count <= -128)
            {
                words[0] = 0L;
                words[1] = 0L;
            }
            else if (count >= 128)
            {
                words[0] = (long)fill;
                words[1] = (long)fill;
            }
            else
            {
                if (count <= -64)
                {
                    // Because count lies in (-128, -64], this always gives one step. The low word
                    // moves up and count rises by 64, so -70 continues as a left shift by 6, while
                    // -64 becomes 0 and ends the shift.
                    uint steps = (uint)(((-64 - count) >> 6) + 1);
                    count = (int)steps * 64 + count;
                    do
                    {
                        words[1] = words[0];
                        words[0] = 0L;
                        steps = steps - 1u;
                    } while (steps > 0u);
                }
                if (count < 0)
                {
                    int carryShift = count + 64;
                    ulong low = (ulong)words[0];
                    int leftShift = -count;
                    // leftShift is 1 to 63 here. The low word's top leftShift bits, moved down by
                    // 64 - leftShift, become the bottom bits of the new high word; for count -4,
                    // the top 4 bits of the low word land in bits 0 to 3 of the high word.
                    words[1] = (long)((low & ~((1UL << carryShift) - 1UL)) >> carryShift) | (words[1] << leftShift);
                    words[0] = (long)(low << leftShift);
                }
                else
                {
                    if (count >= 64)
                    {
                        // For counts from 64 to 127 this is one step: the high word drops into the
                        // low word, fill replaces the high word, and 70 continues as a right shift
                        // by 6.
                        uint steps = (uint)(count >> 6);
                        count = (int)steps * -64 + count;
                        do
                        {
                            words[0] = words[1];
                            words[1] = (long)fill;
                            steps = steps - 1u;
                        } while (steps > 0u);
                    }
                    if (count > 0)
                    {
                        // mask selects the count bits that leave the high word and enter the top
                        // of the low word. The casts to ulong make the shifts logical, so only
                        // fill sets the new top bits. Example: with the high word all ones, the
                        // low word 0, count 4 and arithmetic set, the low word becomes
                        // 0xF000000000000000 and the high word stays all ones.
                        ulong mask = (1UL << count) - 1UL;
                        long high = words[1];
                        int backShift = 64 - count;
                        words[0] = ((high & (long)mask) << backShift) | (long)((ulong)words[0] >> count);
                        words[1] = (long)((mask & fill) << backShift) | (long)((ulong)high >> count);
                    }
                }
            }
        }
    }

    public static void DllEnsureInit()
    {
        __crt_dll_initialize();
    }

    public static void DllForceTerm()
    {
        __crt_dll_terminate();
    }
}
