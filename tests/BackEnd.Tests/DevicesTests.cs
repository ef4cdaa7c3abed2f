/*
 * Tests DeviceInfoParser on a player's text answers. The first test reads a ten-line info answer
 * into one DeviceInfo and checks each field it yields, including storage sizes turned from
 * megabytes into bytes. The second test chains three parsers: each takes the DeviceInfo returned
 * by the one before and returns it with more settings, so the ini-file and licence values end up
 * on the same object that the info parse created.
 */
using Microsoft.Extensions.Logging.Abstractions;
using NorraRia.Datas.Common.Services.DeviceInfo.Implementations;
using Xunit;

namespace BackEnd.Tests
{
    public class DevicesTests
    {
        private readonly DeviceInfoParser _parser = new DeviceInfoParser(NullLogger<DeviceInfoParser>.Instance);

        [Fact]
        public async Task InfoAnswerOfAPlayerIsReadIntoItsDeviceInfo()
        {
            // The lines are joined with "\n". The device id is passed to the parser separately as
            // 7.
            string answer = string.Join("\n",
                "7!0!TVSlide4Droid version 5.2.14 (build 88)",
                "TVLauncher version 1.9.3 - TVService version 2.0.1",
                "Hardware Model: RK3288 box - Brand: Philips - Display: 55BDL - Hardware: rk3288",
                "Android OS version 9.0",
                "MAC: 00:11:22:33:44:55",
                "Internal IP: 10.0.0.12 - External IP: 1.2.3.4",
                "Storage - Internal: 512MB/7,456MB",
                "Screen resolution: 1920x1080 (landscape)",
                "Network connection: up (Ethernet)",
                "Device is NOT rooted");

            var info = await _parser.Parse060InfoResponseAsync(answer, 7);

            Assert.Equal(7, info.DeviceId);
            Assert.Equal("5.2.14", info.Version);
            Assert.Equal("1.9.3", info.TVLauncher);
            Assert.Equal("2.0.1", info.TVService);
            Assert.Equal(("Philips", "55BDL", "rk3288"), (info.Brand, info.Display, info.Hardware));
            Assert.Equal("9.0", info.AndroidVersion);
            Assert.Equal("10.0.0.12", info.IpAddress);
            Assert.Equal(512L * 1024 * 1024, info.AvailableStorage);
            // "512MB/7,456MB" is read as available/total, with the comma as a thousands separator:
            // 7456 × 1024 × 1024 = 7,818,182,656 bytes.
            Assert.Equal(7456L * 1024 * 1024, info.TotalStorage);
            Assert.Equal("1920x1080", info.ScreenResolution);
            Assert.Equal("Ethernet", info.RawLanInfo);
            Assert.False(info.IsRooted);
        }

        [Fact]
        public async Task IniFileAndLicenceAnswersAddTheirSettingsToTheSameDeviceInfo()
        {
            // An empty answer still yields a DeviceInfo carrying the given id, which the next two
            // parsers build on.
            var info = await _parser.Parse060InfoResponseAsync("", 3);
            // CacheUpdateDelay=abc is not a number; the assertion below expects null for it, not
            // an exception.
            string ini = "[General]\nScreenOrientation=1\nCacheUpdateDelay=abc\nWebSocketServer=ws://hub\nUserVariable2=hall";

            info = await _parser.Parse066IniFileResponseAsync(ini, info);
            info = await _parser.Parse092LicenseResponseAsync("licenseType=Pro\nexpiration=2030-05-01", info);

            Assert.Equal(1, info.ScreenOrientation);
            Assert.Null(info.CacheUpdateDelay);
            Assert.Equal("ws://hub", info.WebSocketServer);
            Assert.Equal("hall", info.UserVariable2);
            Assert.Equal(64, info.IniFileHash!.Length);
            Assert.Equal("Pro", info.LicenseType);
            // A date-only expiration is expected to parse to midnight of that day.
            Assert.Equal(new DateTime(2030, 5, 1), info.LicenseExpiration);
        }
    }
}
