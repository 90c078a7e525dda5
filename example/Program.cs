// Example: dotnet run --project example -- ADDRESS TOKEN (character NAME | options | search FILTER-JSON) [refresh]
using System;
using ArkCommunicator;
using Newtonsoft.Json;

// The first argument serves as both the API root and the icon CDN.
ApiCommunicator.Root = ApiCommunicator.Cdn = args[0];
ApiCommunicator.JWT = args[1];
// Checks the last argument, so "refresh" works after any mode; without it, cached data may be
// used.
bool refresh = args[^1] == "refresh";

// A mode other than the three listed prints nothing.
switch (args[2])
{
    case "character":
        var character = new Character(args[3]);
        // Avatars are loaded after equipment and gems after combat skills, because each merges
        // into a section that must already exist.
        character.CharacterProfiles(refresh);
        character.CharacterEquipment(refresh);
        character.CharacterAvatars(refresh);
        character.CharacterComcbatSkills(refresh);
        character.CharacterGems(refresh);
        character.CharacterCards(refresh);
        Console.WriteLine(JsonConvert.SerializeObject(character, Formatting.Indented));
        break;
    case "options":
        var auction = new Auction();
        auction.Load(refresh);
        Console.WriteLine(JsonConvert.SerializeObject(auction.Option, Formatting.Indented));
        break;
    case "search":
        // Each listing is dynamic and exposes Name, Grade, GradeQuality, BuyPrice and Icon.
        foreach (dynamic listing in ApiCommunicator.AuctionSearch(JsonConvert.DeserializeObject<Auction.SearchOption>(args[3])))
            Console.WriteLine($"{listing.Name}\t{listing.Grade}\t{listing.GradeQuality}\t{listing.BuyPrice}\t{listing.Icon}");
        break;
}
