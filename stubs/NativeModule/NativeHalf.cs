// Stands in for the native half of the helper library (MSVC C++ runtime, mixed-mode loader, native FFT); nothing in the program calls it, and .NET on Linux would refuse the module's unmanaged methods at type load.
using System;

unsafe partial class NativeModule
{
    static bool gp, gv, gs, gn;
    static int gq, __scrt_native_dllmain_reason;
    static delegate*<void>* hh, hl;
    static ulong hi;
    static __scrt_native_startup_state __scrt_current_native_startup_state;

    static extern void jl(ac* p);
    static extern void jn(y* p);
    static extern void jp(z* p);
    static extern void jr(ad* p);
    static extern void jt(ab* p);
    static extern void jw(aa* p);
    static extern long mh(w* p);
    static extern void oe(FFT.D* p);
    static extern void of(FFT.D* p, bool i, double* a, double* b, double* c, double* d);
    static extern void ok(FFTReal.D* p);
    static extern void ol(FFTReal.D* p, double* a, double* b, double* c);
    static extern void kiss_fft_stride(kiss_fft_state* s, kiss_fft_cpx* a, kiss_fft_cpx* b, int n);
    static extern bool qf();
    static extern bool qg();
    static extern void qj();
    static extern void qx(LanguageSupport* p);
    static extern void ra();
    static extern void rp(object o);
    static extern object rq();
    static extern void rr();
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
struct kiss_fft_cpx { }
struct aa { }
struct ab { }
struct ac { }
struct ad { }
struct af { }
struct ag { }
struct ah { }
struct bf { }
struct bh { }
struct bk { }
struct bl { }
struct bw { }
struct o { }
struct q { }
struct w { }
struct y { }
struct z { }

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

namespace d { }

namespace std
{
    struct ios_base { }
}
