/*
 * Holds the whole run's state, which is serializable: night, barricades, supplies, light, power,
 * flags, guests and three character fates. Clone makes a deep copy through a JsonUtility round
 * trip. The flags and used lists act as string sets, because Set and Use skip duplicates. AddGuest
 * and RemoveGuest keep the guest list and the fate fields in step. Static helpers map a night
 * number to the text shown between nights.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Waterline
{
    public enum Phase { Day, Dusk, Night, Epilogue }
    public enum Fate { Unknown, Safe, Dead, Shelter, Guest, Alive, Helped, Refused, Expelled, Gone, Drowned }

    [Serializable]
    public class Guest
    {
        public string id;   // Edith / Walt / Dez
        public int stage;   // below 3 still counts as human
        public int arrived; // night they came
    }

    [Serializable]
    public class GameState
    {
        public int night = 1;
        public int planks = 0;
        public int door = 0;
        public int window = 0;
        public const int DoorMax = 6;
        public const int WindowMax = 4;
        public int supplies = 3;     // food & water for the people inside
        public int batteries = 1;    // spare flashlight cells
        public float charge = 1;     // current cell, drains with use
        /// <summary>Seconds one cell lasts.</summary>
        public const float BatterySeconds = 95;
        public bool power = true;    // generator status
        public bool windowBroken = false;
        public int actionsLeft = 3;
        public bool towerFallen = false;
        public bool bridgeDown = false;
        public List<string> used = new List<string>(); // ids already used
        /// <summary>
        /// There is light while any charge above .001 remains or a spare cell exists.
        /// </summary>
        public bool HasLight => charge > .001f || batteries > 0;
        public bool FlashlightUnlocked => Has("flashlightUnlocked") || Has("window1") || night > 1;
        /// <summary>
        /// Charge is clamped to 0 to 1 and rounded up, so a charge of .001 still shows 1%.
        /// </summary>
        public int ChargePercent => Mathf.CeilToInt(Mathf.Clamp01(charge) * 100);
        public List<string> flags = new List<string>();
        public List<Guest> guests = new List<Guest>();
        // character fates: Unknown / Safe / Dead / Shelter / Guest
        public Fate edith = Fate.Unknown, walt = Fate.Unknown, dez = Fate.Unknown;
        public bool marenDeal = false;
        public bool promisedAva = false;
        public int theoTaint = 0;
        public int deaths = 0;
        public string morningNote = "";   // line shown between nights
        public bool flashUsedTonight = false;

        /// <summary>
        /// The JSON round trip copies every serialized field, including the lists and Guest
        /// objects, so the clone shares no lists with the original.
        /// </summary>
        public GameState Clone() => JsonUtility.FromJson<GameState>(JsonUtility.ToJson(this));
        public bool Has(string f) => flags.Contains(f);
        public void Set(string f) { if (!flags.Contains(f)) flags.Add(f); }
        public bool IsUsed(string id) => used.Contains(id);
        public void Use(string id) { if (!used.Contains(id)) used.Add(id); }
        public Guest GetGuest(string id) => guests.Find(g => g.id == id);
        public bool IsGuest(string id) => GetGuest(id) != null;
        public int HumanGuests() { int n = 0; foreach (var g in guests) if (g.stage < 3) n++; return n; }
        /// <summary>
        /// Only the ids Edith, Walt and Dez map to a field. Any other id reads as Unknown, and
        /// SetFate ignores it.
        /// </summary>
        public Fate FateOf(string id) => id == "Edith" ? edith : id == "Walt" ? walt : id == "Dez" ? dez : Fate.Unknown;
        public void SetFate(string id, Fate f) { if (id == "Edith") edith = f; else if (id == "Walt") walt = f; else if (id == "Dez") dez = f; }
        /// <summary>
        /// Does nothing if the id is already a guest, so a repeat call keeps the first stage and
        /// arrival night. It records the current night and sets the fate to Guest.
        /// </summary>
        public void AddGuest(string id, int stage) { if (IsGuest(id)) return; guests.Add(new Guest { id = id, stage = stage, arrived = night }); SetFate(id, Fate.Guest); }
        /// <summary>
        /// Sets the fate even when the id was never a guest.
        /// </summary>
        public void RemoveGuest(string id, Fate f) { guests.RemoveAll(g => g.id == id); SetFate(id, f); }

        // Time-skip labels shown between nights.
        public static string RainLabel(int n) => n == 1 ? "1 HOUR" : n == 2 ? "1 DAY" : n == 3 ? "1 WEEK" : n == 4 ? "1 MONTH" : n == 5 ? "3 MONTHS" : n == 6 ? "6 MONTHS" : "6 MONTHS, 1 DAY";
        /// <summary>
        /// Night 1, night 8 and any night outside 2 to 7 give an empty label.
        /// </summary>
        public static string JumpLabel(int n) => n == 2 ? "+1 DAY" : n == 3 ? "+6 DAYS" : n == 4 ? "+3 WEEKS" : n == 5 ? "+2 MONTHS" : n == 6 ? "+3 MONTHS" : n == 7 ? "+1 DAY" : n == 8 ? "" : "";
        /// <summary>
        /// Nights 1 to 7 index the array at n - 1. Any other night returns "THE RESCUE".
        /// </summary>
        public static string NightTitle(int n) => n >= 1 && n <= 7 ? new[] { "STORM DRAINS", "THE BRIDGE", "KAYAKS", "THE DAM", "TOWERS", "WATERSPOUTS", "THE LAST FLOOR" }[n - 1] : "THE RESCUE";
    }
}
