/*
 * Connects managed code to the native UkanLyzer library. It declares entry points for C++ runtime
 * services, stream I/O, memory and math, and adds managed helpers on top of them. Thin wrappers
 * pass stream, locale and FFT objects to their Destroy or Run functions, and copy helpers move a
 * single 8-byte value between struct layouts. During load, a LanguageSupport block holds a
 * GCHandle to the current failure message, and _domainCount counts live domains. On unload or load
 * failure the exit callbacks run, and the last domain to leave also tears down the default domain.
 * A counted lock guards creation of two 32-slot exit-function lists whose begin pointers are
 * stored encoded.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using std;

internal partial class NativeModule
{
	/// <summary>
	/// OnDomainUnload sets this to 1 with Interlocked.Exchange, so its teardown runs at most once
	/// until ClearUninitialized resets it to 0.
	/// </summary>
	[FixedAddressValueType]
	internal static int _uninitialized;

	/// <summary>
	/// Stage marker for native initialization; ClearInitializedNative resets it to the default
	/// Progress value.
	/// </summary>
	[FixedAddressValueType]
	internal static Progress _initializedNative;

	[FixedAddressValueType]
	internal static Progress _initializedPerAppDomain;

	/// <summary>
	/// While this is 0, OnDomainUnload returns at once and does no teardown.
	/// </summary>
	[FixedAddressValueType]
	internal static int _initialized;

	[FixedAddressValueType]
	internal static bool _isDefaultDomain;

	/// <summary>
	/// Stage marker for vtable setup; ClearInitializedVtables resets it to its default.
	/// </summary>
	[FixedAddressValueType]
	internal static Progress _initializedVtables;

	[FixedAddressValueType]
	internal static Progress _initializedPerProcess;

	/// <summary>
	/// End of the filled part of the app-domain exit list. _initatexit_app_domain sets it equal to
	/// the begin pointer, which marks an empty list.
	/// </summary>
	[FixedAddressValueType]
	internal unsafe static delegate*<void>* __onexitend_app_domain;

	/// <summary>
	/// Raw GCHandle value for the lock object. Null means no handle is stored, and GetLockHandle
	/// then returns null.
	/// </summary>
	[FixedAddressValueType]
	internal unsafe static void* _lockHandle;

	/// <summary>
	/// Nesting depth of AcquireLock calls. AcquireLock resets it to 0 when it creates a new lock
	/// object, and ReleaseLock disposes the object when the depth falls back to 0.
	/// </summary>
	[FixedAddressValueType]
	internal static int _lockCount;

	/// <summary>
	/// Capacity of the app-domain exit list in slots, not bytes. It is set to 32 for a 256-byte
	/// buffer.
	/// </summary>
	[FixedAddressValueType]
	internal static ulong __exit_list_size_app_domain;

	/// <summary>
	/// Start of the app-domain exit list, stored in EncodePointer form. It must pass through
	/// DecodePointer before it is dereferenced.
	/// </summary>
	[FixedAddressValueType]
	internal unsafe static delegate*<void>* __onexitbegin_app_domain;

	/// <summary>
	/// Windows DecodePointer reverses EncodePointer, turning an encoded value back into the usable
	/// pointer.
	/// </summary>
	[DllImport("KERNEL32.dll", EntryPoint = "DecodePointer")]
	[SecurityCritical]
	[SuppressUnmanagedCodeSecurity]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	public static extern unsafe void* DecodePointer(void* _Ptr);

	/// <summary>
	/// Windows EncodePointer turns a pointer into a process-specific encoded value. Only
	/// DecodePointer in the same process restores it.
	/// </summary>
	[DllImport("KERNEL32.dll", EntryPoint = "EncodePointer")]
	[SecurityCritical]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* EncodePointer(void* _Ptr);

	[DllImport("UkanLyzer", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern void _invalid_parameter_noinfo_noreturn();

	[DllImport("UkanLyzer", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern int __CxxQueryExceptionSize();

	[DllImport("UkanLyzer", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe static extern void _CxxThrowException(void* p0, _s__ThrowInfo* p1);

	[DllImport("UkanLyzer", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe static extern int __CxxDetectRethrow(void* p0);

	[DllImport("UkanLyzer", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe static extern void __CxxUnregisterExceptionObject(void* p0, int p1);

	[DllImport("UkanLyzer", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe static extern int __CxxExceptionFilter(void* p0, void* p1, int p2, void* p3);

	/// <summary>
	/// Sized delete: the second argument is the byte size of the block, as passed by DestroyFft
	/// (40) and DestroyFftReal (32).
	/// </summary>
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void delete(void* p0, ulong p1);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void delete(void* p0);

	[DllImport("UkanLyzer", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe static extern void __std_exception_copy(__std_exception_data* p0, __std_exception_data* p1);

	[DllImport("UkanLyzer", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe static extern void ThrowLengthError(sbyte* p0);

	[DllImport("UkanLyzer", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern void ThrowBadAlloc();

	/// <summary>
	/// Native allocation of the given number of bytes, the counterpart of the delete overloads.
	/// </summary>
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void* @new(ulong p0);

	[DllImport("UkanLyzer", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe static extern int __CxxRegisterExceptionObject(void* p0, void* p1);

	[DllImport("UkanLyzer", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe static extern void* memmove(void* p0, void* p1, ulong p2);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void DeleteArray(void* p0, ulong p1);

	[DllImport("UkanLyzer", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe static extern void __std_exception_destroy(__std_exception_data* p0);

	/// <summary>
	/// The native result is marshaled as a one-byte boolean (U1), not as a four-byte Win32 BOOL.
	/// </summary>
	[DllImport("UkanLyzer", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static extern bool IsGood(ios_base *p0);

	[DllImport("UkanLyzer", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe static extern int GetFlags(ios_base *p0);

	[DllImport("UkanLyzer", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe static extern long Width(ios_base *p0);

	[DllImport("UkanLyzer", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe static extern long Width(ios_base *p0, long p1);

	[DllImport("UkanLyzer", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe static extern ostream *WriteDouble(ostream *p0, double p1);

	[DllImport("UkanLyzer", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe static extern sbyte GetFill(ios *p0);

	[DllImport("UkanLyzer", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe static extern streambuf *GetStreamBuffer(ios *p0);

	[DllImport("UkanLyzer", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe static extern void SetState(ios *p0, int p1, [MarshalAs(UnmanagedType.U1)] bool p2);

	[DllImport("UkanLyzer", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe static extern ostream *Flush(ostream *p0);

	[DllImport("UkanLyzer", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe static extern void FinishOutput(ostream *p0);

	[DllImport("UkanLyzer", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe static extern ostream *GetTiedStream(ios *p0);

	[DllImport("UkanLyzer", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe static extern int PutChar(streambuf *p0, sbyte p1);

	[DllImport("UkanLyzer", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe static extern ostream *Put(ostream *p0, sbyte p1);

	[DllImport("UkanLyzer", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe static extern long PutChars(streambuf *p0, sbyte *p1, long p2);

	[DllImport("UkanLyzer", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe static extern sbyte Widen(ios *p0, sbyte p1);

	[DllImport("UkanLyzer", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe static extern void _wassert(char* p0, char* p1, uint p2);

	[DllImport("UkanLyzer", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe static extern short _Dtest(double* p0);

	/// <summary>
	/// Standard C ldexp: returns p0 multiplied by 2 raised to p1. For example, ldexp(3.0, 4) is
	/// 48.0.
	/// </summary>
	[DllImport("UkanLyzer", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe static extern double ldexp(double p0, int p1);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void* NewArray(ulong p0);

	[DllImport("UkanLyzer", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static extern bool IsExceptionUncaught();

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void DeleteArray(void* p0);

	[DllImport("UkanLyzer", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe static extern void free(void* p0);

	[DllImport("UkanLyzer", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe static extern void* malloc(ulong p0);

	/// <summary>
	/// UCRT accessor for the standard stdio streams by index: 0 for stdin, 1 for stdout, 2 for
	/// stderr.
	/// </summary>
	[DllImport("UkanLyzer", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe static extern _iobuf *__acrt_iob_func(uint p0);

	/// <summary>
	/// Standard C exit: runs registered exit handlers and ends the process without returning.
	/// </summary>
	[DllImport("UkanLyzer", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern void exit(int p0);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void* _getFiberPtrId();

	[DllImport("UkanLyzer", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern void _cexit();

	[DllImport("UkanLyzer", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern void Sleep(uint p0);

	[DllImport("UkanLyzer", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern void abort();

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void __security_init_cookie();

	[DllImport("UkanLyzer", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe static extern int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

	[DllImport("UkanLyzer", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern void terminate();

	/// <summary>
	/// Placement-form delete with an empty body: calling it releases nothing and leaves the memory
	/// at place untouched.
	/// </summary>
	internal unsafe static void delete(void* pointer, void* place)
	{
	}

	/// <summary>
	/// Forwards to DestroyIosBase. This function and the Release* functions below each add no logic
	/// beyond the call they make.
	/// </summary>
	internal unsafe static void ReleaseIosBase(ac* stream)
	{
		DestroyIosBase(stream);
	}

	internal unsafe static void ReleaseLocale(locale* locale)
	{
		DestroyLocale(locale);
	}

	internal unsafe static void ReleaseFacet(facet* facet)
	{
		DestroyFacet(facet);
	}

	internal unsafe static void ReleaseLocaleId(locale_id* id)
	{
		DestroyLocaleId(id);
	}

	internal unsafe static void ReleaseCodecvtBase(ab* codecvt)
	{
		DestroyCodecvtBase(codecvt);
	}

	/// <summary>
	/// Copies only the first 8 bytes of source into target and returns target so the call can be
	/// chained. Any further bytes of target are left as they were.
	/// </summary>
	internal unsafe static o *CopyPosition(fpos* source, o *target)
	{
		*(long *)target = *(long *)source;
		return target;
	}

	internal unsafe static q *CopyPosition(fpos* source, q *target)
	{
		*(long*)target = *(long*)source;
		return target;
	}

	internal unsafe static void ReleaseFilePosition(fpos* position)
	{
		DestroyFilePosition(position);
	}

	/// <summary>
	/// Strict comparison of the GetTicks values: two equal tick counts give false.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool IsEarlier(w *c1, w *c2)
	{
		return GetTicks(c1) < GetTicks(c2);
	}

	/// <summary>
	/// Same 8-byte copy as CopyPosition, here from an ab block into a bf block.
	/// </summary>
	internal unsafe static bf *CopyException(ab* source, bf *target)
	{
		*(long *)target = *(long *)source;
		return target;
	}

	internal unsafe static bh *CopyException(ab* source, bh *target)
	{
		*(long*)target = *(long*)source;
		return target;
	}

	/// <summary>
	/// Copies the leading 8 bytes of the locale id into target and returns target.
	/// </summary>
	internal unsafe static bl* CopyLocaleData(locale_id* source, bl* target)
	{
		*(long *)target = *(long *)source;
		return target;
	}

	internal unsafe static bk* CopyLocaleData(locale_id* source, bk *target)
	{
		*(long*)target = *(long*)source;
		return target;
	}

	/// <summary>
	/// The FFT object's first 8 bytes hold a pointer to its FFT.D implementation. A null pointer
	/// means there is nothing to release.
	/// </summary>
	internal unsafe static void DestroyFft(FFT* fft)
	{
		FFT.D *impl = *(FFT.D **)fft;
		if (impl != null)
		{
			DestroyFftImpl(impl);
			// The implementation's contents are destroyed first, then its 40-byte block is
			// returned with sized delete.
			delete(impl, 40uL);
		}
	}

	/// <summary>
	/// Passes the stored implementation pointer straight through with no null check, so the FFT
	/// must hold a live implementation. The inverse flag selects the direction of the transform.
	/// </summary>
	internal unsafe static void RunFft(FFT* fft, [MarshalAs(UnmanagedType.U1)] bool inverse, double* realIn, double* imagIn, double* realOut, double* imagOut)
	{
		RunFftImpl(*(FFT.D **)fft, inverse, realIn, imagIn, realOut, imagOut);
	}

	internal unsafe static void DestroyFftReal(FFTReal* fft)
	{
		// Same layout as FFT: a pointer to the FFTReal.D implementation sits at offset 0, and its
		// block is released with a size of 32.
		FFTReal.D* impl = *(FFTReal.D**)fft;
		if (impl != null)
		{
			DestroyFftRealImpl(impl);
			delete(impl, 32uL);
		}
	}

	internal unsafe static void RunFftReal(FFTReal* fft, double* realIn, double* realOut, double* imagOut)
	{
		// Takes one real input array and writes separate real and imaginary output arrays. The
		// implementation pointer must be non-null.
		RunFftRealImpl(*(FFTReal.D**)fft, realIn, realOut, imagOut);
	}

	/// <summary>
	/// Returns (x/2)^(2i) / (i!)^2, the i-th term of the power series for the modified Bessel
	/// function I0. For example, x=4 and i=2 give half=2, 2^4=16, and 16/(2*2) = 4.
	/// </summary>
	internal static double BesselTerm(double x, int i)
	{
		// The zeroth term is 1 for any x.
		if (i == 0)
		{
			return 1.0;
		}
		int power = i * 2;
		double half = x * 0.5;
		double term;
		// For i=1 a single multiplication gives (x/2)^2, and Math.Pow handles larger powers.
		if (power == 2)
		{
			term = half * half;
		}
		else
		{
			term = Math.Pow(half, power);
		}
		// Factorial returns a double, so the squared denominator overflows to infinity rather than
		// wrapping for large i.
		double factorial = Factorial(i);
		return term / (factorial * factorial);
	}

	internal unsafe static void kiss_fft(kiss_fft_state* cfg, kiss_fft_cpx* fin, kiss_fft_cpx* fout)
	{
		// Stride 1 means the input samples are read consecutively from fin.
		kiss_fft_stride(cfg, fin, fout, 1);
	}

	/// <summary>
	/// Returns the smallest power of two that is at least x. Inputs below 1 give 1.
	/// </summary>
	internal static int NextPowerOfTwo(int x)
	{
		if (x >= 1)
		{
			// x & (x-1) is zero only when x has exactly one bit set, so exact powers of two are
			// returned unchanged.
			if ((x - 1 & x) == 0)
			{
				return x;
			}
		}
		else
		{
			return 1;
		}
		// Each shift of x doubles result once per bit of x. For x=5 (binary 101) the loop runs
		// three times and returns 8. For a non-power above 2^30 the result shifts into the sign
		// bit and comes back negative.
		int result = 1;
		do
		{
			x >>= 1;
			result <<= 1;
		}
		while (x != 0);
		return result;
	}

	/// <summary>
	/// Computes x! as a double. Negative input returns 0, and x=0 returns 1 because neither loop
	/// runs.
	/// </summary>
	internal static double Factorial(int x)
	{
		if (x < 0)
		{
			return 0.0;
		}
		double product = 1.0;
		int factor = 1;
		// For x of 8 or more, the loop multiplies eight consecutive factors per pass, from factor
		// up to factor+7. next is always factor+2, so next-1 through next+5 cover factor+1 to
		// factor+7.
		if (x >= 8)
		{
			// A pass runs only while factor+7 <= x, so a block never goes past x. For x=10, one
			// pass multiplies 1..8, then factor=9 exceeds the limit of 3.
			int limit = x - 7;
			int next = 3;
			do
			{
				product = factor * product * (next - 1) * next * (next + 1) * (next + 2) * (next + 3) * (next + 4) * (next + 5);
				factor += 8;
				next += 8;
			}
			while (factor <= limit);
		}
		// Multiplies in the remaining factors one at a time. For x=10 these are 9 and 10, giving
		// 3628800. Results above 170! overflow to infinity.
		if (factor <= x)
		{
			do
			{
				product = factor * product;
				factor++;
			}
			while (factor <= x);
		}
		return product;
	}

	/// <summary>
	/// Euclid's algorithm by recursion. For (12,18): 12%18=12, then (18,12) gives 6, then (12,6)
	/// gives 0, so the result is 6. A zero second argument throws DivideByZeroException from the %
	/// operator.
	/// </summary>
	internal static int GreatestCommonDivisor(int first, int second)
	{
		int remainder = first % second;
		if (remainder == 0)
		{
			return second;
		}
		return GreatestCommonDivisor(second, remainder);
	}

	/// <summary>
	/// Carries both the exception that stopped the load and the one raised while cleaning up, so
	/// neither is lost.
	/// </summary>
	internal static void ThrowNestedModuleLoadException(Exception innerException, Exception nestedException)
	{
		throw new ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
	}

	internal static void ThrowModuleLoadException(string errorMessage)
	{
		throw new ModuleLoadException(errorMessage);
	}

	internal static void ThrowModuleLoadException(string errorMessage, Exception innerException)
	{
		throw new ModuleLoadException(errorMessage, innerException);
	}

	/// <summary>
	/// Adds the handler to ModuleUninitializer, which invokes it when the domain unloads.
	/// </summary>
	internal static void RegisterModuleUninitializer(EventHandler handler)
	{
		ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool __scrt_is_safe_for_managed_code()
	{
		// Only DllMain reason values above 1 count as safe for managed code, so values 0 and 1
		// return false.
		return __scrt_native_dllmain_reason > 1;
	}

	[SecuritySafeCritical]
	internal unsafe static int DefaultDomainCallback(void* cookie)
	{
		// Returns 0 with no other effect on module state.
		GC.KeepAlive(int.MaxValue);
		return 0;
	}

	[SecuritySafeCritical]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsNativeInitializationRequired()
	{
		// && binds tighter than ||. The result is true if per-process work exists but has not run,
		// or if native work exists, has not run, and the native startup state is still 0.
		return HasPerProcess() && !_perProcessInitialized || HasNative() && !_nativeInitialized && __scrt_current_native_startup_state == 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool ReadInitializationFlag()
	{
		return _initializationFlag;
	}

	internal static void ClearInitialized()
	{
		// Returning to 0 makes OnDomainUnload skip teardown until initialization sets the flag
		// again.
		_initialized = 0;
	}

	internal static void ClearUninitialized()
	{
		_uninitialized = 0;
	}

	internal static void ClearIsDefaultDomain()
	{
		_isDefaultDomain = false;
	}

	internal static void ClearInitializedVtables()
	{
		// This and the Clear methods that follow reset their stage marker to the default Progress
		// value.
		_initializedVtables = default(Progress);
	}

	internal static void ClearInitializedNative()
	{
		_initializedNative = default(Progress);
	}

	internal static void ClearInitializedPerProcess()
	{
		_initializedPerProcess = default(Progress);
	}

	internal static void ClearInitializedPerAppDomain()
	{
		_initializedPerAppDomain = default(Progress);
	}

	[SecuritySafeCritical]
	internal unsafe static void InitializeDefaultDomain(LanguageSupport* support)
	{
		// The message is set before InitializeDefaultDomainCore runs, so a failure inside it
		// reports default-domain initialization.
		SetHandleString((gcroot*)support, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
		InitializeDefaultDomainCore();
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static void RegisterUnloadHandler(LanguageSupport* support)
	{
		// Replaces the failure message first, so an error while registering the handler reports
		// this stage.
		SetHandleString((gcroot*)support, "The C++ module failed to load during registration for the unload events.\n");
		RegisterModuleUninitializer(OnDomainUnload);
	}

	[SecurityCritical]
	internal static void InvokeAppExitCallback()
	{
		// Runs the app-domain exit callback. Both OnDomainUnload and CleanupAfterLoadFailure call
		// it before any default-domain teardown.
		_app_exit_callback();
	}

	[SecurityCritical]
	internal unsafe static int ExitCallback(void* cookie)
	{
		// Per-process and native flags are cleared after the exit callback. Once they are cleared,
		// IsNativeInitializationRequired reports work pending again for any part that exists.
		_exit_callback();
		_perProcessInitialized = false;
		// _cexit runs only when _nativeStartedByModule was set, and the native startup state then
		// returns to 0.
		if (_nativeStartedByModule)
		{
			_cexit();
			__scrt_current_native_startup_state = 0;
			_nativeStartedByModule = false;
		}
		_nativeInitialized = false;
		return 0;
	}

	[SecurityCritical]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[PrePrepareMethod]
	internal static void OnDomainUnload(object sender, EventArgs e)
	{
		// Teardown needs both an initialized module and being the first caller to swap
		// _uninitialized from 0 to 1. Later calls find 1 and do nothing.
		if (_initialized != 0 && Interlocked.Exchange(ref _uninitialized, 1) == 0)
		{
			// _domainCount counts live domains. Only the domain that brings it to zero runs
			// UninitializeDefaultDomain, and it does so after its own exit callbacks.
			bool isLast = Interlocked.Decrement(ref _domainCount) == 0;
			InvokeAppExitCallback();
			if (isLast)
			{
				UninitializeDefaultDomain();
			}
		}
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal unsafe static void CleanupAfterLoadFailure(LanguageSupport* support, Exception innerException)
	{
		// Undoes the domain count taken in InitializeLanguageSupport, with the same
		// callback-then-teardown order as OnDomainUnload.
		try
		{
			bool isLast = Interlocked.Decrement(ref _domainCount) == 0;
			InvokeAppExitCallback();
			if (isLast)
			{
				UninitializeDefaultDomain();
			}
		}
		catch (Exception nestedException)
		{
			ThrowNestedModuleLoadException(innerException, nestedException);
		}
		catch
		{
			ThrowNestedModuleLoadException(innerException, null);
		}
	}

	/// <summary>
	/// Allocates the empty GCHandle that holds the failure message. It must run before any Set or
	/// Get on the same block.
	/// </summary>
	[SecurityCritical]
	internal unsafe static LanguageSupport *ConstructLanguageSupport(LanguageSupport* support)
	{
		AllocateHandleString((gcroot*)support);
		return support;
	}

	[SecurityCritical]
	internal unsafe static void DestroyLanguageSupport(LanguageSupport* support)
	{
		// Frees the message handle and zeroes the holder. After this, GetHandleString on the block
		// can no longer read a message.
		FreeHandleString((gcroot*)support);
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal unsafe static void InitializeLanguageSupport(LanguageSupport* support)
	{
		// Records whether _domainCount was raised, so cleanup undoes exactly the increments that
		// happened.
		bool incremented = false;
		RuntimeHelpers.PrepareConstrainedRegions();
		try
		{
			SetHandleString((gcroot*)support, "The C++ module failed to load.\n");
			// Performing the increment in a finally block keeps a thread abort from landing
			// between the increment and setting the flag.
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
			}
			finally
			{
				Interlocked.Increment(ref _domainCount);
				incremented = true;
			}
			// Later stages may replace the message with SetHandleString, so a failure reports the
			// text that was current at that moment.
			InitializeLanguageSupportCore(support);
		}
		catch (Exception unloadException)
		{
			if (incremented)
			{
				// If cleanup itself throws, its nested exception propagates instead of the
				// ModuleLoadException below.
				CleanupAfterLoadFailure(support, unloadException);
			}
			ThrowModuleLoadException(GetHandleString((gcroot*)support), unloadException);
		}
		catch
		{
			if (incremented)
			{
				CleanupAfterLoadFailure(support, null);
			}
			ThrowModuleLoadException(GetHandleString((gcroot*)support), null);
		}
	}

	[SecuritySafeCritical]
	internal unsafe static string GetHandleString(gcroot* holder)
	{
		// The holder's first 8 bytes store a GCHandle as an integer. Converting a zero value back
		// to a GCHandle throws InvalidOperationException.
		IntPtr address = new IntPtr(*(long*)holder);
		GCHandle handle = (GCHandle)address;
		return (string)handle.Target;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static gcroot *SetHandleString(gcroot* holder, string t)
	{
		IntPtr address = new IntPtr(*(long*)holder);
		GCHandle handle = (GCHandle)address;
		// Changes the handle's target in place. The handle value in the holder stays the same, so
		// the holder is returned unchanged.
		handle.Target = t;
		return holder;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static void FreeHandleString(gcroot* holder)
	{
		IntPtr address = new IntPtr(*(long*)holder);
		GCHandle handle = (GCHandle)address;
		handle.Free();
		*(long *)holder = 0L;
	}

	[DebuggerStepThrough]
	[SecuritySafeCritical]
	internal unsafe static gcroot *AllocateHandleString(gcroot* holder)
	{
		// GCHandle.Alloc(null) makes a normal handle with no target, ready for SetHandleString to
		// fill.
		IntPtr value = (IntPtr)GCHandle.Alloc(null);
		*(long *)holder = (long)value;
		return holder;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static ValueType GetLockHandle()
	{
		// A null field means no handle is stored. Otherwise the raw value is turned back into a
		// GCHandle and returned boxed.
		if (_lockHandle != null)
		{
			IntPtr value = new IntPtr(_lockHandle);
			return (ValueType)GCHandle.FromIntPtr(value);
		}
		return null;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static void ResetLockObject(object value)
	{
		// The stored handle is cleared before SetLockObject receives the new object.
		_lockHandle = null;
		SetLockObject(value);
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool HasLock()
	{
		return GetLockObject() != null;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static void AcquireLock()
	{
		// If no lock object exists, a new one is stored and the depth restarts at 0, so the first
		// acquisition leaves it at 1.
		if (!HasLock())
		{
			ResetLockObject(new object());
			_lockCount = 0;
		}
		_lockCount++;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static void ReleaseLock()
	{
		// DisposeLockObject is called only when the last nested acquisition is released. Calls
		// must pair with AcquireLock, or the count goes negative and it is never reached.
		_lockCount--;
		if (_lockCount == 0)
		{
			DisposeLockObject();
		}
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool TryAcquireLock()
	{
		// Always performs an acquisition, then reports whether a lock object exists afterwards.
		AcquireLock();
		return HasLock();
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static void ExitLock()
	{
		// Same effect as ReleaseLock, as the counterpart of TryAcquireLock.
		ReleaseLock();
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static int _initatexit_m()
	{
		int result = 0;
		// Returns 1 only when the lock is held. Marshal.AllocHGlobal throws OutOfMemoryException
		// rather than returning null.
		if (TryAcquireLock())
		{
			// 256 bytes hold 32 function-pointer slots of 8 bytes each, which matches
			// __exit_list_size = 32.
			// Begin equal to end marks an empty list.
			IntPtr buffer = Marshal.AllocHGlobal(256);
			__onexitbegin_m = (delegate*<void>*)EncodePointer(buffer.ToPointer());
			__onexitend_m = __onexitbegin_m;
			__exit_list_size = 32uL;
			result = 1;
		}
		return result;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static int _initatexit_app_domain()
	{
		// Same 256-byte, 32-slot setup as _initatexit_m but for the app-domain list. It returns 1
		// whether or not the lock was obtained.
		if (TryAcquireLock())
		{
			IntPtr buffer = Marshal.AllocHGlobal(256);
			__onexitbegin_app_domain = (delegate*<void>*)EncodePointer(buffer.ToPointer());
			__onexitend_app_domain = __onexitbegin_app_domain;
			__exit_list_size_app_domain = 32uL;
		}
		return 1;
	}

	[DebuggerStepThrough]
	internal static ModuleHandle GetModuleHandle()
	{
		// Resolution uses the module that defines ThisModule, so method tokens are looked up in
		// that module's metadata.
		return typeof(ThisModule).Module.ModuleHandle;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static delegate*<void*> ResolveFunctionPointer(delegate*<void*> methodToken)
	{
		ModuleHandle moduleHandle = GetModuleHandle();
		// The pointer argument's value is used as a metadata method token, not as an address. The
		// function pointer returned is the native entry point of the resolved method.
		RuntimeMethodHandle runtimeMethodHandle = moduleHandle.ResolveMethodHandle((int)(nint)methodToken);
		IntPtr functionPointer = runtimeMethodHandle.GetFunctionPointer();
		return (delegate*<void*>)functionPointer.ToPointer();
	}
}
