/*
 * Plays spell sounds through the game's own Wwise events instead of bundled clips. Event resolves
 * an id to an event name by reflecting on a string field of one of the game's Mage skill-state
 * types, caches successes, and falls back to the "Blast" event when a field is empty. Play starts
 * the event on a temporary object carrying a NativeSpellVoice. Destroying that object stops the
 * playing id, so the Destroy delay sets how long a one-shot lasts. Each id logs at most one
 * warning.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using RoR2;

namespace WarlockMod
{
    internal static class NativeSpellAudio
    {
        /// <summary>
        /// Only successful resolutions are stored, so a failed id is resolved again on every call.
        /// </summary>
        private static readonly Dictionary<string, string> events = new Dictionary<string, string>();
        private static readonly HashSet<string> warnings = new HashSet<string>();

        private static string Event(string id)
        {
            if (events.TryGetValue(id, out string resolved)) return resolved;
            string stateName;
            string fieldName;
            // Any other id, including unknown ones, uses the charge sound of the Novabomb state.
            switch (id)
            {
                case "Blast":
                    stateName = "EntityStates.Mage.Weapon.FireFireBolt";
                    fieldName = "attackSoundString";
                    break;
                case "MistOut":
                    stateName = "EntityStates.Mage.FlyUpState";
                    fieldName = "beginSoundString";
                    break;
                case "MistIn":
                    stateName = "EntityStates.Mage.FlyUpState";
                    fieldName = "endSoundString";
                    break;
                default:
                    stateName = "EntityStates.Mage.Weapon.ChargeNovabomb";
                    fieldName = "chargeSoundString";
                    break;
            }
            System.Type type = typeof(CharacterBody).Assembly.GetType(stateName);
            if (type == null)
            {
                Warn(id, "source state missing: " + stateName);
                return null;
            }
            // A fresh state instance lets instance fields be read with the values the game gives
            // them; static fields are read with a null target instead.
            EntityStates.EntityState state = EntityStateCatalog.InstantiateState(type);
            FieldInfo field = type.GetField(fieldName,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance |
                BindingFlags.Static | BindingFlags.FlattenHierarchy);
            // A missing field leaves resolved null, which takes the fallback path below.
            resolved = field?.GetValue(field.IsStatic ? null : state) as string;
            if (string.IsNullOrEmpty(resolved))
            {
                Warn(id, "configured event missing: " + stateName + "." + fieldName);
                // Other ids fall back to Blast's event; Blast itself returns null, so the
                // recursion is at most one level deep.
                return id == "Blast" ? null : Event("Blast");
            }
            events[id] = resolved;
            UnityEngine.Debug.Log("WARLOCK NATIVE AUDIO EVENT: " + id + " -> " + resolved);
            return resolved;
        }

        internal static void Play(
            string id, Vector3 position, GameObject owner = null, bool loop = false,
            GameObject lifetimeParent = null)
        {
            if (Plugin.SoundVolume.Value <= 0f) return;
            try
            {
                string wwiseEvent = Event(id);
                if (string.IsNullOrEmpty(wwiseEvent)) return;

                var lifetime = new GameObject("WarlockWwiseLifetime" + id);
                // Looped sounds are parented so they move with and die with the parent; everything
                // else is placed at the position.
                if (loop && lifetimeParent)
                    lifetime.transform.SetParent(lifetimeParent.transform, false);
                else
                    lifetime.transform.position = position;
                GameObject soundOwner = owner;
                // Without an owner, the lifetime object becomes the emitter and needs an AkGameObj
                // for Wwise to play on it.
                if (!soundOwner)
                {
                    soundOwner = lifetime;
                    soundOwner.AddComponent<AkGameObj>();
                }
                // A returned id of 0 means Wwise did not start the event.
                uint playingId = Util.PlayAttackSpeedSound(wwiseEvent, soundOwner, id == "Blast" ? 0.7f : 0.85f);
                if (playingId == 0 && id != "Blast")
                {
                    Warn(id, "Wwise rejected event " + wwiseEvent + "; trying the loaded Mage primary event.");
                    string fallback = Event("Blast");
                    if (!string.IsNullOrEmpty(fallback))
                    {
                        playingId = Util.PlayAttackSpeedSound(fallback, soundOwner, 0.65f);
                        // On success the fallback replaces this id's cached event, so later calls
                        // skip the rejected one.
                        if (playingId != 0) events[id] = fallback;
                    }
                }
                if (playingId == 0)
                {
                    Warn(id, "Wwise rejected all available events.");
                    UnityEngine.Object.Destroy(lifetime);
                    return;
                }
                // The voice stops this playing id when the lifetime object is destroyed, even if
                // the sound was emitted from the owner.
                lifetime.AddComponent<NativeSpellVoice>().playingId = playingId;
                // One-shots are cut off after a fixed time per id: 0.65 s for Hex, 1.5 s for
                // HadarCast and 0.8 s otherwise.
                if (!loop)
                    UnityEngine.Object.Destroy(lifetime,
                        id == "Hex" ? 0.65f : id == "HadarCast" ? 1.5f : 0.8f);
            }
            catch (System.Exception error)
            {
                Warn(id, error.ToString());
            }
        }

        private static void Warn(string id, string message)
        {
            // HashSet.Add returns false for an id already seen, so later failures of that id are
            // silent even with different messages.
            if (warnings.Add(id))
                UnityEngine.Debug.LogWarning("WARLOCK NATIVE AUDIO FAILED " + id + ": " + message);
        }
    }

    public sealed class NativeSpellVoice : MonoBehaviour
    {
        internal uint playingId;

        private void OnDestroy()
        {
            // Stops the sound with a 100 ms fade when this object is destroyed; 0 means nothing
            // was started.
            if (playingId != 0)
                AkSoundEngine.StopPlayingID(playingId, 100);
        }
    }
}
