// Stand-in for the Win32 types that the extension's editor callbacks take (windows.h). They are
// only handled through pointers; tagRECT keeps the layout that GetObjectRect writes into.
public struct HMENU__ { }
public struct HINSTANCE__ { }
public struct tagRECT { public int left, top, right, bottom; }
public struct tagLOGFONTA { }
public struct _EXCEPTION_POINTERS { }
