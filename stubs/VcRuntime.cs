// Stand-in for the Visual C++ mixed-mode runtime (msvcmrt) that the C++/CLI build linked in.
// Module1's start-up and exit code was turned back into C# with it; nothing in a C# build runs
// that code, so these are plain declarations that let it compile.
using System;

namespace CrtImplementationDetails
{
    internal static class Progress
    {
        internal enum State { None, Started, Completed }
    }
    internal struct LanguageSupport { }
    internal sealed class ThisModule { }
}

internal struct Pointer { }
internal struct AtExitStruct { }
internal enum __enative_startup_state { __uninitialized, __initializing, __initialized }

internal unsafe partial class Module1
{
    internal static uint __native_dllmain_reason = uint.MaxValue;
    internal static uint __native_vcclrit_reason = uint.MaxValue;
    internal static bool __native_main_module_responded;
    internal static bool __native_main_module_sent_dll_main;
    internal static __enative_startup_state __native_startup_state;
    internal static bool isExited;
    internal static int enter_count;
    internal static uint __exit_list_size;
    internal static delegate*<void>* __onexitbegin_m_appdomain;
    internal static delegate*<void>* __onexitend_m_appdomain;

    internal static bool main_module_has_dllmain() { return false; }
    internal static bool main_module_has_initializers() { return false; }
    internal static bool is_initexit_phase_done() { return false; }
    internal static void __native_startup_lock() { }
    internal static void _app_exit_callback() { }
    internal static void _exit_callback() { }
    internal static void leave_critical_section() { }
    internal static void uninitexit_m() { }
    internal static void on_exit_int() { }
    internal static void load_native_lib(CrtImplementationDetails.LanguageSupport* data) { }
    internal static int _atexit_m_appdomain(delegate*<void> func) { return 0; }
}
