// Stand-in for the Wwise sound engine (AkSoundEngine, AkGameObj): a bank of known event names; a known
// event "plays" (gets a playing id, recorded until stopped), an unknown one gets 0. Plus RoR2.Util's sound helper.
using System.Collections.Generic;
using UnityEngine;

public static partial class AkSoundEngine
{
    private static readonly string[] stockEvents =
    {
        "Play_mage_m1_shoot", "Play_mage_m2_charge", "Play_mage_shift_start", "Play_mage_shift_stop"
    };
    /// <summary>Event names the engine knows (tests may edit it; Reset restores it).</summary>
    public static readonly HashSet<string> Bank = new HashSet<string>(stockEvents);
    /// <summary>Playing id to event name, for events posted and not stopped yet.</summary>
    public static readonly Dictionary<uint, string> Playing = new Dictionary<uint, string>();
    /// <summary>Every event name accepted since the last Reset, in order.</summary>
    public static readonly List<string> Posted = new List<string>();
    private static uint nextId = 1;
    /// <summary>A new non-zero playing id for a known event; 0 for any other.</summary>
    public static uint PostEvent(string in_pszEventName, GameObject in_gameObjectID)
    {
        if (in_pszEventName == null || !Bank.Contains(in_pszEventName)) return 0;
        uint id = nextId++;
        Playing[id] = in_pszEventName;
        Posted.Add(in_pszEventName);
        return id;
    }
    public static void StopPlayingID(uint in_playingID, int in_uTransitionDuration = 0)
    {
        Playing.Remove(in_playingID);
    }
    public static void Reset()
    {
        Bank.Clear();
        Bank.UnionWith(stockEvents);
        Playing.Clear();
        Posted.Clear();
        nextId = 1;
    }
}

/// <summary>Marks a GameObject as a Wwise emitter.</summary>
public partial class AkGameObj : MonoBehaviour
{
}

namespace RoR2
{
    public static partial class Util
    {
        /// <summary>Posts the sound event on the object (attack speed does not change it here); returns the playing id.</summary>
        public static uint PlayAttackSpeedSound(string soundString, GameObject gameObject, float attackSpeedStat) =>
            AkSoundEngine.PostEvent(soundString, gameObject);
    }
}
