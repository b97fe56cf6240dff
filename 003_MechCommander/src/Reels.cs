using Demech2;
using MWImporter;

/// <summary>The animation reels of the loaded animation files.</summary>
public static class Reels {
  public const int AnimTable = 2;

  private struct AnimFile { public int Id, Base; }
  private static int s_animFileCount;
  /// <summary>
  /// Sized by StatesMax, so at most 60 animation files are tracked.
  /// </summary>
  private static readonly AnimFile[] s_animFiles = new AnimFile[StatesMax];

  public const int StatesMax = 60;

  public static int MaxAnimNumber;

  /// <summary>The reel base of the animation file loaded or found last.</summary>
  public static int AnimBase { get; private set; }

  /// <summary>1 a new file went in, 0 it couldn't, -1 it was in already.</summary>
  public static int LoadAnimFile(MWImporter.PrjFile prj, BwdResourceRef p_ref) {
    int answer = 0;
    int id = p_ref.Id;
    int i = 0;
    while (i < s_animFileCount && s_animFiles[i].Id != id) ++i;
    if (i < s_animFileCount) { AnimBase = s_animFiles[i].Base; answer = -1; }
    else if (s_animFileCount < StatesMax) {
      // A new file's reels are numbered from one past the highest reel so far. While MaxAnimNumber
      // is 0, the current AnimBase is reused.
      if (MaxAnimNumber > 0) AnimBase = MaxAnimNumber + 1;   // continue past the top reel
      answer = LoadReels(prj, p_ref) ? 1 : 0;
      // The file is recorded even when LoadReels fails, so a retry returns -1 instead of loading
      // again.
      s_animFiles[s_animFileCount].Base = AnimBase;
      s_animFiles[s_animFileCount++].Id = id;
    }
    return answer;
  }

  private static bool LoadReels(MWImporter.PrjFile prj, BwdResourceRef p_ref) {
    int[] reels = new int[32];
    byte[] data = PrjCache.Resource(prj, "ANIM", p_ref.Resolve(prj, AnimTable));
    if (data == null) { UnityEngine.Debug.LogError($"Reels: couldn't load ID={p_ref.Name} Type=ANIM"); return false; }
    // Layout: reel count, frames per reel, then for each reel its number, kind and frames * 4
    // bytes of amounts. One events block follows all of them.
    int count = System.BitConverter.ToInt32(data, 0);
    int frames = System.BitConverter.ToInt32(data, 4);
    int at = 8;
    int baseNo = AnimBase;
    for (int i = 0; i < count; ++i) {
      int reelNo = System.BitConverter.ToInt32(data, at); at += 4;
      int kind = System.BitConverter.ToInt32(data, at); at += 4;
      // File-local reel numbers 0-31 are shifted by the base, so with base 40, reel 3 becomes 43.
      // An early return leaves the reels already set in All.
      if (reelNo >= 32) return false;
      reelNo += baseNo;
      if (reelNo >= ReelsMax) return false;
      All[reelNo] = new Reel { Data = data, AmountsAt = at, Kind = kind, FrameCount = frames,
        ByName = p_ref.Id == -1 ? 1 : 0 };
      at += frames * 4;
      reels[i] = reelNo;
    }
    // Every reel of the file points at the same events block after the last amounts.
    for (int i = 0; i < count; ++i) All[reels[i]].EventsAt = at;
    return true;
  }

  public static void Reset() {
    System.Array.Clear(All, 0, All.Length);
    s_animFileCount = 0; AnimBase = 0; MaxAnimNumber = 0;
  }

  public const int ReelsMax = 1920;
  /// <summary>One entry per reel: its amounts' offset and the offset of its events block.</summary>
  public static readonly Reel[] All = new Reel[1920];
}
