// Stand-in for the Multimedia Fusion 2 SDK's structures. MMF2 (the host program) is not
// rebuilt here: the extension only ever handles these through pointers it is given, so each is
// declared empty. The run data (tagRDATA) is a block of GetRunObjectDataSize bytes that the host
// allocates; the extension reads and writes it at fixed offsets.
public struct mv { }
public struct tagEDATA_V1 { }
public struct tagRDATA { }
public struct LO { }
public struct OI { }
public struct tagCOB { }
public struct RunHeader { }
public struct CRunApp { }
public struct cSurface { }
public struct eventInformations2 { }
public struct paramExt { }
