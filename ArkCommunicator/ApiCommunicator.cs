/*
 * Fetches character data, auction options and auction search results from a remote JSON web API.
 * The character and auction-options methods cache each raw response as a file under a per-user
 * folder. Each of them builds one relative path for both the request URL and the cache file, and
 * downloads only when forced or when the file is missing. It then parses the file and stores a
 * model on the object passed in. Gems and avatars append to the Skill and Equipment models, so the
 * combat-skills and equipment methods must run first. Every request sends JWT as a bearer token,
 * so JWT must be set before any call.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace ArkCommunicator
{
    public static partial class ApiCommunicator
    {
        /// <summary>
        /// Base address that each API request appends its relative path to; the same relative path
        /// is reused as the cache location under AppDir.
        /// </summary>
        public static string Root { get; set; } = "https://developer-lostark.game.onstove.com/";
        /// <summary>
        /// Prefix that DownloadIcon removes from an icon URL, leaving the part that becomes the
        /// icon's relative local path.
        /// </summary>
        public static string Cdn { get; set; } = "https://cdn-lostark.game.onstove.com/";
        /// <summary>
        /// Sent on every request by MakeUpCommonParams; when unset, the header carries "bearer "
        /// with nothing after it.
        /// </summary>
        public static string JWT { get; set; }

        /// <summary>
        /// Per-user cache root: the roaming application data folder plus the process's friendly
        /// name with ".exe" removed, so a process named "Tool.exe" caches under ".../Tool".
        /// Evaluated once, when the class is first used.
        /// </summary>
        public static string AppDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppDomain.CurrentDomain.FriendlyName.Replace(".exe", ""));

        /// <summary>
        /// Applies the settings every request shares: the HTTP method (GET unless told otherwise),
        /// a 10000 ms (10 second) timeout and the authorization header. It must run before the
        /// request stream or response is obtained, since headers can't change after that.
        /// </summary>
        static void MakeUpCommonParams(HttpWebRequest request, string method = "GET")
        {
            request.Method = method;
            request.Timeout = 10000;
            request.Headers.Add("authorization", "bearer " + JWT);
        }

        /// <summary>
        /// Creates the cache subfolder if needed (a no-op when it exists) and returns the full file
        /// path; the file itself is not created, so callers test File.Exists to tell whether data
        /// is cached.
        /// </summary>
        public static string GetSavePath(string dir, string name)
        {
            Directory.CreateDirectory(Path.Combine(AppDir, dir));
            return Path.Combine(AppDir, dir, name);
        }

        /// <summary>
        /// Maps a CDN URL to a local file, downloading it the first time and reusing it afterwards,
        /// and returns the local path. Example: Cdn + "icons/a.png" becomes AppDir/icons/a.png.
        /// </summary>
        public static string DownloadIcon(string path)
        {
            string localPath = Path.Combine(AppDir, path.Replace(Cdn, ""));
            // The trailing separator is trimmed and then added back once so the prefix test
            // matches whole folder names: with AppDir "C:\Data\App", a path under
            // "C:\Data\AppOther" does not start with "C:\Data\App\" and is refused.
            string baseDir = Path.GetFullPath(AppDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // GetFullPath collapses ".." segments before the test, so a URL remainder such as
            // "../x.png" that would land outside AppDir throws instead of writing there.
            if (!Path.GetFullPath(localPath).StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Icon path is outside the application directory: " + path);
            // A file already on disk is never refreshed; this method has no forceUpdate.
            if (!File.Exists(localPath))
            {
                // The part after Cdn keeps the URL's "/" separators, so everything before the last
                // "/" is the folder to create for the file.
                Directory.CreateDirectory(new string(localPath.Take(localPath.LastIndexOf('/')).ToArray()));
                using (WebClient client = new WebClient()) client.DownloadFile(new Uri(path), localPath);
            }
            return localPath;
        }
    }

    public static partial class ApiCommunicator
    {
        /// <summary>
        /// Loads the character's profile: fetches it when forced or uncached, then builds Profile
        /// from the cached JSON. A failed request throws out of this method; a response other than
        /// OK that does not throw leaves any existing file as it was.
        /// </summary>
        public static void CharacterProfiles(this Character 캐릭터, bool forceUpdate)
        {
            string _dir = $"armories/characters/{캐릭터.NameUrl}/"; 
            string _name = "profiles";
            string _filename = GetSavePath(_dir, _name);
            if (_filename == null) return;

            // Without forceUpdate an existing file is used however old it is; its age shows up
            // only as the time handed to the model.
            if (forceUpdate || !File.Exists(_filename))
            {
                // The URL path and the cache path come from the same _dir and _name, so the cache
                // tree under AppDir mirrors the API's paths.
                var request = WebRequest.Create(Root + _dir + _name) as HttpWebRequest;
                MakeUpCommonParams(request);

                using (var response = request.GetResponse() as HttpWebResponse)
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        using (var dataStream = new StreamReader(response.GetResponseStream()))
                        {
                            File.Delete(_filename);
                            File.WriteAllText(_filename, dataStream.ReadToEnd());
                        }
                    }
                }
            }

            if (File.Exists(_filename))
            {
                // The file's last write time is passed to the model as the time the data was
                // fetched; its creation time can outlive a delete and re-create under one name.
                var _write_time = File.GetLastWriteTime(_filename);
                // The model is built only when the JSON root is an object; a file holding an array
                // or JSON null leaves Profile unchanged.
                if (JsonConvert.DeserializeObject(File.ReadAllText(_filename)) is JObject jobj) 캐릭터.Profile = new Character.Profiles(_write_time, jobj);
            }
        }

        /// <summary>
        /// Same fetch-and-cache steps as CharacterProfiles, but it expects a JSON array and sets
        /// Equipment, which CharacterAvatars later appends to.
        /// </summary>
        public static void CharacterEquipment(this Character 캐릭터, bool forceUpdate)
        {
            string _dir = $"armories/characters/{캐릭터.NameUrl}/";
            string _name = "equipment";
            string _filename = GetSavePath(_dir, _name);

            if (forceUpdate || !File.Exists(_filename))
            {
                var request = WebRequest.Create(Root + _dir + _name) as HttpWebRequest;
                MakeUpCommonParams(request);

                using (var response = request.GetResponse() as HttpWebResponse)
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        using (var dataStream = new StreamReader(response.GetResponseStream()))
                        {
                            File.Delete(_filename);
                            File.WriteAllText(_filename, dataStream.ReadToEnd());
                        }
                    }
                }
            }

            if (File.Exists(_filename))
            {
                var _write_time = File.GetLastWriteTime(_filename);
                if (JsonConvert.DeserializeObject(File.ReadAllText(_filename)) is JArray jobj) 캐릭터.Equipment = new Character.Equipments(_write_time, jobj);
            }
        }

        /// <summary>
        /// Same steps, reading a JSON array into Skill; CharacterGems needs the Skill set here, or
        /// its data is dropped.
        /// </summary>
        public static void CharacterComcbatSkills(this Character 캐릭터, bool forceUpdate)
        {
            string _dir = $"armories/characters/{캐릭터.NameUrl}/";
            string _name = "combat-skills";
            string _filename = GetSavePath(_dir, _name);

            if (forceUpdate || !File.Exists(_filename))
            {
                var request = WebRequest.Create(Root + _dir + _name) as HttpWebRequest;
                MakeUpCommonParams(request);

                using (var response = request.GetResponse() as HttpWebResponse)
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        using (var dataStream = new StreamReader(response.GetResponseStream()))
                        {
                            File.Delete(_filename);
                            File.WriteAllText(_filename, dataStream.ReadToEnd());
                        }
                    }
                }
            }

            if (File.Exists(_filename))
            {
                var _write_time = File.GetLastWriteTime(_filename);
                if (JsonConvert.DeserializeObject(File.ReadAllText(_filename)) is JArray jobj) 캐릭터.Skill = new Character.Skills(_write_time, jobj);
            }
        }

        /// <summary>
        /// Gems build no model of their own: the "Effects" and "Gems" arrays of the cached object
        /// are appended to the existing Skill, so this must run after CharacterComcbatSkills.
        /// </summary>
        public static void CharacterGems(this Character 캐릭터, bool forceUpdate)
        {
            string _dir = $"armories/characters/{캐릭터.NameUrl}/";
            string _name = "gems";
            string _filename = GetSavePath(_dir, _name);

            if (forceUpdate || !File.Exists(_filename))
            {
                var request = WebRequest.Create(Root + _dir + _name) as HttpWebRequest;
                MakeUpCommonParams(request);

                using (var response = request.GetResponse() as HttpWebResponse)
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        using (var dataStream = new StreamReader(response.GetResponseStream()))
                        {
                            File.Delete(_filename);
                            File.WriteAllText(_filename, dataStream.ReadToEnd());
                        }
                    }
                }
            }

            if (File.Exists(_filename))
            {
                // While Skill is null both lines do nothing, yet the file is still fetched and
                // cached, so a later call without forceUpdate can read it.
                if (JsonConvert.DeserializeObject(File.ReadAllText(_filename)) is JObject jobj && 캐릭터.Skill != null) 캐릭터.Skill.AppendGemEffects(jobj["Effects"].Value<JArray>());
                // The file is read and parsed a second time here; effects are appended before the
                // gems themselves.
                if (JsonConvert.DeserializeObject(File.ReadAllText(_filename)) is JObject jobj2 && 캐릭터.Skill != null) 캐릭터.Skill.AppendGem(jobj2["Gems"].Value<JArray>());
            }
        }

        /// <summary>
        /// Same steps, expecting a JSON object and setting Card.
        /// </summary>
        public static void CharacterCards(this Character 캐릭터, bool forceUpdate)
        {
            string _dir = $"armories/characters/{캐릭터.NameUrl}/";
            string _name = "cards";
            string _filename = GetSavePath(_dir, _name);

            if (forceUpdate || !File.Exists(_filename))
            {
                var request = WebRequest.Create(Root + _dir + _name) as HttpWebRequest;
                MakeUpCommonParams(request);

                using (var response = request.GetResponse() as HttpWebResponse)
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        using (var dataStream = new StreamReader(response.GetResponseStream()))
                        {
                            File.Delete(_filename);
                            File.WriteAllText(_filename, dataStream.ReadToEnd());
                        }
                    }
                }
            }

            if (File.Exists(_filename))
            {
                var _write_time = File.GetLastWriteTime(_filename);
                if (JsonConvert.DeserializeObject(File.ReadAllText(_filename)) is JObject jobj) 캐릭터.Card = new Character.Cards(_write_time, jobj);
            }
        }

        /// <summary>
        /// Avatars are appended to Equipment rather than stored separately, so CharacterEquipment
        /// must set Equipment first; otherwise the array is cached but ignored.
        /// </summary>
        public static void CharacterAvatars(this Character 캐릭터, bool forceUpdate)
        {
            string _dir = $"armories/characters/{캐릭터.NameUrl}/";
            string _name = "avatars";
            string _filename = GetSavePath(_dir, _name);

            if (forceUpdate || !File.Exists(_filename))
            {
                var request = WebRequest.Create(Root + _dir + _name) as HttpWebRequest;
                MakeUpCommonParams(request);

                using (var response = request.GetResponse() as HttpWebResponse)
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        using (var dataStream = new StreamReader(response.GetResponseStream()))
                        {
                            File.Delete(_filename);
                            File.WriteAllText(_filename, dataStream.ReadToEnd());
                        }
                    }
                }
            }

            if (File.Exists(_filename))
            {
                if (JsonConvert.DeserializeObject(File.ReadAllText(_filename)) is JArray jobj && 캐릭터.Equipment != null) 캐릭터.Equipment.AppendAvatars(jobj);
            }
        }
    }

    /// <summary>
    /// Holds auction data loaded through ApiCommunicator: Option stays null until Load succeeds,
    /// and the nested SearchOption and SearchDetailOption describe the filter that AuctionSearch
    /// posts.
    /// </summary>
    public class Auction
    {
        public AuctionOption Option { get; internal set; } = null;

        /// <summary>경매장 정보를 서버에서 요청하거나, 이미 받은 정보가 없을 경우 정보를 가져옵니다.</summary>
        public void Load(bool forceUpdate = false)
        {
            // Any failure, whether network, file or parse, is swallowed, so a failed Load leaves
            // Option as it was and callers must check it for null.
            try { ApiCommunicator.AuctionOptions(this, forceUpdate); } catch { }
        }

        /// <summary>
        /// Lookup tables built from the options response, keyed by the numeric option values the
        /// server returns.
        /// </summary>
        public class AuctionOption
        {
            public DateTime? 갱신시간 { get; private set; }
            public Dictionary<int, string> 전투특성 { get; private set; }
            public Dictionary<int, string> 각인효과 { get; private set; }
            /// <summary>
            /// Only "EtcOptions" entries whose "Value" is 2 or 3 are read; their "EtcSubs" fill
            /// 전투특성 and 각인효과 respectively, and any other category is skipped.
            /// </summary>
            internal AuctionOption(DateTime 갱신시간, JObject obj)
            {
                this.갱신시간 = 갱신시간;
                전투특성 = new Dictionary<int, string>();
                각인효과 = new Dictionary<int, string>();

                foreach (var etc in obj["EtcOptions"].Values<JObject>())
                {
                    switch (etc["Value"].Value<int>())
                    {
                        case 2:
                            // Assigning through the indexer means a repeated sub value replaces
                            // the earlier text instead of throwing, as Add would.
                            foreach (var sub in etc["EtcSubs"].Values<JObject>()) 전투특성[sub["Value"].Value<int>()] = sub["Text"].ToString();
                            break;
                        case 3:
                            foreach (var sub in etc["EtcSubs"].Values<JObject>()) 각인효과[sub["Value"].Value<int>()] = sub["Text"].ToString();
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// JsonConvert serializes this class as is into the search request body, so property names
        /// are the JSON keys and renaming one changes what the server receives; under the default
        /// settings, unset nullable fields are sent as JSON null.
        /// </summary>
        public class SearchOption
        {
            /// <summary>경매장 아이템 카테고리코드(무기/방어구 등)</summary>
            public int CategoryCode { get; set; } = 200000;
            /// <summary>
            /// Left at 0 unless set, and 0 is sent as is.
            /// </summary>
            public int ItemLevelMin { get; set; }
            public int ItemLevelMax { get; set; }
            /// <summary>ITEM_QUALITY, ITEM_LEVEL, COMBAT_POWER_INDEX, ITEM_NAME, ITEM_RARITY_INDEX, ITEM_COUNT</summary>
            public string Sort { get; set; } = "ITEM_QUALITY";
            /// <summary>DESC, ASC</summary>
            public string SortCondition { get; set; } = "DESC";
            /// <summary>일반, 고급, 희귀, 영웅, 전설, 유물, 고대</summary>
            public string ItemGrade { get; set; } = "고대";
            public string CharacterClass { get; set; }
            public int? ItemTier { get; set; }
            public string ItemName { get; set; }
            /// <summary>
            /// Defaults to 90; set it to null to send null instead.
            /// </summary>
            public int? ItemGradeQuality { get; set; } = 90;
            /// <summary>
            /// Page index sent with the search; defaults to 0.
            /// </summary>
            public int? PageNo { get; set; } = 0;
            /// <summary>
            /// Both lists start empty rather than null, so an empty JSON array is sent when no
            /// options are added.
            /// </summary>
            public List<SearchDetailOption> SkillOptions { get; set; } = new List<SearchDetailOption>();
            public List<SearchDetailOption> EtcOptions { get; set; } = new List<SearchDetailOption>();
        }

        /// <summary>
        /// One detail filter inside SkillOptions or EtcOptions; every field is nullable and is sent
        /// as null when unset.
        /// </summary>
        public class SearchDetailOption
        {
            public int? FirstOption { get; set; }
            public int? SecondOption { get; set; }
            public int? MinValue { get; set; }
            public int? MaxValue { get; set; }
        }
    }

    public static partial class ApiCommunicator
    {
        /// <summary>
        /// Unlike the character methods, this deletes the cached file before making the request, so
        /// if the request throws no cached copy remains and the next call fetches again.
        /// </summary>
        public static void AuctionOptions(this Auction 경매장, bool forceUpdate)
        {
            string _dir = $"auctions/";
            string _name = "options";
            string _filename = GetSavePath(_dir, _name);

            if (forceUpdate || !File.Exists(_filename))
            {
                File.Delete(_filename);

                var request = WebRequest.Create(Root + _dir + _name) as HttpWebRequest;
                MakeUpCommonParams(request);

                using (var response = request.GetResponse() as HttpWebResponse)
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        using (var dataStream = new StreamReader(response.GetResponseStream()))
                        {
                            File.WriteAllText(_filename, dataStream.ReadToEnd());
                        }
                    }
                }
            }

            if (File.Exists(_filename))
            {
                var _write_time = File.GetLastWriteTime(_filename);
                // The file's last write time becomes 갱신시간.
                if (JsonConvert.DeserializeObject(File.ReadAllText(_filename)) is JObject jobj) 경매장.Option = new Auction.AuctionOption(_write_time, jobj);
            }
        }
    }

    public static partial class ApiCommunicator
    {
        /// <summary>
        /// Posts the filter and returns one dynamic object per listing; the search itself is not
        /// cached. It returns an empty list when the response isn't OK, when its root isn't an
        /// object, or when "Items" can't be read; a failed request throws.
        /// </summary>
        public static List<object> AuctionSearch(Auction.SearchOption 필터)
        {
            List<object> arr = new List<object>();

            string _dir = $"auctions/";
            string _name = "items";

            var request = WebRequest.Create(Root + _dir + _name) as HttpWebRequest;
            MakeUpCommonParams(request, "POST");

            // ContentLength must be the UTF-8 byte count, not the string length: a value such as
            // "고대" is 2 characters but 6 bytes.
            byte[] requestData = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(필터));
            request.ContentType = "application/json";
            request.ContentLength = requestData.Length;
            // Headers and ContentLength must be set before the request stream is opened, and the
            // stream is closed before GetResponse so the body is complete.
            var newStream = request.GetRequestStream();
            newStream.Write(requestData, 0, requestData.Length);
            newStream.Close();

            using (var response = request.GetResponse() as HttpWebResponse)
            {
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    using (var dataStream = new StreamReader(response.GetResponseStream()))
                    {
                        if (JsonConvert.DeserializeObject(dataStream.ReadToEnd()) is JObject jobj)
                        {
                            try
                            {
                                // A listing that fails to parse, or whose icon download fails,
                                // is skipped; the listings after it are still read.
                                foreach (var item in jobj["Items"].Values<JObject>())
                                {
                                    try
                                    {
                                        dynamic item_data = new System.Dynamic.ExpandoObject();
                                        item_data.Name = item["Name"];
                                        // Each listing's icon is downloaded synchronously through
                                        // DownloadIcon during parsing, so a page of many uncached
                                        // icons means many downloads; Icon holds the local path.
                                        item_data.Icon = ApiCommunicator.DownloadIcon(item["Icon"].ToString());
                                        item_data.Grade = item["Grade"].Value<string>();
                                        // GradeQuality is exposed as a double, converted from the
                                        // integer read from JSON.
                                        item_data.GradeQuality = (double)item["GradeQuality"].Value<long>();
                                        // Name and BuyPrice stay raw JTokens rather than converted
                                        // values.
                                        item_data.BuyPrice = item["AuctionInfo"]["BuyPrice"];
                                        // Values<JObject>() is deferred, so Options is enumerated
                                        // only when the consumer reads it, and a conversion error
                                        // surfaces there rather than inside this try.
                                        item_data.Options = item["Options"].Values<JObject>();
                                        arr.Add(item_data);
                                    }
                                    catch { }
                                }
                            }
                            catch
                            {

                            }
                        }
                    }
                }
            }

            return arr;
        }
    }
}
