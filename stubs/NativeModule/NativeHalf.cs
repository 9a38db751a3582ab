// Stands in for the native half of the helper library (MSVC C++ runtime, mixed-mode loader, native FFT); nothing in the program calls it, and .NET on Linux would refuse the module's unmanaged methods at type load.
using System;

unsafe partial class NativeModule
{
    static bool _perProcessInitialized, _nativeInitialized, _nativeStartedByModule, _initializationFlag;
    static int _domainCount, __scrt_native_dllmain_reason;
    static delegate*<void>* __onexitbegin_m, __onexitend_m;
    static ulong __exit_list_size;
    static __scrt_native_startup_state __scrt_current_native_startup_state;

    static extern void DestroyIosBase(ac* p);
    static extern void DestroyLocale(locale* p);
    static extern void DestroyFacet(facet* p);
    static extern void DestroyLocaleId(locale_id* p);
    static extern void DestroyCodecvtBase(ab* p);
    static extern void DestroyFilePosition(fpos* p);
    static extern long GetTicks(w* p);
    static extern void DestroyFftImpl(FFT.D* p);
    static extern void RunFftImpl(FFT.D* p, bool i, double* a, double* b, double* c, double* d);
    static extern void DestroyFftRealImpl(FFTReal.D* p);
    static extern void RunFftRealImpl(FFTReal.D* p, double* a, double* b, double* c);
    static extern void kiss_fft_stride(kiss_fft_state* s, kiss_fft_cpx* a, kiss_fft_cpx* b, int n);
    static extern bool HasPerProcess();
    static extern bool HasNative();
    static extern void InitializeDefaultDomainCore();
    static extern void InitializeLanguageSupportCore(LanguageSupport* p);
    static extern void UninitializeDefaultDomain();
    static extern void SetLockObject(object o);
    static extern object GetLockObject();
    static extern void DisposeLockObject();
    static extern void _app_exit_callback();
    static extern void _exit_callback();
}

enum Progress { }
enum __scrt_native_startup_state { }
struct _s__ThrowInfo { }
struct __std_exception_data { }
struct _iobuf { }
struct _EXCEPTION_POINTERS { }
struct LanguageSupport { }
struct kiss_fft_state { }
/// <summary>
/// kiss_fft_cpx is empty here, unlike KISS FFT's type, which holds a real and an imaginary part.
/// </summary>
struct kiss_fft_cpx { }
struct fpos { }
struct ab { }
struct ac { }
struct locale_id { }
struct bf { }
struct bh { }
struct bk { }
struct bl { }
struct gcroot { }
struct o { }
struct q { }
struct w { }
struct locale { }
struct facet { }

struct FFT
{
    internal struct D { }
}

struct FFTReal
{
    internal struct D { }
}

class ThisModule { }

class ModuleLoadException : Exception
{
    internal ModuleLoadException(string m, Exception e = null) : base(m, e) { }
}

class ModuleLoadExceptionHandlerException : ModuleLoadException
{
    internal ModuleLoadExceptionHandlerException(string m, Exception e, Exception n) : base(m, e) { }
}

class ModuleUninitializer
{
    internal static ModuleUninitializer _ModuleUninitializer;

    internal extern void AddHandler(EventHandler h);
}

namespace std
{
    struct ios_base { }
    struct ios { }
    struct ostream { }
    struct streambuf { }
}
