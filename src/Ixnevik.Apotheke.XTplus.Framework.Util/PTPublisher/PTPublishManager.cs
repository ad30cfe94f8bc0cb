using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;

namespace Ixnevik.Apotheke.XTplus.Framework.Util.PTPublisher
{
    public class PTPublishManager
    {
        public const string PUBLISH_DESCRIPTOR_FILENAME = "_publishdescriptor.xml";
        public const string PUBLISH_LOCALTION_FILENAME = "_publishlocation.json";
        public const string PUBLISH_DEFAULT_APPINSTANCE = "default";
        private const string PT_PUBLISHER_XML_CERTIFICATE_TUMBPRINT = "D5BE9C0D0CAE2B87453ABD59AC6D00FF85CFDF4E";

        private static readonly Lazy<HttpClient> _clientSmallFiles = new Lazy<HttpClient>(() => new HttpClient { Timeout = TimeSpan.FromSeconds(30) }, true);
        private static readonly Lazy<HttpClient> _clientBigFiles = new Lazy<HttpClient>(() => new HttpClient { Timeout = TimeSpan.FromMinutes(10) }, true);
        public class DownloadContext : PTPublisherLoggingContext
        {
            public Action<int, string> Progress{get;}

            public DownloadContext(Action<string> logInfo, Action<string, Exception> logError, Action<int, string> progress) : base(logInfo, logError)=> Progress = progress;
        }
        static PTPublishManager()
        {
            LogDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IXOS_Logs");
            if (!Directory.Exists(LogDir)) Directory.CreateDirectory(LogDir);
        }

        public static void RepositoryCleanUpAppAllInstancesAndVersions(String appID, String appInstance, PTPublisherLoggingContext logger)
        {
            //Gelockte Exe/Ordner koennen manchmal knappe Sekunden nicht geloescht werden.
            var pathForRetry = PTPublishManager.RepositoryBasePath4AppID(appID, appInstance);
            for (var i = 0; i < 5; i++)
            {
                try
                {
                    if (Directory.Exists(pathForRetry))
                    {
                        var dir = new DirectoryInfo(pathForRetry);
                        dir.Delete(true);
                        if (!Directory.Exists(pathForRetry)) break;
                    }
                }
                catch (Exception ex)
                {
                    logger.LogInfo($"Fehler beim Löschen des Verzeichnisses {pathForRetry}. Wir machen mehrere Versuche Detail={ex}");
                }
                Thread.Sleep(100); //retry
            }
            logger.LogInfo($"Installationsverzeichnis '{pathForRetry}' für App '{appID}' appInstance='{appInstance}' gelöscht (exists={Directory.Exists(pathForRetry)})");
        }


        internal static String RepositoryBasePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Ixnevik",
            "PTPublisher");

        protected internal static String RepositoryBasePath4AppID(String appID, string appInstance = null, Version version = null, bool ensureExisits = false)
        {
            var path = Path.Combine(PTPublishManager.RepositoryBasePath, appID);
            if (!String.IsNullOrEmpty(appInstance))
            {
                path = Path.Combine(path, appInstance);
                if (version != null)
                {
                    path = Path.Combine(path, $"{version}");
                }
            }
            if (ensureExisits && !Directory.Exists(path))
                Directory.CreateDirectory(path);
            return path;
        }
        public static string LogDir { get; }

        /// <summary>
        /// Startet die installierte Version falls sie vorhanden ist, liefert true wenn die Version installiert ist,
        /// liefert false wenn die App noch nie installiert worden ist.
        /// Diese Methode macht keine Downloads
        /// </summary>
        /// <param name="appID"></param>
        /// <param name="appInstance"></param>
        /// <returns></returns>
        public static bool StartNewestVersionIfInstalled(string appID, string appInstance, PTPublisherLoggingContext logger, string overrideArguments = null)
        {

            var dir = PTPublishManager.RepositoryBasePath4AppID(appID, appInstance);
            if (!Directory.Exists(dir))
            {
                logger.LogInfo("IsInstalled " + appID + " appInstance=" + appInstance + " =>false");
                return false;
            }
            var version = Directory.GetDirectories(dir)
                .Select(x => { try { return new Version(Path.GetFileName(x)); } catch { return null; } })
                .Where(v => v != null)
                .OrderByDescending(v => v)
                .Where(v => File.Exists(Path.Combine(dir, $"{v}", PTPublishManager.PUBLISH_DESCRIPTOR_FILENAME)))
                .FirstOrDefault();
            if (version == null)
            {
                logger.LogInfo("IsInstalled " + appID + " " + appInstance + " keine Installierte Version in '" + dir + "' gefunden ");
                return false;
            }
            var descriptorFileName = Path.Combine(dir, $"{version}", PTPublishManager.PUBLISH_DESCRIPTOR_FILENAME);
            logger.LogInfo($"IsInstalled {appID} appInstance={appInstance} version={version} =>true");
            var descriptor = LoadLocalPTPublishDescriptor(descriptorFileName);
            if (descriptor == null)
            {
                throw new Exception(descriptorFileName + " konnte nicht geladen werden " + appID + " " + appInstance);
            }
            StartApp(descriptor, appInstance, logger, overrideArguments);
            return true;
        }

        /// <summary>
        /// Gibt den lokalen Descriptor zurueck der bei einer Installation entstanden ist.
        /// Wurde noch nie installiert, dann gibt diese Methode null zurueck
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        /// <autogeneratedoc />
        protected static PTPublishDescriptor LoadLocalPTPublishDescriptor(string filename)
        {
            if (!File.Exists(filename))
            {
                return null;
            }

            byte[] bytes = File.ReadAllBytes(filename);
            var serializer = new XmlSerializer(typeof(PTPublishDescriptor));
            PTPublishDescriptor desc = (PTPublishDescriptor)serializer.Deserialize(new MemoryStream(bytes));
            desc.RawData = bytes;
            return desc;
        }
        /// <summary>
        /// Gibt die lokale Location zurueck die bei einer Installation entstanden ist.
        /// Wurde noch nie installiert, dann gibt diese Methode null zurueck
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        /// <autogeneratedoc />
        protected static PTPublishLocation LoadLocalPTPublishLocation(string filename)
        {
            if (!File.Exists(filename))
            {
                return null;
            }
            using (var stream = File.OpenRead(filename))
            {
                var serializer = new DataContractJsonSerializer(typeof(PTPublishLocation));
                return (PTPublishLocation)serializer.ReadObject(stream);
            }

        }

        /// <summary>
        /// Lädt den Descriptor von einer URL und gibt die URL mit dem Inhalt zurück (Inhalt null bei Fehler)
        /// </summary>
        /// <param name="url"></param>
        /// <param name="logger"></param>
        /// <returns></returns>
        static (string, byte[]) TryDownloadOneDescriptor(string url, PTPublisherLoggingContext logger)
        {
            var uri = new Uri(url);
            try
            {
                logger.LogInfo($"Download {PUBLISH_DESCRIPTOR_FILENAME} von {uri}");
                byte[] bytes;
                if (uri.IsFile)
                {
                    bytes = File.ReadAllBytes(Path.Combine(uri.LocalPath, PUBLISH_DESCRIPTOR_FILENAME));
                }
                else
                {
                    bytes = _clientSmallFiles.Value.GetByteArrayAsync(uri.Append(PUBLISH_DESCRIPTOR_FILENAME)).Result;
                }
                logger.LogInfo($"Download {PUBLISH_DESCRIPTOR_FILENAME} von {uri} erfolgreich");
                return (url, bytes);
            }
            catch (Exception e)
            {
                logger.LogInfo($"Download-Fehler {PUBLISH_DESCRIPTOR_FILENAME} von {uri} -> {e.Message}");
                return (url, null);
            }
        }

        protected static (PTPublishDescriptor, string) DownloadDescriptor(string[] updateUrls, PTPublisherLoggingContext logger)
        {
            byte[] bytes = null;
            string url = null;
            var uniqueUpdatesToTryInitially = updateUrls.Take(Math.Max(1, updateUrls.Length - 1)).ToArray();
            var alternative = updateUrls.Length > uniqueUpdatesToTryInitially.Length ? updateUrls.Last() : null;
            var tasks = uniqueUpdatesToTryInitially.Select(urlString => Task.Factory.StartNew(() =>  TryDownloadOneDescriptor(urlString, logger))).ToList();
            var sw=Stopwatch.StartNew();
            while (true)
            {
                //Warte auf mindestens eine Task oder eine 1.5 Sekunde
                var notCompleted=tasks.Where(l => !l.IsCompleted).ToArray();
                if (notCompleted.Any())
                    Task.WhenAny(notCompleted).Wait(TimeSpan.FromSeconds(1.5));
                //Haben wir jetzt was?
                var erfolgreich = tasks.FirstOrDefault(l => l.IsCompleted && l.Result.Item2?.Length > 0);
                if (erfolgreich != null)
                {
                    bytes = erfolgreich.Result.Item2;
                    url = erfolgreich.Result.Item1;
                    break;
                }
                //Keine rechtzeitige Antwort von irgendeiner der URL... => wir wollen auch die zweite erfahren.
                if ((sw.Elapsed > TimeSpan.FromSeconds(1.5) || !notCompleted.Any()) && alternative != null)
                {
                    var innerAlternative = alternative;
                    tasks.Add(Task.Factory.StartNew(() =>  TryDownloadOneDescriptor(innerAlternative, logger)));
                    alternative = null;
                    continue;
                }
                //Wir Prüfen noch nicht fertige Tasks
                 if(notCompleted.Any()) continue;
                //Was machen wir wenn alle ihre Arbeit beendet haben?
                break;
            }

            if (bytes == null || bytes.Length == 0 || url == null)
            {
                throw new Exception("Fehler: Konnte _publishdescriptor.xml nicht von " + url + " landen.");
            }
            logger.LogInfo("_publishdescriptor.xml\r\n" + Encoding.UTF8.GetString(bytes));

            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            doc.Load(new MemoryStream(bytes));
            logger.LogInfo("Verifying signature...");

            bool result = VerifyXml(doc);
            if (result)
            {
                logger.LogInfo("The XML signature is valid.");
            }
            else
            {
                logger.LogInfo("The XML signature is not valid.");
                throw new CryptographicException("The XML signature is not valid.");
            }


            var serializer = new XmlSerializer(typeof(PTPublishDescriptor));
            PTPublishDescriptor desc = (PTPublishDescriptor)serializer.Deserialize(new MemoryStream(bytes));
            if (desc == null)
            {
                throw new Exception("Update konnte nicht geladen werden " + url);
            }
            desc.RawData = bytes;
            return (desc, url);
        }


        /// <summary>
        /// Diese Methode wird von ClickOnce verwendet.
        /// </summary>
        public static void DownloadAndInstallInitially(PTPublishLocation pub, 
            PTPublisherLoggingContext logger, 
            Action<int, string> progressAndState0to100, 
            Action<PTPublishDescriptor> onDescriptorDownloaded, 
            bool skipIconCreation = false,
            string callerExePathOrNull = null,
            bool doStartAfterInstall=true, string overrideArguments = null)
        {
            progressAndState0to100(0,"Initialisierung");
            //Hier legen wir die Actions hin die mit der versionierten APP direkt gebraucht werden.
            var (update, url) = PTPublishManager.DownloadDescriptor(pub.UpdateUrl, logger);
            onDescriptorDownloaded(update);
            progressAndState0to100(5,"Download");
            PTPublishManager.RepositoryCleanUpAppAllInstancesAndVersions(update.AppID, pub.AppInstance, logger);
            PTPublishManager.Download(update, pub, new PTPublishManager.DownloadContext(logger.LogInfo, logger.LogError, progressAndState0to100), skipIconCreation, url);
            if (doStartAfterInstall)
            {
                progressAndState0to100(100, "starte " + update.ProductName);
                StartApp(update, pub.AppInstance, logger, overrideArguments);
            }
        }

        /// <summary>
        /// Erzeugt eine Location anhand der übermittelten Daten aus dem Boostrapper. Entweder anhand einer lokal übermittelten Datenstrukur oder durch
        /// einen Download von einem Webserver.
        /// </summary>
        /// <param name="bootstrapper"></param>
        /// <returns></returns>
        public static PTPublishLocation CreatePTPublishLocation(IxosBootstrapperParameter bootstrapper, PTPublisherLoggingContext logger)
        {
            var serializer = new DataContractJsonSerializer(typeof(PTPublishLocation));
            var pub = new PTPublishLocation
            {
                AppID = bootstrapper.AppID,
                AppInstance = PUBLISH_DEFAULT_APPINSTANCE,
                UpdateUrl = bootstrapper.StaticUpdateUrls ?? new string[0],
            };

            var publishUrl = bootstrapper.DynamicPublishLocationUrl;
            if (!String.IsNullOrEmpty(publishUrl))
            {
                logger.LogInfo("Download DynamicPublishLocationUrl " + publishUrl);
                var response = _clientSmallFiles.Value.GetStringAsync(bootstrapper.DynamicPublishLocationUrl).Result;
                logger.LogInfo("Download DynamicPublishLocationUrl " + publishUrl+" -> "+response);
                if (String.IsNullOrEmpty(response))
                    throw new Exception("Fehler beim Download von " + publishUrl);
                using (var mem = new MemoryStream(Encoding.UTF8.GetBytes(response)))
                {
                    pub = (PTPublishLocation)serializer.ReadObject(mem);
                    if (pub == null)
                    {
                        throw new Exception("Fehler beim Download von " + publishUrl);
                    }
                }

            }
            return pub;
        }

        private static void RecreateStartIconsAndStarter(PTPublishDescriptor desc, PTPublishLocation pub, PTPublisherLoggingContext logger, bool skipIconCreation)
        {
            var shortcutName = ShotcutAndStartername(desc, pub);
            var arguments = String.IsNullOrEmpty(desc.Startup.Arguments) ? null : desc.Startup.Arguments;
            //----
            var installDirectory = PTPublishManager.RepositoryBasePath4AppID(pub.AppID, pub.AppInstance);
            var starterName = Path.Combine(installDirectory, shortcutName + ".exe");
            //----
            if (!skipIconCreation)
            {
                //OneClick Installer Variante
                try
                {
                    Shortcut.ReCreate(
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), shortcutName + ".lnk"),
                        starterName,
                        arguments,
                        installDirectory,
                        shortcutName
                        );
                    logger.LogInfo("Shortcut auf Desktop erzeugt");
                }
                catch (Exception e)
                {
                    logger.LogError("Fehler bei Shortcut auf Desktop", e);
                }
                try
                {
                    Shortcut.ReCreate(
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Ixnevik GmbH", shortcutName + ".lnk"),
                        starterName,
                        arguments,
                        installDirectory,
                        shortcutName
                        );
                    logger.LogInfo("Shortcut im Startmenu erzeugt");
                }
                catch (Exception e)
                {
                    logger.LogError("Fehler bei Shortcut im Startmenu", e);
                }
            }
            //Starter erzeugen
            try
            {
                var versionDir = PTPublishManager.RepositoryBasePath4AppID(desc.AppID, pub.AppInstance, desc.ComparableVersion);
                var srcStarterName = Path.Combine(versionDir, desc.InstallerLocalname);
                if (File.Exists(srcStarterName))
                {
                    //er wird manchmal sehr kurzzeitig geblockt oder wir sind gerade die App die hier läuft
                    try
                    {
                        File.Copy(srcStarterName, starterName, true);
                    }
                    catch (Exception e)
                    {
                        logger.LogInfo("Starter wurde nicht überschrieben es geht aber weiter " + starterName + " " + e.Message);
                    }
                }
                logger.LogInfo("Starter erzeugt (kopiert)");
            }
            catch (Exception e)
            {
                logger.LogError("Fehler bei Starter erzeugt (kopiert)", e);
            }

        }



        protected static String ShotcutAndStartername(PTPublishDescriptor desc, PTPublishLocation pub)
        {
            return (desc.ProductName + " " + (PUBLISH_DEFAULT_APPINSTANCE == pub.AppInstance ? "" : pub.AppInstance).ToUpperInvariant()).Replace("_", " ").Trim();
        }




        protected static void Download(PTPublishDescriptor descriptor, PTPublishLocation location, DownloadContext status, bool skipIconCreation, string preferedDownloadUrl = null)
        {
            long sumBytes = 50000 + descriptor.ZipFiles.Sum(l => l.Size);
            var downloadedBytes = 50000L;
            long realDownloadSize = 0;
            {
                var prozent = System.Math.Min(100,(int)(100f * downloadedBytes / sumBytes));
                status.Progress(prozent, $"Download {prozent}% von {sumBytes / (1024.0 * 1024.0):0.0} MB");
            }
            var installdir = RepositoryBasePath4AppID(descriptor.AppID, location.AppInstance, descriptor.ComparableVersion, true);
            var rootDirectory4DownloadOptimization = PTPublishManager.RepositoryBasePath4AppID(descriptor.AppID);

            var downloadURLs = location.UpdateUrl.Concat(descriptor.DownloadUrl).Distinct().ToArray();
            if (preferedDownloadUrl != null)
            {
                //Die URL bevorzugen von der wir bereits den descriptor haben.
                if (downloadURLs.Any(u => u == preferedDownloadUrl))
                {
                    downloadURLs = new[] { preferedDownloadUrl }.Concat(downloadURLs.Where(u => u != preferedDownloadUrl)).ToArray();
                }
            }
            status.LogInfo("mögliche DownloadURLs " + String.Join(" ", downloadURLs));
            string downloadError = null;

            descriptor.ZipFiles.OrderByDescending(l => l.Size).AsParallel().WithDegreeOfParallelism(5).ForAll(file =>
            {
                string lastURLError = null;
                Exception ex = null;
                string exDescription = null;
                foreach (var u in downloadURLs)
                {
                    var zipURL = new Uri(u);
                    try
                    {
                        var url = zipURL.Append(descriptor.Version + "/" + file.Name);
                        var fileName = Path.Combine(installdir, file.Name);

                        var realSize = DownloadAndExtractFile(url, fileName, file.Hash, file.Size, rootDirectory4DownloadOptimization, status);
                        lastURLError = null;

                        Interlocked.Add(ref realDownloadSize, realSize);
                        Interlocked.Add(ref downloadedBytes, file.Size);
                        {
                            var prozent = System.Math.Min(100, (int)(100f * downloadedBytes / sumBytes));
                            status.LogInfo($"Downloaded {fileName} {prozent}%");
                            status.Progress(prozent, $"Download {prozent}% von {sumBytes / (1024.0 * 1024.0):0.0} MB");
                        }
                    }
                    catch (Exception e)
                    {
                        lastURLError = file.Name;
                        exDescription = $"Error DownloadUrl={zipURL}: {e.Message}";
                        ex = e;
                        continue;
                    }
                    break;

                }
                if (lastURLError != null)
                {
                    downloadError = lastURLError;
                    status.LogError(exDescription, ex);
                }
            });

            if (!String.IsNullOrEmpty(downloadError))
            {
                throw new Exception("Fehler beim Download " + downloadError);
            }
            //_publishlocation.json
            using (MemoryStream ms = new MemoryStream())
            {
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(PTPublishLocation));
                ser.WriteObject(ms, location);
                File.WriteAllBytes(Path.Combine(installdir, PTPublishManager.PUBLISH_LOCALTION_FILENAME), ms.ToArray());
            }
            //_publishdescriptor.xml Original wie vom Webserver
            File.WriteAllBytes(Path.Combine(installdir, PTPublishManager.PUBLISH_DESCRIPTOR_FILENAME), descriptor.RawData ?? new byte[] { });

            RecreateStartIconsAndStarter(descriptor, location, status, skipIconCreation);
            status.LogInfo($"Installation {descriptor.AppID} {descriptor.Version} erfolgreich abgeschlossen (reale Downloadgröße {realDownloadSize / 1024.0 / 1024.0:0.0} von {downloadedBytes / 1024.0 / 1024.0:0.0} MB)");
        }

        protected static void StartApp(PTPublishDescriptor update, string appInstance, PTPublisherLoggingContext logger, string overrideArguments)
        {
            var installDirectory = PTPublishManager.RepositoryBasePath4AppID(update.AppID, appInstance, update.ComparableVersion);
            if (!string.IsNullOrEmpty(update.Startup.Localname))
            {
                var newProcessFileName =
                    Path.Combine(installDirectory,
                        update.Startup.Localname);
                var newArguments = overrideArguments ?? update.Startup.Arguments;
                logger.LogInfo("wird gestartet: app='" + newProcessFileName + "' args='" + newArguments + "'");
                Process.Start(newProcessFileName,
                    newArguments);
            }
        }

        protected static long DownloadAndExtractFile(Uri url, string localFileName, string fileHash, long expectedSize, string rootDirectory4DownloadOptimization, PTPublisherLoggingContext status)
        {

            long realDownloadSize = 0;
            status.LogInfo($"Initialisiere Download: url={url} local={localFileName}");
            if (string.IsNullOrEmpty(localFileName))
            {
                throw new ArgumentException("localFileName muss angegeben werden");
            }
            var foundExisiting = new DirectoryInfo(rootDirectory4DownloadOptimization).EnumerateFiles(Path.GetFileName(localFileName), SearchOption.AllDirectories)
                .OrderBy(info => info.FullName == localFileName ? "a" : "b" + info.Name)
                .FirstOrDefault(l => l.Length == expectedSize && PTPublishManager.ComputeFileHash(l) == fileHash);
            FileInfo fileInfo;

            if (foundExisiting?.FullName == localFileName)
            {
                fileInfo = foundExisiting;
                status.LogInfo($"kein Download sondern schon lokal vorhanden {foundExisiting.FullName}");
            }
            else if (foundExisiting != null)
            {
                fileInfo = foundExisiting.CopyTo(localFileName, true);
                status.LogInfo($"kein Download sondern lokal kopiert von {foundExisiting.FullName}");
            }
            else
            {
                Func<Stream> download;
                if (url.IsFile)
                {
                    download = () => System.IO.File.OpenRead(url.LocalPath);
                }
                else
                {
                    realDownloadSize = expectedSize;
                    download = () =>
                    {
                        status.LogInfo($"Starte Download: url={url} local={localFileName} size={(1.0 * expectedSize / 1024.0):0.0}kb");
                        return _clientBigFiles.Value.GetStreamAsync(url).Result;
                    };
                }
                using (var responseStream = download())
                {
                    using (Stream fileStream = new FileStream(localFileName, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        responseStream.CopyTo(fileStream);
                    }
                }
                fileInfo = new FileInfo(localFileName);
                status.LogInfo($"Download erfolgreich: url={url} local={localFileName} size={1.0 * fileInfo.Length / 1024.0:0.0}kb");
                if (PTPublishManager.ComputeFileHash(fileInfo) != fileHash)
                {
                    throw new Exception("Hash für " + localFileName + " stimmt nicht mit erwartetem Hash " + fileHash + " überein");
                }
            }
            using (ZipArchive archive = ZipFile.Open(fileInfo.FullName, ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    var newName = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(fileInfo.FullName), entry.FullName));
                    if (!newName.StartsWith(Path.GetDirectoryName(fileInfo.FullName) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new IOException("Eintrag " + entry.FullName + " liegt außerhalb von " + Path.GetDirectoryName(fileInfo.FullName));
                    }
                    if (Path.GetFileName(newName).Length == 0)
                    {
                        //Ordner ist nichts zu tun aber anlegen falls nicht vorhanden
                        Directory.CreateDirectory(newName);
                        continue;
                    }
                    var newNameFolder = Path.GetDirectoryName(newName);
                    Directory.CreateDirectory(newNameFolder);
                    entry.ExtractToFile(newName, true);
                    File.SetLastWriteTime(newName, fileInfo.LastWriteTime);
                }
                return realDownloadSize;
            }
        }

        protected static void CopyStream(Stream input, Stream output)
        {
            byte[] buffer = new byte[32768];
            while (true)
            {
                int read = input.Read(buffer, 0, buffer.Length);
                if (read <= 0)
                    break;
                output.Write(buffer, 0, read);
            }
        }


        ///https://stackoverflow.com/questions/43474/how-do-you-create-a-shortcut-using-c
        protected class Shortcut
        {
            public static void ReCreate(string lnkFileName, string targetPath, string arguments, string workingDirectory, string description)
            {
                if (File.Exists(lnkFileName))
                {
                    File.Delete(lnkFileName);
                }
                if (!Directory.Exists(Path.GetDirectoryName(lnkFileName)))
                    Directory.CreateDirectory(Path.GetDirectoryName(lnkFileName));

                Type t = Type.GetTypeFromCLSID(new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8")); //Windows Script Host Shell Object
                object shell = Activator.CreateInstance(t);
                try
                {
                    var lnk = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnkFileName });
                    try
                    {
                        t.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, lnk, new object[] { description });
                        t.InvokeMember("Hotkey", System.Reflection.BindingFlags.SetProperty, null, lnk, new object[] { "" });
                        t.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, lnk, new object[] { targetPath });
                        t.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, lnk, new object[] { workingDirectory });
                        t.InvokeMember("Arguments", System.Reflection.BindingFlags.SetProperty, null, lnk, new object[] { arguments });
                        t.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, lnk, null);
                    }
                    finally
                    {
                        Marshal.FinalReleaseComObject(lnk);
                    }
                }
                finally
                {
                    if (shell != null)
                    {
                        Marshal.FinalReleaseComObject(shell);
                    }
                }
            }
        }
        /// <summary>
        /// Berechnet einen SHA256-Hash über eine Datei und konvertiert ihn ins Base64-Format
        /// </summary>
        /// <param name="fi">Datei deren Hash benötigt wird</param>
        /// <returns>Hash als Base64-String</returns>
        protected static string ComputeFileHash(FileInfo fi)
        {
            using (var fs = fi.OpenRead())
            {
                using (var hasher = System.Security.Cryptography.SHA256.Create())
                {
                    return Convert.ToBase64String(hasher.ComputeHash(fs));
                }
            }
        }
        /// <summary>
        /// Überprüft die signatur einer PTPUpdateDescriptor-Datei. Diese muss mit RSA gesigned worden sein.
        /// </summary>
        /// <param name="xmlDoc">Dokument das überprüft werden soll</param>
        /// <returns>true falls die signatur ok ist, ansonsten false</returns>
        private static bool VerifyXml(XmlDocument xmlDoc)
        {

            if (xmlDoc == null)
                throw new ArgumentException("xmlDoc");

            SignedXml signedXml = new SignedXml(xmlDoc);

            XmlNodeList nodeList = xmlDoc.GetElementsByTagName("Signature");
            if (nodeList.Count <= 0)
                throw new CryptographicException("Verification failed: No Signature was found in the document.");

            if (nodeList.Count >= 2)
                throw new CryptographicException("Verification failed: More that one signature was found for the document.");

            signedXml.LoadXml((XmlElement)nodeList[0]);

            X509Certificate2 key = null;
            //Internal Crypto: http://support.microsoft.com/kb/920796/EN-US/
            // the certificate (public key) Signedxml's KeyInfo element checks its signature against:
            foreach (KeyInfoClause clause in signedXml.KeyInfo)
            {
                var keyData = (KeyInfoX509Data)clause;
                key = (X509Certificate2)keyData.Certificates[0];
                break;
            }

            if (key == null)
            {
                throw new CryptographicException("Kein Zertifikat im XML gespeichert");
            }
            else if (key.Thumbprint != PTPublishManager.PT_PUBLISHER_XML_CERTIFICATE_TUMBPRINT)
            {
                throw new CryptographicException("Ungültiges Zertifikat für PTUpdate");
            }
            else
            {

                return signedXml.CheckSignature(key, true);

            }
        }

      
        public static String DetectAppInstanceFromPathOrNull(String appID, String exeFullPath)
        {
            try
            {
                var basePath = Path.Combine(PTPublishManager.RepositoryBasePath, appID);
                var appInstanceExeFolder = Path.GetDirectoryName(exeFullPath);
                var candidatBasePath = Path.GetDirectoryName(appInstanceExeFolder);
                var appInstance = Path.GetFileName(appInstanceExeFolder);
                return String.Equals(basePath, candidatBasePath, StringComparison.InvariantCultureIgnoreCase) ? appInstance : null;
            }
            catch { return null; }
        }
    }
}
