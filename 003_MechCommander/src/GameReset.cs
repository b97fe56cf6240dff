using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Audio = Demech2.Audio;
using SoundConfig = Demech2.Audio;

/// <summary>
/// Makes the next play start from a clean slate.
///
/// One process can load game after game through Demech2.Host, with one static world underneath
/// all of them. So every type that declares a <c>ResetStatics</c> marked to run on load has it
/// called again here, across this assembly, Demech2 and the file system's assembly.
///
/// The exceptions are the preferences machinery and the devices that have to outlive a game.
/// </summary>
public static class GameReset
{
  /// <summary>Types whose statics describe the player or the machine, not a game.</summary>
  private static readonly HashSet<string> Kept = new HashSet<string>
  {
    nameof(GameFiles),
    nameof(AudioConfig),
    nameof(GraphicsConfig),
    nameof(SoundConfig),
    nameof(Audio),
    nameof(Demech2.SystemSettings),
    nameof(EnhancedView),
    nameof(DisplayBrightness),
    nameof(InputDevices),
    nameof(Mods),
    nameof(ShellKeyboard),
    nameof(NetMatch),
    nameof(MeshDump),
    nameof(TextureDump),
  };

  /// <summary>
  /// Puts every game down and lets go of which game was up.
  /// </summary>
  public static void ForgetGame()
  {
    // Forgotten before the resets run, so any reset that reads the edition sees none selected.
    GameFiles.ForgetEdition();

    foreach (var l_type in AllTypes())
    {
      // Preferences and devices outlive a game.
      if (Kept.Contains(l_type.Name))
        continue;

      // DeclaredOnly with no parameters: a base class's ResetStatics is not picked up through a
      // derived type, and overloads taking arguments are ignored.
      var l_method = l_type.GetMethod("ResetStatics", BindingFlags.Static | BindingFlags.Public |
                                      BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                                      null, Type.EmptyTypes, null);
      if (l_method == null)
        continue;
      // Only methods that also run on load qualify, so a reset called here matches what a fresh
      // start does.
      if (l_method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() == null)
        continue;

      try
      {
        // Invoke wraps a thrown exception in TargetInvocationException, hence the InnerException
        // in the log below.
        l_method.Invoke(null, null);
      }
      catch (Exception l_exception)
      {
        // One failing reset is logged and the loop goes on, so the remaining types are still
        // reset.
        Debug.LogError($"GameReset: {l_type.Name}: {l_exception.InnerException ?? l_exception}");
      }
    }
  }

  /// <summary>
  /// Types can be yielded more than once if two of these references share an assembly; resetting
  /// twice is repeated work only.
  /// </summary>
  private static IEnumerable<Type> AllTypes()
  {
    foreach (var l_type in typeof(GameReset).Assembly.GetTypes())
      yield return l_type;
    foreach (var l_type in typeof(Demech2.Host).Assembly.GetTypes())
      yield return l_type;
    foreach (var l_type in typeof(GameFs).Assembly.GetTypes())
      yield return l_type;
  }
}
