/*
 * Holds one character's name and four sections of armory data: profile, equipment, skills and
 * cards, each stamped with a 갱신시간. Every section stays null until library code builds it through
 * the internal constructors. Equipment and Skills are then extended in place by the Append
 * methods, so each section has to exist before its additions arrive.
 */
using Newtonsoft.Json.Linq;
using System;

namespace ArkCommunicator
{
    public class Character
    {
        public string Name { get; private set; }
        /// <summary>The name escaped as one URL path segment, for the request path and the cache folder.</summary>
        public string NameUrl => Uri.EscapeDataString(Name);
        /// <summary>
        /// Null until the profile is loaded; the other three sections follow the same rule.
        /// </summary>
        public Profiles Profile { get; internal set; } = null;
        public Equipments Equipment { get; internal set; } = null;
        public Skills Skill { get; internal set; } = null;
        public Cards Card { get; internal set; } = null;

        public Character(string name)
        {
            Name = name;
        }

        public class Profiles
        {
            /// <summary>
            /// Nullable in type, but the constructor always assigns it a value.
            /// </summary>
            public DateTime? 갱신시간 { get; private set; }
            public JObject Data { get; private set; }
            internal Profiles(DateTime 갱신시간, JObject obj)
            {
                this.갱신시간 = 갱신시간;
                Data = obj;
            }
        }

        public class Equipments
        {
            public DateTime? 갱신시간 { get; private set; }
            public JArray Items { get; private set; }
            internal Equipments(DateTime 갱신시간, JArray arr)
            {
                this.갱신시간 = 갱신시간;
                Items = arr;
            }

            /// <summary>
            /// Adds to the existing Items array, so avatars follow the equipment entries, for
            /// example "무기" then "아바타". A second call adds them again.
            /// </summary>
            internal void AppendAvatars(JArray avatars)
            {
                foreach (var avatar in avatars) Items.Add(avatar);
            }
        }

        public class Skills
        {
            public DateTime? 갱신시간 { get; private set; }
            public JArray Items { get; private set; }
            /// <summary>
            /// GemEffects and Gems stay null until their Append methods run.
            /// </summary>
            public JArray GemEffects { get; private set; }
            public JArray Gems { get; private set; }
            internal Skills(DateTime 갱신시간, JArray arr)
            {
                this.갱신시간 = 갱신시간;
                Items = arr;
            }

            /// <summary>
            /// Replaces any earlier array rather than merging into it, as AppendGem does too.
            /// </summary>
            internal void AppendGemEffects(JArray effects) => GemEffects = effects;
            internal void AppendGem(JArray gems) => Gems = gems;
        }

        public class Cards
        {
            public DateTime? 갱신시간 { get; private set; }
            public JObject Data { get; private set; }
            internal Cards(DateTime 갱신시간, JObject obj)
            {
                this.갱신시간 = 갱신시간;
                Data = obj;
            }
        }
    }
}
