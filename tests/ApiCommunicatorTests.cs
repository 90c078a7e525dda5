/*
 * Runs the StandIn HTTP server on a free loopback port over a temporary data folder. Tests write
 * JSON files at API paths into that folder and point ApiCommunicator at the server, with a second
 * temporary folder as its AppDir for caches and icons. ApiCommunicator's settings are static and
 * shared, so the test class constructor resets them before every test.
 */
using System.Net;
using System.Net.Sockets;
using ApiStandIn;
using Xunit;

namespace ArkCommunicator.Tests;

/// <summary>The stand-in of the web service on a free loopback port, over data the tests write.</summary>
public sealed class StandInFixture : IDisposable
{
    public readonly string Data = Directory.CreateTempSubdirectory("ark-data").FullName;
    public readonly string AppDir = Directory.CreateTempSubdirectory("ark-app").FullName;
    public readonly StandIn StandIn;

    public StandInFixture()
    {
        // Port 0 makes the system pick a free port, which is read back and released for StandIn to
        // bind.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        StandIn = new StandIn(port, Data);
    }

    public void Write(string path, string text)
    {
        // Creates the intermediate folders of a nested API path such as
        // "armories/characters/NAME/profiles".
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Data, path))!);
        File.WriteAllText(Path.Combine(Data, path), text);
    }

    public void Dispose()
    {
        StandIn.Dispose();
        // Deletes recursively, removing everything the tests and the cache wrote.
        Directory.Delete(Data, true);
        Directory.Delete(AppDir, true);
    }
}

public class ApiCommunicatorTests : IClassFixture<StandInFixture>
{
    readonly StandInFixture service;

    public ApiCommunicatorTests(StandInFixture service)
    {
        this.service = service;
        // xUnit builds a new instance for each test, so this resets the token that some tests set
        // to null.
        ApiCommunicator.Root = ApiCommunicator.Cdn = service.StandIn.Address;
        ApiCommunicator.AppDir = service.AppDir;
        ApiCommunicator.JWT = "token";
    }

    [Fact]
    public void ProfileIsFetchedOnceAndRefetchedOnForceUpdate()
    {
        // The name contains a space, so the request goes through NameUrl's escaping and the
        // server's unescaping.
        var character = new Character("프로필 캐릭터");
        service.Write("armories/characters/프로필 캐릭터/profiles", """{"CharacterLevel":60}""");
        character.CharacterProfiles(false);
        Assert.Equal(60, (int)character.Profile.Data["CharacterLevel"]);

        service.Write("armories/characters/프로필 캐릭터/profiles", """{"CharacterLevel":61}""");
        character.CharacterProfiles(false);
        // Without force the cached 60 is kept, even though the file now says 61.
        Assert.Equal(60, (int)character.Profile.Data["CharacterLevel"]);
        // Passing true bypasses the cache and reads 61.
        character.CharacterProfiles(true);
        Assert.Equal(61, (int)character.Profile.Data["CharacterLevel"]);
    }

    [Fact]
    public void AvatarsAreMergedIntoEquipment()
    {
        var character = new Character("장비");
        service.Write("armories/characters/장비/equipment", """[{"Name":"무기"}]""");
        service.Write("armories/characters/장비/avatars", """[{"Name":"아바타"}]""");
        character.CharacterEquipment(false);
        character.CharacterAvatars(false);
        // Avatar entries come after the equipment entries in the same array.
        Assert.Equal(new[] { "무기", "아바타" }, character.Equipment.Items.Select(item => (string)item["Name"]));
    }

    [Fact]
    public void GemsAreMergedIntoSkillsAndDroppedWithoutThem()
    {
        service.Write("armories/characters/스킬/combat-skills", """[{"Name":"스킬"}]""");
        service.Write("armories/characters/스킬/gems", """{"Gems":[{"Name":"보석"}],"Effects":[{"Name":"효과"}]}""");
        var dropped = new Character("스킬");
        // With no Skill section loaded yet, the gems have nowhere to go and Skill remains null.
        dropped.CharacterGems(false);
        Assert.Null(dropped.Skill);

        var character = new Character("스킬");
        character.CharacterComcbatSkills(false);
        character.CharacterGems(false);
        Assert.Equal("스킬", (string)character.Skill.Items[0]["Name"]);
        Assert.Equal("보석", (string)character.Skill.Gems[0]["Name"]);
        Assert.Equal("효과", (string)character.Skill.GemEffects[0]["Name"]);
    }

    [Fact]
    public void CardsAreRead()
    {
        var character = new Character("카드");
        service.Write("armories/characters/카드/cards", """{"Cards":[{"Name":"웨이"}]}""");
        character.CharacterCards(false);
        Assert.Equal("웨이", (string)character.Card.Data["Cards"][0]["Name"]);
    }

    [Fact]
    public void AuctionOptionsKeepGroupsTwoAndThreeAndSurviveAFailedLoad()
    {
        // Only groups 2 and 3 are kept, as 전투특성 and 각인효과; group 1's entry 4 is dropped.
        service.Write("auctions/options", """
            {"EtcOptions":[{"Value":1,"EtcSubs":[{"Value":4,"Text":"힘"}]},
            {"Value":2,"EtcSubs":[{"Value":15,"Text":"치명"}]},{"Value":3,"EtcSubs":[{"Value":118,"Text":"원한"}]}]}
            """);
        var auction = new Auction();
        auction.Load(true);
        Assert.Equal(new Dictionary<int, string> { [15] = "치명" }, auction.Option.전투특성);
        Assert.Equal(new Dictionary<int, string> { [118] = "원한" }, auction.Option.각인효과);

        var option = auction.Option;
        // With no token the server answers 401, so the load fails.
        ApiCommunicator.JWT = null;
        auction.Load(true);
        // The failed load leaves the earlier Option object in place.
        Assert.Same(option, auction.Option);
    }

    [Fact]
    public void SearchSendsTheFilterAndDownloadsTheIcons()
    {
        service.Write("icons/a.png", "icon");
        service.Write("auctions/items", """
            [{"Name":"고대 목걸이","Icon":"icons/a.png","Grade":"고대","GradeQuality":95,"AuctionInfo":{"BuyPrice":100},"Options":[]},
            {"Name":"고대 반지","Icon":"icons/a.png","Grade":"고대","GradeQuality":70,"AuctionInfo":{"BuyPrice":50},"Options":[]},
            {"Name":"유물 목걸이","Icon":"icons/a.png","Grade":"유물","GradeQuality":99,"AuctionInfo":{"BuyPrice":10},"Options":[]}]
            """);
        // A quality of 80 excludes the ring at 70.
        var listings = ApiCommunicator.AuctionSearch(new Auction.SearchOption { ItemGradeQuality = 80 });
        dynamic listing = Assert.Single(listings);
        Assert.Equal("고대 목걸이", (string)listing.Name);
        // GradeQuality arrives as a floating-point value.
        Assert.Equal(95.0, (double)listing.GradeQuality);
        Assert.Equal(100, (int)listing.BuyPrice);
        // The icon URL is replaced by the path of the downloaded file under AppDir.
        Assert.Equal(Path.Combine(service.AppDir, "icons/a.png"), (string)listing.Icon);
        Assert.Equal("icon", File.ReadAllText((string)listing.Icon));
    }

    [Fact]
    public void RequestWithoutTokenThrows()
    {
        ApiCommunicator.JWT = null;
        // true forces a request, so the missing token produces a 401 from the server instead of a
        // cached result.
        Assert.Throws<WebException>(() => new Character("토큰").CharacterCards(true));
    }

    [Fact]
    public void IconOutsideAppDirIsRefused()
    {
        // The "../" in the address would resolve outside AppDir, so the download is refused.
        Assert.Throws<InvalidOperationException>(() => ApiCommunicator.DownloadIcon(service.StandIn.Address + "../outside.png"));
    }
}
