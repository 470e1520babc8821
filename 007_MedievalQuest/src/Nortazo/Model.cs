/*
 * Data model for a road-travel game: places with compass exits, chance road events, per-player
 * positions, chat lines and news, plus a static rule for daily turn limits. WorldState gathers the
 * shared lists of travelers, chat and news with the world's turns-per-day setting. Place.Exit
 * turns a direction letter into one of a place's four exit ids. RoadClock checks, clamps and
 * formats daily turn counts.
 */
using System;
using System.Collections.Generic;

namespace Nortazo
{
    // One road-place.
    public sealed class Place
    {
        public string Id { get; set; } = "";          // "24,29"
        public string Name { get; set; } = "";
        public string Kind { get; set; } = "wild";
        public string Realm { get; set; } = "";
        public string Biome { get; set; } = "road";
        public string Flavor { get; set; } = "";
        public string Temple { get; set; } = "";
        public bool Market { get; set; }
        public string Landmark { get; set; } = "";
        public bool Inn { get; set; }
        public bool Chapel { get; set; }
        public bool Potions { get; set; }
        /// <summary>
        /// Neighbour ids for each compass direction, returned by Exit.
        /// </summary>
        public string N { get; set; } = "";
        public string E { get; set; } = "";
        public string S { get; set; } = "";
        public string W { get; set; } = "";

        // The place's own exit id for a compass direction: "" for an unknown direction.
        public string Exit(string dir)
        {
            // Null becomes "" and case is folded, so "N" and "n" both return N, while "north" or
            // null fall to the default.
            switch ((dir ?? "").ToLowerInvariant())
            {
                case "n": return N;
                case "e": return E;
                case "s": return S;
                case "w": return W;
                default:  return "";
            }
        }
    }

    // A chance thing that happens on a walk.
    public sealed class RoadEvent
    {
        public string Kind { get; set; } = "flavor";
        public string Biome { get; set; } = "any";
        public string Stat { get; set; } = "Perception";
        public string Title { get; set; } = "";
        public string Text { get; set; } = "";
        public string Foe { get; set; } = "";
    }

    // Where a player is on the road.
    public sealed class Traveler
    {
        public int CharacterId { get; set; }
        /// <summary>
        /// Default starting room id, written in the same "x,y" form as Place.Id.
        /// </summary>
        public string RoomId { get; set; } = "86,26";
        /// <summary>
        /// Read from the clock when the object is built, so a default-built traveler's arrival time
        /// is its creation time.
        /// </summary>
        public System.DateTime ArrivedUtc { get; set; } = DateTime.UtcNow;
        public int Turns { get; set; }
        public bool StallOpen { get; set; }
        public string StallName { get; set; } = "";
        public List<string> Visited { get; set; } = new List<string>();
        public string LastEvent { get; set; } = "";
        /// <summary>
        /// DateTime.MinValue is earlier than any real date, so a new traveler compares as never
        /// reset.
        /// </summary>
        public DateTime LastResetDate { get; set; } = DateTime.MinValue;
    }

    public sealed class ChatLine
    {
        public string From { get; set; } = "";
        public string Text { get; set; } = "";
        public DateTime When { get; set; } = DateTime.UtcNow;
        public string RoomId { get; set; } = "";
    }

    public sealed class NewsItem
    {
        public DateTime When { get; set; } = DateTime.UtcNow;
        public string Text { get; set; } = "";
    }

    // The shared, living world of the road.
    public sealed class WorldState
    {
        public bool TurnsChosen { get; set; }
        /// <summary>
        /// Same number as RoadClock.DefaultTurns, but kept as a separate literal.
        /// </summary>
        public int TurnsPerDay { get; set; } = 25;
        public List<Traveler> Travelers { get; set; } = new List<Traveler>();
        public List<ChatLine> Chat { get; set; } = new List<ChatLine>();
        public List<NewsItem> News { get; set; } = new List<NewsItem>();
    }

    // The daily turn rule: 25, 50, 75, 100 or 0 (unlimited); any other number falls back to the default.
    public static class RoadClock
    {
        public const int DefaultTurns = 25;

        public static readonly int[] Choices = { 25, 50, 75, 100, 0 };
        /// <summary>
        /// Accepts exactly the five values listed in Choices.
        /// </summary>
        public static bool Allowed(int n) => n == 0 || n == 25 || n == 50 || n == 75 || n == 100;
        /// <summary>
        /// Example: Clamp(30) returns 25, while Clamp(0) and Clamp(75) return their input.
        /// </summary>
        public static int Clamp(int n) => Allowed(n) ? n : DefaultTurns;
        /// <summary>
        /// Any count of zero or below reads as unlimited, including negatives that Clamp would
        /// replace with 25.
        /// </summary>
        public static bool Unlimited(int n) => n <= 0;
        public static string Label(int n) => Unlimited(n) ? "unlimited" : n.ToString();
        /// <summary>
        /// Example: Hud(7, 25) gives "7/25", and with perDay 0 the left count is ignored.
        /// </summary>
        public static string Hud(int left, int perDay)
            => Unlimited(perDay) ? "unlimited" : left + "/" + perDay;
    }
}
