using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObriZa.Api;
using ObriZa.Config;
using ObriZa.DB;
using ObriZa.Entities;
using ObriZa.Interface;
using ObriZa.LocalStorage;
using ObriZa.Tests.Support;
using SkiaSharp;
using Xunit;

namespace ObriZa.Tests;

/// <summary>Map services (WMTS, geolocation, parcels, GRB WFS) against the stand-in of stubs/ObriZa.Backend.</summary>
public class GeoTests
{
    // Kerkstraat 1, 9000 Gent lies on parcel 44021B0123/00A000 in stubs/ObriZa.Backend/data.
    static readonly MapVec Kerkstraat1 = new(104510.25m, 194020.5m);

    public GeoTests()
    {
        string b = BackendServer.BaseUrl;
        Global.SetMapServiceUrls(new AppConfig
        {
            WmtsUrl = b + "GRB/wmts", GeolocationUrl = b + "geolocation/v4/location", GeolocationV2Url = b + "geolocation/v2/location",
            ParcelUrl = b + "capakey/v2/parcel", WfsUrl = b + "GRB/wfs",
        });
        var factory = new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
        Global.wmtsService = new WMTSService(factory);
        Global.wfsService = new WFSService(factory);
    }

    static async Task<TileMapDefinition> LoadDefinition()
    {
        await Global.wmtsService.GetCapabilities();
        return Global.wmtsService.CalcDefinition("grb_bsk", "BPL72VL");
    }

    [Fact]
    public async Task Capabilities_become_the_BPL72VL_tile_definition()
    {
        TileMapDefinition def = await LoadDefinition();

        Assert.Equal(16, def.levels);
        Assert.Equal(16, def.tileMatrices.Count);
        Assert.Equal(9928m, def.tileMatrices[0].topLeftCorner.x);
        Assert.Equal(329072m, def.tileMatrices[0].topLeftCorner.y);
        Assert.Equal(256, def.tileMatrices[3].tileWidth);
        Assert.Equal(7, def.tileMatrices[3].maxTileRow);
        Assert.Equal(262144m, Math.Round(def.tileMatrices[0].GetRealTileSize().x));
    }

    [Fact]
    public async Task A_tile_at_an_address_comes_back_as_a_png_image()
    {
        TileMapDefinition def = await LoadDefinition();
        var bounds = new MapVecBounds { min = Kerkstraat1 + new MapVec(-5, 5), max = Kerkstraat1 + new MapVec(5, -5) };
        Tile tile = def.GetTilesForRange(bounds, 12)[0];

        byte[] png = await Global.wmtsService.GetPNG("grb_bsk", "BPL72VL", tile.level, tile.row, tile.col);

        using SKBitmap bitmap = SKBitmap.Decode(png);
        Assert.Equal(256, bitmap.Width);
        Assert.Equal(256, bitmap.Height);
    }

    [Fact]
    public async Task Geolocate_gives_the_Lambert72_position_of_a_known_address()
    {
        LocationResult loc = await Global.wmtsService.Geolocate("Kerkstraat", "1", "9000", "Gent");

        Assert.Equal(Kerkstraat1.x, loc.Location.x);
        Assert.Equal(Kerkstraat1.y, loc.Location.y);
        Assert.Equal("Kerkstraat 1, 9000 Gent", loc.FormattedAddress);
        Assert.Equal(3001001, loc.ID);
    }

    [Fact]
    public async Task Geolocate_of_an_unknown_address_finds_nothing()
    {
        Assert.Null(await Global.wmtsService.Geolocate("Nergensstraat", "99", "9000", "Gent"));
    }

    [Fact]
    public async Task Geolocate_falls_back_to_the_parcel_key()
    {
        LocationResult loc = await Global.wmtsService.Geolocate("Nergensstraat", "99", "9000", "Gent", "44021B0124/00B000");

        Assert.Equal("3", loc.Housenumber);
    }

    [Fact]
    public async Task GetLot_finds_the_parcel_under_a_point()
    {
        (Lot lot, string json) = await Global.wmtsService.GetLot(Kerkstraat1);

        Assert.Equal("44021B0123/00A000", lot.capakey);
        Assert.Equal("0123", lot.grondnummer);
        Assert.Equal(5, lot.geometry.boundingBox.coordinates.Count);
        Assert.Equal(104500m, lot.geometry.boundingBox.coordinates[0].x);
        // The raw answer is what Address.LotJson keeps and reads back later.
        Assert.Equal(lot.capakey, Global.wmtsService.GetLotFromJSON(json).capakey);
    }

    [Fact]
    public async Task GRB_features_around_an_address_fill_the_plan_layers()
    {
        var address = new Address { Id = Guid.NewGuid().ToString(), Street = "Kerkstraat", Number = "1", PostCode = "9000", Municipality = "Gent", L72X = Kerkstraat1.x, L72Y = Kerkstraat1.y };
        PlanView view = new PlanView();
        view.planData = new Plan(address);
        view.Setup();
        view.SetPageBounds();
        view.addressData = address;
        view.homePos = new MapVec(address.L72X, address.L72Y);

        var data = new GRBData();
        data.init(view);
        await data.FetchAll(new WFS(Global.wfsService, view));

        Assert.Contains(data.ADP.GetParcelNumbers(), p => p.text == "0123A" && p.id == "ADP.1");
        Assert.Contains(data.TBLGBGADR.GetHouseNumbers(), h => h.text == "1" && h.pos.x == Kerkstraat1.x);
        Assert.Equal(new[] { "GBG.1", "GBG.2", "GBG.3" }, data.GBG.features.Select(f => f.id).OrderBy(id => id));
        Assert.Single(data.WGO.GetPolyLineLists());
        Assert.Equal(8, data.rawData.Count);

        // What the plan stores is read back into the same layers.
        var reloaded = new GRBData();
        reloaded.FetchAllFromJSON(Newtonsoft.Json.JsonConvert.SerializeObject(data.rawData));
        Assert.Equal(data.GBA.features.Count, reloaded.GBA.features.Count);
    }

    [Fact]
    public async Task PrepareProject_caches_lots_and_GRB_for_the_project_addresses()
    {
        // Local database and signed-in API client as Global.Startup and the login leave them.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("geo").FullName);
        Global.Config = new AppConfig { CompanyName = "Bralatra", MapId = "grb_bsk", ApiBasePath = BackendServer.BaseUrl };
        Global.httpClientFactory = new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
        LocalDbEncryption.InitializeCipherDefaults();
        using (var db = new LocalDbContext()) db.Database.Migrate();
        LocalDb.Initialize();
        ApiClient.Setup();
        await ConnectionManager.Instance.CheckApiConnectionAsync();
        Assert.Equal(AuthErrorCode.NoError, await AuthInterface.TryLogin("admin", "admin"));

        string projectId = Guid.NewGuid().ToString();
        Address Add(string number, decimal x, decimal y)
        {
            var a = new Address { Id = Guid.NewGuid().ToString(), ProjectId = projectId, Street = "Kerkstraat", Number = number, PostCode = "9000", Municipality = "Gent", L72X = x, L72Y = y, CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow };
            AddressService.UpdateAddress(a);
            return a;
        }
        Address one = Add("1", 104510.25m, 194020.5m), five = Add("5", 104550.25m, 194020.5m), unplaced = Add("7", 0, 0);

        OfflinePrepResult result = await OfflinePreparation.PrepareProjectAsync(projectId);

        Assert.Equal((3, 2, 2, 1), (result.Total, result.LotJsonFetched, result.GrbCached, result.Failed));
        Assert.Equal("44021B0123/00A000", Global.wmtsService.GetLotFromJSON(AddressService.GetAddressById(one.Id).LotJson).capakey);
        Assert.Equal(new HashSet<string> { one.Id, five.Id }, GrbCacheService.GetCachedAddressIds());
        var cached = new GRBData();
        cached.FetchAllFromJSON(GrbCacheService.Get(five.Id));
        Assert.Contains(cached.TBLGBGADR.GetHouseNumbers(), h => h.text == "5");

        // A second run finds both placed addresses ready and skips them.
        result = await OfflinePreparation.PrepareProjectAsync(projectId);
        Assert.Equal((2, 1), (result.AlreadyReady, result.Failed));
    }
}
