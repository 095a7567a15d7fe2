using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Xunit;

namespace LoxoneC4AutoConfig.Tests
{
    /// <summary>
    /// xUnit calls InitializeAsync once before the first test of CreateDriversTests and
    /// DisposeAsync after the last, so all its tests share one device.
    /// </summary>
    public class MiniserverFixture : IAsyncLifetime
    {
        public Miniserver Miniserver { get; private set; }

        public async Task InitializeAsync()
        {
            // Ports are left at 0, so free ports are picked and read back as HttpPort and
            // HttpsPort; LoxAPP3.json is resolved against the working directory, and /etc/hosts
            // must be writable if the cloud names are missing there.
            Miniserver = await Miniserver.StartAsync("50:4F:94:10:B8:4A", "admin", "secret", "LoxAPP3.json");
        }

        public async Task DisposeAsync()
        {
            await Miniserver.DisposeAsync();
        }
    }

    // Each test calls CreateC4Drivers as the window does, against the Miniserver and cloud DNS stand-ins on 127.0.0.1
    public class CreateDriversTests : IClassFixture<MiniserverFixture>, IAsyncLifetime
    {
        /// <summary>
        /// Uuids of the two lights and the room climate control, as the tests expect them in the
        /// structure file; AssertDrivers builds the driver file names from them.
        /// </summary>
        const string Light1 = "20000000-0000-0001-ffff000000000000";
        const string Light2 = "20000000-0000-0002-ffff000000000000";
        const string Irc = "20000000-0000-0003-ffff000000000000";

        readonly Miniserver miniserver;
        /// <summary>
        /// A new folder for each test, because each test gets a new instance; DisposeAsync deletes
        /// it.
        /// </summary>
        readonly string outPath = Path.Combine(Path.GetTempPath(), "c4drivers-" + Guid.NewGuid());

        public CreateDriversTests(MiniserverFixture fixture)
        {
            miniserver = fixture.Miniserver;
            Control4DriverCreator.Info = "";
        }

        public Task InitializeAsync() => Task.CompletedTask;

        public async Task DisposeAsync()
        {
            // StopCloudDnsAsync returns at once when no cloud DNS runs, so tests that never
            // started it pass through here too.
            await miniserver.StopCloudDnsAsync();
            if (Directory.Exists(outPath)) Directory.Delete(outPath, true);
        }

        // As the window: the HTTPS port typed, then Info cleared after each run
        string Create(string password = "secret", string strIpDomain = "", string strSrn = "", string strPortTLS = null)
        {
            string info = Control4DriverCreator.CreateC4Drivers(strPortTLS ?? miniserver.HttpsPort.ToString(), miniserver.HttpPort.ToString(), "admin", password, strIpDomain, strSrn, outPath);
            Control4DriverCreator.Info = "";
            return info;
        }

        [Fact]
        public void IpAddressWithoutCloudDnsConnectsDirectly()
        {
            // No listener is on port 80 here, and the typed address and port must end up in the
            // communicator driver.
            Assert.Equal("", Create(strIpDomain: "127.0.0.1"));
            AssertDrivers("127.0.0.1", miniserver.HttpsPort);
        }

        [Fact]
        public void DomainNameIsResolvedToItsAddress()
        {
            Assert.Equal("", Create(strIpDomain: "localhost"));
            AssertDrivers("127.0.0.1", miniserver.HttpsPort);
        }

        [Fact]
        public async Task SerialNumberIsFoundByCloudDns()
        {
            await miniserver.StartCloudDnsAsync();
            // the port from the cloud DNS answer replaces the one typed
            Assert.Equal("", Create(strSrn: "50:4F:94:10:B8:4A", strPortTLS: "1"));
            AssertDrivers(miniserver.DyndnsName, miniserver.HttpsPort);
        }

        [Fact]
        public async Task IpAddressKnownToCloudDnsUsesDyndnsName()
        {
            await miniserver.StartCloudDnsAsync();
            // The cloud DNS matches only on a serial, so getting DyndnsName means the creator
            // asked it with this device's serial although only an address was typed.
            Assert.Equal("", Create(strIpDomain: "127.0.0.1"));
            AssertDrivers(miniserver.DyndnsName, miniserver.HttpsPort);
        }

        [Fact]
        public async Task IpAddressUnknownToCloudDnsConnectsDirectly()
        {
            // the cloud DNS of another Miniserver answers this serial with a code other than 200
            await using Miniserver other = await Miniserver.StartAsync("50:4F:94:10:B8:4B", "admin", "secret", "LoxAPP3.json");
            // Port 80 takes one listener, so this depends on the previous test's DisposeAsync
            // having stopped the fixture's cloud DNS; await using stops this one when the method
            // ends.
            await other.StartCloudDnsAsync();
            Assert.Equal("", Create(strIpDomain: "127.0.0.1"));
            AssertDrivers("127.0.0.1", miniserver.HttpsPort);
        }

        [Fact]
        public void WrongPasswordIsReportedAndTheNextTryWorks()
        {
            Assert.Contains("401", Create("wrong", strIpDomain: "127.0.0.1"));
            Assert.Empty(Directory.GetDirectories(outPath));

            // Create cleared Info after the failed run, so this run starts without its message.
            Assert.Equal("", Create(strIpDomain: "127.0.0.1"));
            AssertDrivers("127.0.0.1", miniserver.HttpsPort);
        }

        /// <summary>
        /// Checks the exact set of drivers, the uuids copied into them, and the communicator's
        /// login, address, port and session key.
        /// </summary>
        void AssertDrivers(string domainIp, int port)
        {
            string lightName1 = "LoxoneLightDriver_Ceiling_Living Room_" + Light1;
            string lightName2 = "LoxoneLightDriver_Spots_KitchenDining_" + Light2;
            string ircName = "LoxoneIRCDriver_RoomClimate_Living Room_" + Irc;
            // Ordinal order sorts Communicator, IRC, Light by their first differing letters C < I
            // < L, and Ceiling before Spots; no other files or folders may exist.
            Assert.Equal(new[] { "LoxoneCommunicator.c4z", ircName + ".c4z", lightName1 + ".c4z", lightName2 + ".c4z" },
                Directory.GetFileSystemEntries(outPath).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));

            XmlDocument light = ReadDriver(lightName2 + ".c4z");
            // The name inside driver.xml keeps the slash of Kitchen/Dining, while the file name
            // loses it to the path cleaner.
            Assert.Equal("LoxoneLightDriver_Spots_Kitchen/Dining_" + Light2, light.SelectSingleNode("/devicedata/name").InnerText);
            Assert.Equal(Light2, Property(light, "uuid"));
            Assert.Equal("20000000-0000-0002-ffff000000000001", Property(light, "activeMoods"));
            Assert.Equal("20000000-0000-0002-ffff000000000002", Property(light, "moodList"));
            Assert.Equal(Light1, Property(ReadDriver(lightName1 + ".c4z"), "uuid"));

            XmlDocument irc = ReadDriver(ircName + ".c4z");
            Assert.Equal(ircName, irc.SelectSingleNode("/devicedata/name").InnerText);
            Assert.Equal(Irc, Property(irc, "uuid"));
            Assert.Equal("20000000-0000-0003-ffff000000000001", Property(irc, "tempActualUuid"));
            Assert.Equal("20000000-0000-0003-ffff000000000003", Property(irc, "comfortTemperatureUuid"));

            XmlDocument communicator = ReadDriver("LoxoneCommunicator.c4z");
            Assert.Equal("admin", Property(communicator, "User"));
            Assert.Equal("secret", Property(communicator, "Password"));
            Assert.Equal(domainIp, Property(communicator, "DomainIp"));
            Assert.Equal(port.ToString(), Property(communicator, "Port"));
            string aesKey = Property(communicator, "aesKey");
            string aesIv = Property(communicator, "aesIv");
            // 64 and 32 uppercase hex digits are 32 key bytes and 16 IV bytes.
            Assert.Matches("^[0-9A-F]{64}$", aesKey);
            Assert.Matches("^[0-9A-F]{32}$", aesIv);
            byte[] sessionKey = miniserver.Key.Decrypt(Convert.FromBase64String(Property(communicator, "encryptedSessionKey")), RSAEncryptionPadding.Pkcs1);
            Assert.Equal(aesKey + ":" + aesIv, Encoding.UTF8.GetString(sessionKey));
        }

        XmlDocument ReadDriver(string fileName)
        {
            using ZipArchive zip = ZipFile.OpenRead(Path.Combine(outPath, fileName));
            using Stream stream = zip.GetEntry("driver.xml").Open();
            XmlDocument doc = new XmlDocument();
            // Load reads the whole stream before the using declarations dispose the entry stream
            // and archive at return.
            doc.Load(stream);
            return doc;
        }

        /// <summary>
        /// SelectSingleNode gives null when no property has that name, so a missing property fails
        /// with a NullReferenceException rather than an assertion message.
        /// </summary>
        static string Property(XmlDocument doc, string name) =>
            doc.SelectSingleNode("/devicedata/config/properties/property[name='" + name + "']/default").InnerText;
    }
}
