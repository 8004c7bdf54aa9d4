// The extension's handle holders: the 4-byte objects kept in the run data that hold a GC handle
// to the world (Wrap), to the path search thread (ThreadWrap) and to the setup dialog (SetupWrap),
// and the views (PfoRoot, ThreadRoot, SetupFormRoot) through which the handle helpers read them.
using System.Runtime.InteropServices;
using System.Threading;
using PathFinding;

internal struct Wrap { internal int mHandle; }
internal struct ThreadWrap { internal int mHandle; }
internal struct SetupWrap { internal int mHandle; }
internal struct PfoRoot { internal int mHandle; }
internal struct ThreadRoot { internal int mHandle; }
internal struct SetupFormRoot { internal int mHandle; }

internal unsafe partial class Module1
{
    /// <summary>
    /// The DLL's own instance handle, where its resources are.
    /// </summary>
    internal static HINSTANCE__* hInstLib
    {
        get { return (HINSTANCE__*)Marshal.GetHINSTANCE(typeof(Module1).Module); }
    }

    internal static unsafe Wrap* ConstructWrap(Wrap* @this)
    {
        // The handle is allocated before its target is set, so the world object is never held
        // without a handle.
        AllocatePfoHandle((PfoRoot*)@this);
        SetPfoHandleTarget((PfoRoot*)@this, new PFO());
        return @this;
    }

    /// <summary>
    /// Action: finds the path of the unit param1 in a thread of its own
    /// (see the condition UnitSeparateThreadPathFindDone).
    /// </summary>
    /// <param name="rdPtr">Pointer to the object.</param>
    /// <param name="param1">Key of the unit.</param>
    internal static unsafe short UnitFindPathInSeparateThread(tagRDATA* rdPtr, int param1, int param2)
    {
        // Offset 368 holds the thread holder and offset 360 holds the world. An earlier thread's
        // holder is deleted first, so only the newest thread stays reachable.
        ThreadWrap* lThreadWrap = (ThreadWrap*)(*(nint*)((nint)rdPtr + 368L));
        if (lThreadWrap != null)
        {
            DeleteThreadWrap(lThreadWrap, 1U);
        }
        // The key is cast to ushort, so 65536 looks up unit 0.
        Unit lUnit = (Unit)GetPfo((PfoRoot*)(*(nint*)((nint)rdPtr + 360L))).Units[(ushort)param1];
        Thread lThread = new Thread(() => lUnit.FindPath(null));
        lThreadWrap = (ThreadWrap*)(@new(4U));
        SetThreadHandleTarget(AllocateThreadHandle((ThreadRoot*)lThreadWrap), lThread);
        *(nint*)((nint)rdPtr + 368L) = (nint)lThreadWrap;
        // The holder is stored at offset 368 before the thread starts.
        lThread.Start();
        return 0;
    }
}
