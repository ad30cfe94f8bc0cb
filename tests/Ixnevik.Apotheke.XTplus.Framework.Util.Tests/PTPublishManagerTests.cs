/*
 * Exercises the publish manager's static steps against a throw-away repository folder, used by
 * file URL or served over HTTP on loopback. Each test instance gets its own AppID and temp folder,
 * so installed trees don't collide, and Dispose removes both the folder and the installed tree.
 * MakeRepository builds a version folder with a zip and an unsigned descriptor. Tests either go
 * through DownloadAndInstallInitially, which checks the descriptor signature first, or call
 * Download directly with the in-memory descriptor to get past that check.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using Ixnevik.Apotheke.XTplus.Framework.Util.PTPublisher;
using Microsoft.CSharp;
using Xunit;

namespace Ixnevik.Apotheke.XTplus.Framework.Util.Tests
{
    /// <summary>
    /// Erbt von PTPublishManager, um die geschützten statischen Schritte hinter der Signaturprüfung zu erreichen.
    /// </summary>
    public class PTPublishManagerTests : PTPublishManager, IDisposable
    {
        /// <summary>
        /// A new GUID per test instance keeps the installed-app folders of different tests apart.
        /// </summary>
        private readonly string _appID = "Test" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// Source repository in the temp folder; the constructor creates it and Dispose deletes it
        /// with all content.
        /// </summary>
        private readonly string _repo = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Logger that discards everything, so failures show only through exceptions and asserted
        /// results.
        /// </summary>
        private readonly PTPublisherLoggingContext _logger = new PTPublisherLoggingContext(m => { }, (m, e) => { });
        private HttpListener _listener;
        /// <summary>
        /// Last percentage passed to the context's progress callback; the full download test
        /// expects 100.
        /// </summary>
        private int _progress;

        public PTPublishManagerTests()
        {
            Directory.CreateDirectory(_repo);
        }

        public void Dispose()
        {
            // Closing the listener makes GetContext in the serving thread throw, which ends that
            // thread.
            _listener?.Close();
            Directory.Delete(_repo, true);
            // The installed tree under the app's repository base path only exists if a test
            // downloaded something, hence the check.
            if (Directory.Exists(RepositoryBasePath4AppID(_appID)))
                Directory.Delete(RepositoryBasePath4AppID(_appID), true);
        }

        /// <summary>
        /// file URL of the repository folder, usable as an update URL without any server.
        /// </summary>
        private string RepoUrl => new Uri(_repo).AbsoluteUri;

        /// <summary>
        /// URL of a subfolder that is never created, used to make a source fail.
        /// </summary>
        private string MissingRepoUrl => new Uri(Path.Combine(_repo, "fehlt")).AbsoluteUri;

        private PTPublishLocation Location(params string[] updateUrls) => new PTPublishLocation { AppID = _appID, UpdateUrl = updateUrls };

        /// <summary>
        /// Only the percentage is recorded; the state text is ignored.
        /// </summary>
        private DownloadContext Context() => new DownloadContext(_logger.LogInfo, _logger.LogError, (p, s) => _progress = p);

        private void InstallInitially(PTPublishLocation location) => DownloadAndInstallInitially(location, _logger, (p, s) => { }, d => { });

        /// <summary>
        /// File inside the installed folder of a version of the default instance, e.g. version
        /// 1.2.0 and name app.exe.
        /// </summary>
        private string InstalledFile(string version, string name) => Path.Combine(RepositoryBasePath4AppID(_appID, PUBLISH_DEFAULT_APPINSTANCE, new Version(version)), name);

        /// <summary>
        /// Legt im Repository &lt;repo&gt;/&lt;version&gt;/app.zip mit app.exe an und schreibt einen unsignierten &lt;repo&gt;/_publishdescriptor.xml.
        /// </summary>
        private PTPublishDescriptor MakeRepository(string version, byte[] appExe, string arguments = "", string appExeEntry = "app.exe")
        {
            // Each version gets its own subfolder such as <repo>/1.0/app.zip, while the descriptor
            // sits at the root, so a later call replaces the descriptor but keeps older zips.
            var zipName = Path.Combine(_repo, version, "app.zip");
            Directory.CreateDirectory(Path.GetDirectoryName(zipName));
            using (var zip = ZipFile.Open(zipName, ZipArchiveMode.Create))
            {
                // The entry name is a parameter so a test can put a path like ../app.exe into the
                // zip.
                using (var entry = zip.CreateEntry(appExeEntry).Open())
                    entry.Write(appExe, 0, appExe.Length);
                // A second entry in a subfolder lets tests check that extraction keeps the
                // directory structure.
                using (var entry = new StreamWriter(zip.CreateEntry("data/readme.txt").Open()))
                    entry.Write("hallo");
            }
            // Size and Hash describe the zip just written, with Hash the Base64 SHA-256 of the
            // whole file; changing either afterwards makes it disagree with the zip.
            var descriptor = new PTPublishDescriptor
            {
                ProductName = "Demo App",
                AppID = _appID,
                Version = version,
                DownloadUrl = new[] { RepoUrl },
                Startup = new PTPublishDescriptorStartup { Localname = "app.exe", Arguments = arguments },
                InstallerLocalname = "app.exe",
                ZipFiles = new[]
                {
                    new PTPublishDescriptorZipFile
                    {
                        Name = "app.zip",
                        Size = new FileInfo(zipName).Length,
                        Hash = Convert.ToBase64String(SHA256.Create().ComputeHash(File.ReadAllBytes(zipName))),
                    },
                },
            };
            // RawData holds exactly the serialized bytes written to disk, so tests can compare the
            // installed descriptor byte for byte.
            using (var stream = new MemoryStream())
            {
                new XmlSerializer(typeof(PTPublishDescriptor)).Serialize(stream, descriptor);
                descriptor.RawData = stream.ToArray();
            }
            File.WriteAllBytes(Path.Combine(_repo, PUBLISH_DESCRIPTOR_FILENAME), descriptor.RawData);
            return descriptor;
        }

        /// <summary>
        /// Liefert die Dateien des Repositorys über HTTP auf 127.0.0.1 (freier Port) aus.
        /// </summary>
        private string ServeRepository()
        {
            // Port 0 lets the OS pick a free loopback port; the probe is stopped at once so
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener = new HttpListener();
            _listener.Prefixes.Add(url);
            _listener.Start();
            // Background thread, so it cannot keep the test process alive; it ends when Dispose
            // closes the listener.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        // GetContext blocks until a request arrives or the listener is closed; the
                        // URL path is mapped straight onto a file below the repository.
                        var context = _listener.GetContext();
                        var file = Path.Combine(_repo, context.Request.Url.AbsolutePath.TrimStart('/'));
                        // Missing files get status 404, so requests for them fail on the client
                        // side.
                        if (File.Exists(file))
                        {
                            var bytes = File.ReadAllBytes(file);
                            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        }
                        else
                            context.Response.StatusCode = 404;
                        // Close completes the response; without it the client would keep waiting.
                        context.Response.Close();
                    }
                }
                catch
                {
                    //Listener wurde geschlossen
                }
            }) { IsBackground = true }.Start();
            return url;
        }

        [Fact]
        public void CreatePTPublishLocation_FromStaticUpdateUrls()
        {
            // With static URLs only, the test expects the AppID kept, instance "default" and the
            // URLs in the given order, the unreachable one included.
            var location = CreatePTPublishLocation(new IxosBootstrapperParameter { AppID = _appID, StaticUpdateUrls = new[] { RepoUrl, MissingRepoUrl } }, _logger);

            Assert.Equal(_appID, location.AppID);
            Assert.Equal("default", location.AppInstance);
            Assert.Equal(new[] { RepoUrl, MissingRepoUrl }, location.UpdateUrl);
        }

        [Fact]
        public void CreatePTPublishLocation_DownloadsDynamicPublishLocation()
        {
            // The dynamic location is JSON fetched over HTTP; its AppInstance and UpdateUrl
            // replace the default instance and the static URLs.
            File.WriteAllText(Path.Combine(_repo, "location.json"), $"{{\"AppID\":\"{_appID}\",\"AppInstance\":\"filiale2\",\"UpdateUrl\":[\"{RepoUrl}\"]}}");

            var location = CreatePTPublishLocation(new IxosBootstrapperParameter { AppID = _appID, DynamicPublishLocationUrl = ServeRepository() + "location.json" }, _logger);

            Assert.Equal("filiale2", location.AppInstance);
            Assert.Equal(new[] { RepoUrl }, location.UpdateUrl);
        }

        [Fact]
        public void DownloadAndInstallInitially_RefusesUnsignedDescriptor()
        {
            MakeRepository("1.0", new byte[] { 1 });

            // The descriptor carries no signature, so even a complete repository must be refused
            // with a CryptographicException.
            Assert.Throws<CryptographicException>(() => InstallInitially(Location(RepoUrl)));
        }

        [Fact]
        public void DownloadAndInstallInitially_RefusesDescriptorSignedWithOtherCertificate()
        {
            MakeRepository("1.0", new byte[] { 1 });
            // openssl writes a one-day self-signed key and certificate, then packs them into a PFX
            // with an empty password and SHA1/3DES protection, matching the empty password passed
            // below.
            foreach (var arguments in new[]
            {
                "req -x509 -newkey rsa:2048 -nodes -subj /CN=Fremd -days 1 -keyout key.pem -out cert.pem",
                "pkcs12 -export -inkey key.pem -in cert.pem -passout pass: -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -out cert.pfx",
            })
                Process.Start(new ProcessStartInfo("openssl", arguments) { WorkingDirectory = _repo, UseShellExecute = false }).WaitForExit();
            var certificate = new X509Certificate2(Path.Combine(_repo, "cert.pfx"), "");
            // PreserveWhitespace keeps the loaded text unchanged, so the signature computed here
            // still matches the saved document.
            var document = new XmlDocument { PreserveWhitespace = true };
            document.Load(Path.Combine(_repo, PUBLISH_DESCRIPTOR_FILENAME));
            var signedXml = new SignedXml(document) { SigningKey = certificate.PrivateKey };
            // An empty reference URI signs the whole document, and the enveloped transform leaves
            // the Signature element itself out of the digest.
            var reference = new Reference("");
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(reference);
            // The certificate is embedded in KeyInfo, so the signature itself verifies; the
            // refusal must come from the certificate, hence the exact message check.
            signedXml.KeyInfo.AddClause(new KeyInfoX509Data(certificate));
            signedXml.ComputeSignature();
            document.DocumentElement.AppendChild(document.ImportNode(signedXml.GetXml(), true));
            document.Save(Path.Combine(_repo, PUBLISH_DESCRIPTOR_FILENAME));

            var ex = Assert.Throws<CryptographicException>(() => InstallInitially(Location(RepoUrl)));

            Assert.Equal("Ungültiges Zertifikat für PTUpdate", ex.Message);
        }

        [Fact]
        public void DownloadAndInstallInitially_AsksLastUrlWhenOthersFail()
        {
            MakeRepository("1.0", new byte[] { 1 });

            // The first URL fails; reaching the signature error shows the descriptor was fetched
            // from the second URL.
            Assert.Throws<CryptographicException>(() => InstallInitially(Location(MissingRepoUrl, RepoUrl)));
        }

        [Fact]
        public void DownloadAndInstallInitially_WithoutUpdateUrl_Throws()
        {
            // With no update URL, no descriptor can be fetched, so a plain Exception is expected
            // rather than a signature error.
            var ex = Assert.Throws<Exception>(() => InstallInitially(Location()));

            Assert.StartsWith("Fehler: Konnte _publishdescriptor.xml nicht von", ex.Message);
        }

        [Fact]
        public void Download_ExtractsZipAndWritesLocationDescriptorAndStarter()
        {
            var descriptor = MakeRepository("1.2.0", new byte[] { 1, 2, 3 });

            // Calling Download directly with the in-memory descriptor skips the signature check.
            Download(descriptor, Location(RepoUrl), Context(), true);

            Assert.Equal("hallo", File.ReadAllText(InstalledFile("1.2.0", Path.Combine("data", "readme.txt"))));
            Assert.Equal(new[] { RepoUrl }, LoadLocalPTPublishLocation(InstalledFile("1.2.0", PUBLISH_LOCALTION_FILENAME)).UpdateUrl);
            Assert.Equal(descriptor.RawData, File.ReadAllBytes(InstalledFile("1.2.0", PUBLISH_DESCRIPTOR_FILENAME)));
            Assert.Equal(100, _progress);
            // Besides the version folder, a starter named after the product must appear in the
            // instance folder, holding the installer executable's bytes.
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(RepositoryBasePath4AppID(_appID, "default"), "Demo App.exe")));
        }

        [Fact]
        public void Download_FromDescriptorUrlAfterFailingUpdateUrl()
        {
            // The update URL leads nowhere, so the zip can only come from the descriptor's own
            // DownloadUrl, the repository.
            Download(MakeRepository("1.0", new byte[] { 5 }), Location(MissingRepoUrl), Context(), true);

            Assert.Equal(new byte[] { 5 }, File.ReadAllBytes(InstalledFile("1.0", "app.exe")));
        }

        [Fact]
        public void DescriptorAndZip_OverHttp()
        {
            var descriptor = MakeRepository("1.0", new byte[] { 4 });
            // With DownloadUrl empty, the zip can only come from the HTTP update URL.
            descriptor.DownloadUrl = new string[0];
            var location = Location(ServeRepository());

            // The descriptor is fetched over HTTP and gets as far as the signature check, where it
            // is refused.
            Assert.Throws<CryptographicException>(() => InstallInitially(location));
            Download(descriptor, location, Context(), true);

            Assert.Equal(new byte[] { 4 }, File.ReadAllBytes(InstalledFile("1.0", "app.exe")));
        }

        [Fact]
        public void Download_WrongHashOrEntryOutsideVersionFolder_Throws()
        {
            var descriptor = MakeRepository("1.0", new byte[] { 1 });
            // A Base64 hash of the right length that differs from the zip's real hash; with
            // Location() having no URLs, only DownloadUrl can be tried.
            descriptor.ZipFiles[0].Hash = Convert.ToBase64String(new byte[32]);

            var ex = Assert.Throws<Exception>(() => Download(descriptor, Location(), Context(), true));

            Assert.Equal("Fehler beim Download app.zip", ex.Message);

            // Second case: the zip entry ../app.exe would land outside the version folder when
            // extracted.
            descriptor = MakeRepository("2.0", new byte[] { 1 }, "", "../app.exe");

            ex = Assert.Throws<Exception>(() => Download(descriptor, Location(), Context(), true));

            Assert.Equal("Fehler beim Download app.zip", ex.Message);
            // The entry must not be written into the instance folder one level above the version
            // folder.
            Assert.False(File.Exists(Path.Combine(RepositoryBasePath4AppID(_appID, "default"), "app.exe")));
        }

        [Fact]
        public void Download_ReusesZipAlreadyInstalled()
        {
            var descriptor = MakeRepository("1.0", new byte[] { 7 });
            Download(descriptor, Location(), Context(), true);

            // The descriptor still names app.zip with the same size and hash, so the zip installed
            // for 1.0 has to serve version 2.0.
            descriptor.Version = "2.0"; //<repo>/2.0/app.zip gibt es nicht
            Download(descriptor, Location(), Context(), true);

            Assert.Equal(new byte[] { 7 }, File.ReadAllBytes(InstalledFile("2.0", "app.exe")));
        }

        [Fact]
        public void StartNewestVersionIfInstalled_StartsHighestVersion()
        {
            // Nothing is installed yet, so false is expected.
            Assert.False(StartNewestVersionIfInstalled(_appID, "default", _logger));

            var exe = Path.Combine(_repo, "writer.exe");
            // Compiles a small executable that writes its arguments to args.txt in its own folder;
            // writing to .tmp and then moving makes the file appear only when complete.
            var compiled = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { GenerateExecutable = true, OutputAssembly = exe },
                "class P { static void Main(string[] a) { var f = System.AppDomain.CurrentDomain.BaseDirectory + \"args\"; " +
                "System.IO.File.WriteAllText(f + \".tmp\", string.Join(\" \", a)); System.IO.File.Move(f + \".tmp\", f + \".txt\"); } }");
            Assert.Empty(compiled.Errors);
            // 1.10 must win as the higher version even though the text "1.10" sorts before "1.9".
            foreach (var version in new[] { "1.10", "1.9" })
                Download(MakeRepository(version, File.ReadAllBytes(exe), "--version " + version), Location(), Context(), true);

            Assert.True(StartNewestVersionIfInstalled(_appID, "default", _logger));
            Assert.Equal("--version 1.10", WaitForArguments(InstalledFile("1.10", "args.txt")));
            // Extra arguments passed here replace the descriptor's startup arguments.
            Assert.True(StartNewestVersionIfInstalled(_appID, "default", _logger, "--override"));
            Assert.Equal("--override", WaitForArguments(InstalledFile("1.10", "args.txt")));
        }

        private static string WaitForArguments(string file)
        {
            // Polls up to 300 times every 100 ms, about 30 seconds; if the file never appears,
            // ReadAllText throws and the test fails.
            for (var i = 0; i < 300 && !File.Exists(file); i++)
                Thread.Sleep(100);
            var arguments = File.ReadAllText(file);
            // Deleting the file makes the next wait see only the output of the next start.
            File.Delete(file);
            return arguments;
        }

        [Fact]
        public void RepositoryCleanUpAppAllInstancesAndVersions_RemovesInstanceFolder()
        {
            Download(MakeRepository("1.0", new byte[] { 1 }), Location(), Context(), true);

            RepositoryCleanUpAppAllInstancesAndVersions(_appID, "default", _logger);

            // Cleanup must remove the whole instance folder, not just its version subfolders.
            Assert.False(Directory.Exists(RepositoryBasePath4AppID(_appID, "default")));
        }

        [Fact]
        public void DetectAppInstanceFromPathOrNull_FromStarterPath()
        {
            // The instance name is read from a starter path below the app's repository base path;
            // a path elsewhere gives null even with the same folder names.
            Assert.Equal("filiale2", DetectAppInstanceFromPathOrNull(_appID, Path.Combine(RepositoryBasePath4AppID(_appID, "filiale2"), "Demo App.exe")));
            Assert.Null(DetectAppInstanceFromPathOrNull(_appID, Path.Combine(_repo, "filiale2", "Demo App.exe")));
        }
    }
}
